using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>
/// Marks every front still waiting on its road: a garden lot that faces none, or a facing
/// building without road access. Redrawn only when the set changes.
/// </summary>
public partial class SiteFronts : Node2D
{
    private const int T = 32;

    private readonly List<(Rect Footprint, Facing Facing)> _fronts = new();
    /// <summary>
    /// Hash of the fronts last drawn. -1 means nothing is shown, so the first set after hiding
    /// always redraws.
    /// </summary>
    private int _shown = -1;

    /// <summary>Hidden without a mirror; otherwise collects the unserved fronts and redraws when they change.</summary>
    public void Show(Mirror? mirror)
    {
        Visible = mirror is not null;
        if (mirror is null) { _shown = -1; return; }
        Map map = mirror.Map;
        var fronts = new List<(Rect, Facing)>();
        foreach (Lot l in mirror.Lots.All)
            if (l.Zone == Zone.Site && !l.Placement.IsDiagonal && !RoadAccessPass.FacesRoad(map, l))
                fronts.Add((new Rect(l.X, l.Y, l.W, l.H), l.Facing));
        foreach (Building b in mirror.Buildings)
            if (Catalog.Faces(b.Kind) && !(b.Kind == BuildingKind.TrailHead
                    ? TrailHeads.HasRoad(map, b)
                    : Plants.SideRoads(map, b).Any()))
                fronts.Add((b.Footprint, b.Facing));
        int hash = 17;
        // The hash depends on order, so the same fronts listed in another order count as a change
        // and redraw.
        foreach ((Rect f, Facing face) in fronts) hash = System.HashCode.Combine(hash, f, face);
        if (hash == _shown) return;
        _shown = hash;
        _fronts.Clear();
        _fronts.AddRange(fronts);
        QueueRedraw();
    }

    public override void _Draw()
    {
        foreach ((Rect f, Facing face) in _fronts)
            ToolPreview.DrawFront(this, new Vector2(f.X, f.Y) * T, new Vector2(f.X + f.W, f.Y + f.H) * T, face);
    }
}
