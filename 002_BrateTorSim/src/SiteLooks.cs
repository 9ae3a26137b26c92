namespace BrateTor.Sim;

/// <summary>How the tiles of a site are drawn.</summary>
public static class SiteLooks
{
    /// <summary>
    /// Cardinal sides use bits 0 to 3 and diagonals bits 4 to 7, so a whole mask fits in a byte.
    /// Edges sets only the cardinals.
    /// </summary>
    public const int North = 1 << 0;
    public const int East = 1 << 1;
    public const int South = 1 << 2;
    public const int West = 1 << 3;
    public const int NorthEast = 1 << 4;
    public const int SouthEast = 1 << 5;
    public const int SouthWest = 1 << 6;
    public const int NorthWest = 1 << 7;

    /// <summary>The number of crop rotations.</summary>
    public const int Crops = 4;

    /// <summary>
    /// A pit's floor: the deepest value <see cref="PitDepth"/> can return.
    /// </summary>
    public const int PitFloor = 3;

    /// <summary>
    /// The shares of a tile's trees at which a <see cref="ForestLook"/> changes.
    /// </summary>
    public const double ForestThinned = 0.5, ForestFelled = 0.2, ForestSaplings = 0.4, ForestYoung = 0.8;

    /// <summary>True if worked — claimed by a lot and put to a sector.</summary>
    public static bool Worked(Map map, int i) => map.Claim[i] != 0 && map.Sector[i] != 0;

    /// <summary>True if dug out: deposits drawn below full, with no lot, building or network on the tile.</summary>
    public static bool Dug(Map map, int i) =>
        map.Resource[i] == (byte)Resource.Deposits && map.Reserve[i] < byte.MaxValue &&
        map.Lot[i] == 0 && map.Building[i] == 0 && map.Network[i] == 0;

    /// <summary>True if inside a pit — dug, or worked by a mine.</summary>
    public static bool InPit(Map map, int i) =>
        Dug(map, i) || (Worked(map, i) && map.Sector[i] == (byte)Sector.Mining);

    /// <summary>The crop rotation a site plants.</summary>
    public static int Crop(ushort siteId) => siteId % Crops;

    /// <summary>A bitmask of the claim's sides that have no claim beside them.</summary>
    public static int Edges(Map map, int i)
    {
        var id = map.Claim[i];
        if (id == 0) return 0;
        var x = i % map.Width;
        var y = i / map.Width;
        var edges = 0;
        // A neighbour off the map fails InClaim, so the map border counts as an edge.
        if (!InClaim(map, x, y - 1, id)) edges |= North;
        if (!InClaim(map, x + 1, y, id)) edges |= East;
        if (!InClaim(map, x, y + 1, id)) edges |= South;
        if (!InClaim(map, x - 1, y, id)) edges |= West;
        return edges;
    }

    /// <summary>
    /// The state one forest tile should be drawn in, read off the share of its trees left.
    /// </summary>
    public static ForestLook Forest(Map map, int i)
    {
        if (map.TreeKind[i] == 0 || map.Terrain[i] != 0) return ForestLook.None;
        if (map.Network[i] != 0) return ForestLook.None;
        // A claimed tile with no trees is drawn cleared before its share is read. An unclaimed one
        // falls through to the share.
        if (map.Trees[i] == 0 && map.Claim[i] != 0) return ForestLook.Cleared;

        // A zero cap counts as a full share, which also avoids dividing by zero.
        var share = map.TreeCap[i] == 0 ? 1.0 : (double)map.Trees[i] / map.TreeCap[i];
        // Worked tiles use lower thresholds than unworked ones. At a share of 0.3 a worked tile is
        // Felled and an unworked one is Saplings.
        if (Worked(map, i))
            return share >= ForestThinned ? ForestLook.Thinned
                 : share >= ForestFelled ? ForestLook.Felled : ForestLook.Cleared;
        return share < ForestSaplings ? ForestLook.Saplings
             : share < ForestYoung ? ForestLook.Young : ForestLook.Full;
    }

    /// <summary>
    /// One pit tile's depth: how many square rings of pit tiles surround it, up to
    /// <see cref="PitFloor"/>. Zero outside a pit.
    /// </summary>
    public static int PitDepth(Map map, int x, int y)
    {
        if (!map.InBounds(x, y)) return 0;
        if (!InPit(map, map.Index(x, y))) return 0;
        // Ring r tests the whole square of side 2r + 1 and returns r at the first tile outside the
        // pit or off the map. A tile with an unpitted diagonal neighbour has depth 1.
        for (var r = 1; r < PitFloor; r++)
            for (var dy = -r; dy <= r; dy++)
                for (var dx = -r; dx <= r; dx++)
                    if (!map.InBounds(x + dx, y + dy) || !InPit(map, map.Index(x + dx, y + dy)))
                        return r;
        return PitFloor;
    }

    /// <summary>
    /// A pit's outline by direction — cliff where a neighbour sits shallower (or off the map).
    /// </summary>
    public static int PitEdges(Map map, int x, int y)
    {
        // Outside a pit d is 0 and no depth is below 0, so the mask is empty. Off-map neighbours
        // read as depth 0.
        var d = PitDepth(map, x, y);
        var edges = 0;
        if (PitDepth(map, x, y - 1) < d) edges |= North;
        if (PitDepth(map, x + 1, y) < d) edges |= East;
        if (PitDepth(map, x, y + 1) < d) edges |= South;
        if (PitDepth(map, x - 1, y) < d) edges |= West;
        if (PitDepth(map, x + 1, y - 1) < d) edges |= NorthEast;
        if (PitDepth(map, x + 1, y + 1) < d) edges |= SouthEast;
        if (PitDepth(map, x - 1, y + 1) < d) edges |= SouthWest;
        if (PitDepth(map, x - 1, y - 1) < d) edges |= NorthWest;
        return Simplified(edges);
    }

    /// <summary>
    /// Drops a diagonal when one of its cardinals is set, keeping the outline readable.
    /// </summary>
    public static int Simplified(int mask)
    {
        // North with NorthEast leaves only North, while a lone NorthEast survives as an inner
        // corner.
        if ((mask & (North | East)) != 0) mask &= ~NorthEast;
        if ((mask & (East | South)) != 0) mask &= ~SouthEast;
        if ((mask & (West | South)) != 0) mask &= ~SouthWest;
        if ((mask & (West | North)) != 0) mask &= ~NorthWest;
        return mask;
    }

    private static bool InClaim(Map map, int x, int y, ushort id) =>
        map.InBounds(x, y) && map.Claim[map.Index(x, y)] == id;
}
