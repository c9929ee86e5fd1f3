/*
 * Builds each player's injury list from two sources: past injuries read as records from the
 * history file beside the season history, located through per-player offset lists found in game
 * memory, and current injuries read from the player's live object. Injury kind ids are turned into
 * names from the db::INJURY instances in memory. Each player's merged list is sorted by date.
 */
using System.Buffers.Binary;
using System.IO;
using ObdetixEditor.Core.Game;
using ObdetixEditor.Core.Game.Model;
using ObdetixEditor.Core.Memory;

namespace Belvevik;

public sealed record SnapshotInjury(string Date, int Days, string Kind, bool? Current = null);

public static class InjuryHistory
{
    public static string File => Path.Combine(Path.GetDirectoryName(PlayerSeasons.HistoryFile)!, "injury_histories_dt.cmt");

    /// <summary>
    /// Records are 16 bytes long, and list offsets count from just after an 8-byte header.
    /// </summary>
    private const int RecordSize = 16, Header = 8;

    /// <summary>Past and current injuries of the given players, keyed by the id each player maps to.</summary>
    public static Dictionary<int, List<SnapshotInjury>> Read(FmGame game, IReadOnlyDictionary<int, int> players,
        IReadOnlyDictionary<int, ulong> objects)
    {
        var byPlayer = new Dictionary<int, List<SnapshotInjury>>();
        var m = game.Memory;
        if (!System.IO.File.Exists(File)) return byPlayer;
        var (lists, count) = LeagueHistory.FindLists(m, "injury_histories_ls");
        if (count == 0) return byPlayer;
        // Maps each readable kind id (at offset 8 of an instance) to its name; when an id repeats,
        // the first instance wins.
        var kinds = game.FindInstances(game.Rtti.Get("db::INJURY")).Distinct()
            .Select(a => (id: m.TryRead(a + 8, out int id) ? id : -1, name: SiString.ReadField(m, a, 24)))
            .Where(k => k.id >= 0).DistinctBy(k => k.id).ToDictionary(k => k.id, k => k.name);
        var data = ManagerCareer.ReadShared(File);
        foreach (var (index, player) in players)
        {
            // The index is the player's position in the injury lists, so indexes outside
            // 0..count-1 are skipped.
            if (index < 0 || index >= count) continue;
            var list = new List<SnapshotInjury>();
            foreach (var off in LeagueHistory.List(m, lists, index))
            {
                int r = Header + (int)off;
                // Offsets off a record boundary, or whose record would run past the data, are
                // skipped; offset 32, for example, reads bytes 40 to 55.
                if (off % RecordSize != 0 || r + RecordSize > data.Length) continue;
                // The date joins two little-endian ushorts, the high half at r+10 and the low half
                // at r+8, and clears bits 9 to 15 before decoding.
                var date = new SiDate((BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(r + 10)) << 16
                    | BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(r + 8))) & ~0xFE00);
                if (!date.IsValid) continue;
                // Unknown kind ids appear as # followed by the number; the day count comes from
                // r+12.
                int kind = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(r));
                list.Add(new(date.ToDateTime().ToString("yyyy-MM-dd"), BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(r + 12)),
                    kinds.GetValueOrDefault(kind, $"#{kind}")));
            }
            if (objects.TryGetValue(player, out var obj))
                foreach (var j in Injuries.Read(game, obj))
                    if (j.Start.IsValid) list.Add(new(j.Start.ToDateTime().ToString("yyyy-MM-dd"), j.DaysTotal, j.Type.Name, true));
            // Ordering the yyyy-MM-dd strings orders by date; players with no injuries get no
            // entry.
            if (list.Count > 0) byPlayer[player] = list.OrderBy(i => i.Date).ToList();
        }
        return byPlayer;
    }
}
