namespace BrateTor.Sim;

/// <summary>
/// Rebuilding, in two phases. Demolition of a down-zoned, empty lot is its
/// own pass. An up-zoned lot that is full, staffed, powered and old enough
/// is rebuilt, and the wait for the new building is the construction clock.
///
/// A diagonal lot never merges.
/// </summary>
public static class RebuildPass
{
    /// <summary>Which zones have rebuilding at all.</summary>
    public static bool Rezones(Zone zone) => zone is Zone.Housing or Zone.Office;

    /// <summary>
    /// Whether the zone map reads a higher density than the building that
    /// stands on the lot.
    /// </summary>
    public static bool Upzoned(Map map, Lot lot)
    {
        int i = map.Index(lot.X, lot.Y);
        // A lot with nothing built on it is never up-zoned.
        return Rezones(lot.Zone) && map.Built[i] != 0 && map.Density[i] > map.Built[i];
    }

    /// <summary>
    /// Whether the zone map reads a lower, but non-zero, density than the
    /// building that stands on the lot.
    /// </summary>
    public static bool Downzoned(Map map, Lot lot)
    {
        int i = map.Index(lot.X, lot.Y);
        // A zone density of zero never counts as down-zoned, so Demolish leaves such lots alone.
        return Rezones(lot.Zone) && map.Density[i] != 0 && map.Density[i] < map.Built[i];
    }

    /// <summary>Why an up-zone on this lot is not yet a rebuild.</summary>
    ///
    /// <remarks>
    /// It is the per-lot conditions of <see cref="Wait"/>, so it agrees with
    /// <see cref="FindMerge"/> about which neighbours can join the rebuild.
    /// </remarks>
    public static RebuildWait LotWait(Map map, LotTable lots, Lot lot,
        int employed, int tick, Tuning t)
        => LotWait(map, lots, lot, id => id == lot.Id ? employed : 0, tick, t);

    /// <summary>
    /// And the employment, per household, for a <i>merged</i> lot: 'is the
    /// shop next door staffed?' reads the same whether it is still the next
    /// door or two houses.
    /// </summary>
    public static RebuildWait LotWait(Map map, LotTable lots, Lot lot,
        Func<ushort, int> employed, int tick, Tuning t)
    {
        int i = map.Index(lot.X, lot.Y);
        Density density = (Density)map.Density[i];
        // A single settling tile holds the whole lot.
        foreach (Tile tile in lot.Tiles())
            if (map.Settle[map.Index(tile.X, tile.Y)] != 0) return RebuildWait.Settling;

        // A narrow lot's own land value is not checked; FindMerge judges land value over the whole
        // run instead.
        if (Narrow(lot, density, t))
        {
            if (!CouldMerge(map, lots, lot, density, t))             return RebuildWait.Narrow;
            if (!ActivityPass.Suits(map, i, density, t))             return RebuildWait.Activity;
            RebuildWait r = ReadyWait(map, lots, lot, employed(lot.Id), tick, t);
            if (r != RebuildWait.None) return r;
            // Last: whether the neighbours would join the merge now.
            return FindMerge(map, lots, lot, employed, tick, t).Why;
        }
        if (Densities.LandValue(map, lot) < Densities.MinLandValue(Zone.Housing, density, t))
            return RebuildWait.LandValue;
        if (!ActivityPass.Suits(map, i, density, t)) return RebuildWait.Activity;
        return ReadyWait(map, lots, lot, employed(lot.Id), tick, t);
    }

    /// <summary>
    /// Narrower than a house of this density, so it can only be rebuilt by
    /// merging with its neighbours in <see cref="FindMerge"/>.
    /// </summary>
    private static bool Narrow(Lot lot, Density density, Tuning t)
        => !Fits(lot.Placement.Frontage, density, t);

