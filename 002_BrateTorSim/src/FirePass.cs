namespace BrateTor.Sim;

/// <summary>
/// The fire system's simulation passes: the fire cover map, outbreaks, blazes that
/// spread to touching lots and burn down to rubble, and the appliances that fire
/// stations send along the roads to put them out. A station sends as many appliances
/// as its staff crews, from the road tiles beside it.
/// </summary>
public static class FirePass
{
    /// <summary>The outcome of a fire pass: its totals, what changed, whether rubble was cleared, and the events to report.</summary>
    public sealed record Result(FireTotals Cycle, GrowthChange Changed, bool RubbleCleared, List<SimEvent> Events);

    /// <summary>Recomputes the fire cover map from the fire stations and their staff.</summary>
    public static void Cover(Map map, LotTable lots, BuildingTable buildings, CommuterTable commuters, Tuning t)
    {
        var cover = StationCover.Compute(
            map, lots, buildings, Fire.Staff(buildings, commuters),
            Fire.IsFire, t.FireReach, d => Fire.Reach(d, t.FireReach), jobs => Fire.Room(jobs, t));
        // Adding 0.5 before the cast rounds to the nearest value. For example, cover 0.5 gives
        // 127.5 + 0.5 = 128.
        for (var cell = 0; cell < map.TileCount; cell++)
            map.FireCover[cell] = (byte)(Math.Clamp(255.0 * cover[cell], 0, 255) + 0.5);
    }

    /// <summary>
    /// Clears a cycle off every rubble tile, then, with a chance that grows with the
    /// population, starts a blaze on one lot picked by its fire weight.
    /// </summary>
    public static FirePass.Result Run(Map map, LotTable lots, FireBook book, int population, Rng rng, Tuning t)
    {
        var totals = new FireTotals();
        var events = new List<SimEvent>();
        var cleared = false;

        // Tiles already at zero are skipped, so the byte never wraps. Cleared is set only when a
        // tile reaches zero this cycle.
        for (var cell = 0; cell < map.TileCount; cell++)
            if (map.Rubble[cell] != 0 && --map.Rubble[cell] == 0)
                cleared = true;

        var grace = Fire.Grace(population, t);
        if (grace > 0 && t.FireOutbreak > 0 && rng.Chance(grace * t.FireOutbreak))
        {
            var total = 0.0;
            foreach (var lot in lots.All)
                if (CanCatch(map, lot))
                    total += Fire.Weight(lot.Zone, map.Built[map.Index(lot.X, lot.Y)], t);

            var pick = rng.NextDouble() * total;
            foreach (var lot in lots.All)
            {
                if (!CanCatch(map, lot)) continue;

                var weight = Fire.Weight(lot.Zone, map.Built[map.Index(lot.X, lot.Y)], t);
                // Lots are walked in the same order as the total was summed. For example, with
                // weights 2 and 3 and a pick of 2.5, the first lot leaves 0.5 and the second is
                // picked. A pick that lands exactly on a boundary goes to the next lot.
                if (weight <= 0 || (pick -= weight) >= 0) continue;

                SetBurning(map, lot, book.Start(), 1);
                totals = totals with { Started = totals.Started + 1 };
                events.Add(new FireStarted(lot.Id, lot.X, lot.Y, lot.Zone));
                break;
            }
        }

        return new Result(totals, GrowthChange.None, cleared, events);
    }

    /// <summary>Sets a lot on fire, reported as a started blaze.</summary>
    public static FirePass.Result StartAt(Map map, Lot lot, FireBook book)
    {
        SetBurning(map, lot, book.Start(), 1);
        var totals = new FireTotals(Started: 1, 0, 0, 0, 0, 0, 0, 0);
        return new Result(totals, GrowthChange.None, false, [new FireStarted(lot.Id, lot.X, lot.Y, lot.Zone)]);
    }

    /// <summary>Puts out every blaze and lets the book forget every fire.</summary>
    public static void StopAll(Map map, LotTable lots, FireBook book)
    {
        foreach (var lot in lots.All.Where(l => Fire.IsBurning(map, l)).ToList())
            SetBurning(map, lot, 0, 0);
        // An empty keep-list makes the book drop every fire.
        book.Forget([]);
    }

