namespace BrateTor.Sim;

/// <summary>
/// Work for sites: putting claims to work, drawing stock down, and moving work off
/// spent tiles.
/// </summary>
public static class SitePass
{
    /// <summary>
    /// Puts every road-connected site's whole claim to work. Returns whether any tile changed.
    /// </summary>
    public static bool Run(Map map, LotTable lots, Tuning t, Development development)
    {
        if (!development.Allows(Zone.Site)) return false;
        var ran = false;
        foreach (var lot in lots.All)
        {
            if (lot.Zone != Zone.Site) continue;
            // Sites off the road are skipped here, so their claims are not put to work by this
            // pass.
            if (map.RoadAccess[map.Index(lot.X, lot.Y)] == 0) continue;
            // The |= does not short-circuit, so every site still runs.
            ran |= Sites.WorkAll(map, lot, t);
        }
        return ran;
    }

    /// <summary>
    /// Draws the staffed tiles of each site down on its sector's cadence, then moves work
    /// off spent tiles onto the nearest unworked tiles that still hold stock.
    /// </summary>
    /// <remarks>
    /// Returns whether any tile changed its sector; does nothing without a month.
    /// </remarks>
    public static bool UseReserves(Map map, LotTable lots, IReadOnlyDictionary<ushort, int> workers, Tuning t, long? month, uint seed)
    {
        // Without a month nothing runs, not even Forest.Grow.
        if (month is not { } now) return false;
        Forest.Grow(map, t);
        var any = false;
        foreach (var lot in lots.All)
        {
            if (lot.Zone != Zone.Site) continue;
            var sector = Sites.SectorOf(map, lot);
            var s = Sectors.Index(sector);
            var draw = t.SiteDraw[s];
            var months = t.SiteDrawMonths[s];
            if (draw == 0 || months <= 0) continue;
            // Draws happen only in months divisible by the cadence: with a cadence of 3, that is
            // months 0, 3, 6 and so on.
            if (now % months != 0) continue;

            var claim = Sites.ClaimOf(map, lot, t);
            // A site with no worker entry counts as unstaffed. Nothing is drawn, but spent tiles
            // still move.
            var staffed = Sites.Staffed(map, lot, workers.GetValueOrDefault(lot.Id), t);

            // Only the staffed tiles, nearest first, draw their stock down.
            foreach (var i in claim)
            {
                // Only worked tiles use up the staffed count, so the nearest worked tiles are the
                // ones drawn.
                if (staffed == 0) break;
                if (map.Sector[i] == 0) continue;
                staffed--;
                if (Sites.Stock(map, i, sector) != 0) Sites.SetStock(map, i, sector, (byte)Math.Max(Sites.Stock(map, i, sector) - draw, 0));
            }

            // This runs after the draws, so the current month's draw counts toward the ramp.
            if (!Sites.Renewable(sector)) Sites.RunDry(map, lot, claim, seed, t);

            // Each worked tile with no stock left moves to the nearest unworked tile that still has some.
            var next = 0;
            foreach (var i in claim)
            {
                if (map.Sector[i] == 0 || Sites.Stock(map, i, sector) != 0) continue;
                while (next < claim.Count && (map.Sector[claim[next]] != 0 || Sites.Stock(map, claim[next], sector) == 0)) next++;
                if (next == claim.Count)
                {
                    // Renewable sites keep their spent tiles worked.
                    if (Sites.Renewable(sector)) break;
                    // Mining with no stocked tile left drops the spent tile's work.
                    map.Sector[i] = 0;
                }
                else
                {
                    map.Sector[claim[next]] = (byte)sector;
                    map.Sector[i] = 0;
                }
                // This reports sector changes only; the stock draws and RunDry's result leave it
                // unset.
                any = true;
            }
        }
        return any;
    }
}

/// <summary>A zone target: a claim or a lot, by id.</summary>
public readonly record struct ZoneTarget(bool IsClaim, ushort Id);
