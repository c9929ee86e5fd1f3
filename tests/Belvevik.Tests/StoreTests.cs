/*
 * Tests the snapshot store and the rules that cut and join snapshots: picking a folder per save
 * and timeline, pruning and slimming, resolving goal scorers, sharing competitions between reverse
 * ties, merging transfers, ranking world statistics and collecting graphics. Most tests build
 * JourneySnapshot records in place through the Result and Club helpers. They then compare the
 * output with values worked out from those inputs.
 */
namespace Belvevik.Tests;

/// <summary>The snapshot store and the rules the snapshot is cut and joined by.</summary>
public class StoreTests
{
    public StoreTests() => Files.Reset();

    static SnapshotResult Result(string date, int home, int away, int? homeClub, int? awayClub, int? competition, int? matchday = 1,
        int? stadium = null, List<SnapshotGoal>? goals = null, int? season = null) =>
        new(date, home, away, homeClub, awayClub, 1, 0, null, null, competition, season, matchday, stadium, null, null, goals);

    /// <summary>
    /// The first team listed is labelled 1. Mannschaft and every later team 2. Mannschaft. The
    /// second number of each club and team is its id divided by ten.
    /// </summary>
    static SnapshotClub Club(int id, int? league, params int[] teams) =>
        new(id, id / 10, $"Club {id}", "C", 7, league, [.. teams.Select((t, i) => new SnapshotTeam(t, t / 10, i == 0 ? "1. Mannschaft" : "2. Mannschaft"))]);

    [Fact]
    public void FolderFor_keeps_one_folder_per_save_and_timeline()
    {
        Snapshot.Save(new JourneySnapshot { SaveName = "A", GameDate = "2024-01-01" }, Path.Combine(JourneyStore.Root, "9001", "2024-01-01.json.gz"));
        Snapshot.Save(new JourneySnapshot { SaveName = "X", GameDate = "2024-06-01" }, Path.Combine(JourneyStore.Root, "9001-X", "2024-06-01.json.gz"));

        // Saves A and X already own the folders 9001 and 9001-X, so each is found again. The new
        // name B/C gets a folder with the slash turned into an underscore. With no save name,
        // 2024-02-01 lands in 9001, whose snapshot dates from 2024-01-01, while 2023-01-01 gets a
        // folder named after that date.
        Assert.Equal(Path.Combine(JourneyStore.Root, "9001"), JourneyStore.FolderFor(9001, "A", "2025-01-01"));
        Assert.Equal(Path.Combine(JourneyStore.Root, "9001-X"), JourneyStore.FolderFor(9001, "X", "2023-01-01"));
        Assert.Equal(Path.Combine(JourneyStore.Root, "9001-B_C"), JourneyStore.FolderFor(9001, "B/C", "2025-01-01"));
        Assert.Equal(Path.Combine(JourneyStore.Root, "9001"), JourneyStore.FolderFor(9001, null, "2024-02-01"));
        Assert.Equal(Path.Combine(JourneyStore.Root, "9001-2023-01-01"), JourneyStore.FolderFor(9001, null, "2023-01-01"));
    }

    [Fact]
    public void Prune_keeps_his_world_and_drops_what_nothing_refers_to()
    {
        var s = new JourneySnapshot
        {
            Manager = new(9001, "Ola", 100, 7),
            Career = new([new("2024-07-01", null!, 100, null, 100, null, null, null)], [], []),
            Clubs = [Club(100, 5, 100, 101), Club(200, 5, 200, 201), Club(400, 5, 400, 401), Club(500, 6, 500)],
            Competitions = [new(5, 3, "Liga", "L", 7), new(9, 4, "Pokal", "P", 7), new(11, 8, "Andere", "A", 7)],
            Results = [Result("2024-08-01", 100, 200, 100, 200, 5, stadium: 300), Result("2024-08-02", 200, 400, 200, 400, 5, stadium: 301),
                       Result("2024-08-03", 400, 500, 400, 500, 9, null), Result("2024-08-04", 201, 401, 200, 400, 5)],
            Stadiums = [new(300, "Arena", "", 7, 0, 0, 1), new(301, "Andere", "", 7, 0, 0, 1)],
            Staff = [new(1, "Co", 3, "", 100, 100, 7, ""), new(2, "Chef", Snapshot.HeadCoach, "", 200, 200, 7, ""), new(3, "Scout", 3, "", 200, 200, 7, "")],
        };

        // The 08-03 result (competition 9, against club 500) and the 08-04 result (teams 201 and
        // 401) are expected to be dropped, so club 500 goes and only competition 5 stays. Club 400
        // keeps only team 400, while club 200 keeps both its teams. Stadium 301 goes even though
        // the kept 08-02 result names it, and the scout at club 200 goes while its head coach
        // stays.
        var p = JourneyStore.Prune(s);

        Assert.Equal(new[] { "2024-08-01", "2024-08-02" }, p.Results.Select(r => r.Date));
        Assert.Equal(new[] { 100, 200, 400 }, p.Clubs.Select(c => c.Id));
        Assert.Equal(new[] { 400 }, p.Clubs.Single(c => c.Id == 400).Teams.Select(t => t.Id));
        Assert.Equal(2, p.Clubs.Single(c => c.Id == 200).Teams.Count);
        Assert.Equal(new[] { 5 }, p.Competitions.Select(c => c.Id));
        Assert.Equal(new[] { 300 }, p.Stadiums.Select(x => x.Id));
        Assert.Equal(new[] { 1, 2 }, p.Staff.Select(x => x.Id));
    }

