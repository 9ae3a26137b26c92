namespace BrateTor.Sim;

// the intensity overlay's "explain" layer: which commuters, shoppers and freight a tile's
// number came from. Every route that crosses the tile is listed with its whole path rather
// than only the part through it, so a player can see where those people live, where they
// work, and how far they come. Building a view is read only: the groups are the ones the
// settle passes already produced.
//
// What the view lists follows what was clicked. On a house it is the people who live there
// and the shopping done from it. On a workplace it is every commuter whose job is the
// building, its shoppers and its freight. On a plant, depot or station it is the routes that
// use it, and on track or road every route that runs through the tile.
public sealed partial record RouteView(int Tile, RouteFocus Focus, RouteGroup[] Groups, RouteTrip[] Shoppers, RouteTrip[] Freight)
{
    // nothing selected or the tile is unsettled; callers test ReferenceEquals(view, None).
    // Building stays zero here; only the depot and station views fill it.
    public static readonly RouteView None = new(-1, RouteFocus.None, [], [], []);

    // the depot or station the view was built for, zero otherwise
    public ushort Building { get; init; }

    /// <summary>
    /// Views with commuters only start with empty shopping and freight lists.
    /// </summary>
    public RouteView(int tile, RouteFocus focus, RouteGroup[] groups) : this(tile, focus, groups, [], []) { }

    // a settled lot can have no trips either way: a household that works at home, a shop nobody
    // walked to. The lot still gets a view, with empty lists.
    public bool Any => Groups.Length + Shoppers.Length + Freight.Length > 0;

    // people in the listed groups
    public int Workers => Groups.Sum(g => g.Size);

    // the size-weighted mean route length in tiles; zero when nobody is listed
    public double MeanTiles => Workers == 0 ? 0
        : Groups.Sum(g => (long)g.Size * g.Cost) / (double)Workers / 100;

    // households that shop along the listed routes
    public int Households => Shoppers.Sum(r => r.Count);
    public double MeanShopTiles => Mean(Shoppers);

    // shoppers and their goods travel independently, so the two are separate counts
    public int Shipped => Freight.Sum(r => r.Count);
    public double MeanHaulTiles => Mean(Freight);

    // None for a tile off the map; off the road and rail network the view is empty but keeps
    // the tile. The optional tables join the trip lists; without them the shopping and freight
    // lists stay empty.
    public static RouteView At(Map map, LotTable lots, CommuterTable commuters, int tile,
        ShopRouteTable? shops = null, FreightTable? freight = null)
    {
        // A tile off the map has nothing to keep, unlike the off-network case at the end, which
        // keeps the tile.
        if (tile < 0 || tile >= map.TileCount) return None;
        // A missing table acts as one with no routes, so the filters below need no null checks.
        IReadOnlyList<ShopRoute> shopRoutes = shops?.All ?? [];
        IReadOnlyList<FreightRoute> freightRoutes = freight?.All ?? [];

        // lot first: routes are recorded against the lot's origin tile, so only trips that
        // start or end at that tile belong to this lot
        ushort id = map.Lot[tile];
        // Zero means no lot. An id the table does not know falls through to the building checks
        // below.
        if (id != 0 && lots.TryGet(id, out Lot lot))
        {
            // The lot's origin tile, which need not be the clicked tile. Route ends are matched
            // against it.
            int at = map.Index(lot.X, lot.Y);
            return lot.Zone == Zone.Housing
                // a home lists the people living there and the shopping done from it
                ? new RouteView(tile, RouteFocus.Home,
                    Copy(commuters.From(id).Where(g => g.HomeAt == at)),
                    Copy(lots, shopRoutes.Where(r => r.Home == id && r.HomeAt == at)),
                    [])
                : new RouteView(tile, RouteFocus.Job,
                    Copy(commuters.To(id).Where(g => g.JobAt == at)),
                    Copy(lots, shopRoutes.Where(r => r.Shop == id && r.ShopAt == at)),
                    Copy(freightRoutes.Where(r => r.Lot == id && r.LotAt == at)));
        }

        // a building that commuters work at, then a freight depot
        ushort depot = map.Building[tile];
        // The same building id is tried as a workplace, then as a depot, then as a station; the
        // first one that has routes wins.
        if (depot != 0 && commuters.ToPlant(depot).Any())
            return new RouteView(tile, RouteFocus.Job, Copy(commuters.ToPlant(depot)));
        if (depot != 0 && freightRoutes.Any(r => r.Depot == depot))
            return new RouteView(tile, RouteFocus.Depot, [], [],
                Copy(freightRoutes.Where(r => r.Depot == depot))) with { Building = depot };

        // before the rail arms below: a station owns its own building
        ushort station = map.Building[tile];
        // A building that no commuter boards or leaves at falls through to the track and road
        // checks.
        if (station != 0)
        {
            var boarding = commuters.All.Where(g => g.Train is { } t && (t.Board == station || t.Alight == station)).ToList();
            if (boarding.Count > 0) return new RouteView(tile, RouteFocus.Station, Copy(boarding)) with { Building = station };
        }

        // bare track only: a tile where track and road meet is answered as road below
        if (Rails.IsTrack(map, tile) && !Roads.IsRoad(map, tile))
        {
            // Only train groups and rail freight run on track, so the shopping list stays empty
            // here.
            var rail = Copy(commuters.All.Where(g => g.Train is { } t && t.Rail.Contains(tile)));
            return new RouteView(tile, RouteFocus.Track, rail, [],
                Copy(freightRoutes.Where(r => r.Rail?.Contains(tile) == true)));
        }

        // the list holds a group's whole route; a train passenger's walk from the station
        // counts as road too
        return ((NetworkFlags)map.Network[tile]).HasFlag(NetworkFlags.Road)
            ? new RouteView(tile, RouteFocus.Road,
                Copy(commuters.All.Where(g => g.Route.Contains(tile) || g.Train?.Egress.Contains(tile) == true)),
                Copy(lots, shopRoutes.Where(r => r.Route.Contains(tile))),
                Copy(freightRoutes.Where(r => r.Route.Contains(tile))))
            // off the network: nothing to list, but the tile is kept
            : None with { Tile = tile };
    }

