using System.Buffers.Binary;

namespace Belvevik;

/// <summary>The teams' cup history, <c>tc_cup_history_dt.cmt</c> beside the player history: 12-byte
/// records after an 8-byte header (team index 4@0, round id 4@4, season u16@8, calendar year u16@10).</summary>
public static class CupHistory
{
    private const int Header = 8, RecordSize = 12;

    public static string File => Path.Combine(Path.GetDirectoryName(PlayerSeasons.HistoryFile)!, "tc_cup_history_dt.cmt");

    /// <summary>Team index → the rounds it played, with their season and year.</summary>
    public static Dictionary<int, List<(int Round, int Season, int Year)>> RoundsOf(IReadOnlySet<int> teams)
    {
        var result = new Dictionary<int, List<(int Round, int Season, int Year)>>();
        if (!System.IO.File.Exists(File)) return result;
        var data = ManagerCareer.ReadShared(File);
        for (int o = Header; o + RecordSize <= data.Length; o += RecordSize)
        {
            int team = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(o));
            if (!teams.Contains(team)) continue;
            (result.TryGetValue(team, out var rows) ? rows : result[team] = []).Add((BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(o + 4)),
                BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(o + 8)), BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(o + 10))));
        }
        return result;
    }
}
