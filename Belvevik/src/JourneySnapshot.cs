/*
 * Holds the game data read at runtime as one object for JSON serialization: scalar header fields,
 * three optional records, many lists of typed entries and int-keyed dictionaries, with the small
 * positional records for manager, nation and currency below it. Only PlayerObjects and PlayerLists
 * are left out of serialization.
 */
using System.Text.Json.Serialization;

namespace Belvevik;

/// <summary>Snapshot der zur Laufzeit gelesenen Spieldaten.</summary>
public sealed class JourneySnapshot
{
    /// <summary>
    /// Taken and SaveName have no initializer, so they stay DateTime.MinValue and null unless set.
    /// </summary>
    public DateTime Taken { get; init; }
    public string SaveName { get; init; }
    /// <summary>
    /// A snapshot read from JSON without a Format property keeps this default of 2.
    /// </summary>
    public int Format { get; init; } = 2;
    public string GameDate { get; init; } = "";
    public string GameVersion { get; init; } = "";
    public SnapshotManager? Manager { get; init; }
    public SnapshotCareer? Career { get; init; }
    public SnapshotClubInfo? ClubInfo { get; init; }
    /// <summary>
    /// Collections start empty, so a new snapshot, or one read from JSON that omits them, holds
    /// empty lists rather than null.
    /// </summary>
    public List<SnapshotNation> Nations { get; init; } = [];
    public List<SnapshotCurrency> Currencies { get; init; } = [];
    public List<SnapshotCompetition> Competitions { get; init; } = [];
    public List<SnapshotClub> Clubs { get; init; } = [];
    public List<SnapshotPlayer> Players { get; init; } = [];
    public List<SnapshotTable> Tables { get; init; } = [];
    public List<SnapshotLeagueTable> LeagueTables { get; init; } = [];
    public List<SnapshotTrophy> Trophies { get; init; } = [];
    public List<SnapshotCupRound> CupRounds { get; init; } = [];
    public List<SnapshotResult> Results { get; init; } = [];
    public List<SnapshotStadium> Stadiums { get; init; } = [];
    public List<SnapshotStaff> Staff { get; init; } = [];
    public List<SnapshotLeagueStats> LeagueStats { get; init; } = [];
    public List<SnapshotBigTransfer> BigTransfers { get; init; } = [];
    public Dictionary<int, int> ManagerListClubs { get; init; } = [];
    public List<SnapshotClubCoach> ClubCoaches { get; init; } = [];
    public List<SnapshotLineup> Lineups { get; init; } = [];
    public List<string> AttributeCodes { get; init; } = [];
    public List<string> AttributeNames { get; init; } = [];
    public List<string> AttributeGroups { get; init; } = [];
    // Nicht serialisiert: Laufzeit-Handles zum Nachladen; beim Laden aus der Datei leer.
    [JsonIgnore] public Dictionary<int, ulong> PlayerObjects { get; init; } = [];
    [JsonIgnore] public Dictionary<int, int> PlayerLists { get; init; } = [];
}

/// <summary>
/// Wage and the contract dates default to null, so a manager can be built from the first four
/// values alone.
/// </summary>
public sealed record SnapshotManager(int Id, string Name, int? Club, int? Nation,
    int? Wage = null, string? ContractStart = null, string? ContractEnd = null);
public sealed record SnapshotNation(int Id, string Name, string Code);
public sealed record SnapshotCurrency(string Name, string Code, string Symbol, double PerPound);
