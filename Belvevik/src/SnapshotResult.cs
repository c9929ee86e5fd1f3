using System.Collections.Generic;

namespace Belvevik;

/// <summary>
/// Equality compares Goals by list reference, not by contents, so equal goal lists in separate
/// instances still make two results unequal.
/// RoundName and Goals are optional and default to null, so callers that omit them get no round
/// name and no goal list.
/// </summary>
/// <param name="HomePenalties">
/// These stay null when no shootout is recorded, which is distinct from a shootout that ended
/// with zero.
/// </param>
public sealed record SnapshotResult(string Date, int HomeTeam, int AwayTeam, int? HomeClub, int? AwayClub, int HomeGoals, int AwayGoals, int? HomePenalties, int? AwayPenalties, int? Competition, int? Season, int? Matchday, int? Stadium, int? Attendance, string? RoundName = null, List<SnapshotGoal>? Goals = null);
