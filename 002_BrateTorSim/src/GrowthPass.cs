using static BrateTor.Sim.Density;
using static BrateTor.Sim.Zone;

namespace BrateTor.Sim;

/// <summary>New buildings: sampled zoned tiles plant a new lot where a placement fits and the
/// score is high enough; sampled lots are reclaimed when vacant, or vacated when their kind
/// declines. Only another lot's tiles bar the way (one is never torn down to make room).
///
/// A lot erodes once per draw (on the sampled tile), its chance divided by its area.
///
/// Every step before a draw is draw-free: `CanPlant`, `ScoreAt`.</summary>
public static class GrowthPass
{
    /// <summary>Kinds that produce goods.</summary>
    public static bool IsProduction(Zone zone) => zone is Manufacturing or Site;

    /// <summary>Per kind, the vacancy weight times the share of its structures that stand
    /// vacant.</summary>
    public static double[] VacancyPenalty(Census census, Tuning t)
    {
        // Indexed by each kind's Index(). A kind with no structures at all keeps a 0 penalty,
        // which also keeps the division below from dividing by zero.
        var penalty = new double[4];
        foreach (Zone zone in ZoneExtensions.Painted)
        {
            int built = census[zone], vacant = census.Vacancy(zone);
            // For example, a weight of 0.5 with a census of 30 and a vacancy of 10 gives 0.5 * 10
            // / 40 = 0.125.
            if (built + vacant > 0) penalty[zone.Index()] = t.VacancyWeight * vacant / (built + vacant);
        }
        return penalty;
    }

    /// <summary>Score a tile straight off the map: road access, demand, land value, pollution,
    /// power, vacancy and desirability. Land value and pollution are not read for the kinds
    /// judged on desirability.</summary>
    /// <param name="vacancy">Per-kind city-wide — none when vacancy isn't measured yet, so
    /// every vacancy reading comes out 0.</param>
    /// <param name="level">Wealth to judge a retail tile at; when none, a retail tile is scored
    /// at low and mid and the better one is kept.</param>
    public static GrowthScore Score(Map map, int i, double[] demand, Tuning t, double[]? vacancy = null, SectorDemand? sectors = null, Wealth? level = null)
    {
        // Retail picks its level by BuildWant, the same value planting tests against the grow
        // threshold.
        if (map.Zone[i] == (byte)Retail && level is null)
            return Better(Score(map, i, demand, t, vacancy, sectors, Wealth.Low), Score(map, i, demand, t, vacancy, sectors, Wealth.Mid), s => s.BuildWant, t);

        // Outside retail the wealth enters neither demand nor desirability. It only fills the
        // score's Level.
        Wealth wealth = level ?? default;
        var zone = (Zone)map.Zone[i];
        int k = zone.Index();
        bool carries = HoldsDesirability(zone);
        bool road = map.RoadAccess[i] != 0;
        double zoneDemand = ZoneDemand(zone, demand, sectors, wealth);
        // Land value maps 0..255 onto -w/2..+w/2. With a weight of 2, a value of 204 gives 2 *
        // (0.8 - 0.5) = 0.6.
        double land = carries ? 0 : t.LvWeight * (map.LandValue[i] / 255.0 - 0.5);
        // Pollution only subtracts: 0 when clean, down to the kind's full weight at 255.
        double pollution = carries ? 0 : -t.PollutionWeight[k] * map.Pollution[i] / 255.0;
        double unpowered = map.Powered[i] != 0 ? 0 : -t.UnpoweredPenalty;
        double vacancyTerm = -(vacancy is null ? 0 : vacancy[k]);
        // Manufacturing is the only tile kind judged on demand and power alone. Offices are the
        // only kind that needs positive demand.
        bool builds = zone == Manufacturing;
        bool offices = zone == Office;
        return new GrowthScore(road, zoneDemand, land, pollution, unpowered, vacancyTerm,
            builds, DesirabilityTerm(map, zone, i, t, wealth), offices, wealth);
    }

