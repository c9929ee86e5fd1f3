namespace Belvevik;

using ObdetixEditor.Core.Game;
using ObdetixEditor.Core.Memory;

/// <summary>Award entries kept in the game's hidden yearly history: <c>award_year_hist_dt.cmt</c>.
/// Belvevik keeps every past award itself and does not overwrite the game's - the game shows exactly
/// what it always showed.</summary>
public static class AwardHistory
{
    /// <summary>8-byte header. Each record starts with year(2) and award(2), followed by 26-byte
    /// entries that begin with the person's id(4).</summary>
    private const int Header = 8;

    /// <summary>
    /// Each entry is 26 bytes, but only its first 4 bytes (the person's id) are read here.
    /// </summary>
    private const int Entry = 26;

    /// <summary>Sits beside the game's player history file.</summary>
    public static string File => Path.Combine(Path.GetDirectoryName(PlayerSeasons.HistoryFile)!, "award_year_hist_dt.cmt");

    /// <summary>Past player of the year / Ballon d'or - keyed back to the player through the game's
    /// own loaded list.</summary>
    public static Dictionary<int, List<SnapshotAward>> Read(FmGame game, IReadOnlyDictionary<int, int> players)
    {
        // An empty result means no awards are known, so callers get no entries rather than an
        // error.
        Dictionary<int, List<SnapshotAward>> byPlayer = new();
        ProcessMemory memory = game.Memory;
        if (!System.IO.File.Exists(File))
        {
            return byPlayer;
        }

        (ulong listAddress, long listCount) = LeagueHistory.FindLists(memory, "award_year_hist_ls");
        // No history list in memory means there is nothing to place the file's records, even if
        // the file exists.
        if (listCount == 0)
        {
            return byPlayer;
        }

        // Award ids map to their display names through the game's live db::AWARD instances.
        // Unreadable keys and empty names are dropped, and on a duplicate key the first instance
        // wins.
        Dictionary<int, string> names = game.FindInstances(game.Rtti.Get("db::AWARD")).Distinct()
            .Select(instance => (key: memory.TryRead(instance + 8, out int key) ? key : -1,
                                 name: SiString.ReadField(memory, instance, 48)))
            .Where(item => item.key >= 0 && item.name.Length > 0)
            .DistinctBy(item => item.key)
            .ToDictionary(item => item.key, item => item.name);

        byte[] blob = ManagerCareer.ReadShared(File);
        // The list offsets are relative to the data after the 8-byte header. For example, offset
        // 100 becomes byte 108 in the blob. Starts without room for year and award are dropped,
        // and the rest are sorted so each record ends where the next begins.
        List<int> starts = LeagueHistory.ReadAll(memory, listAddress, listCount)
            .SelectMany(list => list).Select(offset => Header + (int)offset).Where(start => start + 4 <= blob.Length)
            .Distinct().Order().ToList();

        for (int index = 0; index < starts.Count; index++)
        {
            int start = starts[index];
            // The last record runs to the end of the file.
            int end = index + 1 < starts.Count ? starts[index + 1] : blob.Length;
            int year = BitConverter.ToUInt16(blob, start);
            int award = BitConverter.ToUInt16(blob, start + 2);
            // A year outside 1850–2200 or an unknown award id means this offset is not a usable
            // record, so it is skipped.
            if (year is < 1850 or > 2200 || !names.TryGetValue(award, out string? name))
            {
                continue;
            }

            // Team awards name their members in sequence, so every member counts as first. For
            // individual awards the entry order is the placing.
            bool team = name.Contains("Elf", StringComparison.Ordinal) || name.Contains("Mannschaft", StringComparison.Ordinal) || name.Contains("Team", StringComparison.Ordinal);
            int place = 0;
            // A trailing partial entry shorter than 26 bytes is ignored.
            for (int offset = start + 4; offset + Entry <= end; offset += Entry)
            {
                // The place counts every entry, including people not in the player map, so
                // rankings keep their gaps. For example, the third entry is place 3 even if the
                // first is unknown.
                place++;
                if (players.TryGetValue(BitConverter.ToInt32(blob, offset), out int id))
                {
                    if (!byPlayer.TryGetValue(id, out List<SnapshotAward>? awards))
                    {
                        awards = byPlayer[id] = [];
                    }

                    awards.Add(new SnapshotAward(name, year, team ? 1 : place));
                }
            }
        }

        foreach (List<SnapshotAward> awards in byPlayer.Values)
        {
            // Sorted by year, then by name, so the order stays stable between builds.
            awards.Sort((a, b) => a.Year == b.Year ? string.CompareOrdinal(a.Name, b.Name) : a.Year.CompareTo(b.Year));
        }

        return byPlayer;
    }
}
