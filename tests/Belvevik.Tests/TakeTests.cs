/*
 * Builds a full fake game and save for one human manager and checks the snapshot stored from it.
 * BuildGame fills FakeGame memory, the history files and a save archive. The single test then
 * takes and stores a snapshot, loads it back, and compares the manager, career, clubs, players,
 * match, league table and stadium with the values set up there.
 */
using ObdetixEditor.Core.Game.Model;

namespace Belvevik.Tests;

public class TakeTests
{
    /// <summary>
    /// This is the date of the stored fixture, and the second fixture falls a week later.
    /// </summary>
    static readonly DateTime Match = new(2025, 3, 1);

    /// <summary>A human manager at Belvevik IL (first team and reserves) since 2024-07-01, Nordfjord FK in
    /// his league, two players, their match on 2025-03-01 at his stadium, and the game's history files
    /// with the 2024/25 season that his club won.</summary>
    internal static FakeGame BuildGame()
    {
        Files.Reset();
        var g = new FakeGame();
        // Names are picked by index: the manager's 1 and 2 give Ola Nordmann, and Kari's 3 and 4
        // give Kari Hansen.
        g.Names("", "Ola", "Nordmann", "Kari", "Hansen", "Per", "Berg");
        // This value is expected back as the snapshot's GameVersion.
        g.Singleton("VERSION", g.Str("26.1.0"));
        var nation = g.New(32, "db::NATION").I(8, 1).I(12, 7).Q(16, g.Str("Norwegen")).Q(24, g.Str("NOR"));
        var league = g.New(64, "db::COMPETITION").I(8, 3).I(12, 5).Q(16, g.Str("Eliteserien")).Q(24, g.Str("ES")).Q(32, ((Obj)nation).A);
        Obj Team(int index, int id, string label) => (Obj)g.New(32, "db::TEAM").I(8, index).I(12, id).Q(24, g.Str(label));
        Obj a1 = Team(20, 100, "1. Mannschaft"), a2 = Team(21, 101, "2. Mannschaft"), b1 = Team(22, 200, "1. Mannschaft");
        var stadium = g.New(128, "db::STADIUM").I(12, 300).Q(64, g.Str("Belvevik Arena"))
            .Q(96, ((Obj)g.New(40).Q(24, g.Str("Belvevik")).Q(32, ((Obj)nation).A)).A).F(112, 60.5f).F(116, 5.25f).I(124, 8000);
        Obj Club(int index, int id, string name, params Obj[] teams)
        {
            // The team pointer list is stored as two addresses, the second one 8 bytes per team
            // past the first.
            ulong list = g.Pointers(teams.Select(t => t.A).ToArray());
            return (Obj)g.New(112, "db::CLUB").I(8, index).I(12, id).Q(16, g.Str(name)).Q(24, g.Str(name[..3]))
                .Q(32, ((Obj)nation).A).Q(40, ((Obj)league).A).Q(48, list).Q(56, list + (ulong)teams.Length * 8);
        }
        Club(10, 100, "Belvevik IL", a1, a2).Q(64, ((Obj)stadium).A);
        Club(11, 200, "Nordfjord FK", b1);
        // Two 40-byte table rows for a1 and b1 are stored, like the team list, as a start address
        // and an end 80 bytes further on.
        var table = g.New(80).Q(0, a1.A).I(8, 20).I(12, 14).I(32, 45).Q(40, b1.A).I(48, 20).I(52, 12).I(72, 40);
        league.Q(48, ((Obj)table).A).Q(56, ((Obj)table).A + 80);

        // Players: Kari Hansen (index 501) at his first team, Per Berg (502) at Nordfjord.
        Obj Player(int index, int id, int first, Obj team) => (Obj)g.New(0x380, "db::PLAYER").I(8, index).I(12, id).I(16, first).I(20, first + 1)
            .I(24, FakeGame.Date(2000, 5, 17)).I(28, 120).I(32, 150).I(36, 2000).I(40, FakeGame.Date(2027, 6, 30)).I(44, 9).I(48, 185)
            .Q(64, ((Obj)nation).A).Q(72, team.A).Fill(80, 36, 12).H(0x200, 3).H(0x202, 1);
        // Kari, at the manager's first team, is the only player expected in the snapshot; Per is
        // not.
        var kari = Player(501, 1001, 3, a1).I(0x374, 0);
        Player(502, 2001, 5, b1).I(0x374, 1);
        var cell = g.New(32).H(8, 700).H(10, 900).B(14, 10).B(15, 4);
        kari.Q(0x108, ((Obj)g.New(0x68).Q(0x28, ((Obj)cell).A).I(0x64, 20)).A);
        g.StatsManager([0], [152]);
        var record = new Bin(152).I(1, 20).H(5, 3).H(11, 2024).H(13, 2100).H(15, 2400).B(26, 30).B(27, 12).B(28, 5).B(31, 1);
        // Kari's 2024 record at team 20 gives 30 apps and 12 goals. The test also expects a
        // current 2025 season with 10 apps.
        Files.Write(PlayerSeasons.HistoryFile, 8, record, new Bin(152).I(1, 22).H(5, 3).H(11, 2024).H(15, 900).B(26, 10).B(31, 1));

        // The manager: a staff object with its person part at 0x100; he took over on 2024-07-01.
        var me = (Obj)g.New(0x130, Staff.StaffClass).I(8, 4).I(12, 9001).I(16, Snapshot.HeadCoach).Q(24, g.Str("Cheftrainer")).Q(32, a1.A)
            .Q(0x100, g.Class(Staff.PersonClass)).I(0x108, 77).I(0x10C, 9001).I(0x110, 1).I(0x114, 2).I(0x118, FakeGame.Date(1980, 1, 1))
            .Q(0x120, ((Obj)nation).A);
        // The game singleton carries the date 2025-08-01, which names the stored file, and points
        // to the manager's person part.
        g.Singleton(Promises.GameSingleton, ((Obj)g.New(32).I(0x10, FakeGame.Date(2025, 8, 1)).Q(0x18, me.A + 0x100)).A);
        // This single timeline event is expected to open the only station, at club 100 on
        // 2024-07-01.
        g.New(72, "MANAGER_CAREER_TIMELINE_EVENT").Q(24, me.A + 0x100).Q(32, a1.A).I(40, FakeGame.Date(2024, 7, 1)).I(44, 5);

        // The match in memory: a scoreline and its fixture result, round and matchday.
        var round = g.New(48, "sicomps::ROUND").I(12, 40).Q(24, ((Obj)league).A);
        // A 2-1 scoreline between a1 and b1, expected as the home and away goals of the match.
        g.New(72, "db::SCORELINE").I(32, FakeGame.Date(2025, 3, 1)).Q(40, a1.A).Q(48, b1.A).B(56, 2).B(57, 1).B(62, 255).B(63, 255).B(66, 1);
        // Links the round of league 3 and stadium id 300, and the match is expected in competition
        // 5 at stadium 300.
        g.New(96, "sicomps::FIXTURE_RESULT").Q(8, a1.A).Q(16, b1.A).Q(32, ((Obj)round).A).Q(40, ((Obj)g.New(16).I(12, 22)).A)
            .I(48, 2024).I(76, FakeGame.Date(2025, 3, 1)).I(92, 300);

        // The save: its name in memory, and a fixture archive with the match's goals.
        g.Raw(System.Text.Encoding.UTF8.GetBytes("C:/Users/x/Documents/Sports Interactive/Football Manager 26/games/Karriere.fm\0"));
        // Two goals by 501 and one by 502 are followed by a 1-1 fixture a week later. Only the
        // first match is expected, and its 502 goal is expected without a player.
        Files.Save("Karriere", ("rgman", "fix_man.dat", [
            .. Files.Score(2, 1, (501, true, 10, 0), (501, true, 55, 0), (502, false, 70, 0)), .. Files.Fixture(20, 22, Match, 2024, 22),
            .. Files.Score(1, 1), .. Files.Fixture(99, 20, Match.AddDays(7), 2024, 23), .. new byte[64]]));

        // 2024/25: his club won the league (list 0), Nordfjord came second (list 1).
        g.Lists("tc_league_history_ls", [0], [24]);
        // List 0 is first in 2025 and list 1 second, so the table is expected to list club 100 and
        // then club 200.
        Files.Write(LeagueHistory.File, 8, new Bin(24).H(0, 2025).H(2, 3).H(4, 1).H(6, 2).H(8, 20).H(10, 14).H(16, 40).H(18, 20).H(20, 45),
            new Bin(24).H(0, 2025).H(2, 3).H(4, 2).H(6, 2).H(8, 20).H(10, 12).H(20, 40));
        Files.Write(ManagerCareer.CompHistoryFile, 8, new Bin(55).I(0, 3).H(4, 2025).I(8, 20).I(12, 22).I(16, -1)
            .H(51, FakeGame.Date(2025, 5, 20) & 0xFFFF).H(53, 2025));
        return g;
    }

