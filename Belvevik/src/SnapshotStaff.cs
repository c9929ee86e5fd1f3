/*
 * Defines immutable positional records for staff members, coaching spells at clubs, managerial
 * jobs and competitions, where a staff record can hold its managerial jobs and that list defaults
 * to null when absent.
 */
using System.Collections.Generic;

namespace Belvevik;

public sealed record SnapshotStaff(
    int Id,
    string Name,
    int Job,
    string JobName,
    int? Club,
    int? Team,
    int? Nation,
    string DateOfBirth,
    List<SnapshotManagerJob>? Jobs = null
);

public sealed record SnapshotClubCoach(
    int Club,
    int? Staff,
    string Name,
    string Start,
    string End,
    int Won,
    int Drawn,
    int Lost
);

/// <summary>
/// List defaults to -1 when not supplied.
/// </summary>
public sealed record SnapshotManagerJob(
    string Start,
    string End,
    int? League,
    int Won,
    int Drawn,
    int Lost,
    int List = -1
);

public sealed record SnapshotCompetition(
    int Id,
    int Index,
    string Name,
    string ShortName,
    int? Nation,
    int? Reputation = null
);
