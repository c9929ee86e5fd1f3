/*
 * Holds the program's settings, its licence state and a German-to-English text lookup. AppSettings
 * reads and writes a JSON file in the roaming application-data folder, and Apply pushes its values
 * into static fields of other classes, so Apply must run after Load for the folders and the
 * language to take effect. License keeps a key file and an activation token file side by side.
 * Check judges both offline, while SaveAsync, ActivateAsync, RenewIfDueAsync and SignInAsync reach
 * the licence server through the Activation helpers and then end by calling Check or returning an
 * error state. Every user-facing message passes through Loc.T.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Belvevik.App;

/// <summary>Die Anwendung; startet mit dem Hauptfenster.</summary>
public partial class App : System.Windows.Application
{
}

/// <summary>Die Einstellungen des Programms.</summary>
public sealed class AppSettings
{
    /// <summary>Grafikordner; leer = Standard.</summary>
    public string? GraphicsFolder { get; set; }

    /// <summary>Karriere-Ordner; leer = Standard.</summary>
    public string? CareersFolder { get; set; }

    /// <summary>FM-Spielstände zum Mitlesen der externen Spieler-Attribute. Leer → Standard in Dokumenten.</summary>
    public string? SavesFolder { get; set; }

    /// <summary>Der gewählte Karriere-Ordner-Name (z. B. "mytime").</summary>
    public string? Career { get; set; }

    /// <summary>Die Sprache: "de" oder "en".</summary>
    public string? Language { get; set; }

    /// <summary>Einen automatischen Schnappschuss machen, wenn FM speichert.</summary>
    public bool AutoSnapshot { get; set; } = true;

    /// <summary>
    /// Settings live in the roaming application-data folder under "LanveNex", next to the licence
    /// key and activation token kept by License.
    /// </summary>
    private static string File => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanveNex", "settings.json");

    /// <summary>Standard-Ordner der FM-Spielstände (Sports Interactive).</summary>
    public static string DefaultSaves => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "Sports Interactive", "Football Manager 26", "games");

    /// <summary>
    /// Load never throws for the cases it catches: a missing file, IO or permission errors, and
    /// malformed JSON each yield fresh defaults, with AutoSnapshot true and every string null. A
    /// file holding the JSON literal null deserialises to null, and the ?? operator turns that into
    /// defaults as well. Any other exception type still propagates.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            return System.IO.File.Exists(File)
                ? System.Text.Json.JsonSerializer.Deserialize<AppSettings>(System.IO.File.ReadAllText(File)) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return new AppSettings();
        }
    }

    /// <summary>
    /// Save overwrites the whole file; the directory is created first because a fresh profile has
    /// no "LanveNex" folder yet. IO and permission errors propagate to the caller.
    /// </summary>
    public void Save()
    {
        // GetDirectoryName cannot be null here because File is always a combined path with a
        // parent folder. CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        // Every public read-write property is written, null folders included, so a later Load
        // restores exactly these values. The previous file content is replaced as a whole.
        System.IO.File.WriteAllText(File, System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Sprache und Ordner wirken über statische Felder der anderen Klassen.</summary>
    public void Apply()
    {
        // A blank or whitespace-only folder clears the override instead of passing an empty path
        // on. For example, "  " becomes null.
        Graphics.RootOverride = string.IsNullOrWhiteSpace(GraphicsFolder) ? null : GraphicsFolder;
        JourneyStore.RootOverride = string.IsNullOrWhiteSpace(CareersFolder) ? null : CareersFolder;
        // Unlike the other two folders, the saves folder is never left null: a blank value falls
        // back to DefaultSaves under the user's Documents folder.
        MatchArchive.SavesFolder = string.IsNullOrWhiteSpace(SavesFolder) ? DefaultSaves : SavesFolder;
        // Any other value, null included, leaves Loc.Language unchanged. It then stays at its "en"
        // default or at whatever was set before.
        if (Language is "de" or "en") Loc.Language = Language!;
    }
}

/// <summary>Lizenzprüfung und Aktivierung.</summary>
public static class License
{
    public const bool Required = true;
    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanveNex");
    /// <summary>
    /// The key file and the token file share one folder. ReadFile trims their text, and WriteFile
    /// creates the folder on demand.
    /// </summary>
    private static string KeyFile => Path.Combine(Folder, "license.key");
    private static string TokenFile => Path.Combine(Folder, "activation.token");
    /// <summary>
    /// The version string sent to the licence server, e.g. "belvevik 1.4.0" when Updates.Version
    /// is "1.4.0".
    /// </summary>
    private static string App => $"belvevik {Updates.Version}";

    /// <summary>
    /// Returns the trimmed file text, or null when the file is missing or cannot be read. Callers
    /// treat null as nothing stored. A file holding only whitespace gives an empty string, not
    /// null.
    /// </summary>
    private static string? ReadFile(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Overwrites any existing file. The folder is created first because a fresh profile does not
    /// have it yet. IO and permission errors propagate to the caller.
    /// </summary>
    private static void WriteFile(string path, string text)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(path, text);
    }

    /// <summary>Der gespeicherte Schlüssel.</summary>
    public static string? Key => ReadFile(KeyFile);

    /// <summary>
    /// Validates a key offline and returns null with a translated problem text in three cases: no
    /// key, Verify rejecting the key, or a non-Dev key issued for another product. The reason
    /// Verify reports is discarded. Problem is null exactly when info is returned, which Check
    /// relies on.
    /// </summary>
    private static ObdetixEditor.Core.Licensing.LicenseInfo? Info(string? key, out string? problem)
    {
        problem = null;
        if (key == null) { problem = Loc.T("Kein Schlüssel eingetragen."); return null; }
        // Verification depends on the embedded string passed as the last argument. Changing that
        // string changes which keys are accepted.
        var info = ObdetixEditor.Core.Licensing.LicenseKey.Verify(key, out var reason,
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnCGj9EWXZaHeVenVUL6qzfZfzasN4KnVo4IwoX6UW9UXdmvohi4XqHOGEY/OnifrvDe7/IA0fypFZ6ZhGjEe/A==");
        if (info == null) { problem = Loc.T("Der Schlüssel ist ungültig."); return null; }
        // Dev-edition keys are accepted for any product; all other editions must belong to
        // Belvevik.
        if (info.Edition != ObdetixEditor.Core.Licensing.LicenseEdition.Dev
            && info.Product != ObdetixEditor.Core.Licensing.LicenseProduct.Belvevik)
        { problem = Loc.T("Der Schlüssel gehört zu einem anderen Produkt."); return null; }
        return info;
    }

    /// <summary>Der aktuelle Lizenzstand.</summary>
    public static State Check()
    {
        // Uses the local date, not UTC. Every expiry comparison below uses this single value.
        var today = DateOnly.FromDateTime(DateTime.Now);
        var key = Key;
        var info = Info(key, out var problem);
        // The problem! operator is sound here because Info always sets problem whenever it returns
        // null.
        if (info == null) return new State(false, problem!);
        // Dev-edition keys need no activation token. They stay valid until their own expiry, which
        // IsExpired tests against today.
        if (info.Edition == ObdetixEditor.Core.Licensing.LicenseEdition.Dev)
            return info.IsExpired(today)
                ? new State(false, Loc.T("Entwickler-Lizenz abgelaufen."))
                : new State(true, $"{Loc.T("Entwickler-Lizenz")} · {info.Holder}");
        // Non-Dev keys also need a stored token that verifies, names this key's Id and matches
        // this machine's DeviceId. A token copied from another PC, or one left over from an
        // earlier key, fails here. A missing token file passes null to Verify.
        var token = ObdetixEditor.Core.Licensing.Activation.Verify(ReadFile(TokenFile),
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZ8CiI+JnXflxHnNPKcg9nBA2nVjmkmmGw49KQjq0pAJhIEHiQsd6EDKzBNmRka/YgZO/wFwfoxqeYVQjG/Bv5w==");
        if (token == null || token.KeyId != info.Id || token.Device != ObdetixEditor.Core.Licensing.Activation.DeviceId())
            return new State(false, Loc.T("Noch nicht aktiviert – dafür braucht das Programm einmal Internet."));
        // End is an optional subscription end and is tested before Exp. If End is day 100 and
        // today is day 101, the state is inactive and shows the end date, even if the token itself
        // is also stale.
        if (token.End is { } endGiven && today > endGiven)
            return new State(false, string.Format(Loc.T("Abgelaufen am {0:d} – alles Gespeicherte bleibt ansehbar, neue Schnappschüsse brauchen ein aktives Abo."), endGiven));
        // Exp limits the token itself. Once it has passed, the token must be renewed online even
        // if End still lies ahead. Today equal to Exp still counts as valid because the comparison
        // is strictly greater-than.
        if (today > token.Exp)
            return new State(false, Loc.T("Die Aktivierung muss erneuert werden – bitte einmal mit Internet starten."));
        var what = info.Edition == ObdetixEditor.Core.Licensing.LicenseEdition.Beta ? Loc.T("Beta-Zugang") : Loc.T("Abo");
        // With an End date the text reads, for example, "Abo aktiv bis {date}". Without one it is
        // just "Abo aktiv". Both the format strings and "what" go through Loc.T before formatting.
        var until = token.End is { } e ? string.Format(Loc.T("{0} aktiv bis {1:d}"), what, e) : string.Format(Loc.T("{0} aktiv"), what);
        return new State(true, $"{until} · {info.Holder}");
    }

    /// <summary>Speichert einen eingegebenen Schlüssel und aktiviert ihn.</summary>
    public static async Task<State> SaveAsync(string key)
    {
        // Input shaped as four letters or digits, a hyphen, and four letters or digits (such as
        // "AB12-CD34") is answered with the sign-in-code hint. It is not treated as a key.
        if (System.Text.RegularExpressions.Regex.IsMatch(key.Trim(), "^[A-Za-z0-9]{4}-[A-Za-z0-9]{4}$"))
            return new State(false, Loc.T("Das ist der Anmelde-Code – den bestätigst du nur im Browser, hier musst du nichts eintippen."));
        // The key is validated offline before anything is written. An invalid entry therefore
        // leaves the stored key and token untouched.
        if (Info(key.Trim(), out var problem) == null) return new State(false, problem!);
        WriteFile(KeyFile, key.Trim());
        // Removing the old token means Check reports "not activated" unless ActivateAsync fetches
        // a new one. Deleting a missing file does not throw, and only IOException is swallowed
        // here.
        try { File.Delete(TokenFile); } catch (IOException) { }
        return await ActivateAsync();
    }

    /// <summary>Holt vom Server ein Aktivierungs-Token für diesen PC.</summary>
    public static async Task<State> ActivateAsync()
    {
        // Only a valid non-Dev key triggers a server request. With no key, an invalid key or a Dev
        // key, the method goes straight to Check.
        var info = Info(Key, out _);
        if (info != null && info.Edition != ObdetixEditor.Core.Licensing.LicenseEdition.Dev && Key is { } key)
        {
            // App sends the program name and Updates.Version along with the key, e.g. "belvevik
            // 1.4.0".
            var (token, error) = await ObdetixEditor.Core.Licensing.Activation.RequestTokenAsync(key, App);
            // A received token is stored. The "network" error falls through to Check, so a
            // still-valid stored token keeps working offline. Any other error returns its Reason
            // text and leaves the stored token as it was.
            if (token != null) WriteFile(TokenFile, token);
            else if (error != "network") return new State(false, Reason(error));
        }
        return Check();
    }

    /// <summary>
    /// Returns null, not a State, when there is no valid key, when the key is Dev edition, or when
    /// a verified token expires more than 7 days from today. Otherwise it calls ActivateAsync. For
    /// example, Exp 10 days ahead gives 10 &gt; 7 and returns null, while 7 days ahead renews. A
    /// missing or unverifiable token also renews. Callers must handle the null result.
    /// </summary>
    public static async Task<State> RenewIfDueAsync()
    {
        var info = Info(Key, out _);
        if (info == null || info.Edition == ObdetixEditor.Core.Licensing.LicenseEdition.Dev) return null!;
        var token = ObdetixEditor.Core.Licensing.Activation.Verify(ReadFile(TokenFile),
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZ8CiI+JnXflxHnNPKcg9nBA2nVjmkmmGw49KQjq0pAJhIEHiQsd6EDKzBNmRka/YgZO/wFwfoxqeYVQjG/Bv5w==");
        if (token != null && token.Exp.DayNumber - DateOnly.FromDateTime(DateTime.Now).DayNumber > 7) return null!;
        return await ActivateAsync();
    }

    /// <summary>Anmelden mit dem Konto: Code anzeigen, Browser öffnen, warten.</summary>
    public static async Task<State> SignInAsync(Action<string> show, CancellationToken cancel)
    {
        // If the server cannot start the link, the error code is mapped through Reason. "network"
        // then gives the no-connection message.
        var (link, error) = await ObdetixEditor.Core.Licensing.Activation.StartAccountLinkAsync(App);
        if (link == null) return new State(false, Reason(error));
        // The code is handed to show before the browser opens, so the user can compare it with the
        // code on the browser page.
        show(string.Format(Loc.T("Im Browser prüfen, ob dort der Code {0} steht, und „Ja, verbinden“ klicken – hier nichts eintippen."), link.Code));
        // UseShellExecute opens the URL with the default browser. Without it, Process.Start would
        // try to run the URL as an executable.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link.Url) { UseShellExecute = true });
        // Waits until the server reports a result or cancel fires. The result counts only if it
        // carries both a key and a token.
        var result = await ObdetixEditor.Core.Licensing.Activation.WaitForAccountLinkAsync(link, cancel);
        if (result.Key == null || result.Token == null) return new State(false, Reason(result.Error));
        // The key and token are stored as received, without a check through Info. The Check call
        // that follows judges them like any stored pair.
        WriteFile(KeyFile, result.Key);
        WriteFile(TokenFile, result.Token);
        return Check();
    }

    /// <summary>
    /// Maps server error codes to translated messages. Null or any unknown code gives the generic
    /// "server did not answer" text. "network" is the same code ActivateAsync treats as offline.
    /// </summary>
    private static string Reason(string? error) => error switch
    {
        "network" => Loc.T("Keine Verbindung zum Lizenzserver."), "invalid" => Loc.T("Der Schlüssel ist ungültig."),
        "revoked" => Loc.T("Der Schlüssel wurde gesperrt."), "devices" => Loc.T("Der Schlüssel ist schon auf zu vielen PCs aktiv – gib einen PC unter „Mein Konto“ frei."),
        "redeem" => Loc.T("Der Schlüssel kann nicht mehr eingelöst werden."), "expired" => Loc.T("Der Schlüssel ist abgelaufen."),
        "no-license" => Loc.T("Dein Konto hat noch keine Belvevik-Lizenz – Beta-Zugang gibt es auf syralin.com/beta."),
        "denied" => Loc.T("Anmeldung abgelehnt."), _ => Loc.T("Der Lizenzserver hat nicht geantwortet – versuch es später noch einmal."),
    };

    /// <summary>Ergebnis einer Prüfung: aktiv oder nicht, dazu der Text für die Anzeige.</summary>
    public sealed record State(bool Active, string Text);
}

/// <summary>Zweisprachig. Der englische Text holt die fehlenden Sätze nach; unbekannte bleiben deutsch.
/// `Apply` geht den Baum ab.</summary>
public static class Loc
{
    /// <summary>
    /// Starts as "en". AppSettings.Apply replaces it only with "de" or "en".
    /// </summary>
    public static string Language { get; set; } = "en";
    public static bool English => Language == "en";

    /// <summary>
    /// Translations are keyed by the exact German text, so editing a German source string makes it
    /// show in German even when English is selected. For example, T("Abo") gives "Subscription" in
    /// English and "Abo" in German. Format strings are translated first and filled in by
    /// string.Format afterwards.
    /// </summary>
    public static string T(string german) => !English || !En.TryGetValue(german, out var english) ? german : english;

    /// <summary>Übersetzt erst die Kinder, dann das Element selbst (Text, Überschrift, Inhalt, Tooltip).</summary>
    public static void Apply(System.Windows.DependencyObject root)
    {
        // The interface text is German to begin with, so there is nothing to replace when German
        // is selected.
        if (!English) return;
        // Children are handled before the element itself. Content objects that are not strings
        // appear in the logical tree and are reached through this recursion.
        foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(root).OfType<System.Windows.DependencyObject>())
            Apply(child);
        switch (root)
        {
            // Empty TextBlocks are skipped. T would return them unchanged anyway.
            case System.Windows.Controls.TextBlock tb when tb.Text.Length > 0:
                tb.Text = T(tb.Text);
                break;
            // HeaderedContentControl derives from ContentControl, so this case must stay above the
            // ContentControl case. If the order were swapped, a header control with string content
            // would get its Content translated and its Header left as it was.
            case System.Windows.Controls.HeaderedContentControl hcc when hcc.Header is string h:
                hcc.Header = T(h);
                break;
            case System.Windows.Controls.ContentControl cc when cc.Content is string c:
                cc.Content = T(c);
                break;
        }
        // Tooltips are handled outside the switch, so one element can have both its text and its
        // tooltip translated.
        if (root is System.Windows.FrameworkElement fe && fe.ToolTip is string tip)
            fe.ToolTip = T(tip);
    }

    /// <summary>
    /// Keys must match the German source exactly, including characters such as "…", "–" and
    /// typographic quotes. A key missing from this table simply stays German.
    /// </summary>
    private static readonly Dictionary<string, string> En = new()
    {
        ["Deine Karriere"]                    = "Your career",
        ["Suche Football Manager …"]          = "Looking for Football Manager …",
        ["Karriere"]                          = "Career",
        ["Schnappschuss aufnehmen"]           = "Take snapshot",
        ["Belvevik öffnen"]                = "Open belvevik",
        ["Karriere-Datei importieren …"]      = "Import career file …",
        ["Ordner öffnen"]                     = "Open folder",
        ["Mit Bildern exportieren …"]         = "Export with pictures …",
        ["Fehler melden"]                     = "Report a bug",
        ["Automatisch einen Schnappschuss machen, wenn du in FM speicherst (solange dieses Fenster offen ist)"]
                                              = "Take a snapshot automatically when you save in FM (while this window is open)",
        ["Einstellungen"]                     = "Settings",
        ["Grafikordner"]                      = "Graphics folder",
        ["Karrieren"]                         = "Careers",
        ["FM-Spielstände"]                    = "FM saves",
        ["Ändern"]                            = "Change",
        ["Lizenz"]                            = "Licence",
        ["Version"]                           = "Version",
        ["Sprache"]                           = "Language",
        ["Protokoll"]                         = "Log",
        ["Herunterladen"]                     = "Download",
        ["Was ist neu?"]                      = "What's new?",
        ["Liest den geladenen Spielstand (nur lesen, etwa 30–50 Sekunden) und aktualisiert das Belvevik."]
                                              = "Reads the loaded save (read only, about 30–50 seconds) and updates the belvevik.",
        ["Eine .belvevik-Datei (z. B. von einem anderen PC oder einem Content Creator) als Karriere übernehmen."]
                                              = "Take over a .belvevik file (e.g. from another PC or a content creator) as a career.",
        ["Die Karriere mit allen Wappen und Gesichtern als eine Datei zum Weitergeben (einige hundert MB)."]
                                              = "The career with all crests and faces as one file to pass on (a few hundred MB).",
        ["Öffnet das Formular auf syralin.com (mit dieser Programmversion)."]
                                              = "Opens the form on syralin.com (with this program version).",
        ["Football Manager läuft – lade deinen Spielstand und nimm einen Schnappschuss auf."]
                                              = "Football Manager is running – load your save and take a snapshot.",
        ["Football Manager läuft nicht – du siehst den letzten Stand."]
                                              = "Football Manager is not running – you see the last state.",
        ["Schnappschuss: lese den Spielstand (nur lesen) …"]
                                              = "Snapshot: reading the save (read only) …",
        ["Fertig – das Belvevik ist aktuell."]
                                              = "Done – the belvevik is up to date.",
        ["FM hat gespeichert – automatischer Schnappschuss."]
                                              = "FM saved – automatic snapshot.",
        ["Automatische Schnappschüsse aus."]  = "Automatic snapshots off.",
        ["Baue das Belvevik …"]            = "Building the belvevik …",
        ["Noch keine Karriere: lade deinen Spielstand in FM und nimm einen Schnappschuss auf."]
                                              = "No career yet: load your save in FM and take a snapshot.",
        ["Die Versionshistorie steht auf der Produktseite."]
                                              = "The version history is on the product page.",
        ["Sprache geändert – gilt ab dem nächsten Start; die Seite schaltest du oben mit DE/EN um."]
                                              = "Language changed – applies from the next start; switch the page with DE/EN at the top.",
        ["Schlüssel speichern"]               = "Save key",
        ["Der Schlüssel ist ungültig."]       = "The key is not valid.",
        ["Der Schlüssel gehört zu einem anderen Produkt."] = "The key belongs to another product.",
        ["Entwickler-Lizenz abgelaufen."]     = "Developer licence expired.",
        ["Entwickler-Lizenz"]                 = "Developer licence",
        ["Der Schlüssel kann nicht mehr eingelöst werden."] = "The key can no longer be redeemed.",
        ["Geschlossene Beta: neue Schnappschüsse mit Beta-Schlüssel, alles Gespeicherte bleibt immer ansehbar. Später ein Jahresabo."]
                                              = "Closed beta: new snapshots with a beta key, everything saved can always be viewed. Later a yearly subscription.",
        ["Beta- oder Abo-Schlüssel (LFE1-…)"] = "Beta or subscription key (LFE1-…)",
        ["Mit Konto anmelden"]                = "Sign in with account",
        ["Mit deinem Konto auf syralin.com: die Lizenz deines Kontos wird für diesen PC aktiviert."]
                                              = "With your account on syralin.com: your account's licence is activated for this PC.",
        ["Anmeldung abbrechen"]               = "Cancel sign-in",
        ["Aktiviere den Schlüssel …"]         = "Activating the key …",
        ["Kein Schlüssel eingetragen."] = "No key entered.",
        ["Noch nicht aktiviert – dafür braucht das Programm einmal Internet."]
                                              = "Not activated yet – the program needs the internet once for that.",
        ["Abgelaufen am {0:d} – alles Gespeicherte bleibt ansehbar, neue Schnappschüsse brauchen ein aktives Abo."]
                                              = "Ended on {0:d} – everything saved stays viewable, new snapshots need an active subscription.",
        ["Die Aktivierung muss erneuert werden – bitte einmal mit Internet starten."]
                                              = "The activation needs renewing – please start once with the internet.",
        ["Beta-Zugang"]                       = "Beta access",
        ["Abo"]                               = "Subscription",
        ["{0} aktiv bis {1:d}"]               = "{0} active until {1:d}",
        ["{0} aktiv"]                         = "{0} active",
        ["Im Browser prüfen, ob dort der Code {0} steht, und „Ja, verbinden“ klicken – hier nichts eintippen."]
                                              = "Check that the browser shows the code {0} and click “Yes, connect” there – nothing to type in here.",
        ["Das ist der Anmelde-Code – den bestätigst du nur im Browser, hier musst du nichts eintippen."]
                                              = "That is the sign-in code – you only confirm it in the browser, nothing to type in here.",
        ["Keine Verbindung zum Lizenzserver."] = "No connection to the licence server.",
        ["Der Schlüssel wurde gesperrt."]     = "The key was revoked.",
        ["Der Schlüssel ist abgelaufen."]     = "The key has expired.",
        ["Der Schlüssel ist schon auf zu vielen PCs aktiv – gib einen PC unter „Mein Konto“ frei."]
                                              = "The key is active on too many PCs – free one under “My account”.",
        ["Dein Konto hat noch keine Belvevik-Lizenz – Beta-Zugang gibt es auf syralin.com/beta."]
                                              = "Your account has no belvevik licence yet – get beta access at syralin.com/beta.",
        ["Anmeldung abgelehnt."]              = "Sign-in refused.",
        ["Der Lizenzserver hat nicht geantwortet – versuch es später noch einmal."]
                                              = "The licence server did not answer – try again later.",
        ["{0} · {1} Schnappschüsse · zuletzt {2}"] = "{0} · {1} snapshots · last {2}",
        ["Ansicht läuft unter {0} (nur auf diesem PC erreichbar)."] = "The view runs at {0} (reachable from this PC only).",
        // Updates
        ["Neue Version {0} verfügbar."]       = "New version {0} available.",
        ["Jetzt aktualisieren"]               = "Update now",
        ["Lade Version {0} …"]                = "Downloading version {0} …",
        ["Update installiert – das Belvevik startet neu."] = "Update installed – the belvevik restarts.",
        ["Update fehlgeschlagen:"]            = "Update failed:",
        ["Das Update ist nicht richtig signiert – bitte von der Website herunterladen."] = "The update is not signed correctly – please download it from the website.",
        ["Das Update ließ sich nicht herunterladen – bitte später noch einmal versuchen."] = "The update could not be downloaded – please try again later.",
        ["Der Download ist beschädigt – bitte noch einmal versuchen."] = "The download is damaged – please try again.",
        ["Keine Schreibrechte im Programmordner – bitte die neue Version von der Website herunterladen."] = "No write access to the program folder – please download the new version from the website.",
        ["Fehler:"]                           = "Error:",
        ["Export fehlgeschlagen:"]            = "Export failed:",
        ["Importiert nach {0}."]              = "Imported to {0}.",
        ["Import fehlgeschlagen:"]            = "Import failed:",
        ["Automatische Schnappschüsse an: ich beobachte {0}."] = "Automatic snapshots on: watching {0}.",
        ["Neue Version {0}{1} – du hast {2}."] = "New version {0}{1} – you have {2}.",
        ["vom {0:d.M.yyyy}"]                  = "of {0:d MMM yyyy}",
        ["Als Website teilen …"]              = "Share as website …",
        ["Ein Ordner mit deiner Karriere zum Ansehen, den du selbst veröffentlichst (z. B. GitHub Pages, Netlify) – etwa für deine Zuschauer. Geht nicht über syralin.com."]
                                              = "A folder with your career to look at that you publish yourself (e.g. GitHub Pages, Netlify) – for your viewers, say. Does not go through syralin.com.",
        ["Leeren Ordner für die Website wählen"] = "Choose an empty folder for the website",
        ["Der Ordner ist nicht leer – bitte einen leeren Ordner wählen (oder den einer früheren Website)."]
                                              = "The folder is not empty – please choose an empty folder (or that of an earlier website).",
        ["Tagebuch, Spielerkarten, Lieblingsspieler und eigene Bilder mit veröffentlichen?\n\nDas Haushaltsbuch bleibt immer privat."]
                                              = "Publish diary, player cards, favourite players and your own pictures too?\n\nThe household book always stays private.",
        ["Fertig. Wie du den Ordner veröffentlichst, steht in der Anleitung im Ordner."]
                                              = "Done. How to publish the folder is in the guide inside it.",
    };
}