    [Fact]
    public void Slim_cuts_an_older_snapshot_only_where_the_newer_one_holds_it()
    {
        var lineup = new SnapshotLineup("2024-08-01", 100, 200, [], []);
        var s = new JourneySnapshot
        {
            Manager = new(9001, "Ola", 100, 7), Clubs = [Club(100, 5, 100), Club(200, 5, 200), Club(300, 5, 300)],
            Results = [Result("2024-08-01", 100, 200, 100, 200, 5)], Lineups = [lineup],
        };

        // The newer snapshot holds club 300 and the lineup keyed date|home|away, so both are cut
        // here, while clubs 100 and 200 stay.
        var cut = JourneyStore.Slim(s, [300], ["2024-08-01|100|200"]);

        Assert.Equal(new[] { 100, 200 }, cut.Clubs.Select(c => c.Id));
        Assert.Empty(cut.Lineups);
        // A snapshot that has already been slimmed with nothing to cut comes back as the very same
        // instance.
        var kept = JourneyStore.Slim(JourneyStore.Slim(s, [], []), [], []);
        Assert.Same(kept, JourneyStore.Slim(kept, [], []));
    }

    [Fact]
    public void ResolveGoals_finds_the_scorer_in_his_team_and_season()
    {
        SnapshotPlayer Player(int id, int index, int year, int team) => new(id, index, "", "", null, null, 0, 0, 0, "", 0, 0, "",
            Seasons: [new(year, null, team, null, 1, 0, 1, 0, 0, 0)]);
        var goals = new List<SnapshotGoal> { new(10, true, 5, 6), new(20, false, 5, null, 1), new(30, true, 9, null) };

        var r = Snapshot.ResolveGoals([Result("2024-03-10", 100, 200, 100, 200, 5, goals: goals, season: 0)],
            [Player(1, 5, 2023, 100), Player(2, 5, 2023, 200), Player(3, 6, 2023, 100), Player(4, 5, 2024, 100)]).Single();

        // Player 1 is index 5 at team 100 in 2023, and player 3 is the assist. Player 4 shares
        // index 5 but plays in 2024, so the 2024-03-10 match with season 0 is matched against
        // 2023. The second goal also resolves to player 1, not player 2 of team 200, and index 9
        // matches no one.
        Assert.Equal(new (int?, int?)[] { (1, 3), (1, null), (null, null) }, r.Goals!.Select(g => (g.Player, g.Assist)));
    }

    [Fact]
    public void ShareTies_gives_a_match_the_competition_of_its_reverse_tie_within_two_weeks()
    {
        var results = Snapshot.ShareTies([Result("2024-10-01", 100, 200, 100, 200, 9, null, season: 2024), Result("2024-10-14", 200, 100, 200, 100, null, null),
            Result("2024-10-30", 200, 100, 200, 100, null, null)]);

        // The reverse tie 13 days later takes competition 9 and season 2024, while the one 29 days
        // later keeps its nulls.
        Assert.Equal(new (int?, int?)[] { (9, 2024), (9, 2024), (null, null) }, results.Select(r => (r.Competition, r.Season)));
    }

    [Fact]
    public void MergeTransfers_skips_known_deals_and_replaces_an_earlier_move_between_the_same_clubs()
    {
        var history = new Dictionary<int, List<SnapshotTransfer>>
        {
            [1] = [new("2023-07-01", 100, 200, 10, false), new("2024-01-10", 200, 300, 5, false)],
        };

        Snapshot.MergeTransfers(history, new()
        {
            [1] = [new("2024-01-14", 200, 300, 6, false), new("2024-06-01", 100, 200, 20, false)],
            [2] = [new("2024-02-01", null, 100, 0, true)],
        });

        // The 2024-01-14 deal from 200 to 300 falls four days after the known one and is skipped.
        // The 2024-06-01 move from 100 to 200 is added beside the 2023 move, and player 2 gets a
        // list of his own.
        Assert.Equal(new[] { ("2023-07-01", 10L), ("2024-01-10", 5L), ("2024-06-01", 20L) }, history[1].Select(t => (t.Date, t.Fee)));
        Snapshot.MergeTransfers(history, new() { [1] = [new("2025-01-01", 200, 300, 7, false)] });
        // A 2025 move between 200 and 300 replaces the earlier 2024-01-10 move between those
        // clubs.
        Assert.DoesNotContain(history[1], t => t.Date == "2024-01-10");
        Assert.Single(history[2]);
    }

