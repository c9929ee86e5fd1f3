/*
 * Builds leaderboard data from a running game's memory plus its on-disk history file. LeagueStats
 * merges season rows read from fixed-size history records with the live current-season stats block
 * on each player object. It keeps one row per player, competition, season and club, then groups
 * the rows by competition and season and keeps the leaders. BigTransfers reads the transfer store
 * and joins each season's biggest fees with every move of high-ability players. Both methods turn
 * row indexes into ids through dictionaries built from the snapshot, and both count a season as
 * starting in July.
 */
using System.IO;

namespace Belvevik;

/// <summary>
/// Player-career leaderboards: every real player's season-by-season stats from FM's own
/// history store, one row per (player, league, season, club). The volume table is parsed
/// once here and the live current-season stats are added on top.
/// </summary>
public static class WorldStats
{
    /// <summary>
    /// History records are 152 bytes each and follow an 8-byte file header, so an offset from a
    /// player's list is only used when it is a multiple of RecordSize.
    /// </summary>
    private const int RecordSize = 152;
    private const int Header = 8;

    /// <summary>Per-league, per-season star ranking: goals/assists/mean-rating/POTM, top N each.</summary>
    public static List<SnapshotLeagueStats> LeagueStats(ObdetixEditor.Core.Game.FmGame game,
        JourneySnapshot full, HashSet<int> careerLeagues, int top = 5, int careerTop = 20)
    {
        var mem = game.Memory;
        // row index -> FM id maps.
        var teamClub = full.Clubs.SelectMany(c => c.Teams.Select(t => (t.Index, c.Id)))
            .DistinctBy(t => t.Index).ToDictionary(t => t.Index, t => t.Id);
        var compOfIndex = full.Competitions.DistinctBy(c => c.Index).ToDictionary(c => c.Index, c => c.Id);
        var names = full.Players.DistinctBy(p => p.Id).ToDictionary(p => p.Id, p => p.Name);
        var today = ObdetixEditor.Core.Game.Model.Promises.Today(game);
        if (today == null || !today.Value.IsValid) return new();
        // Months before July belong to the season that began the year before: March 2025 gives
        // 2024, September 2025 gives 2025.
        int current = today.Value.Year - (today.Value.ToDateTime().Month < 7 ? 1 : 0);

        var rows = new Dictionary<(int player, int comp, int year, int? club), SnapshotStatRow>();
        void Put(int player, int comp, int year, int? club, int apps, int goals, int assists, int rating, int potm, int minutes)
        {
            // Rows with no appearances are dropped. Competitions outside careerLeagues keep only
            // the current and previous season; with current 2024, a 2023 row stays and a 2022 row
            // is dropped.
            if (apps == 0 || (!careerLeagues.Contains(comp) && year < current - 1)) return;
            var key = (player, comp, year, club);
            // A duplicate key replaces the stored row only with strictly more appearances, so the
            // live block overrides a history row only when it is further along.
            if (rows.TryGetValue(key, out var ex) && ex.Apps >= apps) return;   // existing is complete
            rows[key] = new SnapshotStatRow(player, names.GetValueOrDefault(player, "?"), club, apps, goals, assists, rating, potm, minutes);
        }

        // 1) the volume table: every season's play since history began. Only players with a
        //    history list are walked, and their records are read in file order.
        ulong manager = game.Singleton("PLAYER_STATS_MANAGER");
        // The pointer chain runs manager+32, then container, then root, and root+120 and root+128
        // bound an array of 24-byte entries. If any read fails or the file is absent, this step is
        // skipped and only live stats remain.
        if (manager != 0
            && mem.TryRead<ulong>(manager + 32, out var container)
            && mem.TryRead<ulong>(container, out var root)
            && mem.TryRead<ulong>(root + 120, out var begin)
            && mem.TryRead<ulong>(root + 128, out var end) && end > begin
            && File.Exists(PlayerSeasons.HistoryFile))
        {
            // A span of 2400 bytes, for example, gives 100 entries; list indexes outside that
            // range are ignored.
            long players = (long)(end - begin) / 24;
            var wanted = new List<(uint file, int player)>();
            foreach (var (idx, playerId) in full.PlayerLists)
            {
                if (idx < 0 || idx >= players) continue;
                ulong meta = begin + (ulong)idx * 24;
                // Each entry's first two words bound a buffer of 4-byte history offsets; empty
                // lists and lists over 16384 bytes (4096 offsets) are skipped.
                if (!mem.TryRead<ulong>(meta, out var first)
                    || !mem.TryRead<ulong>(meta + 8, out var last)
                    || last <= first || last - first > 16384) continue;
                var buf = new byte[last - first];
                if (!mem.TryRead(first, buf)) continue;
                for (int j = 0; j + 4 <= buf.Length; j += 4)
                    wanted.Add((BitConverter.ToUInt32(buf, j), playerId));
            }
            wanted.Sort((a, b) => a.file.CompareTo(b.file));   // file-sequential reads
            using var fs = new FileStream(PlayerSeasons.HistoryFile, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20);
            var rec = new byte[RecordSize];
            foreach (var (file, player) in wanted)
            {
                // The whole record must lie inside the file, or ReadExactly below would throw.
                if (file % RecordSize != 0 || Header + file + RecordSize > fs.Length) continue;
                fs.Position = Header + file;
                fs.ReadExactly(rec);
                if (rec[31] != 1) continue;
                // Record layout as read here: team index at 1, competition index at 5, year at 11,
                // rating total at 13, minutes at 15, and appearances, goals, assists and
                // player-of-the-match count in bytes 26 to 29.
                int team = BitConverter.ToInt32(rec, 1);
                int year = BitConverter.ToUInt16(rec, 11);
                if (team < 0 || year < 1900 || !compOfIndex.TryGetValue(BitConverter.ToUInt16(rec, 5), out int comp)) continue;
                // An unknown team index keeps the row with a null club, which is a separate key
                // from the same season under a known club.
                int? club = teamClub.TryGetValue(team, out int cl) ? cl : null;
                Put(player, comp, year, club, rec[26], rec[27], rec[28], BitConverter.ToUInt16(rec, 13), rec[29], BitConverter.ToUInt16(rec, 15));
            }
        }

        // 2) current season: the live stats block on each player object.
        var leagueOf = full.Clubs.DistinctBy(c => c.Id).ToDictionary(c => c.Id, c => c.League);
        var playerClub = full.Players.DistinctBy(p => p.Id).ToDictionary(p => p.Id, p => p.Club);
        var stats = new byte[32];
        foreach (var (player, obj) in full.PlayerObjects)
        {
            // Live stats sit behind the pointer at obj+264: the team index at +100 and a pointer
            // at +40 to a 32-byte counter block.
            if (!mem.TryRead<ulong>(obj + 264, out var stat) || stat == 0) continue;
            if (!mem.TryRead(stat + 100, out int team)) continue;
            if (!mem.TryRead(stat + 32 + 8, out ulong sp) || sp == 0 || !mem.TryRead(sp, stats)) continue;
            // When the team index is unmatched, the player's listed club is used instead; players
            // with no club, or whose club has no league, are skipped.
            int? club = teamClub.TryGetValue(team, out int cl) ? cl : playerClub.GetValueOrDefault(player);
            if (club == null || leagueOf.GetValueOrDefault(club.Value) is not int comp) continue;
            Put(player, comp, current, club, stats[14], stats[15], stats[16], BitConverter.ToUInt16(stats, 8), stats[20], BitConverter.ToUInt16(stats, 10));
        }

        // 3) group by competition and season (careerTop for the headline competitions, top for the rest).
        var result = new List<SnapshotLeagueStats>();
        // Keys and Values of an unmodified Dictionary enumerate in the same order, so zipping them
        // pairs each row with its own key.
        foreach (var group in rows.Values.Zip(rows.Keys, (r, k) => (r, k)).GroupBy(x => (x.k.comp, x.k.year)))
        {
            var rs = group.Select(x => x.r).ToList();
            int take = careerLeagues.Contains(group.Key.comp) ? careerTop : top;
            int maxApps = rs.Max(r => r.Apps);
            // A set, so a row that leads several categories is listed only once.
            var keep = new HashSet<SnapshotStatRow>();
            keep.UnionWith(rs.Where(r => r.Goals > 0).OrderByDescending(r => r.Goals).Take(take));
            keep.UnionWith(rs.Where(r => r.Assists > 0).OrderByDescending(r => r.Assists).Take(take));
            // Average rating is the rating total divided by appearances, and only counts with at
            // least max(3, maxApps/3) games: 38 gives 12, 6 gives 3.
            keep.UnionWith(rs.Where(r => r.Apps >= Math.Max(3, maxApps / 3)).OrderByDescending(r => (double)r.Rating / r.Apps).Take(take));
            keep.UnionWith(rs.Where(r => r.PlayerOfMatch > 0).OrderByDescending(r => r.PlayerOfMatch).Take(take));
            // Output rows are plain arrays in a fixed column order, sorted by goals.
            result.Add(new SnapshotLeagueStats(group.Key.comp, group.Key.year,
                keep.OrderByDescending(r => r.Goals).Select(r => new object[] { r.Player, r.Name, r.Club, r.Apps, r.Goals, r.Assists, r.Rating, r.PlayerOfMatch, r.Minutes }).ToList()));
        }
        return result;
    }

