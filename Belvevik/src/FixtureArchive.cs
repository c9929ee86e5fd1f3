using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using ObdetixEditor;
using ZstdSharp;

namespace Belvevik;

/// <summary>Fixture archive of a save: the played matches the engine keeps, read back into results.
/// League seasons the user's teams played in come out whole; cup ties are placed in a competition
/// and round through the teams' cup history, and the goalscorers come from the archive's own
/// goal lists.</summary>
public static class FixtureArchive
{
    public const string Part = "rgman/fix_man.dat";

    public static List<SnapshotResult> Read(string saveFile,
        IReadOnlyDictionary<int, (int Team, int Club)> teams, SnapshotCareer career, string gameDate,
        Func<int, int?> leagueOf, IReadOnlyDictionary<int, (int? Competition, string Name)> rounds = null)
    {
        if (!File.Exists(saveFile)) return [];
        var save = new SaveFile(saveFile);
        if (!save.Has(Part)) return [];
        // Each team id maps to its first team index. The own keys and the cup lookups use these
        // indices, not team ids.
        var teamOf = teams.GroupBy(t => t.Value.Team).ToDictionary(g => g.Key, g => g.First().Key);
        var season = SeasonOf(gameDate);
        // The user's own teams by season: every recorded league season, and the current league of a
        // station that has not ended.
        var own = new Dictionary<(int Team, int Season), int>();
        foreach (var station in career.Stations)
        {
            if (station.Club is not { } club || station.Team is not { } team || !teamOf.TryGetValue(team, out var idx)) continue;
            foreach (var entry in station.Seasons ?? [])
                if (entry.Competition is { } c) own[(idx, entry.Year - 1)] = c;
            // TryAdd keeps a recorded season over the guessed current league.
            if (station.End is null && leagueOf(club) is { } current)
                own.TryAdd((idx, season), current);
        }
        if (own.Count == 0) return [];
        var all = Scan(save.Read(Part));
        // A negative Matchday marks every fixture that is not a league fixture. These are the cup
        // candidates below.
        var league = all.Where(f => f.Matchday >= 0).ToList();
        var rows = new List<SnapshotResult>();
        foreach (var (key, id) in own)
        {
            var (team, fixtureSeason) = key;
            var teamsInLeague = new HashSet<int> { team };
            foreach (var f in league)
                if (f.Season == fixtureSeason && (f.Home == team || f.Away == team))
                { teamsInLeague.Add(f.Home); teamsInLeague.Add(f.Away); }
            // With fewer than three teams the user's team has met at most one opponent, which is
            // not taken as a league.
            if (teamsInLeague.Count < 3) continue;
            if (Trace is not null)
                foreach (var t in teamsInLeague)
                    if (league.Count(f => f.Season == fixtureSeason
                        && (f.Home == t || f.Away == t) && teamsInLeague.Contains(f.Home) && teamsInLeague.Contains(f.Away)) != 2 * (teamsInLeague.Count - 1))
                        Trace($"league {fixtureSeason}: team {t} has {league.Count(f => f.Season == fixtureSeason && (f.Home == t || f.Away == t) && teamsInLeague.Contains(f.Home) && teamsInLeague.Contains(f.Away))} matches");
            foreach (var f in league)
                if (f.Season == fixtureSeason && teamsInLeague.Contains(f.Home) && teamsInLeague.Contains(f.Away)
                    && teams.TryGetValue(f.Home, out var home) && teams.TryGetValue(f.Away, out var away))
                    rows.Add(new SnapshotResult(f.Date, home.Team, away.Team, home.Club, away.Club, f.HomeGoals, f.AwayGoals,
                        f.HomePenalties, f.AwayPenalties, id, f.Season, f.Matchday, f.Neutral ? 0 : null, f.Attendance,
                        null, f.Home == team || f.Away == team ? f.Goals : null));
        }
        // Without round names no cup tie is placed, and only league rows are returned.
        if (rounds is null) return rows;
        // The cup fixtures of the user's teams.
        var cups = all.Where(f => f.Matchday < 0
            && (own.ContainsKey((f.Home, f.Season)) || own.ContainsKey((f.Away, f.Season)))).ToList();
        Func<int, int?> compOf = round => rounds.TryGetValue(round, out var r) ? r.Competition : null;
        var teamHits = CupHistory.RoundsOf(cups.SelectMany(f => new[] { f.Home, f.Away }).ToHashSet());
        foreach (var f in cups)
            Trace?.Invoke($"raw cup {f.Date} {f.Home}{(teams.ContainsKey(f.Home) ? "" : "?")}-{f.Away}{(teams.ContainsKey(f.Away) ? "" : "?")} {f.HomeGoals}:{f.AwayGoals} " +
                $"stage {f.Stage} round {f.Round} kind {f.Kind} | home history {string.Join(",", teamHits.GetValueOrDefault(f.Home)?.Where(r => r.Season == f.Season).Select(r => r.Round) ?? [])} | away history {string.Join(",", teamHits.GetValueOrDefault(f.Away)?.Where(r => r.Season == f.Season).Select(r => r.Round) ?? [])}");
        var named = new List<(Fixture F, int Team, int Competition)>();
        foreach (var f in cups)
        {
            // A tie belongs to a competition both teams have in their history for its season; the most
            // frequent one shared wins.
            if (!teamHits.TryGetValue(f.Home, out var homeHistory) || !teamHits.TryGetValue(f.Away, out var awayHistory)) continue;
            // Only competitions the away team's history has in this season count for the match
            // with the home team.
            var awayComps = awayHistory.Where(r => InSeason(r, f)).Select(r => compOf(r.Round)).OfType<int>().ToHashSet();
            if (homeHistory.Where(r => InSeason(r, f)).Select(r => compOf(r.Round)).OfType<int>().Where(awayComps.Contains)
                .GroupBy(c => c).OrderByDescending(g => g.Count()).Select(g => (int?)g.Key).FirstOrDefault() is { } comp)
                named.Add((f, own.ContainsKey((f.Home, f.Season)) ? f.Home : f.Away, comp));
        }
        // What is left: the opponent's history alone, where it names a single competition.
        foreach (var f in cups.Except(named.Select(x => x.F)).ToList())
        {
            var ownTeam = own.ContainsKey((f.Home, f.Season)) ? f.Home : f.Away;
            var other = ownTeam == f.Home ? f.Away : f.Home;
            if (!teamHits.TryGetValue(other, out var history))
                continue;
            var cands = history.Where(r => InSeason(r, f)).Select(r => compOf(r.Round)).OfType<int>().Distinct().ToList();
            if (cands.Count == 1) named.Add((f, ownTeam, cands[0]));
        }
        // A first leg with no second leg takes the competition of the user's other ties of the same
        // season, stage and kind, leaving out those already holding a tie of the same round.
        foreach (var f in cups.Except(named.Select(x => x.F)).Where(f => !f.SecondLeg && !cups.Any(x => x.SecondLeg
            && x.Home == f.Away && x.Away == f.Home && x.Season == f.Season)).ToList())
        {
            var ownTeam = own.ContainsKey((f.Home, f.Season)) ? f.Home : f.Away;
            // Only ties already placed for this team in the same season, stage and kind are
            // considered.
            var same = named.Where(x => x.Team == ownTeam && x.F.Season == f.Season && x.F.Stage == f.Stage && x.F.Kind == f.Kind).ToList();
            var rest = same.Select(x => x.Competition).Distinct().ToList();
            // When several competitions remain, those already holding a tie with this stage key
            // are dropped, since a round takes one tie per competition.
            if (rest.Count > 1)
                rest = rest.Where(c => !same.Any(x => x.Competition == c && StageKey(x.F) == StageKey(f))).ToList();
            if (rest.Count == 1)
                named.Add((f, ownTeam, rest[0]));
        }
        foreach (var g in named.GroupBy(x => (x.Team, x.F.Season, x.Competition)))
        {
            // The history rounds of the group's competition, in id order, are matched to the
            // group's stage keys in order.
            var names = teamHits.GetValueOrDefault(g.Key.Team, []).Where(r => InSeason(r, g.First().F) && compOf(r.Round) == g.Key.Competition)
                .Select(r => r.Round).Distinct().Order().ToList();
            var keys = g.Select(x => StageKey(x.F)).Distinct().Order().ToList();
            Trace?.Invoke($"group {g.Key}: names {string.Join(",", names)} keys {string.Join(",", keys)} dates {string.Join(",", g.Select(x => x.F.Date))}");
            var rnds = rounds.Where(r => r.Value.Competition == g.Key.Competition && r.Value.Name.Length > 0).OrderBy(r => r.Key).Select(r => r.Value.Name).ToList();
            foreach (var (f, team, comp) in g)
            {
                if (!teams.TryGetValue(f.Home, out var home) || !teams.TryGetValue(f.Away, out var away)) continue;
                // The history's round at the same position as the tie's stage; else, for a kind-3 first
                // stage, the competition's named round by number.
                var i = keys.IndexOf(StageKey(f));
                // The i-th stage key takes the i-th history round. If the tie has more keys than
                // the history has rounds, the kind-3 fallback or no label applies.
                var label = i < names.Count && rounds.TryGetValue(names[i], out var rd) && rd.Name.Length > 0
                    ? rd.Name : f.Kind == 3 && f.Stage == 0 && f.Round < rnds.Count ? rnds[f.Round] : null;
                rows.Add(new SnapshotResult(f.Date, home.Team, away.Team, home.Club, away.Club, f.HomeGoals, f.AwayGoals,
                    f.HomePenalties, f.AwayPenalties, comp, f.Season, null, f.Neutral ? 0 : null, f.Attendance, label, f.Goals));
            }
        }
        // Ties no competition was found for are kept without one where their goals were read.
        foreach (var f in cups.Except(named.Select(x => x.F)))
            if (f.Goals is not null && teams.TryGetValue(f.Home, out var home) && teams.TryGetValue(f.Away, out var away))
                rows.Add(new SnapshotResult(f.Date, home.Team, away.Team, home.Club, away.Club, f.HomeGoals, f.AwayGoals,
                    f.HomePenalties, f.AwayPenalties, null, f.Season, null, f.Neutral ? 0 : null, f.Attendance, null, f.Goals));
        return rows;
    }