    /// <summary>Pick between the low and mid readings: the one that grows if only one does;
    /// if both grow, mid when its demand is higher; else the higher of the two.</summary>
    public static GrowthScore Better(GrowthScore low, GrowthScore mid, System.Func<GrowthScore, double> by, Tuning t)
    {
        // Both tests are strict, so a reading exactly at the threshold doesn't count as growing.
        bool lowGood = by(low) > t.GrowThreshold, midGood = by(mid) > t.GrowThreshold;
        if (lowGood != midGood) return midGood ? mid : low;       //  only one grows
        // On equal demand, low is kept.
        if (lowGood) return mid.Demand > low.Demand ? mid : low;  //  both grow: the one with more demand
        return by(mid) > by(low) ? mid : low;                     //  the fit's what's left
    }

    /// <summary>The lot's summary terms: road reaches it if any tile does, power off if any tile
    /// is, land value and pollution averaged over its tiles. A vacant retail lot is judged at
    /// the better of low and mid, an occupied one at the level it has; a site is scored by its
    /// sector.</summary>
    public static GrowthScore Score(Map map, Lot lot, double[] demand, Tuning t, double[]? vacancy = null, SectorDemand? sectors = null, Wealth? level = null)
    {
        // An occupied retail lot keeps its own level and only a vacant one picks. It picks by
        // Want, the value that reclaiming tests.
        if (lot.Zone == Retail && level is null)
            return LotTable.IsVacant(map, lot)
                ? Better(Score(map, lot, demand, t, vacancy, sectors, Wealth.Low), Score(map, lot, demand, t, vacancy, sectors, Wealth.Mid), s => s.Want, t)
                : Score(map, lot, demand, t, vacancy, sectors, lot.Level);
        Wealth wealth = level ?? default;
        if (lot.Zone == Site)
        {
            // A site reads road and power from its anchor tile only, not from every tile as the
            // other kinds do.
            int i = map.Index(lot.X, lot.Y);
            return SiteScore(Sites.SectorOf(map, lot), map.RoadAccess[i] != 0,
                map.Powered[i] != 0, Sites.MeanPollution(map, lot, t), t, sectors);
        }
        int k = lot.Zone.Index();
        // Road starts false and is ORed, so any tile gives it. Power starts true and is ANDed, so
        // every tile must have it.
        bool road = false, powered = true;
        double land = 0, pollution = 0;
        foreach (Tile tile in lot.Tiles())
        {
            int i = map.Index(tile.X, tile.Y);
            road |= map.RoadAccess[i] != 0;
            powered &= map.Powered[i] != 0;
            land += map.LandValue[i];
            pollution += map.Pollution[i];
        }
        // Averaged per tile: a 4-tile lot with values 100, 100, 200 and 200 reads 150.
        land /= lot.Area;
        pollution /= lot.Area;
        bool carries = HoldsDesirability(lot.Zone);
        double zoneDemand = ZoneDemand(lot.Zone, demand, sectors, wealth);
        double landTerm = carries ? 0 : t.LvWeight * (land / 255.0 - 0.5);
        double pollutionTerm = carries ? 0 : -t.PollutionWeight[k] * pollution / 255.0;
        double unpowered = powered ? 0 : -t.UnpoweredPenalty;
        double vacancyTerm = -(vacancy is null ? 0 : vacancy[k]);
        bool builds = lot.Zone == Manufacturing;
        bool offices = lot.Zone == Office;
        return new GrowthScore(road, zoneDemand, landTerm, pollutionTerm, unpowered, vacancyTerm,
            builds, DesirabilityTerm(map, lot.Zone, map.Index(lot.X, lot.Y), t, wealth), offices, wealth);
    }

    /// <summary>Kinds judged on the tile's own desirability: retail and office.</summary>
    public static bool HoldsDesirability(Zone zone) => zone is Retail or Office;

    /// <summary>The desirability term at a tile: retail at the judged wealth, office at its own.
    /// Zero off those kinds.</summary>
    private static double DesirabilityTerm(Map map, Zone zone, int i, Tuning t, Wealth level) => zone switch
    {
        Retail => RetailTerm(level == Wealth.Mid ? map.RetailDesirabilityMid[i] : map.RetailDesirability[i], t),
        Office => OfficeTerm(map.OfficeDesirability[i], t),
        _ => 0,
    };

