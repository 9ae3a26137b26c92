using System.Collections.Generic;

namespace BrateTor.Sim;

/// <summary>The hover preview of a drag: the command is laid on a scratch copy of the city, and the tiles it may have
/// changed are recorded so the next preview only has to restore those.</summary>
public sealed class DragScratch
{
    private readonly List<int> _touched = [];
    /// <summary>
    /// Keeps each tile in _touched once where the neighbourhoods of steps overlap.
    /// </summary>
    private readonly HashSet<int> _seen = [];
    private Map? _from;
    private Command? _drag;

    public Map? Map { get; private set; }
    public Command? Drag => _drag;
    public IReadOnlyList<int> Touched => _touched;

    /// <summary>Make a scratch copy for a new city, or else copy the city's network, rail, path and deck layers over the
    /// scratch again; then lay the current drag once more.</summary>
    public void Follow(Map from)
    {
        // A new city, or no scratch yet, needs a full copy. For the same city only the four layers
        // a drag writes are copied back.
        if (!ReferenceEquals(from, _from) || Map == null)
        {
            _from = from;
            Map = from.Scratch();
        }
        else
        {
            CopyAll(from.Network, Map.Network);
            CopyAll(from.Rail, Map.Rail);
            CopyAll(from.Path, Map.Path);
            CopyAll(from.Deck, Map.Deck);
        }
        // The scratch now matches the city, so there is nothing left to restore.
        _touched.Clear();
        _seen.Clear();
        // The current drag is laid again over the refreshed layers.
        if (_drag != null) Lay(_drag);
    }

    /// <summary>Lay another command over the same city, undoing the last one's tiles; true if it lays anything.</summary>
    public bool Show(Command drag)
    {
        // Until Follow has run there is no scratch to lay on.
        if (Map == null || _from == null) return false;
        // Put the four layers back on the tiles the last drag may have changed, before laying the
        // new one.
        foreach (int i in _touched)
        {
            Map.Network[i] = _from.Network[i];
            Map.Rail[i] = _from.Rail[i];
            Map.Path[i] = _from.Path[i];
            Map.Deck[i] = _from.Deck[i];
        }
        _touched.Clear();
        _seen.Clear();
        // A command that lays no path clears the drag, so later Follow calls lay nothing.
        _drag = Lays(drag) ? drag : null;
        if (_drag != null) Lay(_drag);
        return _drag != null;
    }

    /// <summary>Road, street, dirt road, rail, trail, walkway and power line: the commands a drag lays a path of.</summary>
    public static bool Lays(Command command) => command is RoadCmd or StreetCmd or DirtRoadCmd or RailCmd
        or TrailCmd or WalkwayCmd or PowerLineCmd;

    /// <summary>Lay the command's path on the given map. Roads, streets, dirt roads and rail get their bridges first;
    /// trails, walkways and power lines get none.</summary>
    public static void Lay(Map map, Command drag)
    {
        switch (drag)
        {
            case RoadCmd road:
                LayDecks(map, road.Path);
                Roads.LayRoad(map, road.Path);
                break;
            case StreetCmd street:
                LayDecks(map, street.Path);
                Roads.LayLesser(map, street.Path, NetworkFlags.Street);
                break;
            case DirtRoadCmd dirt:
                LayDecks(map, dirt.Path);
                Roads.LayLesser(map, dirt.Path, NetworkFlags.Dirt);
                break;
            case RailCmd rail:
                LayDecks(map, rail.Path);
                Rails.LayPath(map, rail.Path);
                break;
            case TrailCmd trail:
                Paths.LayPath(map, trail.Path, false);
                break;
            case WalkwayCmd walkway:
                Paths.LayPath(map, walkway.Path, true);
                break;
            case PowerLineCmd wire:
                Roads.LayPowerLine(map, wire.Path);
                break;
        }
    }

    private void Lay(Command drag)
    {
        Map m = Map!;
        Lay(m, drag);
        // Record every tile within one of each path step, so the next preview restores only those.
        foreach (Tile step in PathOf(drag))
            for (int y = step.Y - 1; y <= step.Y + 1; y++)
                for (int x = step.X - 1; x <= step.X + 1; x++)
                    if (m.InBounds(x, y) && _seen.Add(m.Index(x, y))) _touched.Add(m.Index(x, y));
    }

    private static void LayDecks(Map map, Tile[] path) => Bridges.LayStanding(map, path, Bridges.Find(map, path, int.MaxValue));

    private static Tile[] PathOf(Command drag) => drag switch
    {
        RoadCmd road => road.Path,
        StreetCmd street => street.Path,
        DirtRoadCmd dirt => dirt.Path,
        RailCmd rail => rail.Path,
        TrailCmd trail => trail.Path,
        WalkwayCmd walkway => walkway.Path,
        PowerLineCmd wire => wire.Path,
        _ => [],
    };

    private static void CopyAll(Layer<byte> from, Layer<byte> to)
    {
        from.Values.CopyTo(to.Raw);
        to.MarkDirty();
    }
}