    /// <summary>
    /// Whether <c>frontage</c> is big enough for a house of this density.
    /// The smallest condition that keeps the count of houses a frontage
    /// splits into from being zero.
    /// </summary>
    private static bool Fits(int frontage, Density density, Tuning t)
        => frontage >= Densities.MinWidth(Zone.Housing, density, t)
           && Densities.TypesFitting(density, frontage).Length > 0;

    /// <summary>
    /// The conditions that do not depend on the shape of the lot:
    /// occupancy, age, and the workers, power and water a bigger house
    /// needs.
    /// </summary>
    private static RebuildWait ReadyWait(Map map, LotTable lots, Lot lot,
        int employed, int tick, Tuning t)
    {
        Density density = (Density)map.Density[map.Index(lot.X, lot.Y)];
        int homes = lots.HouseholdsOn(lot.Id).Count;
        // A lot with no households is never full, even when Homes gives zero.
        if (homes == 0 || homes < OccupancyPass.Homes(map, lot, t))
            return RebuildWait.NotFull;
        if (tick - lot.Built < t.RebuildMinAge) return RebuildWait.TooYoung;
        // Needs one employed person per household.
        if (employed < homes)                   return RebuildWait.NoWorker;
        if (!GrowthPass.Powered(map, lot))      return RebuildWait.Unpowered;
        // Water is asked only of densities above Single, and only when WaterRules is on.
        if (t.WaterRules && density > Density.Single && !WaterPass.Watered(map, lot))
            return RebuildWait.NoWater;
        return RebuildWait.None;
    }

    /// <summary>
    /// The row of aligned, joinable lots around the lead lot, out to
    /// <see cref="Tuning.MergeMaxWidth"/> on each side, and the lead's index
    /// in it.
    /// </summary>
    private static (List<Lot> Row, int Ix) RowOf(
        Map map, LotTable lots, Lot lead, Density density, Tuning t)
    {
        // North- or south-facing lots line up along x; all others line up along y.
        bool across = lead.Facing is Facing.North or Facing.South;
        int total = lead.Placement.Frontage;

        Lot? Next(Lot from, bool before)
        {
            int ax = across ? (before ? from.X - 1 : from.X + from.W) : from.X;
            int ay = across ? from.Y : (before ? from.Y - 1 : from.Y + from.H);
            // The map edge, or a tile with no lot, ends the row on that side.
            if (!map.InBounds(ax, ay)) return null;
            if (!lots.TryGet(map.Lot[map.Index(ax, ay)], out Lot other)) return null;
            bool aligned = across ? other.Y == lead.Y && other.H == lead.H
                                  : other.X == lead.X && other.W == lead.W;
            // Next stops at the first lot that is not aligned, faces another way or does not join,
            // so a row never skips over a gap.
            return aligned && other.Facing == lead.Facing && Joins(map, other, density)
                ? other : null;
        }

        var before = new List<Lot>();
        int width = total;
        Lot from = lead;
        // Each side grows greedily from the lead's own frontage, so the row can reach
        // MergeMaxWidth on both sides at once, and Runs trims it. With MergeMaxWidth 6 and lots of
        // frontage 2, the row holds two lots on each side of the lead (width 10), while no run is
        // wider than 6.
        while (Next(from, true) is { } b
               && width + b.Placement.Frontage <= t.MergeMaxWidth)
        {
            before.Add(b);
            width += b.Placement.Frontage;
            from = b;
        }
        // Reversed so the row reads in map order, lowest coordinate first, with the lead at index
        // lead0.
        before.Reverse();
        int lead0 = before.Count;
        before.Add(lead);

        width = total;
        from = lead;
        while (Next(from, false) is { } a
               && width + a.Placement.Frontage <= t.MergeMaxWidth)
        {
            before.Add(a);
            width += a.Placement.Frontage;
            from = a;
        }
        return (before, lead0);
    }

