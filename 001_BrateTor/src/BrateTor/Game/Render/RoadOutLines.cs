using System;
using System.Collections.Generic;
using Godot;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

// The roads that lead somewhere against the ones that do not: two colours of the same
// white line, drawn over the map.
// One _Draw for the whole graph, not one node per tile.
public partial class RoadOutLines : Node2D
{
    /// <summary>
    /// Roads that lead out are drawn translucent and the rest fully opaque, so the dead-end network
    /// stands out.
    /// </summary>
    static readonly Color ConnectedLine = new("#ffffff8c");
    static readonly Color DisconnectedLine = new("#ffffff");
    const float LineWidth = 2.5f;

    Host.Mirror _mirror;

    // The drawing is only redone while it is up; Show(true) draws it, and every change
    // after that is Refresh's.
    public void Refresh(Host.Mirror mirror, Host.MirrorChanges changes)
    {
        _mirror = mirror;
        // A hidden layer skips redraws entirely; Show(true) catches up with whatever changed
        // meanwhile.
        if (Visible &&
            (changes.Full || changes.Network.Count + changes.RoadAccess.Count > 0))
            QueueRedraw();
    }

    public void Show(bool on)
    {
        Visible = on;
        if (on) QueueRedraw();
    }

    public override void _Draw()
    {
        var m = _mirror;
        if (m is null) return;
        var map = m.Map;
        // Each linked road pair goes into one of two line lists, by whether its tile leads
        // out, and each list draws in one call. A pair is added once, from its lower tile
        // index.
        bool[] access = RoadAccessPass.LeadingOut(map);
        var connected = new List<Vector2>();
        var disconnected = new List<Vector2>();
        const float tile = 32f;
        var centre = new Vector2(0.5f, 0.5f);
        // Tile index to grid position: on a 64-wide map, i = 70 is (6, 1).
        for (int i = 0; i < map.TileCount; i++)
        {
            int tx = i % map.Width, ty = i / map.Width;
            for (int d = 0; d < 8; d++)
            {
                if (!Roads.Linked(map, tx, ty, d)) continue;
                int nx = tx + Roads.Dx[d], ny = ty + Roads.Dy[d];
                if (map.Index(nx, ny) < i) continue; // the other end's half
                var line = access[i] ? connected : disconnected;
                // DrawMultiline reads the list as consecutive point pairs, so each link must add
                // exactly two points.
                line.Add((new Vector2(tx, ty) + centre) * tile);
                line.Add((new Vector2(nx, ny) + centre) * tile);
            }
        }
        // Disconnected lines go first, so where the two overlap the connected colour lies on top.
        if (disconnected.Count > 0) DrawMultiline(
            new ReadOnlySpan<Vector2>(disconnected.ToArray()), DisconnectedLine, LineWidth);
        if (connected.Count > 0) DrawMultiline(
            new ReadOnlySpan<Vector2>(connected.ToArray()), ConnectedLine, LineWidth);
    }
}