    /// <summary>A retail tile's desirability term: −w/2 at 0 desirability, growing by w over
    /// the full range.</summary>
    public static double RetailTerm(byte desirability, Tuning t) => t.RetailDesirabilityWeight * (desirability / 255.0 - 0.5);

    /// <summary>An office tile's desirability term: the same form, with the office weight.</summary>
    public static double OfficeTerm(byte desirability, Tuning t) => t.OfficeDesirabilityWeight * (desirability / 255.0 - 0.5);

    /// <summary>The demand a zoned kind is judged on: manufacturing reads the goods index when
    /// sector demand is known; retail its wealth level's demand; the others their own.</summary>
    private static double ZoneDemand(Zone zone, double[] demand, SectorDemand? sectors, Wealth level)
        => zone == Manufacturing && sectors is not null ? sectors.Goods : zone == Retail ? demand[DemandModel.RetailIndex(level)] : demand[zone.Index()];

    /// <summary>A site's terms: its sector's demand and pollution weight, or -1 demand when it
    /// has no sector.</summary>
    private static GrowthScore SiteScore(Sector sector, bool road, bool powered, double pollution, Tuning t, SectorDemand? sectors)
    {
        // Sector 0 means no sector: demand -1, no pollution, and not ByDemand. An open sector with
        // no sector demand given reads 0 demand. Sites never carry a vacancy term.
        bool open = sector != 0;
        return new GrowthScore(road,
            open ? sectors?.For(sector) ?? 0 : -1,
            0,
            open ? -t.SectorPollutionWeight[Sectors.Index(sector)] * pollution / 255.0 : 0,
            powered ? 0 : -t.UnpoweredPenalty, 0, open);
    }

    /// <summary>The score at <c>i</c>: its lot's from its table (tiles share it), else its own.</summary>
    /// <param name="vacancy">Per-kind city-wide — passed only once vacancy is measured.</param>
    public static GrowthScore ScoreAt(Map map, LotTable lots, int i, double[] demand, Tuning t, double[]? vacancy = null, SectorDemand? sectors = null)
    {
        // Lot 0 means the tile is on no lot.
        ushort id = map.Lot[i];
        return id != 0 ? Score(map, lots.Get(id), demand, t, vacancy, sectors) : Score(map, i, demand, t, vacancy, sectors);
    }

    /// <summary>Is every tile of <c>lot</c> powered? (I/O: Powered.)</summary>
    public static bool Powered(Map map, Lot lot)
    {
        foreach (Tile tile in lot.Tiles())
            if (map.Powered[map.Index(tile.X, tile.Y)] == 0) return false;
        return true;
    }

    /// <summary>One growth pass: draws sampled zoned tiles; a tile on a lot may be reclaimed or
    /// vacated, a free one may plant a new lot.</summary>
    /// <param name="development">Which kinds may grow; all when none is given.</param>
    public static GrowthChange Run(Map map, LotTable lots, ZonedTiles zoned, double[] demand, double[] vacancy, Rng rng, Tuning t, SectorDemand? sectors = null, Development? development = null, int? tick = null)
    {
        Development dev = development ?? Development.All;
        // Returns before any draw when nothing is zoned, so no draw is made on an empty list.
        if (zoned.Count == 0) return GrowthChange.None;
        var change = GrowthChange.None;

        for (int s = 0; s < t.GrowthSamples; s++)
        {
            // Draws with replacement: a tile can come up more than once in a pass, and a lot is
            // hit in proportion to its area.
            int i = zoned[rng.NextInt(zoned.Count)];
            bool permit = dev.Allows((Zone)map.Zone[i]);                //  a kind not permitted is neither planted nor reclaimed
            // permit only gates reclaiming, so a lot of a kind that isn't permitted can still be
            // vacated.
            if (map.Lot[i] != 0) change |= ReclaimOrLower(map, lots, lots.Get(map.Lot[i]), demand, vacancy, rng, t, sectors, permit);
            else if (permit) change |= TryPlant(map, lots, i, demand, vacancy, rng, t, sectors, tick);
        }
        return change;
    }