    [Fact]
    public void TakeAndStore_writes_the_career_of_the_human_manager()
    {
        var game = BuildGame().Game;
        var steps = new List<string>();

        string file = JourneyStore.TakeAndStore(game, new Progress(steps));

        Assert.Equal(Path.Combine(JourneyStore.Root, "9001-Karriere", "2025-08-01.json.gz"), file);
        var s = Snapshot.Load(file);
        Assert.Equal(("Ola Nordmann", 100), (s.Manager!.Name, s.Manager.Club));
        Assert.Equal(("Karriere", "26.1.0"), (s.SaveName, s.GameVersion));
        var station = Assert.Single(s.Career!.Stations);
        Assert.Equal(("2024-07-01", 100, 100), (station.Start, station.Club, station.Team));
        Assert.Equal((2025, 5, 1), (station.Seasons![0].Year, station.Seasons[0].Competition, station.Seasons[0].Position));
        Assert.Equal(new[] { 100, 200 }, s.Clubs.Select(c => c.Id).Order());
        var kari = Assert.Single(s.Players);
        Assert.Equal(("Kari Hansen", 100, 3), (kari.Name, kari.Club, kari.Caps));
        Assert.Contains(kari.Seasons!, z => z.Year == 2024 && z.Team == 100 && z.Apps == 30 && z.Goals == 12);
        Assert.Contains(kari.Seasons!, z => z.Year == 2025 && z.Current == true && z.Apps == 10);
        var match = Assert.Single(s.Results);
        Assert.Equal(("2025-03-01", 100, 200, 2, 1, 300, 5), (match.Date, match.HomeClub, match.AwayClub, match.HomeGoals, match.AwayGoals, match.Stadium, match.Competition));
        Assert.Equal(new int?[] { 1001, 1001, null }, match.Goals!.Select(x => x.Player));
        var table = Assert.Single(s.LeagueTables);
        Assert.Equal((2025, 5), (table.Year, table.Competition));
        Assert.Equal(new int?[] { 100, 200 }, table.Rows.Select(r => r.Club));
        Assert.Equal(("Belvevik Arena", "Belvevik", 7, 8000), (s.Stadiums[0].Name, s.Stadiums[0].City, s.Stadiums[0].Nation, s.Stadiums[0].Capacity));
        // At least one of the reported progress steps must be Spieler ….
        Assert.Contains("Spieler …", steps);
    }

    /// <summary>
    /// Adds each reported step to the test's list, in the order reported.
    /// </summary>
    sealed class Progress(List<string> steps) : IProgress<string>
    {
        public void Report(string value) => steps.Add(value);
    }
}