    [Fact]
    public void WorldStats_ranks_transfers_per_season_and_keeps_old_seasons_of_career_leagues_only()
    {
        static Bin Move(int player, int date, uint fee, int from = 22) => new Bin(42).B(0, 0x3C).I(3, 20).I(7, player).I(14, from).I(18, date).I(26, (int)fee);
        Files.Write(Transfers.File, 32, Move(1, FakeGame.Date(2024, 8, 1), 900), Move(2, FakeGame.Date(2024, 8, 2), 500), Move(3, FakeGame.Date(2024, 8, 3), 100),
            Move(2, FakeGame.Date(2025, 1, 3), 700, 20));
        SnapshotPlayer Player(int id, int ability) => new(id, id, $"P{id}", "2000-01-01", null, 100, ability, 0, 0, "", 0, 0, "");
        var full = new JourneySnapshot { Clubs = [Club(100, 5, 100), Club(200, 5, 220)], Competitions = [new(5, 3, "Liga", "L", 7), new(6, 4, "Andere", "A", 7)],
            Players = [Player(1, 100), Player(2, 100), Player(3, 160)] };

        // With one transfer per season, player 1's fee of 900 is the top fee. Player 3 gets in
        // through ability 160, above the stars mark of 150, and player 2 qualifies by neither
        // route.
        Assert.Equal(new[] { 1, 3 }, WorldStats.BigTransfers(full, perSeason: 1, stars: 150).Select(t => t.Player));

        var g = new FakeGame();
        g.Singleton(ObdetixEditor.Core.Game.Model.Promises.GameSingleton, ((Obj)g.New(32).I(0x10, FakeGame.Date(2025, 8, 1))).A);
        g.StatsManager([0, 152, 304]);
        static Bin Season(int comp, int year, int goals) => new Bin(152).I(1, 10).H(5, comp).H(11, year).B(26, 20).B(27, goals).B(31, 1);
        // The records are competition 3 in 2019, and competition 4 in both 2019 and 2024.
        Files.Write(PlayerSeasons.HistoryFile, 8, Season(3, 2019, 9), Season(4, 2019, 8), Season(4, 2024, 7));
        full.PlayerLists[0] = 1;

        var stats = WorldStats.LeagueStats(g.Game, full, [5]);

        // Competitions 5 and 6 come from source ids 3 and 4. Career league 5 keeps its 2019
        // season, while competition 6 keeps only 2024.
        Assert.Equal(new[] { (5, 2019), (6, 2024) }, stats.Select(x => (x.Competition, x.Year)).Order());
    }

    [Fact]
    public void Graphics_maps_config_files_with_the_normal_pack_first_and_without_alternatives()
    {
        void Config(string folder, string xml, params string[] pictures)
        {
            var dir = Path.Combine(Graphics.Root, folder);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "config.xml"), $"<record><list id=\"maps\">{xml}</list></record>");
            foreach (var p in pictures) File.WriteAllBytes(Path.Combine(dir, p), [1]);
        }
        // The Normal and Extra packs both map a picture to club/42, and only the Alternatives pack
        // maps the portrait of person 7.
        Config("Normal", "<record from=\"crest\" to=\"graphics/pictures/club/42/logo\"/><record from=\"crest\" to=\"graphics/pictures/club/42/flag\"/>", "crest.png");
        Config("Extra", "<record from=\"other\" to=\"graphics/pictures/club/42/logo\"/><record from=\"flag\" to=\"graphics/pictures/nation/r-3/flag\"/>", "other.jpg", "flag.png");
        Config("Alternatives", "<record from=\"face\" to=\"graphics/pictures/person/7/portrait\"/>", "face.png");
        var target = Path.Combine(Files.Home, "career");
        // Prefills the target with two pictures, each given its source file's write time.
        foreach (var (from, to) in new[] { ("Normal/crest.png", "img/club/42.png"), ("Extra/flag.png", "img/nation/3.png") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(target, to))!);
            File.Copy(Path.Combine(Graphics.Root, from), Path.Combine(target, to));
            File.SetLastWriteTimeUtc(Path.Combine(target, to), File.GetLastWriteTimeUtc(Path.Combine(Graphics.Root, from)));
        }
        File.WriteAllBytes(Path.Combine(target, "img", "club", "old.png"), [1]);

        var have = Graphics.Collect(new HashSet<string> { "club/42", "nation/3", "person/7" }, target);
        Graphics.RemoveUnused(target, have.Values.ToHashSet());

        // club/42 is expected from the Normal crest rather than the Extra picture, and nation/3
        // from the r-3 entry. person/7 is left out along with the Alternatives pack, and the stray
        // old.png is removed.
        Assert.Equal(new Dictionary<string, string> { ["club/42"] = "img/club/42.png", ["nation/3"] = "img/nation/3.png" }, have);
        Assert.False(File.Exists(Path.Combine(target, "img", "club", "old.png")));
    }
}
