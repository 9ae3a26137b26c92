using System;
using System.Collections.Generic;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

// The preview under the cursor during a drag. The drag is run on a scratch copy of the map, and the
// cells it changes are drawn in ghost layers over the real ground. Each real layer is told to skip
// those cells, so the ghost is not drawn on top of what it replaces.
public partial class DragGhost : CanvasGroup
{
    // Headroom above `TopLift`.
    private const float Margin = 16f;

    private readonly DragScratch _scratch = new();

    private Mirror _mirror;
    private PathLayer _paths, _crosswalks;
    private TileMapLayer _tiles;
    private DiagonalRoadLayer _walks, _asphalt;
    private RailLayer _rails;
    private Command _drag;
    private bool _blocked;

    // Cells of the drag the sim refuses. They get no ghost.
    private readonly HashSet<Tile> _excluded = new();

    // Cells whose real tile was erased. They are handed back through `Restore` on the next rebuild.
    private readonly List<int> _hidden = new();
    private readonly HashSet<int> _roadSkip = new();
    private readonly HashSet<int> _railSkip = new();
    private readonly HashSet<int> _pathSkip = new();
    private readonly List<int> _ghostDiagonals = new();

    public required HeightField Heights { get; init; }
    public required TileSet TileSet { get; init; }

    // The real layers a ghost layer is filtered against.
    public required TileMapLayer RealTiles { get; init; }
    public required DiagonalRoadLayer RealWalks { get; init; }
    public required DiagonalRoadLayer RealAsphalt { get; init; }
    public required RailLayer RealRails { get; init; }
    public required PathLayer RealPaths { get; init; }
    public required PathLayer RealCrosswalks { get; init; }

    // Uncaches one cell's shading, for the cells a ghost has to hand back to retiled roads.
    public required Action<int, int> Restore { get; init; }

    public override void _Ready()
    {
        // Stays hidden until a rebuild finds a changed cell.
        Visible = false;

        // The order is the stacking order: the scratch strips sit between the real ones, so a ghost
        // path disappears under a ghost road rather than over it.
        _paths = new() { Name = "GhostPaths", Material = Heights.Surface };
        AddChild(_paths);
        _walks = new() { Name = "GhostWalks", Material = Heights.Surface, Walks = true };
        AddChild(_walks);
        _tiles = new() { Name = "GhostTiles", TileSet = TileSet, Material = Heights.SurfaceShaded };
        AddChild(_tiles);
        _asphalt = new() { Name = "GhostAsphalt", Material = Heights.Surface };
        AddChild(_asphalt);
        _crosswalks = new() { Name = "GhostCrosswalks", Material = Heights.Surface, Crosswalks = true };
        AddChild(_crosswalks);
        _rails = new() { Name = "GhostRails", Material = Heights.Surface };
        AddChild(_rails);
    }

    // Takes a new mirror of the live world; a drag in progress is redrawn against it.
    public void Follow(Mirror mirror)
    {
        _mirror = mirror;
        // The scratch copy has to follow the new map before `Apply` reruns the drag on it.
        _scratch.Follow(mirror.Map);
        if (_drag is not null)
            Apply();
    }

    public void Show(Command drag, IReadOnlyList<(Tile Position, TileCheck Check)> tiles, bool blocked)
    {
        // Only a drag that lays a path is previewed.
        if (PathOf(drag) is null)
            drag = null;
        // Returning here keeps a cursor over non-drag commands from rebuilding every frame.
        if (drag is null && _drag is null)
            return; // nothing to show and nothing to clear

        HashSet<Tile> excluded = new();
        foreach (var (position, check) in tiles)
            if (check is TileCheck.Skip)
                excluded.Add(position);

        // Nothing changed since the last rebuild. Returning here avoids erasing and restoring the
        // same real tiles again.
        if (Same(drag, _drag) && blocked == _blocked && excluded.SetEquals(_excluded))
            return;

        _drag = drag;
        _blocked = blocked;
        _excluded.Clear();
        _excluded.UnionWith(excluded);
        Apply();
    }

