/*
 * Brings newcomers into housing each tick and places households that must find or change homes.
 * Run first lands arrivals whose houses are ready (Finish). Then, if the pace roll passes, it
 * repeatedly picks an open job slot, walks the road network outward from that job (Search), ranks
 * the places found (Best), and either moves a household into a lot with room or plants a new lot
 * and queues an Arrival for Finish. Rebuild, Rehouse, Move and Seek reuse that search through a
 * Day record, which also holds a per-tile plantability cache cleared whenever a lot is planted.
 * ShareJobs and Unemployed decide which household on a lot holds which commuter seat.
 */
namespace BrateTor.Sim;

public static partial class ArrivalPass
{
    /// <summary>
    /// Returns the union of GrowthChange flags from landing arrivals and from each newcomer placed;
    /// GrowthChange.None means nothing changed this tick.
    /// </summary>
    public static GrowthChange Run(Map map, LotTable lots, BuildingTable buildings, CommuterTable commuters,
        List<Arrival> arrivals, RebuildBudget rebuilds, Rng rng, Tuning t, int tick, int taxRate, Development development,
        Dictionary<int, bool>? plantable = null, ShopRouteTable? routes = null, double grace = 0, SchoolRouteTable? schools = null,
        ClinicRouteTable? clinics = null, int population = 0)
    {
        // Landing runs before the Arrivals gate, so shells already under construction still fill
        // even when new arrivals are switched off.
        var built = Finish(map, lots, buildings, commuters, arrivals, t, tick);

        if (!development.Arrivals) return built;
        // Maps each job slot to its count of open places; PickJob, LowRoom and Settle read and
        // decrement this same dictionary through the loop below.
        var open = TrafficPass.OpenJobs(map, lots, commuters, arrivals, t, buildings);
        var jobless = Jobless(lots, commuters);  // the seekers already held

        // While there is Low room and a plant is short of hands, appeal doesn't hold arrivals back.
        var midRoom = LowRoom(open, jobless) > 0 && PlantShort(open, buildings);
        // Appeal scales the pace down when average happiness is low, unless midRoom holds. For
        // example, with ArrivalShare 0.5, 48 empty places, one worker per home and Appeal 0.5:
        // 0.5·48/240 = 0.1, times 0.5 gives a 5% chance this tick.
        var pace = Pace(open, jobless, lots, t) * (midRoom ? 1 : Appeal(lots, t));
        // Pace is capped at 1, so a full pace skips the roll; a fractional pace is one chance roll
        // for the whole tick, not one roll per newcomer.
        if (pace <= 0 || pace < 1 && !rng.Chance(pace)) return built;

        var employed = Employed(lots, commuters);
        // The same cache is filled by AnyPlace and Search below, so a tile's plantability is asked
        // of GrowthPass at most once until it is cleared.
        plantable ??= [];
        // Stops early when no housing lot has room and no empty housing tile by a road can be
        // planted, since Search could find nothing.
        if (!AnyPlace(map, lots, arrivals, plantable, t)) return built;

        // Index residential frontage
        var homesAt = new Dictionary<int, List<Lot>>();
        // A lot that fronts several roads is listed under each one, so Search finds it from
        // whichever road it reaches first; the seen stamps in Search keep it from being listed
        // twice.
        foreach (var lot in lots.All)
            if (lot.Zone == Zone.Housing)
                foreach (var road in TrafficPass.FrontRoads(map, lot))
                    (homesAt.TryGetValue(road, out var at) ? at : homesAt[road] = []).Add(lot);

        // The tax term is subtracted from every Score. For example, a rate 2 points above
        // TaxNeutral with TaxSensitivity 0.5 lowers every candidate by 1.0. Shops stays null when
        // no shop routes were given, which also turns off the unhappiness gate in WouldBeUnhappy.
        var day = new Day(map, lots, buildings, commuters, arrivals, rebuilds, rng, t, tick,
                          (taxRate - t.TaxNeutral) * t.TaxSensitivity, homesAt, employed, plantable,
                          new SearchState(map.TileCount), TrafficPass.CostTable(t))
        {
            Shops = routes == null ? null : (new DesirabilityPass.NearbyHomes(map, lots, routes), routes, grace),
            Clinics = ClinicsFor(map, lots, clinics, population, t),
            Schools = SchoolsFor(map, lots, schools, population, t),
            Rail = TrafficPass.RidesOf(map, lots, buildings, t),
        };
        // The work field is built lazily, only when StaysHome or PlaceMood first asks SecondCost
        // for a second hand's commute.
        day.Work = new(() => OpenWork(day, open, jobless));
        // Computed once from the open table before the loop and passed to PickJob as its midRoom
        // argument.
        var anyMid = AnyMidOpen(open);
        // Each shortfall count lets PickJob favour that kind of slot while it stays above zero;
        // schools and clinics are counted only when such a building exists.
        var shortOnShops = routes == null ? 0 : ShoppingPass.Short(lots, commuters, routes, arrivals, t);
        var shortOnSchools = schools != null && buildings.All.Any(Schools.IsSchool) ? Schools.Short(lots, buildings, commuters, schools, arrivals, t) : 0;
        var shortOnClinics = clinics != null && buildings.All.Any(Clinics.IsClinic) ? Clinics.Short(lots, buildings, commuters, clinics, arrivals, t) : 0;
        // Police shortfall is counted without a route table, from buildings and commuters alone.
        var shortOnPolice = Responders.Short(map, buildings, commuters, arrivals);

        var brought = 0;
        // Both caps bound the loop: ArrivalsPerTick counts successful placements, SearchTries
        // counts every attempt, including failed ones.
        for (var tries = 0; brought < t.ArrivalsPerTick && tries < t.SearchTries; tries++)
        {
            // LowRoom is recomputed on each try because Settle decrements open as places are
            // taken; a null pick means no slot qualifies any more.
            if (PickJob(open, buildings, lots, anyMid, LowRoom(open, jobless) > 0, shortOnShops > 0, shortOnSchools > 0, shortOnClinics > 0, shortOnPolice > 0, rng) is not { } job) break;

            var level = JobSlot.Level(job);
            // Each newcomer draws its own household size and worker count before the search.
            var (residents, workers) = Draw(rng, t);
            var who = new Newcomer(level, residents, workers);

            // Try the candidates in order of score and take the first place that works.
            var result = Settle(day, open, job, who, Search(day, TrafficPass.JobRoads(map, lots, buildings, JobSlot.Key(job)), level, [JobSlot.Key(job)], null));
            // Settle reports Lots only when it planted a new lot on open land, whose tiles can
            // change other tiles' plantability, so the cached answers are dropped.
            if (result.HasFlag(GrowthChange.Lots)) plantable.Clear();   // the plant was taken

            built |= result;
            if (result == GrowthChange.None) { open.Remove(job); continue; }   // unreachable for now; count it out so the loop ends
            brought++;
            // Each placement into a short service slot lowers that shortfall, so PickJob stops
            // preferring the slot once the gap is closed.
            if (ShoppingPass.IsShopSlot(lots, job)) shortOnShops--;
            if (Schools.IsSchoolSlot(buildings, job)) shortOnSchools--;
            if (Clinics.IsClinicSlot(buildings, job)) shortOnClinics--;
            if (Responders.IsSlot(buildings, job)) shortOnPolice--;
        }

        return built;
    }

    // Every resident's job — lot residents plus commuters away. A worker away still
    // fills their place.
    public static Dictionary<ushort, int> Employed(LotTable lots, CommuterTable commuters)
    {
        // Maps each home lot id to the number of its residents in work. Commuter group sizes are
        // summed per home, then capped by how many households of each level live there.
        var all = new Dictionary<ushort, int>();
        Dictionary<ushort, int>? mid = null;
        foreach (var g in commuters.All)
        {
            all[g.Home] = all.GetValueOrDefault(g.Home) + g.Size;
            // Mid group sizes are kept apart so the cap can be applied per level; the dictionary
            // is created only when a Mid group exists.
            if (g.Level == Wealth.Mid) (mid ??= [])[g.Home] = mid.GetValueOrDefault(g.Home) + g.Size;
        }
        foreach (var home in all.Keys.ToList())
        {
            var here = lots.HouseholdsOn(home);
            var inMid = here.Count(h => h.Level == Wealth.Mid);
            // Homes with no Mid household and no Mid commuters keep the plain sum of their group
            // sizes.
            if (inMid == 0 && mid?.ContainsKey(home) != true) continue;
            var away = mid != null ? mid.GetValueOrDefault(home) : 0;
            // The Low share is the total minus the Mid workers away; both shares are then capped
            // by EmployedCount.
            all[home] = EmployedCount(here, all[home] - away, away);
        }
        return all;
    }

    public static int EmployedCount(IReadOnlyList<Household> here, int low, int mid)
    {
        var n = 0;
        foreach (var h in here) if (h.Level == Wealth.Mid) n++;
        // With no Mid household and no Mid workers, the Low count passes through unchanged.
        // Otherwise each level is capped at its number of households. For example, 3 households
        // with 1 Mid, low = 4, mid = 2 gives min(4, 2) + min(2, 1) = 3.
        return n == 0 && mid == 0 ? low : Math.Min(low, here.Count - n) + Math.Min(mid, n);
    }

    // The hands without work: who's Low and who Mid.
    public static (int Low, int Mid) WithoutWork(IReadOnlyList<Household> here, int low, int mid)
    {
        // A household counts as idle only when neither of its hands got a seat; idle Low
        // households go to the first count and all other idle households to the second.
        var idle = Unemployed(here, low, mid);
        var nLow = 0;
        var nMid = 0;
        for (var i = 0; i < here.Count; i++)
            if (idle[i] && here[i].Level == Wealth.Low) nLow++;
            else if (idle[i]) nMid++;
        return (nLow, nMid);
    }

