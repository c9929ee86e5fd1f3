/*
 * Reads a save container whose parts are stored as compressed frames and listed in a directory at
 * the file's end. The constructor finds the first frame in the 64-byte header, then the last
 * trailer in the final 8,000,000 bytes, unpacks the directory frame after it and fills _parts.
 * Read seeks to _base plus a part's offset, unpacks its bytes and checks their length.
 */
using System.IO;
using System.Text;
using ZstdSharp;

namespace Belvevik;

/// <summary>
/// Ein FM-Spielstand. Die Teile liegen als Zstd-Rahmen in der Datei; ihr
/// Verzeichnis steht am Dateiende hinter einer festen Kennung.
/// </summary>
public sealed class SaveFile
{
    private static readonly byte[] Magic = [0x28, 0xB5, 0x2F, 0xFD];
    private static readonly byte[] Trailer = [0x02, 0x01, 0x66, 0x6D, 0x66, 0x2E, 0x08, 0x00, 0x00];

    /// <summary>
    /// Index of Magic within the header; every stored part offset counts from here, not from the
    /// file start.
    /// </summary>
    private readonly long _base;
    /// <summary>
    /// Per key: offset from _base, packed length and expected unpacked length.
    /// </summary>
    private readonly Dictionary<string, (long Rel, long Len, long Plain)> _parts = [];
    public string Path { get; }
    public string Name { get; } = "";

    public SaveFile(string path)
    {
        Path = path;
        using var fs = Open();
        var head = new byte[64];
        // ReadExactly throws if the file is shorter than 64 bytes.
        fs.ReadExactly(head);
        _base = head.AsSpan().IndexOf(Magic);
        if (_base < 0) throw new InvalidDataException("Keine FM-Spielstanddatei.");

        // Verzeichnis am Dateiende (Zstd-Rahmen hinter dem Trailer):
        // <name> <i32 n> | je Teil <id><typ><rel><len><plain>… | <i32 m> | je Gruppe <präfix><i32 n> …
        const long window = 8_000_000;
        // For a file of at most 8,000,000 bytes the whole file becomes the tail.
        long start = Math.Max(0, fs.Length - window);
        fs.Position = start;
        var tail = new byte[fs.Length - start];
        fs.ReadExactly(tail);
        var t = tail.AsSpan().LastIndexOf(Trailer);
        if (t < 0) throw new InvalidDataException("Verzeichnis des Spielstands nicht gefunden.");
        // The offset is relative to t, hence t + frame below.
        int frame = tail.AsSpan(t).IndexOf(Magic);
        // Everything from that frame to the end of the file is unpacked as the directory.
        var raw = Unpack(tail.AsSpan(t + frame).ToArray());
        int p = 0;
        Name = Str(raw, ref p);
        int n = BitConverter.ToInt32(raw, p);
        p += 4;
        ReadParts(raw, ref p, n, "");
        int m = BitConverter.ToInt32(raw, p);
        p += 4;
        for (int i = 0; i < m; i++)
        {
            string prefix = Str(raw, ref p);
            n = BitConverter.ToInt32(raw, p);
            p += 4;
            ReadParts(raw, ref p, n, prefix + "/");
        }
    }

    private FileStream Open() =>
        new(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    private void ReadParts(byte[] raw, ref int p, int count, string prefix)
    {
        for (int i = 0; i < count; i++)
        {
            string id = Str(raw, ref p);
            string type = Str(raw, ref p);
            // Keys join prefix, id and type with no separator, e.g. group "a" with id "b" and type
            // "c" gives "a/bc"; a repeated key overwrites the earlier entry.
            _parts[prefix + id + type] = (BitConverter.ToInt64(raw, p),
                BitConverter.ToInt64(raw, p + 8), BitConverter.ToInt64(raw, p + 16));
            // Each entry takes 40 bytes after its two strings, of which only the first 24 are
            // read.
            p += 40;
        }
    }

    private static string Str(byte[] b, ref int p)
    {
        int n = BitConverter.ToInt32(b, p);
        var s = Encoding.UTF8.GetString(b, p + 4, n);
        p += 4 + n;
        return s;
    }

    public bool Has(string part) => _parts.ContainsKey(part);

    public byte[] Read(string part)
    {
        // Throws KeyNotFoundException for an unknown part, so callers check with Has first.
        var (rel, len, plain) = _parts[part];
        using var fs = Open();
        fs.Position = _base + rel;
        var frames = new byte[len];
        fs.ReadExactly(frames);
        var raw = Unpack(frames);
        if (raw.Length != plain) throw new InvalidDataException($"{part}: {raw.Length} Bytes statt {plain}.");
        return raw;
    }

    // ---- Entpacken ------------------------------------------------------

    public static byte[] Unpack(byte[] frames, int limit = int.MaxValue)
    {
        using var ds = new DecompressionStream(new MemoryStream(frames));
        using var outp = new MemoryStream();
        var buf = new byte[Math.Min(limit, 64 * 1024)];
        while (outp.Length < limit)
        {
            // With limit 100000 the first read asks for 65536 bytes and the next for the remaining
            // 34464, so the result never exceeds limit.
            var want = (int)Math.Min(buf.Length, limit - outp.Length);
            int r = ds.Read(buf, 0, want);
            if (r <= 0) break;
            outp.Write(buf, 0, r);
        }
        return outp.ToArray();
    }

    /// <summary>Übernimmt alles vor dem ersten Zstd-Rahmen unverändert und entpackt den Rest, so weit es geht.</summary>
    public static byte[] Inner(byte[] container)
    {
        int i = container.AsSpan().IndexOf(Magic);
        if (i < 0) return container;
        using var outp = new MemoryStream();
        outp.Write(container, 0, i);
        using var ds = new DecompressionStream(new MemoryStream(container, i, container.Length - i));
        var buf = new byte[1 << 20];
        // A ZstdException from a damaged or cut-off frame ends unpacking; the copied header and
        // everything unpacked before it are still returned.
        try
        {
            int r;
            while ((r = ds.Read(buf, 0, buf.Length)) > 0) outp.Write(buf, 0, r);
        }
        catch (ZstdException) { /* Rest nicht entpackbar; bisher Entpacktes bleibt */ }
        return outp.ToArray();
    }

}