    /// <summary>
    /// One tick's fire work: let each blaze no crew is working spread to touching lots
    /// and burn on, burn down what has burned long enough, then move the appliances and
    /// dispatch free ones to the blazes nobody has been sent to.
    /// </summary>
    public static FirePass.Result Tick(
        Map map, LotTable lots, BuildingTable buildings, CommuterTable commuters,
        FireBook book, Rng rng, Tuning t)
    {
        var totals = new FireTotals();
        var changed = GrowthChange.None;
        var events = new List<SimEvent>();

        if (book.Reached.Count != 0 || book.Engines.Count != 0)
        {
            var crewed = book.Engines.Where(e => e.State == EngineState.Working)
                .Select(e => e.Lot).ToHashSet();
            // The blaze tick counter is a byte, so the cap is 254: a lot below it steps to at most
            // 254 and never wraps. With a cap of 1 a lot burns down on its first tick, because
            // blazes start at 1.
            var burn = Math.Clamp(t.FireBurnTicks, 1, 254);

            // This is a snapshot. Lots set alight by spreading this tick wait until the next tick
            // to age or spread, and demolishing a lot does not disturb the loop.
            foreach (var lot in lots.All.Where(l => Fire.IsBurning(map, l)).ToList())
            {
                if (crewed.Contains(lot.Id)) continue; // a crew is working it: it neither spreads nor burns on

                var ticks = map.Burning[map.Index(lot.X, lot.Y)];

                // A blaze only reaches its neighbours once it has burned for a while.
                if (ticks >= t.FireSpreadAfter)
                    foreach (var next in Touching(map, lots, lot))
                    {
                        // Spread fires keep their fire number, so the cap applies to the whole
                        // fire and not to each lot. Once the cap is reached, no more neighbours
                        // are tried.
                        if (!book.CanSpread(lot.Fire, t)) break; // a blaze stops at its cap

                        if (!CanCatch(map, next) || t.FireSpread <= 0 || !rng.Chance(t.FireSpread)) continue;

                        book.Spread(lot.Fire);
                        SetBurning(map, next, lot.Fire, 1);
                        totals = totals with { Spread = totals.Spread + 1 };
                    }

                // Spreading is tried before the burn-down check, so a lot gets its last chance to
                // spread on the tick it burns down.
                if (ticks < burn)
                {
                    SetBurning(map, lot, lot.Fire, (byte)(ticks + 1));
                    continue;
                }

                // Burned down: the lot is demolished and its tiles are left as rubble.
                var lost = lots.HouseholdsOn(lot.Id).Count;
                lots.Demolish(map, lot.Id);
                foreach (var tile in lot.Tiles())
                    map.Rubble[map.Index(tile.X, tile.Y)] = (byte)Math.Clamp(t.RubbleCycles, 1, 255);

                totals = totals with
                {
                    BurnedDown = totals.BurnedDown + 1,
                    HouseholdsLost = totals.HouseholdsLost + lost
                };
                changed |= GrowthChange.Built | GrowthChange.Lots;
                events.Add(new LotBurnedDown(lot.Id, lot.X, lot.Y, lot.Zone));
            }

            int[]? costs = null; // built once per tick if anything is to be driven
            if (book.Engines.Count > 0)
            {
                costs = TrafficPass.CostTable(t);
                totals += Drive(map, lots, buildings, book, costs, t);
            }

            totals += Dispatch(map, lots, buildings, commuters, book, costs, t);
            book.Totals += totals with { Sent = 0 };
            // The book keeps only the fire numbers some lot still carries. Fires that have burned
            // down or been put out are dropped.
            book.Forget(lots.All.Where(l => l.Fire != 0).Select(l => l.Fire));
        }

        return new Result(totals, changed, false, events);
    }

