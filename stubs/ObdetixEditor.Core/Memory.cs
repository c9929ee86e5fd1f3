// Stand-in for the maker's editor library (memory part): the real one reads the running game's
// process memory. This one reads a stand-in address space of byte regions that tests map.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace ObdetixEditor.Core.Memory;

/// <summary>The game's address space: byte regions at their addresses. A read outside them fails
/// as a read of unmapped memory does.</summary>
public sealed class ProcessMemory
{
    private readonly SortedDictionary<ulong, byte[]> _regions = [];

    /// <summary>The mapped regions, lowest address first.</summary>
    public IEnumerable<(ulong Address, byte[] Bytes)> Regions => _regions.Select(r => (r.Key, r.Value));

    /// <summary>Maps bytes at an address (an object's bytes written at its address).</summary>
    public void Map(ulong address, byte[] bytes) => _regions[address] = bytes;

    /// <summary>Copies as many bytes as the region at the address holds; 0 where nothing is mapped.</summary>
    public int ReadPartial(ulong address, byte[] buffer)
    {
        foreach (var (start, bytes) in _regions)
            if (address >= start && address < start + (ulong)bytes.Length)
            {
                int count = (int)Math.Min((ulong)buffer.Length, start + (ulong)bytes.Length - address);
                Array.Copy(bytes, (long)(address - start), buffer, 0, count);
                return count;
            }
        return 0;
    }

    public bool TryRead(ulong address, byte[] buffer) => ReadPartial(address, buffer) == buffer.Length;

    public bool TryRead<T>(ulong address, out T value) where T : unmanaged
    {
        var buffer = new byte[Unsafe.SizeOf<T>()];
        bool read = TryRead(address, buffer);
        value = read ? MemoryMarshal.Read<T>(buffer) : default;
        return read;
    }

    public T Read<T>(ulong address) where T : unmanaged =>
        TryRead(address, out T value) ? value : throw new AccessViolationException($"0x{address:X} ist nicht lesbar.");

    public byte[] ReadBytes(ulong address, int count)
    {
        var buffer = new byte[count];
        return TryRead(address, buffer) ? buffer : throw new AccessViolationException($"0x{address:X} ist nicht lesbar.");
    }
}

/// <summary>Searches the whole address space.</summary>
public static class HeapScanner
{
    /// <summary>Every address, a multiple of the alignment, where the pattern starts.</summary>
    public static List<ulong> FindBytes(ProcessMemory memory, byte[] pattern, int alignment)
    {
        var hits = new List<ulong>();
        foreach (var (start, bytes) in memory.Regions)
            for (int from = 0, at; (at = bytes.AsSpan(from).IndexOf(pattern)) >= 0; from += at + 1)
                if ((start + (ulong)(from + at)) % (ulong)alignment == 0) hits.Add(start + (ulong)(from + at));
        return hits;
    }

    /// <summary>Every aligned qword whose value is one of the values and lies in [low, high).</summary>
    public static IEnumerable<(ulong Address, ulong Value)> FindQwords(ProcessMemory memory, IReadOnlySet<ulong> values, ulong low, ulong high)
    {
        foreach (var (start, bytes) in memory.Regions)
            for (int o = (int)((8 - start % 8) % 8); o + 8 <= bytes.Length; o += 8)
            {
                ulong value = BitConverter.ToUInt64(bytes, o);
                if (value >= low && value < high && values.Contains(value)) yield return (start + (ulong)o, value);
            }
    }
}

/// <summary>The game's strings: a length, then its UTF-8 bytes.</summary>
public static class SiString
{
    public static string? TryRead(ProcessMemory memory, ulong address, int maxLength)
    {
        if (address == 0 || !memory.TryRead(address, out int length) || length < 0 || length > maxLength) return null;
        var bytes = new byte[length];
        return memory.TryRead(address + 4, bytes) ? Encoding.UTF8.GetString(bytes) : null;
    }

    /// <summary>The string an object's field points to; empty where there is none.</summary>
    public static string ReadField(ProcessMemory memory, ulong obj, int offset) =>
        memory.TryRead(obj + (ulong)offset, out ulong address) ? TryRead(memory, address, 1024) ?? "" : "";
}