    /// <summary>
    /// When teams share an index, the one whose id equals its club's id is kept, then the lowest
    /// index order decides among the rest.
    /// </summary>
    public static Dictionary<int, (int Team, int Club)> TeamsByIndex(IEnumerable<SnapshotClub> clubs) =>
        clubs.SelectMany(c => c.Teams.Select(t => (t.Index, t.Id, Club: c.Id)))
            .OrderBy(t => t.Club == t.Id ? 0 : 1).ThenBy(t => t.Index).DistinctBy(t => t.Index)
            .ToDictionary(t => t.Index, t => (t.Id, t.Club));

    /// <summary>
    /// Seasons start in July. "2024-03-10" is season 2023, and "2024-08-01" is 2024.
    /// </summary>
    private static int SeasonOf(string date) =>
        int.Parse(date[..4]) - (int.Parse(date[5..7]) < 7 ? 1 : 0);

    /// <summary>Whether a cup history row belongs to the fixture's season, or to its calendar year
    /// where the row's season is a calendar year.</summary>
    static bool InSeason((int Round, int Season, int Year) r, Fixture f) =>
        r.Season == f.Season || r.Season == r.Year && r.Season == int.Parse(f.Date[..4]);

    /// <summary>The fixture's stage and round as one key; every tie of stage 1 shares one.</summary>
    static int StageKey(Fixture f) => f.Stage != 1 ? f.Stage << 8 | f.Round : 256;

