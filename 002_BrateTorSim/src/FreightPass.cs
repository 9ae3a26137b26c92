namespace BrateTor.Sim;

/// <summary>
/// How much each production lot ships this round and the road its goods take to a
/// depot. A lot keeps its route until it needs a new search; what it ships is the
/// staff arriving at it, up to its capacity, and is added to every tile of its route.
/// </summary>
public static class FreightPass
{
    /// <summary>Routes every production lot that faces a road and replaces the freight table with the result.</summary>
    internal static void Run(
        Map map, LotTable lots, TrafficPass.Network net, IReadOnlyList<CommuteGroup> groups,
        FreightTable table, int[] freight, Tuning t)
    {
        // Workers bound for each lot, other than those already at a plant.
        var arriving = new Dictionary<ushort, int>();
        foreach (var group in groups)
            if (!group.AtPlant)
                arriving[group.Job] = arriving.GetValueOrDefault(group.Job) + group.Size;

        var known = new Dictionary<ushort, FreightRoute>();
        foreach (var route in table.All)
            known[route.Lot] = route;

        var start = HaulPass.Starts(map, net.Buildings, t);
        var ends = start.Ends;
        HaulPass.Tree? tree = null; // searched once, the first time a lot needs it
        var routes = new List<FreightRoute>();
        var producers = 0;
        var shippedTotal = 0;
        var costTotal = 0L;

        foreach (var lot in lots.All.OrderBy(l => l.Id))
        {
            if (!GrowthPass.IsProduction(lot.Zone) || !RoadAccessPass.FacesRoad(map, lot)) continue;

            producers++;
            var route = known.GetValueOrDefault(lot.Id);
            // A stored route is dropped when its lot no longer matches at the recorded tile and
            // zone.
            if (route != null && !TrafficPass.IsLot(map, lots, route.Lot, route.LotAt, lot.Zone))
                route = null;

            if (route == null || TrafficPass.NeedsSearch(map, net, lot, route, ends, t))
            {
                tree ??= HaulPass.Search(map, start, t);
                route = Choose(map, lot, route, tree.Value, net, ends, t);
                if (route == null) continue;
            }

            // The depot is looked up from the route's last tile.
            var way = start.Depots.GetValueOrDefault(route.Route[^1]);
            route.Depot = way != null ? way.Depot : (ushort)0;
            route.DepotAt = way?.DepotAt;
            route.Rail = way?.Rail;
            routes.Add(route);

            // Shipments are limited by capacity. For example, 12 arriving at a capacity of 10
            // ships 10, and that amount is added to every tile of the route.
            var shipped = Math.Min(arriving.GetValueOrDefault(lot.Id), TrafficPass.Capacity(map, lot, t));
            route.Shipped = shipped;
            shippedTotal += shipped;
            // The product is widened to long so that large shipments times route cost cannot
            // overflow. For example, 10 shipped on a cost-40 route adds 400.
            costTotal += (long)shipped * route.Cost;
            if (shipped > 0)
                foreach (var cell in route.Route)
                    freight[cell] += shipped;
        }

        // The table is replaced wholesale, so a lot that found no route this round drops out of it
        // but is still counted as a producer.
        table.Replace(routes, new FreightTotals(producers, routes.Count, shippedTotal, costTotal));
    }

    /// <summary>
    /// A new route for <paramref name="lot"/>: from its front road nearest to a depot
    /// (lowest tile on a tie), or null if none reaches one.
    /// </summary>
    private static FreightRoute? Choose(
        Map map, Lot lot, FreightRoute? was, HaulPass.Tree tree, TrafficPass.Network net,
        HashSet<int> edges, Tuning t)
    {
        var best = -1;
        foreach (var front in TrafficPass.FrontRoads(map, lot))
            if (tree.Reaches(front)
                && (best < 0 || tree.Dist[front] < tree.Dist[best]
                    || tree.Dist[front] == tree.Dist[best] && front < best))
                best = front;

        if (best < 0) return null;

        var route = new FreightRoute
        {
            Lot = lot.Id,
            LotAt = map.Index(lot.X, lot.Y),
            Route = tree.RouteFrom(best),

            // A lot new to the table starts part way through the recheck interval, by its id.
            Waited = was == null ? lot.Id % Math.Max(1, t.RerouteRecheck) : 0
        };

        TrafficPass.Walk(map, net, lot, route.Route, edges.Contains, net.Cost, out var cost, out _);
        route.Cost = cost;
        return route;
    }
}
