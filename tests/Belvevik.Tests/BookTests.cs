/*
 * Tests the book: the HTML viewer, the career file, the export with pictures, and the shared site
 * export. The constructor resets the home and lays out one career folder with two gzip snapshots,
 * a club picture, an imported-pictures map and a diary, and each test builds or exports from that
 * folder.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace Belvevik.Tests;

/// <summary>The book: the viewer file, the exports and the import of a career file.</summary>
public class BookTests
{
    /// <summary>
    /// The career folder that the constructor fills and every test reads.
    /// </summary>
    readonly string career;

    /// <summary>A career of two snapshots, a diary and a picture the import center kept.</summary>
    public BookTests()
    {
        Files.Reset();
        // The folder is named after the manager id 9001 and sits under the store root that Reset
        // set.
        career = Path.Combine(JourneyStore.Root, "9001");
        // Each snapshot is saved as its game date followed by .json.gz, so the dates also fix the
        // order of the files.
        foreach (var date in new[] { "2024-08-01", "2025-01-01" })
            Snapshot.Save(new JourneySnapshot
            {
                SaveName = "Karriere", GameDate = date, Manager = new(9001, "Ola Nordmann", 100, 7),
                Clubs = [new(100, 10, "Belvevik IL", "BIL", 7, 5, [new(100, 20, "1. Mannschaft")])],
                Players = [new(1001, 501, "Kari Hansen", "2000-05-17", 7, 100, 120, 150, 2000, "2027-06-30", 9, 185, "")],
            }, Path.Combine(career, date + ".json.gz"));
        Directory.CreateDirectory(Path.Combine(career, "img", "club"));
        File.WriteAllBytes(Path.Combine(career, "img", "club", "100.png"), [137, 80, 78, 71]);
        // The imported-pictures map holds one entry that points at a file and one that is already
        // an inline data URI.
        File.WriteAllText(Path.Combine(career, Book.ImportedPictures), """{"club/100":"img/club/100.png","nation/7":"data:image/png;base64,AA=="}""");
        // The diary text contains a closing script tag, so the viewer has to escape it when it
        // embeds the JSON inside HTML.
        File.WriteAllText(Path.Combine(career, Book.PersonalFile), """{"personal":[{"date":"2025-01-02","text":"Sieg </script>"}],"household":[1]}""");
    }

    static JsonNode Embedded(string html, string id)
    {
        // The JSON is read from the end of the opening tag up to the next closing script tag,
        // which works only if the embedded text itself has no raw closing tag.
        var start = html.IndexOf($"<script id=\"{id}\" type=\"application/json\">") + $"<script id=\"{id}\" type=\"application/json\">".Length;
        return JsonNode.Parse(html[start..html.IndexOf("</script>", start)])!;
    }

    [Fact]
    public void Build_writes_the_viewer_with_snapshots_pictures_and_diary_and_the_career_file()
    {
        var path = Book.Build(career);

        var html = File.ReadAllText(path);
        Assert.Equal(Path.Combine(career, "Belvevik.html"), path);
        // The second snapshot is embedded as the base64 of the gzip file's bytes exactly as they
        // are stored.
        Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(Path.Combine(career, "2025-01-01.json.gz"))), Embedded(html, "snapshots")[1]!.GetValue<string>());
        Assert.Equal("data:image/png;base64,AA==", Embedded(html, "images")["nation/7"]!.GetValue<string>());
        // The diary text comes back unchanged, so the escaping in the page did not alter it.
        Assert.Equal("Sieg </script>", Embedded(html, "personal")["personal"]![0]!["text"]!.GetValue<string>());
        // The page must contain the browser's decompression API, which it needs to unpack the
        // embedded gzip snapshots.
        Assert.Contains("DecompressionStream", html);
        // Build also writes a career file named after the save: a gzip of JSON holding both
        // snapshots.
        using var file = new GZipStream(File.OpenRead(Path.Combine(career, "Karriere.belvevik")), CompressionMode.Decompress);
        Assert.Equal(2, JsonNode.Parse(file)!["snapshots"]!.AsArray().Count);
    }

    [Fact]
    public void A_career_exported_with_pictures_is_imported_back_and_other_files_are_refused()
    {
        var exported = Path.Combine(Files.Home, "Karriere mit Bildern.belvevik");
        Book.ExportWithPictures(career, exported);
        // Moving the store root makes the import act like an import on another machine with an
        // empty store.
        JourneyStore.RootOverride = Path.Combine(Files.Home, "other-pc");

        var folder = Book.ImportCareerFile(exported);

        // The imported folder is named from the manager id and the save name.
        Assert.Equal(Path.Combine(JourneyStore.Root, "9001-Karriere"), folder);
        Assert.Equal(folder, Book.LatestCareer());
        Assert.Equal(new[] { "2024-08-01", "2025-01-01" }, new JourneyStore(folder).Files().Select(f => Snapshot.Load(f).GameDate));
        Assert.Equal("Kari Hansen", Snapshot.Load(new JourneyStore(folder).Files().Last()).Players.Single().Name);
        var pictures = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, Book.ImportedPictures)))!;
        // The club picture that was stored as a file comes back as an inline data URI holding the
        // file's bytes in base64.
        Assert.Equal("data:image/png;base64,iVBORw==", pictures["club/100"]!.GetValue<string>());
        File.WriteAllText(exported, "kein Archiv");
        Assert.Equal("Das ist keine Belvevik-Karriere-Datei.", Assert.Throws<InvalidDataException>(() => Book.ImportCareerFile(exported)).Message);
    }

    [Fact]
    public void ExportSite_writes_a_shared_page_with_its_pictures_and_guide_and_only_the_asked_diary_parts()
    {
        var site = Path.Combine(Files.Home, "site");

        // The diary entries are included and the household data is left out.
        Book.ExportSite(career, site, withEntries: true, withHousehold: false);

        var html = File.ReadAllText(Path.Combine(site, "index.html"));
        // The shared page marks its html element with the data-shared attribute.
        Assert.StartsWith("<html data-shared", html[html.IndexOf("<html")..]);
        Assert.True(File.Exists(Path.Combine(site, "img", "club", "100.png")));
        Assert.Contains("GitHub Pages", File.ReadAllText(Path.Combine(site, Book.HostingGuide)));
        var personal = Embedded(html, "personal");
        Assert.NotNull(personal["personal"]);
        // Household data is missing because withHousehold was false.
        Assert.Null(personal["household"]);
    }
}
