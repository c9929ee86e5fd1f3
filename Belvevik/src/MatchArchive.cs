namespace Belvevik;

/// <summary>
/// Reads match line-ups straight from <c>match_stats_cfg.dat</c> inside a career's save file.
/// </summary>
public static class MatchArchive
{
    public const string Part = "match_stats_cfg.dat";

    /// <summary>Where the game keeps its saves.</summary>
    public static string SavesFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "Sports Interactive", "Football Manager 26", "games");

    public static string SaveFileOf(string saveName) => Path.Combine(SavesFolder, saveName + ".fm");

    /// <summary>The line-up for each result the save holds a record for. Each result is used once, by
    /// the two teams and, where both sides know them, the matchday and season. An empty list means the
    /// file gave nothing.</summary>
    public static List<SnapshotLineup> Read(string saveFile, IEnumerable<SnapshotResult> results)
    {
        // Results for a pair are ordered by their date text with ordinal comparison, so earlier
        // dates are matched first only when the dates sort as text.
        var wanted = results.GroupBy(r => (r.HomeTeam, r.AwayTeam))
            .ToDictionary(g => g.Key, g => g.OrderBy(r => r.Date, StringComparer.Ordinal).ToList());
        if (wanted.Count == 0 || !File.Exists(saveFile)) return new();

        var save = new SaveFile(saveFile);
        if (!save.Has(Part)) return new();
        byte[] data = save.Read(Part);

        var records = new List<(float Date, int Year, int Day, Record Parsed)>();
        foreach (var (start, length) in Entries(data))
        {
            byte[] wire = data.AsSpan(start, length).ToArray();
            // A 1024-byte unpack is enough for the header, so whole entries are only unpacked for
            // wanted team pairs.
            var h = Header(SaveFile.Unpack(wire, 1024));
            if (h is not {} head || !wanted.ContainsKey((head.Home, head.Away))) continue;
            var parsed = Parse(SaveFile.Unpack(wire, int.MaxValue), head.Home, head.Away);
            if (parsed != null) records.Add((head.Date, head.Year, head.Day, parsed));
        }

        // In date order, each record takes the first unused result for its two teams whose matchday
        // and season agree with it.
        var used = new HashSet<SnapshotResult>();
        var read = new List<SnapshotLineup>();
        foreach (var (_, year, day, s) in records.OrderBy(f => f.Date))
        {
            // A matchday of 255 or a year of 0 in the record matches any result; a result season
            // outside 1900 to 2200 is ignored as unknown.
            var r = wanted[(s.Home, s.Away)].FirstOrDefault(r => !used.Contains(r)
                && (day == 255 || r.Matchday is not {} m || m == day)
                && (year == 0 || r.Season is not {} y || y < 1900 || y > 2200 || y == year));
            // A record with no free matching result is dropped rather than reusing one, so a pair
            // never yields more line-ups than it has results.
            if (r == null) continue;
            used.Add(r);
            read.Add(new(r.Date, s.Home, s.Away, s.HomePlayers, s.AwayPlayers));
        }
        return read;
    }

    private static IEnumerable<(int Start, int Length)> Entries(byte[] d)
    {
        // The marker is a four-byte little-endian length of 5 followed by the five-byte name, of
        // which the first four are searched for.
        byte[] name = "\u0005\0\0\0pks_"u8.ToArray();
        for (int at = 0; (at = IndexOf(d, name, at)) >= 0; )
        {
            // Six bytes of packet details follow the name before the four-byte entry count.
            int p = at + 4 + 5 + 6;                        // the packet's own details, then the count
            int count = BitConverter.ToInt32(d, p);
            p += 4;
            // Each table row is 12 bytes (unknown, offset, length), and entry data starts 13 bytes
            // past the table; with count 3 that is p + 36 + 13.
            int data = p + (12 * count) + 13;
            for (int i = 0; i < count; i++)
            {
                int off = BitConverter.ToInt32(d, p + (12 * i) + 4);
                int len = BitConverter.ToInt32(d, p + (12 * i) + 8);
                // The long sum keeps a large offset from wrapping past the bounds check; empty or
                // overrunning entries are dropped.
                if (len > 0 && data + (long)off + len <= d.Length)
                    yield return (data + off, len);
            }
            // Searching resumes at the entry data, so a marker inside the table is not taken as a
            // new packet.
            at = data;
        }
    }

    /// <summary>After two strings come the ids of the two sides; the year, the matchday and the date
    /// sit at fixed places near the start.</summary>
    private static (int Home, int Away, int Year, int Day, float Date)? Header(byte[] b)
    {
        // Shorter buffers cannot hold the fixed fields read at offsets 11, 19 and 24 or the
        // strings from 60.
        if (b.Length < 256) return null;
        int p = 60;
        if (!Skip(b, ref p) || !Skip(b, ref p)) return null;
        var sides = new List<int>(2);
        // The two side ids are searched for only within the first 768 bytes; each hit skips past
        // its 11-byte pattern.
        for (; p + 11 <= b.Length && p < 768 && sides.Count < 2; p++)
        {
            if (b[p] != 3 || b[p + 1] != 2 || b[p + 6] != 2) continue;
            sides.Add(BitConverter.ToInt32(b, p + 7));
            p += 10;
        }
        if (sides.Count < 2) return null;
        return (sides[0], sides[1], BitConverter.ToUInt16(b, 19),
            b[24], BitConverter.ToSingle(b, 11));
    }

    private sealed record Record(int Home, int Away,
        List<SnapshotLineupPlayer> HomePlayers, List<SnapshotLineupPlayer> AwayPlayers);

    /// <summary>Collects runs of fifty-byte player entries. A run followed by one of the two teams'
    /// ids belongs to that team; any other run may carry on into a run that starts shortly after it.</summary>
    private static Record Parse(byte[] f, int home, int away)
    {
        var names = Names(f);
        var lists = new Dictionary<int, List<List<(int Id, int Slot, int Position, int Side)>>>
            { [home] = [], [away] = [] };
        List<(int Id, int Slot, int Position, int Side)> pending = null;
        int end = 0;

        for (int o = 1; o + 64 <= f.Length; o++)
        {
            if (!IsEntry(f, o)) continue;

            // A run starting within 64 bytes of an unclaimed one continues it, so a list split by
            // a short gap stays whole.
            var cur = pending != null && o - end <= 64 ? pending : [];
            pending = null;
            int i = o, p;
            // Each run stops 64 bytes before the end, since IsEntry looks up to 42 bytes ahead and
            // the trailer check up to p + 13.
            for (; i + 64 <= f.Length && IsEntry(f, i); i += 50)
            {
                int id = BitConverter.ToInt32(f, i);
                // An id of -1 marks an empty entry, which keeps the run going but adds no player.
                if (id != -1) cur.Add((id, f[i + 47], BitConverter.ToUInt16(f, i + 43),
                    BitConverter.ToUInt16(f, i + 45)));
            }
            p = i - 1;
            if (f[p + 4] == 2 && f[p + 9] == 2
                && lists.TryGetValue(BitConverter.ToInt32(f, p + 5), out var holder))
            {
                int side = BitConverter.ToInt32(f, p + 10);
                // A run is kept only when its trailer names one of the two teams and a side that
                // is home or away; otherwise it stays pending.
                if (side == home || side == away) { holder.Add(cur); o = i - 1; continue; }
            }

            pending = cur;
            end = i;
            o = i - 1;
        }

        var h = Lineup(lists[home], names);
        var a = Lineup(lists[away], names);
        // Null means neither side yielded a player, so the caller skips the record.
        return h.Count == 0 && a.Count == 0 ? null : new(home, away, h, a);
    }

    private static bool IsEntry(byte[] f, int o)
    {
        if (f[o - 1] != 2 || f[o + 32] != 2 || f[o + 42] != 2)
            return false;

        // A filled entry needs a type byte 2 at offset 24; an empty one instead needs bytes 33 to
        // 40 all 0xFF.
        if (f[o + 24] == 2 && BitConverter.ToInt32(f, o) != -1) return true;
        for (int k = 33; k <= 40; k++)
            if (f[k + o] != 0xFF) return false;
        return true;
    }

    /// <summary>The starting slots (up to ten) are taken from the lists with the most of them first,
    /// one player per slot; other players come in with their slot when it lies between eleven and
    /// 126.</summary>
    private static List<SnapshotLineupPlayer> Lineup(List<List<(int Id, int Slot, int Position, int Side)>> lists,
        Dictionary<int, string> names)
    {
        var by = new Dictionary<int, (int Slot, int Position, int Side)>();
        var slotUsed = new HashSet<int>();
        foreach (var p in lists.OrderByDescending(l => l.Count(p => p.Slot <= 10)).SelectMany(l => l))
        {
            // Each starting slot goes to one player only, taken from the list with the most
            // starters, so a partial list cannot displace a full one.
            if (p.Slot > 10 || by.ContainsKey(p.Id) || !slotUsed.Add(p.Slot)) continue;
            by[p.Id] = (p.Slot, p.Position, p.Side);
        }
        foreach (var p in lists.SelectMany(l => l))
        {
            if (by.TryGetValue(p.Id, out var have))
            {
                // A player first seen with position zero takes the first non-zero position and side
                // met later.
                if (have.Position == 0 && p.Position != 0) by[p.Id] = have with { Position = p.Position, Side = p.Side };
            }
            else if (p.Slot is > 10 and < 127) by[p.Id] = (p.Slot, p.Position, p.Side);
        }

        return by.OrderBy(p => p.Value.Slot)
            .Select(p => new SnapshotLineupPlayer(p.Key, names.GetValueOrDefault(p.Key, ""), p.Value.Slot,
                p.Value.Position, p.Value.Side))
            .ToList();
    }

    /// <summary>The player records behind the ids: three strings follow each id, the first two joined
    /// when the third is empty.</summary>
    private static Dictionary<int, string> Names(byte[] b)
    {
        var names = new Dictionary<int, string>();
        for (int o = 0; o + 19 <= b.Length; o++)
        {
            // Each name record starts with 11, then typed fields of 2 with the id at o + 7 and -1
            // at o + 12.
            if (b[o] != 11 || b[o + 1] != 2 || b[o + 6] != 2 || b[o + 11] != 2
                || BitConverter.ToInt32(b, o + 12) != -1) continue;
            int id = BitConverter.ToInt32(b, o + 7);
            int p = o + 16;
            if (id == -1 || names.ContainsKey(id)) continue;
            if (Text(b, ref p) is not {} known || Text(b, ref p) is not {} surname || Text(b, ref p) is not {} all) continue;
            string name = all.Length > 0 ? all : (known + " " + surname).Trim();
            if (name.Length > 0) names[id] = name;
        }
        return names;
    }

    /// <summary>A length-prefixed UTF-8 string of at most eighty bytes.</summary>
    private static string Text(byte[] b, ref int p)
    {
        if (p + 4 > b.Length) return null;
        int n = BitConverter.ToInt32(b, p);
        // Lengths above 80 or past the buffer reject the string, which filters out bytes that only
        // look like a prefix.
        if (n < 0 || n > 80 || p + 4 + n > b.Length) return null;
        try
        {
            var s = new System.Text.UTF8Encoding(false, true).GetString(b, p + 4, n);
            // Strict decoding throws on invalid UTF-8, and control characters reject the string
            // too, so stray matches yield null.
            if (s.Any(char.IsControl)) return null;
            p += 4 + n;
            return s;
        }
        catch (System.Text.DecoderFallbackException) { return null; }
    }

    private static bool Skip(byte[] b, ref int p) => Text(b, ref p) != null;

    private static int IndexOf(byte[] d, byte[] what, int from)
    {
        var i = d.AsSpan(from).IndexOf(what);
        return i < 0 ? -1 : from + i;
    }
}
