/*
 * Scans the transfer_man.dat part of a save file for records that start with a three-byte marker
 * and turns them into per-player transfer lists. Read and Completed share the same scan: find the
 * marker, test bytes at fixed offsets, map the id at offset 3 through players and the team ids at
 * offsets 69 and 8 through clubOfTeam, then search again one byte further on. Read applies extra
 * byte checks and keeps only decodable dates; Completed applies fewer checks and reports every
 * hit.
 */
using System;
using System.Collections.Generic;
using ObdetixEditor.Core.Game;

namespace Belvevik;

public static class TransferArchive
{
    public const string Part = "transfer_man.dat";

    public static Dictionary<int, List<SnapshotTransfer>> Read(string saveFile, IReadOnlyDictionary<int, int> players,
        IReadOnlyDictionary<int, int> clubOfTeam)
    {
        // Unmapped team ids become null rather than failing.
        int? Club(int team) => clubOfTeam.TryGetValue(team, out var c) ? c : null;
        var result = new Dictionary<int, List<SnapshotTransfer>>();

        // A missing save file or part yields an empty dictionary, not null.
        if (!System.IO.File.Exists(saveFile)) return result;
        var save = new SaveFile(saveFile);
        if (!save.Has(Part)) return result;
        var data = SaveFile.Inner(save.Read(Part));
        ReadOnlySpan<byte> header = [0x02, 0x13, 0x00];

        // The 90-byte bound keeps every fixed-offset read in range: the furthest is the int at
        // offset 80, ending at 84.
        for (int position = data.AsSpan().IndexOf(header); position >= 0 && position + 90 <= data.Length;)
        {
            if (data[position + 7] == 0 && data[position + 12] == 0
                && data[position + 29] == 0x14 && BitConverter.ToInt32(data, position + 30) == -1
                && (data[position + 34] == 0x02 && (data[position + 35] == 0x00 && (data[position + 36] & 0x40) != 0
                        || data[position + 35] == 0x03 && data[position + 36] == 0x40 && data[position + 38] == 0x00 && data[position + 40] == 0x00)
                    || data[position + 34] == 0x00 && data[position + 35] == 0x00 && data[position + 36] == 0x00 && data[position + 37] == 0x10)
                && players.TryGetValue(BitConverter.ToInt32(data, position + 3), out var player))
            {
                // Bits 9 to 15 of the date word are cleared before decoding; records whose date
                // does not decode are skipped.
                var date = new SiDate(BitConverter.ToInt32(data, position + 80) & ~0xFE00);
                // Entries stay in scan order, unsorted; From comes from offset 69, To from offset
                // 8, the fee is the unsigned int at 17 widened to long, and Loan is always false.
                if (date.IsValid)
                    (result.TryGetValue(player, out var log) ? log : result[player] = []).Add(new(
                        date.ToDateTime().ToString("yyyy-MM-dd"), Club(BitConverter.ToInt32(data, position + 69)),
                        Club(BitConverter.ToInt32(data, position + 8)),
                        BitConverter.ToUInt32(data, position + 17), false));
            }
            // Searching from position + 1 still finds overlapping markers.
            var next = data.AsSpan(position + 1).IndexOf(header);
            position = next < 0 ? -1 : position + 1 + next;
        }
        return result;
    }

    // Diagnostic record: the chain bytes, hex encoded.
    public static IEnumerable<(int Player, string Chain, int? From, int? To, string Date, uint Book)> Completed(
        string saveFile, IReadOnlyDictionary<int, int> players, IReadOnlyDictionary<int, int> clubOfTeam)
    {
        int? Club(int team) => clubOfTeam.TryGetValue(team, out var c) ? c : null;
        var data = SaveFile.Inner(new SaveFile(saveFile).Read(Part));
        ReadOnlySpan<byte> header = [0x02, 0x13, 0x00];
        var found = new List<(int, string, int?, int?, string, uint)>();

        for (int position = data.AsSpan().IndexOf(header); position >= 0 && position + 90 <= data.Length;)
        {
            // Same test as Read without the checks on bytes 34 to 40, so records Read drops are
            // reported too.
            if (data[position + 7] == 0 && data[position + 12] == 0
                && data[position + 29] == 0x14 && BitConverter.ToInt32(data, position + 30) == -1
                && players.TryGetValue(BitConverter.ToInt32(data, position + 3), out var player))
            {
                var date = new SiDate(BitConverter.ToInt32(data, position + 80) & ~0xFE00);
                // Hex encodes the eight bytes from offset 34 that Read tests; undecodable dates
                // appear as "?" instead of being dropped.
                found.Add((player, Convert.ToHexString(data, position + 34, 8), Club(BitConverter.ToInt32(data, position + 69)),
                    Club(BitConverter.ToInt32(data, position + 8)), date.IsValid ? date.ToDateTime().ToString("yyyy-MM-dd") : "?",
                    BitConverter.ToUInt32(data, position + 17)));
            }
            var next = data.AsSpan(position + 1).IndexOf(header);
            position = next < 0 ? -1 : position + 1 + next;
        }
        // The list is built before returning, so the scan runs when the method is called, not on
        // enumeration.
        return found;
    }
}
