using System.Text;
using ObdetixEditor.Core.Game;
using ObdetixEditor.Core.Memory;

namespace Belvevik;

/// <summary>
/// Aktueller Spielstand-Name. Sucht im Heap nach Pfaden unterhalb von
/// "Football Manager 26/games/" und zählt die dort gefundenen Dateinamen;
/// der häufigste steht vorn.
/// </summary>
public static class SaveName
{
    private static readonly byte[] Marker =
        Encoding.UTF8.GetBytes("Football Manager 26/games/");

    public static List<(string Name, int Count)> Candidates(FmGame game)
    {
        var mem = game.Memory;
        var counts = new Dictionary<string, int>();
        // Each hit is one occurrence of the marker in the heap; the same file name usually appears
        // many times.
        foreach (var addr in HeapScanner.FindBytes(mem, Marker, 1))
        {
            var chunk = new byte[200];
            // c is the number of bytes actually read and may be below 200.
            int c = mem.ReadPartial(addr + (ulong)Marker.Length, chunk);
            // Dateiname bis zur Endung .fm, gefolgt von NUL oder Pufferende; NUL oder / davor bricht ab.
            int fm = -1;
            // i + 3 <= c keeps chunk[i + 2] in range; chunk[i + 3] is only read when i + 3 < c.
            for (int i = 0; i + 3 <= c; i++)
            {
                if (chunk[i] is 0 or (byte)'/') break;
                if (chunk[i] == (byte)'.' && chunk[i + 1] == (byte)'f' && chunk[i + 2] == (byte)'m'
                    && (i + 3 == c || chunk[i + 3] == 0)) { fm = i; break; }
            }
            // Skips hits with no ".fm" ending and an empty name such as "/games/.fm".
            if (fm <= 0) continue;
            string name = Encoding.UTF8.GetString(chunk, 0, fm);
            counts[name] = counts.GetValueOrDefault(name) + 1;
        }
        // Ties in count have no defined order.
        return counts.OrderByDescending(kv => kv.Value).Select(kv => (kv.Key, kv.Value)).ToList();
    }

    /// <summary>
    /// With no candidates the default tuple is returned, so the name is null.
    /// </summary>
    public static string? Read(FmGame game) => Candidates(game).FirstOrDefault().Name;
}
