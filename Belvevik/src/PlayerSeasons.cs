using System.IO;
using ObdetixEditor.Core.Game;
using ObdetixEditor.Core.Game.Model;
using ObdetixEditor.Core.Memory;

namespace Belvevik;

/// <summary>FMs Saison-Statistik: die Sätze stehen in einer Datei, die Listen, welcher
/// Satz zu welchem Spieler gehört, im Spielspeicher.</summary>
public static class PlayerSeasons
{
    const int RecordSize = 152, Header = 8;

    /// <summary>Offset des Listenindex im Spielereintrag.</summary>
    internal const int ListOffset = 884;

    /// <summary>FMs Statistik-Datei — jeder Aufruf liest sie frisch.</summary>
    public static string HistoryFile => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData),
        "Sports Interactive", "Football Manager 26", "Temporary", "player_stats_hist_dt.cmt");

    /// <summary>Alle Saisons der gegebenen Spieler, samt der laufenden Saison aus dem
    /// Speicher. Sätze mit einem Jahr vor 1900 oder nach 2200 werden verworfen.</summary>
    public static Dictionary<int, List<SnapshotSeason>> Read(FmGame game, IReadOnlyDictionary<int, ulong> players,
        IReadOnlyDictionary<int, (int Team, int Club)> teams, IReadOnlyDictionary<int, int> leagues)
    {
        var result = new Dictionary<int, List<SnapshotSeason>>();
        var memory = game.Memory;
        ulong mgr = game.Singleton("PLAYER_STATS_MANAGER");
        if (mgr == 0
            || !memory.TryRead(mgr + 0x20, out ulong container)
            || !memory.TryRead(container, out ulong root)
            || !memory.TryRead(root + 0x78, out ulong begin)
            || !memory.TryRead(root + 0x80, out ulong end)
            || end <= begin)
            throw new InvalidOperationException(
                "Die Spielerstatistik-Listen wurden im Spiel nicht gefunden.");
        // Die Datei gehört FM; sie wird geteilt geöffnet, damit das Spiel weiterschreiben kann.
        if (!File.Exists(HistoryFile))
            throw new FileNotFoundException(
                "FMs Statistik-Datei fehlt (ist ein Spielstand geladen?).", HistoryFile);
        // Opened with shared read/write/delete so the game can keep writing while this reads.
        using var file = new FileStream(HistoryFile, FileMode.Open,
            FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Number of iterator entries. A player's list index in Offsets must lie below it.
        long records = (long)(end - begin) / 24;
        var record = new byte[RecordSize];
        foreach (var (uid, player) in players)
        {
            var seasons = new List<SnapshotSeason>();
            // Die Iteratorsätze sind je 24 B groß; jeder verweist auf die Offsets der
            // Sätze eines Spielers in der Datei.
            byte[] offsets = Offsets(memory, player, begin, records);
            for (int p = 0; p + 4 <= offsets.Length; p += 4)
            {
                uint offset = BitConverter.ToUInt32(offsets, p);
                // Skip offsets that are not a whole multiple of the record size or would read past
                // the end of the file. Such offsets cannot point at the start of a record.
                if (offset % RecordSize != 0 || Header + offset + RecordSize > file.Length)
                    continue;
                file.Position = Header + offset;
                file.ReadExactly(record);
                int teamIndex = BitConverter.ToInt32(record, 1);
                int start = BitConverter.ToUInt16(record, 11);
                // The start year must lie between 1900 and 2200. A negative value at byte 1 drops
                // the record as well.
                if (teamIndex < 0 || start < 1900 || start > 2200)
                    continue;
                // A record with no appearances and no minutes adds nothing.
                if (record[26] == 0 && BitConverter.ToUInt16(record, 15) == 0)
                    continue; // Saison ohne Einsatz.
                (int Team, int Club)? team = teams.TryGetValue(teamIndex, out var found) ? found : null;
                int? league = leagues.TryGetValue(BitConverter.ToUInt16(record, 5), out int l) ? l : null;
                seasons.Add(new SnapshotSeason(start, team?.Club, team?.Team, league,
                    record[31], BitConverter.ToUInt16(record, 15), record[26], record[27], record[28], record[29],
                    null, BitConverter.ToUInt16(record, 13)));
            }
            // Mehrere Sätze zu derselben Saison, demselben Team und Wettbewerb: der mit
            // den meisten Spielen (dann Minuten) bleibt.
            seasons = seasons.GroupBy(s => (s.Year, s.Team, s.Kind))
                .Select(g => g.MaxBy(s => (s.Apps, s.Minutes))!).ToList();
            // The running season is added after deduplication, so it is never merged with file
            // records.
            AddCurrent(game, player, seasons, teams);
            if (seasons.Count > 0)
                result[uid] = seasons;
        }
        return result;
    }

    /// <summary>Die Spieler, die unter den gegebenen Anstellungen (Team, Beginn, Ende)
    /// eine Saison mit Einsätzen für dieses Team haben. Das Prädikat testet, ob eine
    /// Anstellung mindestens 60 Tage einer Saison (1. Juli bis 30. Juni) abdeckt.</summary>
    public static HashSet<int> Companions(FmGame game, IReadOnlyCollection<(int Team, DateTime Start, DateTime End)> jobs,
        IReadOnlyDictionary<int, int> playerOfList, IProgress<string>? progress = null)
    {
        // Overlap of a job with the season from 1 July to 30 June, clamped at both ends. Example:
        // a job from 2020-05-01 to 2020-09-15, tested for 2020, runs from 2020-07-01 to
        // 2020-09-15. That is 76 days, so it counts.
        bool Counts(int team, int year) => jobs.Any(j => j.Team == team
            && ((j.End < new DateTime(year + 1, 6, 30) ? j.End : new DateTime(year + 1, 6, 30))
                - (j.Start > new DateTime(year, 7, 1) ? j.Start : new DateTime(year, 7, 1))).TotalDays >= 60);

        var result = new HashSet<int>();
        var memory = game.Memory;
        // Without jobs or the file, no player can qualify, so the result is empty.
        if (jobs.Count == 0 || !File.Exists(HistoryFile))
            return result;
        var mine = jobs.Select(j => j.Team).ToHashSet();

        // 1. die FM-Saisons unserer Vereine aus der Datei
        var offsets = new HashSet<uint>();
        using (var file = new FileStream(HistoryFile, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, 1 << 20))
        {
            var buffer = new byte[RecordSize * 65536];
            long offset = 0;
            int read;
            file.Position = Header;
            // Read up to 65536 records per pass into the buffer of about 9.96 MB. The loop stops
            // once less than one full record remains.
            while ((read = file.ReadAtLeast(buffer, buffer.Length, false)) >= RecordSize)
            {
                for (int p = 0; p + RecordSize <= read; p += RecordSize)
                {
                    // Here the int at byte 1 is compared with our team ids, and the ushort at byte
                    // 11 is the season start year.
                    if (!mine.Contains(BitConverter.ToInt32(buffer, p + 1)) || buffer[p + 26] == 0
                        || !Counts(BitConverter.ToInt32(buffer, p + 1), BitConverter.ToUInt16(buffer, p + 11)))
                        continue; // fremdes Team, keine Spiele oder zu kurz dort.
                    // Offsets are counted from the end of the header. This is the same base the
                    // iterator lists use, and the same base Read adds Header to.
                    offsets.Add((uint)(offset + p));
                }
                // Advance only by whole records. A partial record at the end of the buffer is read
                // again on the next pass, because the position is reset to it.
                offset += read - read % RecordSize;
                file.Position = Header + offset;
            }
        }
        progress?.Report($"{offsets.Count} Saisonwerte unter dir gefunden");
        if (offsets.Count == 0)
            return result;

        var manager = game.Singleton("PLAYER_STATS_MANAGER");
        if (manager == 0 || !memory.TryRead(manager + 0x20, out ulong container)
            || !memory.TryRead(container, out ulong root)
            || !memory.TryRead(root + 0x78, out ulong begin)
            || !memory.TryRead(root + 0x80, out ulong end) || end <= begin)
            return result;
        // 2. wessen Eintrag sie meinen
        foreach (var uid in playerOfList)
        {
            // The list index must fall inside the iterator array, which holds 24 bytes per entry.
            // Otherwise the read would land beyond it.
            if (uid.Key < 0 || (ulong)uid.Key * 24UL >= end - begin)
                continue;
            ulong entry = begin + (uint)uid.Key * 24UL;
            if (!memory.TryRead(entry, out ulong node) || !memory.TryRead(entry + 8, out ulong listEnd)
                || listEnd <= node || listEnd - node > 16 << 10)
                continue;
            var nodes = new byte[listEnd - node];
            if (!memory.TryRead(node, nodes))
                continue;
            for (int p = 0; p + 4 <= nodes.Length; p += 4)
            {
                if (offsets.Contains(BitConverter.ToUInt32(nodes, p)))
                {
                    result.Add(uid.Value);
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>Die Offsets eines Spielers aus seinem Iterator (0 = Anfang,
    /// 8 = Ende).</summary>
    static byte[] Offsets(ProcessMemory m, ulong player, ulong begin, long count)
    {
        if (!m.TryRead(player + ListOffset, out int index) || index < 0 || index >= count)
            return [];
        ulong entry = begin + (uint)index * 24UL;
        // Same plausibility limits as in Companions. Any failed read gives an empty list, so the
        // player gets no file seasons.
        if (!m.TryRead(entry, out ulong node) || !m.TryRead(entry + 8, out ulong listEnd)
            || listEnd <= node || listEnd - node > 16 << 10)
            return [];
        var bytes = new byte[listEnd - node];
        return m.TryRead(node, bytes) ? bytes : [];
    }

    /// <summary>Hängt die laufende Saison aus dem Spielerspeicher an, je Wettbewerbsart
    /// ein Satz.</summary>
    static void AddCurrent(FmGame game, ulong player, List<SnapshotSeason> seasons,
        IReadOnlyDictionary<int, (int Team, int Club)> teams)
    {
        var m = game.Memory;
        if (!m.TryRead(player + 0x108, out ulong stats) || stats == 0 || !m.TryRead(stats + 0x64, out int teamIndex))
            return;
        if (Promises.Today(game) is not { IsValid: true } date)
            return;
        // Seasons are named by their start year. March 2025 belongs to season 2024, and August
        // 2025 to season 2025.
        int year = date.Year - (date.ToDateTime().Month < 7 ? 1 : 0); // Saison = Beginnjahr
        (int Team, int Club)? team = teams.TryGetValue(teamIndex, out var found) ? found : null;
        // The league is taken from the latest file season for the same team with Kind 1. It stays
        // null if there is none.
        int? league = seasons.LastOrDefault(s => s.Club == team?.Club && s.Kind == 1)?.League;
        var cell = new byte[32];
        // Kinds 0 to 4 each have their own cell. An empty or unreadable cell is skipped.
        for (int kind = 0; kind <= 4; kind++)
        {
            if (!m.TryRead(stats + 0x20 + (ulong)kind * 8, out ulong address) || address == 0)
                continue;
            if (!m.TryRead(address, cell))
                continue;
            int minutes = BitConverter.ToUInt16(cell, 10);
            int apps = cell[14];
            // Like the file records, a competition with no appearances and no minutes is left out.
            if (apps == 0 && minutes == 0)
                continue;
            seasons.Add(new SnapshotSeason(year, team?.Club, team?.Team, league,
                kind, minutes, apps, cell[15], cell[16], cell[20], true, BitConverter.ToUInt16(cell, 8)));
        }
    }
}
