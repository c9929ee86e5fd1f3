// Stand-in for the maker's editor library (game model part): the real one knows the game's
// objects. This one reads the same facts from the stand-in memory at the offsets named here.
using ObdetixEditor.Core.Memory;

namespace ObdetixEditor.Core.Game.Model;

/// <summary>What the game promises to hold: its date and the human manager.</summary>
public static class Promises
{
    /// <summary>The singleton with the date (int at 0x10) and the human's person part (pointer at 0x18).</summary>
    public const string GameSingleton = "GAME";

    public static SiDate? Today(FmGame game) =>
        game.Singleton(GameSingleton) is not 0 and var g && game.Memory.TryRead(g + 0x10, out int raw) ? new SiDate(raw) : null;

    /// <summary>The person part of the human manager's staff object; 0 where there is none.</summary>
    public static ulong HumanPerson(FmGame game) =>
        game.Singleton(GameSingleton) is not 0 and var g && game.Memory.TryRead(g + 0x18, out ulong person) ? person : 0;
}

/// <summary>The game's people's names: the singleton holds a count (int at 0) and a pointer to an
/// array of string pointers (at 8).</summary>
public sealed class NameTable(FmGame game)
{
    public const string Singleton = "NAMES";

    /// <summary>The name of an id; empty where there is none.</summary>
    public string Get(int id)
    {
        ulong table = game.Singleton(Singleton);
        return table != 0 && game.Memory.TryRead(table, out int count) && id >= 0 && id < count
            && game.Memory.TryRead(table + 8, out ulong array) && game.Memory.TryRead(array + (ulong)id * 8, out ulong text)
            ? SiString.TryRead(game.Memory, text, 1024) ?? "" : "";
    }
}

/// <summary>A value of a player's profile, a 16-bit number at its offset in the player.</summary>
public sealed record ProfileField(string Name, int Offset);

/// <summary>A player object of the game.</summary>
public sealed class Player(FmGame game, ulong address)
{
    public static IReadOnlyList<ProfileField> Profile { get; } =
        [new("InternationalApps", 0x200), new("InternationalGoals", 0x202)];

    public int ProfileValue(ProfileField field) =>
        game.Memory.TryRead(address + (ulong)field.Offset, out short value) ? value : 0;
}

/// <summary>A staff member: a staff object with its person part at 0x100 (unique id at 12, first and
/// last name ids at 16 and 20).</summary>
public sealed record Staff(int UniqueId, string DisplayName)
{
    public const string StaffClass = "db::STAFF", PersonClass = "db::PERSON";

    public static Staff Read(FmGame game, ulong address, NameTable names)
    {
        if (game.ClassOf(address)?.Name != StaffClass) throw new InvalidOperationException($"0x{address:X} ist kein Mitarbeiter.");
        ulong person = address + 0x100;
        if (game.ClassOf(person)?.Name != PersonClass) throw new ArgumentException($"0x{address:X} hat keine Person.");
        var m = game.Memory;
        return new Staff(m.Read<int>(person + 12), $"{names.Get(m.Read<int>(person + 16))} {names.Get(m.Read<int>(person + 20))}".Trim());
    }
}

public sealed record InjuryType(string Name);

public sealed record Injury(SiDate Start, int DaysTotal, InjuryType Type);

/// <summary>A player's current injuries: pointers from 0x118 to 0x120 to injury objects (start at 8,
/// days at 12, the db::INJURY kind at 16 with its name at 24).</summary>
public static class Injuries
{
    public static List<Injury> Read(FmGame game, ulong player)
    {
        var m = game.Memory;
        var result = new List<Injury>();
        if (!m.TryRead(player + 0x118, out ulong begin) || !m.TryRead(player + 0x120, out ulong end)) return result;
        for (ulong at = begin; at + 8 <= end; at += 8)
            if (m.TryRead(at, out ulong injury) && m.TryRead(injury + 8, out int start) && m.TryRead(injury + 16, out ulong kind))
                result.Add(new Injury(new SiDate(start), m.Read<int>(injury + 12), new InjuryType(SiString.ReadField(m, kind, 24))));
        return result;
    }
}
