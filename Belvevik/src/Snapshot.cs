/*
 * Reads a loaded save out of the game's process memory and the save's shared history files into
 * one JourneySnapshot, and writes or reads such a snapshot as gzip-compressed camel-case JSON.
 * Take drives the read. It first builds maps from object addresses to unique ids for nations,
 * competitions, clubs and teams, and every later step (players, staff, tables, results, stadiums)
 * resolves pointers through those maps. Match results come from scoreline objects joined to
 * fixture results, then are filled from each other by ShareTies and from the save's match archive.
 * WithSeasons and ResolveGoals run later on a finished snapshot to add per-season data and to turn
 * goal draw indices into player ids.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObdetixEditor.Core.Game;
using ObdetixEditor.Core.Game.Model;
using ObdetixEditor.Core.Memory;

namespace Belvevik;

/// <summary>
/// The journey book's data as one readable file: what was read from the game, serialized as
/// compressed JSON, so the workbook can be built from that file alone.
/// </summary>
public static class Snapshot
{
    /// <summary>
    /// These three classes are read by the byte-level helpers ReadResults and ReadStadiums rather
    /// than through the offset constants below.
    /// </summary>
    private const string ScorelineClass = "db::SCORELINE";
    private const string FixtureResultClass = "sicomps::FIXTURE_RESULT";
    private const string StadiumClass = "db::STADIUM";
    public const int HeadCoach = 16;

    // The game's objects Take reads besides those of the helpers below: each has its vtable at 0,
    // its index at 8 and its unique id at 12; names are string pointers.
    private const string NationClass = "db::NATION", CurrencyClass = "db::CURRENCY", CompetitionClass = "db::COMPETITION",
        ClubClass = "db::CLUB", PlayerClass = "db::PLAYER", RoundClass = "sicomps::ROUND", VersionSingleton = "VERSION";
    /// <summary>
    /// NationOf at 32 serves competitions, clubs and the person part of staff alike.
    /// </summary>
    private const int Index = 8, Id = 12, Name = 16, ShortName = 24, NationOf = 32;
    /// <summary>Nation: code at 24. Currency: name 16, code 24, symbol 32, rate per pound (double) 40.
    /// Competition: reputation 40, current table from 48 to 56 (40-byte rows: team pointer, then played,
    /// won, drawn, lost, goals for, goals against and points from 8). Team: label at 24.</summary>
    private const int Code = 24, Symbol = 32, PerPound = 40, Reputation = 40, TableBegin = 48, TableEnd = 56, TableRow = 40, TeamLabel = 24;
    /// <summary>Club: league 40, team pointers from 48 to 56, stadium 64, captain 72, vice captain 80,
    /// balance, transfer budget and wage budget (longs) 88, 96, 104.</summary>
    private const int League = 40, TeamsBegin = 48, TeamsEnd = 56, ClubStadium = 64, Captain = 72, ViceCaptain = 80, Balance = 88;
    /// <summary>Player: first and last name ids 16 and 20, birth date 24, current and potential ability
    /// 28 and 32, wage 36, contract end 40, squad number 44, height 48, asking price 52, joined 56,
    /// nation 64, team 72, one byte per attribute from 80.</summary>
    private const int FirstName = 16, LastName = 20, Born = 24, Ability = 28, Potential = 32, Wage = 36, ContractEnd = 40,
        SquadNumber = 44, Height = 48, AskingPrice = 52, Joined = 56, PlayerNation = 64, PlayerTeam = 72, Attributes = 80;
    /// <summary>Staff: job 16, job name 24, team 32; the person part at 0x100 with its birth date at 24 and
    /// nation at 32.</summary>
    private const int Job = 16, JobName = 24, StaffTeam = 32, PersonPart = 0x100;
    /// <summary>Cup round: competition at 24, name holder at 40 whose string stands at 24.</summary>
    private const int RoundCompetition = 24, RoundName = 40;

    /// <summary>
    /// Codes, Names and Groups are parallel arrays of 36 entries each, so position i in all three
    /// describes the attribute byte at Attributes + i of a player; the first 14, next 14 and last 8
    /// form the three groups.
    /// </summary>
    private static readonly string[] Codes = "Cor Cro Dri Fin Fir Fre Hea Lon LTh Mar Pas Pen Tck Tec Agg Ant Bra Cmp Cnt Dec Det Fla Ldr OtB Pos Tea Vis Wor Acc Agi Bal Jum Nat Pac Sta Str".Split(' ');
    private static readonly string[] Names = ("Ecken,Flanken,Dribbling,Abschluss,Ballannahme,Freistöße,Kopfball,Weitschüsse,Einwürfe,Manndeckung,Passen,Elfmeter,Tackling,Technik,"
        + "Aggressivität,Antizipation,Mut,Nervenstärke,Konzentration,Entscheidungen,Entschlossenheit,Flair,Führungsqualitäten,Ohne Ball,Stellungsspiel,Teamwork,Übersicht,Einsatzfreude,"
        + "Antritt,Beweglichkeit,Balance,Sprungkraft,Grundfitness,Schnelligkeit,Ausdauer,Kraft").Split(',');
    /// <summary>
    /// The repeat counts must match the three blocks of Codes and Names; changing a block means
    /// changing its count here.
    /// </summary>
    private static readonly string[] Groups = [.. Enumerable.Repeat("Technik", 14), .. Enumerable.Repeat("Mental", 14), .. Enumerable.Repeat("Körperlich", 8)];

    /// <summary>Reads the loaded save from the game into one snapshot.</summary>
    public static JourneySnapshot Take(FmGame game, IProgress<string>? progress)
    {
        var m = game.Memory;
        // Everything depends on a readable game date; an invalid one is taken to mean no save is
        // loaded, and Take stops before reading anything else.
        var today = Promises.Today(game) is { IsValid: true } t ? t
            : throw new InvalidOperationException("Das Spieldatum ist nicht lesbar – ist ein Spielstand geladen?");
        string gameDate = Date(today)!;
        string? saveName = SaveName.Read(game);
        var names = new NameTable(game);
        // All removes duplicate addresses from FindInstances for the class vtable, so each object
        // is read once.
        List<ulong> All(string cls) => game.FindInstances(game.Rtti.Get(cls)).Distinct().ToList();
        // At and Ptr return 0 on a failed read instead of throwing, so a broken pointer yields
        // zeros and unresolved lookups rather than aborting the whole snapshot.
        int At(ulong obj, int offset) => m.TryRead(obj + (ulong)offset, out int v) ? v : 0;
        ulong Ptr(ulong obj, int offset) => m.TryRead(obj + (ulong)offset, out ulong v) ? v : 0;
        string Text(ulong obj, int offset) => SiString.ReadField(m, obj, offset);
        // IdOf keeps a null pointer apart from a real object by returning null instead of reading
        // an id.
        int? IdOf(ulong obj) => obj != 0 ? At(obj, Id) : null;

        progress?.Report("Nationen, Wettbewerbe und Vereine …");
        // Nations and competitions are mapped by address first because clubs, players, staff and
        // stadiums only carry pointers to them, which Lookup turns into unique ids.
        var nationAt = All(NationClass).ToDictionary(a => a, a => At(a, Id));
        var compAt = All(CompetitionClass).ToDictionary(a => a, a => At(a, Id));
        var comps = compAt.Keys.Select(a => new SnapshotCompetition(At(a, Id), At(a, Index), Text(a, Name), Text(a, ShortName),
            Lookup(nationAt, Ptr(a, NationOf)), At(a, Reputation))).ToList();
        // Competition index to id, handed to ManagerCareer.Read and ManagerJobs; DistinctBy keeps
        // the first competition for a repeated index so ToDictionary cannot throw.
        var compByIndex = comps.DistinctBy(c => c.Index).ToDictionary(c => c.Index, c => c.Id);
        // clubOfTeam is keyed by team address and filled while walking the clubs, so every later
        // step holding a team pointer (players, staff, table rows, results) can resolve it to a
        // club id.
        var clubOfTeam = new Dictionary<ulong, int>();
        var clubAt = new Dictionary<int, ulong>();
        var clubs = new List<SnapshotClub>();
        foreach (var a in All(ClubClass))
        {
            var teams = new List<SnapshotTeam>();
            // The team list is an array of 8-byte pointers between a begin and an end pointer; a
            // null begin leaves the club without teams.
            for (ulong p = Ptr(a, TeamsBegin), end = Ptr(a, TeamsEnd); p != 0 && p < end; p += 8)
            {
                ulong team = Ptr(p, 0);
                clubOfTeam[team] = At(a, Id);
                teams.Add(new SnapshotTeam(At(team, Id), At(team, Index), Text(team, TeamLabel)));
            }
            // TryAdd keeps the first address for a repeated club id.
            clubAt.TryAdd(At(a, Id), a);
            clubs.Add(new SnapshotClub(At(a, Id), At(a, Index), Text(a, Name), Text(a, ShortName),
                Lookup(nationAt, Ptr(a, NationOf)), Lookup(compAt, Ptr(a, League)), teams));
        }

        progress?.Report("Spieler …");
        var players = new List<SnapshotPlayer>();
        var playerObjects = new Dictionary<int, ulong>();
        var playerLists = new Dictionary<int, int>();
        foreach (var a in All(PlayerClass))
        {
            var profile = new Player(game, a);
            // The attribute bytes are read as one block of Codes.Length bytes; if that read fails
            // the field becomes an empty string rather than a row of zeros.
            var attributes = new byte[Codes.Length];
            ulong team = Ptr(a, PlayerTeam);
            // First and last name ids resolve through NameTable; Trim drops the separating space
            // when one part is empty.
            players.Add(new SnapshotPlayer(At(a, Id), At(a, Index), $"{names.Get(At(a, FirstName))} {names.Get(At(a, LastName))}".Trim(),
                Date(new SiDate(At(a, Born))) ?? "", Lookup(nationAt, Ptr(a, PlayerNation)), Lookup(clubOfTeam, team),
                At(a, Ability), At(a, Potential), At(a, Wage), Date(new SiDate(At(a, ContractEnd))) ?? "", At(a, SquadNumber), At(a, Height),
                string.Join(",", m.TryRead(a + Attributes, attributes) ? attributes : []),
                AskingPrice: At(a, AskingPrice), Caps: Profile(profile, "InternationalApps"), InternationalGoals: Profile(profile, "InternationalGoals"),
                Joined: Date(new SiDate(At(a, Joined))), Team: IdOf(team)));
            // PlayerObjects lets WithSeasons read player memory again later; a repeated id keeps
            // the last address.
            playerObjects[At(a, Id)] = a;
            // playerLists maps a season list number to its player id; negative numbers are
            // skipped.
            if (m.TryRead(a + PlayerSeasons.ListOffset, out int list) && list >= 0) playerLists[list] = At(a, Id);
        }

        progress?.Report("Trainer und Mitarbeiter …");
        var staff = new List<SnapshotStaff>();
        var personIndex = new Dictionary<int, int>();
        foreach (var a in All(Staff.StaffClass))
        {
            Staff s;
            // Staff objects that Staff.Read rejects are skipped instead of failing the snapshot.
            try { s = Staff.Read(game, a, names); }
            catch (Exception x) when (x is InvalidOperationException or ArgumentException) { continue; }
            // The person part lies 0x100 bytes into the staff object and carries the nation, birth
            // date and index read here.
            ulong team = Ptr(a, StaffTeam), person = a + PersonPart;
            staff.Add(new SnapshotStaff(s.UniqueId, s.DisplayName, At(a, Job), Text(a, JobName), Lookup(clubOfTeam, team), IdOf(team),
                Lookup(nationAt, Ptr(person, NationOf)), Date(new SiDate(At(person, Born))) ?? ""));
            // personIndex links a staff id to the person index that manager history records store,
            // for ManagerJobs.
            personIndex[s.UniqueId] = At(person, Index);
        }

        progress?.Report("Deine Karriere …");
        ulong human = Promises.HumanPerson(game);
        // The manager is found among the staff just read by matching the human person's id; with
        // no human person, manager, career and club info all stay null.
        var me = staff.FirstOrDefault(s => human != 0 && s.Id == At(human, Id));
        SnapshotManager? manager = human == 0 ? null : new SnapshotManager(At(human, Id), me?.Name ?? "", me?.Club, me?.Nation);
        SnapshotCareer? career = human == 0 ? null : ManagerCareer.Read(game, human, clubOfTeam, compByIndex);
        SnapshotClubInfo? clubInfo = null;
        // Club info is built only when the manager's staff entry names a club whose object was
        // found. The three finance values are longs at Balance, Balance + 8 and Balance + 16, that
        // is 88, 96 and 104; a failed read gives 0.
        if (manager?.Club is { } own && clubAt.TryGetValue(own, out var club))
            clubInfo = new SnapshotClubInfo(own, IdOf(Ptr(club, ClubStadium)),
                [.. new[] { "Kontostand", "Transferbudget", "Gehaltsbudget" }.Select((name, i) => new SnapshotClubValue("Finanzen", name, m.TryRead(club + (ulong)(Balance + 8 * i), out long v) ? v : 0, "£"))],
                IdOf(Ptr(club, Captain)), IdOf(Ptr(club, ViceCaptain)));

        progress?.Report("Tabellen und Spiele …");
        var tables = new List<SnapshotTable>();
        foreach (var (a, id) in compAt)
        {
            var rows = new List<SnapshotTableRow>();
            // Rows are 40 bytes and the loop stops once a whole row no longer fits before the end
            // pointer, so a trailing partial row is ignored. Positions are numbered from 1 in
            // memory order, and the club name is empty when the row's team has no known club.
            for (ulong r = Ptr(a, TableBegin), end = Ptr(a, TableEnd); r != 0 && r + TableRow <= end; r += TableRow)
            {
                int? rowClub = Lookup(clubOfTeam, Ptr(r, 0));
                rows.Add(new SnapshotTableRow(rows.Count + 1, rowClub, clubs.FirstOrDefault(c => c.Id == rowClub)?.Name ?? "",
                    At(r, 8), At(r, 12), At(r, 16), At(r, 20), At(r, 24), At(r, 28), At(r, 32)));
            }
            // Competitions without rows get no table.
            if (rows.Count > 0) tables.Add(new SnapshotTable(id, rows));
        }
        // A round's name is read through its holder pointer at 40, the string standing at 24 of
        // the holder with at most 63 characters; repeated round ids keep the first.
        var rounds = All(RoundClass).Select(a => new SnapshotCupRound(At(a, Id), Lookup(compAt, Ptr(a, RoundCompetition)),
            SiString.TryRead(m, Ptr(Ptr(a, RoundName), 24), 63) ?? "")).DistinctBy(r => r.Id).ToList();
        // ReadResults keeps team addresses so they can be mapped to clubs here. ShareTies runs
        // before the archive merge, so matches appended from the archive do not pass through it.
        var results = ShareTies(ReadResults(game, All(ScorelineClass), All(FixtureResultClass), compAt)
            .Select(r => r.Result with { HomeClub = Lookup(clubOfTeam, r.HomeTeamAddress), AwayClub = Lookup(clubOfTeam, r.AwayTeamAddress) }).ToList());
        // The merge needs the save name to locate the save file and the career, which
        // FixtureArchive.Read takes.
        if (saveName is not null && career is not null)
        {
            // The archive adds the matches memory no longer holds, and the goals to those it does.
            try
            {
                // Keyed by date and home and away team id, the first result per key keeping its
                // position for the archive to update. Any I/O, format or decompression failure
                // leaves the results as memory gave them.
                var held = new Dictionary<(string, int, int), int>();
                for (int i = 0; i < results.Count; i++) held.TryAdd((results[i].Date, results[i].HomeTeam, results[i].AwayTeam), i);
                // A match memory already holds keeps its own goals and takes the archive's only
                // when it has none; every other archive match is appended.
                foreach (var r in FixtureArchive.Read(MatchArchive.SaveFileOf(saveName), FixtureArchive.TeamsByIndex(clubs), career, gameDate,
                             c => clubs.FirstOrDefault(x => x.Id == c)?.League, rounds.ToDictionary(x => x.Id, x => (x.Competition, x.Name))))
                    if (held.TryGetValue((r.Date, r.HomeTeam, r.AwayTeam), out var i)) results[i] = results[i] with { Goals = results[i].Goals ?? r.Goals };
                    else results.Add(r);
            }
            catch (Exception x) when (x is IOException or InvalidDataException or UnauthorizedAccessException or ZstdSharp.ZstdException) { }
        }
        // Only stadiums referred to by some result or by the manager's club are read; OfType<int>
        // drops the nulls.
        var stadiums = ReadStadiums(game, All(StadiumClass), results.Select(r => r.Stadium).Append(clubInfo?.Stadium).OfType<int>().ToHashSet(), nationAt);

        progress?.Report("Titel, Ligatabellen und Trainer der Vereine …");
        var (managerLists, count) = LeagueHistory.FindLists(m, "tc_manager_history_ls");
        // listOfRecord maps a record's position in the manager history file (the 8-byte header
        // plus the item offset) to the list holding it; when two lists name one record, the first
        // keeps it.
        var listOfRecord = new Dictionary<int, int>();
        var managerHistory = LeagueHistory.ReadAll(m, managerLists, count);
        for (int i = 0; i < managerHistory.Length; i++)
            foreach (var offset in managerHistory[i]) listOfRecord.TryAdd(8 + (int)offset, i);
        // The manager history keeps one list per club, at the club's index.
        var listClubs = clubs.Where(c => c.Index >= 0 && c.Index < count).DistinctBy(c => c.Index).ToDictionary(c => c.Index, c => c.Id);

        // Taken uses local time; the version string is read from the version singleton with at
        // most 64 characters.
        return new JourneySnapshot
        {
            Taken = DateTime.Now, GameDate = gameDate, SaveName = saveName,
            GameVersion = SiString.TryRead(m, game.Singleton(VersionSingleton), 64) ?? "",
            Nations = nationAt.Keys.Select(a => new SnapshotNation(At(a, Id), Text(a, Name), Text(a, Code))).ToList(),
            Currencies = All(CurrencyClass).Select(a => new SnapshotCurrency(Text(a, Name), Text(a, Code), Text(a, Symbol),
                m.TryRead(a + PerPound, out double rate) ? rate : 0)).ToList(),
            Competitions = comps, Clubs = clubs, Players = players, PlayerObjects = playerObjects, PlayerLists = playerLists,
            Staff = ManagerJobs(staff, personIndex, compByIndex, listOfRecord),
            Manager = manager, Career = career, ClubInfo = clubInfo, Tables = tables, CupRounds = rounds, Results = results, Stadiums = stadiums,
            Trophies = ReadTrophies(clubs, comps), LeagueTables = ReadLeagueTables(game, clubs, comps, career),
            ManagerListClubs = listClubs, ClubCoaches = ClubCoaches(game, names, listClubs, listOfRecord, game.Rtti.Get(Staff.PersonClass)),
            AttributeCodes = [.. Codes], AttributeNames = [.. Names], AttributeGroups = [.. Groups],
        };
    }

    /// <summary>
    /// Nulls are omitted on writing and names are camel case both ways; Load uses the same options,
    /// so names round-trip and omitted values come back as their defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>Replaces the draw index a goal carries for its scorer and assister with the id of
    /// the player who played for that team in that season.</summary>
    public static List<SnapshotResult> ResolveGoals(List<SnapshotResult> results, IEnumerable<SnapshotPlayer> players)
    {
        // Players with index 0 or below are left out; several players can share one index, so each
        // index keeps a list of candidates.
        var byIndex = players.Where(p => p.Index > 0).GroupBy(p => p.Index).ToDictionary(g => g.Key, g => g.ToList());

        // PlayerOf returns the first candidate with a season of that year at that team, or null
        // when index, season or candidate is missing, so an unmatched draw index is replaced by
        // null.
        int? PlayerOf(int? index, int team, int? season)
        {
            if (index is not { } i || season is not { } year || !byIndex.TryGetValue(i, out var candidates)) return null;
            return candidates.FirstOrDefault(p => (p.Seasons ?? []).Any(z => z.Year == year && z.Team == team))?.Id;
        }

        return results.Select(r =>
        {
            // Results without goals are returned unchanged.
            if (r.Goals is null) return r;
            return r with
            {
                Goals = r.Goals.Select(g =>
                {
                    // own is the scoring side's team, other the opposing one.
                    int own = g.Home ? r.HomeTeam : r.AwayTeam;
                    int other = g.Home ? r.AwayTeam : r.HomeTeam;
                    // A season outside 1900 to 2200 is derived from the date instead, months
                    // before July counting to the previous year: 2024-03-15 gives 2023, 2024-08-01
                    // gives 2024. An unparsable date leaves season null, which makes both ids
                    // null.
                    int? season = r.Season is >= 1900 and <= 2200
                        ? r.Season
                        : DateTime.TryParse(r.Date, out var day) ? day.Year - (day.Month < 7 ? 1 : 0) : null;
                    // For a goal of type 1 the scorer is looked up in the opposing team; the
                    // assister is always looked up in the scoring side's team.
                    return g with { Player = PlayerOf(g.Player, g.Type == 1 ? other : own, season), Assist = PlayerOf(g.Assist, own, season) };
                }).ToList()
            };
        }).ToList();
    }

    /// <summary>A match without competition and matchday takes the competition of the reverse
    /// fixture played within two weeks of it.</summary>
    internal static List<SnapshotResult> ShareTies(List<SnapshotResult> results)
    {
        // Only results with a competition but no matchday can lend their competition; they are
        // grouped by home and away team.
        var ties = results.Where(r => r.Competition is not null && r.Matchday is null).ToLookup(r => (r.HomeTeam, r.AwayTeam));
        for (int i = 0; i < results.Count; i++)
        {
            var r = results[i];
            // Only results lacking both competition and matchday, with a parseable date, are
            // filled.
            if (r.Competition is not null || r.Matchday is not null || !DateTime.TryParse(r.Date, out var day)) continue;
            // The partner is the reversed pairing within 14 days either way: A against B on
            // 2024-02-10 without competition takes the competition of B against A on 2024-02-20,
            // but not of one on 2024-02-27.
            var other = ties[(r.AwayTeam, r.HomeTeam)].FirstOrDefault(x => DateTime.TryParse(x.Date, out var d) && Math.Abs((d - day).TotalDays) <= 14);
            if (other is null) continue;
            // The result's own season and round name win when present. The list is changed in
            // place and the same list is returned.
            results[i] = r with { Competition = other.Competition, Season = r.Season ?? other.Season, RoundName = r.RoundName ?? other.RoundName };
        }
        return results;
    }

    /// <summary>League tables of the seasons the manager's own clubs played in since the start of
    /// his career.</summary>
    private static List<SnapshotLeagueTable> ReadLeagueTables(FmGame game, List<SnapshotClub> clubs, List<SnapshotCompetition> comps, SnapshotCareer? career)
    {
        // The manager's clubs come from the career stations; without any, or without either
        // history file, no tables are read.
        var ownClubs = career?.Stations.Select(s => s.Club).OfType<int>().ToHashSet() ?? [];
        if (ownClubs.Count == 0 || !File.Exists(LeagueHistory.File) || !File.Exists(ManagerCareer.CompHistoryFile))
            return [];
        // The earliest year any station starts; records before it are dropped below.
        int start = career!.Stations.Min(s => DateTime.Parse(s.Start).Year);

        var (lists, count) = LeagueHistory.FindLists(game.Memory, "tc_league_history_ls");
        // A count of 0 means the history lists were not found in memory.
        if (count == 0) return [];

        var history = LeagueHistory.ReadAll(game.Memory, lists, count);
        var shared = ManagerCareer.ReadShared(LeagueHistory.File);
        // ClubOfList decides which history list belongs to which club, using both shared files.
        var clubOf = LeagueHistory.ClubOfList(history, shared, ManagerCareer.ReadShared(ManagerCareer.CompHistoryFile), clubs, comps);

        var seen = new HashSet<(int Year, int Competition)>();
        foreach (var (list, club) in clubOf)
        {
            // Only lists of the manager's own clubs add (year, competition index) pairs, and the
            // set removes duplicates across clubs.
            if (!ownClubs.Contains(club)) continue;
            foreach (var item in history[list])
            {
                // Items are offsets into the shared file after its 8-byte header; a record needs
                // 24 bytes, and the first two fields are read as year and competition index.
                int offset = 8 + (int)item;
                // The bound check comes first so a short file cannot make BitConverter read past
                // its end.
                if (offset + 24 > shared.Length || BitConverter.ToUInt16(shared, offset) < start) continue;
                seen.Add((BitConverter.ToUInt16(shared, offset), BitConverter.ToUInt16(shared, offset + 2)));
            }
        }

        var compIdByIndex = comps.DistinctBy(c => c.Index).ToDictionary(c => c.Index, c => c.Id);
        // Tables builds the tables for the collected season and competition pairs, turning indices
        // into ids.
        return LeagueHistory.Tables(history, shared, clubOf, seen, compIdByIndex);
    }

    /// <summary>Adds the manager history records of each staff member as his jobs.</summary>
    private static List<SnapshotStaff> ManagerJobs(List<SnapshotStaff> staff, Dictionary<int, int> personIndex,
        Dictionary<int, int> compId, Dictionary<int, int> listOfRecord)
    {
        if (!File.Exists(ManagerCareer.ManagerHistoryFile)) return staff;  // no manager career in this save
        // Records are 31 bytes after an 8-byte header: person index at 0, start and end date keys
        // at 4 and 8, competition index at 12, and three 16-bit counts at 20, 22 and 24.
        const int Size = 31;
        var data = ManagerCareer.ReadShared(ManagerCareer.ManagerHistoryFile);
        var byPerson = new Dictionary<int, List<SnapshotManagerJob>>();
        // The HashSet removes person indices shared by several staff and negative ones are
        // skipped; each remaining person scans the whole file.
        foreach (int o in new HashSet<int>(personIndex.Values.Where(i => i >= 0)))
        {
            for (int x = 8; x + Size <= data.Length; x += Size)
            {
                if (BitConverter.ToInt32(data, x) != o) continue;
                var from = new SiDate(DateKey(BitConverter.ToInt32(data, x + 4)));
                var to = new SiDate(DateKey(BitConverter.ToInt32(data, x + 8)));
                // Records with an invalid start or end date are dropped.
                if (!from.IsValid || !to.IsValid) continue;

                // The competition index becomes an id where known; the record position x links the
                // job to its history list through listOfRecord, -1 when no list holds it.
                int comp = BitConverter.ToInt32(data, x + 12);
                (byPerson.TryGetValue(o, out var list) ? list : byPerson[o] = []).Add(new SnapshotManagerJob(
                    Date(from), Date(to), compId.TryGetValue(comp, out var cr) ? cr : null,
                    BitConverter.ToUInt16(data, x + 20), BitConverter.ToUInt16(data, x + 22), BitConverter.ToUInt16(data, x + 24),
                    listOfRecord.GetValueOrDefault(x, -1)));
            }
        }
        // Jobs are ordered by their yyyy-MM-dd start string, which sorts by date; staff without
        // records are returned unchanged.
        return staff.Select(s => personIndex.TryGetValue(s.Id, out var o) && byPerson.TryGetValue(o, out var rows)
            ? s with { Jobs = rows.OrderBy(j => j.Start).ToList() } : s).ToList();
    }

    /// <summary>Every coaching stretch in the manager history whose record belongs to a known
    /// club, with the person who held it where that person can be found.</summary>
    private static List<SnapshotClubCoach> ClubCoaches(FmGame game, NameTable names, Dictionary<int, int> listClubs,
        Dictionary<int, int> listOfRecord, ulong staffVtable)
    {
        var result = new List<SnapshotClubCoach>();
        // Rows come from the records the history lists name, not from a file scan, and only lists
        // that belong to a known club count.
        if (listClubs.Count == 0 || !File.Exists(ManagerCareer.ManagerHistoryFile)) return result;
        const int Size = 31;
        var data = ManagerCareer.ReadShared(ManagerCareer.ManagerHistoryFile);
        var rows = new List<(int ClubId, int Person, SiDate From, SiDate To, int Won, int Drawn, int Lost)>();
        foreach (var (offset, list) in listOfRecord)
        {
            // offset already includes the header, so the check guards the full 31-byte read.
            if (!listClubs.TryGetValue(list, out var clubId) || offset + Size > data.Length) continue;
            var from = new SiDate(DateKey(BitConverter.ToInt32(data, offset + 4)));
            var to = new SiDate(DateKey(BitConverter.ToInt32(data, offset + 8)));
            if (!from.IsValid || !to.IsValid) continue;
            rows.Add((clubId, BitConverter.ToInt32(data, offset), from, to,
                      BitConverter.ToUInt16(data, offset + 20), BitConverter.ToUInt16(data, offset + 22), BitConverter.ToUInt16(data, offset + 24)));
        }
        // wanted holds the person indices whose names must be found.
        var wanted = rows.Select(r => r.Person).ToHashSet();

        var owners = new Dictionary<int, (int Id, string Name)>();
        var human = Promises.HumanPerson(game);
        // The human manager's person is recorded first under "Du", so the heap scan does not
        // replace it.
        if (human != 0 && game.Memory.TryRead(human + Index, out int humanIndex) && wanted.Contains(humanIndex))
            owners[humanIndex] = (game.Memory.Read<int>(human + Id), "Du");
        // The heap is searched for the person-class vtable value; each hit is the person part, so
        // subtracting PersonPart gives the staff object that Staff.Read expects.
        var hits = HeapScanner.FindQwords(game.Memory, new HashSet<ulong> { staffVtable }, staffVtable, staffVtable + 1);
        foreach (var obj in hits.Select(h => h.Address - PersonPart).Distinct())
        {
            // Persons not wanted or already named are skipped, and objects Staff.Read rejects are
            // passed over.
            if (!game.Memory.TryRead(obj + PersonPart + Index, out int person) || !wanted.Contains(person) || owners.ContainsKey(person)) continue;
            try { var s = Staff.Read(game, obj, names); owners[person] = (s.UniqueId, s.DisplayName); }
            catch (Exception x) when (x is InvalidOperationException or ArgumentException) { }
        }

        // Rows come out by raw start date; a person never found gets a null id and "?" as name.
        foreach (var r in rows.OrderBy(r => r.From.Raw))
            result.Add(new SnapshotClubCoach(r.ClubId, owners.TryGetValue(r.Person, out var o) ? o.Id : null,
                owners.TryGetValue(r.Person, out o) ? o.Name : "?", Date(r.From), Date(r.To), r.Won, r.Drawn, r.Lost));
        return result;
    }

    private static int? Profile(Player p, string name)
    {
        // A field name missing from Player.Profile gives null instead of failing.
        var field = Player.Profile.FirstOrDefault(f => f.Name == name);
        return field is null ? null : p.ProfileValue(field);
    }

    /// <summary>The clubs that finished on the first two places of a competition, per season
    /// after 1900.</summary>
    private static List<SnapshotTrophy> ReadTrophies(List<SnapshotClub> clubs, List<SnapshotCompetition> comps)
    {
        // Each 55-byte row after the 8-byte header holds a competition index at 0, a 16-bit value
        // at 4 passed on with the trophy, the first and second placed team indices at 8 and 12,
        // and a date in two 16-bit halves at 51 and 53.
        if (!File.Exists(ManagerCareer.CompHistoryFile)) return [];
        var data = ManagerCareer.ReadShared(ManagerCareer.CompHistoryFile);
        const int RowSize = 55;

        // Team index to club id; the first club with a given team index wins.
        var teamClub = new Dictionary<int, int>();
        foreach (var c in clubs)
            foreach (var t in c.Teams)
                teamClub.TryAdd(t.Index, c.Id);
        var compOf = comps.DistinctBy(c => c.Index).ToDictionary(c => c.Index, c => c.Id);

        var result = new List<SnapshotTrophy>();
        for (int off = 8; off + RowSize <= data.Length; off += RowSize)
        {
            // The half at 53 forms the upper 16 bits, read next as the year; DateKey then clears
            // bits 9 to 15.
            int start = DateKey(BitConverter.ToUInt16(data, off + 53) << 16 | BitConverter.ToUInt16(data, off + 51));
            // Rows dated 1900 or earlier are skipped.
            if (start >> 16 <= 1900) continue;
            for (int r = 0; r < 2; r++)
            {
                // A place whose team index is unknown yields no trophy, so a row gives zero, one
                // or two entries; r + 1 is the place.
                if (!teamClub.TryGetValue(BitConverter.ToInt32(data, off + 8 + r * 4), out var club)) continue;
                result.Add(new SnapshotTrophy(
                    compOf.TryGetValue(BitConverter.ToInt32(data, off), out var comp) ? comp : null,
                    BitConverter.ToUInt16(data, off + 4), Date(new SiDate(start)), club, r + 1));
            }
        }
        return result;
    }

    /// <summary>Adds seasons, transfers, injuries and awards to the players of a snapshot.</summary>
    public static List<SnapshotPlayer> WithSeasons(FmGame game, JourneySnapshot snapshot, IEnumerable<SnapshotPlayer> players)
    {
        var list = players.ToList();
        // Team index to team and club id, first entry per index kept, because the season, transfer
        // and injury readers work with indices.
        var teams = snapshot.Clubs.SelectMany(c => c.Teams.Select(t => (t.Index, Ids: (Team: t.Id, Club: c.Id))))
            .DistinctBy(t => t.Index).ToDictionary(t => t.Index, t => t.Ids);
        var competitions = snapshot.Competitions.DistinctBy(c => c.Index).ToDictionary(c => c.Index, c => c.Id);
        // Only players whose memory address was kept in the snapshot get seasons read.
        var objects = list.Where(p => snapshot.PlayerObjects.ContainsKey(p.Id)).ToDictionary(p => p.Id, p => snapshot.PlayerObjects[p.Id]);
        var seasons = PlayerSeasons.Read(game, objects, teams, competitions);

        // A club's first team is the one labelled "1. Mannschaft", otherwise its first team,
        // otherwise null.
        var firstTeam = snapshot.Clubs.DistinctBy(c => c.Id).ToDictionary(c => c.Id, c => c.Teams.FirstOrDefault(t => t.Label == "1. Mannschaft")?.Id
                                                                                       ?? c.Teams.FirstOrDefault()?.Id);
        var clubOfTeam = snapshot.Clubs.SelectMany(c => c.Teams.Select(t => (t.Id, c))).DistinctBy(t => t.Id)
            .ToDictionary(t => t.Id, t => t.c);
        // drawOrder maps a player's index to his id; repeated indices keep the first player in the
        // list.
        var drawOrder = list.DistinctBy(p => p.Index).ToDictionary(p => p.Index, p => p.Id);
        var clubOfIndex = teams.ToDictionary(t => t.Key, t => t.Value.Club);
        var transfers = Transfers.Read(drawOrder, clubOfIndex);
        // Archive deals are merged only when the save name is known; read failures leave the
        // memory transfers alone.
        if (snapshot.SaveName is { } saveName)
        {
            try { MergeTransfers(transfers, TransferArchive.Read(MatchArchive.SaveFileOf(saveName), drawOrder, clubOfIndex)); }
            catch (Exception x) when (x is IOException or InvalidDataException or UnauthorizedAccessException or ZstdSharp.ZstdException) { }
        }

        var injuries = new Dictionary<int, List<SnapshotInjury>>();
        // An IOException leaves injuries, and below awards, empty instead of failing.
        try { injuries = InjuryHistory.Read(game, drawOrder, objects); }
        catch (IOException) { }

        var awards = new Dictionary<int, List<SnapshotAward>>();
        try { awards = AwardHistory.Read(game, drawOrder); }
        catch (IOException) { }

        // Only the season flagged current is touched. When the player's team is known, that team
        // with its club and league replaces the season's if club or team differ; otherwise a
        // season without a club takes the player's club, its first team and, if missing, its
        // league.
        SnapshotSeason Current(SnapshotPlayer p, SnapshotSeason s)
        {
            if (s.Current != true) return s;
            if (p.Team is { } t && clubOfTeam.TryGetValue(t, out var c))
                return c.Id != s.Club || t != s.Team
                    ? s with { Club = c.Id, Team = t, League = c.League } : s;
            if (s.Club is not null || p.Club is not { } cl) return s;
            return s with { Club = cl, Team = firstTeam.GetValueOrDefault(cl), League = s.League ?? snapshot.Clubs.FirstOrDefault(x => x.Id == cl)?.League };
        }

        return list.Select(p =>
        {
            // Players without season rows keep their seasons as they were; transfers, injuries and
            // awards become null where none were found.
            var player = seasons.TryGetValue(p.Id, out var rows) ? p with { Seasons = rows.Select(s => Current(p, s)).ToList() } : p;
            return player with { Transfers = transfers.GetValueOrDefault(p.Id),
                                 Injuries = injuries.GetValueOrDefault(p.Id),
                                 Awards = awards.GetValueOrDefault(p.Id) };
        }).ToList();
    }

    /// <summary>Adds the archived deals to the transfer history. A deal already on record within a
    /// week is skipped; an earlier permanent move between the same clubs is replaced.</summary>
    internal static void MergeTransfers(Dictionary<int, List<SnapshotTransfer>> history, Dictionary<int, List<SnapshotTransfer>> deals)
    {
        foreach (var (player, found) in deals)
        {
            // A player with deals but no history gets a new list.
            if (!history.TryGetValue(player, out var moves)) history[player] = moves = [];
            foreach (var d in found)
            {
                var date = DateTime.Parse(d.Date);
                // A deal between the same two clubs within 7 days of a listed one counts as the
                // same deal.
                if (moves.Any(m => m.To == d.To && m.From == d.From && Math.Abs((DateTime.Parse(m.Date) - date).TotalDays) <= 7)) continue;
                // An earlier permanent move between the same clubs is removed unless the player
                // left d.To in between: with A to B on 2022-01-10 and a new A to B on 2023-07-01
                // the older goes, but a B to C move on 2022-08-01 keeps it. Dates compare as
                // yyyy-MM-dd strings, which order like dates.
                moves.RemoveAll(m => !m.Loan && m.To == d.To && m.From == d.From && DateTime.Parse(m.Date) < date
                    && !moves.Any(x => x.From == d.To && string.CompareOrdinal(x.Date, m.Date) > 0 && string.CompareOrdinal(x.Date, d.Date) < 0));
                moves.Add(d);
            }
            // Only lists of players with deals are re-sorted.
            moves.Sort((a, b) => string.CompareOrdinal(a.Date, b.Date));
        }
    }

    public static void Save(JourneySnapshot snapshot, string path)
    {
        // The target directory is created first so File.Create works on a new path; the using
        // declarations dispose the gzip stream before the file, which flushes the compressed data.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var file = File.Create(path);
        using var zip = new GZipStream(file, CompressionLevel.Optimal);
        JsonSerializer.Serialize(zip, snapshot, Json);
    }

    public static JourneySnapshot Load(string path)
    {
        using var file = File.OpenRead(path);
        using var zip = new GZipStream(file, CompressionMode.Decompress);
        // A file holding JSON null gives an InvalidDataException instead of a null snapshot.
        return JsonSerializer.Deserialize<JourneySnapshot>(zip, Json) ?? throw new InvalidDataException("Leerer Schnappschuss.");
    }

    private static List<SnapshotStadium> ReadStadiums(FmGame game, List<ulong> objects, HashSet<int> ids, Dictionary<ulong, int> nationId)
    {
        var m = game.Memory;
        var result = new List<SnapshotStadium>();
        foreach (var obj in objects.Distinct())
        {
            // Each stadium is read as one 128-byte block: id at 12, name string pointer at 64, a
            // holder at 96 with city string at 24 and nation at 32, latitude and longitude floats
            // at 112 and 116, capacity at 124.
            var b = new byte[128];
            if (!m.TryRead(obj, b)) continue;
            int id = BitConverter.ToInt32(b, Id);
            // Remove keeps only wanted ids and makes a stadium found twice count once; it also
            // empties the set passed in as stadiums are found.
            if (!ids.Remove(id)) continue;

            ulong holder = BitConverter.ToUInt64(b, 96);
            var name = SiString.TryRead(m, BitConverter.ToUInt64(b, 64), 1024);
            var city = holder != 0 && m.TryRead<ulong>(holder + 24, out var cityName) ? SiString.TryRead(m, cityName, 1024) ?? "" : "";
            int? country = holder != 0 && m.TryRead<ulong>(holder + 32, out var natAddr) ? Lookup(nationId, natAddr) : null;

            result.Add(new SnapshotStadium(
                Id: id, Name: name ?? "", City: city, Nation: country,
                Latitude: Math.Round(BitConverter.ToSingle(b, 112), 5),
                Longitude: Math.Round(BitConverter.ToSingle(b, 116), 5),
                Capacity: BitConverter.ToInt32(b, 124)));
        }
        return result;
    }

    /// <summary>Every played match once per day and pairing, with what the matching fixture
    /// result adds to it.</summary>
    private static List<RawResult> ReadResults(FmGame game, List<ulong> scorelines, List<ulong> fixtureResults,
        Dictionary<ulong, int> compId)
    {
        // Same mask as DateKey, applied to both fixture and scoreline dates so their keys match.
        static int Day(int raw) => raw & ~0xFE00;
        var m = game.Memory;
        var texts = new Dictionary<ulong, string?>();

        // Text follows a holder pointer at 40, then a string pointer at 24 holding a 32-bit length
        // and UTF-8 bytes; only lengths 1 to 63 are read, and every outcome, null included, is
        // cached by the holder pointer.
        string? Text(ulong name)
        {
            if (name == 0) return null;
            if (!m.TryRead<ulong>(name + 40, out var p) || p == 0) return null;
            if (texts.TryGetValue(p, out var cached)) return cached;
            string? t = null;
            if (m.TryRead<ulong>(p + 24, out var ch) && ch != 0 && m.TryRead<int>(ch, out var n) && n is > 0 and < 64)
                t = System.Text.Encoding.UTF8.GetString(m.ReadBytes(ch + 4, n));
            return texts[p] = t;
        }

        // A null or unreadable team gives id 0.
        int TeamId(ulong team) => team != 0 && m.TryRead<int>(team + Id, out var id) ? id : 0;

        // Fixture data is keyed by date key and home and away team addresses; a later fixture with
        // the same key overwrites an earlier one.
        var scoreOf = new Dictionary<(int Day, ulong Home, ulong Away), (int? Competition, int Season, int Round, int? Matchday, int Stadium, string? RoundName)>();
        foreach (var address in fixtureResults.Distinct())
        {
            // 96-byte fixture: team pointers at 8 and 16, competition pointer at 32 whose pointer
            // at 24 is looked up in compId, evidence pointer at 40 with matchday at 12, date key
            // at 76, season at 48, a byte at 59 and stadium at 92.
            var b = new byte[96];
            if (!m.TryRead(address, b)) continue;
            var home = BitConverter.ToUInt64(b, 8);
            var away = BitConverter.ToUInt64(b, 16);
            var key = Day(BitConverter.ToInt32(b, 32 + 8 + 36));
            var compAddress = BitConverter.ToUInt64(b, 32);
            var evidenceAddress = BitConverter.ToUInt64(b, 40);
            int? comp = compAddress != 0 && m.TryRead<ulong>(compAddress + 24, out var ca) && compId.TryGetValue(ca, out var ci)
                ? ci : null;
            // The round name is read through the same competition pointer.
            var round = Text(compAddress);
            int? matchday = evidenceAddress != 0 && m.TryRead<int>(evidenceAddress + 12, out var md) ? md : null;
            scoreOf[(key, home, away)] = (comp, BitConverter.ToInt32(b, 32 + 16), b[32 + 27], matchday, BitConverter.ToInt32(b, 32 + 60), round);
        }

        var seen = new HashSet<(int Day, ulong Home, ulong Away)>();
        var results = new List<RawResult>();
        foreach (var address in scorelines.Distinct())
        {
            // 72-byte scoreline: date key at 32, team pointers at 40 and 48, goals at 56 and 57,
            // two bytes at 62 and 63 where 255 gives null, and a side byte at 66.
            var b = new byte[72];
            if (!m.TryRead(address, b)) continue;
            var date = new SiDate(Day(BitConverter.ToInt32(b, 32)));
            if (!date.IsValid) continue;
            ulong home = BitConverter.ToUInt64(b, 40), away = BitConverter.ToUInt64(b, 48);
            // Only side values 1 and 2 are accepted; 2 swaps the pointers so hk and ak are home
            // and away.
            if (home == 0 || away == 0 || b[66] is not (1 or 2)) continue;
            var (hk, ak) = b[66] == 1 ? (home, away) : (away, home);
            // One result per day and pairing, even when several scorelines describe the same
            // match.
            if (!seen.Add((date.Raw, hk, ak))) continue;

            // Without a matching fixture the default tuple remains, and its nulls and zeros become
            // nulls below.
            scoreOf.TryGetValue((date.Raw, hk, ak), out var fixture);
            results.Add(new RawResult(hk, ak, new SnapshotResult(
                date.ToDateTime().ToString("yyyy-MM-dd"),
                TeamId(hk), TeamId(ak),
                null, null,
                b[56], b[57],
                b[62] != 255 ? b[62] : null,
                b[63] != 255 ? b[63] : null,
                fixture.Competition,
                fixture.Season != 0 ? fixture.Season : null,
                fixture.Matchday,
                fixture.Stadium != 0 ? fixture.Stadium : null,
                null,
                fixture.RoundName,
                null)));
        }
        return results;
    }

    /// <summary>
    /// A null address or an address missing from the map gives null.
    /// </summary>
    private static int? Lookup(Dictionary<ulong, int> map, ulong address)
        => address != 0 && map.TryGetValue(address, out var id) ? id : null;

    /// <summary>
    /// Invalid or absent dates give null; valid ones become yyyy-MM-dd strings.
    /// </summary>
    private static string? Date(SiDate? d) => d is { IsValid: true } v ? v.ToDateTime().ToString("yyyy-MM-dd") : null;

    /// <summary>
    /// Clears bits 9 to 15: 0x0001FE05 gives 0x00010005.
    /// </summary>
    internal static int DateKey(int raw) => raw & ~0xFE00;

    /// <summary>
    /// Keeps the team addresses beside the result so Take can map them to clubs through clubOfTeam,
    /// which is keyed by address.
    /// </summary>
    private sealed record RawResult(ulong HomeTeamAddress, ulong AwayTeamAddress, SnapshotResult Result);
}
