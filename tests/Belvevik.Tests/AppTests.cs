/*
 * Exercises the program's licence, settings, update and local-server code without starting WPF.
 * xUnit builds a fresh instance for every fact, so each one starts from an empty temporary home.
 * The update tests point the static Activation.Url at an HttpListener from Listen and restore it
 * in a finally block, because that URL is shared by every test in the run. Listen binds the first
 * free port it finds and answers each request with the bytes its handler returns.
 */
using System.Buffers.Text;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Belvevik.App;

namespace Belvevik.Tests;

/// <summary>The program's parts that run outside WPF: licence, settings, updates and the view's server.</summary>
public class AppTests
{
    /// <summary>
    /// Runs before every fact, so no licence key, settings file or download left by an earlier test
    /// can change the result.
    /// </summary>
    public AppTests() => Files.Reset();

    [Fact]
    public void The_start_finds_the_main_window_at_the_root_where_App_xaml_StartupUri_points()
    {
        // App.xaml: StartupUri="MainWindow.xaml", which WPF resolves against the application's root.
        using var resources = new System.Resources.ResourceReader(typeof(Updates).Assembly.GetManifestResourceStream("BelvevikApp.g.resources")!);
        // WPF stores compiled XAML under lowercased keys that carry their folder path, so a window
        // moved into a subfolder would appear under a prefixed key and this check would fail.
        Assert.Contains("mainwindow.baml", resources.Cast<System.Collections.DictionaryEntry>().Select(e => (string)e.Key));
    }

    [Fact]
    public async Task License_refuses_every_key_not_signed_for_the_program_and_stores_nothing()
    {
        // In a freshly reset home nothing has been stored, so Check reports inactive with the
        // message for a missing key.
        Assert.Equal(new License.State(false, Loc.T("Kein Schlüssel eingetragen.")), License.Check());

        // The payload has the shape of a real key, but it is signed with a newly generated P-256
        // key, so only signature verification can reject it.
        var payload = Encoding.UTF8.GetBytes("""{"id":"k1","product":0,"edition":1,"holder":"Ola"}""");
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var forged = $"LFE1-{Base64Url.EncodeToString(payload)}.{Base64Url.EncodeToString(other.SignData(payload, HashAlgorithmName.SHA256))}";
        // One key is malformed and one is well formed but forged; both must be refused, and Key
        // must stay null afterwards to show that nothing was written.
        foreach (var key in new[] { "LFE1-kaputt", forged })
        {
            Assert.Equal(new License.State(false, Loc.T("Der Schlüssel ist ungültig.")), await License.SaveAsync(key));
            Assert.Null(License.Key);
        }

        // A value shaped like a sign-in code, padded with spaces, is not treated as a key; the
        // returned text only explains where the code is confirmed.
        Assert.Equal(Loc.T("Das ist der Anmelde-Code – den bestätigst du nur im Browser, hier musst du nichts eintippen."), (await License.SaveAsync(" AB12-CD34 ")).Text);
        // The callback fails the test if it is ever called, so the refusal has to come before any
        // code is handed out.
        Assert.Equal(new License.State(false, Loc.T("Anmeldung abgelehnt.")), await License.SignInAsync(_ => Assert.Fail("no code"), CancellationToken.None));
        Assert.False(License.Check().Active);
    }

    [Fact]
    public void AppSettings_are_saved_loaded_and_applied_and_a_damaged_file_gives_defaults()
    {
        // CareersFolder is whitespace only, which the assertions below show is treated as unset.
        new AppSettings { GraphicsFolder = "/grafik", CareersFolder = " ", Career = "9001", Language = "de", AutoSnapshot = false }.Save();

        var settings = AppSettings.Load();
        try
        {
            // Apply copies the settings into static overrides. The blank careers folder clears the
            // override that Reset set, and the unset saves folder falls back to DefaultSaves.
            settings.Apply();
            Assert.Equal(("9001", false), (settings.Career, settings.AutoSnapshot));
            Assert.Equal(("/grafik", null, AppSettings.DefaultSaves, "de"), (Graphics.RootOverride, JourneyStore.RootOverride, MatchArchive.SavesFolder, Loc.Language));
        }
        finally
        {
            // Apply changed the process-wide language, so it is put back to keep later tests'
            // Loc.T lookups in English.
            Loc.Language = "en";
        }

        // This is the settings path under XDG_CONFIG_HOME, which Files.Init points into the
        // temporary home; it is overwritten with JSON that cannot be parsed.
        File.WriteAllText(Path.Combine(Files.Home, "config", "LanveNex", "settings.json"), "{kaputt");
        // A damaged file must not throw; Load falls back to defaults, which means no career and
        // AutoSnapshot switched on.
        Assert.Equal((null, true), (AppSettings.Load().Career, AppSettings.Load().AutoSnapshot));
    }

