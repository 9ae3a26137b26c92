/*
 * Holds the city as parallel per-tile layers of Width × Height entries, except Elevation, which
 * has one entry per tile corner and is indexed with CornerIndex. The public constructor allocates
 * fresh layers. Scratch builds a map that reuses the source's layer objects, so writes to them
 * show in both maps, while Network, Rail, Deck and Path get their own copies that can be edited
 * apart from the source. Border and the ExportPoints list are also shared with the source. Layers
 * gathers every layer so that bulk steps such as ClearDirty can loop over them, and Index turns x,
 * y into a row-major tile index.
 */
namespace BrateTor.Sim;

public sealed class Map
{
    /// <summary>
    /// No source map, so every layer is newly allocated.
    /// </summary>
    public Map(int width, int height) : this(width, height, null) { }

    /// <summary>
    /// In a scratch map the constructor replaces this with the source's list, so both maps share
    /// one list object.
    /// </summary>
    public List<ExportPoint> ExportPoints { get; } = new();

    /// <summary>A working copy. Most layers are shared with this map;
    /// Network, Rail, Deck and Path are copied.</summary>
    public Map Scratch() => new(Width, Height, this);
    Map(int width, int height, Map from)
    {
        // Rejects zero or negative sizes before any layer is allocated.
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width), "map must be at least 1 x 1");
        Width = width; Height = height;
        int n = width * height;
        Terrain = Share(from?.Terrain, "Terrain", n);
        Ground = Share(from?.Ground, "Ground", n);
        Resource = Share(from?.Resource, "Resource", n);
        Reserve = Share(from?.Reserve, "Reserve", n);
        ReserveCap = Share(from?.ReserveCap, "ReserveCap", n);
        TreeKind = Share(from?.TreeKind, "TreeKind", n);
        TreeCap = Share(from?.TreeCap, "TreeCap", n);
        Trees = Share(from?.Trees, "Trees", n);
        Zone = Share(from?.Zone, "Zone", n);
        Density = Share(from?.Density, "Density", n);
        ZoneFacing = Share(from?.ZoneFacing, "ZoneFacing", n);
        // Own gives the scratch map a separate layer holding a copy of the source's values.
        Network = Own(from?.Network, "Network", n);
        Rail = Own(from?.Rail, "Rail", n);
        Deck = Own(from?.Deck, "Deck", n);
        Path = Own(from?.Path, "Path", n);
        Building = Share(from?.Building, "Building", n);
        Lot = Share(from?.Lot, "Lot", n);
        Built = Share(from?.Built, "Built", n);
        Sector = Share(from?.Sector, "Sector", n);
        Claim = Share(from?.Claim, "Claim", n);
        SiteZone = Share(from?.SiteZone, "SiteZone", n);
        Settle = Share(from?.Settle, "Settle", n);
        Residents = Share(from?.Residents, "Residents", n);
        Vacant = Share(from?.Vacant, "Vacant", n);
        Powered = Share(from?.Powered, "Powered", n);
        Watered = Share(from?.Watered, "Watered", n);
        RoadAccess = Share(from?.RoadAccess, "RoadAccess", n);
        Pollution = Share(from?.Pollution, "Pollution", n);
        LandValue = Share(from?.LandValue, "LandValue", n);
        Desirability = Share(from?.Desirability, "Desirability", n);
        DesirabilityMid = Share(from?.DesirabilityMid, "DesirabilityMid", n);
        RetailDesirability = Share(from?.RetailDesirability, "RetailDesirability", n);
        RetailDesirabilityMid = Share(from?.RetailDesirabilityMid, "RetailDesirabilityMid", n);
        OfficeDesirability = Share(from?.OfficeDesirability, "OfficeDesirability", n);
        Noise = Share(from?.Noise, "Noise", n);
        PoliceCover = Share(from?.PoliceCover, "PoliceCover", n);
        Crime = Share(from?.Crime, "Crime", n);
        FireCover = Share(from?.FireCover, "FireCover", n);
        Burning = Share(from?.Burning, "Burning", n);
        Rubble = Share(from?.Rubble, "Rubble", n);
        Traffic = Share(from?.Traffic, "Traffic", n);
        Volume = Share(from?.Volume, "Volume", n);
        Foot = Share(from?.Foot, "Foot", n);
        RailLoad = Share(from?.RailLoad, "RailLoad", n);
        Activity = Share(from?.Activity, "Activity", n);
        // One entry per tile corner: a 4 × 3 map has 5 × 4 = 20 elevations.
        Elevation = Share(from?.Elevation, "Elevation", (width + 1) * (height + 1));
        // A layer left out of this list is skipped by ClearDirty and by any other code that walks
        // Layers.
        Layers =
        [
            Terrain, Resource, Reserve, ReserveCap, Zone, Density, Network, Building, Lot, Built, Settle, Residents, Vacant,
            Powered, RoadAccess, Pollution, LandValue, Traffic, Sector, Elevation, Ground, ZoneFacing,
            Desirability, Claim, Volume, Foot, Rail, RailLoad, DesirabilityMid,
            RetailDesirability, RetailDesirabilityMid, Noise, PoliceCover, Crime, FireCover, Burning, Rubble, Watered,
            TreeKind, TreeCap, Trees, Activity, Deck, Path, SiteZone, OfficeDesirability
        ];
        if (from is not null)
        {
            // Border and ExportPoints are taken by reference, not copied.
            Border = from.Border;
            ExportPoints = from.ExportPoints;
        }
    }

    /// <summary>
    /// Reuses the source layer instance when one exists, otherwise allocates a new one.
    /// </summary>
    static Layer<T> Share<T>(Layer<T> from, string name, int length) where T : unmanaged, IEquatable<T>
        => from ?? new Layer<T>(name, length);

    /// <summary>
    /// Always allocates a new layer and, when there is a source, copies its values into it.
    /// </summary>
    static Layer<T> Own<T>(Layer<T> from, string name, int length) where T : unmanaged, IEquatable<T>
    { var own = new Layer<T>(name, length); from?.Values.CopyTo(own.Raw); return own; }

    public int Width { get; }
    public int Height { get; }
    public int TileCount => Width * Height;

    /// <summary>The Lot and Claim value of a tile that holds none, and the Vacant value of a filled lot.</summary>
    public const ushort NoLot = 0, NoClaim = 0;
    public const byte NotVacant = 0;
    /// <summary>The Terrain value of a water tile.</summary>
    public const byte Water = (byte)Sim.Terrain.Water;

    public Layer<byte> Terrain { get; }
    public Layer<byte> Ground { get; }
    public Layer<byte> Resource { get; }
    public Layer<byte> Reserve { get; }
    public Layer<byte> ReserveCap { get; }
    public Layer<byte> TreeKind { get; }
    public Layer<byte> TreeCap { get; }
    public Layer<byte> Trees { get; }
    public Layer<byte> Zone { get; }
    public Layer<byte> Density { get; }
    public Layer<byte> ZoneFacing { get; }
    public Layer<byte> Network { get; }
    public Layer<byte> Rail { get; }
    public Layer<byte> Path { get; }
    public Layer<byte> Deck { get; }
    public Layer<ushort> Building { get; }
    public Layer<ushort> Lot { get; }
    public Layer<byte> Built { get; }
    public Layer<byte> Sector { get; }
    public Layer<ushort> Claim { get; }
    public Layer<ushort> SiteZone { get; }
    public Layer<byte> Settle { get; }
    public Layer<ushort> Residents { get; }
    public Layer<byte> Vacant { get; }
    public Layer<byte> Powered { get; }
    public Layer<byte> Watered { get; }
    public Layer<byte> RoadAccess { get; }
    public Layer<byte> Pollution { get; }
    public Layer<byte> LandValue { get; }
    public Layer<byte> Desirability { get; }
    public Layer<byte> DesirabilityMid { get; }
    public Layer<byte> RetailDesirability { get; }
    public Layer<byte> RetailDesirabilityMid { get; }
    public Layer<byte> OfficeDesirability { get; }
    public Layer<byte> Noise { get; }
    public Layer<byte> PoliceCover { get; }
    public Layer<byte> Crime { get; }
    public Layer<byte> FireCover { get; }
    public Layer<byte> Burning { get; }
    public Layer<byte> Rubble { get; }
    public Layer<byte> Traffic { get; }
    public Layer<ushort> Volume { get; }
    public Layer<ushort> Foot { get; }
    public Layer<byte> RailLoad { get; }
    public Layer<ushort> Activity { get; }
    public Layer<byte> Elevation { get; }

    public IReadOnlyList<ILayer> Layers { get; }
    public MapBorder? Border { get; set; }

    /// <summary>
    /// True for tiles within Band tiles of any edge and always false without a border: with Width
    /// 10 and Band 2, columns 0, 1, 8 and 9 are in the band.
    /// </summary>
    public bool InBand(int x, int y)
        => Border is { } b && !(x >= b.Band && y >= b.Band && x < Width - b.Band && y < Height - b.Band);
    /// <summary>
    /// Splits the row-major index back into x and y before testing.
    /// </summary>
    public bool InBand(int i) => Border is not null && InBand(i % Width, i / Width);
    /// <summary>
    /// True if any export point reports that x, y lies on its stub.
    /// </summary>
    public bool IsStub(int x, int y)
    { foreach (var e in ExportPoints) { if (!e.OnStub(x, y)) continue; return true; } return false; }

    /// <summary>
    /// Row-major with no bounds check: on a 10-wide map, (3, 2) gives 23.
    /// </summary>
    public int Index(int x, int y) => y * Width + x;
    /// <summary>
    /// Uses a stride of Width + 1, matching the corner grid of Elevation.
    /// </summary>
    public int CornerIndex(int x, int y) => y * (Width + 1) + x;
    /// <summary>
    /// The uint cast turns negative coordinates into very large values, so a single comparison
    /// covers both ends of each axis.
    /// </summary>
    public bool InBounds(int x, int y) => (uint)x < (uint)Width && (uint)y < (uint)Height;

    public void ClearDirty() { foreach (var l in Layers) l.ClearDirty(); }
}
