namespace BrateTor.Sim;

/// <summary>
/// What a tile holds and how much of it - one read the map and the UI both use, so a
/// tile's resource is never decided in two places.
/// </summary>
public static class Resources
{
    /// <summary>A full reserve.</summary>
    public const byte Full = 255;

    /// <summary>What kind of resource a tile currently shows - a tile with trees shows
    /// Forest, any other its ground's resource.</summary>
    public static Resource Shown(Map map, int i) =>
        (Resource)(map.TreeKind[i] != 0
            ? (byte)Resource.Forest
            : map.Resource[i]);

    /// <summary>Units a tile currently holds - its trees where it has them, else the
    /// ground's own reserve.</summary>
    public static byte Amount(Map map, int i) =>
        map.TreeKind[i] != 0 ? map.Trees[i] : map.Reserve[i];

    /// <summary>What the faces show - a tile's trees where it has them, else the
    /// ground's full reserve.</summary>
    public static byte Richness(Map map, int i) =>
        map.TreeKind[i] != 0 ? map.Trees[i] : map.ReserveCap[i];

    /// <summary>The most the tile can hold - its trees' cap where it has them, else
    /// the ground's reserve cap.</summary>
    public static byte Cap(Map map, int i) =>
        map.TreeKind[i] != 0 ? map.TreeCap[i] : map.ReserveCap[i];
}
