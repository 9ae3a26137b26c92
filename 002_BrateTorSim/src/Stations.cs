using System.Runtime.CompilerServices;

namespace BrateTor.Sim;

/// <summary>
/// Stations: the interactable end of a rail. The platform a stop roofs is the row
/// or column of rail squares in front of its face, marked with a platform bit in
/// the rail layer.
/// </summary>
public static class Stations
{
    /// <summary>The rail layer bit that marks a platform square.</summary>
    private const byte PlatformBit = 0x20;

    /// <summary>Whether this building is a station.</summary>
    public static bool IsStation(Building b) => b.Kind == BuildingKind.Station;

    public static bool IsDepot(Building b) => b.Kind == BuildingKind.Depot;

    /// <summary>Whether this kind carries a platform: stations and depots.</summary>
    public static bool HasPlatform(BuildingKind kind) => kind is BuildingKind.Station or BuildingKind.Depot;

    /// <summary>Instance face of the kind rule.</summary>
    public static bool HasPlatform(Building b) => HasPlatform(b.Kind);

    /// <summary>Footprint dimensions [W, H] for a placed building, swapping the
    /// spec's width and height when the building faces east or west.</summary>
    public static (int W, int H) Size(BuildingSpec spec, Facing facing) =>
        facing is Facing.East or Facing.West ? (spec.H, spec.W) : (spec.W, spec.H);

    /// <summary>The axis a train rides through a straight platform, east-west
    /// for north/south faces.</summary>
    public static bool EastWest(Facing facing) => facing is Facing.North or Facing.South;

    /// <summary>The squares one stop's roof covers: the row or column fronting the
    /// face.</summary>
    public static Tile[] Platform(int x, int y, int w, int h, Facing facing) => facing switch
    {
        Facing.North => [.. Enumerable.Range(x, w).Select(px => new Tile(px, y + h))],
        Facing.South => [.. Enumerable.Range(x, w).Select(px => new Tile(px, y - 1))],
        Facing.East => [.. Enumerable.Range(y, h).Select(py => new Tile(x - 1, py))],
        _ => [.. Enumerable.Range(y, h).Select(py => new Tile(x + w, py))],
    };

    /// <summary>The roof of a placed stop.</summary>
    public static Tile[] Platform(Building b) => Platform(b.X, b.Y, b.W, b.H, b.Facing);

    /// <summary>True when every square of the platform is track running along the
    /// platform's axis, flat, and carrying no road, platform or bridge deck, and
    /// each square links to the next.</summary>
    public static bool PlatformFits(Map map, int x, int y, int w, int h, Facing facing)
    {
        // Platform lists squares by increasing x or y, so the link check below walks from one end
        // to the other. At x=4, y=6, w=3, h=2 facing north it gives (4,8), (5,8), (6,8).
        var tiles = Platform(x, y, w, h, facing);
        bool ew = EastWest(facing);

        foreach (var tile in tiles)
        {
            if (!Rails.IsTrack(map, tile.X, tile.Y)) return false;

            var i = map.Index(tile.X, tile.Y);

            // A square already carrying a road, a platform or a bridge deck, or
            // one off the flat, cannot take a platform.
            var carriesOther = Roads.IsRoad(map, i)
                || IsPlatform(map, i)
                || Bridges.IsDeck(map, i)
                || Slopes.Of(map, tile.X, tile.Y) != TileSlope.Flat;
            if (carriesOther)
                return false;

            if (!Rails.AlongAxis(Rails.Links(map, tile.X, tile.Y), !ew)) return false;
        }

        // Track running along the axis in each square is not enough. Consecutive squares must also
        // be linked to each other, in the direction ew selects.
        for (int i = 1; i < tiles.Length; i++)
            if (!Rails.Linked(map, tiles[i - 1].X, tiles[i - 1].Y, ew ? 2 : 4))
                return false;

        return true;
    }

    /// <summary>Whether the rail square at this index is marked as platform.</summary>
    public static bool IsPlatform(Map map, int i) => (map.Rail[i] & PlatformBit) != 0;

    /// <summary>Marks or clears a stop's platform squares. A square is only marked
    /// while it carries track.</summary>
    public static void SetPlatform(Map map, Building b, bool on)
    {
        foreach (var tile in Platform(b))
        {
            // Squares off the map are skipped, so a stop at the edge marks or clears only its
            // in-bounds squares.
            if (!map.InBounds(tile.X, tile.Y)) continue;

            int i = map.Index(tile.X, tile.Y);
            var flags = (RailFlags)map.Rail[i];
            // The bit is set only when on is true and the square has the Track flag. Otherwise it
            // is cleared, so clearing never depends on what the square carries.
            map.Rail[i] = on && (flags & RailFlags.Track) != 0
                ? (byte)(map.Rail[i] | PlatformBit)
                : (byte)(map.Rail[i] & ~PlatformBit);
        }
    }

    /// <summary>The first stop whose platform covers this square, or null.</summary>
    public static Building? At(Map map, BuildingTable buildings, int x, int y)
    {
        // A linear scan that rebuilds each platform. Where platforms overlap, the first building
        // in table order wins.
        foreach (var b in buildings.All)
            if (HasPlatform(b) && Platform(b).Contains(new Tile(x, y)))
                return b;

        return null;
    }

    /// <summary>Whether a stop still has its full platform: every platform square
    /// in bounds, a track square, and marked as platform.</summary>
    public static bool Whole(Map map, Building b) =>
        Platform(b).All(p => map.InBounds(p.X, p.Y)
            && Rails.IsTrack(map, p.X, p.Y)
            && IsPlatform(map, map.Index(p.X, p.Y)));

    /// <summary>Whether a saved id still names a station standing at this index.
    /// The building the id named may be gone, and its id reassigned.</summary>
    internal static bool IsStation(Map map, BuildingTable buildings, ushort id, int at) =>
        buildings.TryGet(id, out var b) && IsStation(b) && map.Index(b.X, b.Y) == at;
}
