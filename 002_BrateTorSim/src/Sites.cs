using System.Linq;

namespace BrateTor.Sim;

/// <summary>How a site's land is worked, read off <see cref="Map.Sector"/>.</summary>
public static class Sites
{
    /// <summary>The number of site kinds.</summary>
    public const int SectorCount = 3;

    /// <summary>The density every site is built at.</summary>
    public const Density BuiltAt = Density.Single;

    /// <summary>Which sector each site kind works.</summary>
    public static Sector SectorOf(SiteKind kind) => kind switch
    {
        SiteKind.Farmhouse => Sector.Farming,
        SiteKind.LumberCamp => Sector.Forestry,
        _ => Sector.Mining,
    };

    /// <summary>The site kind of a sector. The inverse of <see cref="SectorOf(SiteKind)"/>.</summary>
    public static SiteKind KindOf(Sector sector) => sector switch
    {
        Sector.Farming => SiteKind.Farmhouse,
        Sector.Forestry => SiteKind.LumberCamp,
        _ => SiteKind.MineHead,
    };

    /// <summary>
    /// Every sector but farming and forestry, General included, maps to deposits.
    /// </summary>
    public static Resource ResourceOf(Sector sector) => sector switch
    {
        Sector.Farming => Resource.Fertile,
        Sector.Forestry => Resource.Forest,
        _ => Resource.Deposits,
    };

    /// <summary>A site's sector, from the tile the site stands on.</summary>
    public static Sector SectorOf(Map map, Lot site) => (Sector)map.Sector[map.Index(site.X, site.Y)];

    /// <summary>The stock a tile offers a sector: trees for forestry, reserve for every other.</summary>
    public static byte Stock(Map map, int i, Sector sector) => sector == Sector.Forestry ? map.Trees[i] : map.Reserve[i];

    /// <summary>Sets one tile's stock for the sector.</summary>
    internal static void SetStock(Map map, int i, Sector sector, byte value)
    {
        if (sector == Sector.Forestry) map.Trees[i] = value;
        else map.Reserve[i] = value;
    }

    /// <summary>The corner of a site lot's footprint, scanning up and left from a tile.</summary>
    public static Tile? Corner(Map map, int x, int y)
    {
        if (!map.InBounds(x, y) || map.Zone[map.Index(x, y)] != (byte)Zone.Site) return null;
        // Walks left along the row, then up the column it reached. For a rectangular lot this
        // lands on its top-left corner.
        var id = map.Lot[map.Index(x, y)];
        while (x > 0 && map.Lot[map.Index(x - 1, y)] == id) x--;
        while (y > 0 && map.Lot[map.Index(x, y - 1)] == id) y--;
        return new Tile(x, y);
    }

    /// <summary>How many tiles of land a site tends.</summary>
    public static int Cap(Tuning t) => t.ZoneTiles;

    /// <summary>Which sector a tile calls for.</summary>
    public static Sector Match(Map map, int i) =>
        map.TreeKind[i] != 0 ? Sector.Forestry :
        map.Resource[i] == (byte)Resource.Fertile ? Sector.Farming :
        map.Resource[i] == (byte)Resource.Deposits ? Sector.Mining : Sector.General;

    /// <summary>Whether a tile calls for a sector: <see cref="Match"/>, and <see cref="Stock"/> left.</summary>
    public static bool Suits(Map map, int i, Sector sector) => Match(map, i) == sector && Stock(map, i, sector) != 0;

    /// <summary>Extends a site's reach to take a claimed tile: the reach is the tiles' bounding box, corners included.</summary>
    public static void Extend(Map map, Lot site, int i)
    {
        var x = i % map.Width;
        var y = i / map.Width;
        var reach = Bounds(site);
        var left = Math.Min(reach.X, x);
        var top = Math.Min(reach.Y, y);
        // The reach is half-open. Reach (2,3,4,1) taking tile (7,5) gives left 2, top 3, right 8,
        // bottom 6, so Rect(2,3,6,3).
        var right = Math.Max(reach.X + reach.W, x + 1);
        var bottom = Math.Max(reach.Y + reach.H, y + 1);
        site.Reach = new Rect(left, top, right - left, bottom - top);
    }