    // the legs of the listed routes that the selection covers, worked out once
    private RouteLeg[]? _legs;
    /// <summary>
    /// Worked out on first read and cached. A `with` copy carries the cached field along, so
    /// Building must be set before Legs is read, as At does.
    /// </summary>
    public RouteLeg[] Legs => _legs ??= FindLegs().ToArray();

    // one slot per RouteMode
    public int[] CountByMode(Func<RouteKind, bool> wanted)
    {
        // Sized by the number of enum values and indexed by (int)Mode, so RouteMode values must
        // run from zero without gaps.
        var ledger = new int[Enum.GetValues<RouteMode>().Length];
        foreach (var leg in Legs) if (wanted(leg.Kind)) ledger[(int)leg.Mode] += leg.Count;
        return ledger;
    }

    private static RouteGroup[] Copy(IEnumerable<CommuteGroup> groups) => groups
        .Select(g => new RouteGroup(g.Id, g.Home, g.HomeAt, g.Job, g.JobAt, g.AtPlant,
            g.Size, g.Cost, g.Route, g.Mode, g.Train)).ToArray();

    // the household count of each route comes from the shopping pass
    private static RouteTrip[] Copy(LotTable lots, IEnumerable<ShopRoute> routes) => routes
        .Select(r => new RouteTrip(r.Home, r.HomeAt, r.Shop, r.ShopAt,
            ShoppingPass.Users(lots, r), r.Cost, r.Route, r.Mode)).ToArray();

    // a depot with no known tile reads -1
    private static RouteTrip[] Copy(IEnumerable<FreightRoute> routes) => routes
        .Select(r => new RouteTrip(r.Lot, r.LotAt, r.Depot, r.DepotAt ?? -1,
            r.Shipped, r.Cost, r.Route, TripMode.Walk, r.Rail)).ToArray();

    // weighted by count: each route counts its goods, not one per route
    private static double Mean(RouteTrip[] trips)
    {
        // Cost is in hundredths of a tile. Counts 2 and 3 at costs 500 and 1000 give (1000 + 3000)
        // / 5 / 100 = 8 tiles. The long product keeps large counts from overflowing.
        long n = trips.Sum(r => r.Count);
        return n == 0 ? 0 : trips.Sum(r => (long)r.Count * r.Cost) / (double)n / 100;
    }
}
