using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;

namespace Belvevik.App;

/// <summary>En nyere utgave fra serveren — /downloads/LanveNex.json.</summary>
public sealed record UpdateInfo(string Version, DateOnly? Date, string Download, string Notes,
    ObdetixEditor.Core.Licensing.UpdatePackage Package);

/// <summary>
/// Reads the update manifest from the same server as activation; any request, JSON or address error
/// ends in null, so callers only tell "update" from "no update".
/// </summary>
public static class Updates
{
    /// <summary>Serveren det spørres — den samme som spørres om aktivering.</summary>
    public static string Server => ObdetixEditor.Core.Licensing.Activation.Url;

    /// <summary>
    /// One shared client for the process; the ten-second timeout surfaces as TaskCanceledException,
    /// which NewerAsync treats as no update.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Produktsiden, /products/belvevik.</summary>
    public static string ProductPage => Server + "/products/belvevik";

    /// <summary>Produktets feilsak — med gjeldende utgave med.</summary>
    public static string BugReport
        => $"{Server}/bugs?new=1&product=journey&version={Uri.EscapeDataString(Version)}";

    /// <summary>Gjeldende versjon — fra assembly-ens informasjonsversjon, uten byggmetadata etter '+'.</summary>
    public static string Version { get; } = typeof(Updates).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        .Split('+')[0] ?? "0.0.0";

    /// <summary>Spør serveren om en nyere utgave.
    /// Nettverksfeil, utilgjengelig fil, ugyldig JSON eller ugyldig adresse er alle «ingen oppdatering».</summary>
    public static async Task<UpdateInfo?> NewerAsync()
    {
        try
        {
            var root = await Http.GetFromJsonAsync<JsonElement>(Server + "/downloads/LanveNex.json");
            var v = root.TryGetProperty("version", out var ve) ? ve.GetString()?.Trim() : null;
            // Only a strictly newer version counts: equal or older, as judged by the licensing
            // comparer, returns null.
            if (string.IsNullOrWhiteSpace(v) || ObdetixEditor.Core.Licensing.Updates.Compare(v, Version) <= 0) return null;
            DateOnly? date = root.TryGetProperty("date", out var dt) && DateOnly.TryParse(dt.GetString(), out var dd)
                ? dd : null;
            // A relative "url" resolves against the server root; when missing or empty, the
            // product page's download anchor is used instead.
            var url = root.TryGetProperty("url", out var u) && u.GetString() is { Length: > 0 } rel
                ? new Uri(new Uri(Server), rel).ToString() : ProductPage + "#download";
            // English notes win only in English mode; otherwise plain notes, and empty text when
            // neither exists.
            var notes = (Loc.English && root.TryGetProperty("notesEn", out var ne) ? ne.GetString() : null)
                ?? (root.TryGetProperty("notes", out var n) ? n.GetString() : null) ?? "";
            return new UpdateInfo(v, date, url, notes, ObdetixEditor.Core.Licensing.Updates.PackageOf(root));
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or UriFormatException)
        {
            return null;
        }
    }

    /// <summary>Installerer utgaven i mappen: null når den er installert, ellers grunnen, som tekst.</summary>
    public static async Task<string?> InstallAsync(UpdateInfo update, string folder)
        => await ObdetixEditor.Core.Licensing.Updates.InstallAsync(update.Package, folder) switch
        {
            null => null,
            "signature" => Loc.T("Das Update ist nicht richtig signiert – bitte von der Website herunterladen."),
            "download" => Loc.T("Das Update ließ sich nicht herunterladen – bitte später noch einmal versuchen."),
            "corrupt" => Loc.T("Der Download ist beschädigt – bitte noch einmal versuchen."),
            // "access"
            _ => Loc.T("Keine Schreibrechte im Programmordner – bitte die neue Version von der Website herunterladen."),
        };
}
