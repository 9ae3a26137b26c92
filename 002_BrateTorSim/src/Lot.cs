using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrateTor.Sim;

/// <summary>
/// A developable plot, positioned on the city's tile grid: a W x H footprint of tiles
/// at (X, Y), facing the street it fronts.
/// </summary>
public sealed record Lot(ushort Id, Zone Zone, int X, int Y, int W, int H, Facing Facing, byte Variant) : IHasId
{
    /// <summary>
    /// Redeclared with a setter so Variant can change after construction. It still takes part in
    /// record equality and hashing, so changing it on a lot used as a dictionary or set key breaks
    /// lookups.
    /// </summary>
    public byte Variant { get; set; } = Variant;

    /// <summary>The rectangle this lot's footprint covers: W x H tiles.</summary>
    [JsonIgnore] public LotPlacement Placement => new(X, Y, W, H, Facing);

    /// How much land the lot takes up.
    [JsonIgnore] public int Area => W * H;

    /// <summary>The kind of home on the lot.</summary>
    public HomeType Type { get; set; }

    /// <summary>The lot's wealth level.</summary>
    public Wealth Level { get; set; }

    /// <summary>Tick the lot was built.</summary>
    public int Built { get; set; }

    public int Idle { get; set; }

    /// <summary>Cumulative count of shortage events on this lot.</summary>
    public int Short { get; set; }

    public int Fire { get; set; }

    public Vacated Vacated { get; set; }

    public int[] Left { get; set; }

    /// <summary>
    /// Not serialized, so a loaded lot holds the default Rect until it is set again.
    /// </summary>
    [JsonIgnore] public Rect Reach { get; set; }

    public IEnumerable<Tile> Tiles() => Placement.Tiles();
}