    /// <summary>
    /// Moves every appliance one tick: out along its road to the lot, then works the
    /// blaze out, then back along the same road. Each step costs what entering the
    /// tile costs the rest of traffic.
    /// </summary>
    private static FireTotals Drive(
        Map map, LotTable lots, BuildingTable buildings, FireBook book, int[] costs, Tuning t)
    {
        var totals = new FireTotals();
        // Speed is in hundredths of a tile cost. For example, 1.5 gives 150 a tick: entering a
        // cost-100 tile leaves 50 carried into the next step.
        var speed = Math.Max(1, (int)(t.FireEngineSpeed * 100 + 0.5));

        // This iterates over a copy, so engines sent home can leave the book's list safely.
        foreach (var engine in book.Engines.ToList())
        {
            // The station is gone: the appliance goes home and the lot keeps burning.
            if (!buildings.TryGet(engine.Station, out var station) || !Fire.IsFire(station))
            {
                book.Home(engine);
                continue;
            }

            // What it was sent to burned down or went out without it: turn round.
            if (engine.State != EngineState.Back
                && !(lots.TryGet(engine.Lot, out var at) && Fire.IsBurning(map, at)))
                TurnBack(engine);

            if (engine.State == EngineState.Working)
            {
                // The arrival tick does not count as work. With FireEngineWork 3, the blaze goes
                // out on the third tick after the engine arrives.
                if (++engine.Worked < t.FireEngineWork) continue;

                // Worked long enough: the blaze goes out on every tile of its lot.
                SetBurning(map, lots.Get(engine.Lot), 0, 0);
                totals = totals with { PutOut = totals.PutOut + 1 };
                TurnBack(engine);
                continue;
            }

            var step = engine.State == EngineState.Back ? -1 : 1;
            engine.Progress += speed;

            while (true)
            {
                var next = engine.At + step;
                if (next < 0 || next >= engine.Route.Length) break;

                var cell = engine.Route[next];
                if (!Roads.IsRoad(map, cell))
                {
                    book.Home(engine); // the road under the crew is gone: withdraw at once
                    break;
                }

                var cost = TrafficPass.Enter(costs, map, cell);
                if (IsDiagonalStep(map, engine.Route[engine.At], cell)) cost = TrafficPass.DiagonalCost(cost);

                // If progress cannot pay for the next tile, it is kept for the next tick rather
                // than lost.
                if (engine.Progress < cost) break;

                engine.Progress -= cost;
                engine.At = next;
            }

            if (engine.State == EngineState.Back && engine.At == 0)
            {
                book.Home(engine); // back at the station: the crew is free again
                continue;
            }

            // Only an outbound engine that reaches the last route tile starts work.
            if (engine.State == EngineState.Back || engine.At != engine.Route.Length - 1) continue;

            engine.State = EngineState.Working;
            engine.Progress = 0;

            var lot = lots.Get(engine.Lot);
            totals = totals with
            {
                Arrived = totals.Arrived + 1,

                // How long the blaze had been burning when the crew arrived.
                WaitTicks = totals.WaitTicks + map.Burning[map.Index(lot.X, lot.Y)]
            };
        }

        return totals;
    }

    /// <summary>
    /// The appliances on the map, for drawing: each at its place along its road,
    /// including how far it is through the step it is taking.
    /// </summary>
    public static EngineView[] Views(Map map, FireBook book, Tuning t)
    {
        if (book.Engines.Count == 0) return [];

        var costs = TrafficPass.CostTable(t);
        var views = new EngineView[book.Engines.Count];
        for (var i = 0; i < views.Length; i++)
        {
            var engine = book.Engines[i];

            // The progress towards the next tile, as a fraction of what entering it costs.
            var at = (float)engine.At;
            var step = engine.State == EngineState.Back ? -1 : 1;
            var next = engine.At + step;
            if (engine.State != EngineState.Working && engine.Progress > 0
                && next >= 0 && next < engine.Route.Length)
            {
                var come = engine.Route[next];
                var cost = Roads.IsRoad(map, come) ? TrafficPass.Enter(costs, map, come) : 100;
                if (IsDiagonalStep(map, engine.Route[engine.At], come)) cost = TrafficPass.DiagonalCost(cost);
                // The fraction is capped below 1 so the drawn engine never reaches the next tile
                // before it actually enters it. For example, progress 50 of cost 100 draws it half
                // a tile along, backwards when it is returning.
                at += step * Math.Min(0.99f, (float)engine.Progress / Math.Max(1, cost));
            }

            views[i] = new EngineView(engine.Id, engine.Station, engine.Lot, engine.State, engine.Route, at);
        }

        return views;
    }

