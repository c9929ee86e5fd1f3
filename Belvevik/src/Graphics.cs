using System.Buffers.Binary;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Belvevik;

/// <summary>Copies the game's user graphics into a folder of images the browser can show.</summary>
public static partial class Graphics
{
    /// <summary>One mapping line of a graphics config.xml: source file, section, id and image kind.</summary>
    [GeneratedRegex(@"from=""([^""]+)""\s+to=""graphics/pictures/(person|club|comp|nation)/(?:r-)?(\d+)/(portrait|logo|flag)")]
    private static partial Regex Mapping();

    public static string Root => RootOverride ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "Sports Interactive", "Football Manager 26", "graphics");

    /// <summary>Graphics folder to use instead of the one under the user's documents.</summary>
    public static string? RootOverride { get; set; }

    /// <summary>The kind the output names an image by, by the section and image type it is mapped to.</summary>
    private static readonly Dictionary<string, string> Kinds = new()
    {
        ["person/portrait"] = "person", ["club/logo"] = "club", ["comp/logo"] = "comp",
        ["nation/logo"] = "nation", ["nation/flag"] = "nation",
    };

    /// <summary>Largest side an image of a kind is written at; bigger ones are scaled down.</summary>
    private static int MaxSize(string kind) => kind == "person" ? 240 : 192;

    /// <summary>Walks the config.xml files under the graphics root and copies the images that `wanted` asks
    /// for into target/img, named like person/62. The first config that maps a key to an existing file wins.
    /// Returns the relative path written for each key found.</summary>
    public static Dictionary<string, string> Collect(
        IReadOnlySet<string> wanted, string target, IProgress<string>? progress = null)
    {
        var have = new Dictionary<string, string>();
        if (!Directory.Exists(Root) || wanted.Count == 0) return have;
        foreach (var config in Configs())
        {
            var dir = Path.GetDirectoryName(config)!;
            string xml;
            try { xml = File.ReadAllText(config); }
            catch (IOException) { continue; }
            foreach (Match m in Mapping().Matches(xml))
            {
                // Section/type pairs not listed in Kinds, such as person/logo, are skipped.
                if (!Kinds.TryGetValue(m.Groups[2].Value + "/" + m.Groups[4].Value, out var kind)) continue;
                var key = kind + "/" + m.Groups[3].Value;
                // Skipping keys already found keeps the first config in Configs order as the
                // winner.
                if (!wanted.Contains(key) || have.ContainsKey(key)) continue;
                // Extensions are tried in this order, so a .png beside a .jpg of the same name is
                // taken.
                var from = new[] { ".png", ".jpg", ".jpeg" }
                    .Select(e => Path.Combine(dir, m.Groups[1].Value + e)).FirstOrDefault(File.Exists);
                if (from is null) continue;
                var url = $"img/{key}{Path.GetExtension(from).ToLowerInvariant()}";
                var to = Path.Combine(target, url);
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                // The copy carries the source's write time, so an unchanged source with a small
                // enough output is not rewritten; an output left oversized by an earlier larger
                // limit is redone.
                if (!File.Exists(to) || File.GetLastWriteTimeUtc(to) != File.GetLastWriteTimeUtc(from) || TooBig(to, MaxSize(kind)))
                { CopyScaled(from, to, MaxSize(kind)); File.SetLastWriteTimeUtc(to, File.GetLastWriteTimeUtc(from)); }
                have[key] = url;
            }
        }
        progress?.Report($"{have.Count} von {wanted.Count} Bildern gefunden");
        return have;
    }

    /// <summary>All config.xml files under the root, skipping the listed folders. Configs inside a Normal
    /// folder come first, then the rest in path order.</summary>
    private static IEnumerable<string> Configs()
    {
        // Despite the name, these folders are excluded from the walk entirely, not ranked first.
        var priority = new[] { "Alternatives", "Retro", "Fantasy", "Media" };
        var found = new List<string>();
        var pending = new Stack<string>([Root]);
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            var config = Path.Combine(dir, "config.xml");
            if (File.Exists(config)) found.Add(config);
            try
            {
                foreach (var sub in Directory.EnumerateDirectories(dir))
                    if (!priority.Contains(Path.GetFileName(sub), StringComparer.OrdinalIgnoreCase))
                        pending.Push(sub);
            }
            catch (UnauthorizedAccessException) { }
        }
        // Configs under a folder named Normal sort first, so their mappings win over other packs
        // for the same key.
        return found.OrderBy(c => c.Contains($"{Path.DirectorySeparatorChar}Normal{Path.DirectorySeparatorChar}") ? 0 : 1).ThenBy(c => c);
    }

    /// <summary>Whether a written png is larger than `max` on a side, read from its header. Any other file,
    /// or one that cannot be read, answers false.</summary>
    private static bool TooBig(string file, int max)
    {
        if (!file.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            using var stream = File.OpenRead(file);
            Span<byte> header = stackalloc byte[24];
            // A png header is the 8-byte signature then the IHDR chunk; width and height are the
            // big-endian ints at bytes 16 and 20.
            if (stream.Read(header) < 24) return false;
            int width = BinaryPrimitives.ReadInt32BigEndian(header[16..]);
            int height = BinaryPrimitives.ReadInt32BigEndian(header[20..]);
            return Math.Max(width, height) > max;
        }
        catch (IOException) { return false; }
    }

    private static void CopyScaled(string from, string to, int max)
    {
        try
        {
            using var source = File.OpenRead(from);
            var frame = BitmapDecoder.Create(source, BitmapCreateOptions.None, BitmapCacheOption.None).Frames[0];
            var biggest = Math.Max(frame.PixelWidth, frame.PixelHeight);
            // The source stream is closed first so the file can be copied while this method still
            // holds it.
            if (biggest <= max) { source.Close(); File.Copy(from, to, overwrite: true); return; }
            // For example a 480x360 portrait with max 240 gives k = 0.5 and is written at 240x180.
            var k = (double)max / biggest;
            var scaled = new TransformedBitmap(frame, new ScaleTransform(k, k));
            // The encoder follows the output extension, which always equals the source's, so the
            // format is kept.
            BitmapEncoder encoder = to.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                ? new PngBitmapEncoder() : new JpegBitmapEncoder { QualityLevel = 90 };
            encoder.Frames.Add(BitmapFrame.Create(scaled));
            using var file = File.Create(to);
            encoder.Save(file);
        }
        catch (Exception e) when (e is NotSupportedException or FileFormatException or ArgumentException or InvalidOperationException)
        {
            // Files WPF cannot decode or encode are copied unscaled rather than dropped.
            File.Copy(from, to, overwrite: true);
        }
    }

    /// <summary>Deletes every file under target/img whose relative path `keep` does not list.</summary>
    public static void RemoveUnused(string target, IReadOnlySet<string> keep)
    {
        var dir = Path.Combine(target, "img");
        if (!Directory.Exists(dir)) return;
        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).ToList())
            if (!keep.Contains(Path.GetRelativePath(target, file).Replace('\\', '/')))
                File.Delete(file);
    }
}
