namespace Belvevik;

/// <summary>
/// Equality compares every property by value, and Date is a plain string kept as given, so two
/// equal dates written differently make the records unequal.
/// </summary>
/// <param name="Competition">Null is allowed, so a trophy need not belong to a known competition.</param>
public sealed record SnapshotTrophy(int? Competition, int Year, string Date, int Club, int Place);