    /// <summary>
    /// Whether <c>other</c> can grow into the same house as a lot of this
    /// density: it must be an up-zoned, non-diagonal housing lot, and every
    /// tile of it must be zoned housing of that density.
    /// </summary>
    private static bool Joins(Map map, Lot lot, Density density)
    {
        if (lot.Zone != Zone.Housing || lot.Placement.IsDiagonal
                                     || !Upzoned(map, lot)) return false;
        foreach (Tile tile in lot.Tiles())
        {
            int j = map.Index(tile.X, tile.Y);
            // Every tile must match the lead's density, so a lot that straddles two densities
            // never joins.
            if (map.Zone[j] != (byte)Zone.Housing || map.Density[j] != (byte)density)
                return false;
        }
        return true;
    }

    /// <summary>
    /// The widths a new house could take across the row: contiguous runs of
    /// at least two lots that include the lead lot, no wider than
    /// <see cref="Tuning.MergeMaxWidth"/> and wide enough for the density.
    /// Ordered from narrowest to widest.
    /// </summary>
    private static IEnumerable<(int First, int Last, int Width)> Runs(
        List<Lot> row, int lead, Density density, Tuning t)
    {
        var runs = new List<(int First, int Last, int Width)>();
        for (int first = 0; first <= lead; first++)
        {
            int width = 0;
            // Width starts with the lots before the lead; each step of last then adds one more
            // lot.
            for (int i = first; i < lead; i++) width += row[i].Placement.Frontage;
            for (int last = lead; last < row.Count; last++)
            {
                width += row[last].Placement.Frontage;
                // Last starts at the lead and first never passes it, so this skips only the lead
                // on its own. Every run has at least two lots.
                if (last == first) continue;
                // Continue rather than break: a run too narrow to fit may fit once more lots are
                // added.
                if (width > t.MergeMaxWidth || !Fits(width, density, t)) continue;
                runs.Add((first, last, width));
            }
        }
        // OrderBy is stable, so runs of equal width keep the order above: lower first index, then
        // lower last index.
        return runs.OrderBy(r => r.Width);
    }

    /// Whether <c>lead</c> could grow into any of the widths a new house
    /// could take.
    private static bool CouldMerge(Map map, LotTable lots, Lot lead,
        Density density, Tuning t)
    {
        if (lead.Placement.IsDiagonal) return false;
        (List<Lot> row, int lead0) = RowOf(map, lots, lead, density, t);
        return Runs(row, lead0, density, t).Any();
    }

