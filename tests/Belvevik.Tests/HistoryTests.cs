/*
 * Tests the readers of history files and memory lists. Each test builds game memory with FakeGame
 * and binary records with Bin and Files.Write, runs one reader, and checks values traced from
 * those records. The readers covered are player seasons, transfers, injuries, awards, the
 * manager's career and the league history lists.
 */
using ObdetixEditor.Core.Game.Model;

namespace Belvevik.Tests;

/// <summary>The readers of the game's history files and index lists.</summary>
public class HistoryTests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so Files.Reset runs before each test.
    /// </summary>
    public HistoryTests() => Files.Reset();

    /// <summary>
    /// The season test expects Club and Team 100 for team index 20, and both values come from this
    /// map.
    /// </summary>
    static readonly IReadOnlyDictionary<int, (int, int)> Teams = new Dictionary<int, (int, int)> { [20] = (100, 100), [22] = (200, 200) };

    [Fact]
    public void PlayerSeasons_keeps_the_fullest_record_of_a_season_and_drops_empty_or_implausible_ones()
    {
        var g = new FakeGame();
        var player = g.New(0x380).I(0x374, 0);
        g.StatsManager([0, 152, 304, 456, 7]);
        static Bin Season(int team, int year, int apps, int minutes) =>
            new Bin(152).I(1, team).H(5, 3).H(11, year).H(15, minutes).B(26, apps).B(27, 1).B(31, 1);
        // There are two 2023 records at team 20, one record with zero apps and one dated 1850. The
        // only season expected back is the 2023 record with 25 apps and 2000 minutes. Its league 5
        // comes from mapping competition 3 through the last dictionary.
        Files.Write(PlayerSeasons.HistoryFile, 8, Season(20, 2023, 10, 900), Season(20, 2023, 25, 2000), Season(22, 2024, 0, 0), Season(22, 1850, 5, 400));

        var seasons = PlayerSeasons.Read(g.Game, new Dictionary<int, ulong> { [1001] = ((Obj)player).A }, Teams, new Dictionary<int, int> { [3] = 5 });

        var season = Assert.Single(seasons[1001]);
        Assert.Equal((2023, 100, 100, 5, 25, 2000), (season.Year, season.Club, season.Team, season.League, season.Apps, season.Minutes));
        // A fresh game with no stats manager set up is expected to throw rather than return an
        // empty result.
        Assert.Throws<InvalidOperationException>(() => PlayerSeasons.Read(new FakeGame().Game, new Dictionary<int, ulong>(), Teams, new Dictionary<int, int>()));
    }

    [Fact]
    public void Transfers_reads_moves_and_loans_of_known_players_in_date_order()
    {
        static Bin Move(int kind, int player, int date, uint fee) => new Bin(42).B(0, kind).I(3, 22).I(7, player).I(14, 20).I(18, date).I(26, (int)fee);
        Files.Write(Transfers.File, 32, Move(0x41, 501, FakeGame.Date(2024, 9, 1), 0), Move(0x3C, 501, FakeGame.Date(2023, 7, 1), 400_000),
            Move(0x10, 501, FakeGame.Date(2023, 8, 1), 1), Move(0x3C, 777, FakeGame.Date(2023, 8, 1), 1));

        var moves = Assert.Single(Transfers.Read(new Dictionary<int, int> { [501] = 1001 }, new Dictionary<int, int> { [20] = 100, [22] = 200 })).Value;

        // Player 777 is missing from the id map, and the kind 0x10 move yields nothing. The other
        // two moves come back sorted by date: 0x3C as a transfer with its fee, and 0x41 as a loan.
        // The expected direction, 100 to 200, means index 20 at offset 14 is read as the origin.
        Assert.Equal([new("2023-07-01", 100, 200, 400_000, false), new SnapshotTransfer("2024-09-01", 100, 200, 0, true)], moves);
    }

    [Fact]
    public void InjuryHistory_joins_the_player_list_with_the_current_injuries()
    {
        var g = new FakeGame();
        var kind = g.New(32, "db::INJURY").I(8, 4).Q(24, g.Str("Zerrung"));
        g.Lists("injury_histories_ls", [], [16, 3]);
        // A blank row is followed by a kind 4 injury in 2024 lasting 21 days, and only the second
        // row is expected in the history.
        Files.Write(InjuryHistory.File, 8, new Bin(16), new Bin(16).H(0, 4).H(8, FakeGame.Date(2024, 2, 3) & 0xFFFF).H(10, 2024).H(12, 21));
        var current = g.New(24).I(8, FakeGame.Date(2025, 3, 1)).I(12, 10).Q(16, ((Obj)kind).A);
        var player = g.New(0x128);
        var list = g.Pointers(((Obj)current).A);
        player.Q(0x118, list).Q(0x120, list + 8);

        var injuries = InjuryHistory.Read(g.Game, new Dictionary<int, int> { [1] = 1001 }, new Dictionary<int, ulong> { [1001] = ((Obj)player).A });

        // The current injury comes from the player's one-element pointer list and is expected
        // last, flagged true. It takes its name through the kind object of index 4.
        Assert.Equal([new("2024-02-03", 21, "Zerrung"), new SnapshotInjury("2025-03-01", 10, "Zerrung", true)], injuries[1001]);
    }

    [Fact]
    public void AwardHistory_places_by_entry_order_and_gives_team_awards_first_place()
    {
        var g = new FakeGame();
        g.New(56, "db::AWARD").I(8, 1).Q(48, g.Str("Spieler des Jahres"));
        g.New(56, "db::AWARD").I(8, 2).Q(48, g.Str("Elf des Jahres"));
        g.Lists("award_year_hist_ls", [0, 82]);
        static Bin Award(int year, int award, params int[] people)
        {
            var b = new Bin(4 + 26 * people.Length).H(0, year).H(2, award);
            for (int i = 0; i < people.Length; i++) b.I(4 + 26 * i, people[i]);
            return b;
        }
        Files.Write(AwardHistory.File, 8, Award(2024, 1, 7, 8, 501), Award(2024, 2, 8, 501));

        var awards = AwardHistory.Read(g.Game, new Dictionary<int, int> { [501] = 1001 });

        // Player 501 sits third in award 1 and gets place 3. In award 2 he sits second yet is
        // expected at place 1, which is the first place the test name gives team awards.
        Assert.Equal([new("Elf des Jahres", 2024, 1), new SnapshotAward("Spieler des Jahres", 2024, 3)], awards[1001]);
    }

    [Fact]
    public void ManagerCareer_pairs_spells_and_takes_the_record_that_starts_within_a_week()
    {
        var g = new FakeGame();
        Obj Team(int index, int id) => (Obj)g.New(16, "db::TEAM").I(8, index).I(12, id);
        Obj a = Team(20, 100), b = Team(22, 200), nation = Team(90, 7);
        nation.Q(0, g.Class("db::NATIONAL_TEAM"));
        var person = g.New(16).I(8, 77);
        g.Singleton(Promises.GameSingleton, ((Obj)g.New(32).I(0x10, FakeGame.Date(2025, 8, 1))).A);
        void Event(Obj team, DateTime day, int status) =>
            g.New(72, "MANAGER_CAREER_TIMELINE_EVENT").Q(24, ((Obj)person).A).Q(32, team.A).I(40, FakeGame.Date(day.Year, day.Month, day.Day)).I(44, status);
        Event(a, new(2020, 7, 1), 5);
        Event(nation, new(2021, 3, 1), 5);
        Event(a, new(2022, 6, 30), 6);
        Event(b, new(2022, 7, 1), 5);
        Event(b, new(2023, 1, 1), 6);
        Event(b, new(2023, 2, 1), 6);
        // The record for person 77 starts on 2020-07-05, four days after the spell at team a
        // begins, so only that spell is expected to carry Won 40. The record for person 12 is not
        // used.
        Files.Write(ManagerCareer.ManagerHistoryFile, 8, new Bin(31).I(0, 77).I(4, FakeGame.Date(2020, 7, 5)).H(20, 40).H(22, 20).H(24, 16),
            new Bin(31).I(0, 12).I(4, FakeGame.Date(2022, 7, 1)).H(20, 9));
        // Team 20 sits at offset 8 in the 2022 record and at offset 12 in the 2023 record. Only
        // the 2022 record is expected as an honour, at place 1 and club 100.
        Files.Write(ManagerCareer.CompHistoryFile, 8, new Bin(55).I(0, 3).H(4, 2022).I(8, 20).H(51, FakeGame.Date(2022, 5, 20) & 0xFFFF).H(53, 2022),
            new Bin(55).I(0, 3).H(4, 2023).I(12, 20).H(51, FakeGame.Date(2023, 5, 20) & 0xFFFF).H(53, 2023));

        var career = ManagerCareer.Read(g.Game, ((Obj)person).A, new Dictionary<ulong, int> { [a.A] = 100, [b.A] = 200 }, new Dictionary<int, int> { [3] = 5 });

        // The national spell has no closing event, so it keeps a null end. The second closing
        // event for team b leaves that spell's end at 2023-01-01.
        Assert.Equal(new (string, string, int?, int?, int?)[] { ("2020-07-01", "2022-06-30", 100, null, 40), ("2021-03-01", null!, null, 7, null), ("2022-07-01", "2023-01-01", 200, null, null) },
            career.Stations.Select(s => (s.Start, s.End, s.Club, s.Nation, s.Won)));
        var honour = Assert.Single(career.Honours);
        Assert.Equal((5, 2022, "2022-05-20", 100, 1), (honour.Competition, honour.Year, honour.Date, honour.Club, honour.Place));
        Assert.Equal(6, career.Events.Count);
    }

    [Fact]
    public void LeagueHistory_finds_the_list_of_a_club_by_its_finishes()
    {
        var g = new FakeGame();
        // Before the named list is set up, the lookup finds nothing and returns zeros.
        Assert.Equal((0UL, 0L), LeagueHistory.FindLists(g.Game.Memory, "tc_league_history_ls"));
        g.Lists("tc_league_history_ls", [0, 48], [24]);
        var (lists, count) = LeagueHistory.FindLists(g.Game.Memory, "tc_league_history_ls");
        var all = LeagueHistory.ReadAll(g.Game.Memory, lists, count);
        Bin Row(int year, int place, int points) => new Bin(24).H(0, year).H(2, 3).H(4, place).H(6, 12).H(20, points);
        var file = Files.Contents(Row(2023, 4, 40), Row(2023, 1, 60), Row(2024, 2, 55));

        // List 0 was given offsets 0 and 48, which are the first and third 24-byte rows, so it
        // matches the 2023 fourth place and the 2024 second place. List 1 holds the 2023 first
        // place, and no list holds a 2023 second place, which gives -1.
        Assert.Equal(0, LeagueHistory.FindClubList(all, file, [(2023, 3, 4), (2024, 2, 2)]));
        Assert.Equal(1, LeagueHistory.FindClubList(all, file, [(2023, 3, 1)]));
        Assert.Equal(-1, LeagueHistory.FindClubList(all, file, [(2023, 3, 2)]));
        var table = Assert.Single(LeagueHistory.Tables(all, file, new() { [0] = 100 }, [(2023, 3)], new Dictionary<int, int> { [3] = 5 }));
        // Only list 0 is mapped to a club, so only its fourth-place row carries club 100.
        Assert.Equal(new (int, int?)[] { (1, null), (4, 100) }, table.Rows.Select(r => (r.Position, r.Club)));
        Assert.Equal([2023, 2024], LeagueHistory.Seasons(all[0], file, new Dictionary<int, int>()).Select(s => s.Year));
    }
}