    [Fact]
    public async Task Updates_reports_only_a_newer_version_from_the_licence_server()
    {
        var manifest = "";
        // The handler closes over manifest, so each reassignment below changes the next answer.
        // Every path other than the manifest gets an empty body.
        using var server = Listen(ctx => Encoding.UTF8.GetBytes(ctx.Request.Url!.AbsolutePath == "/downloads/LanveNex.json" ? manifest : ""), out var url);
        // The URL is static, so it is saved here and restored in finally even when an assertion
        // fails.
        var before = ObdetixEditor.Core.Licensing.Activation.Url;
        ObdetixEditor.Core.Licensing.Activation.Url = url;
        try
        {
            manifest = """{"version":"1.2.0","date":"2026-12-01","url":"/files/Belvevik-1.2.0.zip","notes":"Neu"}""";
            var update = await Updates.NewerAsync();
            // The relative download path in the manifest comes back joined to the server's base
            // URL, and the date string is parsed into a DateOnly.
            Assert.Equal(("1.2.0", new DateOnly(2026, 12, 1), url + "/files/Belvevik-1.2.0.zip", "Neu"), (update!.Version, update.Date, update.Download, update.Notes));

            // The $$ raw string keeps single braces literal for JSON while inserting the running
            // version. An equal version is not newer, so the result is null.
            manifest = $$"""{"version":"{{Updates.Version}}"}""";
            Assert.Null(await Updates.NewerAsync());
            // A manifest that cannot be parsed also yields null instead of an exception.
            manifest = "{kaputt";
            Assert.Null(await Updates.NewerAsync());
        }
        finally
        {
            ObdetixEditor.Core.Licensing.Activation.Url = before;
        }
    }

    /// <summary>The private half of the update key that the licensing stand-in holds; only this test signs with it.</summary>
    const string UpdateSigningKey = "MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQgTKpDWEHed6uThgUHeo91doR3v9G0zSLvhmMxLX5fGQyhRANCAARu5tanvaS0OAgHqVMzgIb7UtR/DiuSZD+WMe9/6aL+2YVpKCs5wUIVuPRsE384mbOGrG8PQLGI8t8b0di+fI5T";

