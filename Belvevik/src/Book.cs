namespace Belvevik;

using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>The Belvevik itself: the snapshots and their pictures rolled into the one viewer file.</summary>
public static class Book
{
    private const string Placeholder = "<script id=\"snapshots\" type=\"application/json\"></script>";
    private const string ImagesPlaceholder = "<script id=\"images\" type=\"application/json\"></script>";
    private const string PersonalPlaceholder = "<script id=\"personal\" type=\"application/json\"></script>";

    /// <summary>Pictures the import center collected - beside the career file, kept through re-builds.</summary>
    public const string ImportedPictures = "fm-images.json";

    /// <summary>The personal life's diary - kept beside the career and carried into the book as it is.</summary>
    public const string PersonalFile = "personal.json";

    /// <summary>What you do with books you give away - married to the book, moves with every copy.</summary>
    public const string HostingGuide = "So veröffentlichen - How to publish.txt";

    /// <summary>The unique pictures the snapshots refer to, keyed by what they stand for.</summary>
    private static HashSet<string> WantedPictures(IEnumerable<JourneySnapshot> snapshots)
    {
        // Keys have the form "kind/id", for example "club/42". The set removes duplicates across
        // snapshots.
        HashSet<string> keys = [];
        foreach (JourneySnapshot snapshot in snapshots)
        {
            Ref("club", snapshot.Manager?.Club);
            Ref("nation", snapshot.Manager?.Nation);
            foreach (SnapshotPlayer player in snapshot.Players)
            {
                Ref("person", player.Id);
                Ref("club", player.Club);
                Ref("nation", player.Nation);
                foreach (SnapshotSeason season in player.Seasons ?? [])
                {
                    Ref("club", season.Club);
                    Ref("comp", season.League);
                }
            }

            foreach (SnapshotResult result in snapshot.Results)
            {
                Ref("club", result.HomeClub);
                Ref("club", result.AwayClub);
                Ref("comp", result.Competition);
                // A match without a club is a national-team match, so the team id is taken as a
                // nation.
                if (result.HomeClub is null)
                {
                    Ref("nation", result.HomeTeam);
                }

                if (result.AwayClub is null)
                {
                    Ref("nation", result.AwayTeam);
                }
            }

            // The league table shows crests for every row of the own club's league.
            int? league = snapshot.Clubs.FirstOrDefault(c => c.Id == snapshot.Manager?.Club)?.League;
            foreach (SnapshotTable table in snapshot.Tables.Where(t => t.Competition == league))
            {
                foreach (SnapshotTableRow row in table.Rows)
                {
                    Ref("club", row.Club);
                }
            }

            foreach (SnapshotStation station in snapshot.Career?.Stations ?? [])
            {
                Ref("club", station.Club);
                Ref("nation", station.Nation);
            }

            foreach (SnapshotHonour honour in snapshot.Career?.Honours ?? [])
            {
                Ref("comp", honour.Competition);
                Ref("club", honour.Club);
            }

            foreach (SnapshotLeagueTable table in snapshot.LeagueTables)
            {
                Ref("comp", table.Competition);
                foreach (SnapshotLeagueRow row in table.Rows)
                {
                    Ref("club", row.Club);
                }
            }

            foreach (SnapshotTrophy trophy in snapshot.Trophies)
            {
                Ref("comp", trophy.Competition);
            }

            Ref("person", snapshot.Manager?.Id);
            foreach (SnapshotStaff staff in snapshot.Staff)
            {
                Ref("person", staff.Id);
                Ref("nation", staff.Nation);
            }
            foreach (SnapshotClubCoach coach in snapshot.ClubCoaches)
            {
                Ref("person", coach.Staff);
            }
        }

        return keys;
        void Ref(string kind, int? id)
        {
            // Missing ids and id 0 are never requested as pictures.
            if (id is not (null or 0))
            {
                keys.Add($"{kind}/{id}");
            }
        }
    }