    // Who has no job: held jobs keep their seats first, then the first hands, then the second hands.
    public static bool[] Unemployed(IReadOnlyList<Household> here, int low, int mid)
    {
        // Seats are the number of Mid and Low job places the lot's commuters hold; each Take uses
        // one, and a level with none left refuses.
        var seats = (Mid: mid, Low: low);
        var filled = new bool[here.Count];
        var lower = new bool[here.Count];
        for (var i = 0; i < here.Count; i++)
        {
            var h = here[i];
            // First pass: a hand already holding a slot of its own level keeps a seat before
            // anyone else can take it, so existing jobs are not reshuffled.
            if (OwnLevel(h, h.Job1) is { } first) filled[i] = Take(first, ref seats);
            if (h.Workers >= 2 && OwnLevel(h, h.Job2) is { } second) lower[i] = Take(second, ref seats);
        }

        for (var i = 0; i < here.Count; i++)
            if (!filled[i]) filled[i] = here[i].CanMoveUp && Take(Wealth.Mid, ref seats) || Take(here[i].Level, ref seats);

        // The second hands take what's left.
        for (var i = 0; i < here.Count; i++)
            if (!lower[i] && here[i].Level == Wealth.Low && !here[i].CanMoveUp && here[i].Workers >= 2) lower[i] = Take(Wealth.Low, ref seats);
        for (var i = 0; i < here.Count; i++)
            if (!lower[i] && (here[i].Level == Wealth.Mid || here[i].CanMoveUp) && here[i].Workers >= 2) lower[i] = Take(Wealth.Mid, ref seats) || Take(Wealth.Low, ref seats);

        var idle = new bool[here.Count];
        for (var i = 0; i < here.Count; i++) idle[i] = !filled[i] && !lower[i];
        return idle;
    }

    /// <summary>
    /// Returns the level of the held slot. A household that CanMoveUp keeps only a held Mid slot; a
    /// held Low slot gives null, so that hand competes again as if unheld.
    /// </summary>
    private static Wealth? OwnLevel(Household h, int? slot) => slot is { } s && (!h.CanMoveUp || JobSlot.Level(s) == Wealth.Mid) ? JobSlot.Level(s) : null;

    // Chance this tick of bringing someone in. The empty jobs' size over how long people stay,
    // throttled through arrival_share.
    public static double Pace(Dictionary<int, int> open, int jobless, LotTable lots, Tuning t)
    {
        // Open places beyond the idle workers already here; only positive slot counts are summed,
        // and the result is floored at 0.
        var empty = Math.Max(0, open.Values.Where(n => n > 0).Sum() - jobless);
        var (homes, jobs) = (0, 0);
        foreach (var h in lots.Households) { homes++; jobs += h.Workers; }
        // Share is the mean workers per household, at least 1. For example, 10 households with 15
        // workers gives 1.5, so each empty place weighs two thirds as much.
        var share = homes == 0 ? 1 : Math.Max(1.0, (double)jobs / homes);   // share <= 1 read as no data
        // With ArrivalShare 1, 120 empty places and a share of 2: 120/480 = 0.25.
        return Math.Min(1, t.ArrivalShare * empty / (240.0 * share));
    }

    // How good the streets feel; scales arrivals.
    public static double Appeal(LotTable lots, Tuning t)
    {
        // Mean happiness is mapped linearly between ArrivalHappinessMin and ArrivalHappinessFull.
        // For example, Min 40, Full 80 and a mean of 60 give 0.5. With no households the result is
        // 1.
        long sum = 0; var n = 0;
        foreach (var h in lots.Households) { sum += h.Happiness; n++; }
        if (n == 0) return 1;
        var mean = (double)sum / n;
        // When Full is not above Min the ramp has no width, so the result becomes a step: 1 at or
        // above Full, else 0.
        return t.ArrivalHappinessFull > t.ArrivalHappinessMin
            ? Math.Clamp((mean - t.ArrivalHappinessMin) / (t.ArrivalHappinessFull - t.ArrivalHappinessMin), 0, 1)
            : mean >= t.ArrivalHappinessFull ? 1 : 0;
    }

    internal static int Jobless(LotTable lots, CommuterTable commuters)
    {
        var n = 0;
        // Workers living here minus those already in commuter groups; floored at 0, so a surplus
        // of group seats never shows as negative joblessness.
        foreach (var h in lots.Households) n += h.Workers;
        foreach (var g in commuters.All) n -= g.Size;
        return Math.Max(0, n);
    }

    private static bool PlantShort(Dictionary<int, int> open, BuildingTable buildings)
    {
        foreach (var (slot, n) in open)
            if (n > 0 && JobSlot.IsPlant(slot) && !CivicServices.IsServiceSlot(buildings, slot) && n > buildings.Get((ushort)(JobSlot.Key(slot) - 65536)).Spare) return true;
        return false;
    }

    /// <summary>
    /// Recomputes the open table and joblessness from scratch, for callers that hold no open
    /// dictionary of their own.
    /// </summary>
    internal static int LowRoomFor(Map map, LotTable lots, BuildingTable buildings, CommuterTable commuters, List<Arrival> arrivals, Tuning t)
        => LowRoom(TrafficPass.OpenJobs(map, lots, commuters, arrivals, t, buildings), Jobless(lots, commuters));

    private static int LowRoom(Dictionary<int, int> open, int jobless)
    {
        var room = 0;
        foreach (var (slot, n) in open)
            if (n > 0 && JobSlot.Level(slot) == Wealth.Low) room += n;
        // Open Low places minus idle workers; the result can be negative, and callers test for a
        // value above 0.
        return room - jobless;
    }

    /// <summary>
    /// Open Mid places left after every worker in a household that CanMoveUp is assumed to take
    /// one; 0 when there are no open Mid places at all.
    /// </summary>
    public static int MidOpen(Map map, LotTable lots, BuildingTable buildings, CommuterTable commuters, List<Arrival> arrivals, Tuning t)
    {
        var open = TrafficPass.OpenJobs(map, lots, commuters, arrivals, t, buildings);
        var slots = 0;
        foreach (var (slot, n) in open)
            if (n > 0 && JobSlot.Level(slot) == Wealth.Mid) slots += n;
        if (slots == 0) return 0;
        var rising = 0;
        foreach (var h in lots.Households) if (h.CanMoveUp) rising += h.Workers;
        return Math.Max(0, slots - rising);
    }

    private static bool AnyMidOpen(Dictionary<int, int> open)
    {
        foreach (var (slot, n) in open)
            if (n > 0 && JobSlot.Level(slot) == Wealth.Mid) return true;
        return false;
    }

    /// <summary>
    /// Reports why no Mid newcomer would come. Every open Mid job's roads seed one search with a
    /// throwaway Day (fixed seed, tick 0). It returns None as soon as a desirable enough place
    /// would not leave a one-worker Mid household unhappy. It returns NoClinic if some place failed
    /// only for lack of a clinic, and Low otherwise.
    /// </summary>
    public static MidShort MidShortOf(Map map, LotTable lots, BuildingTable buildings, CommuterTable commuters, List<Arrival> arrivals, ShopRouteTable routes, ClinicRouteTable? clinics, int population, Dictionary<int, bool> plantable, Tuning t)
    {
        var open = TrafficPass.OpenJobs(map, lots, commuters, arrivals, t, buildings);
        var roads = new HashSet<int>();
        foreach (var (slot, n) in open)
            if (n > 0 && JobSlot.Level(slot) == Wealth.Mid) roads.UnionWith(TrafficPass.JobRoads(map, lots, buildings, JobSlot.Key(slot)));
        if (roads.Count == 0) return MidShort.None;

        var day = NewDay(map, lots, buildings, commuters, arrivals, new RebuildBudget(), routes, DesirabilityPass.ShopGrace(population, t), new Rng(0), t, 0, plantable, null, null, clinics, population);
        var who = new Newcomer(Wealth.Mid, 1, 1);
        var result = MidShort.Low;
        // No job keys are passed, so this search uses no rail seeds; the candidates come in Best
        // order.
        foreach (var c in Best(Search(day, roads.Order(), Wealth.Mid), t))
        {
            if (Desirability(map, c, Wealth.Mid) < t.MidPlaceMin) continue;
            if (!WouldBeUnhappy(day, c, who)) return MidShort.None;
            if (NoClinic(day, c, who)) result = MidShort.NoClinic;
        }
        return result;
    }