    private readonly record struct Fixture(int Home, int Away, string Date, int Season, int Matchday, int HomeGoals, int AwayGoals,
        int Attendance, int Stage = 0, int Round = 0, int Kind = 0, bool SecondLeg = false, bool Neutral = false,
        int? HomePenalties = null, int? AwayPenalties = null, List<SnapshotGoal> Goals = null);

    /// <summary>Zstandard frame magic; the archive's records before the first frame are stored plain.</summary>
    static readonly byte[] Magic = [0x28, 0xB5, 0x2F, 0xFD];

    static readonly byte[] Ff5 = [0xFF, 0xFF, 0xFF, 0xFF, 0xFF];
    static readonly byte[] Ff4 = [0xFF, 0xFF, 0xFF, 0xFF];

    static List<Fixture> Scan(byte[] container)
    {
        var all = new List<Fixture>();
        var first = container.AsSpan().IndexOf(Magic);
        // With no frame, the whole container is scanned plain, and the decompression reads
        // nothing.
        if (first < 0) first = container.Length;
        var state = new State();
        Scan(container.AsSpan(0, first), state, all);
        // The state is fresh for the compressed part, so a score left pending at the end of the
        // plain prefix is never attached to a fixture from the frames.
        state = new State();
        var buf = new byte[8 << 20];
        var filled = 0;
        using var chunks = new DecompressionStream(new MemoryStream(container, first, container.Length - first), 0, true, true);
        while (true)
        {
            int n;
            // A damaged stream ends the data like its end does.
            try { n = chunks.Read(buf, filled, buf.Length - filled); }
            catch (ZstdException) { n = 0; }
            filled += n;
            var eof = n == 0;
            // Outside the last chunk, records are started no later than 1309 bytes (a score record
            // with its longest goal list) before the filled end, so one that straddles the chunk
            // boundary is read whole on the next pass. At the end everything is scanned. Min
            // guards against the returned offset running past the filled bytes after a skip.
            var consumed = Math.Min(filled, Scan(buf.AsSpan(0, filled), state, all,
                eof ? filled : Math.Max(0, filled - 1309)));
            if (eof) break;
            // The unconsumed tail moves to the front of the buffer so the next Read appends after
            // it. State is kept, so a score record read in one chunk still pairs with a fixture in
            // the next.
            Buffer.BlockCopy(buf, consumed, buf, 0, filled - consumed);
            filled -= consumed;
        }
        return all;
    }

