/*
 * Tests the save-file reader and the archives that read lineups, transfers and fixtures. Every
 * fact first builds a synthetic save with Files.Save, using zstd frames and byte records laid out
 * by Bin, and then checks what each reader keeps or drops. The constructor resets the temporary
 * home, so saves from one test never reach another.
 */
using System.Text;

namespace Belvevik.Tests;

/// <summary>The save and its archives: parts, line-ups, transfers and fixtures.</summary>
public class ArchiveTests
{
    /// <summary>
    /// Each fact gets an empty temporary home with the saves folder pointing into it.
    /// </summary>
    public ArchiveTests() => Files.Reset();

    [Fact]
    public void SaveFile_reads_its_parts_and_refuses_other_files()
    {
        // One part sits at the save's root and one sits in the rgman group, so both ways of
        // looking up a part are tested.
        var path = Files.Save("Karriere", ("", "transfer_man.dat", [1, 2, 3]), ("rgman", "fix_man.dat", [4, 5]));

        var save = new SaveFile(path);
        Assert.Equal("Karriere", save.Name);
        Assert.Equal(new byte[] { 1, 2, 3 }, save.Read("transfer_man.dat"));
        // A grouped part is addressed as its prefix, a slash, then its id.
        Assert.Equal(new byte[] { 4, 5 }, save.Read("rgman/fix_man.dat"));
        Assert.False(save.Has("match_stats_cfg.dat"));
        // Given a compressed frame and a length of 2, Unpack returns only the first two
        // decompressed bytes.
        Assert.Equal(new byte[] { 1, 2 }, SaveFile.Unpack(new ZstdSharp.Compressor().Wrap(new byte[] { 1, 2, 3 }).ToArray(), 2));

        // A file of 100 zero bytes has no directory at its end, so the constructor throws with
        // this message.
        File.WriteAllBytes(path, new byte[100]);
        Assert.Equal("Keine FM-Spielstanddatei.", Assert.Throws<InvalidDataException>(() => new SaveFile(path)).Message);
    }

    /// <summary>A line-up record: the date fields, two strings, the two sides, a run of the home
    /// side's 50-byte player entries claimed by the trailer, and the players' name records.</summary>
    static byte[] LineupRecord(int home, int away, int year, int day, params (int Id, int Slot, string Name)[] players)
    {
        // The head is 60 bytes: a float at 11, the year as 16 bits at 19 and the day byte at 24.
        // The lineup test below shows the byte at 24 being matched against a result's matchday.
        var b = new List<byte>(new Bin(60).F(11, 1f).H(19, year).B(24, day).Bytes);
        // Strings are written as an int32 byte count followed by the UTF-8 bytes.
        void Text(string s) { b.AddRange(BitConverter.GetBytes(Encoding.UTF8.GetByteCount(s))); b.AddRange(Encoding.UTF8.GetBytes(s)); }
        Text("Heim");
        Text("Gast");
        // Each side is an 11-byte block with its team id at offset 7.
        foreach (var side in new[] { home, away }) b.AddRange(new Bin(11).B(0, 3).B(1, 2).B(6, 2).I(7, side).Bytes);
        b.Add(2);
        foreach (var (id, slot, _) in players)
            b.AddRange(new Bin(50).I(0, id).B(24, 2).B(32, 2).B(42, 2).H(43, 1).H(45, 1).B(47, slot).B(49, 2).Bytes);
        // The trailer names the home team at offsets 4 and 9.
        b.AddRange(new Bin(64).B(3, 2).I(4, home).B(8, 2).I(9, home).Bytes);
        foreach (var (id, _, name) in players)
        {
            // Each name record carries the player id at 7, followed by the first name, the last
            // name and an empty third string.
            b.AddRange(new Bin(16).B(0, 11).B(1, 2).B(6, 2).I(7, id).B(11, 2).I(12, -1).Bytes);
            Text(name.Split(' ')[0]);
            Text(name.Split(' ')[1]);
            Text("");
        }
        // At least 64 zero bytes are added, and the record grows to 300 bytes when it is shorter.
        // For example, a 120-byte record gets 180 more bytes, while a 280-byte record gets 64.
        b.AddRange(new byte[Math.Max(64, 300 - b.Count)]);
        return [.. b];
    }

