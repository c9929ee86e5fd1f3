namespace Belvevik;

/// <summary>
/// Player and Assist may be null, so a goal can be stored without a scorer or an assist.
/// </summary>
/// <param name="Type">Type is 0 when the caller omits it.</param>
public sealed record SnapshotGoal(int Minute, bool Home, int? Player, int? Assist, int Type = 0);
