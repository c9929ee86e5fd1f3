/*
 * Immutable positional records hold league snapshots: one side's season summary, and a season
 * table whose rows give each club's position and results.
 */
using System.Collections.Generic;

namespace Belvevik;

public sealed record SnapshotLeagueSeason(
    int Year,
    int? Competition,
    int Position,
    int Teams,
    int Played,
    int Won,
    int Drawn,
    int Lost,
    int GoalsFor,
    int GoalsAgainst,
    int Points);

/// <summary>
/// Record equality compares Rows by list reference, so two tables with identical rows in separate
/// lists are unequal.
/// </summary>
public sealed record SnapshotLeagueTable(
    int Year,
    int? Competition,
    List<SnapshotLeagueRow> Rows);

public sealed record SnapshotLeagueRow(
    int Position,
    int? Club,
    int Played,
    int Won,
    int Drawn,
    int Lost,
    int GoalsFor,
    int GoalsAgainst,
    int Points);