    /// <summary>Recomputes every site's reach: the footprint, plus whatever each lot went on to claim.</summary>
    public static void RebuildReach(Map map, LotTable lots)
    {
        // Resetting to the footprint first lets a reach shrink once tiles are no longer claimed;
        // the tile loop then grows it again.
        foreach (var lot in lots.All)
            if (lot.Zone == Zone.Site) lot.Reach = new Rect(lot.X, lot.Y, lot.W, lot.H);

        for (var i = 0; i < map.TileCount; i++)
            if (map.Claim[i] != 0 && lots.TryGet(map.Claim[i], out var site)) Extend(map, site, i);
    }

    /// <summary>
    /// The site's reach, or its footprint while no reach is set.
    /// </summary>
    private static Rect Bounds(Lot site) =>
        site.Reach.W > 0 ? site.Reach : new Rect(site.X, site.Y, site.W, site.H);

    /// <summary>Every tile on the site's claim, nearest its site first, ties broken by tile index.</summary>
    public static List<int> ClaimOf(Map map, Lot site, Tuning t)
    {
        var tiles = new List<int>();
        Scan(map, site, t, tiles.Add);
        SortByDistance(map, tiles, site.X, site.Y, site.W);
        return tiles;
    }

    /// <summary>How many tiles on the claim already hold a purpose.</summary>
    public static int Worked(Map map, Lot site, Tuning t)
    {
        var n = 0;
        // Any nonzero sector counts, not only the site's own.
        Scan(map, site, t, i => { if (map.Sector[i] != 0) n++; });
        return n;
    }

    /// <summary>Jobs at the site's claim — <see cref="Tuning.SiteJobs"/> per worked tile, halved without power.</summary>
    public static int Jobs(Map map, Lot site, Tuning t) => JobsFor(map, site, Worked(map, site, t), t);

    /// <summary>
    /// The jobs <paramref name="worked"/> tiles would give.
    /// </summary>
    public static int JobsFor(Map map, Lot site, int worked, Tuning t)
    {
        // The cast truncates and the unpowered half uses integer division. With 5 tiles at 1.5
        // jobs each, 7.5 becomes 7, and 3 without power.
        var j = (int)(worked * t.SiteJobs[Sectors.Index(SectorOf(map, site))]);
        return map.Powered[map.Index(site.X, site.Y)] == 0 ? j / 2 : j;
    }

    /// <summary>
    /// The jobs a road-connected site could still add: the jobs of its worked tiles plus the
    /// unworked tiles it could still put to work, less the jobs it already has. Zero off the road.
    /// </summary>
    public static int RoomJobs(Map map, Lot site, Tuning t)
    {
        if (map.RoadAccess[map.Index(site.X, site.Y)] == 0) return 0;

        var sector = SectorOf(map, site);
        var renewable = Renewable(sector);
        var worked = 0;
        var fallow = 0;
        Scan(map, site, t, i =>
        {
            // Renewable sectors count spent unworked tiles too, since WorkNearest takes them;
            // mining counts only tiles with stock.
            if (map.Sector[i] != 0) worked++;
            else if (renewable || Stock(map, i, sector) != 0) fallow++;
        });
        // Taking a difference applies truncation and halving to the total. With 1 worked, 1 fallow
        // and 1.5 jobs per tile, the result is 3 - 1 = 2, where JobsFor(1) alone gives 1.
        return JobsFor(map, site, worked + fallow, t) - JobsFor(map, site, worked, t);
    }

    /// <summary>The electricity a site draws: <see cref="Tuning.SiteKw"/> per worked tile.</summary>
    public static long Draw(Map map, Lot site, Tuning t) => Worked(map, site, t) * 1000L * t.SiteKw[Sectors.Index(SectorOf(map, site))];

    /// <summary>How many claim tiles still hold stock for the site's sector.</summary>
    public static int TilesLeft(Map map, Lot site, Tuning t)
    {
        var sector = SectorOf(map, site);
        var left = 0;
        Scan(map, site, t, i => { if (Stock(map, i, sector) != 0) left++; });
        return left;
    }

    /// <summary>Whether the sector's stock replenishes — mining is finite; farming and forestry are renewable.</summary>
    public static bool Renewable(Sector sector) => sector != Sector.Mining;