    /// <summary>The newest career folder that has snapshots - the one the import writes to.</summary>
    public static string? LatestCareer()
    {
        if (!Directory.Exists(JourneyStore.Root))
        {
            return null;
        }

        return new DirectoryInfo(JourneyStore.Root).GetDirectories()
            .Where(d => d.GetFiles("*.json.gz").Length > 0)
            .OrderByDescending(d => d.GetFiles("*.json.gz").Max(f => f.LastWriteTimeUtc))
            .FirstOrDefault()?.FullName;
    }

    /// <summary>Builds the book next to the career's snapshots - the viewer opens it.</summary>
    public static string Build(string careerFolder, IProgress<string>? progress = null)
    {
        using Stream page = typeof(Book).Assembly.GetManifestResourceStream("viewer.html") ?? throw new InvalidOperationException("Die Ansicht fehlt im Programm.");
        string template = new StreamReader(page).ReadToEnd();
        JourneyStore store = new(careerFolder);
        List<string> files = store.Files().ToList();
        // The snapshot files are embedded as base64 of their raw gzipped bytes. The viewer unpacks
        // them itself.
        List<string> snapshots = files.Select(file => Convert.ToBase64String(File.ReadAllBytes(file))).ToList();
        progress?.Report("Bilder aus deinem FM-Grafikordner suchen …");
        // Collect runs before RemoveUnused, so only pictures the snapshots still refer to are kept
        // in the folder.
        Dictionary<string, string> pictures = Graphics.Collect(WantedPictures(files.Select(Snapshot.Load)), careerFolder, progress);
        Graphics.RemoveUnused(careerFolder, pictures.Values.ToHashSet());
        string importedPath = Path.Combine(careerFolder, ImportedPictures);
        if (File.Exists(importedPath) && JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(importedPath)) is { } imported)
        {
            foreach ((string key, string value) in imported)
            {
                // Collected pictures win over imported ones with the same key.
                pictures.TryAdd(key, value);
            }
        }