    /// <summary>Scans for score records and the fixture records that follow them, starting no
    /// record at or past the limit; returns the offset to resume from. Streaming holds 1309 bytes
    /// back for a record the next chunk may finish.</summary>
    static int Scan(ReadOnlySpan<byte> b, State s, List<Fixture> list, int limit = int.MaxValue)
    {
        limit = Math.Min(limit, b.Length);
        var i = 0;
        for (; i < limit; i++)
        {
            // A score record needs 17 bytes from its 0x1C tag. The goal list is checked separately
            // against the span end.
            if (b[i] == 0x1C && i + 17 <= b.Length && IsScore(b, i))
            {
                // A score record precedes its fixture: the id, the score (or the after-extra-time
                // score where present), the shootout, the attendance and the goal list.
                s.HasResult = true;
                s.Id = BitConverter.ToInt32(b.Slice(i + 1));
                var extraTime = b[i + 6] != 255;
                var shootout = b[i + 7] != 255;
                // A present byte at +6 is the after-extra-time score and replaces the regular one
                // at +5. The away side is at +10 and +9.
                s.HomeGoals = extraTime ? b[i + 6] : b[i + 5];
                s.AwayGoals = extraTime ? b[i + 10] : b[i + 9];
                s.HomePenalties = shootout ? b[i + 7] : null;
                s.AwayPenalties = shootout ? b[i + 11] : null;
                s.Attendance = BitConverter.ToInt32(b.Slice(i + 13));
                s.Goals = GoalsAfter(b, i, s.HomeGoals, s.AwayGoals);
                i += 16;
            }
            else if ((b[i] == 0 || b[i] == 2) && i + 64 <= b.Length && b[i + 2] == 0
                && b[i + 7] is 2 or 255 && b[i + 9] == 0 && b[i + 14] is 2 or 255)
            {
                var p = i + 16;
                if (b.Slice(p + 8, 5).SequenceEqual(Ff5) && b.Slice(p + 15, 4).SequenceEqual(Ff4)
                    && b[p + 26] == 255 && b[p + 34] == 254 && b[p + 35] == 255)
                {
                    var year = BitConverter.ToUInt16(b.Slice(p + 2));
                    // Only the low 9 bits hold the day of the year. Day 32 of 2024 becomes
                    // 2024-02-01.
                    var day = BitConverter.ToUInt16(b.Slice(p)) & 0x01FF;
                    var season = BitConverter.ToUInt16(b.Slice(p + 13));
                    // The date is accepted only for years 1900 to 2200 and a day from 1 to 366.
                    // Anything else is scanned on as ordinary bytes.
                    if (year >= 1900 && year <= 2200 && day is >= 1 and <= 366)
                    {
                        var home = BitConverter.ToInt32(b.Slice(i + 3));
                        var away = BitConverter.ToInt32(b.Slice(i + 10));
                        // A league fixture carries its matchday; any other gets -1.
                        var matchday = b[p + 23] == 0 && b[p + 24] == 255 ? b[p + 25] : -1;
                        if (s.HasResult && s.Id != -1 && season > 0 && matchday != 255)
                            list.Add(new Fixture(home, away,
                                new DateTime(year, 1, 1).AddDays(day - 1).ToString("yyyy-MM-dd"), season, matchday,
                                s.HomeGoals, s.AwayGoals, s.Attendance, b[p + 23], b[p + 25], b[p + 27],
                                b[i + 7] == 2, b[i] == 0, s.HomePenalties, s.AwayPenalties, s.Goals));
                        // A score is used by at most one fixture. A fixture with no score pending
                        // since the last one is skipped.
                        s.HasResult = false;
                        // The loop's increment continues just after the fixture's fixed fields.
                        i = p + 26;
                    }
                }
            }
        }
        return i;
    }