    /// <summary>Big transfers from FM's own transfer store: each season's top fee-paying
    /// permanent moves, plus every move of a player at or above the star ability.</summary>
    public static List<SnapshotBigTransfer> BigTransfers(JourneySnapshot full, int perSeason = 60, int stars = 150)
    {
        var teamClub = full.Clubs.SelectMany(c => c.Teams.Select(t => (t.Index, c.Id)))
            .DistinctBy(t => t.Index).ToDictionary(t => t.Index, t => t.Id);
        var rowPlayer = full.Players.DistinctBy(p => p.Index).ToDictionary(p => p.Index, p => p.Id);
        var players = full.Players.DistinctBy(p => p.Id).ToDictionary(p => p.Id);
        var all = Transfers.Read(rowPlayer, teamClub)
            .SelectMany(kv => kv.Value.Select(t => (player: players[kv.Key], t)))
            .Where(x => x.t.From != x.t.To).ToList();
        // Fee-paying permanent moves are grouped by season, and the perSeason biggest are kept.
        // Every move by a player at or above stars is added, Distinct drops tuples found in both
        // sets, and the result is ordered by date.
        return all.Where(x => !x.t.Loan && x.t.Fee > 0).GroupBy(x => SeasonYear(x.t.Date))
                .SelectMany(g => g.OrderByDescending(x => x.t.Fee).Take(perSeason))
            .Concat(all.Where(x => x.player.CurrentAbility >= stars))
            .Distinct()
            .OrderBy(x => x.t.Date).Select(x => new SnapshotBigTransfer(x.t.Date, x.player.Id, x.player.Name, x.t.From, x.t.To, x.t.Fee, x.t.Loan, x.player.CurrentAbility, x.player.DateOfBirth)).ToList();

        // Same July season boundary as LeagueStats: a move dated January 2023 counts toward the
        // 2022 season.
        static int SeasonYear(string date)
        {
            var d = DateTime.Parse(date);
            return d.Month < 7 ? d.Year - 1 : d.Year;
        }
    }
}
