using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

// The legs of a focused trip, drawn where they run: one line per leg, coloured by mode,
// over the stations and lots they touch. Here there is only geometry. Nothing is drawn
// unfocused.
public partial class RouteLayer : Node2D
{
    // One colour per mode, constant across map modes.
    static readonly Color[] ModeColors =
    {
        new Color(Color.Color8(240, 60, 200), 0.9f), // magenta
        new Color(Color.Color8(34, 221, 34), 0.9f), // green
        new Color(Color.Color8(255, 140, 26), 0.9f), // orange
        new Color(Color.Color8(51, 224, 208), 0.9f), // teal
        new Color(Color.Color8(30, 44, 120), 0.9f), // indigo
    };
    static readonly Color FocusColor = new(1, 1, 1, 1);

    const float RouteWidth = 4f;
    const float OutlineWidth = 2f;
    const float FocusWidth = 3f;

    Host.Mirror _mirror;
    public RouteFilter Filter { get; } = new();

    public RouteLayer()
    {
        Filter.Changed += QueueRedraw; // toggling a filter redraws even with unchanged pushes
    }

    public static Color ColorOf(RouteMode mode) => ModeColors[(int)mode];

    public void Refresh(Host.Mirror mirror, Host.MirrorChanges changes)
    {
        _mirror = mirror;
        if (changes.Full || changes.Routes || changes.Lots)
            QueueRedraw();
    }

    public override void _Draw()
    {
        var m = _mirror;
        if (m is null || m.Routes.Focus == RouteFocus.None)
            return;
        var view = m.Routes;
        // Each lot maps to the colour of the first leg that reached it; outlines are drawn after
        // all legs so they sit above the lines.
        var ends = new Dictionary<Lot, Color>();
        foreach (var leg in view.Legs)
            if (Filter.Shows(leg))
                DrawLeg(m, leg, ColorOf(leg.Mode), ends);
        const float tile = 32f;
        foreach (var (lot, color) in ends)
            DrawOutline(lot, color, OutlineWidth);
        // The focused tile is outlined by its lot when one stands there, else as a single tile
        // square.
        var focused = m.LotAt(view.Tile);
        if (focused is not null)
            DrawOutline(focused, FocusColor, FocusWidth);
        else
            DrawRect(new Rect2(
                new Vector2(view.Tile % m.Width, view.Tile / m.Width) * tile,
                new Vector2(tile, tile)),
                FocusColor, false, FocusWidth);
    }

    // One leg as a polyline: its start end, each tile in between, its far end — an end
    // being a station's centre for a building end, else the lot standing there, else
    // nothing.
    void DrawLeg(Host.Mirror m, RouteLeg leg, Color color, Dictionary<Lot, Color> ends)
    {
        // A leg with no tiles is skipped even when both of its ends are known.
        if (leg.Tiles.Length == 0)
            return;
        var points = new List<Vector2>();
        AddEnd(m, leg.From, color, ends, points);
        foreach (int tile in leg.Tiles)
            points.Add(Center(m, tile));
        AddEnd(m, leg.To, color, ends, points);
        // A lone point cannot form a polyline.
        if (points.Count >= 2)
            DrawPolyline(points.ToArray(), color, RouteWidth);
    }

    static void AddEnd(Host.Mirror m, LegEnd end, Color color,
        Dictionary<Lot, Color> ends, List<Vector2> points)
    {
        // A negative At means the leg has no end on this side.
        if (end.At < 0)
            return;
        if (end.Building)
        {
            var station = StationCenter(m, end.Id);
            // With no matching station the end is dropped and the leg draws from its tiles alone.
            if (station is { } at)
                points.Add(at);
            return;
        }
        var standing = LotAt(m, end.Id, end.At);
        if (standing is not null)
        {
            points.Add(Center(standing));
            ends.TryAdd(standing, color); // outlined once, in its first leg's colour
        }
    }

    // Outlined from the placement itself.
    void DrawOutline(Lot lot, Color color, float width)
    {
        // The outline is in tile units and is scaled to pixels below; the first corner is repeated
        // to close the loop.
        var o = lot.Placement.Outline();
        var center = new Vector2((float)o.CenterX, (float)o.CenterY);
        var along = new Vector2((float)o.AlongX, (float)o.AlongY) * (float)o.HalfAlong;
        var back = new Vector2((float)o.BackX, (float)o.BackY) * (float)o.HalfBack;
        var tile = 32f;
        Vector2[] corners =
        {
            center - along - back,
            center + along - back,
            center + along + back,
            center - along + back,
            center - along - back,
        };
        for (int i = 0; i < corners.Length; i++)
            corners[i] *= tile;
        DrawPolyline(corners, color, width);
    }

    // The lot at a tile, only while it is still the one the leg named.
    static Lot LotAt(Host.Mirror m, ushort id, int at)
    {
        // A tile now held by a different lot yields null, so a stale leg end is neither linked nor
        // outlined.
        if (at < 0 || at >= m.TileCount || m.LotAt(at) is not { } lot || lot.Id != id)
            return null;
        return lot;
    }

    // The centre of a station's footprint, or null when no station with a platform has
    // this id.
    public static Vector2? StationCenter(Host.Mirror m, ushort id)
    {
        if (m.Buildings.FirstOrDefault(b => b.Id == id && Stations.HasPlatform(b)) is not { } b)
            return null;
        const float tile = 32f;
        // Footprint centre in tiles, scaled to pixels: X = 10, W = 3 gives 11.5 tiles, which is
        // 368 px.
        return new Vector2(b.X + b.W / 2f, b.Y + b.H / 2f) * tile;
    }

    static Vector2 Center(Host.Mirror m, int i) =>
        (new Vector2(i % m.Width, i / m.Width) + new Vector2(0.5f, 0.5f)) * 32f;

    public static Vector2 Center(Lot lot)
    {
        var o = lot.Placement.Outline();
        return new Vector2((float)o.CenterX, (float)o.CenterY) * 32f;
    }
}
