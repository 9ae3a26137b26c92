namespace BrateTor.Sim;

/// <summary>
/// Foot access from a road. Commuters walk anywhere the road tiles themselves reach,
/// and walkways are the line they are laid out in.
/// </summary>
/// <remarks>
/// A lot on a curve or in a block's interior faces no road tile and has no driveway. Its
/// tenants instead step onto the walkway in front of it and follow it to the nearest road.
/// </remarks>
public static class Walkways
{
    /// <summary>
    /// How many walkway steps a route may take before it has to reach a road.
    /// </summary>
    public const int Reach = 8;

    /// <summary>Tenants keep to the walkway network; nothing else stands on it.</summary>
    public static bool Allows(Zone zone) => zone is Zone.Housing or Zone.Office;

    /// <summary>The lot's own footprint, or nothing for a rotated plot: a staircase neither
    /// forces a split footprint onto the sectors nor has a square to call its street side.</summary>
    public static IEnumerable<Tile> FrontRow(LotPlacement p)
        => p.IsDiagonal ? [] : Sectors.Front(p);

    /// <summary>
    /// Yields the map index of each front-row tile that is a walkway. A rotated plot has no front
    /// row, so it always yields nothing.
    /// </summary>
    public static IEnumerable<int> FrontWalkways(Map map, LotPlacement p)
    {
        foreach (Tile t in FrontRow(p))
            if (Paths.IsWalkway(map, t.X, t.Y)) yield return map.Index(t.X, t.Y);
    }

    public readonly record struct Curb(int Road, int[] Way)
    {
        /// <summary>Steps from the front walkway to the road end.</summary>
        public int Steps => Way.Length - 1;
    }

    /// <summary>
    /// The road end of the route a walkup climbs: the first road the shortest walkway path
    /// from its front row reaches. Nothing for a lot that faces a road itself, has no walkway
    /// in front, or finds no road within <see cref="Reach"/>.
    /// </summary>
    public static Curb? CurbOf(Map map, Zone zone, LotPlacement p)
    {
        // Returns nothing when the zone may not use walkways, the plot is rotated, no walkway lies
        // in front, or the lot already faces a road.
        if (!(Allows(zone) && !p.IsDiagonal && FrontWalkways(map, p).Any())
            || RoadAccessPass.FacesRoad(map, p))
            return null;

        // Tile → the tile it was found from; -1 marks a front tile.
        var from = new Dictionary<int, int>();
        // This is a breadth-first search from every front walkway at once, all at depth 0. The
        // first road it meets therefore ends a route with the fewest steps.
        var open = new Queue<(int Tile, int Depth)>();
        foreach (int w in FrontWalkways(map, p))
            if (from.TryAdd(w, -1)) open.Enqueue((w, 0));

        while (open.TryDequeue(out var at))
        {
            // A tile at depth Reach spreads no further. Any road found is beside a tile of depth
            // below Reach, so Steps never exceeds Reach.
            if (at.Depth == Reach) continue;
            int x = at.Tile % map.Width, y = at.Tile / map.Width;
            for (int d = 0; d < 8; d++)
            {
                if (!Paths.Linked(map, x, y, d)) continue;
                int nx = x + Roads.Dx[d], ny = y + Roads.Dy[d], n = map.Index(nx, ny);
                // from doubles as the visited set, so each tile is queued at most once.
                if (from.ContainsKey(n)) continue;
                if (Roads.IsRoad(map, n))
                {
                    // The road gets a parent too, so Way can walk back from it to the front tile.
                    from[n] = at.Tile;
                    return new Curb(n, Way(from, n));
                }
                if (!Paths.IsWalkway(map, n)) continue;
                from[n] = at.Tile;
                open.Enqueue((n, at.Depth + 1));
            }
        }
        return null;
    }

    public static Curb? CurbOf(Map map, Lot lot) => CurbOf(map, lot.Zone, lot.Placement);

    /// <summary>Curb first, street last.</summary>
    private static int[] Way(Dictionary<int, int> from, int road)
    {
        var way = new List<int>();
        // The -1 stored for a front tile ends the chain.
        for (int t = road; t >= 0; t = from[t]) way.Add(t);
        way.Reverse();
        return way.ToArray();
    }

    /// <summary>Where the walkway network reaches, under <c>[i]</c>.</summary>
    public static bool[] Served(Map map, bool[]? roads = null)
    {
        var dist = new int[map.TileCount];
        Array.Fill(dist, int.MaxValue);
        var open = new Queue<int>();

        // Seeds are walkway tiles linked straight to a road, limited to roads marked true in roads
        // when that array is given. Each starts at distance 1.
        for (int i = 0; i < map.TileCount; i++)
        {
            if (!Paths.IsWalkway(map, i)) continue;
            int x = i % map.Width, y = i / map.Width;
            for (int d = 0; d < 8; d++)
            {
                if (!Paths.Linked(map, x, y, d)) continue;
                if (!Roads.IsRoad(map, x + Roads.Dx[d], y + Roads.Dy[d])) continue;
                if (roads is not null && !roads[map.Index(x + Roads.Dx[d], y + Roads.Dy[d])])
                    continue;
                dist[i] = 1;
                open.Enqueue(i);
                break;
            }
        }

        while (open.TryDequeue(out int at))
        {
            // A tile at Reach does not spread, so every reached tile's distance stays within
            // 1..Reach.
            if (dist[at] == Reach) continue;
            int x = at % map.Width, y = at / map.Width;
            for (int d = 0; d < 8; d++)
            {
                if (!Paths.Linked(map, x, y, d)) continue;
                int n = map.Index(x + Roads.Dx[d], y + Roads.Dy[d]);
                // Steps all cost 1, so a tile's first distance is its smallest. The check keeps a
                // tile from being queued again.
                if (!Paths.IsWalkway(map, n) || dist[n] <= dist[at] + 1) continue;
                dist[n] = dist[at] + 1;
                open.Enqueue(n);
            }
        }

        var reached = new bool[map.TileCount];
        // Tiles never reached keep int.MaxValue and come out false. So does a road tile that is
        // not a walkway.
        for (int i = 0; i < map.TileCount; i++) reached[i] = dist[i] <= Reach;
        return reached;
    }
}