    private static GrowthChange TryPlant(Map map, LotTable lots, int i, double[] demand, double[] vacancy, Rng rng, Tuning t, SectorDemand? sectors, int? tick)
    {
        //  A tile still settling or under rubble is not planted over.
        if (map.Settle[i] != 0 || map.Rubble[i] != 0) return GrowthChange.None;

        GrowthScore score = Score(map, i, demand, t, vacancy, sectors);
        double want = score.BuildWant;
        // The threshold test comes first so no draw is spent below it, but the chance draw is
        // spent before the full-table check. With GrowChance 0.1, want 0.8 and a place factor of
        // 1, the odds are 0.08.
        if (want <= t.GrowThreshold || !rng.Chance(t.GrowChance * want * score.PlaceFactor(t))) return GrowthChange.None;
        if (lots.IsFull) return GrowthChange.None;

        Lot? lot = PlantOver(map, lots, i, rng, t);
        if (lot is null) return GrowthChange.None;             //  no placement fits
        if (lot.Zone == Retail) lot.Level = score.Level;       //  only retail carries a grown level
        if (tick is int day) lot.Built = day;                  //  record when it was built
        return GrowthChange.Built | GrowthChange.Lots;
    }

    /// <summary>Plant a new lot over the tile: one draw among the sizes present (weighted by
    /// rarity), one among that size's placements, and a variant.</summary>
    internal static Lot? PlantOver(Map map, LotTable lots, int i, Rng rng, Tuning t)
    {
        var zone = (Zone)map.Zone[i];
        var density = (Density)map.Density[i];
        var (shapes, placed, total) = Placements(map, i, t);
        // total is 0 only when no shape has a placement. Otherwise a shape is always chosen below.
        if (total == 0) return null;
        // pick lands in [0, total), and subtracting each present shape's 1/rarity finds its slot.
        // With rarities 1 and 4, total is 1.25, and a pick of 1.1 passes the first shape with 0.1
        // left and lands in the second.
        double pick = rng.NextDouble() * total;
        int chosen = -1;
        for (int k = 0; k < shapes.Length; k++)
        {
            if (placed[k].Count is 0) continue;
            // chosen is set before the test, so rounding that leaves pick at or above 0 falls to
            // the last present shape.
            chosen = k;
            pick -= 1.0 / shapes[k].Rarity;
            if (pick < 0) break;
        }
        LotPlacement placement = placed[chosen][rng.NextInt(placed[chosen].Count)];
        var variant = (byte)rng.NextInt(t.VariantsFor(zone));
        HomeType type = HomeType.None;
        if (zone == Housing)
        {
            HomeType[] fitting = Densities.TypesFitting(density, placement.Frontage);
            // A single fitting type is taken without a draw, so the random stream only advances
            // when there is a choice.
            type = fitting.Length == 1 ? fitting[0] : fitting[rng.NextInt(fitting.Length)];
        }
        else if (zone == Office) type = Densities.OfficeType(density);
        //  The lot takes the highest road access among the tiles it plants over (at least 1),
        //  and stamps it back on all of them.
        byte reach = 1;
        foreach (Tile tile in placement.Tiles())
            reach = System.Math.Max(reach, map.RoadAccess[map.Index(tile.X, tile.Y)]);
        Lot lot = lots.Plant(map, zone, placement, variant, density, type);
        foreach (Tile tile in lot.Tiles())
            map.RoadAccess[map.Index(tile.X, tile.Y)] = reach;
        return lot;
    }

    /// <summary>Do this tile's kind, density, and frontage allow any placement covering
    /// it?</summary>
    public static bool CanPlant(Map map, int i, Tuning t) => Placements(map, i, t).Total > 0;

    /// <summary>Does the tile's land value meet its kind and density's floor?</summary>
    public static bool LandSuits(Map map, int i, Tuning t) => map.LandValue[i] >= Densities.MinLandValue((Zone)map.Zone[i], (Density)map.Density[i], t);

    /// <summary>The activity gate, per tile.</summary>
    public static bool ActivitySuits(Map map, int i, Tuning t) => ActivityPass.Suits(map, i, (Zone)map.Zone[i], (Density)map.Density[i], t);