    /// <summary>True when a finite sector's claim has no stock left at all.</summary>
    public static bool Exhausted(Map map, Lot site, Tuning t) =>
        !Renewable(SectorOf(map, site)) && TilesLeft(map, site, t) == 0 && ClaimOf(map, site, t).Count > 0;

    /// <summary>
    /// The useful life of a mine, in years, drawn between the tuning's bounds.
    /// </summary>
    /// <remarks>
    /// A pure function of the seed and the site, so it survives a save and never differs
    /// between two queries.
    /// </remarks>
    public static double MineLife(uint seed, ushort siteId, Tuning t)
    {
        // uint arithmetic wraps, so the mix stays within 32 bits.
        var h = seed * 0x9E3779B9u ^ siteId * 0x85EBCA6Bu;
        h ^= h >> 16; h *= 0x7FEB352D; h ^= h >> 15; h *= 0x846CA68B; h ^= h >> 16;
        // h / 2^32 lies in [0, 1), so the life lies in [MineLifeMin, MineLifeMax).
        return t.MineLifeMin + (t.MineLifeMax - t.MineLifeMin) * (h / 4_294_967_296.0);
    }

    /// <summary>
    /// How far a tile of rank <paramref name="rank"/> among <paramref name="count"/> may be
    /// drawn down before it runs dry: a linear ramp from the site's life down by
    /// <see cref="Tuning.MineWindDown"/>, at the mining draw rate, capped at 255.
    /// </summary>
    public static int TileLife(double life, int rank, int count, Tuning t)
    {
        var m = Sectors.Index(Sector.Mining);
        var draw = t.SiteDraw[m];
        var months = t.SiteDrawMonths[m];
        // 255 is reached only by a tile already at zero, which RunDry skips, so without a draw no
        // tile runs dry.
        if (draw <= 0 || months <= 0) return byte.MaxValue;
        // Rank 0 keeps the full life and the last rank loses the whole wind-down. With life 10,
        // wind-down 4, 5 tiles and rank 2, that is 10 - 4·2/4 = 8 years.
        var last = life - (count > 1 ? t.MineWindDown * rank / (count - 1) : 0.0);
        // Rounded, never floored, and never fewer than one draw.
        var falls = Math.Max(1, (int)Math.Round(last * 12.0 / months));
        // 8 years at a 3-month cadence is 32 draws; at draw 5 that is depth 160. The long product
        // is capped before the int cast.
        return (int)Math.Min(255, falls * (long)draw);
    }

    /// <summary>Empties every tile drawn down past its ramp depth. Returns whether any tile changed.</summary>
    internal static bool RunDry(Map map, Lot site, List<int> claim, uint seed, Tuning t)
    {
        var life = MineLife(seed, site.Id, t);
        var changed = false;
        for (var r = 0; r < claim.Count; r++)
        {
            var i = claim[r];
            if (map.Reserve[i] == 0) continue;
            var target = TileLife(life, r, claim.Count, t);
            // The depth drawn is measured from full (255). Reserve 100 means 155 drawn, short of a
            // target of 160. Ranks are claim positions, so the claim must come in ClaimOf order.
            if (byte.MaxValue - map.Reserve[i] >= target) { map.Reserve[i] = 0; changed = true; }
        }
        return changed;
    }

    /// <summary>How many months a claimed mine still has in it.</summary>
    /// <remarks>
    /// The same figures <see cref="RunDry"/> works, in closed form. <c>0.0</c> when mining draws nothing.
    /// </remarks>
    public static double MineMonthsLeft(Map map, Lot site, uint seed, Tuning t)
    {
        var m = Sectors.Index(Sector.Mining);
        var draw = t.SiteDraw[m];
        var months = t.SiteDrawMonths[m];
        if (draw <= 0 || months <= 0) return 0.0;
        // Ranks come from the same ClaimOf order that UseReserves passes to RunDry, so both
        // compute the same targets.
        var claim = ClaimOf(map, site, t);
        var life = MineLife(seed, site.Id, t);
        var longest = 0;
        for (var r = 0; r < claim.Count; r++)
        {
            var i = claim[r];
            if (map.Reserve[i] == 0) continue;
            longest = Math.Max(longest, TileLife(life, r, claim.Count, t) - (byte.MaxValue - map.Reserve[i]));
        }
        // Remaining depth 12 at draw 5 needs 3 draws; at a 3-month cadence that is 9 months. An
        // empty or spent claim gives 0.
        return Math.Ceiling(Math.Max(0, longest) / (double)draw) * months;
    }

