using System.Buffers.Binary;
using System.Text;
using ObdetixEditor.Core.Memory;

namespace Belvevik;

/// <summary>The game's league history: 24-byte records after an 8-byte header (year u16@0,
/// competition index u16@2, place, teams, played, won, drawn, lost, goals for, goals against and
/// points u16 from 4 on). Which records belong together says one of the game's index lists in
/// memory: 24-byte list entries with begin and end pointers to u32 offsets.</summary>
public static class LeagueHistory
{
    private const int Header = 8, RecordSize = 24;

    public static string File => Path.Combine(Path.GetDirectoryName(PlayerSeasons.HistoryFile)!, "tc_league_history_dt.cmt");

    /// <summary>The lists of a name: the game keeps the name as a C string and, in the lists' header,
    /// a pointer to it followed by the begin and end of the list entries. Count 0 where they are
    /// not found.</summary>
    public static (ulong Address, long Count) FindLists(ProcessMemory memory, string name)
    {
        var text = HeapScanner.FindBytes(memory, Encoding.ASCII.GetBytes(name + "\0"), 1).ToHashSet();
        if (text.Count == 0) return (0, 0);
        foreach (var (header, _) in HeapScanner.FindQwords(memory, text, text.Min(), text.Max() + 1))
            if (memory.TryRead(header + 8, out ulong begin) && memory.TryRead(header + 16, out ulong end) && end > begin)
                return (begin, (long)(end - begin) / 24);
        return (0, 0);
    }

    /// <summary>Every list's offsets, by list index.</summary>
    public static uint[][] ReadAll(ProcessMemory memory, ulong address, long count)
    {
        var lists = new uint[count][];
        for (long i = 0; i < count; i++) lists[i] = List(memory, address, i);
        return lists;
    }

    /// <summary>One list's offsets; empty where the entry does not read.</summary>
    public static uint[] List(ProcessMemory memory, ulong address, long index)
    {
        ulong entry = address + (ulong)index * 24;
        if (!memory.TryRead(entry, out ulong begin) || !memory.TryRead(entry + 8, out ulong end)
            || end <= begin || end - begin > 1 << 20)
            return [];
        var bytes = new byte[end - begin];
        if (!memory.TryRead(begin, bytes)) return [];
        var offsets = new uint[bytes.Length / 4];
        for (int i = 0; i < offsets.Length; i++) offsets[i] = BitConverter.ToUInt32(bytes, i * 4);
        return offsets;
    }

    /// <summary>The records of a list, with the record's fields as u16 values from byte 0 on.</summary>
    private static IEnumerable<ushort[]> Records(uint[] list, byte[] leagueFile) =>
        list.Where(o => Header + (long)o + RecordSize <= leagueFile.Length)
            .Select(o => Enumerable.Range(0, 11).Select(i => BinaryPrimitives.ReadUInt16LittleEndian(leagueFile.AsSpan(Header + (int)o + 2 * i))).ToArray());

    /// <summary>The list whose records match most of a club's (season, competition, place) finishes;
    /// -1 where none matches one.</summary>
    public static long FindClubList(uint[][] lists, byte[] leagueFile, List<(int Season, int Competition, int Position)> finishes)
    {
        var wanted = finishes.ToHashSet();
        long best = -1;
        int most = 0;
        for (long i = 0; i < lists.Length; i++)
        {
            int hits = Records(lists[i], leagueFile).Count(r => wanted.Contains((r[0], r[1], r[2])));
            if (hits > most) (best, most) = (i, hits);
        }
        return best;
    }

    /// <summary>List → club id, found for each team of a club by its top-three finishes in the
    /// competition history (55-byte records: competition index 4@0, year u16@4, teams 4@8).</summary>
    public static Dictionary<long, int> ClubOfList(uint[][] history, byte[] leagueFile, byte[] compHistoryFile,
        List<SnapshotClub> clubs, List<SnapshotCompetition> competitions)
    {
        var known = competitions.Select(c => c.Index).ToHashSet();
        var finishes = new Dictionary<int, List<(int Season, int Competition, int Position)>>();
        for (int o = Header; o + 55 <= compHistoryFile.Length; o += 55)
        {
            int comp = BitConverter.ToInt32(compHistoryFile, o);
            if (!known.Contains(comp)) continue;
            for (int place = 0; place < 3; place++)
            {
                int team = BitConverter.ToInt32(compHistoryFile, o + 8 + place * 4);
                (finishes.TryGetValue(team, out var list) ? list : finishes[team] = []).Add((BitConverter.ToUInt16(compHistoryFile, o + 4), comp, place + 1));
            }
        }

        var result = new Dictionary<long, int>();
        foreach (var club in clubs)
            foreach (var team in club.Teams)
                if (finishes.TryGetValue(team.Index, out var own) && FindClubList(history, leagueFile, own) is >= 0 and var list)
                    result.TryAdd(list, club.Id);
        return result;
    }

    /// <summary>One season per record of the list.</summary>
    public static List<SnapshotLeagueSeason> Seasons(uint[] list, byte[] leagueFile, IReadOnlyDictionary<int, int> competitions) =>
        Records(list, leagueFile).Select(r => new SnapshotLeagueSeason(r[0],
            competitions.TryGetValue(r[1], out var id) ? id : null, r[2], r[3], r[4], r[5], r[6], r[7], r[8], r[9], r[10])).ToList();

    /// <summary>The table of each (year, competition index) pair in seen, rows in order of place.</summary>
    public static List<SnapshotLeagueTable> Tables(uint[][] history, byte[] leagueFile, Dictionary<long, int> clubOf,
        HashSet<(int Year, int Competition)> seen, IReadOnlyDictionary<int, int> compIdByIndex)
    {
        var rows = history.SelectMany((list, i) => Records(list, leagueFile).Select(r => (List: (long)i, R: r)))
            .ToLookup(x => ((int)x.R[0], (int)x.R[1]));
        return seen.Order().Select(s => new SnapshotLeagueTable(s.Year,
            compIdByIndex.TryGetValue(s.Competition, out var id) ? id : null,
            rows[s].OrderBy(x => x.R[2]).Select(x => new SnapshotLeagueRow(x.R[2],
                clubOf.TryGetValue(x.List, out var club) ? club : null, x.R[4], x.R[5], x.R[6], x.R[7], x.R[8], x.R[9], x.R[10])).ToList())).ToList();
    }
}
