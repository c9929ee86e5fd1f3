namespace Belvevik;

/// <summary>Eine Saison eines Spielers: Verein, Team, Wettbewerb, Minuten, Spiele,
/// Tore, Vorlagen, Spieler des Spiels und Bewertung.</summary>
public sealed record SnapshotSeason(int Year, int? Club, int? Team, int? League, int Kind,
    int Minutes, int Apps, int Goals, int Assists, int PlayerOfMatch,
    bool? Current = null, int? Rating = null);
