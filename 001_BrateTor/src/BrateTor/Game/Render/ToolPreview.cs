using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>Transient stamp highlight for tools with a footprint. Each tile is coloured by
/// its <see cref="TileCheck"/>. It can also show a facing mark, zone arrows, an outline,
/// density dots and a label with the cost.</summary>
public partial class ToolPreview : Node2D
{
    private static readonly Color OkColor = new(1f, 1f, 1f, 0.45f);
    private static readonly Color SkipColor = new(0f, 0f, 0f, 0.2f);
    private static readonly Color BlockedColor = new(0.95f, 0.15f, 0.15f, 0.5f);
    private static readonly Color GradedColor = new(1f, 0.6f, 0.1f, 0.45f);
    private static readonly Color FrontColor = new(1f, 1f, 1f, 0.9f);
    private static readonly Color ReachTileColor = new(1f, 0.85f, 0.25f, 0.3f);
    private static readonly Color ReleaseColor = new(0f, 0f, 0f, 0.3f);
    private static readonly Color DotColor = new(1f, 1f, 1f, 0.8f);

    public required HeightField Heights { get; init; }
    /// <summary>Sibling layer that shows the ghost.</summary>
    public required GhostLayer Ghost { get; init; }
    /// <summary>Sibling layer that shows the drag command.</summary>
    public required DragGhost DragGhost { get; init; }
    private IReadOnlyList<(Tile, TileCheck)> _tiles = Array.Empty<(Tile, TileCheck)>();
    private IReadOnlyList<ZoneArrow> _arrows = Array.Empty<ZoneArrow>();
    private IReadOnlyList<Tile> _graded = Array.Empty<Tile>();
    private Color _ok = OkColor;
    private Facing? _front;
    private SiteReach? _reach;
    private Diamond? _outline;
    private Density _dots;
    private PreviewLabel _label = null!;

    public override void _Ready()
    {
        _label = new PreviewLabel { Name = "Label", Heights = Heights, ZIndex = 1 };
        AddChild(_label);
    }

    /// <summary>
    /// <paramref name="zone"/> tints the OK tiles with the zone's colour when it is a zoning
    /// brush; any other kind keeps the plain OK colour.
    /// </summary>
    public void Show(IReadOnlyList<(Tile Tile, TileCheck)> tiles, string label, bool ok, Vector2 cursor,
        Facing? front = null, IReadOnlyList<ZoneArrow>? arrows = null, SiteReach? reach = null,
        Diamond? outline = null, IReadOnlyList<Tile>? graded = null, Ghost? ghost = null, Command? drag = null,
        Density dots = Density.None, Zone zone = Zone.None)
    {
        // A zoning brush keeps the OK alpha, so the zone colour tints the terrain without hiding
        // it.
        _ok = (zone is Zone.Office or Zone.Site or Zone.Housing or Zone.Retail or Zone.Manufacturing) ? TileAtlas.ColorOf(zone) with { A = OkColor.A } : OkColor;
        Ghost.Show(ghost);
        DragGhost.Show(drag, tiles, !ok);
        _tiles = tiles; _graded = graded ?? Array.Empty<Tile>(); _reach = reach; _outline = outline; _dots = dots; _front = front; _arrows = arrows ?? Array.Empty<ZoneArrow>(); _label.Text = label;
        _label.Ok = ok; _label.Cursor = cursor; _label.QueueRedraw();
        QueueRedraw();
    }

    public void Clear()
    {
        Ghost.Show(null);
        DragGhost.Show(null, Array.Empty<(Tile, TileCheck)>(), false);
        // The ghosts are always cleared, but when nothing is shown the redraw is skipped.
        if (_tiles.Count == 0 && _label.Text is null) return;
        _tiles = Array.Empty<(Tile, TileCheck)>();
        _arrows = Array.Empty<ZoneArrow>();
        _graded = Array.Empty<Tile>(); _reach = null; _outline = null; _dots = Density.None;
        _label.Text = null; _label.QueueRedraw();
        QueueRedraw();
    }

    public override void _Draw()
    {
        int ts = 32;
        // Later draws paint over earlier ones: reach, graded, tile checks, dots, the facing mark,
        // arrows, then the outline on top.
        if (_reach is { } reach) DrawReach(reach);
        foreach (Tile t in _graded)
            DrawRect(new Rect2(t.X * ts, t.Y * ts, ts, ts), GradedColor);
        foreach ((Tile t, TileCheck status) in _tiles)
        {
            Color c = status switch { TileCheck.Ok => _ok, TileCheck.Skip => SkipColor, _ => BlockedColor };
            DrawRect(new Rect2(t.X * ts, t.Y * ts, ts, ts), c);
        }
        if (_dots != Density.None) DrawDots();
        // The facing needs at least one tile, because Min and Max throw on an empty list and Clear
        // leaves the facing set.
        if (_front is { } front) { if (_tiles.Count > 0) DrawFront(front); }
        foreach (ZoneArrow a in _arrows) DrawArrow(a);
        if (_outline is { } outline) DrawOutline(outline);
    }