    /// <summary>The claim's mean <see cref="Map.Pollution"/>.</summary>
    public static double MeanPollution(Map map, Lot site, Tuning t)
    {
        var n = 0;
        long sum = 0;
        Scan(map, site, t, i => { n++; sum += map.Pollution[i]; });
        return n == 0 ? 0.0 : (double)sum / n;
    }

    /// <summary>
    /// Puts up to <paramref name="count"/> of the site's unworked tiles to work, nearest its
    /// site first. Tiles that still hold stock go first; renewable sectors then take spent
    /// tiles too.
    /// </summary>
    /// <remarks>
    /// Reports <c>false</c> when nothing was put to work.
    /// </remarks>
    public static bool WorkNearest(Map map, Lot site, int count, Tuning t)
    {
        var sector = (byte)SectorOf(map, site);
        var left = count;
        var tiles = ClaimOf(map, site, t);
        // The first pass skips spent tiles and the second skips stocked ones, so stocked tiles go
        // first. Mining runs only the first pass.
        foreach (var stockedPass in Renewable((Sector)sector) ? new[] { false, true } : [false])
            foreach (var i in tiles)
            {
                if (left == 0) break;
                if (map.Sector[i] != 0) continue;
                if ((Stock(map, i, (Sector)sector) != 0) == stockedPass) continue;
                map.Sector[i] = sector;
                left--;
            }
        // A count of zero, or a claim with nothing left to take, reports false.
        return left != count;
    }

    /// <summary>Puts every tile of the claim to work. Returns whether any tile changed.</summary>
    public static bool WorkAll(Map map, Lot site, Tuning t) => WorkNearest(map, site, int.MaxValue, t);

    /// <summary>
    /// How many worked tiles the given workers staff: all of them at full strength, a
    /// proportional share, rounded up, otherwise.
    /// </summary>
    public static int Staffed(Map map, Lot site, int workers, Tuning t)
    {
        var worked = Worked(map, site, t);
        var needed = Jobs(map, site, t);
        // Needed halves without power, so half the jobs' worth of workers then staffs every worked
        // tile.
        if (needed <= 0 || workers <= 0) return 0;
        if (workers >= needed) return worked;
        // With 10 worked tiles, 15 jobs and 4 workers, ceil(40 / 15) gives 3 staffed tiles.
        return (int)Math.Ceiling((double)worked * workers / needed);
    }

    /// <summary>Visits every tile on the site's claim, found by scanning its reach once.</summary>
    private static void Scan(Map map, Lot site, Tuning t, Action<int> visit)
    {
        // The reach is clipped to the map, and tiles are visited in row order. Only tiles claimed
        // by this site's id are visited.
        var reach = Bounds(site);
        for (var y = Math.Max(0, reach.Y); y < Math.Min(map.Height, reach.Y + reach.H); y++)
            for (var x = Math.Max(0, reach.X); x < Math.Min(map.Width, reach.X + reach.W); x++)
                if (map.Claim[map.Index(x, y)] == site.Id) visit(map.Index(x, y));
    }

    /// <summary>Sorts tiles nearest the site's centre first, breaking ties by tile index.</summary>
    /// <remarks>
    /// The key is the squared distance in half-tile units, so it stays an exact integer.
    /// </remarks>
    internal static void SortByDistance(Map map, List<int> tiles, int siteX, int siteY, int size)
    {
        // Doubled coordinates put both centres on integers. A site at x 4 with size 2 has mx 10,
        // so tiles x 4 and 5 give dx -1 and 1 and tie.
        var mx = 2 * siteX + size;
        var my = 2 * siteY + size;

        int Key(int i)
        {
            var dx = 2 * (i % map.Width) + 1 - mx;
            var dy = 2 * (i / map.Width) + 1 - my;
            return dx * dx + dy * dy;
        }

        // Breaking ties by index gives a fixed order, which RunDry's ranks depend on.
        tiles.Sort((a, b) => Key(a) != Key(b) ? Key(a).CompareTo(Key(b)) : a.CompareTo(b));
    }
}
