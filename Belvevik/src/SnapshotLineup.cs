/*
 * Records that hold one match's dated home and away lineups, keyed by team ids and player slots.
 */
using System.Collections.Generic;

namespace Belvevik;

public sealed record SnapshotLineupPlayer(int Id, string Name, int Slot, int Position, int Side);

public sealed record SnapshotLineup(
    string Date,
    int HomeTeam,
    int AwayTeam,
    List<SnapshotLineupPlayer> Home,
    List<SnapshotLineupPlayer> Away);