    /// <summary>
    /// Surveys housing land from a Low one-worker newcomer's view. It counts places they would
    /// take, places only the commute rules out, and other places. It also finds the nearest commute
    /// among the far ones, lots whose unhappy residents would leave over the commute, room in
    /// existing homes, and second hands waiting for work.
    /// </summary>
    public static HomeLand Survey(Map map, LotTable lots, BuildingTable buildings, CommuterTable commuters, List<Arrival> arrivals, ShopRouteTable routes, SchoolRouteTable? schools, ClinicRouteTable? clinics, int population, Dictionary<int, bool> plantable, Tuning t)
    {
        var n = map.TileCount;
        var day = NewDay(map, lots, buildings, commuters, arrivals, new RebuildBudget(), routes, DesirabilityPass.ShopGrace(population, t), new Rng(0), t, 0, plantable, null, schools, clinics, population);
        var work = WorkFor(day);
        // Commute costs are in hundredths, so a CommuteMax of 20 allows a cost of 2000.
        var limit = t.CommuteMax * 100;
        int[] field;
        if (work.Any)
        {
            var seeds = new List<TrafficPass.Trains.Seed>();
            var r = day.Rail;
            // The field reaches twice the commute limit, so land just past the limit still gets a
            // finite cost and can report the nearest far commute.
            if (r != null) foreach (var k in work.Keys) r.SeedsFor(k, Wealth.Low, 2 * limit, day.Costs, seeds);
            field = JobReach.Search(map, work.Roads, seeds, day.Costs, 2 * limit);
        }
        else
        {
            field = new int[n];
            // With nowhere to work every cost is int.MaxValue, so every place counts as far and
            // the nearest commute comes out null.
            Array.Fill(field, int.MaxValue);
        }

        var who = new Newcomer(Wealth.Low, 1, 1);
        var room = 0;
        int tiles = 0, farTiles = 0, otherTiles = 0;
        var nearest = int.MaxValue;
        var far = new HashSet<int>();
        var leaving = new HashSet<ushort>();

        // A negative road means the land reaches no road, which is treated as unreachable.
        int CostAt(int road) => road < 0 ? int.MaxValue : field[road];

        // true: a newcomer would settle; false: only the commute keeps them away; null: unhappy anyway.
        bool? Takes(int tile, Lot? home, int road)
        {
            var cost = CostAt(road);
            // Beyond the commute limit the place counts as far without a mood check.
            if (cost > limit) return false;
            var mood = PlaceMood(day, new Candidate(tile, home, 0, cost, road), who);
            if (mood.Target >= t.UnhappyBelow) return true;
            // The neutral commute is a share of the limit; a commute at or below it is assumed to
            // cost no happiness.
            var neutral = (int)(t.HappinessCommuteNeutral * limit);
            // When the commute is already neutral, something other than the commute makes the
            // place unhappy.
            if (cost <= neutral) return null;
            // The mood is re-scored as if the commute were neutral: if the place would then pass,
            // only the commute keeps newcomers away.
            var closer = mood with { Commute = HappinessPass.CommuteTerm(neutral, t) };
            return closer.Target >= t.UnhappyBelow ? false : null;
        }

        void Count(int tile, bool? takes, int cost)
        {
            if (takes == true) tiles++;
            else if (takes == false)
            {
                farTiles++;
                far.Add(tile);
                nearest = Math.Min(nearest, cost);
            }
            else otherTiles++;
        }

        // Open housing land here means a housing-zoned tile with no lot that is not a road; unlike
        // AnyLand it does not check the settle and rubble layers.
        bool IsLand(int i) => map.Zone[i] == (byte)Zone.Housing && map.Lot[i] == 0 && !Roads.IsRoad(map, i);

        foreach (var lot in lots.All)
        {
            if (lot.Zone != Zone.Housing) continue;
            var vacant = LotTable.IsVacant(map, lot);
            var hasRoom = HasRoom(map, lots, lot, arrivals, t);
            // Lots under construction count each road-access tile as taken land, without a mood
            // check.
            if (LotTable.IsUnderConstruction(map, lot))
            {
                foreach (var tile in lot.Tiles())
                    if (map.RoadAccess[map.Index(tile.X, tile.Y)] != 0) tiles++;
                continue;
            }
            // A household counts as unhappy here once its Unhappy count reaches half of
            // UnhappyCycles; for example, 3 of 6 cycles.
            var unhappy = !vacant && lots.HouseholdsOn(lot.Id).Any(h => h.Unhappy * 2 >= t.UnhappyCycles);
            // Occupied lots that are full and content add nothing to the survey.
            if (!vacant && !hasRoom && !unhappy) continue;
            var road = -1;
            foreach (var r in TrafficPass.FrontRoads(map, lot))
                if (road < 0 || CostAt(r) < CostAt(road)) road = r;
            var takes = Takes(map.Index(lot.X, lot.Y), lot, road);
            // Unhappy households that only the commute would drive away are listed as leaving.
            if (unhappy && takes == false) leaving.Add(lot.Id);
            // Room counts homes minus current households; unlike HasRoom, pending arrivals are not
            // subtracted here.
            if (hasRoom && takes == true) room += OccupancyPass.Homes(map, lot, t) - lots.HouseholdsOn(lot.Id).Count;
            if (vacant)
                foreach (var tile in lot.Tiles())
                    if (map.RoadAccess[map.Index(tile.X, tile.Y)] != 0) Count(map.Index(tile.X, tile.Y), takes, CostAt(road));
        }

        // Nearest road for each piece of open land, ties broken by the cheaper road.
        var nearestRoad = new int[n];
        // A multi-source breadth-first walk from every road tile over open housing land gives each
        // land tile its nearest road in 8-connected steps.
        var steps = new int[n];
        Array.Fill(nearestRoad, -1);
        var queue = new Queue<int>();
        for (var i = 0; i < n; i++)
            if (Roads.IsRoad(map, i)) { nearestRoad[i] = i; queue.Enqueue(i); }
        while (queue.TryDequeue(out var i))
        {
            var x = i % map.Width;
            var y = i / map.Width;
            for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    // The offset is skipped only when both dx and dy are zero, which is the tile
                    // itself.
                    if ((dx | dy) == 0 || !map.InBounds(x + dx, y + dy)) continue;
                    var j = map.Index(x + dx, y + dy);
                    // The walk spreads only through open housing land, so land cut off from roads
                    // by other tiles keeps -1 and is not counted.
                    if (!IsLand(j)) continue;
                    if (nearestRoad[j] < 0)
                    {
                        nearestRoad[j] = nearestRoad[i];
                        steps[j] = steps[i] + 1;
                        queue.Enqueue(j);
                    }
                    else if (steps[j] == steps[i] + 1 && CostAt(nearestRoad[i]) < CostAt(nearestRoad[j])) nearestRoad[j] = nearestRoad[i];
                }
        }
        // Only land tiles with road access are counted, each judged by its nearest road.
        for (var i = 0; i < n; i++)
            if (IsLand(i) && map.RoadAccess[i] != 0) Count(i, Takes(i, null, nearestRoad[i]), CostAt(nearestRoad[i]));

        // Second hands waiting for work, and those with no open Low job in reach.
        var open = TrafficPass.OpenJobs(map, lots, commuters, arrivals, t, buildings);
        var lowRoads = new List<int>();
        var lowKeys = new List<int>();
        // Slots are taken in key order so the road and key lists, and with them the work field,
        // come out the same on every run.
        foreach (var (slot, count) in open.OrderBy(o => o.Key))
            if (count > 0 && JobSlot.Level(slot) == Wealth.Low)
            {
                lowKeys.Add(JobSlot.Key(slot));
                lowRoads.AddRange(TrafficPass.JobRoads(map, lots, buildings, JobSlot.Key(slot)));
            }
        var reach = lowRoads.Count > 0 ? WorkField(day, lowRoads, lowKeys) : null;
        var seconds = 0;
        var secondsOut = 0;
        foreach (var lot in lots.All)
        {
            if (lot.Zone != Zone.Housing) continue;
            // A waiting second hand belongs to a two-worker household whose first hand holds a job
            // and whose second holds none.
            var waiting = lots.HouseholdsOn(lot.Id).Count(h => h.Workers >= 2 && h.Job1.HasValue && !h.Job2.HasValue);
            if (waiting == 0) continue;
            seconds += waiting;
            // Such households count as out of reach when no open Low job exists or none of their
            // front roads lies within the work field's reach.
            if (reach == null || TrafficPass.FrontRoads(map, lot).All(r => reach[r] == int.MaxValue)) secondsOut += waiting;
        }

