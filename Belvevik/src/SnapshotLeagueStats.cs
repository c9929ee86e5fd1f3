/*
 * Carries league stats for one competition and year as untyped rows, plus a typed per-player stat
 * row.
 */
using System.Collections.Generic;

namespace Belvevik;

public sealed record SnapshotLeagueStats(int Competition, int Year, List<object[]> Rows);

public sealed record SnapshotStatRow(int Player, string Name, int? Club, int Apps, int Goals, int Assists, int Rating, int PlayerOfMatch, int Minutes);