    /// <summary>The score record's goal list: one row per goal with its side, the player indices
    /// where known and the goal type; rows of types 4 and 5 are skipped. Null where the list does
    /// not add up to the score.</summary>
    static List<SnapshotGoal> GoalsAfter(ReadOnlySpan<byte> b, int o, int home, int away)
    {
        if (o + 29 > b.Length) return null;
        var n = BitConverter.ToInt32(b.Slice(o + 25));
        // The goal list holds n rows of 16 bytes starting 29 bytes after the score record. It
        // needs at least one row per goal, and at most 80 rows are accepted.
        if (n < home + away || n == 0 || n > 80 || o + 29 + 16 * n > b.Length) return null;
        var goals = new List<SnapshotGoal>(n);
        for (var k = 0; k < n; k++)
        {
            var e = o + 29 + 16 * k;
            var scorer = BitConverter.ToInt32(b.Slice(e));
            var assist = BitConverter.ToInt32(b.Slice(e + 4));
            var side = b[e + 12];
            var type = b[e + 13];
            var min = b[e + 14];
            // One implausible row rejects the whole list rather than dropping that row.
            if (side > 1 || min > 150) return null;
            if (type is not (4 or 5))
                goals.Add(new SnapshotGoal(min, side == 0, scorer is >= 0 ? scorer : null,
                    assist is >= 0 ? assist : null, type));
        }
        // The list is kept only if the counted goals and the home goals both match the score. A
        // 2:1 result needs three rows, two of them home.
        return goals.Count == home + away && goals.Count(g => g.Home) == home ? goals : null;
    }

    /// <summary>The score record's shape: plausible goal counts, each optional pair present on both
    /// sides or on neither, a later score never below an earlier one, and a shootout that is not
    /// level.</summary>
    static bool IsScore(ReadOnlySpan<byte> b, int o)
    {
        if (b[o + 5] > 60 || b[o + 9] > 60) return false;
        for (var i = 6; i <= 8; i++)
        {
            var (c, p) = (b[o + i], b[o + i + 4]);
            // An optional pair (extra time, shootout, the third slot) is either 255 on both sides
            // or at most 60 on both.
            if ((c == 255) != (p == 255) || c != 255 && (c > 60 || p > 60)) return false;
        }
        if (b[o + 8] != 255 && (b[o + 8] < b[o + 5] || b[o + 12] < b[o + 9])) return false;
        // A shootout cannot end level.
        if (b[o + 7] != 255 && b[o + 7] == b[o + 11]) return false;
        if (b[o + 6] != 255)
            return b[o + 6] >= b[o + 5] && b[o + 10] >= b[o + 9];
        // A score record without extra time must also have no shootout.
        return b[o + 7] == 255;
    }

    private sealed class State
    {
        public bool HasResult;
        public int Id, HomeGoals, AwayGoals, Attendance;
        public int? HomePenalties, AwayPenalties;
        public List<SnapshotGoal> Goals;
    }

    /// <summary>Diagnostics output of the reading.</summary>
    internal static Action<string> Trace;
}
