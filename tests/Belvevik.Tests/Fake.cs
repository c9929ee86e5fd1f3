/*
 * Builds the test inputs. Bin writes little-endian fields into a byte array at given offsets and
 * returns itself, so calls chain. FakeGame maps each Obj's array into a ProcessMemory at addresses
 * it hands out, keeps class and singleton addresses by name, and Game wraps all of it in an
 * FmGame. Files points HOME and the XDG variables at a temporary home for this process when the
 * module loads, and writes the binary saves and history files that the archive readers parse. Test
 * parallelization is turned off because all tests share that home and several static overrides.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;
using ObdetixEditor.Core.Game;
using ObdetixEditor.Core.Memory;
using ZstdSharp;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belvevik.Tests;

/// <summary>Bytes written field by field.</summary>
class Bin(byte[] bytes)
{
    public byte[] Bytes { get; } = bytes;
    public Bin(int size) : this(new byte[size]) { }
    /// <summary>
    /// The value is cut to its low byte, so 300 is stored as 44.
    /// </summary>
    public Bin B(int o, int v) { Bytes[o] = (byte)v; return this; }
    /// <summary>
    /// Writes 16 bits; the value is cut to an unsigned short, so -1 becomes 0xFFFF.
    /// </summary>
    public Bin H(int o, int v) { BinaryPrimitives.WriteUInt16LittleEndian(Bytes.AsSpan(o), (ushort)v); return this; }
    public Bin I(int o, int v) { BinaryPrimitives.WriteInt32LittleEndian(Bytes.AsSpan(o), v); return this; }
    public Bin Q(int o, ulong v) { BinaryPrimitives.WriteUInt64LittleEndian(Bytes.AsSpan(o), v); return this; }
    public Bin F(int o, float v) { BinaryPrimitives.WriteSingleLittleEndian(Bytes.AsSpan(o), v); return this; }
    public Bin Put(int o, byte[] v) { v.CopyTo(Bytes, o); return this; }
    /// <summary>
    /// Sets count bytes from offset o to the same value; the fixture records use it for runs of
    /// 255.
    /// </summary>
    public Bin Fill(int o, int count, int v) { Bytes.AsSpan(o, count).Fill((byte)v); return this; }
}

/// <summary>An object mapped in the fake game's memory; writes show through.</summary>
sealed class Obj(ulong address, byte[] bytes) : Bin(bytes)
{
    public ulong A { get; } = address;
}

/// <summary>A game built in the stand-in memory.</summary>
sealed class FakeGame
{
    readonly ProcessMemory memory = new();
    readonly Dictionary<string, ulong> classes = [];
    readonly Dictionary<string, ulong> singletons = [];
    /// <summary>
    /// Addresses are handed out upward from here.
    /// </summary>
    ulong next = 0x10000;

    public FmGame Game => new(memory, classes, singletons);

    /// <summary>
    /// The first use of a name gives it the next 0x1000 step above the base. Count is read before
    /// the new entry is added, so the first class gets the base itself.
    /// </summary>
    public ulong Class(string name) =>
        classes.TryGetValue(name, out var v) ? v : classes[name] = 0x7FF0_0000_0000UL + (ulong)classes.Count * 0x1000;

    public Obj New(int size, string? cls = null)
    {
        var o = new Obj(next, new byte[size]);
        memory.Map(next, o.Bytes);
        // The next address moves by size plus 31, rounded down to a multiple of 16. A 20-byte
        // object moves it by 48, which keeps every address 16-aligned and leaves a gap of at least
        // 16 bytes.
        next += (ulong)(size + 31) / 16 * 16;
        // With a class name, offset 0 holds that class's address, as a class pointer for ClassOf
        // to match.
        if (cls is not null) o.Q(0, Class(cls));
        return o;
    }

    public void Singleton(string name, ulong address) => singletons[name] = address;

    public ulong Str(string s)
    {
        var b = Encoding.UTF8.GetBytes(s);
        // The layout is an int32 length followed by the UTF-8 bytes, with no terminator.
        return ((Obj)New(4 + b.Length).I(0, b.Length).Put(4, b)).A;
    }

    /// <summary>Raw bytes, such as a C string.</summary>
    public ulong Raw(byte[] b) => ((Obj)New(b.Length).Put(0, b)).A;

    public ulong Pointers(params ulong[] p)
    {
        // An empty list still gets one zeroed 8-byte slot.
        var o = New(Math.Max(8, p.Length * 8));
        for (int i = 0; i < p.Length; i++) o.Q(i * 8, p[i]);
        return o.A;
    }

    /// <summary>24-byte list entries with begin and end pointers to u32 offsets; returns the first entry.</summary>
    public ulong Entries(params uint[][] lists)
    {
        var entries = New(Math.Max(24, lists.Length * 24));
        for (int i = 0; i < lists.Length; i++)
        {
            // An empty list gets a 4-byte block whose begin and end pointers are equal.
            var o = New(Math.Max(4, lists[i].Length * 4));
            for (int k = 0; k < lists[i].Length; k++) o.I(k * 4, (int)lists[i][k]);
            // Begin is at 0 and end at 8 of each 24-byte entry; the last 8 bytes stay zero.
            entries.Q(i * 24, o.A).Q(i * 24 + 8, o.A + (ulong)lists[i].Length * 4);
        }
        return entries.A;
    }

    /// <summary>Named index lists, as LeagueHistory.FindLists finds them.</summary>
    public void Lists(string name, params uint[][] lists)
    {
        ulong entries = Entries(lists);
        // The record holds a pointer to the NUL-terminated name, then the begin and end of the
        // entries.
        New(24).Q(0, Raw(Encoding.ASCII.GetBytes(name + "\0"))).Q(8, entries).Q(16, entries + (ulong)lists.Length * 24);
    }

    /// <summary>The player-stats iterator PlayerSeasons reads.</summary>
    public void StatsManager(params uint[][] lists)
    {
        ulong entries = Entries(lists);
        // The root object holds the entries' begin at 0x78 and end at 0x80.
        var root = New(0x88).Q(0x78, entries).Q(0x80, entries + (ulong)lists.Length * 24);
        // The singleton points to an object whose pointer at 0x20 leads to a one-element array
        // that holds the root.
        Singleton("PLAYER_STATS_MANAGER", ((Obj)New(0x28).Q(0x20, Pointers(((Obj)root).A))).A);
    }

    /// <summary>
    /// The layout matches NameTable.Get: a count at 0 and, at 8, an array of pointers to
    /// length-prefixed strings.
    /// </summary>
    public void Names(params string[] names) =>
        Singleton("NAMES", ((Obj)New(16).I(0, names.Length).Q(8, Pointers(names.Select(Str).ToArray()))).A);

    /// <summary>
    /// The year goes in the upper 16 bits and the day of the year in the lower 16; year 1, day 2
    /// gives 65538.
    /// </summary>
    public static int Date(int y, int m, int d) => y << 16 | new DateTime(y, m, d).DayOfYear;
}

/// <summary>The game's files in a temporary home: history files, saves, careers, graphics.</summary>
static class Files
{
    /// <summary>
    /// The process id keeps separate test runs from sharing or deleting each other's files.
    /// </summary>
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "belvevik-tests-" + Environment.ProcessId);

    /// <summary>
    /// Runs when the module loads, before any test, so code that builds its folders from these
    /// variables uses the temporary home.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
    }

    /// <summary>
    /// The history folder is the folder of PlayerSeasons.HistoryFile, which Reset creates.
    /// </summary>
    public static string History => Path.GetDirectoryName(PlayerSeasons.HistoryFile)!;

    /// <summary>A fresh, empty temporary home; the store, saves and graphics point into it.</summary>
    public static void Reset()
    {
        // Deleting everything first lets nothing from an earlier test survive.
        if (Directory.Exists(Home)) Directory.Delete(Home, true);
        Directory.CreateDirectory(History);
        Directory.CreateDirectory(Path.Combine(Home, "config"));
        JourneyStore.RootOverride = Path.Combine(Home, "careers");
        MatchArchive.SavesFolder = Path.Combine(Home, "games");
        Graphics.RootOverride = Path.Combine(Home, "graphics");
    }

    /// <summary>A history file: its header, then the records.</summary>
    public static void Write(string path, int header, params Bin[] records)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The header bytes are zeros, and the records follow back to back.
        File.WriteAllBytes(path, [.. new byte[header], .. records.SelectMany(r => r.Bytes)]);
    }

    /// <summary>A history file's bytes: an 8-byte header, then the records.</summary>
    public static byte[] Contents(params Bin[] records) => [.. new byte[8], .. records.SelectMany(r => r.Bytes)];

    /// <summary>A save: each part a zstd frame, the directory compressed behind the trailer at the end.</summary>
    public static string Save(string name, params (string Prefix, string Id, byte[] Plain)[] parts)
    {
        var body = new MemoryStream();
        var dir = new BinaryWriter(new MemoryStream());
        // Directory strings are an int32 byte count followed by UTF-8 bytes.
        void Str(string s) { dir.Write(Encoding.UTF8.GetByteCount(s)); dir.Write(Encoding.UTF8.GetBytes(s)); }
        void Parts(IEnumerable<(string Prefix, string Id, byte[] Plain)> list)
        {
            dir.Write(list.Count());
            foreach (var (_, id, plain) in list)
            {
                var frame = new Compressor().Wrap(plain).ToArray();
                // The id is split into the name and the extension with its dot, so a name ending
                // in .dat is stored as the bare name and the extension .dat.
                Str(Path.GetFileNameWithoutExtension(id));
                Str(Path.GetExtension(id));
                // For each part: its offset in the body, its compressed and plain lengths as
                // 64-bit values, then 16 zero bytes.
                dir.Write(body.Position); dir.Write((long)frame.Length); dir.Write((long)plain.Length); dir.Write(new byte[16]);
                body.Write(frame);
            }
        }
        Str(name);
        // Parts without a prefix come first, followed by the number of groups and each group's
        // prefix and parts.
        Parts(parts.Where(p => p.Prefix == ""));
        var groups = parts.Where(p => p.Prefix != "").GroupBy(p => p.Prefix).ToList();
        dir.Write(groups.Count);
        foreach (var g in groups) { Str(g.Key); Parts(g); }
        // A fixed byte sequence goes between the part frames and the compressed directory.
        body.Write([0x02, 0x01, 0x66, 0x6D, 0x66, 0x2E, 0x08, 0x00, 0x00]);
        body.Write(new Compressor().Wrap(((MemoryStream)dir.BaseStream).ToArray()));
        // The file goes where MatchArchive.SaveFileOf places a save of this name, inside the
        // temporary saves folder.
        var path = MatchArchive.SaveFileOf(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, body.ToArray());
        return path;
    }

    /// <summary>A score record of the fixture archive with its goal list (owner index, home side, minute, type).</summary>
    public static byte[] Score(int home, int away, params (int Owner, bool Home, int Minute, int Type)[] goals)
    {
        // The header is 29 bytes, and each goal adds 16. The home score is at 5 and the away score
        // at 9, each followed by three bytes of 255, and the goal count is at 25.
        var b = new Bin(29 + 16 * goals.Length).B(0, 0x1C).I(1, 1).B(5, home).B(9, away).Fill(6, 3, 255).Fill(10, 3, 255)
            .I(13, 5000).I(25, goals.Length);
        for (int k = 0; k < goals.Length; k++)
            b.I(29 + 16 * k, goals[k].Owner).I(33 + 16 * k, -1).B(41 + 16 * k, goals[k].Home ? 0 : 1).B(42 + 16 * k, goals[k].Type).B(43 + 16 * k, goals[k].Minute);
        return b.Bytes;
    }

    /// <summary>A fixture record: a league match where stage is 0 (matchday), else a cup tie of that stage and round.</summary>
    public static byte[] Fixture(int home, int away, DateTime date, int season, int matchday, int stage = 0, int round = 0, int kind = 0) =>
        new Bin(72).B(0, 2).I(3, home).B(7, 255).I(10, away).B(14, 255).H(16, date.DayOfYear).H(18, date.Year).Fill(24, 5, 255)
            .H(29, season).Fill(31, 4, 255).B(39, stage).B(40, stage == 0 ? 255 : 0).B(41, stage == 0 ? matchday : round).B(42, 255)
            .B(43, kind).B(50, 254).B(51, 255).Bytes;
}
