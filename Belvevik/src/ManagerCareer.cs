/*
 * Rebuilds one person's manager career (the stations, honours and raw events) from timeline
 * objects in game memory and from history files on disk. Read scans the timeline instances for
 * this person and pairs status 5 and 6 events into spells, each ending at its closing event or at
 * today. Those spells are then joined with win/draw/loss records, league seasons and cup placings.
 * The spell list is sorted before stationSpans and stationMatchSpans are built, so list index i
 * refers to the same station in every step that follows.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ObdetixEditor.Core.Game;
using ObdetixEditor.Core.Game.Model;
using ObdetixEditor.Core.Memory;

namespace Belvevik;

public static class ManagerCareer
{
    /// <summary>
    /// RTTI class name whose instances are scanned as timeline events.
    /// </summary>
    private const string TimelineClass = "MANAGER_CAREER_TIMELINE_EVENT";

    /// <summary>
    /// Both history files sit next to PlayerSeasons.HistoryFile, so they move whenever that path
    /// moves.
    /// </summary>
    public static string ManagerHistoryFile =>
        Path.Combine(Path.GetDirectoryName(PlayerSeasons.HistoryFile)!, "tc_manager_history_dt.cmt");

    public static string CompHistoryFile =>
        Path.Combine(Path.GetDirectoryName(PlayerSeasons.HistoryFile)!, "comp_history_dt.cmt");

    /// <param name="clubOfTeam">db::TEAM address -> club id.</param>
    /// <param name="competitions">stored competition id -> competition id.</param>
    public static SnapshotCareer Read(FmGame game, ulong person,
        IReadOnlyDictionary<ulong, int> clubOfTeam, IReadOnlyDictionary<int, int> competitions)
    {
        var m = game.Memory;
        // The instance address (person) matches timeline rows, while this int at +8 matches
        // manager history records.
        int personIndex = m.Read<int>(person + 8); // stored person id, the key the manager history uses

        var rows = new List<(int date, int status, ulong team, long value)>();
        // Distinct keeps an instance that is found twice from adding a duplicate row.
        foreach (ulong inst in game.FindInstances(game.Rtti.Get(TimelineClass)).Distinct())
        {
            var row = new byte[72];
            // Unreadable instances are skipped instead of failing the whole read.
            if (!m.TryRead(inst, row)) continue;
            // The 8-byte value at offset 24 is compared with the person's address, so only this
            // person's events are kept.
            if (BinaryPrimitives.ReadUInt64LittleEndian(row.AsSpan(24)) != person) continue;
            rows.Add((Day(BinaryPrimitives.ReadInt32LittleEndian(row.AsSpan(40))),
                      BinaryPrimitives.ReadInt32LittleEndian(row.AsSpan(44)),
                      BinaryPrimitives.ReadUInt64LittleEndian(row.AsSpan(32)),
                      BinaryPrimitives.ReadInt64LittleEndian(row.AsSpan(64))));
        }
        // Sorting by day lets the pairing loop walk the events in date order.
        rows.Sort((a, b) => a.date.CompareTo(b.date));

        // Open/end on the same club chains as one station; a different team starts a new one.
        var open = new List<(int start, ulong team)>();
        var spells = new List<(int start, int? end, ulong team)>();
        foreach (var r in rows)
        {
            if (r.status == 5) open.Add((r.date, r.team));
            else if (r.status == 6)
            {
                // The earliest still-open spell for the same team is closed, for example 5(A, d1),
                // 5(B, d2), 6(A, d3) gives A from d1 to d3 and leaves B open.
                int i = open.FindIndex(o => o.team == r.team);
                if (i >= 0) { spells.Add((open[i].start, r.date, r.team)); open.RemoveAt(i); }
            }
        }
        // Spells with no closing event stay open, with a null end.
        spells.AddRange(open.Select(o => (o.start, (int?)null, o.team)));
        spells.Sort((a, b) => a.start.CompareTo(b.start));

        // If the current date can't be read, open spells run to int.MaxValue, which LeagueSeasons
        // maps to DateTime.MaxValue.
        int today = Promises.Today(game) is { IsValid: true } t ? t.Raw : int.MaxValue;
        var stationSpans = spells
            .Select(g => (OwnClubOf(g.team), g.start, g.end ?? today))
            .ToList();
        var stationMatchSpans = spells
            .Select(g => (Team: OwnClubOf(g.team).TeamId, Start: g.start, End: g.end ?? today))
            .ToList();

        var compHistory = File.Exists(CompHistoryFile) ? ReadShared(CompHistoryFile) : [];
        var records = ManagerRecords(personIndex);
        var leagues = LeagueSeasons(m, compHistory, stationMatchSpans, competitions);
        var stations = new List<SnapshotStation>();
        for (int i = 0; i < spells.Count; i++)
        {
            var (start, end, team) = spells[i];
            var own = OwnClubOf(team);
            // The first record that starts within 7 days of the spell start is used; if none
            // matches, the default tuple has date 0 and the stats stay null.
            var rec = records.FirstOrDefault(r => Math.Abs(DaysBetween(r.date, start)) <= 7);
            stations.Add(new SnapshotStation(Iso(start), Iso(end), own.Club, own.National, own.Owner,
                rec.date == 0 ? null : rec.won,
                rec.date == 0 ? null : rec.drawn,
                rec.date == 0 ? null : rec.lost,
                own.Club.HasValue ? leagues.GetValueOrDefault(i) : null));
        }

        var honours = Honours(compHistory, stationSpans, competitions);
        foreach (var station in stations)
            foreach (var season in station.Seasons ?? [])
                if (season.Position <= 2 && !honours.Any(h =>
                        h.Competition == season.Competition && h.Year == season.Year && h.Club == station.Club))
                    honours.Add(new SnapshotHonour(season.Competition, season.Year, $"{season.Year}-06-30",
                        station.Club, null, season.Position));
        // Ordinal order on yyyy-MM-dd strings is date order.
        honours.Sort((a, b) => string.CompareOrdinal(a.Date, b.Date));

        (int? Club, int? National, int Owner, int TeamId) OwnClubOf(ulong team)
        {
            // Team 0 or a failed read gives owner 0 and team id -1, and LeagueSeasons skips
            // stations whose team id is -1.
            int owner = team != 0 && m.TryRead<int>(team + 12, out int id) ? id : 0;
            int teamId = team != 0 && m.TryRead<int>(team + 8, out int index) ? index : -1;
            bool national = game.ClassOf(team)?.Name == "db::NATIONAL_TEAM";
            // A national team reports its owner as National and no Club; any other team is looked
            // up in clubOfTeam, with null when the team is missing.
            return (national ? (int?)null : (clubOfTeam.TryGetValue(team, out int c) ? c : null),
                    national ? (int?)owner : null, owner, teamId);
        }

        return new SnapshotCareer(stations, honours, rows.Select(e =>
        {
            var stationOwn = OwnClubOf(e.team);
            // An event whose date isn't valid gets an empty date string instead of null.
            return new SnapshotCareerEvent(Iso(e.date) ?? "", e.status,
                stationOwn.Club, stationOwn.Club is null ? stationOwn.National : null, e.value);
        }).ToList());
    }

    // TC_MANAGER_HISTORY_DT: 31-byte records after an 8-byte header:
    //   person 4@0 | start 4@4 | wins u16@20 | draws u16@22 | losses u16@24.
    private static List<(int date, int won, int drawn, int lost)> ManagerRecords(int personIndex)
    {
        var r = new List<(int, int, int, int)>();
        if (!File.Exists(ManagerHistoryFile)) return r;
        var d = ReadShared(ManagerHistoryFile);
        // Records start after the 8-byte header and step 31 bytes, so a 70-byte file holds the
        // records at 8 and 39.
        for (int o = 8; o + 31 <= d.Length; o += 31)
            if (BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(o)) == personIndex)
                r.Add((Day(BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(o + 4))),
                    BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o + 20)),
                    BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o + 22)),
                    BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o + 24))));
        return r;
    }

    /// <summary>Per station index, the league seasons of the station's team that overlap
    /// the station by at least 60 days.</summary>
    /// <param name="jobs">one (team id, station start, station end) per station.</param>
    private static Dictionary<int, List<SnapshotLeagueSeason>> LeagueSeasons(
        ObdetixEditor.Core.Memory.ProcessMemory m, byte[] compHistory,
        List<(int Team, int Start, int End)> jobs, IReadOnlyDictionary<int, int> competitions)
    {
        var result = new Dictionary<int, List<SnapshotLeagueSeason>>();
        // With no cup history or no league file there is nothing to match, so every station gets
        // no seasons.
        if (compHistory.Length == 0 || !File.Exists(LeagueHistory.File)) return result;

        var league = ReadShared(LeagueHistory.File);
        var leagueCompetitions = new HashSet<int>();
        for (int o = 8; o + 24 <= league.Length; o += 24)
            leagueCompetitions.Add(BinaryPrimitives.ReadUInt16LittleEndian(league.AsSpan(o + 2)));

        (ulong lists, long count) = LeagueHistory.FindLists(m, "tc_league_history_ls");
        // A count of 0 means the lists weren't found in memory.
        if (count == 0) return result;                        // no lists found

        var ranges = LeagueHistory.ReadAll(m, lists, count);
        for (int s = 0; s < jobs.Count; s++)
        {
            (int team, int from, int end) = jobs[s];
            if (team < 0) continue;                             // unreadable team
            var competitionsOfClub = new List<(int Season, int Competition, int Position)>();
            // Collects every league placing of this team in the cup history, as season,
            // competition and position 1 to 3.
            for (int o = 8; o + 55 <= compHistory.Length; o += 55)
            {
                int compId = BinaryPrimitives.ReadInt32LittleEndian(compHistory.AsSpan(o));
                if (!leagueCompetitions.Contains(compId)) continue;
                for (int j = 0; j < 3; j++)
                    if (BinaryPrimitives.ReadInt32LittleEndian(compHistory.AsSpan(o + 8 + j * 4)) == team)
                        competitionsOfClub.Add((BinaryPrimitives.ReadUInt16LittleEndian(compHistory.AsSpan(o + 4)),
                            compId, j + 1));
            }
            long match = LeagueHistory.FindClubList(ranges, league, competitionsOfClub);
            // Without a matching league list the station is left out of the result.
            if (match < 0) continue;
            // Seasons overlapping the station by at least 60 days.
            var stationStart = new SiDate(from).ToDateTime();
            var stationEnd = end == int.MaxValue ? DateTime.MaxValue : new SiDate(end).ToDateTime();
            result[s] = LeagueHistory.Seasons(ranges[match], league, competitions)
                .Where(seasonEntry =>
                {
                    // A season counted as year Y runs from 1 July of Y-1 to 30 June of Y; a
                    // station that starts on 15 May 2021 overlaps season 2021 by 46 days, so that
                    // season is dropped.
                    var seasonStart = new DateTime(seasonEntry.Year - 1, 7, 1);
                    var seasonEnd = new DateTime(seasonEntry.Year, 6, 30);
                    var effectiveStart = seasonStart > stationStart ? seasonStart : stationStart;
                    var effectiveEnd = seasonEnd < stationEnd ? seasonEnd : stationEnd;
                    return (effectiveEnd - effectiveStart).TotalDays >= 60.0;
                })
                .ToList();
        }
        return result;
    }

    // TC_COMP_HISTORY_DT: 55-byte records after an 8-byte header: competition 4@0 | year u16@4 |
    // first, second and third team 4@8 | date words u16@51 and u16@53.
    private static List<SnapshotHonour> Honours(byte[] d,
        List<((int? Club, int? National, int Owner, int TeamId) own, int start, int end)> jobs,
        IReadOnlyDictionary<int, int> competitions)
    {
        var result = new List<SnapshotHonour>();
        if (d.Length == 0 || jobs.Count == 0) return result;
        for (int o = 8; o + 55 <= d.Length; o += 55)
        {
            // The word at +53 forms the high half and the word at +51 the low half, and the result
            // is masked like the other dates.
            int date = Day(BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o + 53)) << 16
                         | BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o + 51)));
            // Records whose upper 16 bits are 1900 or less are skipped.
            if (date >> 16 <= 1900) continue;
            for (int pos = 0; pos < 3; pos++)
            {
                int club = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(o + 8 + pos * 4));
                foreach (var job in jobs)
                    if (job.own.TeamId == club && date >= job.start && date <= job.end)
                        result.Add(new SnapshotHonour(
                            competitions.TryGetValue(BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(o)), out int value) ? value : null,
                            BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o + 4)),
                            Iso(date), job.own.Club, job.own.National, pos + 1));
            }
        }
        return result.OrderBy(h => h.Date).ToList();
    }

    // Opened with full sharing so files the game holds open can still be read.
    internal static byte[] ReadShared(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var data = new byte[stream.Length];
        // ReadExactly throws if the file turns out shorter than its reported length.
        stream.ReadExactly(data);
        return data;
    }

    /// <summary>
    /// Clears bits 9 to 15 of the raw value before it is used as a day.
    /// </summary>
    private static int Day(int raw) => raw & ~0xFE00;
    /// <summary>
    /// The difference is truncated toward zero, so 7.9 days counts as 7.
    /// </summary>
    private static int DaysBetween(int a, int b) => (int)(new SiDate(a).ToDateTime() - new SiDate(b).ToDateTime()).TotalDays;
    /// <summary>
    /// Null or invalid raw dates give null.
    /// </summary>
    private static string? Iso(int? raw) =>
        raw is int value && new SiDate(value) is { IsValid: true } d ? d.ToDateTime().ToString("yyyy-MM-dd") : null;
}