    [Fact]
    public async Task Updates_installs_a_signed_package_in_place_and_refuses_a_damaged_unsigned_or_missing_one()
    {
        // leaveOpen keeps the memory stream usable after the archive is disposed; disposal writes
        // the zip's central directory, which must happen before ToArray.
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            using (var writer = new StreamWriter(archive.CreateEntry("BelvevikApp.dll").Open())) writer.Write("neu");
        var package = zip.ToArray();
        using var key = ECDsa.Create();
        // The package is signed over its exact bytes with SHA-256, and its lowercase hex hash goes
        // into the manifest next to the signature.
        key.ImportPkcs8PrivateKey(Convert.FromBase64String(UpdateSigningKey), out _);
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(package));
        var signature = Convert.ToBase64String(key.SignData(package, HashAlgorithmName.SHA256));
        // Version 99.0 is above any current version, so NewerAsync returns this update. Unknown
        // paths get a 404 with an empty body.
        using var server = Listen(ctx => ctx.Request.Url!.AbsolutePath switch
        {
            "/downloads/LanveNex.json" => Encoding.UTF8.GetBytes($$"""{"version":"99.0","package":"/files/update.zip","sha256":"{{sha256}}","signature":"{{signature}}"}"""),
            "/files/update.zip" => package,
            _ => Respond404(ctx),
        }, out var url);
        // The program folder already holds a current DLL and an older backup, so the test can see
        // which file ends up where.
        var folder = Path.Combine(Files.Home, "program");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "BelvevikApp.dll"), "alt");
        File.WriteAllText(Path.Combine(folder, "BelvevikApp.dll.old"), "älter");
        var before = ObdetixEditor.Core.Licensing.Activation.Url;
        ObdetixEditor.Core.Licensing.Activation.Url = url;
        try
        {
            var update = (await Updates.NewerAsync())!;
            // A null result means the install succeeded.
            Assert.Null(await Updates.InstallAsync(update, folder));
            // The new DLL replaced the old one, and the old one replaced the older backup.
            Assert.Equal(("neu", "alt"), Contents());

            // This signature is well formed but made with a key other than the update key, so only
            // key verification can catch it.
            using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var wrongKey = Convert.ToBase64String(other.SignData(package, HashAlgorithmName.SHA256));
            // Each call uses a copy that changes a single field of the package: first a hash that
            // cannot match, then the wrong signature, then a download that returns 404.
            Assert.Equal(Loc.T("Der Download ist beschädigt – bitte noch einmal versuchen."), await Updates.InstallAsync(update with { Package = update.Package with { Sha256 = new string('0', 64) } }, folder));
            Assert.Equal(Loc.T("Das Update ist nicht richtig signiert – bitte von der Website herunterladen."), await Updates.InstallAsync(update with { Package = update.Package with { Signature = wrongKey } }, folder));
            Assert.Equal(Loc.T("Das Update ließ sich nicht herunterladen – bitte später noch einmal versuchen."), await Updates.InstallAsync(update with { Package = update.Package with { Url = "/files/fehlt.zip" } }, folder));
            // None of the three refusals changed the files in the folder.
            Assert.Equal(("neu", "alt"), Contents());
        }
        finally
        {
            ObdetixEditor.Core.Licensing.Activation.Url = before;
        }

        (string, string) Contents() =>
            (File.ReadAllText(Path.Combine(folder, "BelvevikApp.dll")), File.ReadAllText(Path.Combine(folder, "BelvevikApp.dll.old")));

        // Listen still writes this empty body and closes the response, so the client sees a 404
        // with no content.
        static byte[] Respond404(HttpListenerContext ctx)
        {
            ctx.Response.StatusCode = 404;
            return [];
        }
    }

    [Fact]
    public async Task LocalServer_serves_the_career_folder_and_stores_the_diary()
    {
        // The folder is laid out like a built career: the viewer page at the top and club pictures
        // under img/club.
        var folder = Path.Combine(Files.Home, "career");
        Directory.CreateDirectory(Path.Combine(folder, "img", "club"));
        File.WriteAllText(Path.Combine(folder, "Belvevik.html"), "<html>Buch</html>");
        File.WriteAllBytes(Path.Combine(folder, "img", "club", "100.png"), [1, 2, 3]);
        using var server = new LocalServer { Folder = folder };
        using var http = new HttpClient { BaseAddress = new Uri(server.Url) };

        // The root path serves Belvevik.html with an HTML content type.
        var page = await http.GetAsync("/");
        Assert.Equal(("<html>Buch</html>", "text/html"), (await page.Content.ReadAsStringAsync(), page.Content.Headers.ContentType!.MediaType));
        Assert.Equal(new byte[] { 1, 2, 3 }, await http.GetByteArrayAsync("/img/club/100.png"));
        // A PUT to personal.json stores the request body at the path PersonalFile gives for this
        // folder.
        Assert.True((await http.PutAsync("/personal.json", new StringContent("""{"personal":[]}"""))).IsSuccessStatusCode);
        Assert.Equal("""{"personal":[]}""", File.ReadAllText(LocalServer.PersonalFile(folder)));
        // A file that does not exist gets a 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/fehlt.html")).StatusCode);
    }

    /// <summary>A web server on this machine that answers every request with what the handler gives.</summary>
    static HttpListener Listen(Func<HttpListenerContext, byte[]> answer, out string url)
    {
        // Ports are tried upward from 49200. Start throws HttpListenerException when a port cannot
        // be bound, and the listener is then closed before the next port is tried.
        for (int port = 49200; ; port++)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            try { listener.Start(); }
            catch (HttpListenerException) { listener.Close(); continue; }
            url = $"http://localhost:{port}";
            // The background loop handles one request at a time and labels every answer as JSON,
            // zip packages included; closing the response sends it.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var ctx = await listener.GetContextAsync();
                    var body = answer(ctx);
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(body);
                    ctx.Response.Close();
                }
            });
            // The caller disposes the listener, which stops it.
            return listener;
        }
    }
}