        // Hundredths are rounded to whole commute units, so 1249 gives 12 and 1250 gives 13.
        int? nearestCommute = nearest != int.MaxValue ? (nearest + 50) / 100 : null;
        return new HomeLand(room, tiles, farTiles, otherTiles, nearestCommute, far, leaving, seconds, secondsOut, false);
    }

    private static (DesirabilityPass.NearbyHomes Near, ClinicRouteTable Routes, double Grace)? ClinicsFor(Map map, LotTable lots, ClinicRouteTable? clinics, int population, Tuning t)
    {
        // Clinic terms are left out (null) when there is no route table or the grace is not above
        // 0; the negated test also yields null for a NaN grace.
        var grace = clinics == null ? 0 : Clinics.Grace(population, t);
        if (!(grace > 0)) return null;
        return (DesirabilityPass.NearbyHomes.ForClinics(map, lots, clinics!), clinics!, grace);
    }

    private static (DesirabilityPass.NearbyHomes Near, SchoolRouteTable Routes, double Grace)? SchoolsFor(Map map, LotTable lots, SchoolRouteTable? schools, int population, Tuning t)
    {
        // Same rule as for clinics: no route table or no positive grace means the school term is
        // left out.
        var grace = schools == null ? 0 : Schools.Grace(population, t);
        if (!(grace > 0)) return null;
        return (DesirabilityPass.NearbyHomes.ForSchools(map, lots, schools!), schools!, grace);
    }

    // Arrivals whose house is ready move in; those whose job is gone leave the shell empty.
    private static GrowthChange Finish(Map map, LotTable lots, BuildingTable buildings, CommuterTable commuters, List<Arrival> arrivals, Tuning t, int tick)
    {
        // Arrivals whose ready tick has come; each is taken off the list, whether or not it lands.
        var ready = arrivals.Where(a => a.ReadyTick <= tick).ToList();
        if (ready.Count == 0) return GrowthChange.None;

        // This open table is changed by JobStands as jobs are checked, so later arrivals in this
        // pass see the updated counts.
        var open = TrafficPass.OpenJobs(map, lots, commuters, arrivals, t, buildings);
        var built = GrowthChange.None;
        var landed = new HashSet<ushort>();
        foreach (var a in ready)
        {
            arrivals.Remove(a);
            // An arrival lands only if its lot still exists at the recorded anchor tile and is
            // still under construction. A lot already landed on in this pass also qualifies,
            // because landing clears the construction marker.
            var here = lots.TryGet(a.Lot, out var lot) && map.Index(lot.X, lot.Y) == a.LotAt && (LotTable.IsUnderConstruction(map, lot) || landed.Contains(a.Lot));
            // Seekers carry no job, so their job is never checked; for others JobStands also
            // adjusts the open count when the job is gone.
            var stands = !a.Seeker && JobStands(map, lots, buildings, open, a.First);
            if (!here) continue;
            landed.Add(a.Lot);
            // A plain newcomer whose job is gone does not come. Their shell is vacated only if
            // nobody else moved in. Movers and seekers still land.
            if (!stands && !a.Moving && !a.Seeker)
            {
                if (lots.HouseholdsOn(lot.Id).Count == 0) lots.Vacate(map, lot, Vacated.NoOneCame);
                continue;
            }
            // Clearing the vacancy value ends the construction state, so later arrivals on this
            // lot in this pass match through the landed set instead.
            lots.SetVacant(map, lot, 0);
            // Movers bring their existing household object; newcomers get a fresh household at
            // HappinessStart, with Mid ones schooled.
            var household = a.Mover is { } mover
                ? lots.MoveIn(map, lot, mover)
                : Schooled(lots.MoveIn(map, lot, a.Residents, a.Workers, t.HappinessStart, a.Level, a.AtHome), t);
            // Only fresh households take the seeker flag from the arrival; a mover keeps its own.
            if (a.Mover is null) household.Seeker = a.Seeker;
            var first = stands ? a.First : null;
            var second = a.Second is { } s && JobStands(map, lots, buildings, open, s) ? s : null;
            // A household never holds a second job without a first, so a surviving second is
            // promoted.
            if (first is null && second is not null) (first, second) = (second, null);
            Join(map, lot, commuters, household, first, second, t);
            built |= GrowthChange.Built;
        }
        return built;
    }

    private static Household Schooled(Household h, Tuning t)
    {
        if (h.Level == Wealth.Mid)
        {
            // Mid newcomers arrive fully educated, floored at 0, with a Mid ceiling; Low
            // households are returned unchanged.
            h.Education = Math.Max(0, t.EducationFull);
            h.Ceiling = Wealth.Mid;
        }
        return h;
    }

    private static bool JobStands(Map map, LotTable lots, BuildingTable buildings, Dictionary<int, int> open, HeldJob held)
    {
        // A job stands when its slot is present in the open table with a count of at least 0 and
        // the plant or lot is still at its recorded tile.
        var stands = open.GetValueOrDefault(held.Slot, -1) >= 0
            && (held.AtPlant ? TrafficPass.IsPlant(map, buildings, held.Job, held.JobAt) : TrafficPass.IsLot(map, lots, held.Job, held.JobAt));
        // A job that does not stand raises its slot's count by one, creating the entry at 1 if it
        // was missing.
        if (!stands) open[held.Slot] = open.GetValueOrDefault(held.Slot) + 1;
        return stands;
    }

    public static bool NoRoomForHomes(Map map, LotTable lots, List<Arrival> arrivals, Dictionary<int, bool> plantable, Tuning t)
        => !AnyPlace(map, lots, arrivals, plantable, t);

    private static bool AnyPlace(Map map, LotTable lots, List<Arrival> arrivals, Dictionary<int, bool> plantable, Tuning t)
    {
        foreach (var lot in lots.All)
            if (lot.Zone == Zone.Housing && HasRoom(map, lots, lot, arrivals, t)) return true;
        return AnyLand(map, plantable, t);
    }

    private static bool AnyLand(Map map, Dictionary<int, bool> plantable, Tuning t)
    {
        // Counts only empty housing tiles with no lot, settle or rubble mark that touch a road in
        // any of the 8 directions and pass the plantability check.
        for (var i = 0; i < map.TileCount; i++)
            if (map.Zone[i] == (byte)Zone.Housing && map.Lot[i] == 0 && map.Settle[i] == 0 && map.Rubble[i] == 0 && NextToRoad(map, i) && CanPlant(map, i, plantable, t)) return true;
        return false;
    }

    private static bool NextToRoad(Map map, int i)
    {
        var x = i % map.Width;
        var y = i / map.Width;
        for (var dy = -1; dy <= 1; dy++)
            for (var dx = -1; dx <= 1; dx++)
                if (map.InBounds(x + dx, y + dy) && Roads.IsRoad(map, map.Index(x + dx, y + dy))) return true;
        return false;
    }

    private static bool CanPlant(Map map, int i, Dictionary<int, bool> plantable, Tuning t)
    {
        // The first check of a tile asks GrowthPass and stores the answer; callers clear the whole
        // cache after planting a lot.
        if (!plantable.TryGetValue(i, out var ok)) plantable[i] = ok = GrowthPass.CanPlant(map, i, t);
        return ok;
    }

    // Plant slots short of hands first (net of their spare); then a short shop, school, clinic or
    // police slot; then any other workplace slot; else any plant slot.
    private static int? PickJob(Dictionary<int, int> open, BuildingTable buildings, LotTable lots, bool midRoom, bool lowRoom, bool shopShort, bool schoolShort, bool clinicShort, bool policeShort, Rng rng)
    {
        // Plant slot keys offset the building id by 65536, so slot 65540 reads building 4's Spare.
        int Spare(int slot) => buildings.Get((ushort)(JobSlot.Key(slot) - 65536)).Spare;

        // Tier 1, only while there is Low room: non-service plants short of hands, each weighted
        // by its open count minus its Spare.
        List<KeyValuePair<int, int>> best = !lowRoom ? [] : open.Where(o => JobSlot.IsPlant(o.Key) && !CivicServices.IsServiceSlot(buildings, o.Key) && o.Value > Spare(o.Key))
            .Select(o => new KeyValuePair<int, int>(o.Key, o.Value - Spare(o.Key))).OrderBy(o => o.Key).ToList();
        // A shop slot is eligible only when its level has room: Low slots need Low room and Mid
        // slots need the Mid flag.
        if (best.Count == 0 && shopShort) best = open.Where(o => o.Value > 0 && ShoppingPass.IsShopSlot(lots, o.Key) && (JobSlot.Level(o.Key) == Wealth.Low ? lowRoom : midRoom)).OrderBy(o => o.Key).ToList();
        if (best.Count == 0 && schoolShort && lowRoom) best = open.Where(o => o.Value > 0 && Schools.IsSchoolSlot(buildings, o.Key)).OrderBy(o => o.Key).ToList();
        if (best.Count == 0 && clinicShort && lowRoom) best = open.Where(o => o.Value > 0 && Clinics.IsClinicSlot(buildings, o.Key)).OrderBy(o => o.Key).ToList();
        if (best.Count == 0 && policeShort && lowRoom) best = open.Where(o => o.Value > 0 && Responders.IsSlot(buildings, o.Key)).OrderBy(o => o.Key).ToList();
        // Then any non-plant slot whose level has room, then any plant slot while there is Low
        // room.
        if (best.Count == 0) best = open.Where(o => o.Value > 0 && !JobSlot.IsPlant(o.Key) && (JobSlot.Level(o.Key) == Wealth.Low ? lowRoom : midRoom)).OrderBy(o => o.Key).ToList();
        if (best.Count == 0 && lowRoom) best = open.Where(o => o.Value > 0 && JobSlot.IsPlant(o.Key)).OrderBy(o => o.Key).ToList();
        var all = best.Sum(o => o.Value);
        if (all == 0) return null;
        // Weighted pick: with (a, 3) and (b, 1), all is 4; draws 0 to 2 give a and 3 gives b.
        // Ordering by key keeps the pick the same for a given seed.
        var pick = rng.NextInt(all);
        foreach (var (job, n) in best) { pick -= n; if (pick < 0) return job; }
        return null;
    }

    // Walk the road network from the start roads (and any rail seeds); along each road, a lot
    // with room or an empty tile where a house could be built.
    private static List<Candidate> Search(Day day, IEnumerable<int> start, Wealth level = Wealth.Low, IEnumerable<int>? jobKeys = null, Lot? rebuilt = null)
    {
        // A Dijkstra search over road tiles (nodes 0 to n-1) and walked rail nodes (n to 2n-1). It
        // collects lots with room along reached roads and plantable empty tiles beside them,
        // scoring each with the cost counted so far.
        var (map, lots, arrivals, t, state, costs) = (day.Map, day.Lots, day.Arrivals, day.T, day.State, day.Costs);
        var found = new List<Candidate>();
        // The generation number marks which entries in the shared buffers belong to this search,
        // so the arrays are never cleared between searches.
        var gen = ++state.Generation;
        var (dist, counted, stamp, seen, done, queue) = (state.Dist, state.Counted, state.Stamp, state.Seen, state.Done, state.Queue);
        queue.Clear();
        var n = map.TileCount;
        var limit = t.CommuteMax * 100;   // in hundredths, as the commute term reads it

        void Reach(int v, int key, int cost)
        {
            // Nothing past the commute limit is queued, which bounds the search area.
            if (cost > limit) return;
            // First touch in this generation resets the node; later touches only improve on a
            // shorter key.
            if (stamp[v] != gen) { stamp[v] = gen; done[v] = false; }
            else if (done[v] || key >= dist[v]) return;
            // The key orders the queue while the counted cost feeds the commute term. They start
            // equal, but a rail seed can set them apart.
            dist[v] = key; counted[v] = cost;
            // The priority packs key and node so equal keys pop in node order, which keeps results
            // repeatable. A node past 2n cannot occur because nodes stay below 2n.
            queue.Enqueue(v, (long)key * (2 * n) + v);
        }

        // Each start road costs what it takes to enter it.
        foreach (var s in start) { var c = TrafficPass.Enter(costs, map, s); Reach(s, c, c); }

        if (jobKeys != null && day.Rail is { } rail)
        {
            var seeds = day.Seeds;
            seeds.Clear();
            // Rail seeds reach stations from the job keys within the limit; walked seeds land on
            // the rail half of the node range.
            foreach (var k in jobKeys) rail.SeedsFor(k, level, limit, costs, seeds);
            foreach (var seed in seeds)
                Reach(seed.Walked ? n + seed.Tile : seed.Tile, seed.Key, seed.Counted);
        }

        while (queue.TryDequeue(out var i, out _))
        {
            // The cap is checked per dequeued node, so one node's lots and land can push the list
            // past SearchCandidates.
            if (found.Count >= t.SearchCandidates) break;
            if (done[i]) continue;
            done[i] = true;
            // Rail nodes map back onto their tile to look for homes and land around it.
            var tile = i < n ? i : i - n;
            var cost = counted[i];
            var x = tile % map.Width; var y = tile / map.Width;

            if (day.HomesAt.TryGetValue(tile, out var homes))
                foreach (var lot in homes)
                {
                    var at = map.Index(lot.X, lot.Y);
                    // Lots are marked seen by their anchor tile, so a lot reached from several
                    // roads is scored once, from the cheapest one.
                    if (seen[at] == gen) continue;
                    seen[at] = gen;
                    // The lot being rebuilt has its households moved out and is under
                    // construction, so it is judged only by pending arrivals against its homes.
                    if (lot == rebuilt ? RoomToComeBack(map, lot, arrivals, t) : HasRoom(map, lots, lot, arrivals, t))
                        found.Add(new(tile, lot, Score(DesirabilityPass.At(map, lot, level), cost, day.Tax, level, t), cost, tile));
                }

            for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    var (nx, ny) = (x + dx, y + dy);
                    if (!map.InBounds(nx, ny)) continue;
                    var j = map.Index(nx, ny);
                    // Open land is taken from all 8 neighbours of each reached road or rail tile.
                    if (map.Zone[j] != (byte)Zone.Housing || map.Lot[j] != 0 || map.Settle[j] != 0 || map.Rubble[j] != 0 || seen[j] == gen) continue;   // an empty tile open to building on
                    seen[j] = gen;
                    if (!CanPlant(map, j, day.Plantable, t)) continue;
                    var desirability = DesirabilityPass.At(map, j, level);
                    // New land scores lower than an existing lot by SearchBuildCost.
                    found.Add(new(j, null, Score(desirability, cost, day.Tax, level, t) - t.SearchBuildCost, cost, tile));
                }

            // Rail nodes do not step on to neighbouring roads; only road nodes expand.
            if (i >= n) continue;   // a rail node: no road steps from here
            for (var dir = 0; dir < 8; dir++)
            {
                // Only linked road neighbours are followed, and a diagonal step costs through
                // DiagonalCost.
                if (!Roads.Linked(map, x, y, dir)) continue;
                var j = map.Index(x + Roads.Dx[dir], y + Roads.Dy[dir]);
                var step = TrafficPass.Enter(costs, map, j);
                var aim = Roads.IsDiagonal(dir) ? TrafficPass.DiagonalCost(step) : step;
                Reach(j, dist[i] + aim, cost + aim);
            }
        }

        return found;
    }

    private static double Score(byte desirability, int cost, double tax, Wealth level, Tuning t)
    {
        // Distance is the commute as a share of CommuteMax, and the penalty grows with its square.
        // For example, CommuteMax 20 and a cost of 1000 give 0.5, costing CommuteWeight times
        // 0.25.
        var far = cost / 100.0 / Math.Max(1, t.CommuteMax);
        // Mid newcomers weigh desirability by MidDesirability; Low ones by 1.
        var weight = level == Wealth.Mid ? t.MidDesirability : 1;
        return t.SearchBase + weight * DesirabilityPass.Term(desirability, t) - t.CommuteWeight * far * far - tax;
    }

    private static bool HasRoom(Map map, LotTable lots, Lot lot, List<Arrival> arrivals, Tuning t)
        => !LotTable.IsUnderConstruction(map, lot) && !Fire.IsBurning(map, lot) && GrowthPass.Powered(map, lot) && !RebuildPass.Downzoned(map, lot)
           && lots.HouseholdsOn(lot.Id).Count + arrivals.Count(a => a.Lot == lot.Id) < OccupancyPass.Homes(map, lot, t);

    private static bool RoomToComeBack(Map map, Lot lot, List<Arrival> arrivals, Tuning t)
        => arrivals.Count(a => a.Lot == lot.Id) < OccupancyPass.Homes(map, lot, t);

    internal static GrowthChange Rebuild(Day day, Lot lot, Density density)
        => Rebuild(day, lot, [lot], lot.Placement, density);

    // Rebuild a lot (or merge a group of lots into one); the households move out and come back
    // when it's done, or find a place elsewhere meanwhile.
    internal static GrowthChange Rebuild(Day day, Lot lead, IReadOnlyList<Lot> group, LotPlacement placement, Density density)
    {
        // Rebuilds one lot, or merges a group of lots into the lead lot. Every household is moved
        // out with its share of the group's jobs, then rehoused near its job or queued to return
        // when the rebuild is done.
        var (map, lots, commuters, t) = (day.Map, day.Lots, day.Commuters, day.T);
        var households = new List<Household>();
        var jobs = new List<(HeldJob? First, HeldJob? Second)>();
        foreach (var l in group)
        {
            var here = lots.HouseholdsOn(l.Id).ToList();
            households.AddRange(here);
            // Jobs are shared per lot in household order, so the jobs list stays aligned index by
            // index with the households list.
            jobs.AddRange(ShareJobs(here, commuters.From(l.Id)));
            // Commuter groups and employment counts for these lots are dropped here; the jobs come
            // back through Join when households land.
            commuters.RemoveFrom(l.Id);
            day.Employed.Remove(l.Id);
        }
        day.Rebuilds.Start(group.Count);

        var lot = lead;
        var built = GrowthChange.Built;
        if (group.Count > 1)
        {
            // Every lot in the group is removed from the road index first, and only the resized
            // lead is indexed again.
            foreach (var l in group) Unlist(day, l);
            foreach (var l in group) if (l != lead) lots.Demolish(map, l.Id);
            lot = lots.Resize(map, lead, placement);
            foreach (var road in TrafficPass.FrontRoads(map, lot))
                (day.HomesAt.TryGetValue(road, out var at) ? at : day.HomesAt[road] = []).Add(lot);
            built |= GrowthChange.Lots;
        }

        lots.SetVacant(map, lot, LotTable.UnderConstruction);
        var types = Densities.TypesFitting(density, lot.Placement.Frontage);
        // A single fitting type is taken without drawing a random number.
        lot.Type = types.Length == 1 ? types[0] : types[day.Rng.NextInt(types.Length)];
        // The rebuilt lot is Mid when its former households were mostly Mid.
        lot.Level = LotTable.MostlyMid(households) ? Wealth.Mid : Wealth.Low;
        LotTable.SetBuilt(map, lot, density);
        lot.Built = day.Tick;
        var ready = day.Tick + t.RebuildTicks;
        for (var i = 0; i < households.Count; i++)
            if (jobs[i].First is { } first) built |= Rehouse(day, lot, households[i], first, jobs[i].Second, ready);
            else day.Arrivals.Add(new(lot.Id, map.Index(lot.X, lot.Y), 0, false, -1, households[i].Residents, households[i].Workers,
                                      ready, true, null, households[i], true, households[i].Level, Wealth.Low, 0));
        return built;
    }

    private static void Unlist(Day day, Lot lot)
    {
        // The lot is removed from every road's list, since which roads it fronted is not tracked
        // per lot.
        foreach (var at in day.HomesAt.Values) at.Remove(lot);
    }

    // A household whose home is being rebuilt: a place near the job if there is one, else it
    // waits for the rebuilt lot.
    private static GrowthChange Rehouse(Day day, Lot rebuilt, Household household, HeldJob job, HeldJob? second, int ready)
    {
        // The search runs only if the job's workplace is still at its recorded tile; otherwise the
        // household waits for the rebuilt lot.
        var (map, lots, rng, t) = (day.Map, day.Lots, day.Rng, day.T);
        List<Candidate> found = (job.AtPlant ? TrafficPass.IsPlant(map, day.Buildings, job.Job, job.JobAt) : TrafficPass.IsLot(map, lots, job.Job, job.JobAt))
            ? Best(Search(day, TrafficPass.JobRoads(map, lots, day.Buildings, job.Key), household.Level, [job.Key], rebuilt), t)
            : [];

        Arrival Arrive(Lot home, int tick) => new(home.Id, map.Index(home.X, home.Y), job.Job, job.AtPlant, job.JobAt, household.Residents, household.Workers,
                                                  tick, true, second, household, false, household.Level, job.Level, 0);

        // Picks at random among the top SearchPicks candidates, at least one. This path skips the
        // unhappiness and desirability gates that Settle applies.
        while (found.Count > 0)
        {
            var pick = rng.NextInt(Math.Min(found.Count, Math.Max(1, t.SearchPicks)));
            var c = found[pick];
            found.RemoveAt(pick);
            // Drawing the rebuilt lot itself ends the search, and the household waits there.
            if (c.Home == rebuilt) break;   // the rebuilt lot itself: wait for it

            if (c.Home is { } home)
            {
                if (LotTable.IsVacant(map, home)) lots.SetVacant(map, home, 0);
                Join(map, home, day.Commuters, lots.MoveIn(map, home, household), job, second, t);
                return GrowthChange.Built;
            }

            // A new lot is planted only while the lot table has space; a failed planting moves on
            // to the next candidate.
            var built = lots.IsFull ? null : GrowthPass.PlantOver(map, lots, c.Tile, rng, t);
            if (built is null) continue;
            built.Built = day.Tick;
            built.Level = household.Level;
            lots.SetVacant(map, built, LotTable.UnderConstruction);
            day.Arrivals.Add(Arrive(built, day.Tick + t.BuildTicks));
            // Planting changes which tiles can be planted, so the cache is dropped.
            day.Plantable.Clear();   // the lot is claimed (and building now occupies cells)
            return GrowthChange.Built | GrowthChange.Lots;
        }
        // When every candidate failed, the household returns to the rebuilt lot at the ready tick.
        day.Arrivals.Add(Arrive(rebuilt, ready));
        return GrowthChange.Built;
    }

    private static GrowthChange Settle(Day day, Dictionary<int, int> open, int job, Newcomer who, List<Candidate> found)
    {
        var (map, lots, buildings, rng, t) = (day.Map, day.Lots, day.Buildings, day.Rng, day.T);

        // Tries ranked places for one newcomer tied to one job slot, drawing at random among the
        // top SearchPicks candidates. It returns Built for moving in, Built and Lots for planting,
        // or None.
        var found2 = Best(found, t);
        var slot = JobSlot.Key(job);
        var level = JobSlot.Level(job);
        // Plant slot keys start at 65536, so key 65540 means plant building 4 and a key below that
        // is a workplace lot id.
        var atPlant = slot >= 65536;
        var workId = (ushort)(atPlant ? slot - 65536 : slot);
        var jobAt = atPlant ? TrafficPass.PlantAt(map, buildings, slot) : map.Index(lots.Get(workId).X, lots.Get(workId).Y);
        var held = new HeldJob(workId, atPlant, jobAt, 0, level);  // CommuteGroup.Cost is computed on arrival
        while (found2.Count > 0)
        {
            var pick = rng.NextInt(Math.Min(found2.Count, Math.Max(1, t.SearchPicks)));
            var cand = found2[pick];
            found2.RemoveAt(pick);
            // The second hand may stay home at this candidate, which changes both the mood check
            // and the household moved in.
            var stays = StaysHome(day, cand, who);
            if (WouldBeUnhappy(day, cand, stays))
                continue;   // the occupants would walk on the next decision
            var desirability = Desirability(map, cand, level);
            // Mid newcomers reject any place below MidPlaceMin outright. Low newcomers accept a
            // place below DesirabilityLow only on a DesirabilityLowChance roll.
            if (level == Wealth.Mid ? desirability < t.MidPlaceMin : desirability < t.DesirabilityLow && !rng.Chance(t.DesirabilityLowChance))
                continue;   // the worst places only have to be accepted rarely

            if (cand.Home is { } lot)
            {
                // The place is taken at once, so the open count drops before moving in.
                open[job]--;
                if (LotTable.IsVacant(map, lot)) lots.SetVacant(map, lot, 0);
                Join(map, lot, day.Commuters, Schooled(lots.MoveIn(map, lot, stays.Residents, stays.Workers, t.HappinessStart, level, stays.AtHome), t), held, null, t);
                return GrowthChange.Built;
            }
            // New land can be used only while the lot table has space.
            if (lots.IsFull) continue;

            var b2 = GrowthPass.PlantOver(map, lots, cand.Tile, rng, t);
            if (b2 is null) continue;
            b2.Built = day.Tick;
            b2.Level = level;
            open[job]--;   // the lot is claimed: others choose elsewhere
            lots.SetVacant(map, b2, LotTable.UnderConstruction);   // the shells hold no people
            // The arrival carries the job and lands after BuildTicks; Finish checks again then
            // that the job still stands.
            day.Arrivals.Add(new(b2.Id, map.Index(b2.X, b2.Y), workId, atPlant, jobAt, stays.Residents, stays.Workers,
                                 day.Tick + t.BuildTicks, false, null, null, false, level, level, stays.AtHome));
            return GrowthChange.Built | GrowthChange.Lots;
        }
        return GrowthChange.None;
    }

    private static List<Candidate> Best(List<Candidate> found, Tuning t)
        => found.Where(c => c.Score > t.GrowThreshold).OrderByDescending(c => c.Score).ThenBy(c => c.Tile).ToList();

    // Each household's own job: those who hold a slot keep it, an
    // open one goes to the next.
    internal static (HeldJob? First, HeldJob? Second)[] ShareJobs(IReadOnlyList<Household> households, IEnumerable<CommuteGroup> groups)
    {
        // Each group is split into one unit per worker, so seats can be handed out one by one.
        var units = new List<HeldJob>();
        foreach (var g in groups)
            for (var k = 0; k < g.Size; k++) units.Add(new(g.Job, g.AtPlant, g.JobAt, g.Cost, g.Level));

        var taken = new bool[units.Count];

        HeldJob? TakeUnit(Household h, int? slot)
        {
            // A held slot is kept only at the household's own level, as OwnLevel decides; a rising
            // household's held Low slot is put back in the pool.
            if (OwnLevel(h, slot) is null) return null;
            for (var k = 0; k < units.Count; k++)
                if (!taken[k] && units[k].Slot == slot) { taken[k] = true; return units[k]; }
            return null;
        }

        var result = new (HeldJob?, HeldJob?)[households.Count];
        for (var i = 0; i < households.Count; i++)
        {
            var h = households[i];
            result[i].Item1 = TakeUnit(h, h.Job1);
            if (h.Workers >= 2) result[i].Item2 = TakeUnit(h, h.Job2);
        }

        // Then take where there's room: Mid first; Low takes Mid when Mid's full.
        var low = new Queue<HeldJob>();
        var mid = new Queue<HeldJob>();
        for (var i = 0; i < units.Count; i++)
            if (!taken[i]) (units[i].Level == Wealth.Mid ? mid : low).Enqueue(units[i]);
        for (var i = 0; i < households.Count; i++)
        {
            var h = households[i];
            if (result[i].Item1 is not null) continue;
            // First hands: Mid households take only Mid units, rising households take Mid then
            // Low, and other Low households take only Low.
            result[i].Item1 = h.Level == Wealth.Mid
                ? mid.TryDequeue(out var j) ? j : null
                : h.CanMoveUp
                    ? mid.TryDequeue(out j) || low.TryDequeue(out j) ? j : null
                    : low.TryDequeue(out j) ? j : null;
        }
        for (var i = 0; i < households.Count; i++)
            if (result[i].Item2 is null && households[i].Workers >= 2 && households[i].Level == Wealth.Low && !households[i].CanMoveUp && low.TryDequeue(out var j)) result[i].Item2 = j;
        for (var i = 0; i < households.Count; i++)
            if (result[i].Item2 is null && households[i].Workers >= 2 && (households[i].Level == Wealth.Mid || households[i].CanMoveUp)
                && (mid.TryDequeue(out var j) || low.TryDequeue(out j))) result[i].Item2 = j;

        // A second has no place without the first: where the first is missing, the second
        // becomes the first.
        for (var i = 0; i < households.Count; i++)
            if (result[i].Item1 is null && result[i].Item2 is { } second) { result[i] = (second, null); }

        // One entry per household, in the order the households were given.
        return result;
    }

    internal static void KeepJobs(LotTable lots, CommuterTable commuters)
    {
        // Resets every household's held slots from its lot's commuter groups; groups on lots with
        // no households are not visited.
        var groupsByHome = commuters.All.ToLookup(g => g.Home);
        foreach (var g in lots.Households.GroupBy(h => h.Lot))
        {
            var households = g.ToList();
            var shares = ShareJobs(households, groupsByHome[g.Key]);
            for (var i = 0; i < households.Count; i++) Hold(households[i], shares[i].First, shares[i].Second);
        }
    }

    private static void Hold(Household h, HeldJob? first, HeldJob? second) { h.Job1 = first?.Slot; h.Job2 = second?.Slot; }

    // The jobs a household on a lot holds right now, by the same balance as ShareJobs.
    public static (HeldJob? First, HeldJob? Second) JobsOf(LotTable lots, CommuterTable commuters, Lot home, Household household)
    {
        var here = lots.HouseholdsOn(home.Id);
        var shares = ShareJobs(here, commuters.From(home.Id));
        // Households are matched by Id; a household not on the lot gets (null, null).
        for (var i = 0; i < here.Count; i++) if (here[i].Id == household.Id) return shares[i];
        return (null, null);
    }

    internal static Day NewDay(Map map, LotTable lots, BuildingTable buildings, CommuterTable commuters, List<Arrival> arrivals, RebuildBudget rebuilds, ShopRouteTable routes, double grace,
                             Rng rng, Tuning t, int tick, Dictionary<int, bool> plantable, Dictionary<ushort, int>? employed = null, SchoolRouteTable? schools = null, ClinicRouteTable? clinics = null, int population = 0)
    {
        var homesAt = new Dictionary<int, List<Lot>>();
        foreach (var lot in lots.All)
            if (lot.Zone == Zone.Housing)
                foreach (var road in TrafficPass.FrontRoads(map, lot))
                    (homesAt.TryGetValue(road, out var at) ? at : homesAt[road] = []).Add(lot);

        // A Day for callers outside Run: no tax term, shop routes always present, and the work
        // field built lazily from the open jobs at first use.
        var day = new Day(map, lots, buildings, commuters, arrivals, rebuilds, rng, t, tick, 0, homesAt,
                   employed ?? [], plantable, new(map.TileCount), TrafficPass.CostTable(t))
        {
            Shops = (new DesirabilityPass.NearbyHomes(map, lots, routes), routes, grace),
            Clinics = ClinicsFor(map, lots, clinics, population, t),
            Schools = SchoolsFor(map, lots, schools, population, t),
            Rail = TrafficPass.RidesOf(map, lots, buildings, t),
        };
        // The lambda reads the open table and joblessness when first evaluated, not when the Day
        // is made.
        day.Work = new(() => OpenWork(day, TrafficPass.OpenJobs(map, lots, commuters, arrivals, t, buildings), Jobless(lots, commuters)));
        return day;
    }

    // Move a household to a better place near its job: the best fit above `floor` that
    // wouldn't leave it unhappy.
    internal static GrowthChange? Move(Day day, Lot from, Household household, HeldJob job, HeldJob? second, double floor, Vacated why)
    {
        // Returns null when the job's workplace is gone or no place passes; otherwise Built, with
        // Lots too when a new lot was planted.
        var (map, lots, t) = (day.Map, day.Lots, day.T);
        if (!(job.AtPlant ? TrafficPass.IsPlant(map, day.Buildings, job.Job, job.JobAt) : TrafficPass.IsLot(map, lots, job.Job, job.JobAt))) return null;
        // A household that holds a second job is marked so, which keeps StaysHome and PlaceMood
        // from searching for second-hand work.
        var who = new Newcomer(household.Level, household.Residents, household.Workers, second is not null);
        // Candidates are ranked by PlaceFit rather than by search score, excluding the current
        // home and anything below floor.
        foreach (var (c, _) in Search(day, TrafficPass.JobRoads(map, lots, day.Buildings, job.Key), household.Level, [job.Key])
                                .Where(c => c.Home != from)
                                .Select(c => (c, Fit: PlaceFit(day, c, household.Level)))
                                .Where(c => c.Fit >= floor)
                                .OrderByDescending(c => c.Fit).ThenBy(c => c.c.Tile))
        {
            if (WouldBeUnhappy(day, c, who))
                continue;
            if (c.Home is { } home)
            {
                Leave(map, lots, day.Commuters, from, household, job, second, why);
                // The counters are reset so the household does not leave again at once.
                household.Unhappy = 0; household.Settling = t.MoveSettleCycles;
                if (LotTable.IsVacant(map, home)) lots.SetVacant(map, home, 0);
                Join(map, home, day.Commuters, lots.MoveIn(map, home, household), job, second, t);
                return GrowthChange.Built;
            }

            if (lots.IsFull) continue;
            var built = GrowthPass.PlantOver(map, lots, c.Tile, day.Rng, t);
            if (built is null) continue;
            built.Built = day.Tick;
            built.Level = household.Level;
            lots.SetVacant(map, built, LotTable.UnderConstruction);
            // Leaving happens now, so the household is off its old lot and without a home until
            // the arrival lands.
            Leave(map, lots, day.Commuters, from, household, job, second, why);   // the building started; the move completes when the shell lands
            household.Unhappy = 0; household.Settling = t.MoveSettleCycles;
            day.Arrivals.Add(new(built.Id, map.Index(built.X, built.Y), job.Job, job.AtPlant, job.JobAt, household.Residents, household.Workers,
                                 day.Tick + t.BuildTicks, true, second, household, false, household.Level, job.Level, 0));
            day.Plantable.Clear();
            return GrowthChange.Built | GrowthChange.Lots;
        }
        return null;
    }

    // How well the place serves this household: its move fit plus the shop term.
    private static double PlaceFit(Day day, Candidate c, Wealth level)
    {
        var (map, lots, t) = (day.Map, day.Lots, day.T);
        // Needs a Day with shop routes set; NewDay always sets them.
        var (near, routes, grace) = day.Shops!.Value;
        var at = c.Home?.X ?? c.Tile % map.Width;
        var ay = c.Home?.Y ?? c.Tile / map.Width;
        // An occupied lot uses its actual shop route; empty lots and land use the share of nearby
        // homes served within ShopEstimateRadius.
        var service = c.Home is { } home && lots.HouseholdsOn(home.Id).Count > 0 ? routes.ServiceOf(home.Id) : near.Share(at, ay, t.ShopEstimateRadius);
        var d = DesirabilityPass.At(map, map.Index(at, ay), level);
        return HappinessPass.MoveFit(d, c.Cost, level, t) + HappinessPass.NoShopTerm(service, grace, t);
    }

    // A second hand with no work in reach of the place stays home.
    private static Newcomer StaysHome(Day day, Candidate c, Newcomer who)
        => !day.Shops.HasValue || day.Work == null || c.Road < 0 || who.Workers < 2 || who.HoldsSecond || !(day.T.HappinessSecondJobless > 0) || SecondCost(day, c.Road).HasValue
            ? who
            : who with { Workers = (byte)(who.Workers - 1), AtHome = (byte)(who.AtHome + 1) };

    // The gate on unhappy places: the mood the household would settle into at the candidate.
    private static bool WouldBeUnhappy(Day day, Candidate c, Newcomer who)
        => day.Shops is not null && PlaceMood(day, c, who).Target < day.T.UnhappyBelow;

    private static Mood PlaceMood(Day day, Candidate c, Newcomer who)
    {
        // Builds the full mood a household would have at the candidate; Target is compared with
        // UnhappyBelow.
        var (map, lots, t) = (day.Map, day.Lots, day.T);
        var home = c.Home;
        var i = home is null ? c.Tile : map.Index(home.X, home.Y);
        var (x, y) = (i % map.Width, i / map.Width);
        var settled = home is not null && lots.HouseholdsOn(home.Id).Count > 0;
        var desirability = HappinessPass.HomeFit(DesirabilityPass.At(map, i, who.Level), 0, t);
        var commute = HappinessPass.CommuteTerm(c.Cost, t);
        var secondJobless = 0.0;
        var holdsSecond = false;
        // A second hand without work in reach costs HappinessSecondJobless; with work in reach,
        // its commute is added instead.
        if (who.Workers >= 2 && !who.HoldsSecond)
        {
            if (SecondCost(day, c.Road) is { } second)
            {
                commute += HappinessPass.CommuteTerm(second, t);
                holdsSecond = true;
            }
            else secondJobless = -t.HappinessSecondJobless;
        }

        double noShop = 0, shopDown = 0;
        if (day.Shops is { } shops)
        {
            var (near, routes, grace) = shops;
            noShop = HappinessPass.NoShopTerm(settled ? routes.ServiceOf(home!.Id) : near.Share(x, y, t.ShopEstimateRadius), grace, t);
            // A Mid household on a settled lot whose route goes to a Low shop, Mid route first and
            // Low route as fallback, gets the shop-down term.
            if (who.Level == Wealth.Mid && settled
                && (routes.For(home!.Id, Wealth.Mid) ?? routes.For(home.Id, Wealth.Low)) is { } route
                && lots.TryGet(route.Shop, out var shop) && shop.Level == Wealth.Low)
                shopDown = HappinessPass.ShopDownTerm(true, grace, t);
        }

        var noSchool = 0.0;
        // Students are residents who neither work nor stay home; only households with some get the
        // school term.
        if (who.Students > 0 && day.Schools is { } schools)
        {
            var (schoolNear, schoolRoutes, schoolGrace) = schools;
            var service = home is not null && Schools.StudentsOn(lots, home.Id) > 0 ? schoolRoutes.ServiceOf(home.Id) : schoolNear.Share(x, y, t.ShopEstimateRadius);
            noSchool = Schools.NoSchoolTerm(who.Level, service, schoolGrace, t);
        }

        // For new land, the tile counts as powered when it is powered itself or its road lies on
        // the power grid, which is built lazily once per Day.
        var powered = home is null ? map.Powered[i] != 0 || c.Road >= 0 && day.Grid.Value[c.Road] : GrowthPass.Powered(map, home);
        // New land is dry only under water rules at density above 1 without water.
        var dry = home is null ? t.WaterRules && map.Density[i] > 1 && map.Watered[i] == 0 : WaterPass.Dry(map, home, t);
        return new(t.HappinessBase, desirability, commute, noShop, 0, powered ? 0 : -t.HappinessNoPower, secondJobless, noSchool,
                   ClinicTerm(day, c, who.Level), 0, 0, 0, Police.CrimeTerm(who.Level, map.Crime[i], t), dry ? -t.HappinessNoWater : 0, shopDown, holdsSecond);
    }

    // The second hand's commute from this road, if work is in reach.
    private static int? SecondCost(Day day, int road)
    {
        if (road < 0 || day.Work == null) return null;
        var cost = day.Work.Value[road];
        // Beyond SecondReach, counted in hundredths, the second hand has no work in reach.
        return cost <= HappinessPass.SecondReach(day.T) * 100 ? cost : null;
    }

    private static int[] WorkField(Day day, IEnumerable<int> roads, IEnumerable<int> keys)
    {
        var seeds = new List<TrafficPass.Trains.Seed>();
        // Reach here is SecondReach, not the commute limit used by Search.
        var limit = (int)(HappinessPass.SecondReach(day.T) * 100);
        var r = day.Rail;
        if (r != null) foreach (var k in keys) r.SeedsFor(k, Wealth.Low, limit, day.Costs, seeds);
        return JobReach.Search(day.Map, roads, seeds, day.Costs, limit);
    }

    private static int[] OpenWork(Day day, Dictionary<int, int> open, int jobless)
    {
        var (roads, keys) = OpenLowJobs(day, open, jobless);
        return WorkField(day, roads, keys);
    }

    private static (List<int> Roads, List<int> Keys) OpenLowJobs(Day day, Dictionary<int, int> open, int jobless)
    {
        var roads = new List<int>();
        var keys = new List<int>();
        // With no Low room beyond the idle workers already here, open Low jobs are treated as full
        // and both lists come back empty.
        if (!(LowRoom(open, jobless) > 0)) return (roads, keys);
        foreach (var (slot, n) in open.OrderBy(o => o.Key))
            if (n > 0 && JobSlot.Level(slot) == Wealth.Low)
            {
                var key = JobSlot.Key(slot);
                keys.Add(key);
                roads.AddRange(TrafficPass.JobRoads(day.Map, day.Lots, day.Buildings, key));
            }
        return (roads, keys);
    }

    // Where work may appear: empty manufacturing land by a road, vacant manufacturing lots,
    // and plants short of workers.
    private static List<int> NextWork(Day day)
    {
        // Road tiles beside plantable empty manufacturing land, beside vacant finished
        // manufacturing lots, and beside power plants below their worker capacity, sorted for a
        // repeatable field.
        var (map, lots) = (day.Map, day.Lots); var t = day.T;
        var roads = new System.Collections.Generic.HashSet<int>();
        for (var i = 0; i < map.TileCount; i++)
        {
            if (map.Zone[i] != (byte)Zone.Manufacturing || map.Lot[i] != 0 || map.Settle[i] != 0 || map.Rubble[i] != 0) continue;
            var x = i % map.Width;
            var y = i / map.Width;
            var ok = false;
            for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                    if (map.InBounds(x + dx, y + dy) && Roads.IsRoad(map, map.Index(x + dx, y + dy))) ok = true;
            if (!ok || !CanPlant(map, i, day.Plantable, t)) continue;
            for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                    if (map.InBounds(x + dx, y + dy) && Roads.IsRoad(map, map.Index(x + dx, y + dy))) roads.Add(map.Index(x + dx, y + dy));
        }
        foreach (var lot in lots.All)
            if (lot.Zone == Zone.Manufacturing && LotTable.IsVacant(map, lot) && !LotTable.IsUnderConstruction(map, lot))
                roads.UnionWith(TrafficPass.FrontRoads(map, lot));
        foreach (var b in day.Buildings.All)
        {
            var spec = t.SpecFor(b.Kind);
            if (spec is { PowerKw: > 0 } && b.Jobs < Plants.WorkerCapacity(spec, t))
                roads.UnionWith(Plants.SideRoads(map, b));
        }
        return roads.Order().ToList();
    }

    private static double ClinicTerm(Day day, Candidate c, Wealth level)
    {
        if (day.Clinics is not { } s) return 0;
        // Without clinic data the term is 0.
        return Clinics.NoClinicTerm(level, ClinicRating(day, c), s.Grace, day.T);
    }

    private static double ClinicRating(Day day, Candidate c)
    {
        var (map, lots) = (day.Map, day.Lots);
        // An occupied lot uses its real clinic route; empty places use the nearby-homes estimate.
        if (c.Home is { } lot && lots.HouseholdsOn(lot.Id).Count > 0) return day.Clinics!.Value.Routes.ServiceOf(lot.Id);
        var x = c.Home?.X ?? c.Tile % map.Width;
        var y = c.Home?.Y ?? c.Tile / map.Width;
        return day.Clinics!.Value.Near.Share(x, y, day.T.ShopEstimateRadius);
    }

    // Only the missing clinic keeps the place from feeling right.
    private static bool NoClinic(Day day, Candidate c, Newcomer who)
    {
        if (!day.Clinics.HasValue || !day.Shops.HasValue) return false;
        // Zeroing the clinic term tests whether the place would pass without it.
        var mood = PlaceMood(day, c, who) with { NoClinic = 0 };
        return mood.Target >= day.T.UnhappyBelow;
    }

    private static byte Desirability(Map map, Candidate c, Wealth level)
        => DesirabilityPass.At(map, c.Home is { } lot ? map.Index(lot.X, lot.Y) : c.Tile, level);

    internal static void Leave(Map map, LotTable lots, CommuterTable commuters, Lot home, Household household, HeldJob? first, HeldJob? second, Vacated why)
    {
        // Each held job gives back one worker seat before the household moves out.
        if (first is not null) commuters.RemoveWorker(home.Id, first.Slot);
        if (second is not null) commuters.RemoveWorker(home.Id, second.Slot);
        lots.MoveOut(map, home, household);
        lots.CountLeft(map, home, why);
    }

    // Where seekers look for work: open Low jobs, else where work may appear.
    internal static SeekerWork WorkFor(Day day)
    {
        var open = TrafficPass.OpenJobs(day.Map, day.Lots, day.Commuters, day.Arrivals, day.T, day.Buildings);
        var (roads, keys) = OpenLowJobs(day, open, Jobless(day.Lots, day.Commuters));
        // With no open Low room, seekers aim at road tiles where manufacturing work could appear.
        if (roads.Count == 0) roads = NextWork(day);
        var work = new SeekerWork(roads, keys);
        // Replaces the Day's work field with one built from these same roads and keys.
        day.Work = new(() => WorkField(day, work.Roads, work.Keys));
        return work;
    }

    // A job seeker settles near where work is or may appear.
    internal static GrowthChange Seek(Day day, SeekerWork work, byte residents, byte workers)
    {
        var (map, lots, rng, t) = (day.Map, day.Lots, day.Rng, day.T);
        var who = new Newcomer(Wealth.Low, residents, workers);
        // Seekers are always Low and search with their target keys, so rail seeds apply.
        var found = Best(Search(day, work.Roads, Wealth.Low, work.Keys), t);
        while (found.Count > 0)
        {
            var pick = rng.NextInt(Math.Min(found.Count, Math.Max(1, t.SearchPicks)));
            var cand = found[pick];
            found.RemoveAt(pick);
            var stays = StaysHome(day, cand, who);
            if (WouldBeUnhappy(day, cand, stays)) continue;
            if (DesirabilityPass.At(map, cand.Home is { } h ? map.Index(h.X, h.Y) : cand.Tile, Wealth.Low) < t.DesirabilityLow && !rng.Chance(t.DesirabilityLowChance))
                continue;

            if (cand.Home is { } lot)
            {
                if (LotTable.IsVacant(map, lot)) lots.SetVacant(map, lot, 0);
                // A seeker moving into an existing lot joins no commuter group; only the
                // household's seeker flag is set.
                lots.MoveIn(map, lot, stays.Residents, stays.Workers, t.HappinessStart, Wealth.Low, stays.AtHome).Seeker = true;
                return GrowthChange.Built;
            }
            if (lots.IsFull) continue;

            var b = GrowthPass.PlantOver(map, lots, cand.Tile, rng, t);
            if (b is null) continue;
            b.Built = day.Tick;
            lots.SetVacant(map, b, LotTable.UnderConstruction);
            day.Arrivals.Add(new(b.Id, map.Index(b.X, b.Y), 0, false, -1, stays.Residents, stays.Workers,
                                 day.Tick + t.BuildTicks, false, null, null, true, Wealth.Low, Wealth.Low, stays.AtHome));
            // Planting changes which tiles can be planted, so the cache is dropped.
            day.Plantable.Clear();   // the arrival now has an address
            return GrowthChange.Built | GrowthChange.Lots;
        }
        return GrowthChange.None;
    }

    // Occupancy on arrival, and whether a second worker comes along.
    private static (byte Residents, byte Workers) Draw(Rng rng, Tuning t)
    {
        var residents = OccupancyPass.DrawResidents(rng, t);
        // A second worker is possible only with at least two residents, then with
        // SecondWorkerChance.
        var two = residents >= 2 && rng.Chance(t.SecondWorkerChance);
        return ((byte)residents, (byte)(two ? 2 : 1));
    }

    private static void Join(Map map, Lot home, CommuterTable commuters, Household household, HeldJob? first, HeldJob? second, Tuning t)
    {   // arrival groups join by (job,level)
        if (first is not null) Join(map, home, commuters, first, t);
        if (second is not null) Join(map, home, commuters, second, t);
        Hold(household, first, second);
    }

    private static void Join(Map map, Lot home, CommuterTable commuters, HeldJob job, Tuning t)
    {
        // Adds the worker to an existing group for the same job, place and level if it holds fewer
        // than GroupSize; otherwise a new group of one is opened.
        var existing = commuters.From(home.Id).FirstOrDefault(g => g.Job == job.Job && g.AtPlant == job.AtPlant && g.Level == job.Level && g.Size < t.GroupSize);
        if (existing is not null) commuters.AddWorker(existing);
        else
        {
            var gid = commuters.TakeId();
            // Waited starts at the id modulo RerouteRecheck, which spreads the groups' rechecks.
            // For example, with a recheck of 8, group 19 starts at 3.
            commuters.Add(new() { Id = gid, Home = home.Id, HomeAt = map.Index(home.X, home.Y), Job = job.Job, JobAt = job.JobAt, AtPlant = job.AtPlant, Size = 1, Level = job.Level, Waited = gid % Math.Max(1, t.RerouteRecheck) });
        }
    }

    /// <summary>
    /// Road is the road or rail tile a place was reached from; -1 means it has none, and then the
    /// power, work and stay-home checks that need a road treat it as unreachable.
    /// </summary>
    private readonly record struct Candidate(int Tile, Lot? Home, double Score, int Cost = 0, int Road = -1);

    internal readonly record struct Newcomer(Wealth Level, byte Residents, byte Workers, bool HoldsSecond = false, byte AtHome = 0)
    {
        /// <summary>
        /// Floored at 0 so stay-home hands never make the count negative.
        /// </summary>
        public int Students => Math.Max(0, Residents - Workers - AtHome);
    }

    internal sealed record Day(Map Map, LotTable Lots, BuildingTable Buildings, CommuterTable Commuters, List<Arrival> Arrivals, RebuildBudget Rebuilds,
        Rng Rng, Tuning T, int Tick, double Tax, Dictionary<int, List<Lot>> HomesAt, Dictionary<ushort, int> Employed,
        Dictionary<int, bool> Plantable, SearchState State, int[] Costs)
    {
        public (DesirabilityPass.NearbyHomes Near, ShopRouteTable Routes, double Grace)? Shops { get; init; }
        public (DesirabilityPass.NearbyHomes Near, ClinicRouteTable Routes, double Grace)? Clinics { get; init; }
        public (DesirabilityPass.NearbyHomes Near, SchoolRouteTable Routes, double Grace)? Schools { get; init; }
        public TrafficPass.Trains? Rail { get; init; }
        /// <summary>
        /// Settable because WorkFor replaces it with the seekers' own field.
        /// </summary>
        public Lazy<int[]>? Work { get; set; }
        /// <summary>
        /// Built only when new land's power is first checked.
        /// </summary>
        public Lazy<bool[]> Grid { get; } = new(() => PowerPass.Grid(Map, Buildings.All, T));
        public List<TrafficPass.Trains.Seed> Seeds { get; } = [];
    }

    internal sealed class SearchState
    {
        public readonly int[] Dist, Counted, Stamp, Seen;
        public readonly bool[] Done;
        public readonly PriorityQueue<int, long> Queue;
        public int Generation;
        /// <summary>
        /// Per-node buffers are twice the tile count to hold rail nodes beside road nodes; Seen
        /// covers tiles only.
        /// </summary>
        public SearchState(int n) { Dist = new int[2 * n]; Counted = new int[2 * n]; Stamp = new int[2 * n]; Seen = new int[n]; Done = new bool[2 * n]; Queue = new(); }
    }

    internal readonly record struct SeekerWork(List<int> Roads, List<int> Keys)
    {
        public bool Any => Roads.Count > 0;
    }

    /// <summary>Takes one seat of the level if one is left.</summary>
    private static bool Take(Wealth level, ref (int Mid, int Low) seats)
    {
        if (level == Wealth.Mid)
        {
            if (seats.Mid <= 0) return false;
            seats.Mid--;
            return true;
        }
        if (seats.Low <= 0) return false;
        seats.Low--;
        return true;
    }

    /// <summary>
    /// A second hand that stayed home because no work was in reach (see StaysHome) rejoins the
    /// labour force once open work is within <see cref="HappinessPass.SecondReach"/> of its home.
    /// The next traffic pass finds it a job.
    /// </summary>
    public static void BackToWork(Map map, LotTable lots, BuildingTable buildings, CommuterTable commuters,
        List<Arrival> arrivals, ShopRouteTable routes, Rng rng, Tuning t, int tick)
    {
        // Built lazily, so a map with no stay-home hands never builds a work field; shop grace is
        // 0.
        Day? day = null;
        foreach (var lot in lots.All)
        {
            if (lot.Zone != Zone.Housing) continue;
            // A copy, since a returning hand replaces its household on the lot.
            foreach (var h in lots.HouseholdsOn(lot.Id).Where(h => h.AtHome > 0).ToList())
            {
                // The work field is built once, on the first household that could go back.
                day ??= NewDay(map, lots, buildings, commuters, arrivals, new RebuildBudget(), routes, 0, rng, t, tick, []);
                // Any front road with open work within SecondReach is enough for the hand to go
                // back.
                if (!TrafficPass.FrontRoads(map, lot).Any(r => SecondCost(day, r).HasValue)) continue;
                // Workers and AtHome are fixed at moving in, so the household moves in again as
                // itself with one hand more at work.
                lots.MoveOut(map, lot, h);
                // Moving out and back in applies the new worker and stay-home counts to the
                // household on the lot.
                lots.MoveIn(map, lot, h with { Workers = (byte)(h.Workers + 1), AtHome = (byte)(h.AtHome - 1) });
            }
        }
    }
}