    /// <summary>Find the placements of each shape that cover this tile: in bounds, unoccupied,
    /// zoned as this, facing a road and stranding nothing. Diagonal facings use their own
    /// placements; straight ones try the shape both ways round unless the kind limits width.
    /// The total sums each present shape's inverse rarity.</summary>
    private static (LotShape[] Shapes, System.Collections.Generic.List<LotPlacement>[] Placed, double Total) Placements(Map map, int i, Tuning t)
    {
        var zone = (Zone)map.Zone[i];
        var density = (Density)map.Density[i];
        var facing = (Facing)map.ZoneFacing[i];
        LotShape[] shapes = Densities.Shapes(zone, density, t);
        // Tile coordinates from the row-major index.
        int tx = i % map.Width, ty = i / map.Width;
        var placed = new System.Collections.Generic.List<LotPlacement>[shapes.Length];
        double total = 0;
        //  The gates the fit loop would reject every candidate on, cut first:
        //  the density's land floor, then the kind's activity.
        //  Housing needs a house type at its density, an office an office type.
        bool suitable = LandSuits(map, i, t) && ActivitySuits(map, i, t)
            && (zone != Housing || Densities.Types(density).Length > 0)
            && (zone != Office || Densities.OfficeType(density) != HomeType.None);

        for (int k = 0; k < shapes.Length; k++)
        {
            placed[k] = new();
            if (!suitable) continue;                              //  the gates allow no placement here
            LotShape shape = shapes[k];
            // Facings numbered 4 and up are the diagonal ones.
            if ((byte)facing >= 4) AddDiagonalPlacements(map, placed[k], zone, density, facing, shapes, tx, ty, shape.W, shape.H);
            else
            {
                // North and south facings keep the shape's W across. East and west swap it.
                bool vertical = facing is Facing.North or Facing.South;
                AddPlacements(map, placed[k], zone, density, facing, shapes, tx, ty, vertical ? shape.W : shape.H, vertical ? shape.H : shape.W);
                // A square shape turned round is the same placement, so it is tried only once.
                if (shape.W != shape.H && !Zoning.LimitsWidth(zone))
                    AddPlacements(map, placed[k], zone, density, facing, shapes, tx, ty, vertical ? shape.H : shape.W, vertical ? shape.W : shape.H);
            }
            // Each shape counts once in the total, however many placements it has, so a shape's
            // odds don't grow with the room around the tile.
            if (placed[k].Count > 0) total += 1.0 / shape.Rarity;
        }
        return (shapes, placed, total);
    }

    private static void AddPlacements(Map map, System.Collections.Generic.List<LotPlacement> into, Zone zone, Density density,
        Facing facing, LotShape[] shapes, int tx, int ty, int w, int h)
    {
        // Every anchor whose w×h rectangle still covers (tx, ty). For w = 3, x0 runs tx-2, tx-1,
        // tx.
        for (int y0 = ty - h + 1; y0 <= ty; y0++)
            for (int x0 = tx - w + 1; x0 <= tx; x0++)
            {
                var placement = new LotPlacement(x0, y0, w, h, facing);
                // Fits runs first, so placements out of bounds never reach the road checks.
                if (Fits(map, zone, density, placement) && RoadAccessPass.Faces(map, zone, placement)
                    && !RoadAccessPass.Strands(map, zone, density, shapes, placement))
                    into.Add(placement);
            }
    }

    /// <summary>The four diagonal facings.</summary>
    internal static readonly Facing[] DiagonalFacings = { Facing.NorthEast, Facing.SouthEast, Facing.SouthWest, Facing.NorthWest };

    private static void AddDiagonalPlacements(Map map, System.Collections.Generic.List<LotPlacement> into, Zone zone, Density density,
        Facing facing, LotShape[] shapes, int tx, int ty, int w, int h)
    {
        for (int cy = 0; cy < h; cy++)
            for (int cx = 0; cx < w; cx++)
            {
                LotPlacement placement = LotPlacement.Covering(tx, ty, cy, cx, w, h, facing);
                if (RoadAccessPass.FacesRoad(map, placement) && Fits(map, zone, density, placement) && !RoadAccessPass.Strands(map, zone, density, shapes, placement))
                    into.Add(placement);
            }
    }