    /// <summary>How many appliances are free to be sent, over all stations.</summary>
    public static int FreeEngines(
        Map map, BuildingTable buildings, CommuterTable commuters, FireBook book, Tuning t)
    {
        if (book.Reached.Count == 0) return 0;

        return Free(map, buildings, commuters, book, t).Values.Sum();
    }

    /// <summary>
    /// Every fire station's appliances that are at home, by station: what its staff
    /// crews less what it has out.
    /// </summary>
    public static Dictionary<ushort, int> Home(
        BuildingTable buildings, CommuterTable commuters, FireBook book, Tuning t)
    {
        var home = new Dictionary<ushort, int>();

        Dictionary<ushort, int>? staff = null;
        foreach (var station in buildings.All)
        {
            if (!Fire.IsFire(station)) continue;

            // Looked up only once a fire station is found.
            staff ??= Fire.Staff(buildings, commuters);

            // Clamped so that a station with more engines out than its staff now crews reports 0,
            // not a negative count.
            home[station.Id] = Math.Max(0, Engines(staff, station, t)
                - book.Engines.Count(e => e.Station == station.Id));
        }

        return home;
    }

    /// <summary>
    /// Sends free appliances to the burning lots no crew is on the way to or at, in
    /// order of fire number, then lot id: each from the free station nearest by road.
    /// </summary>
    private static FireTotals Dispatch(
        Map map, LotTable lots, BuildingTable buildings, CommuterTable commuters,
        FireBook book, int[]? costs, Tuning t)
    {
        var totals = new FireTotals();

        // Lots a crew is already on the way to or working are not sent for again.
        var sent = book.Engines.Where(e => e.State != EngineState.Back).Select(e => e.Lot).ToHashSet();
        var burning = lots.All.Where(l => Fire.IsBurning(map, l) && !sent.Contains(l.Id))
            .OrderBy(l => l.Fire).ThenBy(l => l.Id)
            .ToList();
        if (burning.Count == 0) return totals;

        var free = Free(map, buildings, commuters, book, t);
        if (free.Count == 0) return totals;

        var drive = costs ?? TrafficPass.CostTable(t);

        foreach (var target in burning)
        {
            // The road tiles beside each free station; a tile beside two belongs to the lower id.
            var beside = new Dictionary<int, ushort>();
            foreach (var (id, _) in free)
                foreach (var tile in Plants.SideRoads(map, buildings.Get(id)))
                    beside.TryAdd(tile, id);

            // A lot with no road to any free station is skipped, and later targets are still
            // tried.
            if (Route(map, target, beside, drive) is not { } found) continue;
            var (station, path) = found;

            book.Send(station, target.Id, path);
            totals = totals with { Sent = totals.Sent + 1 };

            if (--free[station] == 0) free.Remove(station);
            if (free.Count == 0) break;
        }

        return totals;
    }

    /// <summary>
    /// Every fire station beside a road that has appliances free to send, by station:
    /// what its staff crews (see <see cref="Engines"/>) less what it has out.
    /// </summary>
    internal static SortedDictionary<ushort, int> Free(
        Map map, BuildingTable buildings, CommuterTable commuters, FireBook book, Tuning t)
    {
        var free = new SortedDictionary<ushort, int>();

        Dictionary<ushort, int>? staff = null;
        foreach (var station in buildings.All)
        {
            // A station with no road beside it can never send, so it is left out. This differs
            // from Home.
            if (!Fire.IsFire(station) || !Plants.SideRoads(map, station).Any()) continue;

            // Looked up only once a fire station beside a road is found.
            staff ??= Fire.Staff(buildings, commuters);

            var engines = Engines(staff, station, t)
                - book.Engines.Count(e => e.Station == station.Id);

            if (engines > 0) free[station.Id] = engines;
        }

        return free;
    }

    /// <summary>
    /// How many appliances a station's staff man: one per
    /// <see cref="Tuning.FireEngineCrew"/> workers, and at least one if it has any staff.
    /// </summary>
    public static int Engines(Dictionary<ushort, int> staff, Building station, Tuning t)
    {
        var minded = staff.GetValueOrDefault(station.Id);
        if (minded <= 0) return 0;

        // For example, 7 staff with a crew of 3 man 2 engines, and 2 staff with a crew of 3 still
        // man 1. A crew setting of zero or less counts as 1.
        return Math.Max(1, minded / Math.Max(1, t.FireEngineCrew));
    }