    /// <summary>
    /// The merge that grows the lead lot into a house, or why there is none.
    /// Every lot of a run other than the lead must be ready on its own, and
    /// the run's area-weighted land value must reach the density's minimum.
    /// Of the narrowest width that works, the run with the most activity
    /// wins.
    /// </summary>
    public static (Merge? Merge, RebuildWait Why) FindMerge(Map map, LotTable lots,
        Lot lead, Func<ushort, int> employed, int tick, Tuning t)
    {
        Density density = (Density)map.Density[map.Index(lead.X, lead.Y)];
        // A diagonal lead never merges and is reported as Narrow.
        if (lead.Placement.IsDiagonal) return (null, RebuildWait.Narrow);

        (List<Lot> row, int lead0) = RowOf(map, lots, lead, density, t);

        bool[] available = new bool[row.Count];
        for (int j = 0; j < row.Count; j++)
            available[j] = j == lead0 || Ready(map, lots, row[j], employed(row[j].Id),
                tick, t);

        // Narrow stands only if Runs gave nothing. Any run turns it into Neighbors, and into
        // LandValue once a run with every lot ready falls short on value.
        RebuildWait why = RebuildWait.Narrow;
        (int First, int Last, int Width)? best = null;
        long bestAct = -1;
        foreach ((int first, int last, int width) in Runs(row, lead0, density, t))
        {
            // Bucketed by width, so a size this builder is happy with is
            // acted on even when the row could reach further out.
            if (best is { Width: var w } && width > w) break;

            if (why == RebuildWait.Narrow) why = RebuildWait.Neighbors;
            bool eligible = true;
            for (int i = first; i <= last; i++) eligible &= available[i];
            if (!eligible) continue;

            double value = 0;
            int area = 0;
            long act = 0;
            for (int i = first; i <= last; i++)
            {
                value += Densities.LandValue(map, row[i]) * row[i].Area;
                area += row[i].Area;
                act += ActivityPass.Of(map, row[i]);
            }
            // This is an area-weighted mean. Lots of area 4 at value 10 and area 2 at value 40
            // give (40 + 80) / 6 = 20.
            if (value / area < Densities.MinLandValue(Zone.Housing, density, t))
            {
                why = RebuildWait.LandValue;
                continue;
            }
            // Strictly greater, so on tied activity the run that came first from Runs wins.
            // Because bestAct starts at -1, a run with no activity can still be chosen.
            if (act > bestAct) { best = (first, last, width); bestAct = act; }
        }
        if (best is not { } chosen)
            return (null, why);

        List<Lot> merged = row.GetRange(chosen.First, chosen.Last - chosen.First + 1);
        LotPlacement start = merged[0].Placement;
        bool across = lead.Facing is Facing.North or Facing.South;
        // The row is aligned, so the new house keeps the lead's depth and facing. It starts at the
        // first merged lot and spans the summed frontage.
        LotPlacement placement = across
            ? new LotPlacement(start.X, lead.Y, chosen.Width, lead.H, lead.Facing)
            : new LotPlacement(lead.X, start.Y, lead.W, chosen.Width, lead.Facing);
        return (new Merge(lead, merged, placement), RebuildWait.None);
    }

    /// <summary>
    /// Whether this lot may take part in a merge growing the house beside
    /// it: it must be built, not burning, settled, and ready on its own.
    /// </summary>
    private static bool Ready(Map map, LotTable lots, Lot lot,
        int employed, int tick, Tuning t)
    {
        // Ready adds the vacancy and fire checks that LotWait leaves to Run.
        if (LotTable.IsVacant(map, lot) || Fire.IsBurning(map, lot)) return false;
        foreach (Tile tile in lot.Tiles())
            if (map.Settle[map.Index(tile.X, tile.Y)] != 0) return false;
        return ReadyWait(map, lots, lot, employed, tick, t) == RebuildWait.None;
    }

    /// <summary>
    /// 'Is this city growing?' that a rebuild does not contradict.
    ///
    /// The bound is on empty ground: the city counts as growing while no
    /// more than <see cref="Tuning.RebuildVacancyMax"/> of its finished
    /// housing is empty.
    ///
    /// Gated the same way the employment pass is: with no new arrivals
    /// there are no new households to home.
    /// </summary>
    public static bool Growing(Map map, LotTable lots, Development development, Tuning t)
    {
        if (!development.Arrivals) return false;
        long homes = 0, empty = 0;
        foreach (Lot l in lots.All)
        {
            // Lots under construction count neither as homes nor as empty.
            if (l.Zone != Zone.Housing || LotTable.IsUnderConstruction(map, l)) continue;
            int h = OccupancyPass.Homes(map, l, t);
            homes += h;
            // Clamped so that an overfull lot does not offset empty homes elsewhere.
            empty += Math.Max(0, h - lots.HouseholdsOn(l.Id).Count);
        }
        // With no finished housing, the city counts as growing. At a RebuildVacancyMax of 0.1 and
        // 200 homes, up to 20 empty homes still count as growing.
        return homes == 0 || empty <= t.RebuildVacancyMax * homes;
    }

    /// <summary>Why this up-zoned lot is not yet one the builder would pick.</summary>
    public static RebuildWait Wait(Map map, LotTable lots, Lot lot,
        int employed, int tick, bool growing, bool credit, Tuning t)
        => Wait(map, lots, lot, id => id == lot.Id ? employed : 0, tick, growing, credit, t);

