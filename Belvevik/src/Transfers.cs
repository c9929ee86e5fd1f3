/*
 * Reads 42-byte transfer records after a 32-byte header in a file beside PlayerSeasons.HistoryFile
 * and groups them per player, sorted by date. Kind 0x41 marks a loan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ObdetixEditor.Core.Game;

namespace Belvevik;

public sealed record SnapshotTransfer(string Date, int? From, int? To, long Fee, bool Loan);

public static class Transfers
{
    const int RecordSize = 42, First = 32;

    public static string File => Path.Combine(Path.GetDirectoryName(PlayerSeasons.HistoryFile), "person_record_history_dt.cmt");

    public static Dictionary<int, List<SnapshotTransfer>> Read(IReadOnlyDictionary<int, int> players,
        IReadOnlyDictionary<int, int> clubOfTeam)
    {
        int? Club(int team) => clubOfTeam.TryGetValue(team, out var c) ? c : null;
        var result = new Dictionary<int, List<SnapshotTransfer>>();
        if (!System.IO.File.Exists(File)) return result;
        // Shared ReadWrite and Delete access lets the file be read while another process holds it
        // open.
        using var stream = new FileStream(File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20);
        // The buffer holds exactly 65,536 records (42 << 16 bytes).
        var buffer = new byte[RecordSize << 16];
        stream.Position = First;
        // A final chunk shorter than one record ends the loop.
        for (int read; (read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false)) >= RecordSize;)
        {
            for (int offset = 0; offset + RecordSize <= read; offset += RecordSize)
            {
                var kind = buffer[offset];
                if (kind is not 0x3C and not 0x41 || !players.TryGetValue(BitConverter.ToInt32(buffer, offset + 7), out var player))
                    continue;
                var words = BitConverter.ToInt32(buffer, offset + 18);
                var date = new SiDate(words & ~0xFE00);
                if (!date.IsValid) continue;
                (result.TryGetValue(player, out var list) ? list : result[player] = []).Add(
                    new(date.ToDateTime().ToString("yyyy-MM-dd"), Club(BitConverter.ToInt32(buffer, offset + 14)),
                        Club(BitConverter.ToInt32(buffer, offset + 3)),
                        BitConverter.ToUInt32(buffer, offset + 26) is var fee && fee != uint.MaxValue ? fee : -1L,
                        kind == 0x41));
            }
            // Rewinds over a partial trailing record so the next chunk rereads it whole; reading
            // 100 bytes uses two records and steps back 16.
            if (read % RecordSize != 0) stream.Position -= read % RecordSize;
        }
        // yyyy-MM-dd strings sort chronologically under ordinal comparison.
        foreach (var list in result.Values) list.Sort((a, b) => string.CompareOrdinal(a.Date, b.Date));
        return result;
    }
}