    [Fact]
    public void MatchArchive_gives_each_record_the_result_of_its_teams_and_matchday()
    {
        // Both players go on the home side, and the record's day byte is 8.
        var frame = new ZstdSharp.Compressor().Wrap(LineupRecord(100, 200, 2024, 8, (1001, 0, "Kari Hansen"), (1002, 1, "Ola Berg"))).ToArray();
        // The packet header takes the frame's length at offset 27, and the frame follows right
        // behind it.
        var packet = new Bin(44).Put(0, [5, 0, 0, 0, .. "pks_s"u8]).I(15, 1).I(27, frame.Length).Bytes;
        var path = Files.Save("Karriere", ("", MatchArchive.Part, [.. packet, .. frame]));
        // The results share the same teams and differ only in date and matchday.
        SnapshotResult Result(string date, int matchday) => new(date, 100, 200, 100, 200, 1, 0, null, null, 5, 2024, matchday, null, null);

        // Only the second result has matchday 8, so the lineup takes that result's date.
        var lineups = MatchArchive.Read(path, [Result("2024-08-10", 2), Result("2024-10-05", 8), Result("2024-10-06", 9)]);

        var lineup = Assert.Single(lineups);
        Assert.Equal("2024-10-05", lineup.Date);
        Assert.Equal(new[] { "Kari Hansen", "Ola Berg" }, lineup.Home.Select(p => p.Name));
        // No away player entries were written, so the away list is empty.
        Assert.Empty(lineup.Away);
        // Without a result of the same matchday, the record is dropped.
        Assert.Empty(MatchArchive.Read(path, [Result("2024-10-05", 7)]));
    }

    [Fact]
    public void TransferArchive_reads_checked_records_of_known_players()
    {
        // The team index at 69 is the selling side and the one at 8 the buying side; through the
        // map below they become club 100 and club 200. The fee is at 17 and the date at 80.
        static Bin Deal(int player, int date) => new Bin(90).Put(0, [0x02, 0x13, 0x00]).I(3, player).I(8, 22).I(17, 250_000)
            .B(29, 0x14).I(30, -1).B(37, 0x10).I(69, 20).I(80, date);
        // This deal differs only in its byte at 29, so it fails the record check and is skipped.
        var bad = Deal(501, FakeGame.Date(2024, 8, 1)).B(29, 0);
        // The third deal's player 501 is not in the map, and 8 zero bytes end the part.
        var path = Files.Save("Karriere", ("", TransferArchive.Part,
            [.. Deal(501, FakeGame.Date(2024, 7, 15)).Bytes, .. bad.Bytes, .. Deal(999, FakeGame.Date(2024, 7, 20)).Bytes, .. new byte[8]]));

        // The first map turns archive player ids into game ids; the second turns team indices into
        // clubs.
        var deals = TransferArchive.Read(path, new Dictionary<int, int> { [501] = 1001 }, new Dictionary<int, int> { [20] = 100, [22] = 200 });

        // Only the checked deal of the known player is left, keyed under one player.
        Assert.Equal(new SnapshotTransfer("2024-07-15", 100, 200, 250_000, false), Assert.Single(Assert.Single(deals).Value));
        // A save that does not exist yields an empty result, not an exception.
        Assert.Empty(TransferArchive.Read(Path.Combine(Files.Home, "fehlt.fm"), new Dictionary<int, int>(), new Dictionary<int, int>()));
    }

