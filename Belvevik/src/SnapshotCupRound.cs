namespace Belvevik;

/// <summary>A round of a cup: its id, the competition it belongs to and its name.</summary>
public sealed record SnapshotCupRound(int Id, int? Competition, string Name);
