/*
 * Positional records that group a career's stations, honours and dated events into one snapshot
 * value.
 */
using System.Collections.Generic;

namespace Belvevik {
	// ─── Snapshot Career Data ────────────

	public sealed record SnapshotStation(string Start, string End, int? Club, int? Nation, int? Team,
		int? Won, int? Drawn, int? Lost, List<SnapshotLeagueSeason>? Seasons = null);

	public sealed record SnapshotHonour(int? Competition, int Year, string Date, int? Club, int? Nation, int Place);
	public sealed record SnapshotCareerEvent(string Date, int Type, int? Club, int? Nation, long Value);
	/// <summary>
	/// Record equality compares these lists by reference, so two snapshots with equal contents in
	/// separate lists are not equal.
	/// </summary>
	public sealed record SnapshotCareer(List<SnapshotStation> Stations, List<SnapshotHonour> Honours, List<SnapshotCareerEvent> Events);
}
