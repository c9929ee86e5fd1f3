using System.Collections.Generic;

namespace Belvevik;

public sealed record SnapshotTable
{
	public int Competition
	{
		get;
		init;
	}
	public List<SnapshotTableRow> Rows
	{
		get;
		init;
	}

	/// <summary>
	/// The list is stored as passed, not copied, so later changes to it show through this record.
	/// </summary>
	public SnapshotTable(int Competition, List<SnapshotTableRow> Rows)
	{
		this.Competition = Competition;
		this.Rows = Rows;
	}

	public void Deconstruct(out int Competition, out List<SnapshotTableRow> Rows)
	{
		Competition = this.Competition;
		Rows = this.Rows;
	}
}
