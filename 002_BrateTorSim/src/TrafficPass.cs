/*
 * Runs one month of commuting: it rebuilds the job and home network, trims the kept commuter
 * groups to the seats and jobs that still exist, then works through homes in id order, re-pricing,
 * dropping, growing, creating or moving groups with a per-home job search. Shortages at plants,
 * shops, schools, clinics and responders are filled before other jobs. Every group's trip, plus
 * shop, school, clinic, freight and hiker trips, is then turned into smoothed road wear, vehicle
 * volume, foot traffic and rail load in the map layers, and station riders and parked cars are
 * written back for next month. Search is a reusable cost-ordered search over tiles; JobSearch
 * merges it with train rides from Trains, which finds station-to-station track routes once per
 * network.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateTor.Sim;

/// <summary>
/// Matches each home's workers to open jobs within reach, routes their commutes by car,
/// on foot or by train, and turns the month's trips into road, path and rail load.
/// </summary>
public static class TrafficPass
{
    /// <summary>
    /// The cost unit of one straight step: every plain tile prices at 100 and a diagonal step
    /// through DiagonalCost at 141.
    /// </summary>
    public const int TileCost = 100;

    /// <summary>
    /// The byte a rail tile's load reaches when its riders equal the track capacity; loads are
    /// capped at 255, so a tile can show up to about twice its capacity.
    /// </summary>
    public const int AtCapacity = 128;

    /// <summary>
    /// Tile kinds index the cost tables in blocks of 256 wear values: Kind returns 0 plain, 1
    /// street, 2 dirt, plus Crossing when the tile also carries rail (3 to 5), then 6 for walkways
    /// and 7 for trails, so eight blocks fill a table.
    /// </summary>
    private const int Crossing = 3, Walkway = 6, Trail = 7, Kinds = 8;

    /// <summary>
    /// Optional tables switch off their part of the pass when null. The call rewrites the commuter
    /// table, the map's traffic, volume, foot and rail layers and every station's riders and parked
    /// counts.
    /// </summary>
    public static Commute Run(Map map, LotTable lots, CommuterTable commuters, Tuning tuning,
        BuildingTable buildings = null, IReadOnlyList<Arrival> arrivals = null,
        ShopRouteTable shops = null, FreightTable freight = null,
        SchoolRouteTable schools = null, ClinicRouteTable clinics = null)
    {
        var n = map.TileCount;
        // Jobs in the fresh network are full capacities; nothing held by last month's commuters
        // has been taken off yet.
        var net = Network.Build(map, lots, buildings, tuning);

        // Groups whose home is no longer a housing lot at its recorded tile, or whose job lot or
        // plant has moved, burnt or lost its road, are dropped here and their workers become free
        // seats again.
        var groups = commuters.All
            .Where(g => net.Workers.ContainsKey(g.Home) && net.Jobs.ContainsKey(g.JobKey)
                && IsLot(map, lots, g.Home, g.HomeAt, Zone.Housing)
                && (g.AtPlant ? IsPlant(map, buildings, g.Job, g.JobAt)
                              : IsLot(map, lots, g.Job, g.JobAt, null)))
            .ToList();
        // Homes are trimmed before jobs, both oldest id first, so older groups keep their size.
        // Example: a slot with 10 jobs and groups of id 3 size 6 and id 9 size 7 leaves id 9 at 4.
        groups = TrimHomes(groups, net);
        groups = Trim(groups, g => g.Slot, net.Jobs);

        // What is left open after last month's commuters and this month's arrivals.
        var open = new Dictionary<int, int>(net.Jobs);
        // After trimming, the kept groups of a slot never add up to more than its jobs, so this
        // subtraction cannot take a slot below zero.
        foreach (var g in groups) open[g.Slot] -= g.Size;
        // Each arrival holds one seat in each of its job slots; the count is floored at zero.
        foreach (var a in arrivals ?? [])
            foreach (var key in a.JobSlots) if (open.ContainsKey(key)) open[key] = Math.Max(0, open[key] - 1);

        // Running totals of open jobs by level; Claim keeps them in step with open so loops can
        // test for any open job without scanning the dictionary.
        var lowOpen = 0;
        var midOpen = 0;
        foreach (var (key, left) in open)
            if (JobSlot.Level(key) == Wealth.Mid) midOpen += left; else lowOpen += left;

        var schoolKeys = net.SchoolKeys;
        var clinicKeys = net.ClinicKeys;
        var responderKeys = net.ResponderKeys;
        // Schools, clinics and responders are buildings with plant keys; gathering them lets
        // PlantsShort and TakeJobs keep them apart from ordinary plants.
        var serviceKeys = new HashSet<int>(schoolKeys);
        serviceKeys.UnionWith(clinicKeys);
        serviceKeys.UnionWith(responderKeys);
        var plantShort = PlantsShort(open, buildings, serviceKeys);
        var shopKeys = new HashSet<int>(net.Shops);
        // Each shortage is how many staff that kind of place still lacks; zero when its table is
        // absent or it has no places.
        var shopShort = shops == null ? 0
            : ShoppingPass.Short(lots, commuters, shops, arrivals ?? [], tuning);
        var schoolShort = schools == null || schoolKeys.Count == 0 ? 0
            : Schools.Short(lots, buildings, commuters, schools, arrivals ?? [], tuning);
        var clinicShort = clinics == null || clinicKeys.Count == 0 ? 0
            : Clinics.Short(lots, buildings, commuters, clinics, arrivals ?? [], tuning);
        var responderShort = responderKeys.Count == 0 ? 0
            : Responders.Short(map, buildings, commuters, arrivals ?? []);

        // Roads from which an open low-paid job is within reach; worked out on first need.
        var nearOpen = lowOpen > 0 ? NearOpen(map, lots, buildings, net, open, tuning) : null;

        var byHome = groups.GroupBy(g => g.Home).ToDictionary(x => x.Key, x => x.ToList());
        var remaining = new List<CommuteGroup>();
        // Per-tile commuters on car routes, per-tile commuters on foot, per-track-tile rail
        // riders, and riders per station, where boarding and alighting both count.
        var through = new int[n];
        var footThrough = new int[n];
        var weight = new int[n];
        var fill = new Dictionary<ushort, int>();
        var search = new JobSearch(n);
        var parked = new Dictionary<ushort, int>();
        // Groups of the current home that need a fresh trip at the end; cleared for each home.
        var due = new HashSet<CommuteGroup>();
        // Caps how many homes that had no other reason to search get one only to move workers up
        // to middle jobs.
        var maxSearches = tuning.MoveUpSearches;
        var workers = 0;
        var reassigned = 0;
        var relayed = 0;
        long cost = 0;
        // Largest group size, at least one; groups grow up to it and new groups are started in
        // batches of it.
        var size = Math.Max(1, tuning.GroupSize);
        // The route cost beyond which a second worker of a household would not commute; see the
        // first-worker rule in place.
        var secondCost = (int)(HappinessPass.SecondReach(tuning) * TileCost);

        bool Reaches(int road) => (nearOpen ??= NearOpen(map, lots, buildings, net, open, tuning))[road];

        // Takes seats from a slot when count is positive and gives them back when negative, moving
        // open, the level total and the first matching shortage in the order school, clinic,
        // responder, plant, shop. Shortages may go below zero; they are only ever tested with > 0.
        void Claim(int slot, int count)
        {
            open[slot] -= count;
            if (JobSlot.Level(slot) == Wealth.Mid) midOpen -= count; else lowOpen -= count;
            if (schoolKeys.Contains(slot)) schoolShort -= count;
            else if (clinicKeys.Contains(slot)) clinicShort -= count;
            else if (responderKeys.Contains(slot)) responderShort -= count;
            else if (JobSlot.IsPlant(slot)) plantShort -= count;
            else if (shopKeys.Contains(JobSlot.Key(slot))) shopShort -= count;
        }

        // Workers is sorted, so homes run in ascending id and earlier homes take the nearest open
        // jobs first.
        foreach (var (home, homeWorkers) in net.Workers)
        {
            workers += homeWorkers;
            var mine = byHome.GetValueOrDefault(home) ?? [];
            // Seats of each level on the home minus those held by its kept groups.
            var free = Free(net.SeatsOn(home), mine);
            var lot = lots.Get(home);
            // True when the home can fill seats now: free low seats with an open low job near one
            // of its front roads, or free middle seats with any open middle job (&& binds before
            // ||).
            var curbed = free.For(Wealth.Low) > 0 && lowOpen > 0
                && FrontRoads(map, lot).Any(Reaches)
                || free.For(Wealth.Mid) > 0 && midOpen > 0;
            if (mine.Count == 0 && !curbed) continue;
            due.Clear();
            bool? annoyed = null;
            foreach (var g in mine)
            {
                // NeedsSearch comes first and is always evaluated, so every kept group's wait
                // counter and cost are updated each month. Annoyed groups are also rerouted when
                // jobs of their level are open, and for low groups only when the home is near one;
                // that nearness is worked out once per home.
                var wanted = NeedsSearch(map, net, lot, g, tuning)
                    || Annoyed(g, tuning) && (g.Level == Wealth.Mid ? midOpen > 0
                        : lowOpen > 0 && (annoyed ??= FrontRoads(map, lot).Any(Reaches)));
                if (wanted) due.Add(g);
            }

            // The search runs when some group must be rerouted or seats can be filled.
            var searching = due.Count > 0 | curbed;
            if (searching) search.Start(map, net, lot);

            var survivors = new List<CommuteGroup>();
            foreach (var g in mine)
            {
                if (!due.Contains(g)) { survivors.Add(g); continue; }
                // A due group whose job the search can no longer reach is dropped and its seats go
                // back to the open count through a negative claim.
                if (!search.Reach(g.JobKey, g.Level))
                {
                    Claim(g.Slot, -g.Size);
                    continue;
                }
                // A reachable group restarts its wait so the next recheck is counted from now.
                g.Waited = 0;
                survivors.Add(g);
            }

            // Free seats are recounted only when groups were dropped.
            if (survivors.Count < mine.Count) free = Free(net.SeatsOn(home), survivors);

            // Households with no worker placed yet; their first worker comes before any top-up.
            var firsts = Math.Max(0, lots.HouseholdsOn(home).Count
                - survivors.Sum(g => g.Size));

            // Fills one level for this home: kept groups first grow towards the group size, then
            // new groups are started from the search until seats or open jobs run out or a batch
            // comes back short.
            void place(Wealth level)
            {
                foreach (var g in survivors)
                {
                    if (g.Level != level) continue;
                    // The growth is limited by room left in the group, jobs still open in its slot
                    // and free seats of its level.
                    var take = Math.Min(Math.Min(size - g.Size, open[g.Slot]), free.For(level));
                    // A group commuting farther than a second worker would go only grows into
                    // seats no first worker needs.
                    var spilling = g.Cost > secondCost;
                    if (spilling) take = Math.Min(take, firsts);
                    if (take <= 0) continue;
                    // Free seats beyond those that waiting first workers need are used first; only
                    // the excess counts against firsts. Example: 5 households with placed groups
                    // of 2 and 1 give firsts 2; with 5 free seats, firstFree is 3, so a take of 4
                    // cuts firsts to 1.
                    var firstFree = Math.Max(0, free.Total - firsts);
                    firsts = Math.Max(0, firsts - (spilling ? take : Math.Max(0, take - firstFree)));
                    g.Size += take;
                    Claim(g.Slot, take);
                    free = free.Less(level, take);
                }

                while (searching && free.For(level) > 0
                    && (level == Wealth.Mid ? midOpen : lowOpen) > 0)
                {
                    // firstFree and firsts are recounted before each batch because growing groups
                    // and earlier batches change both.
                    var want = Math.Min(size, free.For(level));
                    var firstFree = Math.Max(0, free.Total - firsts);
                    // When fewer first workers wait than the batch wants, the batch is held to
                    // jobs ranked below Past(secondCost), the drive cost plus the lane's fixed
                    // cost plus one. Example: secondCost 2000 and fixed 300 admit only jobs ranked
                    // 2300 or less.
                    var guard = firsts < want;
                    var seated = TakeJobs(want, level, guard ? search.Past(secondCost, level)
                        : long.MaxValue);
                    // A guarded batch cuts firsts only by the workers beyond the seats first
                    // workers do not need; an unguarded one counts every seated worker as a first.
                    firsts = Math.Max(0, firsts - (guard ? Math.Max(0, seated - firstFree) : seated));

                    // First workers still waiting take any job, however far.
                    if (seated < want && guard && firsts > 0)
                    {
                        var more = TakeJobs(Math.Min(firsts, want - seated), level,
                            long.MaxValue);
                        firsts -= more;
                        seated += more;
                    }

                    // A short batch means no reachable job of this level fits, so further batches
                    // would fail too.
                    if (seated < want) return;
                }
            }

            // Short-staffed plants, shops and services are filled first, then any other job.
            int TakeJobs(int want, Wealth level, long below)
            {
                // Each short-staffed category is offered at most its own shortage, so it takes
                // only what it lacks. Plants, schools, clinics and responders take only low
                // workers; then any non-plant job, then any job at all. The result never exceeds
                // want.
                var taken = level == Wealth.Low && plantShort > 0
                    ? Take(key => IsPlantKey(key) && !serviceKeys.Contains(key),
                        Math.Min(want, plantShort), level, below) : 0;
                if (taken < want && shopShort > 0)
                    taken += Take(shopKeys.Contains, Math.Min(want - taken, shopShort), level,
                        below);
                if (taken < want && level == Wealth.Low && schoolShort > 0)
                    taken += Take(schoolKeys.Contains, Math.Min(want - taken, schoolShort),
                        level, below);
                if (taken < want && level == Wealth.Low && clinicShort > 0)
                    taken += Take(clinicKeys.Contains, Math.Min(want - taken, clinicShort),
                        level, below);
                if (taken < want && level == Wealth.Low && responderShort > 0)
                    taken += Take(responderKeys.Contains, Math.Min(want - taken, responderShort),
                        level, below);
                if (taken < want)
                    taken += Take(key => !IsPlantKey(key), want - taken, level, below);
                if (taken < want)
                    taken += Take(key => true, want - taken, level, below);
                return taken;
            }

            // Seats the whole batch at the single cheapest passing job that has room for all of
            // it, keeping the group together; otherwise it splits the batch over the cheapest
            // passing jobs in rank order.
            int Take(Func<int, bool> test, int want, Wealth level, long below)
            {
                // Jobs are looked up by key; JobSlot.Of joins the key with the level to find the
                // open count for that wage level.
                if (search.Nearest(key => test(key) && open.GetValueOrDefault(
                        JobSlot.Of(key, level)) >= want, level, below) is { } one)
                {
                    // Free seats drop here; the open count drops inside Seat through Claim.
                    free = free.Less(level, want);
                    return Seat(one, want, level);
                }

                var taken = 0;

                // No single job has room for all; spread them over the nearest that do.
                foreach (var reached in search.WithinMax(level))
                {
                    if (taken == want) break;
                    // Ranked jobs come cheapest first, so the first one at or past the bound ends
                    // the spread.
                    if (below != long.MaxValue && search.CostOf(reached, level) >= below) break;
                    var there = open.GetValueOrDefault(JobSlot.Of(reached, level));
                    if (!test(reached) || there <= 0) continue;
                    var part = Math.Min(want - taken, there);
                    free = free.Less(level, part);
                    taken += Seat(reached, part, level);
                }
                return taken;
            }

            // Starts a new group at a job; a plant key is stored as its building id, 65536 less.
            // Waited starts at id mod RerouteRecheck, so new groups come up for forced rechecks in
            // different months. Adding the group to due gets it a trip below.
            int Seat(int job, int count, Wealth level)
            {
                var id = commuters.TakeId();
                var plant = IsPlantKey(job);
                var kept = new CommuteGroup
                {
                    Id = id, Home = home,
                    HomeAt = map.Index(lot.X, lot.Y),
                    Job = (ushort)(plant ? job - 65536 : job),
                    JobAt = plant ? PlantAt(map, buildings, job) : TopLeft(map, lots, (ushort)job),
                    AtPlant = plant, Size = count, Level = level,
                    Waited = id % Math.Max(1, tuning.RerouteRecheck)
                };
                due.Add(kept);
                survivors.Add(kept);
                Claim(kept.Slot, count);
                return count;
            }

            // Middle seats are offered first; place(Wealth.Low) runs always, and its own loop
            // tests stop it at once when nothing is free or open.
            if (free.For(Wealth.Mid) > 0 && midOpen > 0) place(Wealth.Mid);
            place(Wealth.Low);

            // Workers of households that can move up take an open middle job.
            var movable = MovableUp(net, home, survivors);
            // A copy of the low groups is walked, since moved groups are removed from survivors
            // inside the loop.
            foreach (var g in survivors.Where(g => g.Level == Wealth.Low).ToList())
            {
                // A home that was not searching may start one only while maxSearches lasts.
                if (movable <= 0 || midOpen <= 0 || !searching && maxSearches <= 0) break;

                if (!searching)
                {
                    --maxSearches;
                    searching = true;
                    search.Start(map, net, lot);
                }
                // Only the nearest reachable middle job with an open seat is tried; none ends the
                // moves for this home.
                if (search.Nearest(key => open.GetValueOrDefault(JobSlot.Of(key, Wealth.Mid)) > 0,
                        Wealth.Mid) is not { } middle) break;
                // Example: a group of 4, with 3 movable workers and 2 seats open at the middle
                // job, moves 2 and keeps 2 low.
                var moved = Math.Min(Math.Min(g.Size, movable), open[JobSlot.Of(middle, Wealth.Mid)]);
                Claim(g.Slot, -moved);
                g.Size -= moved;
                if (g.Size == 0) { survivors.Remove(g); due.Remove(g); }
                Seat(middle, moved, Wealth.Mid);
                movable -= moved;
            }
            // Kept due groups, not ones seated this month, may switch to a cheaper job. Plant
            // workers never do, and shop workers stay while shops are short unless their commute
            // annoys them.
            if (searching && tuning.RematchGain > 0)
                foreach (var g in survivors.Where(g => due.Contains(g) && mine.Contains(g)).ToList())
                {
                    if (g.AtPlant || shopShort > 0 && shopKeys.Contains(g.Job)
                        && !Annoyed(g, tuning)) continue;
                    var level = g.Level;
                    if ((level == Wealth.Mid ? midOpen : lowOpen) <= 0
                        || search.CostOf(g.JobKey, level) is not { } current) continue;
                    // The new job must rank below both a share of the current cost and the current
                    // cost less a fixed saving. Example: current 2000, RematchGain 0.8, RematchMin
                    // 3 gives min(1600, 1701) = 1600.
                    var gate = Math.Min((long)(current * tuning.RematchGain),
                        current - (long)(100 * tuning.RematchMin) + 1);
                    if (search.Nearest(key => key != g.JobKey
                        && open.GetValueOrDefault(JobSlot.Of(key, level)) > 0, level, gate)
                        is not { } better) continue;
                    var moved = Math.Min(g.Size, open[JobSlot.Of(better, level)]);
                    Claim(g.Slot, -moved);
                    g.Size -= moved;
                    if (g.Size == 0) { survivors.Remove(g); due.Remove(g); }
                    Seat(better, moved, level);
                    relayed += moved;
                }

            foreach (var g in survivors)
            {
                // Only due groups get a new trip; others keep last month's mode, route, cost and
                // train legs.
                if (due.Contains(g)) (g.Mode, g.Route, g.Cost, g.Train) = search.Trip(lot, g.JobKey, g.Level);
                // Car access and drive-to-station access load road volume; walking and walked
                // access to a station load foot traffic.
                var driven = g.Mode == TripMode.Car || (g.Train?.Parked ?? false) ? through : footThrough;
                foreach (var k in g.Route) driven[k] += g.Size;
                if (g.Train is { } legs)
                {
                    // Egress from the alighting station is always walked; rail tiles carry the
                    // group, and both stations count it as riders.
                    foreach (var k in legs.Egress) footThrough[k] += g.Size;
                    foreach (var k in legs.Rail) weight[k] += g.Size;
                    fill[legs.Board] = fill.GetValueOrDefault(legs.Board) + g.Size;
                    fill[legs.Alight] = fill.GetValueOrDefault(legs.Alight) + g.Size;
                    if (legs.Parked) parked[legs.Board] = parked.GetValueOrDefault(legs.Board) + g.Size;
                }
                reassigned += g.Size;
                cost += (long)g.Size * g.Cost;
                remaining.Add(g);
            }
        }

        // The table now holds exactly the groups placed or kept above.
        commuters.Replace(remaining);
        ArrivalPass.KeepJobs(lots, commuters);

        var load = new Trips(n);
        // One shared search serves the shop, school and clinic passes, each given the final
        // commuter groups.
        var facility = new Search(n);
        if (shops != null)
            ShoppingPass.Run(map, lots, net, facility, remaining, shops, load, tuning);

        var school = new Trips(n);
        if (schools != null && buildings != null)
            SchoolPass.Run(map, lots, buildings, net, facility, remaining, schools, school, tuning);

        var clinic = new Trips(n);
        if (clinics != null && buildings != null)
            ClinicPass.Run(map, lots, buildings, net, facility, remaining, clinics, clinic, tuning);

        var delivery = new int[n];
        if (freight != null)
            FreightPass.Run(map, lots, net, remaining, freight, delivery, tuning);

        // Wear is a byte of load against capacity; volume and foot are counts capped at 65535.
        // Tiles that are neither road nor path are zeroed.
        var wear = map.Traffic.Raw;
        var vehicles = map.Volume.Raw;
        var foot = map.Foot.Raw;
        var hikers = buildings == null ? null : TrailHeads.Hikers(map, buildings, tuning);
        for (var i = 0; i < n; i++)
            if (!IsRoad(map, i) && !Paths.IsPath(map, i)) { wear[i] = 0; vehicles[i] = 0; foot[i] = 0; }
            else
            {
                // Foot traffic mixes commuter walks with weighted shop, school and clinic walks
                // and hikers.
                var footTraffic = footThrough[i] + tuning.ShopTripWeight * load.Foot[i]
                    + tuning.SchoolTripWeight * school.Foot[i]
                    + tuning.ClinicTripWeight * clinic.Foot[i] + (hikers?[i] ?? 0);
                // Each layer moves a fraction TrafficSmoothing of the way towards this month's
                // value and is rounded. Example: old 100, target 300, smoothing 0.25 gives 150.
                var smoothedFoot = foot[i] + tuning.TrafficSmoothing * (Math.Min(65535, footTraffic) - foot[i]);
                foot[i] = (ushort)(smoothedFoot + 0.5);

                // A path tile that is not a road keeps foot traffic but has no wear or vehicles.
                if (!IsRoad(map, i)) { wear[i] = 0; vehicles[i] = 0; continue; }

                var capacity = Roads.IsStreet(map, i) ? tuning.StreetCapacity
                    : Roads.IsDirt(map, i) ? tuning.DirtCapacity
                    : tuning.RoadCapacity;
                var traffic = through[i] + tuning.ShopTripWeight * load.Car[i]
                    + tuning.SchoolTripWeight * school.Car[i]
                    + tuning.ClinicTripWeight * clinic.Car[i]
                    + tuning.FreightTripWeight * delivery[i];
                // Wear is 128 at capacity and capped at 255. Example: traffic 300 on capacity 200
                // gives 192.
                var wornTraffic = Math.Min(255, (128.0 * traffic) / capacity);
                var smoothedWear = wear[i] + tuning.TrafficSmoothing * (wornTraffic - wear[i]);
                wear[i] = (byte)(smoothedWear + 0.5);

                var transitTraffic = Math.Min(65535, traffic);
                var smoothedTransit = vehicles[i] + tuning.TrafficSmoothing * (transitTraffic - vehicles[i]);
                vehicles[i] = (ushort)(smoothedTransit + 0.5);
            }
        map.Traffic.MarkDirty();
        map.Volume.MarkDirty();
        map.Foot.MarkDirty();

        var rail = map.RailLoad.Raw;
        for (var i = 0; i < n; i++)
            if (!Rails.IsTrack(map, i))
                rail[i] = 0;
            else
            {
                // Track load follows the same rule as road wear, with AtCapacity at TrackCapacity
                // riders; the capacity is floored at 1.
                var worn = Math.Min(255.0, (double)(AtCapacity * weight[i]) / Math.Max(1, tuning.TrackCapacity));
                rail[i] = (byte)(rail[i] + tuning.TrafficSmoothing * (worn - rail[i]) + 0.5);
            }
        map.RailLoad.MarkDirty();

        // Stations store this month's riders and parked cars; ParkingFull and the crowding cost
        // read them next month.
        foreach (var b in buildings?.All ?? System.Array.Empty<Building>())
            if (Stations.IsStation(b))
            {
                b.Riders = fill.GetValueOrDefault(b.Id);
                b.Parked = parked.GetValueOrDefault(b.Id);
            }

        // Reassigned counts every worker in a kept or new group; cost sums size times route cost.
        return new Commute(workers, reassigned, cost, relayed);
    }

    /// <summary>
    /// Roads within a commute (plus two tiles) of an open low-paid job, by road or by a
    /// train ride that ends near one.
    /// </summary>
    private static bool[] NearOpen(Map map, LotTable lots, BuildingTable buildings, Network net,
        Dictionary<int, int> open, Tuning t)
    {
        // A search outwards from every road at an open low job, at cost zero, and from station
        // side roads at the cheapest ride to an open job, following road links only. Any road
        // settled within (CommuteMax + 2) tiles is marked, so a home can tell from its front road
        // whether a low job is worth searching for.
        var dist = new int[map.TileCount];
        System.Array.Fill(dist, int.MaxValue);
        var near = new bool[map.TileCount];
        var queue = new PriorityQueue<int, int>();
        foreach (var (slot, left) in open)
        {
            // Middle jobs and full slots are not sources.
            if (left <= 0 || JobSlot.Level(slot) != Wealth.Low) continue;
            foreach (var road in JobRoads(map, lots, buildings, JobSlot.Key(slot)))
                if (dist[road] != 0)
                {
                    dist[road] = 0;
                    queue.Enqueue(road, 0);
                }
        }

        var trains = buildings != null ? net.Trains : null;
        // Trains are only consulted when there are buildings and at least one ride.
        if (trains != null && trains.HasRides)
            foreach (var station in trains.All)
            {
                var best = int.MaxValue;
                foreach (var onward in trains.From(station))
                    if (open.GetValueOrDefault(onward.Job) > 0) best = Math.Min(best, onward.Flat);
                if (best == int.MaxValue) continue;
                foreach (var road in trains.SideRoadsOf(station))
                    if (best < dist[road])
                    {
                        dist[road] = best;
                        queue.Enqueue(road, best);
                    }
            }

        // Example: CommuteMax 30 gives a limit of 3200.
        var limit = (t.CommuteMax + 2) * TileCost;
        while (queue.TryDequeue(out var v, out var d))
        {
            // A queued entry beaten by a later cheaper one is stale and skipped.
            if (d > dist[v]) continue;
            near[v] = true;
            var x = v % map.Width;
            var y = v / map.Width;
            for (var k = 0; k < 8; k++)
            {
                if (!Roads.Linked(map, x, y, k)) continue;
                var to = map.Index(x + Roads.Dx[k], y + Roads.Dy[k]);
                var next = d + (Roads.IsDiagonal(k) ? DiagonalCost(TileCost) : TileCost);
                if (next < dist[to] && next <= limit)
                {
                    dist[to] = next;
                    queue.Enqueue(to, next);
                }
            }
        }
        return near;
    }

    /// <summary>Open plant jobs beyond what each plant can spare, services left out.</summary>
    private static int PlantsShort(Dictionary<int, int> open, BuildingTable buildings, HashSet<int> services)
    {
        // For each ordinary plant, open jobs beyond what it can spare. Example: 8 open with 3
        // spare adds 5.
        var shortBy = 0;
        foreach (var (slot, left) in open)
            if (JobSlot.IsPlant(slot) && !services.Contains(slot))
                shortBy += Math.Max(0, left - buildings.Get((ushort)(JobSlot.Key(slot) - 65536)).Spare);
        return shortBy;
    }

    /// <summary>How many low-paid workers of a home may move up to a middle job.</summary>
    private static int MovableUp(Network net, ushort home, List<CommuteGroup> groups)
    {
        // Capped by the household workers able to move up, the home's low workers and the middle
        // seats not yet held. Example: movable 4, low 3, middle seats 5 with 4 held gives 1.
        var movable = net.MovableOn(home);
        if (movable == 0) return 0;
        var low = 0;
        var mid = 0;
        foreach (var g in groups)
            if (g.Level == Wealth.Mid) mid += g.Size; else low += g.Size;
        return Math.Max(0, Math.Min(Math.Min(movable, low), net.SeatsOn(home).For(Wealth.Mid) - mid));
    }

    /// <summary>Driving costs by tile kind and wear.</summary>
    public static int[] CostTable(Tuning tuning)
    {
        // For road kinds 0 to 2 and wear d, cost is 100 × factor × (1 + CongestionDelay ×
        // (d/128)^CongestionPower); crossing kinds add 100 × CrossingDelay. Example: factor 1,
        // delay 0.5, power 2 gives 100 at wear 0, 113 at 64 and 150 at 128.
        var table = new int[Kinds << 8];
        double[] factor = { 1, tuning.StreetRouteCost, tuning.DirtRouteCost };
        for (var c = 0; c < factor.Length; c++)
            for (var d = 0; d < 256; d++)
            {
                var load = d / 128.0;
                var delay = tuning.CongestionDelay * Math.Pow(load, tuning.CongestionPower);
                table[c << 8 | d] = (int)(100 * factor[c] * (1 + delay) + 0.5);
                table[(c + Crossing) << 8 | d] = (int)(100 * (factor[c] * (1 + delay) + tuning.CrossingDelay) + 0.5);
            }
        // Walkways and trails price one tile at any wear.
        for (var i = 0; i < 256; i++) table[Walkway << 8 | i] = table[Trail << 8 | i] = TileCost;
        return table;
    }

    /// <summary>Walking costs by tile kind; wear and crossings do not weigh.</summary>
    private static int[] WalkTable(double dirt, double trail)
    {
        // The loop runs c = 0 and c = 3, so plain and street roads cost one tile and dirt costs
        // the given value, with or without a crossing; every wear value gets the same cost.
        var table = new int[Kinds << 8];
        for (var b = 0; b < 256; b++)
        {
            for (var c = 0; c <= Crossing; c += Crossing)
            {
                table[c << 8 | b] = table[(c + 1) << 8 | b] = TileCost;
                table[(c + 2) << 8 | b] = (int)(dirt + 0.5);
            }
            table[Walkway << 8 | b] = TileCost;
            table[Trail << 8 | b] = (int)(trail + 0.5);
        }
        return table;
    }

    private static int Kind(Map map, int i)
    {
        // A path on the tile decides its kind before any road.
        if (map.Path[i] != 0 && Paths.IsPath(map, i)) return Paths.IsTrail(map, i) ? Trail : Walkway;
        return (Roads.IsStreet(map, i) ? 1 : Roads.IsDirt(map, i) ? 2 : 0) + (map.Rail[i] != 0 ? Crossing : 0);
    }

    /// <summary>
    /// Driving follows road links only; walking may also follow path links.
    /// </summary>
    internal static bool Steps(Map map, int x, int y, int k, bool walk) =>
        Roads.Linked(map, x, y, k) || walk && Paths.Linked(map, x, y, k);

    /// <summary>
    /// The price of entering a tile with its current wear from map.Traffic, so last month's
    /// congestion slows this month's drives.
    /// </summary>
    public static int Enter(int[] costs, Map map, int i) => costs[Kind(map, i) << 8 | map.Traffic[i]];

    /// <summary>
    /// The same tile at wear zero, the free-flow price.
    /// </summary>
    public static int FreeEnter(int[] costs, Map map, int i) => costs[Kind(map, i) << 8];

    /// <summary>
    /// Jobs on a lot: a site's job count, or the capacity of every tile summed.
    /// </summary>
    public static int Capacity(Map map, Lot lot, Tuning tuning) =>
        lot.Zone == Zone.Site ? Sites.Jobs(map, lot, tuning)
            : lot.Tiles().Sum(t => OccupancyPass.Capacity(map, map.Index(t.X, t.Y), tuning));

    public static int Room(Map map, Lot lot, Tuning tuning) =>
        lot.Zone == Zone.Site ? Sites.Jobs(map, lot, tuning)
            : lot.Tiles().Sum(t => OccupancyPass.Room(map, map.Index(t.X, t.Y), tuning));

    public static int Residents(Map map, Lot lot) =>
        lot.Tiles().Sum(t => OccupancyPass.Residents(map, map.Index(t.X, t.Y)));

    /// <summary>The roads a lot is driven from: its curb road, or the roads it faces.</summary>
    public static IEnumerable<int> FrontRoads(Map map, Lot lot)
    {
        // With a curb the lot is driven from the curb road only.
        if (Walkways.CurbOf(map, lot) is { } curb) return [curb.Road];
        return FacingRoads(map, lot);
    }

    /// <summary>The tiles a lot is walked from: its walkways, or the roads it faces.</summary>
    public static IEnumerable<int> WalkFronts(Map map, Lot lot) =>
        Walkways.CurbOf(map, lot).HasValue ? Walkways.FrontWalkways(map, lot.Placement) : FacingRoads(map, lot);

    /// <summary>
    /// Steps from lot to curb, priced at one tile each; added to drives so they match walking from
    /// the walkways.
    /// </summary>
    public static int CurbCost(Map map, Lot lot) =>
        Walkways.CurbOf(map, lot) is { } curb ? curb.Steps * TileCost : 0;

    private static IEnumerable<int> FacingRoads(Map map, Lot lot)
    {
        // A diagonal lot takes the front-row tiles that are diagonal road along its direction. A
        // straight lot takes the row just outside its facing edge. Example: a lot at (4, 6), 3
        // wide and 2 high, facing south checks (4, 8), (5, 8) and (6, 8).
        var p = lot.Placement;
        if (p.IsDiagonal)
        {
            var (ax, ay) = p.AlongRoad();
            foreach (var t in p.FrontRow())
                if (Roads.IsDiagonalRoad(map, t.X, t.Y, ax, ay)) yield return map.Index(t.X, t.Y);
            yield break;
        }

        var (x0, y0, dx, dy, len) = lot.Facing switch
        {
            Facing.South => (lot.X, lot.Y + lot.H, 1, 0, lot.W),
            Facing.East => (lot.X + lot.W, lot.Y, 0, 1, lot.H),
            Facing.North => (lot.X, lot.Y - 1, 1, 0, lot.W),
            _ => (lot.X - 1, lot.Y, 0, 1, lot.H)
        };
        for (int k = 0, x = x0, y = y0; k < len; k++, x += dx, y += dy)
            if (Roads.IsStraightRoad(map, x, y)) yield return map.Index(x, y);
    }

    /// <summary>
    /// Scales a step by 1.414, rounded to the nearest. Example: 100 gives 141.
    /// </summary>
    public static int DiagonalCost(int cost) => (cost * 1414 + 500) / 1000;

    private static bool IsRoad(Map map, int i) => Roads.IsRoad(map, i);

    internal static int TopLeft(Map map, LotTable lots, ushort id)
    {
        var lot = lots.Get(id);
        return map.Index(lot.X, lot.Y);
    }

    private static bool IsPlantKey(int key) => JobSlot.IsPlant(key);

    /// <summary>
    /// Takes each group's size off the seats of its level.
    /// </summary>
    private static Seats Free(Seats seats, List<CommuteGroup> groups)
    {
        foreach (var g in groups) seats = seats.Less(g.Level, g.Size);
        return seats;
    }

    /// <summary>Jobs left open by the current commuters and arrivals, by slot.</summary>
    public static Dictionary<int, int> OpenJobs(Map map, LotTable lots, CommuterTable commuters,
        IEnumerable<Arrival> arrivals, Tuning tuning, BuildingTable buildings)
    {
        // Kept groups are not trimmed first here and nothing is floored, so a slot can fall below
        // zero.
        var open = new Dictionary<int, int>(Network.Build(map, lots, buildings, tuning).Jobs);
        foreach (var g in commuters.All)
            if (open.ContainsKey(g.Slot)) open[g.Slot] -= g.Size;
        foreach (var a in arrivals)
            foreach (var key in a.JobSlots)
                if (open.ContainsKey(key)) open[key]--;
        return open;
    }

    /// <summary>
    /// A plant key resolves to its building's side roads; a lot key to the lot's front roads.
    /// </summary>
    public static IEnumerable<int> JobRoads(Map map, LotTable lots, BuildingTable buildings, int key) =>
        IsPlantKey(key) ? Plants.SideRoads(map, buildings.Get((ushort)(key - 65536)))
            : FrontRoads(map, lots.Get((ushort)key));

    internal static int PlantAt(Map map, BuildingTable buildings, int key)
    {
        var b = buildings.Get((ushort)(key - 65536));
        return map.Index(b.X, b.Y);
    }

    /// <summary>
    /// True only when the building still exists at its recorded top-left tile.
    /// </summary>
    internal static bool IsPlant(Map map, BuildingTable buildings, ushort id, int at) =>
        buildings.TryGet(id, out var b) && map.Index(b.X, b.Y) == at;

    /// <summary>Whether the lot still stands where it was; without a zone, any non-housing lot.</summary>
    internal static bool IsLot(Map map, LotTable lots, ushort id, int at, Zone? zone = null)
    {
        if (!lots.TryGet(id, out var lot) || map.Index(lot.X, lot.Y) != at) return false;
        // Example: a retail lot passes with no zone but fails when Zone.Housing is asked for.
        return zone.HasValue ? lot.Zone == zone.Value : lot.Zone != Zone.Housing;
    }

    /// <summary>
    /// Counts another month waited, then re-prices the kept route with current costs; train
    /// commutes re-check their stations, access, track and egress. A route that no longer holds
    /// needs a search at once; otherwise the fresh cost is stored and IsDue decides.
    /// </summary>
    private static bool NeedsSearch(Map map, Network net, Lot home, CommuteGroup g, Tuning tuning)
    {
        g.Waited++;
        int cost, free;
        if (g.Mode == TripMode.Train)
        {
            if (!net.Trains.StillGoes(home, g, out cost, out free)) return true;
        }
        else if (!Walk(map, net, home, g.Route, net.JobsAt, g.JobKey, net.CostsFor(g.Mode), out cost, out free))
            return true;
        g.Cost = cost;
        return IsDue(g.Waited, g.Id, cost, free, tuning);
    }

    /// <summary>
    /// The same check for a service trip, whose end must list the service among its targets.
    /// </summary>
    internal static bool NeedsSearch(Map map, Network net, Lot home, ServiceRoute r,
        List<int>?[] targetsAt, Tuning tuning)
    {
        r.Waited++;
        if (!Walk(map, net, home, r.Route, targetsAt, (int)r.Target, net.CostsFor(r.Mode), out var cost, out var free))
            return true;
        r.Cost = cost;
        return IsDue(r.Waited, r.Home, cost, free, tuning);
    }

    /// <summary>
    /// The same check for a freight route, whose end must be one of the given tiles.
    /// </summary>
    internal static bool NeedsSearch(Map map, Network net, Lot lot, FreightRoute r,
        HashSet<int> edges, Tuning tuning)
    {
        r.Waited++;
        if (!Walk(map, net, lot, r.Route, edges.Contains, net.Cost, out var cost, out var free))
            return true;
        r.Cost = cost;
        return IsDue(r.Waited, r.Lot, cost, free, tuning);
    }

    /// <summary>
    /// Example: neutral 0.5 and CommuteMax 40 annoy a group above cost 2000.
    /// </summary>
    public static bool Annoyed(CommuteGroup g, Tuning t) =>
        g.Cost > 100.0 * t.HappinessCommuteNeutral * t.CommuteMax;

    /// <summary>
    /// A route is rechecked once it has waited RerouteRecheck months, or in months where its wait
    /// and id agree modulo RerouteWait, which spreads rechecks across ids, provided congestion
    /// makes it cost more than free flow times RerouteThreshold. Example: wait 3 and id 7 match at
    /// waited 4, 7, 10.
    /// </summary>
    private static bool IsDue(int waited, int id, int cost, int free, Tuning tuning)
    {
        var wait = Math.Max(1, tuning.RerouteWait);
        return waited >= tuning.RerouteRecheck
            || waited >= wait && waited % wait == id % wait && cost > free * tuning.RerouteThreshold;
    }

    private static bool Walk(Map map, Network net, Lot home, int[] route, List<int>?[] targets,
        int key, int[] costs, out int cost, out int free)
    {
        // Walking trips check the walker's targets, where lots with walkways are reached from
        // their walkway tiles instead of the curb road.
        var at = net.Walks(costs) ? net.ForWalk(targets) : targets;
        return Walk(map, net, home, route, end => at[end]?.Contains(key) ?? false, costs, out cost, out free);
    }

    /// <summary>Re-prices a kept route from the home's front; false when it no longer holds.</summary>
    internal static bool Walk(Map map, Network net, Lot home, int[] route, Func<int, bool> ends,
        int[] costs, out int cost, out int free)
    {
        // The route must start at one of the home's fronts for its mode, the same tiles a search
        // starts from.
        cost = free = 0;
        var walks = net.Walks(costs);
        if (route.Length == 0
            || !(walks ? WalkFronts(map, home) : FrontRoads(map, home)).Contains(route[0]))
            return false;
        if (!Walk(map, route, ends, costs, out cost, out free)) return false;
        // Drives add the curb steps to both costs, as Search.Start does with extra.
        if (!walks)
        {
            var curb = CurbCost(map, home);
            cost += curb;
            free += curb;
        }
        return true;
    }

    internal static bool Walk(Map map, int[] route, Func<int, bool> ends, int[] costs,
        out int cost, out int free)
    {
        // The first tile is priced as entered, matching how a search seeds its start tiles. Each
        // next tile must be linked by road or path from the last, or the route is broken.
        cost = free = 0;
        if (route.Length == 0 || !ends(route[^1])) return false;
        cost = Enter(costs, map, route[0]);
        free = FreeEnter(costs, map, route[0]);
        for (var i = 1; i < route.Length; i++)
        {
            var x = route[i - 1] % map.Width;
            var y = route[i - 1] / map.Width;
            var dir = LinkTo(map, x, y, route[i]);
            if (dir < 0) return false;
            var step = Enter(costs, map, route[i]);
            var flat = FreeEnter(costs, map, route[i]);
            cost += Roads.IsDiagonal(dir) ? DiagonalCost(step) : step;
            free += Roads.IsDiagonal(dir) ? DiagonalCost(flat) : flat;
        }
        return true;
    }

    /// <summary>
    /// Prices a route at free flow without checking its links.
    /// </summary>
    internal static int FreeCost(Map map, int[] costs, int[] route)
    {
        var cost = FreeEnter(costs, map, route[0]);
        for (var i = 1; i < route.Length; i++)
        {
            var x = route[i - 1] % map.Width;
            var y = route[i - 1] / map.Width;
            var step = FreeEnter(costs, map, route[i]);
            cost += Roads.IsDiagonal(LinkTo(map, x, y, route[i])) ? DiagonalCost(step) : step;
        }
        return cost;
    }

    private static int LinkTo(Map map, int x, int y, int to)
    {
        // The first of the eight directions whose road or path link leads to the tile; -1 when
        // none does.
        for (var k = 0; k < 8; k++)
            if (Steps(map, x, y, k, true) && map.Index(x + Roads.Dx[k], y + Roads.Dy[k]) == to) return k;
        return -1;
    }

    /// <summary>Cuts groups, oldest first, down to the limit of their key.</summary>
    private static List<CommuteGroup> Trim<TKey>(List<CommuteGroup> groups, Func<CommuteGroup, TKey> key,
        IDictionary<TKey, int> limit)
    {
        // Keys missing from the limit allow nothing, so their groups are cut to zero and removed.
        var left = new Dictionary<TKey, int>(limit);
        foreach (var group in groups.OrderBy(g => g.Id))
        {
            var room = left.GetValueOrDefault(key(group));
            if (group.Size > room) group.Size = room;
            left[key(group)] = room - group.Size;
        }
        return groups.Where(g => g.Size > 0).ToList();
    }

    /// <summary>Cuts groups, oldest first, down to the seats their home has.</summary>
    private static List<CommuteGroup> TrimHomes(List<CommuteGroup> groups, Network net)
    {
        var left = new Dictionary<ushort, Seats>();
        foreach (var group in groups.OrderBy(g => g.Id))
        {
            // Each home starts from its full seats and loses each older group's share of its
            // level.
            if (!left.TryGetValue(group.Home, out var seats)) seats = net.SeatsOn(group.Home);
            if (group.Size > seats.For(group.Level)) group.Size = seats.For(group.Level);
            left[group.Home] = seats.Less(group.Level, group.Size);
        }
        return groups.Where(g => g.Size > 0).ToList();
    }

    internal static Trains? RidesOf(Map map, LotTable lots, BuildingTable? buildings, Tuning tuning)
    {
        // At least two stations must stand before building a network to ask for rides.
        var stations = 0;
        foreach (var b in buildings?.All ?? System.Array.Empty<Building>())
            if (Stations.IsStation(b)) stations++;
        if (stations < 2) return null;
        var rides = Network.Build(map, lots, buildings, tuning).Trains;
        return rides.HasRides ? rides : null;
    }

    /// <summary>
    /// The month's commute network: where workers live, where jobs, shops and services are
    /// reached from, and the cost tables trips are priced by.
    /// </summary>
    internal sealed class Network
    {
        public static Network Build(Map map, LotTable lots, BuildingTable buildings, Tuning tuning)
        {
            // Walking costs are relative to the walk cost; its floor 1e-9 keeps the division
            // finite. Example: WalkDirtCost 1.5 with WalkCost 1 prices dirt at 150. MaxCost and
            // the walker's limit are in tile units times TileCost.
            var net = new Network
            {
                JobsAt = new List<int>[map.TileCount],
                ShopsAt = new List<int>[map.TileCount],
                SchoolsAt = new List<int>[map.TileCount],
                ClinicsAt = new List<int>[map.TileCount],
                Cost = CostTable(tuning),
                MaxCost = tuning.CommuteMax * TileCost,
                WalkCost = WalkTable(100 * tuning.WalkDirtCost / Math.Max(1e-9, tuning.WalkCost),
                    100 * tuning.WalkTrailCost / Math.Max(1e-9, tuning.WalkCost)),
                FlatCost = WalkTable(100, 100),
                Walker = new Walker(map.TileCount, tuning.WalkMax * TileCost),
                _map = map, _lots = lots, _buildings = buildings, _tuning = tuning
            };

            var walkway = new List<Lot>();
            foreach (var lot in lots.All)
            {
                // A lot without road access has no commute.
                if (!RoadAccessPass.HasAccess(map, lot)) continue;

                // A burning workplace offers no jobs.
                if (lot.Zone != Zone.Housing && Fire.IsBurning(map, lot)) continue;

                if (lot.Zone == Zone.Housing)
                {
                    var children = lots.HouseholdsOn(lot.Id);
                    var seats = Seats.On(children);
                    // Only homes with some middle seats are stored; SeatsOn treats the rest as all
                    // low.
                    net.Workers[lot.Id] = seats.Total;
                    if (seats.Low != seats.Total) net._seats[lot.Id] = seats;

                    var movable = 0;
                    foreach (var household in children)
                        if (household.CanMoveUp) movable += household.Workers;
                    if (movable > 0) net._movable[lot.Id] = movable;
                }
                else
                {
                    // A workplace's jobs split into a low slot keyed by the lot id and, when any,
                    // a middle slot from JobSlot.Of. JobsAt lists the key only, and searches pick
                    // the level when reading open counts.
                    var capacity = Capacity(map, lot, tuning);
                    var mid = WealthLevels.MidJobs(lot, capacity, tuning);
                    net.Jobs[lot.Id] = capacity - mid;
                    if (mid > 0) net.Jobs[JobSlot.Of(lot.Id, Wealth.Mid)] = mid;
                    foreach (var road in FrontRoads(map, lot))
                        (net.JobsAt[road] ??= []).Add(lot.Id);
                    // Retail lots are also where shopping trips end.
                    if (lot.Zone == Zone.Retail)
                    {
                        net.Shops.Add(lot.Id);
                        foreach (var road in FrontRoads(map, lot))
                            (net.ShopsAt[road] ??= []).Add(lot.Id);
                    }

                    // Lots with a curb are re-targeted for walkers once all lots are listed.
                    if (Walkways.CurbOf(map, lot) != null) walkway.Add(lot);
                }
            }

            // Key 65536 + id; a lot is at most 65535, so it never collides.
            foreach (var b in buildings?.All ?? System.Array.Empty<Building>())
            {
                var key = 65536 + b.Id;
                // A school, clinic or responder counts only when it has a side road to be reached
                // from.
                if (BrateTor.Sim.Schools.IsSchool(b) && Plants.SideRoads(map, b).Any())
                {
                    net.Schools.Add(b.Id);
                    net.SchoolKeys.Add(key);
                    foreach (var road in Plants.SideRoads(map, b))
                        (net.SchoolsAt[road] ??= []).Add(b.Id);
                }
                if (BrateTor.Sim.Clinics.IsClinic(b) && Plants.SideRoads(map, b).Any())
                {
                    net.Clinics.Add(b.Id);
                    net.ClinicKeys.Add(key);
                    foreach (var road in Plants.SideRoads(map, b))
                        (net.ClinicsAt[road] ??= []).Add(b.Id);
                }
                if (Responders.IsResponder(b) && Plants.SideRoads(map, b).Any())
                    net.ResponderKeys.Add(key);
                // A plant's jobs are entered inside the side-road loop, so one with no side road
                // offers no jobs.
                if (b.Jobs == 0) continue;
                foreach (var road in Plants.SideRoads(map, b))
                {
                    net.Jobs[key] = b.Jobs;
                    (net.JobsAt[road] ??= []).Add(key);
                }
            }

            if (walkway.Count > 0)
            {
                // Walker target maps are built only when some lot has a curb; ForWalk falls back
                // to the driving maps otherwise.
                net._walkJobsAt = WalkTargets(map, net.JobsAt, walkway, _ => true);
                net._walkShopsAt = WalkTargets(map, net.ShopsAt, walkway, l => l.Zone == Zone.Retail);
            }
            return net;
        }

        /// <summary>
        /// The targets as a walker sees them: a listed lot with a walkway is reached from its
        /// walkway tiles instead of its curb road.
        /// </summary>
        private static List<int>?[] WalkTargets(Map map, List<int>?[] targets,
            List<Lot> walkway, Func<Lot, bool> listed)
        {
            // The clone is shallow, so lists are replaced rather than changed, leaving the driving
            // map's lists as they were.
            var steered = (List<int>?[])targets.Clone();
            foreach (var lot in walkway)
            {
                if (!listed(lot)) continue;
                var road = Walkways.CurbOf(map, lot)!.Value.Road;
                if (steered[road] is { } owned && owned.Contains(lot.Id))
                {
                    // The lot is taken off its curb road for walkers, and the entry is emptied to
                    // null when nothing is left.
                    steered[road] = owned.Where(id => id != lot.Id).ToList();
                    if (steered[road]!.Count == 0) steered[road] = null;
                }
                foreach (var step in Walkways.FrontWalkways(map, lot.Placement))
                {
                    // The walkway tile gets a new sorted list with the lot added, so targets on a
                    // tile stay in id order.
                    var list = steered[step] is { } at ? new List<int>(at) : new List<int>();
                    list.Add(lot.Id);
                    list.Sort();
                    steered[step] = list;
                }
            }
            return steered;
        }

        /// <summary>Workers per home lot.</summary>
        public SortedDictionary<ushort, int> Workers { get; } = new();

        /// <summary>Job seats by slot.</summary>
        public Dictionary<int, int> Jobs { get; } = new();

        private readonly Dictionary<ushort, Seats> _seats = new();

        private readonly Dictionary<ushort, int> _movable = new();

        private List<int>?[]? _walkJobsAt;

        private List<int>?[]? _walkShopsAt;

        /// <summary>
        /// The seats a home's workers can take by wealth level; a home with no middle seats
        /// has all of its workers as low-paid seats.
        /// </summary>
        public Seats SeatsOn(ushort home)
        {
            // Homes without a stored split have all their workers as low seats.
            return _seats.TryGetValue(home, out var seats) ? seats : new Seats(Workers.GetValueOrDefault(home), 0, 0);
        }

        public int MovableOn(ushort home) => _movable.GetValueOrDefault(home);

        public List<int>?[] ForWalk(List<int>?[] targets)
        {
            // Matched by reference: the job and shop maps swap to their walker versions when those
            // exist; any other map is used as given.
            return targets == JobsAt ? _walkJobsAt ?? JobsAt
                 : targets == ShopsAt ? _walkShopsAt ?? ShopsAt
                 : targets;
        }

        public List<int> Schools { get; } = [];

        public List<int>?[] SchoolsAt { get; private init; } = System.Array.Empty<List<int>?>();

        public HashSet<int> SchoolKeys { get; } = [];

        public List<int> Clinics { get; } = [];

        public List<int>?[] ClinicsAt { get; private init; } = System.Array.Empty<List<int>?>();

        public HashSet<int> ClinicKeys { get; } = [];

        public HashSet<int> ResponderKeys { get; } = [];

        /// <summary>
        /// The drive limit in cost units, CommuteMax tiles.
        /// </summary>
        public int MaxCost { get; private init; }

        /// <summary>The cost table a kept trip of the mode is priced by.</summary>
        public int[] CostsFor(TripMode mode) => mode == TripMode.Car ? Cost : FlatCost;

        /// <summary>
        /// Decided by reference to the two walking tables.
        /// </summary>
        public bool Walks(int[] costs) => costs == WalkCost || costs == FlatCost;

        /// <summary>Jobs (fronts of lots, and plants) a commute can end at, by tile.</summary>
        public List<int>?[] JobsAt { get; private init; } = System.Array.Empty<List<int>?>();

        /// <summary>Lots with retail, a shop trip's own pool.</summary>
        public List<int> Shops { get; } = [];

        public List<int>?[] ShopsAt { get; private init; } = System.Array.Empty<List<int>?>();

        /// <summary>Driving costs by tile kind and wear.</summary>
        public int[] Cost { get; private init; } = System.Array.Empty<int>();

        /// <summary>Walking costs by tile kind, as weighed.</summary>
        public int[] WalkCost { get; private init; } = System.Array.Empty<int>();

        /// <summary>Walking costs with every kind at one tile.</summary>
        public int[] FlatCost { get; private init; } = System.Array.Empty<int>();

        public Walker Walker { get; private init; } = null!;

        public BuildingTable? Buildings => _buildings;

        public Tuning Tuning => _tuning;

        /// <summary>The stations and the rides between them, worked out on first use.</summary>
        public Trains Trains => _trains ??= new Trains(_map, _lots, _buildings, this, _tuning);

        private Map _map = null!;

        private LotTable _lots = null!;

        private BuildingTable? _buildings;

        private Tuning _tuning = null!;

        private Trains? _trains;
    }

    /// <summary>
    /// A cost-ordered search over roads (and paths when walking) from a set of start tiles,
    /// reporting targets in the order they are reached.
    /// </summary>
    internal sealed class Search
    {
        /// <summary>
        /// _stamp marks which search generation last touched a tile; a tile's distance, predecessor
        /// and settled flag count only when its stamp equals _gen, so a new search needs no array
        /// clearing.
        /// </summary>
        private readonly int[] _dist;

        private readonly int[] _pred;

        private readonly int[] _stamp;

        private readonly bool[] _done;

        /// <summary>
        /// Priority is cost × tile count + tile, so equal costs settle in tile order.
        /// </summary>
        private readonly PriorityQueue<int, long> _queue;

        /// <summary>
        /// Each target and the tile it was first reached at; _reached keeps the same targets in the
        /// order found.
        /// </summary>
        private readonly Dictionary<int, int> _reachedAt;

        private readonly List<int> _reached;

        private Map _map;

        private TrafficPass.Network _net;

        private int[] _costs;

        private bool _walk;

        private List<int>?[] _targets;

        private int _limit;

        private int _gen;

        public Search(int n)
        {
            _dist = new int[n];
            _pred = new int[n];
            _stamp = new int[n];
            _done = new bool[n];
            _queue = new PriorityQueue<int, long>();
            _reachedAt = new Dictionary<int, int>();
            _reached = new List<int>();
            _map = null!;
            _net = null!;
            _costs = System.Array.Empty<int>();
            _targets = System.Array.Empty<List<int>?>();
        }

        /// <summary>Called with each tile and its cost as the search settles it.</summary>
        public Action<int, int>? Settled { get; set; }

        /// <summary>Reached targets in the order the search settles them.</summary>
        public IReadOnlyList<int> Reached => _reached;

        /// <summary>
        /// The cost of the tile where the target was first reached.
        /// </summary>
        public int CostTo(int target) => _dist[_reachedAt[target]];

        public bool IsSettled(int tile) => _stamp[tile] == _gen && _done[tile];

        public int CostAt(int tile) => _dist[tile];

        /// <summary>The cheapest cost not yet settled, or max when the search is done.</summary>
        public int Frontier
        {
            // Settled entries are dropped from the queue head so the value shown is a live cost.
            get
            {
                while (_queue.TryPeek(out var v, out _))
                {
                    if (_done[v]) { _queue.Dequeue(); continue; }
                    return _dist[v];
                }
                return int.MaxValue;
            }
        }

        /// <summary>
        /// Settles tiles at or below the limit until a new target turns up; false when none does.
        /// </summary>
        public bool Step(int limit) => Advance(limit);

        /// <summary>Targets reached so far that cost at most the limit.</summary>
        public IEnumerable<int> WithinMax() =>
            _reached.TakeWhile(id => _dist[_reachedAt[id]] <= _limit);

        /// <summary>Starts a drive from a home towards its jobs.</summary>
        public void Start(Map map, TrafficPass.Network net, Lot home) =>
            Start(map, net, home, net.JobsAt, net.MaxCost);

        /// <summary>
        /// A search towards the given targets, priced by driving costs.
        /// </summary>
        public void Start(Map map, TrafficPass.Network net, Lot home,
            List<int>?[] targets, int limit) =>
            Start(map, net, home, targets, limit, net.Cost);

        public void Start(Map map, TrafficPass.Network net, Lot home,
            List<int>?[] targets, int limit, int[] costs)
        {
            // Walkers start from the home's walkways or facing roads; drivers from its front roads
            // with the curb steps added.
            if (net.Walks(costs))
                Start(map, net, TrafficPass.WalkFronts(map, home), targets, limit, costs);
            else
                Start(map, net, TrafficPass.FrontRoads(map, home), targets, limit, costs,
                    TrafficPass.CurbCost(map, home));
        }

        public void Start(Map map, TrafficPass.Network net, IEnumerable<int> starts,
            List<int>?[] targets, int limit, int[] costs, int extra = 0)
        {
            _map = map;
            _net = net;
            _costs = costs;
            _walk = net.Walks(costs);
            _targets = _walk ? net.ForWalk(targets) : targets;
            _limit = limit;
            // The new generation makes every tile from earlier searches count as untouched.
            _gen++;
            _queue.Clear();
            _reachedAt.Clear();
            _reached.Clear();
            foreach (var start in starts)
                Relax(start, TrafficPass.Enter(costs, map, start) + extra, -1);
        }

        /// <summary>Every target within the limit.</summary>
        public List<int> All()
        {
            // Settles everything within the limit.
            while (Advance(_limit)) { }
            return WithinMax().ToList();
        }

        /// <summary>Settles until the target is reached. False only when it never is.</summary>
        public bool Reach(int job)
        {
            // Not bounded by the search limit, so a job beyond the commute limit still counts as
            // reached.
            while (!_reachedAt.ContainsKey(job))
                if (!Advance(int.MaxValue)) return false;
            return true;
        }

        /// <summary>The target reached most cheaply that passes the test, expanding only as far as needed.</summary>
        public int? Nearest(Func<int, bool> test)
        {
            for (var i = 0; ; i++)
            {
                // Ranks further only when every target found so far has been tested.
                if (i == _reached.Count && !Advance(_limit)) return null;
                // Targets come in cost order, so the first past the limit ends the search.
                if (_dist[_reachedAt[_reached[i]]] > _limit) return null;
                if (test(_reached[i])) return _reached[i];
            }
        }

        public (int[] Route, int Cost) Path(int target) => PathTo(_reachedAt[target]);

        public (int[] Route, int Cost) PathTo(int at)
        {
            var route = new List<int>();
            // Follows predecessors back to a start tile, whose predecessor is -1.
            for (var v = at; v >= 0; v = _pred[v]) route.Add(v);
            route.Reverse();
            return (route.ToArray(), _dist[at]);
        }

        /// <summary>Settles tiles up to the limit until at least one new target is reached.</summary>
        private bool Advance(int limit)
        {
            while (_queue.TryPeek(out var v, out _))
            {
                if (_done[v]) { _queue.Dequeue(); continue; }
                // Tiles beyond the limit stay queued, so a later call with a higher limit carries
                // on from here.
                if (_dist[v] > limit) return false;
                _queue.Dequeue();
                _done[v] = true;
                // The callback sees each tile once, at its final cost, before its neighbours are
                // queued.
                Settled?.Invoke(v, _dist[v]);
                var x = v % _map.Width;
                var y = v / _map.Width;
                for (var k = 0; k < 8; k++)
                {
                    if (!TrafficPass.Steps(_map, x, y, k, _walk)) continue;
                    var to = _map.Index(x + Roads.Dx[k], y + Roads.Dy[k]);
                    var step = TrafficPass.Enter(_costs, _map, to);
                    Relax(to, _dist[v] + (Roads.IsDiagonal(k) ? TrafficPass.DiagonalCost(step) : step), v);
                }

                var found = false;
                // Every target listed on the tile is recorded at this tile's cost; one listed on
                // several tiles keeps the first, cheapest.
                if (_targets[v] is { } targets)
                    foreach (var target in targets)
                        if (_reachedAt.TryAdd(target, v))
                        {
                            _reached.Add(target);
                            found = true;
                        }
                if (found) return true;
            }
            return false;
        }

        private void Relax(int v, int d, int from)
        {
            // A tile first touched this generation is reset; otherwise only a cheaper cost to an
            // unsettled tile is kept.
            if (_stamp[v] != _gen)
            {
                _stamp[v] = _gen;
                _done[v] = false;
            }
            else if (_done[v] || d >= _dist[v]) return;
            _dist[v] = d;
            _pred[v] = from;
            _queue.Enqueue(v, (long)d * _dist.Length + v);
        }
    }

    /// <summary>Finds whether a target is within walking reach of a home, and the walk there.</summary>
    internal sealed class Walker
    {
        private readonly int _limit;

        private readonly Search _search;

        private ushort _home;

        private List<int>?[]? _targets;

        public Walker(int n, int limit)
        {
            _limit = limit;
            _search = new Search(n);
        }

        public (int[] Route, int Cost)? To(Map map, Network net, Lot home, List<int>?[] targets, int key)
        {
            // The search is kept for the same home and target map, so asking about several jobs
            // from one home walks once.
            if (_targets != targets || _home != home.Id)
            {
                _search.Start(map, net, home, targets, _limit, net.WalkCost);
                _home = home.Id;
                _targets = targets;
            }
            // Within WalkMax, priced by weighed walking costs.
            if (_search.Nearest(k => k == key) == null) return null;
            var route = _search.Path(key).Route;
            // The returned cost is the route priced at flat walking cost.
            return (route, TrafficPass.FreeCost(map, net.FlatCost, route));
        }

        /// <summary>Walks when the target is within walking reach, replacing the route and cost.</summary>
        public TripMode Choose(Map map, Network net, Lot home, List<int>?[] targets, int key,
            ref int[] route, ref int cost)
        {
            // A job within walking reach is always walked to.
            if (To(map, net, home, targets, key) is not { } walk) return TripMode.Car;
            (route, cost) = walk;
            return TripMode.Walk;
        }
    }

    /// <summary>Trips per tile, by car and on foot.</summary>
    internal sealed class Trips
    {
        public Trips(int n)
        {
            Car = new int[n];
            Foot = new int[n];
        }

        public int[] Car { get; }

        public int[] Foot { get; }

        /// <summary>
        /// Walk trips load foot counts; every other mode loads car counts.
        /// </summary>
        public int[] For(TripMode mode) => mode == TripMode.Walk ? Foot : Car;
    }

    /// <summary>
    /// Ranks the jobs a home reaches, per wealth level, merging the driving search with
    /// train rides boarded on foot or after parking at a station.
    /// </summary>
    internal sealed class JobSearch
    {
        private readonly Search _road;

        private Trains? _trains;

        private int _limit;

        /// <summary>
        /// One lane per wealth value, indexed by (int)level; each ranks jobs for that level on its
        /// own.
        /// </summary>
        private readonly Lane[] _lanes = { new(), new() };

        /// <summary>
        /// Stations already offered for park-and-ride in this search.
        /// </summary>
        private readonly HashSet<ushort> _parkedAt = new();

        private Map _map = null!;

        private TrafficPass.Network _net = null!;

        public JobSearch(int n)
        {
            _road = new Search(n);
            // The road search reports every settled tile so park-and-ride offers join when the
            // drive reaches a station.
            _road.Settled = OnSettled;
        }

        public void Start(Map map, TrafficPass.Network net, Lot home)
        {
            _map = map;
            _net = net;
            _limit = net.MaxCost;
            var rides = net.Buildings != null ? net.Trains : null;
            _trains = rides is { HasRides: true } ? rides : null;

            _parkedAt.Clear();
            for (var i = 0; i < _lanes.Length; i++)
            {
                var lane = _lanes[i];
                lane.Clear();

                // Middle-level lanes scale the fixed drive cost by DriveShareMiddle.
                var share = (Wealth)i == Wealth.Mid ? net.Tuning.DriveShareMiddle : 1.0;
                lane.Fixed = (int)(100 * net.Tuning.DriveFixed * share + 0.5);
                if (_trains != null)
                    lane.Gate = _trains.Park((Wealth)i) + _trains.BoardCost;
            }

            _road.Start(map, net, home);
            if (_trains == null) return;

            // Rides from stations walked to from home are pushed at once, ranked by weighed
            // walking both ends plus the ride; those whose flat cost exceeds the drive limit are
            // skipped.
            foreach (var end in _trains.WalkEnds(home))
                foreach (var board in _trains.From(end.Station))
                {
                    if (end.Flat + board.Flat > _limit) continue;
                    foreach (var lane in _lanes)
                        Push(lane, board.Job, _trains.Walked(end.Weighed + board.Weighed) + board.Ride);
                }
        }

        private void OnSettled(int tile, int cost)
        {
            var stations = _trains?.StationsAt(tile);
            if (stations == null) return;

            foreach (var at in stations)
            {
                var station = (ushort)at;

                // Each station with parking left is offered once, from its cheapest side road.
                if (_trains!.ParkingFull(station) || !_parkedAt.Add(station)) continue;

                foreach (var board in _trains.From(station))
                {
                    if (cost + board.Flat > _limit) continue;
                    for (var i = 0; i < _lanes.Length; i++)
                        Push(_lanes[i], board.Job,
                            cost + _trains.Park((Wealth)i) + board.Ride
                                 + _trains.Walked(board.Weighed));
                }
            }
        }

        private static void Push(Lane lane, int job, int cost)
        {
            // Jobs already ranked are not offered again; equal costs dequeue by job key.
            if (lane.Out.Contains(job)) return;
            lane.Pending.Enqueue(job, (cost, job));
            lane.Pend.Add(job);
        }

        /// <summary>The cheapest job that passes the test, if it costs less than the bound.</summary>
        public int? Nearest(Func<int, bool> test, Wealth level, long below = long.MaxValue)
        {
            var lane = _lanes[(int)level];
            for (var at = 0; ; at++)
            {
                // Ranks further jobs only when every one ranked so far has been tested.
                if (at == lane.Order.Count && !Next(lane)) return null;
                if (lane.Costs[lane.Order[at]] >= below) return null;
                if (test(lane.Order[at])) return lane.Order[at];
            }
        }

        public long? CostOf(int job, Wealth level)
        {
            var lane = _lanes[(int)level];
            while (!lane.Out.Contains(job)) if (!Next(lane)) break;
            if (lane.Costs.TryGetValue(job, out var cost)) return cost;
            // A job not ranked in the lane falls back to its unbounded drive cost plus the fixed
            // cost; null when neither road nor train reaches it.
            return _road.Reach(job) ? (long)_road.CostTo(job) + lane.Fixed : null;
        }

        /// <summary>The ranking cost of a drive with the given route cost, plus one.</summary>
        public long Past(int routeCost, Wealth level) =>
            (long)routeCost + _lanes[(int)level].Fixed + 1;

        /// <summary>Jobs ranked so far, cheapest first.</summary>
        public IReadOnlyList<int> WithinMax(Wealth level) => _lanes[(int)level].Order;

        /// <summary>Whether the job can be reached at all, by road or by train.</summary>
        public bool Reach(int job, Wealth level)
        {
            var lane = _lanes[(int)level];
            // Pend keeps every job ever offered by train, even after dequeuing.
            return lane.Out.Contains(job) || lane.Pend.Contains(job)
                || _road.Reach(job);
        }

        public (TripMode Mode, int[] Route, int Cost, TrainLegs? Train) Trip(Lot home, int job, Wealth level)
        {
            // With no road route the drive cost is set very high, so any train ride ranks ahead of
            // it.
            var routed = _road.Reach(job);
            var access = System.Array.Empty<int>();
            var cost = int.MaxValue / 4;
            if (routed)
            {
                (access, cost) = _road.Path(job);
                // A job within walking reach is walked to, and trains are not tried.
                if (_net.Walker.Choose(_map, _net, home, _net.JobsAt, job, ref access, ref cost) == TripMode.Walk)
                    return (TripMode.Walk, access, cost, null);
            }

            // Trains are offered only when the ride ranks below the drive plus its fixed cost; see
            // Trains.Ride.
            var ride = _trains != null ? _trains.Ride(home, job, level, cost, Parks(level, cost)) : null;
            return ride != null ? (TripMode.Train, ride.Access, ride.Cost, ride.Legs)
                : (TripMode.Car, access, cost, null);
        }

        /// <summary>The stations worth driving to and parking at, with the drive there.</summary>
        private List<Trains.ParkEnd> Parks(Wealth level, int drive)
        {
            var parks = new List<Trains.ParkEnd>();
            if (_trains == null) return parks;
            // Parking beyond this drive cost could never beat driving all the way, so the drive is
            // settled only that far. Example: drive 2500, fixed 300, park 200, board 100 gives
            // 2500.
            var ride = (long)drive + _trains.DriveFixed(level) - _trains.Park(level)
                - _trains.BoardCost;
            var cap = (int)Math.Clamp(ride, 0L, _limit);
            while (_road.Frontier <= cap && _road.Step(cap)) { }
            foreach (var station in _trains.All)
            {
                if (_trains.ParkingFull(station)) continue;
                var nearest = -1;
                foreach (var side in _trains.SideRoadsOf(station))
                    if (_road.IsSettled(side) && (nearest < 0 || _road.CostAt(side) < _road.CostAt(nearest)))
                        nearest = side;
                if (nearest < 0) continue;
                var (route, cost) = _road.PathTo(nearest);
                parks.Add(new Trains.ParkEnd(station, route, cost));
            }
            return parks;
        }

        /// <summary>Ranks the next job of the lane, by drive or by train, whichever is cheaper.</summary>
        private bool Next(Lane lane)
        {
            while (true)
            {
                // The road candidate is the next reached target not yet ranked, at its drive cost
                // plus the lane's fixed cost; the road stream ends at the limit or when the search
                // runs dry.
                var road = -1;
                long roadAt = long.MaxValue;
                while (!lane.RoadDone)
                {
                    if (lane.Drive < _road.Reached.Count)
                    {
                        var id = _road.Reached[lane.Drive];
                        var d = _road.CostTo(id);
                        if (d > _limit) { lane.RoadDone = true; break; }
                        if (lane.Out.Contains(id)) { lane.Drive++; continue; }
                        road = id; roadAt = d + lane.Fixed;
                        break;
                    }
                    if (!_road.Step(_limit)) lane.RoadDone = true;
                }

                var pend = -1;
                var bar = long.MaxValue;
                // The pending candidate is the cheapest train offer not yet ranked.
                while (lane.Pending.TryPeek(out var id, out var cost))
                {
                    if (lane.Out.Contains(id)) { lane.Pending.Dequeue(); continue; }
                    pend = id; bar = cost.Item1;
                    break;
                }
                if (road < 0 && pend < 0) return false;

                // On a tie the drive wins.
                var fromRoad = road >= 0 && roadAt <= bar;
                var at = fromRoad ? roadAt : bar;

                // A station the drive has not settled yet could still offer a cheaper
                // park-and-ride, so the drive is advanced first.
                if (_trains != null)
                {
                    var frontier = _road.Frontier;
                    // An unsettled station reached at the frontier would cost at least frontier
                    // plus Gate; while that is below the candidate, the drive is stepped towards
                    // at − Gate − 1, which may push cheaper park-and-ride offers, and the choice
                    // is made again. Example: a candidate at 3000 with Gate 500 steps the drive to
                    // 2499.
                    if (frontier <= _limit && frontier + lane.Gate < at)
                    {
                        _road.Step((int)Math.Min(_limit, at - lane.Gate - 1));
                        continue;
                    }
                }

                var chosen = fromRoad ? road : pend;
                if (fromRoad) lane.Drive++; else lane.Pending.Dequeue();
                // Out, Order and Costs grow together, so every ranked job has its cost and its
                // place in the order.
                lane.Out.Add(chosen);
                lane.Order.Add(chosen);
                lane.Costs[chosen] = at;
                return true;
            }
        }

        private sealed class Lane
        {
            public void Clear()
            {
                Order.Clear();
                Out.Clear();
                Costs.Clear();
                Pending.Clear();
                Pend.Clear();
                Drive = 0;
                RoadDone = false;
            }

            /// <summary>
            /// Jobs ranked so far, cheapest first; Out holds the same jobs for lookups and Costs
            /// their ranking costs.
            /// </summary>
            public readonly List<int> Order = new();

            public readonly HashSet<int> Out = new();

            public readonly Dictionary<int, long> Costs = new();

            /// <summary>
            /// Train offers waiting to be ranked, ordered by cost then job key.
            /// </summary>
            public readonly PriorityQueue<int, (int, int)> Pending = new();

            public readonly HashSet<int> Pend = new();

            /// <summary>
            /// Position in the road search's reached list up to which drive targets have been
            /// taken.
            /// </summary>
            public int Drive;

            /// <summary>
            /// The fixed cost added to every drive in this lane.
            /// </summary>
            public int Fixed;

            public int Gate;

            public bool RoadDone;
        }
    }

    /// <summary>A journey by train, with its access route, its cost and the cost it is ranked by.</summary>
    internal sealed record TrainRide(TrainLegs Legs, int[] Access, int Cost, int Choice);

    /// <summary>
    /// The whole stations and the direct rides between them, with the walks to and from each.
    /// </summary>
    internal sealed class Trains
    {
        public Trains(Map map, LotTable lots, BuildingTable buildings, TrafficPass.Network net, Tuning t)
        {
            _map = map; _lots = lots; _buildings = buildings; _net = net; _t = t;
            _stationsAt = new List<int>?[map.TileCount];
            _search = new Search(map.TileCount);
            foreach (var b in buildings?.All ?? System.Array.Empty<Building>())
            {
                // Only whole stations count; each is listed on every one of its side roads.
                if (!Stations.IsStation(b) || !Whole(b)) continue;
                _stations[b.Id] = b;
                _sideRoads[b.Id] = Plants.SideRoads(map, b).ToList();
                foreach (var road in _sideRoads[b.Id])
                    (_stationsAt[road] ??= []).Add(b.Id);
            }
            if (_stations.Count >= 2) FindRides();
        }

        private readonly Map _map;

        private readonly LotTable _lots;

        private readonly BuildingTable? _buildings;

        private readonly TrafficPass.Network _net;

        private readonly Tuning _t;

        private bool Whole(Building b) => Stations.Whole(_map, b);

        public bool HasRides => _between.Count > 0;

        public List<int>? StationsAt(int tile) => _stationsAt[tile];

        public IEnumerable<ushort> All => _stations.Keys;

        public List<int> SideRoadsOf(ushort station) => _sideRoads.GetValueOrDefault(station) ?? [];

        /// <summary>
        /// Uses the parked count written at the end of last month's pass.
        /// </summary>
        public bool ParkingFull(ushort station) => _stations[station].Parked >= _t.StationParking;

        private double Share(Wealth level) => level == Wealth.Mid ? _t.DriveShareMiddle : 1.0;

        public int DriveFixed(Wealth level) => (int)(100 * _t.DriveFixed * Share(level) + 0.5);

        public int Park(Wealth level) => (int)(100 * _t.ParkCost * Share(level) + 0.5);

        public int BoardCost => Board;

        public int Walked(int weighed) => (int)(weighed * _t.WalkCost + 0.5);

        /// <summary>
        /// A station that filled up last month adds a crowding cost to every ride through it.
        /// </summary>
        private int Crowd(ushort station) =>
            _stations[station].Riders >= _t.StationCapacity ? (int)(100 * _t.StationCrowding + 0.5) : 0;

        private int Board => (int)(100 * _t.BoardCost + 0.5);

        /// <summary>
        /// The best ride from home to a job, or null when there is none or driving ranks better.
        /// </summary>
        public TrainRide? Ride(Lot home, int jobKey, Wealth level, int drive,
            IReadOnlyList<ParkEnd>? parks = null)
        {
            // Rides are offered from the home's walking stations and from the given parking
            // stations.
            if (_between.Count == 0) return null;
            var homeEnds = HomeEnds(home);
            if (homeEnds.Count == 0 && (parks == null || parks.Count == 0)) return null;
            TrainRide? best = null;

            foreach (var alight in _stations.Keys)
            {
                if (!Egresses(alight).TryGetValue(jobKey, out var egress)) continue;
                foreach (var end in homeEnds)
                    Offer(end.Station, end.Route, end.Flat,
                        (int)((end.Weighed + egress.Weighed) * _t.WalkCost + 0.5), false);
                foreach (var park in parks ?? System.Array.Empty<ParkEnd>())
                    if (!ParkingFull(park.Station))
                        Offer(park.Station, park.Route, park.Cost,
                            park.Cost + Park(level) + Walked(egress.Weighed), true);

                void Offer(ushort board, int[] access, int accessCost, int walks, bool parked)
                {
                    if (!_between.TryGetValue((board, alight), out var leg)) return;
                    var crowd = Crowd(board) + Crowd(alight);
                    // The ride is ranked by walking plus boarding, the track cost and crowding;
                    // only a strictly cheaper choice replaces the best.
                    var choice = walks + Board + leg.Driven + crowd;
                    if (best != null && choice >= best.Choice) return;
                    var train = new TrainLegs(board, Anchor(board), alight, Anchor(alight), leg.Route,
                        egress.Route, parked);
                    // The trip's cost uses the access cost as given and the flat egress walk
                    // rather than the weighed ones the choice uses.
                    best = new TrainRide(train, access, accessCost + Board + leg.Driven + crowd + egress.Flat, choice);
                }
            }
            // Example: a best choice of 2800 against a drive of 2500 with fixed cost 300 gives
            // null, so the trip is driven.
            return best == null || best.Choice >= (long)drive + DriveFixed(level) ? null : best;
        }

        private List<End> _homeEnds = [];

        /// <summary>Every job reachable by one ride from a station, with what the ride costs.</summary>
        public List<Onward> From(ushort board)
        {
            // Built once per station and kept, so crowding is read as it stood at the first call.
            if (_onward.TryGetValue(board, out var made)) return made;
            made = new List<Onward>();
            foreach (var alight in _stations.Keys)
            {
                if (!_between.TryGetValue((board, alight), out var leg)) continue;
                // Boarding, track and crowding at both ends; Flat adds the flat walk to the job.
                var ride = Board + leg.Driven + Crowd(board) + Crowd(alight);
                foreach (var (job, egress) in Egresses(alight))
                    made.Add(new Onward(alight, job, ride, egress.Weighed, ride + egress.Flat));
            }
            return _onward[board] = made;
        }

        /// <summary>The stations a home walks to.</summary>
        public List<End> WalkEnds(Lot home) => _between.Count == 0 ? new List<End>() : HomeEnds(home);

        /// <summary>Every station from which the job is walked to.</summary>
        public IReadOnlyList<Alight> AlightsFor(int jobKey)
        {
            if (_between.Count == 0) return System.Array.Empty<Alight>();
            // Built on first call by inverting every station's egress walks.
            if (_alights == null)
            {
                _alights = new Dictionary<int, List<Alight>>();
                foreach (var on in All)
                    foreach (var (job, egress) in Egresses(on))
                    {
                        if (!_alights.TryGetValue(job, out var lists)) _alights[job] = lists = new();
                        lists.Add(new Alight(on, egress.Weighed, egress.Flat));
                    }
            }
            return _alights.GetValueOrDefault(jobKey) ?? (IReadOnlyList<Alight>)System.Array.Empty<Alight>();
        }

        /// <summary>The roads within walking reach of a station, nearest first.</summary>
        public IReadOnlyList<Near> WalkArea(ushort station)
        {
            if (_walkAreas.TryGetValue(station, out var known)) return known;
            var made = new List<Near>();
            // Weighed and flat costs of each tile; the search orders by weighed cost and carries
            // the flat one beside it.
            var dist = new Dictionary<int, (int, int)>();
            var done = new HashSet<int>();
            var queue = new PriorityQueue<int, long>();
            var limit = _t.WalkMax * TileCost;
            var n = _map.TileCount;

            void Push(int v, int weighed, int flat)
            {
                // Walks past WalkMax tiles of weighed cost are never queued.
                if (weighed > limit || done.Contains(v)) return;
                if (dist.TryGetValue(v, out var had) && weighed >= had.Item1) return;
                dist[v] = (weighed, flat);
                queue.Enqueue(v, (long)weighed * n + v);
            }

            foreach (var road in SideRoadsOf(station))
                Push(road, TrafficPass.Enter(_net.WalkCost, _map, road),
                    TrafficPass.FreeEnter(_net.FlatCost, _map, road));

            while (queue.TryDequeue(out var v, out _))
            {
                if (!done.Add(v)) continue;
                var (weighed, flat) = dist[v];
                // Paths may be walked through, but only road tiles are recorded.
                if (Roads.IsRoad(_map, v)) made.Add(new Near(v, weighed, flat));
                var x = v % _map.Width;
                var y = v / _map.Width;
                for (var k = 0; k < 8; k++)
                {
                    if (!TrafficPass.Steps(_map, x, y, k, true)) continue;
                    var to = _map.Index(x + Roads.Dx[k], y + Roads.Dy[k]);
                    var cost = TrafficPass.Enter(_net.WalkCost, _map, to);
                    var free = TrafficPass.FreeEnter(_net.FlatCost, _map, to);
                    var diagonal = Roads.IsDiagonal(k);
                    Push(to, weighed + (diagonal ? TrafficPass.DiagonalCost(cost) : cost),
                        flat + (diagonal ? TrafficPass.DiagonalCost(free) : free));
                }
            }
            return _walkAreas[station] = made;
        }

        /// <summary>Start tiles for a search back from a job, by walking to or parking at each station.</summary>
        public void SeedsFor(int jobKey, Wealth level, int limit, int[] carCosts, List<Seed> into)
        {
            foreach (var alight in AlightsFor(jobKey))
                foreach (var board in _stations.Keys)
                {
                    // Only station pairs joined by a ride count.
                    if (!_between.TryGetValue((board, alight.Station), out var leg)) continue;
                    var ride = Board + leg.Driven + Crowd(board) + Crowd(alight.Station);
                    // The ride less the level's fixed drive cost.
                    var seatHere = ride - DriveFixed(level);

                    foreach (var near in WalkArea(board))
                    {
                        var total = near.Flat + ride + alight.Flat;
                        if (total > limit) continue;
                        // A walked seed for every road near the boarding station, ranked by both
                        // weighed walks plus the ride, and skipped when the flat total exceeds the
                        // limit.
                        into.Add(new Seed(near.Tile, true, Walked(near.Weighed + alight.Weighed) + seatHere, total));
                    }
                    // Full stations offer no parked seeds.
                    if (ParkingFull(board)) continue;
                    foreach (var road in SideRoadsOf(board))
                    {
                        var flat = TrafficPass.Enter(carCosts, _map, road);
                        var total = flat + ride + alight.Flat;
                        if (total > limit) continue;
                        // A parked seed at each side road, ranked with parking and the weighed
                        // walk on.
                        into.Add(new Seed(road, false, flat + Park(level) + Walked(alight.Weighed) + seatHere, total));
                    }
                }
        }

        /// <summary>The station's top-left tile.</summary>
        private int Anchor(ushort station) =>
            _map.Index(_stations[station].X, _stations[station].Y);

        /// <summary>Whether a kept train commute still holds, and what it costs now.</summary>
        public bool StillGoes(Lot home, CommuteGroup g, out int cost, out int free)
        {
            // Both stations must still stand at their recorded tiles and be whole.
            cost = free = 0;
            var legs = g.Train;
            if (legs == null || _buildings == null
                || !Stations.IsStation(_map, _buildings, legs.Board, legs.BoardAt)
                || !_stations.ContainsKey(legs.Board)
                || !Stations.IsStation(_map, _buildings, legs.Alight, legs.AlightAt)
                || !_stations.ContainsKey(legs.Alight))
                return false;
            // The access route must end at a side road of the boarding station, priced by driving
            // costs when parked and flat walking costs when walked.
            if (!TrafficPass.Walk(_map, _net, home, g.Route,
                    end => _stationsAt[end]?.Contains(legs.Board) ?? false,
                    legs.Parked ? _net.Cost : _net.FlatCost, out var access, out var accessFree))
                return false;
            // The egress walk must start at a side road of the alighting station and end where the
            // job is listed for walkers.
            if (legs.Egress.Length == 0 || _stationsAt[legs.Egress[0]]?.Contains(legs.Alight) != true
                || !TrafficPass.Walk(_map, legs.Egress,
                    end => _net.ForWalk(_net.JobsAt)[end]?.Contains(g.JobKey) ?? false,
                    _net.FlatCost, out var tail, out _))
                return false;

            if (RailCost(legs) is not { } onRail) return false;
            free = accessFree + Board + onRail + tail;
            // Free flow leaves out crowding; the current cost adds it at both stations.
            cost = access + Board + onRail + tail + Crowd(legs.Board) + Crowd(legs.Alight);
            return true;
        }

        private int? RailCost(TrainLegs legs)
        {
            var route = legs.Rail;
            // The track route must start on the boarding platform and end on the alighting one,
            // with every step linked by rail.
            if (route.Length == 0 || !OnPlatform(legs.Board, route[0])
                || !OnPlatform(legs.Alight, route[^1])) return null;
            var cost = 0;
            for (var i = 1; i < route.Length; i++)
            {
                var x = route[i - 1] % _map.Width;
                var y = route[i - 1] / _map.Width;
                var dir = Roads.Direction(route[i] % _map.Width - x, route[i] / _map.Width - y);
                if (dir < 0 || !Rails.Linked(_map, x, y, dir)) return null;
                cost += Step(dir);
            }
            return cost;
        }

        private bool OnPlatform(ushort station, int tile) =>
            Stations.Platform(_stations[station]).Contains(new Tile(tile % _map.Width, tile / _map.Width));

        private int Step(int dir)
        {
            // Example: RailRouteCost 0.5 gives 50 a straight step and 71 a diagonal one.
            var cost = (int)(100 * _t.RailRouteCost + 0.5);
            return Roads.IsDiagonal(dir) ? TrafficPass.DiagonalCost(cost) : cost;
        }

        /// <summary>The stations a home walks to, kept for the last home asked about.</summary>
        private List<End> HomeEnds(Lot home)
        {
            // Kept for the last home asked about, so repeated rides from one home search once.
            if (_home == home.Id) return _homeEnds;
            _home = home.Id;
            // The targets are the station lists on side roads, so each reached target is a station
            // id.
            _search.Start(_map, _net, home, _stationsAt, _t.WalkMax * TileCost, _net.WalkCost);
            return _homeEnds = Ends();
        }

        /// <summary>The jobs walked to from a station, with the walk to each.</summary>
        private Dictionary<int, Egress> Egresses(ushort station)
        {
            if (_egress == null)
            {
                // Built for every station the first time any is asked for, one slot per possible
                // building id.
                _egress = new Dictionary<int, Egress>[ushort.MaxValue + 1];
                foreach (var (id, b) in _stations)
                {
                    var egresses = new Dictionary<int, Egress>();
                    var sides = Plants.SideRoads(_map, b).ToList();
                    if (sides.Count > 0)
                    {
                        // A walk out from the station's side roads to every job within WalkMax
                        // tiles of weighed cost.
                        _search.Start(_map, _net, sides, _net.JobsAt, _t.WalkMax * TileCost, _net.WalkCost);
                        foreach (var key in _search.All())
                        {
                            var (route, weighed) = _search.Path(key);
                            egresses[key] = new Egress(route,
                                TrafficPass.FreeCost(_map, _net.FlatCost, route), weighed);
                        }
                    }
                    _egress[id] = egresses;
                }
                // The shared search was used, so the cached home walk is stale.
                _home = 0;
            }
            return _egress[station] ?? new Dictionary<int, Egress>();
        }

        /// <summary>A walk from home to a station.</summary>
        internal readonly record struct End(ushort Station, int[] Route, int Flat, int Weighed);

        /// <summary>A drive from home to a station with parking.</summary>
        internal readonly record struct ParkEnd(ushort Station, int[] Route, int Cost);

        private List<End> Ends()
        {
            var made = new List<End>();
            foreach (var road in _search.All())
            {
                var (route, weighed) = _search.Path(road);
                // The target here is a station id, the route ends at one of its side roads, and
                // the flat cost is the route priced at one tile a step.
                made.Add(new End((ushort)road, route,
                    TrafficPass.FreeCost(_map, _net.FlatCost, route), weighed));
            }
            return made;
        }

        /// <summary>A walk from a station to a job.</summary>
        private readonly record struct Egress(int[] Route, int Flat, int Weighed);

        /// <summary>
        /// Follows the track out of each station's platform and records the first route to
        /// every other station it reaches.
        /// </summary>
        private void FindRides()
        {
            var n = _map.TileCount;
            // Every platform tile, mapped to its station.
            var at = new Dictionary<int, ushort>();
            foreach (var (station, b) in _stations)
                foreach (var tile in Stations.Platform(b))
                    at[_map.Index(tile.X, tile.Y)] = station;

            // Eight states a tile, one for each direction it is entered in, so a train
            // only takes the turns the track allows.
            var dist = new int[n * 8];
            // A state is tile × 8 + the direction the tile was entered in.
            var pred = new int[n * 8];
            var stamp = new int[n * 8];
            var done = new bool[n * 8];
            var queue = new PriorityQueue<int, long>();
            var gen = 0;

            foreach (var (station, b) in _stations)
            {
                // A new generation per station clears the states of the last one without touching
                // the arrays.
                gen++;
                queue.Clear();
                var eastWest = Stations.EastWest(b.Facing);
                foreach (var tile in Stations.Platform(b))
                {
                    var index = _map.Index(tile.X, tile.Y);
                    // Each platform tile starts at cost zero in the two directions along its
                    // platform.
                    foreach (var dir in eastWest ? new[] { 2, 6 } : new[] { 0, 4 })
                        Relax(index * 8 + dir, 0, -1);
                }

                while (queue.TryDequeue(out var s, out _))
                {
                    if (done[s]) continue;
                    done[s] = true;
                    var tile = s / 8;
                    var dir = s % 8;

                    // The first state settled on another station's platform is its cheapest, so
                    // only that route and cost are kept.
                    if (at.TryGetValue(tile, out var other) && other != station
                        && !_between.ContainsKey((station, other)))
                        _between[(station, other)] = (Unpack(s), dist[s]);

                    // At a platform a train may turn back.
                    if (Stations.IsPlatform(_map, tile)) Relax(tile * 8 + (dir + 4) % 8, dist[s], s);

                    var x = tile % _map.Width;
                    var y = tile / _map.Width;
                    var arrived = (dir + 4) % 8;
                    for (var k = 0; k < 8; k++)
                    {
                        // Rails.Passes limits which ways a train may leave a tile for the
                        // direction it arrived from.
                        if (!Rails.Linked(_map, x, y, k) || !Rails.Passes(arrived, k)) continue;
                        var to = _map.Index(x + Roads.Dx[k], y + Roads.Dy[k]);
                        Relax(to * 8 + k, dist[s] + Step(k), s);
                    }
                }
            }

            int[] Unpack(int s)
            {
                var route = new List<int>();
                for (var state = s; state >= 0; state = pred[state])
                    if (route.Count == 0 || route[^1] != state / 8) route.Add(state / 8);
                route.Reverse();
                return route.ToArray();
            }

            void Relax(int s, int d, int from)
            {
                if (stamp[s] != gen) { stamp[s] = gen; done[s] = false; }
                else if (done[s] || d >= dist[s]) return;
                dist[s] = d; pred[s] = from;
                // Ordered by cost, then state, so equal costs settle in a fixed order.
                queue.Enqueue(s, (long)d * n * 8 + s);
            }
        }

        private readonly SortedDictionary<ushort, Building> _stations = new();

        /// <summary>
        /// The cheapest track route and cost from one station to another, found by FindRides.
        /// </summary>
        private readonly Dictionary<(ushort From, ushort To), (int[] Route, int Driven)> _between = new();

        /// <summary>
        /// Onward rides per boarding station, cached by From.
        /// </summary>
        private readonly Dictionary<ushort, List<Onward>> _onward = new();

        private readonly Dictionary<ushort, List<int>> _sideRoads = new();

        /// <summary>
        /// Roads near each station, cached by WalkArea.
        /// </summary>
        private readonly Dictionary<ushort, List<Near>> _walkAreas = new();

        private readonly List<int>?[] _stationsAt;

        /// <summary>A job one ride from a station: where to alight, the ride and the walk on.</summary>
        internal readonly record struct Onward(ushort Alight, int Job, int Ride, int Weighed, int Flat);

        private Dictionary<int, List<Alight>>? _alights;

        /// <summary>
        /// One search shared by the home walks and the egress walks; Egresses resets _home after
        /// using it.
        /// </summary>
        private readonly Search _search;

        /// <summary>
        /// The home whose station walks _homeEnds holds.
        /// </summary>
        private ushort _home;

        private Dictionary<int, Egress>[]? _egress;

        /// <summary>A road within walking reach of a station.</summary>
        internal readonly record struct Near(int Tile, int Weighed, int Flat);

        /// <summary>A station from which a job is walked to.</summary>
        internal readonly record struct Alight(ushort Station, int Weighed, int Flat);

        /// <summary>A start tile for a search back from a job, walked or driven.</summary>
        internal readonly record struct Seed(int Tile, bool Walked, int Key, int Counted);
    }
}
