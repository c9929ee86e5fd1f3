// Stand-in for the maker's editor library (game part): the real one attaches to the running game
// and knows its classes. This one works on a stand-in memory with a table of class names and their
// vtable addresses and named singletons; there is no game process to attach to.
using ObdetixEditor.Core.Memory;

namespace ObdetixEditor.Core.Game;

/// <summary>A class of the game: its name and its vtable address.</summary>
public sealed record GameClass(string Name, ulong Vtable);

/// <summary>The game's class table.</summary>
public sealed class Rtti(IReadOnlyDictionary<string, ulong> classes)
{
    /// <summary>The class's vtable address; 0 for a class the game does not have.</summary>
    public ulong Get(string className) => classes.GetValueOrDefault(className);

    internal GameClass? Of(ulong vtable) =>
        classes.Where(c => c.Value == vtable && vtable != 0).Select(c => new GameClass(c.Key, c.Value)).FirstOrDefault();
}

/// <summary>The attached game.</summary>
public sealed class FmGame(ProcessMemory memory, IReadOnlyDictionary<string, ulong> classes, IReadOnlyDictionary<string, ulong> singletons)
{
    public ProcessMemory Memory { get; } = memory;
    public Rtti Rtti { get; } = new(classes);

    /// <summary>The running game; there is no game process on these machines, so none.</summary>
    public static FmGame? Attach() => null;

    /// <summary>Every address whose qword is the vtable.</summary>
    public IEnumerable<ulong> FindInstances(ulong vtable) =>
        vtable == 0 ? [] : HeapScanner.FindQwords(Memory, new HashSet<ulong> { vtable }, vtable, vtable + 1).Select(h => h.Address);

    /// <summary>The address of a named singleton; 0 where the game has none.</summary>
    public ulong Singleton(string name) => singletons.GetValueOrDefault(name);

    /// <summary>The class whose vtable stands at the address.</summary>
    public GameClass? ClassOf(ulong address) =>
        address != 0 && Memory.TryRead(address, out ulong vtable) ? Rtti.Of(vtable) : null;
}

/// <summary>The game's date: the year in the high 16 bits, the day of the year (from 1) in the low
/// 9; the bits between are flags.</summary>
public readonly record struct SiDate(int Raw)
{
    public int Year => Raw >>> 16;
    private int Day => Raw & 0x1FF;
    public bool IsValid => Year is >= 1 and <= 9999 && Day >= 1 && Day <= (DateTime.IsLeapYear(Year) ? 366 : 365);
    public DateTime ToDateTime() => new DateTime(Year, 1, 1).AddDays(Day - 1);
}
