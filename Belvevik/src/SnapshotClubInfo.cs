/*
 * Positional records carrying club, stadium and league-table values; being records, they compare
 * by value.
 */
namespace Belvevik;

public sealed record SnapshotClubValue(string Group, string Name, long Value, string Unit);
/// <summary>
/// Captain and ViceCaptain default to null when omitted; Values compares by list reference, not
/// contents.
/// </summary>
public sealed record SnapshotClubInfo(int Club, int? Stadium, List<SnapshotClubValue> Values, int? Captain = null, int? ViceCaptain = null);
public sealed record SnapshotStadium(int Id, string Name, string City, int? Nation, double Latitude, double Longitude, int Capacity);
public sealed record SnapshotTableRow(int Position, int? Club, string Team, int Played, int Won, int Drawn, int Lost, int GoalsFor, int GoalsAgainst, int Points);
