/*
 * Defines an award record with value equality, holding a name, a year and a place.
 */
namespace Belvevik;

public sealed record SnapshotAward(string Name, int Year, int Place);