    /// <summary>
    /// The density dot pattern from TileAtlas, drawn on every OK tile.
    /// </summary>
    private void DrawDots()
    {
        int ts = 32;
        // The pattern is listed once here and then reused for every OK tile.
        List<Rect2I> dots = TileAtlas.DensityDots(_dots).ToList();
        foreach ((Tile t, TileCheck status) in _tiles)
            if (status == TileCheck.Ok)
                foreach (Rect2I dot in dots)
                    DrawRect(new Rect2(t.X * ts + dot.Position.X, t.Y * ts + dot.Position.Y, dot.Size.X, dot.Size.Y), DotColor);
    }

    private void DrawOutline(Diamond d)
    {
        int ts = 32;
        // Maps diamond coordinates to pixels as x = (u + v) / 2 and y = (u - v) / 2 in tiles. For
        // example, u = 2 and v = 0 give (1, 1), which is (32, 32) px.
        Vector2 At(float u, float v) => new Vector2(u + v, u - v) / 2f * ts;
        void Edge(float ua, float va, float ub, float vb)
        {
            // The edge is drawn as one segment per unit of its longer span, and always at least
            // one. For example, 0.5 to 3.5 gives 3 segments.
            int steps = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(ub - ua), Math.Abs(vb - va))));
            for (int i = 0; i < steps; i++)
                DrawLine(At(ua + (ub - ua) * i / steps, va + (vb - va) * i / steps),
                         At(ua + (ub - ua) * (i + 1) / steps, va + (vb - va) * (i + 1) / steps),
                         FrontColor, 2f);
        }
        // The outline's edges: top at u0 + 0.5, bottom at u1 + 1.5, left at v0 - 0.5, right at v1 + 0.5.
        float u0 = d.U0 + 0.5f, u1 = d.U1 + 1.5f, v0 = d.V0 - 0.5f, v1 = d.V1 + 0.5f;
        Edge(u0, v0, u1, v0);
        Edge(u1, v0, u1, v1);
        Edge(u1, v1, u0, v1);
        Edge(u0, v1, u0, v0);
    }

    /// <summary>
    /// The tiles a move would claim, then the tiles it would release.
    /// </summary>
    private void DrawReach(SiteReach reach)
    {
        int ts = 32;
        foreach (Tile t in reach.Claim) DrawRect(new Rect2(t.X * ts, t.Y * ts, ts, ts), ReachTileColor);
        foreach (Tile t in reach.Release) DrawRect(new Rect2(t.X * ts, t.Y * ts, ts, ts), ReleaseColor);
    }

    /// <summary>
    /// An arrowhead on a tile, pointing the way its facing steps.
    /// </summary>
    private void DrawArrow(ZoneArrow arrow)
    {
        int ts = 32;
        Vector2 center = (new Vector2(arrow.Tile.X, arrow.Tile.Y) + Vector2.One * 0.5f) * ts;
        (int dx, int dy) = Zoning.Step(arrow.Facing);
        // Normalizing keeps the tip at the same distance whatever length the step has.
        Vector2 dir = new Vector2(dx, dy).Normalized();
        Vector2 sideways = new Vector2(-dir.Y, dir.X);
        // The tip sits 14 px from the centre, inside the 16 px half tile. The wings sit 4.5 px
        // behind it and 8 px apart.
        Vector2 tip = center + dir * 14f;
        Vector2 wing = center + dir * 9.5f;
        DrawColoredPolygon(new[] { tip, wing + sideways * 4f, wing - sideways * 4f }, FrontColor);
    }

    /// <summary>
    /// The facing mark on the bounding box of the previewed tiles.
    /// </summary>
    private void DrawFront(Facing front)
    {
        int ts = 32;
        Vector2 low = new Vector2(_tiles.Min(t => t.Item1.X), _tiles.Min(t => t.Item1.Y)) * ts;
        // The +1 takes the box to the far edge of the last tile.
        Vector2 high = (new Vector2(_tiles.Max(t => t.Item1.X) + 1, _tiles.Max(t => t.Item1.Y) + 1)) * ts;
        DrawFront(this, low, high, front);
    }

    /// <summary>The same mark, from a footprint's low and high corners in world pixels.</summary>
    public static void DrawFront(CanvasItem canvas, Vector2 low, Vector2 high, Facing front)
    {
        int ts = 32;
        Vector2 mid = (low + high) / 2f, half = (high - low) / 2f;
        (Vector2 dir, Vector2 across, float runHalf, float width) = front switch
        {
            Facing.North => (Vector2.Up, Vector2.Right, half.Y, half.X),
            Facing.East => (Vector2.Right, Vector2.Down, half.X, half.Y),
            Facing.West => (Vector2.Left, Vector2.Down, half.X, half.Y),
            _ => (Vector2.Down, Vector2.Right, half.Y, half.X),
        };
        // This point lies at the middle of the box's edge on the facing side. Any facing other
        // than North, East or West is drawn as South.
        Vector2 point = mid + dir * runHalf;
        canvas.DrawLine(point - across * width, point + across * width, FrontColor, 3f);
        float r = ts * 0.45f;
        // With r = 14.4 px, the tip lies 21.6 px past the edge. The base is 2 px out and 28.8 px
        // wide.
        canvas.DrawColoredPolygon(new[] { point + dir * (r * 1.5f), point + dir * 2f + across * r, point + dir * 2f - across * r }, FrontColor);
    }
}
