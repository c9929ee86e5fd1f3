using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Belvevik;

/// <summary>
/// Record equality compares Teams by list reference, so two clubs holding equal teams in separate
/// lists are unequal; Nation and League may be null.
/// </summary>
[SuppressMessage("Major Code Smell", "S2333")]
public sealed record SnapshotClub(int Id, int Index, string Name, string ShortName, int? Nation, int? League, List<SnapshotTeam> Teams);

[SuppressMessage("Major Code Smell", "S2333")]
public sealed record SnapshotTeam(int Id, int Index, string Label);

/// <summary>
/// Parameters from Seasons onward default to null and can be omitted when constructing, while the
/// earlier ones, including string-typed dates and Attributes, must be supplied.
/// </summary>
[SuppressMessage("Major Code Smell", "S2333")]
public sealed record SnapshotPlayer(int Id, int Index, string Name, string DateOfBirth, int? Nation, int? Club,
    int CurrentAbility, int PotentialAbility, int Wage, string ContractEnd, int SquadNumber, int Height,
    string Attributes, List<SnapshotSeason>? Seasons = null, int? AskingPrice = null, int? Caps = null,
    int? InternationalGoals = null, string? Joined = null, List<SnapshotTransfer>? Transfers = null,
    int? Team = null, List<SnapshotInjury>? Injuries = null, List<SnapshotAward>? Awards = null);