    private static bool Fits(Map map, Zone zone, Density density, LotPlacement p)
    {
        foreach (Tile tile in p.Tiles())
        {
            // Bounds come before Index, so no tile off the map is read.
            if (!map.InBounds(tile.X, tile.Y)) return false;
            int i = map.Index(tile.X, tile.Y);
            //  A tile still settling is occupied until its timer finishes.
            if (map.Zone[i] != (byte)zone || map.Density[i] != (byte)density
                || map.ZoneFacing[i] != (byte)p.Facing || map.Lot[i] != 0 || map.Settle[i] != 0) return false;
            //  Rubble-marked tiles stand until demolition clears them — never planted over.
            if (map.Rubble[i] != 0) return false;
        }
        return true;
    }

    /// <summary>Kinds that decline when their want falls below the decay threshold: the
    /// production kinds and offices.</summary>
    public static bool Declines(Zone zone) => IsProduction(zone) || zone == Office;

    /// <summary>Why a declining lot empties, in priority order: no road; no power, when the
    /// power penalty is at or below the demand; a poor location, when a kind judged on its
    /// land has negative desirability while demand and power alone would have held it; else
    /// low demand.</summary>
    private static Vacated DeclineReason(GrowthScore s, Tuning t) =>
        !s.RoadAccess ? Vacated.NoRoad
        : s.Unpowered < 0 && s.Unpowered <= s.Demand ? Vacated.NoPower
        : !s.ByDemand && s.Desirability < 0 && s.Demand + s.Unpowered >= t.DecayThreshold ? Vacated.PoorLocation
        : Vacated.LowDemand;

    /// <summary>Per sampled tile on a lot: a vacant lot may be reclaimed when it's permitted,
    /// not downzoned, wanted and above the grow threshold; an occupied lot of a declining kind
    /// below the decay threshold may be vacated. Both chances are divided by the lot's area,
    /// so a lot erodes at the same pace whatever its size. A burning lot waits.</summary>
    /// <param name="vacancy">Per-kind city-wide vacancy.</param>
    private static GrowthChange ReclaimOrLower(Map map, LotTable lots, Lot lot, double[] demand, double[] vacancy, Rng rng, Tuning t, SectorDemand? sectors, bool build)
    {
        if (Fire.IsBurning(map, lot)) return GrowthChange.None;        //  a burning structure waits out the fire
        GrowthScore score = Score(map, lot, demand, t, vacancy, sectors);
        double want = score.Want;
        if (LotTable.IsVacant(map, lot))
        {
            if (lot.Zone == Office && LotTable.IsUnderConstruction(map, lot)) return GrowthChange.None;  //  an office still under construction waits
            // Dividing by area evens out lot size. A 4-tile lot is sampled four times as often, so
            // ReclaimChance 0.2 at want 1 becomes 0.05 per draw.
            if (!build || RebuildPass.Downzoned(map, lot) || !score.Wanted || want <= t.GrowThreshold || !rng.Chance(t.ReclaimChance * want / lot.Area)) return GrowthChange.None;
            lots.SetVacant(map, lot, 0);
            if (lot.Zone == Retail) lot.Level = score.Level;   //  a reclaimed retail lot takes the judged level
            // Other kinds keep their variant when reclaimed.
            if (lot.Zone is Housing or Retail or Office) lot.Variant = (byte)rng.NextInt(t.VariantsFor(lot.Zone));
            return GrowthChange.Built;
        }
        //  Occupied: only a declining kind below the decay threshold may be vacated.
        if (!Declines(lot.Zone) || want >= t.DecayThreshold) return GrowthChange.None;
        // The odds scale with -want, so the further want sinks below 0, the faster the lot
        // empties. They are divided by area, as for reclaiming.
        if (!rng.Chance(t.DecayChance * -want / lot.Area)) return GrowthChange.None;
        lots.Vacate(map, lot, DeclineReason(score, t));
        return GrowthChange.Built;
    }
}