    public static RebuildWait Wait(Map map, LotTable lots, Lot lot,
        Func<ushort, int> employed, int tick, bool growing, bool credit, Tuning t)
    {
        // None here also covers lots that are not housing or not up-zoned, so callers must check
        // Upzoned themselves.
        if (lot.Zone != Zone.Housing || !Upzoned(map, lot)) return RebuildWait.None;
        RebuildWait wait = LotWait(map, lots, lot, employed, tick, t);
        // Per-lot reasons come first, then growth, then credit.
        return wait != RebuildWait.None ? wait
            : !growing                  ? RebuildWait.NotGrowing
            : !credit                   ? RebuildWait.NoCredit
            :                             RebuildWait.None;
    }

    /// <summary>
    /// One pass of demolition, finishing construction, office rebuilding
    /// and housing rebuilding with lot consolidation.
    ///
    /// Housing rebuilding is gated on the city actually growing.
    /// </summary>
    internal static GrowthChange Run(Map map, LotTable lots, CommuterTable commuters,
        List<Arrival> arrivals, RebuildBudget rebuilds, Development development,
        int tick, Tuning t, Func<Dictionary<ushort, int>, ArrivalPass.Day> newDay,
        OfficeRebuilds? offices = null)
    {
        // FinishOffices runs before StartOffices, so an office started in this pass is not
        // finished in the same pass.
        GrowthChange change = Demolish(map, lots, arrivals);
        change |= FinishEmpty(map, lots, arrivals, tick, t);
        change |= FinishOffices(map, lots, tick, t);
        if (offices is { } o)
            change |= StartOffices(map, lots, commuters, o, development, tick, t);
        // Demolition and the office work above still happen when housing rebuilding is gated off
        // here.
        if (!rebuilds.CanStart || !Growing(map, lots, development, t)) return change;

        var employing = ArrivalPass.Employed(lots, commuters);
        var eligible = new List<Lot>();
        // Growth is checked above and the budget by the loop below, so this uses LotWait rather
        // than Wait.
        foreach (Lot l in lots.All)
            if (l.Zone == Zone.Housing
                && Upzoned(map, l)
                && !LotTable.IsVacant(map, l)
                && !Fire.IsBurning(map, l)
                && LotWait(map, lots, l, id => employing.GetValueOrDefault(id), tick, t)
                    == RebuildWait.None)
                eligible.Add(l);
        // newDay is only called when at least one lot can rebuild.
        if (eligible.Count == 0) return change;

        ArrivalPass.Day day = newDay(employing);
        // Each turn removes at least the drawn lot, so the loop ends even when no rebuild starts.
        while (day.Rebuilds.CanStart && eligible.Count > 0)
        {
            Lot pick = DrawByActivity(map, eligible, day.Rng);
            Density density = (Density)map.Density[map.Index(pick.X, pick.Y)];
            if (!Narrow(pick, density, t))
            {
                change |= ArrivalPass.Rebuild(day, pick, density);
                continue;
            }
            (Merge? merge, _) = FindMerge(map, lots, pick,
                id => employing.GetValueOrDefault(id), tick, t);
            // FindMerge is run again here against the map after the rebuilds started earlier in
            // this loop. A narrow pick can then come up with no merge, and it is dropped for this
            // pass.
            if (merge is null) continue;
            // Merged neighbours leave the list so they are not drawn for a second rebuild. The
            // pick itself is already out.
            foreach (Lot l in merge.Lots) eligible.Remove(l);
            change |= ArrivalPass.Rebuild(day, pick, merge.Lots, merge.Placement, density);
        }
        return change;
    }