    [Fact]
    public void FixtureArchive_places_cup_ties_by_the_cup_history_and_needs_three_teams_for_a_league()
    {
        var cupDay = new DateTime(2024, 10, 30);
        // The tie lies in a frame behind random bytes, so its score starts about 700 bytes before the
        // end of the first chunk read, and 76 skipped rows carry its goal list past that end.
        var filler = new byte[130_363];
        // A fixed seed keeps the filler the same on every run, and random bytes barely compress,
        // so the frame stays large.
        new Random(7).NextBytes(filler);
        var path = Files.Save("Karriere", ("rgman", FixtureArchive.Part, [
            .. Files.Score(2, 0), .. Files.Fixture(20, 22, new DateTime(2024, 8, 10), 2024, 1),
            .. Files.Score(1, 1), .. Files.Fixture(22, 20, new DateTime(2024, 9, 14), 2024, 2),
            .. new ZstdSharp.Compressor().Wrap([.. filler,
                .. Files.Score(3, 1, [(501, true, 12, 0), (501, true, 30, 0), (601, true, 44, 0), (502, false, 80, 0), .. Enumerable.Repeat((0, true, 0, 4), 76)]),
                .. Files.Fixture(20, 23, cupDay, 2024, 0, stage: 2, round: 1, kind: 1), .. new byte[64]]).ToArray()]));
        // Each cup history record is 12 bytes: a team index at 0, a round id at 4 and two 16-bit
        // years at 8 and 10. Team 20 has one round this season and one the season before, and team
        // 99 has no entry in the team map.
        Files.Write(CupHistory.File, 8, new Bin(12).I(0, 20).I(4, 61).H(8, 2024).H(10, 2024), new Bin(12).I(0, 23).I(4, 61).H(8, 2024).H(10, 2024),
            new Bin(12).I(0, 20).I(4, 60).H(8, 2023).H(10, 2023), new Bin(12).I(0, 99).I(4, 61).H(8, 2024).H(10, 2024));
        var career = new SnapshotCareer([new("2024-07-01", "2025-05-01", 100, null, 100, null, null, null,
            [new(2025, 5, 1, 3, 2, 2, 0, 0, 3, 1, 6)])], [], []);
        // Team index 23 belongs to club 300 as its team 301; indices 20 and 22 are the first teams
        // of clubs 100 and 200.
        var teams = FixtureArchive.TeamsByIndex([new(100, 1, "", "", null, 5, [new(100, 20, "")]),
            new(200, 2, "", "", null, 5, [new(200, 22, "")]), new(300, 3, "", "", null, 5, [new(301, 23, "")])]);
        // Round ids map to a competition and a round name; the cup history's round 61 resolves to
        // competition 9.
        var rounds = new Dictionary<int, (int? Competition, string Name)> { [60] = (9, "Erste Runde"), [61] = (9, "Achtelfinale") };

        // Every team is given competition 5 by the lambda.
        var rows = FixtureArchive.Read(path, teams, career, "2025-05-01", _ => 5, rounds);

        // The two league fixtures involve only indices 20 and 22, which is fewer than the three
        // teams a league needs, so only the cup tie is left.
        var tie = Assert.Single(rows);
        // Index 20 resolves to club 100 at home and 23 to club 300 and team 301 away. Round 61
        // supplies the competition and the round name, and a cup tie has no matchday.
        Assert.Equal(("2024-10-30", 100, 300, 301, 9, "Achtelfinale", null), (tie.Date, tie.HomeClub, tie.AwayClub, tie.AwayTeam, tie.Competition, tie.RoundName, tie.Matchday));
        // Four goals are kept out of the 80 goal rows, which confirms the skipped rows beyond the
        // first chunk were read.
        Assert.Equal(4, tie.Goals?.Count);
        // RoundsOf returns entries only for the requested indices, so the record of team 99 is
        // left out.
        Assert.Equal(new[] { 20, 23 }, CupHistory.RoundsOf(new HashSet<int> { 20, 23 }).Keys.Order());

        // With no cup history of the user's team, the opponent's alone places the tie, without a round.
        Files.Write(CupHistory.File, 8, new Bin(12).I(0, 23).I(4, 61).H(8, 2024).H(10, 2024));
        // The tie still gets competition 9 from the opponent's record, but without the user's own
        // record its round name stays null.
        var placed = Assert.Single(FixtureArchive.Read(path, teams, career, "2025-05-01", _ => 5, rounds));
        Assert.Equal((9, null), (placed.Competition, placed.RoundName));
    }
}