    // The path a drag command lays, or null for any other command.
    private static Tile[] PathOf(Command drag) => drag switch
    {
        RoadCmd road => road.Path,
        StreetCmd street => street.Path,
        DirtRoadCmd dirtRoad => dirtRoad.Path,
        RailCmd rail => rail.Path,
        TrailCmd trail => trail.Path,
        WalkwayCmd walkway => walkway.Path,
        _ => null,
    };

    // Two drags are the same when they are of one kind and lay the same path.
    private static bool Same(Command a, Command b)
    {
        if (a is null)
            return b is null;
        // Paths must match in order, element by element, so the same cells dragged the other way
        // count as a different drag.
        return b is not null && a.GetType() == b.GetType() && PathOf(a).AsSpan().SequenceEqual(PathOf(b).AsSpan());
    }

    // Rebuilds the ghost from scratch; the previous one is undone first.
    private void Apply()
    {
        // Cell indexes are row-major at the mirror's width, so with width 100, index 305 is handed
        // back as (5, 3).
        foreach (var index in _hidden)
            Restore(index % _mirror.Width, index / _mirror.Width); // re-mark the cell so it is recolored

        _hidden.Clear();
        _roadSkip.Clear();
        _railSkip.Clear();
        _pathSkip.Clear();
        _ghostDiagonals.Clear();
        _tiles.Clear();

        // On failure, the empty skip sets still go to the real layers and the ghost layers are
        // emptied, so the map is drawn unchanged.
        if (_mirror is null || !_scratch.Show(_drag) || _scratch.Map is not { } scratch)
        {
            _drag = null; // an invalid command - don't keep it from matching the cursor's return
            SkipReal();
            _walks.ShowGhost(null, _ghostDiagonals);
            _asphalt.ShowGhost(null, _ghostDiagonals);
            _rails.ShowGhost(null, [], null);
            _paths.ShowGhost(null, [], [], _roadSkip);
            _crosswalks.ShowGhost(null, [], [], _roadSkip);
            Visible = false;
            return;
        }

        var real = _mirror.Map;
        _rails.Gates = RealRails.Gates; // the drag just changed the world, but the gates did not move
        List<int> tracks = [];
        List<int> paths = [];

        foreach (var index in _scratch.Touched)
        {
            var x = index % real.Width;
            var y = index / real.Width;
            if (_excluded.Contains(new Tile(x, y)))
                continue;

            // A cell that had no deck and gains one gets no ghost, and its real layers are not
            // told to skip it.
            var wasBlank = real.Deck[index] == 0;
            if (wasBlank && scratch.Deck[index] != 0)
                continue;

            // A cell whose road did not change is drawn from the real copy.
            if (RoadChanged(real, scratch, x, y))
            {
                _hidden.Add(index);
                _roadSkip.Add(index);
                // The erased real tile is recorded in `_hidden`, so the next rebuild hands it back
                // through `Restore` even when the drag ends.
                RealTiles.EraseCell(new Vector2I(x, y));
                if (MapView.RoadCell(scratch, x, y) is { } road)
                    _tiles.SetCell(new Vector2I(x, y), 0, road);
                if (DiagonalRoadLayer.HoldsDiagonal(scratch, x, y))
                    _ghostDiagonals.Add(index);
            }

            if (TrackChanged(real, scratch, x, y, _mirror.Buildings))
            {
                _railSkip.Add(index);
                // A cell whose track was removed is only skipped in the real layer, so it shows as
                // bare ground. Only cells that still hold track get a ghost.
                if (Rails.IsTrack(scratch, index))
                    tracks.Add(index);
            }

            if (PathChanged(real, scratch, x, y))
            {
                _pathSkip.Add(index);
                if (Paths.IsPath(scratch, index))
                    paths.Add(index);
            }
        }

        // Skip sets are handed over only after the loop, so the real layers never see a half-built
        // set.
        SkipReal();
        _walks.ShowGhost(scratch, _ghostDiagonals);
        _asphalt.ShowGhost(scratch, _ghostDiagonals);
        _rails.ShowGhost(scratch, tracks, _mirror.Buildings);
        // Paths are also filtered by the road skip set, so a ghost path does not show through a
        // ghost road.
        _paths.ShowGhost(scratch, paths, _mirror.Buildings, _roadSkip);
        _crosswalks.ShowGhost(scratch, paths, _mirror.Buildings, _roadSkip);
        // The group has to reach the highest lifted strip.
        FitMargin = Heights.TopLift + Margin;

        SelfModulate = GhostLayer.Tint(_blocked);
        // A drag that changes no cell leaves the group hidden, though the tint and margin are
        // still set.
        Visible = _roadSkip.Count + _railSkip.Count + _pathSkip.Count > 0;
    }