    /// <summary>Draws one lot by activity weighting and removes it from the list.</summary>
    ///
    /// <remarks>
    /// Weighted, so that taking the lots in array order does not fill one
    /// corner of the grid first.
    /// </remarks>
    private static Lot DrawByActivity(Map map, List<Lot> eligible, Rng rng)
    {
        long total = 0;
        // Each weight is activity plus one, so a lot with no activity can still be drawn.
        // Activities 0 and 3 give weights 1 and 4, which are chances of 1/5 and 4/5.
        foreach (Lot l in eligible) total += ActivityPass.Of(map, l) + 1;
        double r = rng.NextDouble() * total;
        int i = 0;
        // Stops before the last lot, so if rounding leaves r at or above zero, the last lot is the
        // one drawn.
        for (; i < eligible.Count - 1; i++)
        {
            r -= ActivityPass.Of(map, eligible[i]) + 1;
            if (r < 0.0) break;
        }
        Lot drawn = eligible[i];
        // Removed so a lot is drawn at most once per pass; this is also what ends the calling
        // loops.
        eligible.RemoveAt(i);
        return drawn;
    }

    /// <summary>
    /// Why an up-zoned office lot is not yet being rebuilt. Kept in step
    /// with <see cref="Wait"/>: the lot must be staffed to capacity before
    /// it rebuilds.
    /// </summary>
    public static RebuildWait OfficeWait(Map map, Lot lot, int workers, GrowthScore score,
        bool credit, int tick, Tuning t)
    {
        int idx = map.Index(lot.X, lot.Y);
        Density density = (Density)map.Density[idx];
        foreach (Tile tile in lot.Tiles())
            if (map.Settle[map.Index(tile.X, tile.Y)] != 0) return RebuildWait.Settling;
        if (lot.Placement.Frontage < Densities.MinWidth(Zone.Office, density, t)
            || Densities.OfficeType(density) == HomeType.None)
            return RebuildWait.Narrow;
        if (Densities.LandValue(map, lot) < Densities.MinLandValue(Zone.Office, density, t))
            return RebuildWait.LandValue;
        if (!ActivityPass.Suits(map, idx, Zone.Office, density, t)) return RebuildWait.Activity;
        if (!GrowthPass.Powered(map, lot)) return RebuildWait.Unpowered;
        // The lot must be staffed to capacity: workers must reach TrafficPass.Capacity.
        if (workers < TrafficPass.Capacity(map, lot, t)) return RebuildWait.NotFull;
        if (tick - lot.Built < t.RebuildMinAge) return RebuildWait.TooYoung;
        // BuildWant must be strictly above the threshold.
        if (score.BuildWant <= t.GrowThreshold) return RebuildWait.NotGrowing;
        if (!credit) return RebuildWait.NoCredit;
        return RebuildWait.None;
    }

    /// <summary>
    /// An up-zoned office lot is demolished and left
    /// <c>under-construction</c> while a new building is worked on, drawn
    /// by activity while the office rebuild budget lasts.
    /// </summary>
    private static GrowthChange StartOffices(Map map, LotTable lots,
        CommuterTable commuters, OfficeRebuilds o, Development development,
        int tick, Tuning t)
    {
        if (!o.Budget.CanStart || !development.Allows(Zone.Office)) return GrowthChange.None;

        var eligible = new List<Lot>();
        Dictionary<ushort, int>? working = null;
        foreach (Lot l in lots.All)
        {
            if (l.Zone != Zone.Office || !Upzoned(map, l) || LotTable.IsVacant(map, l)
                || Fire.IsBurning(map, l)) continue;
            // Built once, on the first candidate, so a pass with no up-zoned office never walks
            // the commuters. Groups at a plant are not counted as office workers.
            if (working is null)
            {
                working = new Dictionary<ushort, int>();
                foreach (CommuteGroup g in commuters.All)
                    if (!g.AtPlant)
                        working[g.Job] = working.GetValueOrDefault(g.Job) + g.Size;
            }
            GrowthScore score = GrowthPass.Score(map, l, o.Demand, t, o.Vacancy, o.Sectors);
            // Credit is passed as true; the office budget gates the loop below instead.
            if (OfficeWait(map, l, working.GetValueOrDefault(l.Id),
                    score, true, tick, t) == RebuildWait.None)
                eligible.Add(l);
        }

        var change = GrowthChange.None;
        while (o.Budget.CanStart && eligible.Count > 0)
        {
            Lot pick = DrawByActivity(map, eligible, o.Rng);
            Density density = (Density)map.Density[map.Index(pick.X, pick.Y)];
            // Uses one unit of budget per office started.
            o.Budget.Start(1);
            // A fresh lot has no history to show readings against.
            pick.Idle = 0;
            pick.Short = 0;
            lots.SetVacant(map, pick, 255);
            pick.Type = Densities.OfficeType(density);
            LotTable.SetBuilt(map, pick, density);
            // Built restarts here, so FinishOffices hands the lot back RebuildTicks later, and
            // RebuildMinAge counts from the new building.
            pick.Built = tick;
            change |= GrowthChange.Built;
        }
        return change;
    }

