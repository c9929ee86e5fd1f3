using System.IO.Compression;
using System.Text.Json;
using ObdetixEditor.Core.Game;

namespace Belvevik;

/// <summary>The JSON files the app has saved so far.</summary>
public sealed class JourneyStore(string folder)
{
    /// <summary>The folder the snapshots of one career are kept in.</summary>
    public string Folder { get; } = folder;

    /// <summary>The root above <em>every</em> manager's folders.</summary>
    public static string Root =>
        RootOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObdetixBelvevik", "careers");

    /// <summary>Tests point the store at a temporary folder.</summary>
    public static string? RootOverride { get; set; }

    /// <summary>Everything of one manager.</summary>
    public static JourneyStore ForManager(int managerId) =>
        new(Path.Combine(Root, managerId.ToString()));

    /// <summary>The folder a save belongs in: the manager's own, or an old one he saved a different career in.</summary>
    /// <remarks>Every save carries its own timeline — the game's clocks move on independently of each other, so
    /// the snapshots of two saves are <em>interleaved</em> on one axis and cannot be ordered by it.</remarks>
    public static string FolderFor(int managerId, string? save, string gameDate)
    {
        bool Fits(string dir)
        {
            // Files() is ordinal-sorted by name, so the last file is the one with the greatest
            // game date.
            string? latest = new JourneyStore(dir).Files().LastOrDefault();
            if (latest is null)
                return true;                                       // an empty folder belongs to whoever opens it
            JourneySnapshot s = Snapshot.Load(latest);
            // With no save name on either side, only the date decides: a folder whose latest
            // snapshot is not later than this game date takes it. With both names known, only an
            // equal save name fits.
            return s.SaveName is not { } name || save is null   
                ? string.CompareOrdinal(s.GameDate, gameDate) <= 0 // in the same timeline: the later date wins
                : name == save;                                    // another career: one folder per save game
        }

        string fresh = Path.Combine(Root, managerId.ToString());
        IEnumerable<string> candidates = Directory.Exists(Root)
            ? Directory.GetDirectories(Root, $"{managerId}-*").Prepend(fresh) : [fresh];
        // The manager's plain folder is always tried before the "id-*" folders, and folders that
        // do not exist yet are skipped, so a fresh folder is only returned by the fallback below.
        foreach (string dir in candidates.Where(Directory.Exists))
            if (Fits(dir))
                return dir;

        // Invalid file name characters become '_' so any save name or game date yields a usable
        // folder suffix, e.g. "a:b" gives "managerId-a_b".
        string name = new string((save ?? gameDate).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
        return Path.Combine(Root, $"{managerId}-{name}");
    }

    /// <summary>The snapshots of this folder, oldest first.</summary>
    public IEnumerable<string> Files() =>
        Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.json.gz").Order() : [];

    /// <summary>Everyone anyone of these saves remembers — the ceiling a later save is cut down to.</summary>
    public HashSet<int> KnownPlayers() =>
        Files().SelectMany(f => Snapshot.Load(f).Players.Select(p => p.Id)).ToHashSet();

    /// <summary>Read a save, add it to the store, return the written file.</summary>
    public static string TakeAndStore(
        FmGame game,
        IProgress<string>? progress = null,
        string? folder = null)
    {
        JourneySnapshot full = Snapshot.Take(game, progress);
        SnapshotManager? manager = full.Manager
            ?? throw new InvalidOperationException("Der menschliche Trainer wurde nicht gefunden.");

        JourneyStore store = folder is null ? new(FolderFor(manager.Id, full.SaveName, full.GameDate)) : new(folder);
        // Players known to earlier snapshots of this folder stay, so a later snapshot never
        // forgets someone an earlier one recorded.
        HashSet<int> keep = store.KnownPlayers();

        // Everyone who played under the manager — and, on a save with a match record, everyone
        // who moved to or from a club of his.
        if (progress is not null)
            progress.Report("Spieler, die unter dir gespielt haben …");

        // Everyone who was attached to a team *of the manager*, during his time there and at any other time.
        Dictionary<int, int> teamIndex = full.Clubs.SelectMany(c => c.Teams).DistinctBy(t => t.Id).ToDictionary(t => t.Id, t => t.Index);
        // Only stations whose team belongs to a club in the snapshot are kept; the dictionary
        // lookup with Team!.Value relies on this filter having run first. An open station ends at
        // DateTime.MaxValue.
        var clubPeriods = (full.Career?.Stations ?? []).Where(s => s.Club is not null && s.Team is { } team && teamIndex.ContainsKey(team))
            .Select(s => (team: teamIndex[s.Team!.Value], start: DateTime.Parse(s.Start), end: s.End is null ? DateTime.MaxValue : DateTime.Parse(s.End))).ToList();
        // Each club team also gets an unbounded period, so the companions include players attached
        // to that team at any time, not only during his spells there.
        clubPeriods.AddRange(clubPeriods.Select(j => j.team).Distinct().Select(team => (team, DateTime.MinValue, DateTime.MaxValue)).ToList());
        keep.UnionWith(PlayerSeasons.Companions(game, clubPeriods, full.PlayerLists, progress));

        if (full.SaveName is { } saveName)
        {
            HashSet<int> own = [.. (full.Career?.Stations ?? []).Select(s => s.Club).Append(manager.Club).OfType<int>()];
            // A player's index to his id, as TransferArchive expects.
            Dictionary<int, int> playerOfIndex = full.Players.DistinctBy(p => p.Index).ToDictionary(p => p.Index, p => p.Id);
            // DistinctBy keeps the first club for a team index, so ToDictionary cannot fail on a
            // duplicate key.
            Dictionary<int, int> clubOfTeam = full.Clubs.SelectMany(c => c.Teams.Select(t => (t.Index, c.Id))).DistinctBy(t => t.Index).ToDictionary(t => t.Index, t => t.Id);

            try
            {
                foreach ((int player, List<SnapshotTransfer> transfers) in TransferArchive.Read(MatchArchive.SaveFileOf(saveName), playerOfIndex, clubOfTeam))
                    if (transfers.Any(t => t.To is int a && own.Contains(a) || t.From is int b && own.Contains(b)))
                        keep.Add(player);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ZstdSharp.ZstdException)
            {
                // A damaged *spieldaten* file just means we know no more players of the old careers.
            }
        }

        // Everyone known before, everyone at his current club, and every capped player of a nation he managed.
        HashSet<int> nations = (full.Career?.Stations ?? []).Where(s => s.Nation is not null).Select(s => s.Nation!.Value).ToHashSet();
        IEnumerable<SnapshotPlayer> players = full.Players.Where(p =>
            keep.Contains(p.Id)
            || manager.Club is { } club && p.Club == club
            || p.Nation is { } nation && nations.Contains(nation) && p.Caps is > 0);

        // League statistics and big transfers, for the competitions of his career and the leagues of his clubs.
        if (progress is not null)
            progress.Report("Ligastatistik der Welt …");
        HashSet<int> playedIn = (full.Career?.Stations ?? []).SelectMany(st => st.Seasons ?? [])
            .Select(z => z.Competition)
            .Concat(full.Clubs.Where(c => (full.Career?.Stations ?? []).Any(st => st.Club == c.Id)).Select(c => c.League))
            .OfType<int>().ToHashSet();
        List<SnapshotLeagueStats> leagueStats = [];
        List<SnapshotBigTransfer> bigTransfers = [];
        // If world statistics fail with an IOException the lists stay empty and the import carries
        // on; other exceptions still end it.
        try
        {
            // 5, 20, 60 and 150 are passed unchanged to WorldStats and bound what it returns.
            leagueStats = WorldStats.LeagueStats(game, full, playedIn, 5, 20);
            bigTransfers = WorldStats.BigTransfers(full, 60, 150);
        }
        catch (IOException)
        {
            // Without the world data the statistics stay empty.
        }

        // Lineups of his own matches, from the match record beside the save game.
        List<SnapshotLineup> lineups = [];
        if (full.SaveName is { } recordName)
        {
            if (progress is not null)
                progress.Report("Aufstellungen aus dem Spielstand …");
            Func<SnapshotResult, bool> ownResult = OwnFilter(full).Own;
            try
            {
                lineups = MatchArchive.Read(MatchArchive.SaveFileOf(recordName), full.Results.Where(ownResult));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ZstdSharp.ZstdException)
            {
                // A damaged or missing *.record* file means the lineups stay empty – the rest of the import is unaffected.
            }
        }

        if (progress is not null)
            progress.Report("Karrierestatistik …");
        // Goals are resolved against the players with seasons, so scorers refer to the same player
        // list the snapshot keeps.
        List<SnapshotPlayer> withSeasons = Snapshot.WithSeasons(game, full, players);
        JourneySnapshot pruned = Prune(new JourneySnapshot
        {
            Format = full.Format, Taken = full.Taken, GameDate = full.GameDate, GameVersion = full.GameVersion, SaveName = full.SaveName,
            Manager = manager,
            Career = full.Career, Nations = full.Nations, Currencies = full.Currencies, Competitions = full.Competitions, Clubs = full.Clubs,
            Tables = full.Tables, LeagueTables = full.LeagueTables, Trophies = full.Trophies, CupRounds = full.CupRounds,
            Results = Snapshot.ResolveGoals(full.Results, withSeasons),
            Stadiums = full.Stadiums, ClubInfo = full.ClubInfo, Staff = full.Staff,
            LeagueStats = leagueStats, BigTransfers = bigTransfers,
            ManagerListClubs = full.ManagerListClubs, ClubCoaches = full.ClubCoaches, Lineups = lineups,
            AttributeCodes = full.AttributeCodes, AttributeNames = full.AttributeNames, AttributeGroups = full.AttributeGroups, Players = withSeasons
        });

        // The file is named after the game date, so names sort in timeline order and a second
        // import on the same date overwrites the first.
        string file = Path.Combine(store.Folder, pruned.GameDate + ".json.gz");
        Snapshot.Save(pruned, file);

        // Every file that lays claim to a *later* moment of the same timeline lies about that life; one of a different
        // save game is not ours at all and is never touched — the date says nothing about which timeline it is on.
        foreach (string later in store.Files()
            .Where(f => string.CompareOrdinal(Path.GetFileName(f), Path.GetFileName(file)) > 0
                && (pruned.SaveName is null || Snapshot.Load(f).SaveName is not { } other || other == pruned.SaveName)).ToList())
        {
            string dump = Path.Combine(store.Folder, "verworfen");
            Directory.CreateDirectory(dump);
            // Later files are moved rather than deleted; overwrite lets a discarded timeline
            // replace an older discarded file of the same name.
            File.Move(later, Path.Combine(dump, Path.GetFileName(later)), overwrite: true);
            if (progress is not null)
                progress.Report(Path.GetFileName(later) + " stammt aus einem späteren Spielverlauf, der nicht mehr geladen ist – verschoben nach „verworfen“.");
        }

        // Every earlier snapshot of this timeline is cut down to what the new one does not already hold.
        HashSet<int> newerClubs = pruned.Clubs.Select(c => c.Id).ToHashSet();
        HashSet<string> newerLineups = pruned.Lineups.Select(LineupKey).ToHashSet();
        // ToList takes the file list before any snapshot is rewritten, so saving during the loop
        // does not disturb the enumeration.
        foreach (string old in store.Files().Where(f =>
            string.CompareOrdinal(Path.GetFileName(f), Path.GetFileName(file)) < 0).ToList())
        {
            JourneySnapshot previous = Snapshot.Load(old);
            JourneySnapshot cut = Slim(previous, newerClubs, newerLineups);
            // Slim returns the same instance when nothing needs cutting, so unchanged files are
            // not rewritten.
            if (!ReferenceEquals(cut, previous))
                Snapshot.Save(cut, old);
        }

        return file;
    }

    /// <summary>
    /// A career snapshot, deflated.
    /// </summary>
    /// <remarks>Kept are his own clubs, matches and tables, the first teams of the other clubs of the leagues he
    /// knows, and only the competitions and stadiums those refer to.</remarks>
    public static JourneySnapshot Prune(JourneySnapshot s)
    {
        // Whose lists an import keeps: the clubs he managed and his national teams.
        (HashSet<int> own, Func<SnapshotResult, bool> Own) = OwnFilter(s);

        List<SnapshotResult> ownResults = s.Results.Where(Own).ToList();
        // A table counts as his own when any of its rows is one of his clubs.
        List<SnapshotTable> ownTables = s.Tables.Where(t => t.Rows.Any(r => r.Club is { } id && own.Contains(id))).ToList();
        HashSet<int> core = CoreClubs(s, own, ownResults, ownTables);

        // Which of a club's squads is the first team: the one labelled as such, else the first one.
        Dictionary<int, int?> firstTeam = s.Clubs.DistinctBy(c => c.Id).ToDictionary(c => c.Id, c =>
            (c.Teams.FirstOrDefault(t => t.Label == "1. Mannschaft") ?? c.Teams.FirstOrDefault())?.Id);
        HashSet<int> firstTeams = firstTeam.Values.OfType<int>().ToHashSet();
        HashSet<int> leagues = s.Clubs.Select(c => c.League).OfType<int>().ToHashSet();

        // Other matches between first teams in the leagues of the clubs in the save.
        List<SnapshotResult> others = s.Results.Where(r => !Own(r) && r.Competition is { } competition && leagues.Contains(competition)
            && firstTeams.Contains(r.HomeTeam) && firstTeams.Contains(r.AwayTeam)).ToList();
        HashSet<int> played = others.Select(r => r.Competition).OfType<int>().ToHashSet();
        // Own tables are excluded here so Concat below does not list them twice.
        List<SnapshotTable> worldTables = s.Tables.Where(t => played.Contains(t.Competition) && !ownTables.Contains(t)).ToList();
        List<SnapshotTable> tables = ownTables.Concat(worldTables).ToList();

        // The clubs he only knows from afar: those of the other matches, the league statistics, the big transfers
        // and the tables – each with its first team only.
        HashSet<int> world = [];
        foreach (SnapshotResult r in others)
        {
            if (r.HomeClub is { } home)
                world.Add(home);
            if (r.AwayClub is { } away)
                world.Add(away);
        }
        foreach (SnapshotLeagueStats stats in s.LeagueStats)
            foreach (object[] row in stats.Rows)
                if (row[2] is int club)
                    world.Add(club);
        foreach (SnapshotBigTransfer transfer in s.BigTransfers)
        {
            if (transfer.From is { } from)
                world.Add(from);
            if (transfer.To is { } to)
                world.Add(to);
        }
        foreach (SnapshotTable t in tables)
            foreach (SnapshotTableRow row in t.Rows)
                if (row.Club is { } club)
                    world.Add(club);
        // Core clubs keep all their teams, so they are taken out of the first-team-only set.
        world.ExceptWith(core);

        List<SnapshotClub> clubs = s.Clubs.Where(c => core.Contains(c.Id))
            .Concat(s.Clubs.Where(c => world.Contains(c.Id)).Select(c => c with { Teams = c.Teams.Where(t => t.Id == firstTeam[c.Id]).ToList() }))
            .DistinctBy(c => c.Id).ToList();
        List<SnapshotTrophy> trophies = s.Trophies.Where(t => core.Contains(t.Club)).ToList();
        List<SnapshotResult> results = ownResults.Concat(others).ToList();

        // Only competitions referred to by something kept survive, so every reference collected
        // here must match a list in the returned snapshot.
        HashSet<int> comps = [];
        void Comp(int? id) { if (id is { } c) comps.Add(c); }
        foreach (SnapshotClub c in clubs)
            Comp(c.League);
        foreach (SnapshotResult r in results)
            Comp(r.Competition);
        foreach (SnapshotTable t in tables)
            Comp(t.Competition);
        foreach (SnapshotPlayer p in s.Players)
            foreach (SnapshotSeason z in p.Seasons ?? [])
                Comp(z.League);
        foreach (SnapshotHonour h in s.Career?.Honours ?? [])
            Comp(h.Competition);
        foreach (SnapshotStation st in s.Career?.Stations ?? [])
            foreach (SnapshotLeagueSeason z in st.Seasons ?? [])
                Comp(z.Competition);
        foreach (SnapshotLeagueTable t in s.LeagueTables)
            Comp(t.Competition);
        foreach (SnapshotTrophy t in trophies)
            Comp(t.Competition);
        foreach (SnapshotCupRound rd in s.CupRounds)
            Comp(rd.Competition);
        foreach (SnapshotLeagueStats stats in s.LeagueStats)
            Comp(stats.Competition);

        // Staff of his own clubs always stay; of the other core clubs only the head coaches are
        // kept.
        List<SnapshotStaff> staff = s.Staff.Where(x => x.Club is { } club && (own.Contains(club) || (x.Job == Snapshot.HeadCoach && core.Contains(club)))).ToList();
        foreach (SnapshotStaff x in staff)
            foreach (SnapshotManagerJob job in x.Jobs ?? [])
                Comp(job.League);

        // Stadiums are kept only for his own matches and his current club.
        HashSet<int> stadiums = ownResults.Select(r => r.Stadium)
            .Append(s.ClubInfo?.Stadium).OfType<int>().ToHashSet();

        return new JourneySnapshot
        {
            Format = s.Format, Taken = s.Taken, GameDate = s.GameDate, GameVersion = s.GameVersion, SaveName = s.SaveName,
            Manager = s.Manager, Career = s.Career, Nations = s.Nations, Currencies = s.Currencies,
            Competitions = s.Competitions.Where(c => comps.Contains(c.Id)).ToList(),
            Clubs = clubs,
            Tables = tables,
            LeagueTables = s.LeagueTables,
            Trophies = trophies,
            CupRounds = s.CupRounds,
            Staff = staff,
            Results = results,
            Stadiums = s.Stadiums.Where(st => stadiums.Contains(st.Id)).ToList(),
            ClubInfo = s.ClubInfo,
            AttributeCodes = s.AttributeCodes, AttributeNames = s.AttributeNames, AttributeGroups = s.AttributeGroups,
            Players = s.Players,
            LeagueStats = s.LeagueStats, BigTransfers = s.BigTransfers,
            ManagerListClubs = s.ManagerListClubs, ClubCoaches = s.ClubCoaches,
            Lineups = s.Lineups,
        };
    }

    /// <summary>The clubs he managed, and a filter for the matches of those clubs or of his national teams.</summary>
    private static (HashSet<int> own, Func<SnapshotResult, bool> Own) OwnFilter(JourneySnapshot s)
    {
        HashSet<int> own = (s.Career?.Stations ?? []).Select(st => st.Club).Append(s.Manager?.Club).OfType<int>().ToHashSet();
        // A station without a club counts as a national team, and its team id marks his national
        // matches. A null team enters the set as null too.
        HashSet<int?> national = (s.Career?.Stations ?? []).Where(st => st.Club is null).Select(st => st.Team).ToHashSet();
        // -1 stands in for a missing club so the lookup never matches a null.
        return (own, r => own.Contains(r.HomeClub ?? -1) || own.Contains(r.AwayClub ?? -1)
            || national.Contains(r.HomeTeam) || national.Contains(r.AwayTeam));
    }

    /// <summary>
    /// The clubs he met closely: his own, every club a kept player was at or moved between, his
    /// opponents, his tables, his honours and the league tables. These keep all their teams.
    /// </summary>
    private static HashSet<int> CoreClubs(
        JourneySnapshot s, HashSet<int> own, List<SnapshotResult> ownResults, List<SnapshotTable> ownTables)
    {
        HashSet<int> core = [.. own];
        void Club(int? id) { if (id is { } c) core.Add(c); }
        foreach (SnapshotPlayer p in s.Players)
        {
            Club(p.Club);
            foreach (SnapshotSeason z in p.Seasons ?? [])
                Club(z.Club);
            foreach (SnapshotTransfer t in p.Transfers ?? [])
            {
                Club(t.From);
                Club(t.To);
            }
        }
        foreach (SnapshotResult r in ownResults)
        {
            Club(r.HomeClub);
            Club(r.AwayClub);
        }
        foreach (SnapshotTable t in ownTables)
            foreach (SnapshotTableRow row in t.Rows)
                Club(row.Club);
        foreach (SnapshotHonour h in s.Career?.Honours ?? [])
            Club(h.Club);
        foreach (SnapshotLeagueTable t in s.LeagueTables)
            foreach (SnapshotLeagueRow row in t.Rows)
                Club(row.Club);
        Club(s.ClubInfo?.Club);
        return core;
    }

    /// <summary>Cut an older snapshot down to what a newer one of the same timeline does not already hold.</summary>
    public static JourneySnapshot Slim(JourneySnapshot s, HashSet<int> newerClubs, HashSet<string> newerLineups)
    {
        (HashSet<int> own, Func<SnapshotResult, bool> Own) = OwnFilter(s);
        List<SnapshotResult> ownResults = s.Results.Where(Own).ToList();
        List<SnapshotTable> ownTables = s.Tables.Where(t =>
            t.Rows.Any(r => r.Club is { } id && own.Contains(id))).ToList();
        HashSet<int> core = CoreClubs(s, own, ownResults, ownTables);

        // The other clubs of its matches that the newer snapshot does not hold.
        HashSet<int> world = s.Results.SelectMany(r => new int?[] { r.HomeClub, r.AwayClub }).OfType<int>()
            .Where(c => !core.Contains(c) && !newerClubs.Contains(c)).ToHashSet();

        // Lineups no later file holds.
        List<SnapshotLineup> lineups = s.Lineups.Where(l => !newerLineups.Contains(LineupKey(l))).ToList();

        // League statistics, big transfers and the manager and coach lists are left to the newer snapshot.
        return s.Tables.Count == ownTables.Count && s.LeagueStats.Count == 0 && s.BigTransfers.Count == 0 && lineups.Count == s.Lineups.Count
            && !s.Clubs.Any(c => !core.Contains(c.Id) && !world.Contains(c.Id))
            ? s // the file was made with this code: nothing to cut
            : new JourneySnapshot
            {
                Format = s.Format, Taken = s.Taken, GameDate = s.GameDate, GameVersion = s.GameVersion, SaveName = s.SaveName,
                Manager = s.Manager, Career = s.Career, Nations = s.Nations, Currencies = s.Currencies,
                Competitions = s.Competitions,
                Clubs = s.Clubs.Where(c => core.Contains(c.Id) || world.Contains(c.Id)).ToList(),
                Tables = ownTables,
                LeagueTables = s.LeagueTables,
                Trophies = s.Trophies,
                CupRounds = s.CupRounds,
                Staff = s.Staff,
                Results = s.Results,
                Stadiums = s.Stadiums,
                ClubInfo = s.ClubInfo,
                AttributeCodes = s.AttributeCodes, AttributeNames = s.AttributeNames, AttributeGroups = s.AttributeGroups,
                Players = s.Players,
                Lineups = lineups
            };
    }

    /// <summary>
    /// A match is identified by date and both teams, so a lineup already in a newer file is
    /// recognised in older ones.
    /// </summary>
    private static string LineupKey(SnapshotLineup l) => $"{l.Date}|{l.HomeTeam}|{l.AwayTeam}";
}
