using System;
using System.Collections.Generic;
using Godot;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>The layer of border spots where an export road can be cut, plus the stubs of
/// the export points already cut.</summary>
public partial class BorderSpots : Node2D
{
    private static readonly Color SpotColor = new(0.2f, 0.9f, 0.3f, 0.28f);
    private static readonly Color StubColor = new(1f, 1f, 1f, 0.3f);

    private readonly List<Tile> _spots = new();
    private readonly List<Tile> _stubs = new();
    /// <summary>
    /// -1 means no map has been computed yet, so the first map shown always builds its spots.
    /// </summary>
    private int _shown = -1;

    /// <summary>Shows the layer for <paramref name="map"/>, or hides it when there is none.
    /// The spots are only recomputed when the map's export points change.</summary>
    public void Show(Map? map, Tuning tuning)
    {
        Visible = map is not null;
        // The stamp is reset so the next map shown is always recomputed.
        if (map is null) { _shown = -1; return; }
        // The stamp folds in each export point's position in list order. An equal stamp keeps the
        // spots from last time.
        int shown = 17;
        foreach (ExportPoint point in map.ExportPoints) shown = HashCode.Combine(shown, point.X, point.Y);
        if (shown == _shown) return;
        _shown = shown;
        _spots.Clear();
        _stubs.Clear();
        if (map.Border is { } border)
            for (int side = 0; side < 4; side++)
                foreach (int spot in border.Edges[side].Spots)
                    if (Borders.CanOpen(map, side, spot, tuning))
                        _spots.AddRange(Borders.PointAt(map, side, spot, ExportMode.Road).Stub());
        // The stubs of the export points that already exist.
        foreach (ExportPoint exit in map.ExportPoints) _stubs.AddRange(exit.Stub());
        QueueRedraw();
    }

    public override void _Draw()
    {
        int ts = 32;
        foreach (Tile t in _spots)
            DrawRect(new Rect2(t.X * ts, t.Y * ts, ts, ts), SpotColor);
        // Stubs are drawn after spots, so they paint over any spot that shares a tile.
        foreach (Tile t in _stubs)
            DrawRect(new Rect2(t.X * ts, t.Y * ts, ts, ts), StubColor);
    }
}