    // Hands the skip sets to the real layers, so they leave the ghosted cells out.
    private void SkipReal()
    {
        RealWalks.SetSkip(_roadSkip);
        RealAsphalt.SetSkip(_roadSkip);
        RealRails.SetSkip(_railSkip);
        RealPaths.SetSkip(_pathSkip);
        RealCrosswalks.SetSkip(_pathSkip);
    }

    // Whether the cell's road has to be drawn fresh: its tile changed, or it holds a diagonal whose
    // presence, links or kind changed, or that of a linked neighbour's kind.
    private static bool RoadChanged(Map real, Map scratch, int x, int y)
    {
        if (MapView.RoadCell(real, x, y) != MapView.RoadCell(scratch, x, y))
            return true;

        var wasLane = DiagonalRoadLayer.HoldsDiagonal(real, x, y);
        var isLane = DiagonalRoadLayer.HoldsDiagonal(scratch, x, y);
        if (!wasLane && !isLane)
            return false;
        if (wasLane != isLane || Roads.Links(real, x, y) != Roads.Links(scratch, x, y) || Kind(real, scratch, x, y))
            return true;

        // A linked neighbour whose kind changed changes this cell's diagonals too.
        for (var d = 0; d < 8; d++)
            if (Roads.Linked(scratch, x, y, d) && Kind(real, scratch, x + Roads.Dx[d], y + Roads.Dy[d]))
                return true;
        return false;
    }

    // Whether the cell has to be drawn fresh: its track state or its gate key changed.
    private bool TrackChanged(Map real, Map scratch, int x, int y, IReadOnlyList<Building> buildings)
    {
        var wasTrack = Rails.IsTrack(real, x, y);
        var isTrack = Rails.IsTrack(scratch, x, y);
        if (wasTrack != isTrack)
            return true;
        // Both keys use the real gates, so only changes in the map itself count.
        return isTrack && RailLayer.KeyOf(real, x, y, RealRails.Gates, buildings)
                            != RailLayer.KeyOf(scratch, x, y, RealRails.Gates, buildings);
    }

    // Whether the cell has to be drawn fresh - its path shape changed.
    private static bool PathChanged(Map real, Map scratch, int x, int y)
    {
        var index = real.Index(x, y);
        if (real.Path[index] != scratch.Path[index])
            return true;
        // No path on the cell: nothing of it to redraw.
        if (!Paths.IsPath(scratch, index))
            return false;
        if (Paths.Links(real, x, y) != Paths.Links(scratch, x, y))
            return true;

        // A neighbour that turned trail or changed kind changes this cell too.
        for (var d = 0; d < 8; d++)
        {
            int nx = x + Roads.Dx[d];
            int ny = y + Roads.Dy[d];
            // The scratch arrays are read with indexes from the real map, so both maps must have
            // the same size.
            if (real.InBounds(nx, ny) && (Paths.IsTrail(real, real.Index(nx, ny)) != Paths.IsTrail(scratch, real.Index(nx, ny))
                                          || Kind(real, scratch, nx, ny)))
                return true;
        }
        return false;
    }

    // Whether the cell's network value changed, apart from its 2 bit.
    private static bool Kind(Map real, Map scratch, int x, int y)
    {
        // An off-map neighbour counts as unchanged, so the neighbour loops need no bounds check of
        // their own.
        if (!real.InBounds(x, y))
            return false;
        var index = real.Index(x, y);
        // Masking with ~2 ignores the 2 bit: 6 and 4 compare equal, 4 and 5 do not.
        return (real.Network[index] & ~2) != (scratch.Network[index] & ~2);
    }
}