        string personalPath = Path.Combine(careerFolder, PersonalFile);
        // Escaping "</" stops the diary text from closing the script tag it is embedded in. JSON
        // reads "<\/" as "</".
        string personal = File.Exists(personalPath) ? File.ReadAllText(personalPath).Replace("</", "<\\/") : "";
        string html = template
            .Replace(Placeholder, "<script id=\"snapshots\" type=\"application/json\">" + JsonSerializer.Serialize(snapshots) + "</script>")
            .Replace(ImagesPlaceholder, "<script id=\"images\" type=\"application/json\">" + JsonSerializer.Serialize(pictures) + "</script>")
            .Replace(PersonalPlaceholder, "<script id=\"personal\" type=\"application/json\">" + personal + "</script>");
        string path = Path.Combine(careerFolder, "Belvevik.html");
        File.WriteAllText(path, html);
        // The career file is rewritten on every build, without pictures.
        WriteCareerFile(files, Path.Combine(careerFolder, "Karriere.belvevik"));
        // A portable copy from an earlier export in the career folder is removed on each build.
        File.Delete(Path.Combine(careerFolder, "Karriere mit Bildern.belvevik"));
        return path;
    }

    /// <summary>Rolls the career's snapshots and pictures into one file you can give away.</summary>
    public static void ExportWithPictures(string careerFolder, string path, IProgress<string>? progress = null)
    {
        JourneyStore store = new(careerFolder);
        List<string> files = store.Files().ToList();
        progress?.Report("Bilder zusammenstellen …");
        // This uses the same picture set as Build, but leaves unused files in place.
        Dictionary<string, string> pictures = Graphics.Collect(WantedPictures(files.Select(Snapshot.Load)), careerFolder, progress);
        string importedPath = Path.Combine(careerFolder, ImportedPictures);
        if (File.Exists(importedPath) && JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(importedPath)) is { } imported)
        {
            foreach ((string key, string value) in imported)
            {
                pictures.TryAdd(key, value);
            }
        }

        WriteCareerFile(files, path, pictures, careerFolder);
        // The size is shown in whole megabytes, rounded down, so a file under 1 MB reports 0.
        progress?.Report($"Gespeichert: {path} ({new FileInfo(path).Length >> 20} MB)");
    }

    /// <summary>Builds a folder you can put on the web - an <c>index.html</c> with the book, its
    /// snapshots and every needed picture as a real file next to it. A web server compresses on the
    /// way out, so the result is roughly what the <c>.belvevik</c> file is.</summary>
    public static long ExportSite(string careerFolder, string target, bool withEntries, bool withHousehold, IProgress<string>? progress = null)
    {
        // The personal file is read only if at least one of its parts was asked for.
        bool withPersonal = withEntries || withHousehold;
        using Stream page = typeof(Book).Assembly.GetManifestResourceStream("viewer.html") ?? throw new InvalidOperationException("Die Ansicht fehlt im Programm.");
        string template = new StreamReader(page).ReadToEnd();
        JourneyStore store = new(careerFolder);
        List<string> files = store.Files().ToList();
        progress?.Report("Bilder zusammenstellen …");
        Dictionary<string, string> pictures = Graphics.Collect(WantedPictures(files.Select(Snapshot.Load)), careerFolder, progress);
        string importedPath = Path.Combine(careerFolder, ImportedPictures);
        if (File.Exists(importedPath) && JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(importedPath)) is { } imported)
        {
            foreach ((string key, string value) in imported)
            {
                pictures.TryAdd(key, value);
            }
        }

        Directory.CreateDirectory(target);
        long bytes = 0;
        // Relative references stay relative - the folder is meant for a web server, a double-clicked
        // index.html fetches bare file names before the viewer's inline fallbacks even start.
        foreach (string reference in pictures.Values.Where(v => !v.StartsWith("data:", StringComparison.Ordinal)).Distinct())
        {
            string source = Path.Combine(careerFolder, reference);
            string destination = Path.Combine(target, reference);
            // Missing sources are skipped silently, so the viewer's inline fallback covers them.
            if (File.Exists(source))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(source, destination, true);
                bytes += new FileInfo(destination).Length;
            }
        }

        // The personal life: the entries with their pictures and the household each travel only
        // when asked for.
        string personal = "";
        string personalPath = Path.Combine(careerFolder, PersonalFile);
        // Anything that is not a JSON object is left out, and the personal slot stays empty.
        if (withPersonal && File.Exists(personalPath) && JsonNode.Parse(File.ReadAllText(personalPath)) is JsonObject personalJson)
        {
            if (!withEntries)
            {
                // The entries and their pictures travel together, so both are removed together.
                personalJson.Remove("personal");
                personalJson.Remove("images");
            }

            if (!withHousehold)
            {
                personalJson.Remove("household");
            }

            // The filtered JSON gets the same "</" escaping as in Build.
            personal = personalJson.ToJsonString().Replace("</", "<\\/");
        }

        List<string> snapshots = files.Select(file => Convert.ToBase64String(File.ReadAllBytes(file))).ToList();
        // A copy meant for a web server is marked as shared.
        string html = new Regex("<html").Replace(template, "<html data-shared", 1)
            .Replace(Placeholder, "<script id=\"snapshots\" type=\"application/json\">" + JsonSerializer.Serialize(snapshots) + "</script>")
            .Replace(ImagesPlaceholder, "<script id=\"images\" type=\"application/json\">" + JsonSerializer.Serialize(pictures) + "</script>")
            .Replace(PersonalPlaceholder, "<script id=\"personal\" type=\"application/json\">" + personal + "</script>");
        string indexPath = Path.Combine(target, "index.html");
        File.WriteAllText(indexPath, html);
        using (Stream? guide = typeof(Book).Assembly.GetManifestResourceStream("hosting.txt"))
        using (FileStream destination = File.Create(Path.Combine(target, HostingGuide)))
        {
            // If the guide resource is missing, an empty guide file is still written.
            guide?.CopyTo(destination);
        }

        // The total counts the copied pictures and index.html, but not the guide.
        bytes += new FileInfo(indexPath).Length;
        progress?.Report($"Gespeichert: {target} ({bytes >> 20} MB)");
        return bytes;
    }

    /// <summary>Writes the career file - the viewer can read one gzipped, so the result is still
    /// tiny. Kept next to the snapshots.
    /// <paramref name="images"/> carries the pictures along - local references are read beside the
    /// career folder, a portable file is one you give away, pictures and all.</summary>
    public static void WriteCareerFile(IEnumerable<string> snapshotFiles, string path, IReadOnlyDictionary<string, string>? images = null, string? folder = null)
    {
        using FileStream output = File.Create(path);
        using GZipStream gzip = new(output, CompressionLevel.Optimal);
        using StreamWriter writer = new(gzip);
        // The snapshots are written as a JSON array. Each decompressed snapshot file must itself
        // be one JSON value.
        writer.Write("{\"format\":\"obdetix-belvevik\",\"version\":1,\"snapshots\":[");
        bool first = true;
        foreach (string file in snapshotFiles)
        {
            using GZipStream input = new(File.OpenRead(file), CompressionMode.Decompress);
            if (!first)
            {
                writer.Write(',');
            }

            writer.Write(new StreamReader(input).ReadToEnd());
            first = false;
        }

        writer.Write(']');
        // Pictures are added only when both the images and the folder are given. Build passes
        // neither.
        if (images is not null && folder is not null)
        {
            Dictionary<string, string> inline = [];
            foreach ((string key, string reference) in images)
            {
                if (reference.StartsWith("data:", StringComparison.Ordinal))
                {
                    inline[key] = reference;
                    continue;
                }

                string source = Path.Combine(folder, reference);
                // References whose file is gone are left out of fmImages.
                if (File.Exists(source))
                {
                    string extension = Path.GetExtension(source).ToLowerInvariant();
                    // Any extension not listed is labelled image/png.
                    string mime = extension is ".jpg" or ".jpeg" ? "image/jpeg" : extension == ".webp" ? "image/webp" : extension == ".gif" ? "image/gif" : "image/png";
                    inline[key] = "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(source));
                }
            }

            writer.Write(",\"fmImages\":");
            writer.Write(JsonSerializer.Serialize(inline));
        }

        // The closing brace also closes the object when there is no fmImages member.
        writer.Write('}');
    }

    /// <summary>Reads a career file - the counterpart of <see cref="WriteCareerFile"/>: every snapshot goes
    /// into the career store, its pictures beside them. Returns the career folder written to last.</summary>
    public static string ImportCareerFile(string path)
    {
        JsonObject? career;
        try
        {
            using GZipStream input = new(File.OpenRead(path), CompressionMode.Decompress);
            career = JsonNode.Parse(input) as JsonObject;
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException)
        {
            career = null;
        }

        if (career?["format"]?.GetValue<string>() != "obdetix-belvevik" || career["snapshots"] is not JsonArray snapshots || snapshots.Count == 0)
        {
            throw new InvalidDataException("Das ist keine Belvevik-Karriere-Datei.");
        }

        JsonSerializerOptions options = new(JsonSerializerDefaults.Web);
        HashSet<string> folders = [];
        string? last = null;
        foreach (JsonNode? node in snapshots)
        {
            JourneySnapshot snapshot = node.Deserialize<JourneySnapshot>(options) is { Manager: { } manager } s
                ? s : throw new InvalidDataException("Ein Schnappschuss der Datei hat keinen Trainer.");
            last = JourneyStore.FolderFor(manager.Id, snapshot.SaveName, snapshot.GameDate);
            Snapshot.Save(snapshot, Path.Combine(last, snapshot.GameDate + ".json.gz"));
            folders.Add(last);
        }

        if (career["fmImages"] is JsonObject images && images.Count > 0)
        {
            foreach (string folder in folders)
            {
                File.WriteAllText(Path.Combine(folder, ImportedPictures), images.ToJsonString());
            }
        }

        return last!;
    }

    /// <summary>Opens the book in the browser.</summary>
    public static void Open(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
}