    /// <summary>
    /// The station a fire at <paramref name="lot"/> is answered from, and the road its
    /// appliance takes: the cheapest road from the lot's front roads to a tile beside a
    /// free station, ties broken by tile. The path starts beside the station and ends
    /// at the lot.
    /// </summary>
    internal static (ushort Station, int[] Path)? Route(
        Map map, Lot lot, Dictionary<int, ushort> beside, int[] costs)
    {
        var dist = new Dictionary<int, int>();
        var back = new Dictionary<int, int>();
        var open = new PriorityQueue<int, (int Cost, int Tile)>();

        foreach (var front in TrafficPass.FrontRoads(map, lot).Order())
            if (dist.TryAdd(front, 0)) open.Enqueue(front, (0, front));

        while (open.TryDequeue(out var here, out var rank))
        {
            if (rank.Cost > dist[here]) continue;

            // The first station tile taken off the queue is the nearest.
            if (beside.TryGetValue(here, out var station))
            {
                var path = new List<int> { here };
                while (back.TryGetValue(path[^1], out var step)) path.Add(step);

                return (station, path.ToArray());
            }

            var x = here % map.Width;
            var y = here / map.Width;
            for (var d = 0; d < 8; d++)
            {
                if (!Roads.Linked(map, x, y, d)) continue;

                var next = map.Index(x + Roads.Dx[d], y + Roads.Dy[d]);

                // The appliance drives the path the other way, so a step costs entering this tile.
                var enter = TrafficPass.Enter(costs, map, here);

                var cost = rank.Cost + (Roads.IsDiagonal(d) ? TrafficPass.DiagonalCost(enter) : enter);

                // Only a strictly cheaper cost replaces a known one. The stale queue entry is
                // skipped above.
                if (dist.TryGetValue(next, out var seen) && seen <= cost) continue;

                dist[next] = cost;
                back[next] = here;
                open.Enqueue(next, (cost, next));
            }
        }

        return null;
    }

    /// <summary>Sends an appliance home, dropping its job.</summary>
    private static void TurnBack(FireEngine e)
    {
        e.State = EngineState.Back;
        e.Lot = 0;
        e.Worked = 0;
        e.Progress = 0;
    }

    /// <summary>True for a step between two cells in different columns and different rows.</summary>
    private static bool IsDiagonalStep(Map map, int from, int to) =>
        from % map.Width != to % map.Width && from / map.Width != to / map.Width;

    /// <summary>True for a built, occupied lot of a zone that burns and that is not burning yet.</summary>
    public static bool CanCatch(Map map, Lot lot) =>
        Fire.Burns(lot.Zone) && map.Built[map.Index(lot.X, lot.Y)] > 0
        && !LotTable.IsVacant(map, lot) && !Fire.IsBurning(map, lot);

    /// <summary>Marks a lot with its fire and every one of its tiles with how long it has burned.</summary>
    private static void SetBurning(Map map, Lot lot, int fire, byte ticks)
    {
        lot.Fire = fire;
        foreach (var tile in lot.Tiles())
            map.Burning[map.Index(tile.X, tile.Y)] = ticks;
    }

    /// <summary>The other lots that share an edge with <paramref name="lot"/>, by id.</summary>
    internal static List<Lot> Touching(Map map, LotTable lots, Lot lot)
    {
        // The sorted set drops duplicate ids and fixes the order, so spreading draws from the
        // generator in the same order every time. Only edge neighbours count; corners do not.
        var ids = new SortedSet<ushort>();
        foreach (var tile in lot.Tiles())
            for (var d = 0; d < 4; d++)
            {
                var x = tile.X + DistanceField.Dx[d];
                var y = tile.Y + DistanceField.Dy[d];
                if (!map.InBounds(x, y)) continue;

                var id = map.Lot[map.Index(x, y)];
                if (id != 0 && id != lot.Id) ids.Add(id);
            }

        return ids.Select(lots.Get).ToList();
    }
}
