namespace Belvevik;

/// <summary>
/// Equality compares every property by value, and Date is a plain string kept as given, so two
/// equal dates written differently make the records unequal.
/// </summary>
public sealed record SnapshotTrophy
{
	/// <summary>
	/// Null is allowed, so a trophy need not belong to a known competition.
	/// </summary>
	public int? Competition
	{
		get;
		init;
	}
	public int Year
	{
		get;
		init;
	}
	public string Date
	{
		get;
		init;
	}
	public int Club
	{
		get;
		init;
	}
	public int Place
	{
		get;
		init;
	}

	public SnapshotTrophy(int? Competition, int Year, string Date, int Club, int Place)
	{
		this.Competition = Competition;
		this.Year = Year;
		this.Date = Date;
		this.Club = Club;
		this.Place = Place;
	}

	public void Deconstruct(out int? Competition, out int Year, out string Date, out int Club, out int Place)
	{
		Competition = this.Competition;
		Year = this.Year;
		Date = this.Date;
		Club = this.Club;
		Place = this.Place;
	}
}