    /// <summary>
    /// <c>growth_finish_offices</c>: an office under construction for
    /// <see cref="Tuning.RebuildTicks"/> is handed back to the city.
    /// </summary>
    private static GrowthChange FinishOffices(Map map, LotTable lots, int tick, Tuning t)
    {
        var change = GrowthChange.None;
        foreach (Lot l in lots.All)
        {
            if (l.Zone != Zone.Office || !LotTable.IsUnderConstruction(map, l)) continue;
            if (tick - l.Built < t.RebuildTicks) continue;
            lots.SetVacant(map, l, 0);
            change |= GrowthChange.Built;
        }
        return change;
    }

    /// <summary>
    /// Phase 1. A down-zoned, empty lot loses its building, unless it is
    /// under construction, burning, or households are still arriving.
    /// </summary>
    private static GrowthChange Demolish(Map map, LotTable lots, List<Arrival> arrivals)
    {
        var change = GrowthChange.None;
        // The lot table is copied first, since Demolish changes it during the loop.
        foreach (Lot lot in lots.All.ToList())
        {
            // An office has no households on it ever; it is empty when it
            // is vacant.
            bool empty = lot.Zone == Zone.Office
                ? LotTable.IsVacant(map, lot)
                : lots.HouseholdsOn(lot.Id).Count == 0;
            if (!Downzoned(map, lot) || !empty) continue;
            // A lot with households still walking to it is kept.
            if (LotTable.IsUnderConstruction(map, lot)
                || Fire.IsBurning(map, lot)
                || arrivals.Any(a => a.Lot == lot.Id)) continue;
            lots.Demolish(map, lot.Id);
            change |= GrowthChange.Built | GrowthChange.Lots;
        }
        return change;
    }

    /// <summary>
    /// <c>growth_finish_rebuilds</c>: after <see cref="Tuning.RebuildTicks"/>,
    /// a rebuilt housing lot nobody has come to is handed back to the city.
    /// </summary>
    private static GrowthChange FinishEmpty(Map map, LotTable lots,
        List<Arrival> arrivals, int tick, Tuning t)
    {
        var change = GrowthChange.None;
        foreach (Lot lot in lots.All)
        {
            if (lot.Zone != Zone.Housing || !LotTable.IsUnderConstruction(map, lot)) continue;
            if (tick - lot.Built < t.RebuildTicks) continue;
            if (arrivals.Any(a => a.Lot == lot.Id)) continue; // households are still walking in
            lots.Vacate(map, lot, Vacated.NoOneCame);
            change |= GrowthChange.Built;
        }
        return change;
    }

    /// <summary>A merge: the lead lot, the lots it joins, and where the new house stands.</summary>
    public sealed record Merge(Lot Lead, IReadOnlyList<Lot> Lots, LotPlacement Placement);

    internal readonly record struct OfficeRebuilds(
        RebuildBudget Budget, double[] Demand, double[] Vacancy, SectorDemand Sectors, Rng Rng);
}
