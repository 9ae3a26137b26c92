/*
 * Distributes plant output over the road network. Plants with an adjacent road add their output,
 * plus overtime, to one pooled capacity and seed a single breadth-first walk along linked roads.
 * Lots fronting each reached road take from that pool in walk order until the first shortfall;
 * after that, later lots stay dark except for non-housing tiles that draw nothing. Zoned land
 * without a lot that lies near a powered road, and buildings beside one, are then powered, and the
 * result goes to map.Powered. Grid and OnGrid give an uncapped reachability check from plants.
 */
namespace BrateTor.Sim;

public static class PowerPass
{
    /// <summary>
    /// CapacityKw is the pooled plant output in kilowatts and UsedWatts is what consumers drew from
    /// it. Unserved counts the tiles left dark for lack of supply, using the whole lot area for
    /// housing and site lots.
    /// </summary>
    public readonly record struct Result(int CapacityKw, long UsedWatts, int Unserved);

    public static Result Run(
        Map map, BuildingTable buildings, LotTable lots, Tuning tuning,
        CommuterTable? commuters = null)
    {
        var n = map.TileCount;
        var powered = new bool[n];
        var capacityKw = 0;
        var filled = Plants.Filled(commuters);
        var seeds = new List<int>();
        var hosts = new List<(Building building, BuildingSpec spec, int filled)>();
        foreach (var b in buildings.All)
        {
            var spec = tuning.SpecFor(b.Kind);
            if (spec is not { PowerKw: > 0 }) continue;
            // Overtime fields are reset for every plant, including those skipped just below for
            // having no side road, which add no capacity and seed nothing.
            b.OvertimeKw = 0;
            b.Overtime = 0;
            var sides = Plants.SideRoads(map, b).ToList();
            if (sides.Count == 0) continue;
            var fed = filled.GetValueOrDefault(b.Id);
            capacityKw += Plants.Output(spec, fed, tuning);
            hosts.Add((b, spec, fed));
            seeds.AddRange(sides);
        }
        if (hosts.Count > 0)
            capacityKw += Plants.Overtime(hosts, Load(map, lots, tuning).Total / 1000.0, tuning);
        var frontage = new Dictionary<int, List<Lot>>();
        // Ordering lots by Id makes each road's lot list, and so the order in which lots claim
        // supply, deterministic.
        foreach (var lot in lots.All.OrderBy(l => l.Id))
            foreach (var road in TrafficPass.FrontRoads(map, lot))
            {
                if (!frontage.TryGetValue(road, out var onRoad)) frontage[road] = onRoad = [];
                onRoad.Add(lot);
            }
        var supplyWatts = (long)capacityKw * 1000;
        var remainingWatts = supplyWatts;
        var dark = false;
        var unserved = 0;
        var lit = new HashSet<ushort>();
        foreach (var road in GridOrder(map, seeds))
        {
            powered[road] = true;
            if (!frontage.TryGetValue(road, out var onRoad)) continue;
            foreach (var lot in onRoad)
            {
                // A lot that fronts several roads is decided once, at the first of its roads the
                // walk reaches.
                if (!lit.Add(lot.Id)) continue;
                if (lot.Zone is Zone.Housing or Zone.Site)
                {
                    var draw = Draw(map, lots, lot, tuning);
                    // Once dark is set, supply is cut off for the rest of the walk even if a
                    // later, smaller draw would fit. A zero-draw housing lot is lit only while
                    // nothing has gone dark yet.
                    var ok = draw == 0 ? !dark : !dark && draw <= remainingWatts;
                    if (ok) remainingWatts -= draw;
                    else if (draw != 0) { dark = true; unserved += lot.Area; }
                    foreach (var t in lot.Tiles()) powered[map.Index(t.X, t.Y)] = ok;
                }
                else
                {
                    foreach (var t in lot.Tiles())
                    {
                        var i = map.Index(t.X, t.Y);
                        var watts = Consumption(map, i, tuning);
                        // Tiles that draw nothing are powered even after the grid has gone dark.
                        if (watts == 0) { powered[i] = true; continue; }
                        if (!dark && watts <= remainingWatts) { remainingWatts -= watts; powered[i] = true; continue; }
                        dark = true;
                        unserved++;
                    }
                }
            }
        }
        // Zoned tiles without a lot are powered if a powered road tile lies within reach, which is
        // the largest width or height of any lot shape.
        var near = NearGrid(map, powered, LandReach(tuning));
        for (var i = 0; i < n; i++)
            if (map.Zone[i] != (byte)Zone.None && map.Lot[i] == 0 && near[i]) powered[i] = true;
        foreach (var building in buildings.All)
        {
            // Plants always count as fed; any other building needs one powered side road, and then
            // its whole footprint is lit.
            var fed = Plants.IsPlant(building, tuning)
                || Plants.SideRoads(map, building).Any(r => powered[r]);
            if (!fed) continue;
            for (var y = building.Y; y < building.Y + building.H; y++)
                for (var x = building.X; x < building.X + building.W; x++)
                    powered[map.Index(x, y)] = true;
        }
        for (var i = 0; i < n; i++) map.Powered[i] = powered[i] ? (byte)1 : (byte)0;
        return new(capacityKw, supplyWatts - remainingWatts, unserved);
    }
    public static bool[] Grid(Map map, IEnumerable<Building> buildings, Tuning tuning)
    {
        var powered = new bool[map.TileCount];
        var seeds = buildings.Where(b => Plants.IsPlant(b, tuning)).SelectMany(b => Plants.SideRoads(map, b)).ToList();
        foreach (var i in GridOrder(map, seeds)) powered[i] = true;
        return powered;
    }
    public static bool OnGrid(Map map, bool[] grid, Lot lot) =>
        TrafficPass.FrontRoads(map, lot).Any(r => grid[r]);
    private static int LandReach(Tuning tuning) =>
        tuning.LotShapes.SelectMany(s => s).Max(s => Math.Max(s.W, s.H));
    private static bool[] NearGrid(Map map, bool[] powered, int reach)
    {
        var w = map.Width;
        var h = map.Height;
        var table = new int[(w + 1) * (h + 1)];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var i = map.Index(x, y);
                var cell = powered[i] && Roads.IsRoad(map, i) ? 1 : 0;
                // table is a 2D prefix sum with one padding row and column. Entry (x+1, y+1)
                // counts the powered road tiles in the rectangle from (0,0) to (x,y).
                table[(y + 1) * (w + 1) + x + 1] = cell + table[y * (w + 1) + x + 1]
                    + table[(y + 1) * (w + 1) + x] - table[y * (w + 1) + x];
            }
        var near = new bool[map.TileCount];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var x0 = Math.Max(0, x - reach);
                var y0 = Math.Max(0, y - reach);
                var x1 = Math.Min(w, x + reach + 1);
                var y1 = Math.Min(h, y + reach + 1);
                // Inclusion–exclusion over the square clipped to the map gives the road count
                // within reach. For example, reach 2 at (0,0) sums x and y over 0..2.
                var roads = table[y1 * (w + 1) + x1] - table[y0 * (w + 1) + x1]
                    - table[y1 * (w + 1) + x0] + table[y0 * (w + 1) + x0];
                near[map.Index(x, y)] = roads > 0;
            }
        return near;
    }
    public static int Consumption(Map map, int i, Tuning tuning)
    {
        var zone = (Zone)map.Zone[i];
        if (zone is Zone.None or Zone.Housing or Zone.Site
            || map.Built[i] == 0 || map.Vacant[i] != 0) return 0;
        // The table value is in kW and is returned in watts, so 3 becomes 3000.
        return tuning.PowerKw[zone.Index()][map.Built[i]] * 1000;
    }
    public static long LotDraw(LotTable lots, Lot lot, Tuning tuning) =>
        (long)lots.HouseholdsOn(lot.Id).Count * tuning.HomeWatts;
    public static long Draw(Map map, LotTable lots, Lot lot, Tuning tuning) =>
        lot.Zone == Zone.Site ? Sites.Draw(map, lot, tuning) : LotDraw(lots, lot, tuning);
    public static (long Total, long Powered) Load(Map map, LotTable lots, Tuning tuning)
    {
        long total = 0, powered = 0;
        for (var i = 0; i < map.TileCount; i++)
        {
            var watts = Consumption(map, i, tuning);
            total += watts;
            if (map.Powered[i] != 0) powered += watts;
        }
        foreach (var lot in lots.All)
        {
            if (lot.Zone is not (Zone.Housing or Zone.Site)) continue;
            var watts = Draw(map, lots, lot, tuning);
            total += watts;
            // A housing or site lot counts as powered according to its origin tile (lot.X, lot.Y)
            // in map.Powered.
            if (map.Powered[map.Index(lot.X, lot.Y)] != 0) powered += watts;
        }
        return (total, powered);
    }
    private static IEnumerable<int> GridOrder(Map map, List<int> seeds)
    {
        var seen = new bool[map.TileCount];
        var queue = new Queue<int>();
        foreach (var seed in seeds)
            if (!seen[seed])
            {
                seen[seed] = true;
                queue.Enqueue(seed);
            }
        while (queue.TryDequeue(out var i))
        {
            // Each tile is yielded before its neighbours are expanded, so the walk is lazy and
            // reaches roads in breadth-first order from all seeds at once.
            yield return i;
            var x = i % map.Width;
            var y = i / map.Width;
            for (var d = 0; d < 8; d++)
            {
                // Neighbours are the eight directions Roads.Linked accepts, decoded from a
                // row-major index. seen blocks revisits, so each road is yielded once even when
                // plants share roads.
                if (!Roads.Linked(map, x, y, d)) continue;
                var next = map.Index(x + Roads.Dx[d], y + Roads.Dy[d]);
                if (seen[next]) continue;
                seen[next] = true;
                queue.Enqueue(next);
            }
        }
    }
}
