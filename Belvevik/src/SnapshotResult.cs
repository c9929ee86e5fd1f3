using System.Collections.Generic;

namespace Belvevik;

/// <summary>
/// Equality compares Goals by list reference, not by contents, so equal goal lists in separate
/// instances still make two results unequal.
/// </summary>
public sealed record SnapshotResult
{
	public string Date
	{
		get;
		init;
	}
	public int HomeTeam
	{
		get;
		init;
	}
	public int AwayTeam
	{
		get;
		init;
	}
	public int? HomeClub
	{
		get;
		init;
	}
	public int? AwayClub
	{
		get;
		init;
	}
	public int HomeGoals
	{
		get;
		init;
	}
	public int AwayGoals
	{
		get;
		init;
	}
	/// <summary>
	/// These stay null when no shootout is recorded, which is distinct from a shootout that ended
	/// with zero.
	/// </summary>
	public int? HomePenalties
	{
		get;
		init;
	}
	public int? AwayPenalties
	{
		get;
		init;
	}
	public int? Competition
	{
		get;
		init;
	}
	public int? Season
	{
		get;
		init;
	}
	public int? Matchday
	{
		get;
		init;
	}
	public int? Stadium
	{
		get;
		init;
	}
	public int? Attendance
	{
		get;
		init;
	}
	public string? RoundName
	{
		get;
		init;
	}
	public List<SnapshotGoal>? Goals
	{
		get;
		init;
	}

	/// <summary>
	/// RoundName and Goals are optional and default to null, so callers that omit them get no round
	/// name and no goal list.
	/// </summary>
	public SnapshotResult(string Date, int HomeTeam, int AwayTeam, int? HomeClub, int? AwayClub, int HomeGoals, int AwayGoals, int? HomePenalties, int? AwayPenalties, int? Competition, int? Season, int? Matchday, int? Stadium, int? Attendance, string? RoundName = null, List<SnapshotGoal>? Goals = null)
	{
		this.Date = Date;
		this.HomeTeam = HomeTeam;
		this.AwayTeam = AwayTeam;
		this.HomeClub = HomeClub;
		this.AwayClub = AwayClub;
		this.HomeGoals = HomeGoals;
		this.AwayGoals = AwayGoals;
		this.HomePenalties = HomePenalties;
		this.AwayPenalties = AwayPenalties;
		this.Competition = Competition;
		this.Season = Season;
		this.Matchday = Matchday;
		this.Stadium = Stadium;
		this.Attendance = Attendance;
		this.RoundName = RoundName;
		this.Goals = Goals;
	}

	/// <summary>
	/// The out parameters follow the constructor's order, so positional unpacking lines up with
	/// construction.
	/// </summary>
	public void Deconstruct(out string Date, out int HomeTeam, out int AwayTeam, out int? HomeClub, out int? AwayClub, out int HomeGoals, out int AwayGoals, out int? HomePenalties, out int? AwayPenalties, out int? Competition, out int? Season, out int? Matchday, out int? Stadium, out int? Attendance, out string? RoundName, out List<SnapshotGoal>? Goals)
	{
		Date = this.Date;
		HomeTeam = this.HomeTeam;
		AwayTeam = this.AwayTeam;
		HomeClub = this.HomeClub;
		AwayClub = this.AwayClub;
		HomeGoals = this.HomeGoals;
		AwayGoals = this.AwayGoals;
		HomePenalties = this.HomePenalties;
		AwayPenalties = this.AwayPenalties;
		Competition = this.Competition;
		Season = this.Season;
		Matchday = this.Matchday;
		Stadium = this.Stadium;
		Attendance = this.Attendance;
		RoundName = this.RoundName;
		Goals = this.Goals;
	}
}
