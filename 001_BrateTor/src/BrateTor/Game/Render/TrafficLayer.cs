/*
 * Draws the cars simulated by the driving half of this class. Each _Draw places every car on its
 * road segment once, sorts the cars by the ground point the mesh projects, and draws them in that
 * order, so a car lower on the screen covers the ones above it. Each car becomes a shadow quad
 * plus boxes in one shared VehicleMesh, which is flushed to the canvas item once at the end. A
 * car's fade becomes its alpha, and its seed picks the body shape and the paint.
 */
using System;
using System.Collections.Generic;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

public partial class TrafficLayer : Node2D
{
    /// <summary>
    /// Built on the first draw that has cars, then reused and cleared every draw.
    /// </summary>
    VehicleMesh? _mesh;

    // The body colours; the seed picks one.
    static readonly Color[] Paints =
    [
        new(0.72f, 0.16f, 0.14f),
        new(0.18f, 0.32f, 0.62f),
        new(0.9f, 0.9f, 0.88f),
        new(0.66f, 0.68f, 0.7f),
        new(0.14f, 0.14f, 0.15f),
        new(0.2f, 0.4f, 0.28f),
        new(0.8f, 0.7f, 0.42f),
        new(0.45f, 0.14f, 0.18f),
        new(0.2f, 0.52f, 0.56f),
        new(0.42f, 0.42f, 0.44f),
        new(0.88f, 0.62f, 0.2f),
    ];
    static readonly Color Glass = new(0.16f, 0.2f, 0.26f);
    static readonly Color Cargo = new(0.86f, 0.86f, 0.84f);
    static readonly Color Shadow = new(0, 0, 0, 0.28f);

    enum PartLook
    {
        Body,
        Cabin,
        Cargo,
    }

    // One part of a vehicle: a box along its heading, Ahead out from center.
    readonly record struct Part(float Ahead, float Length, float Width, float Floor, float Top, PartLook Look);

    /// <summary>
    /// A painted body with a shorter glass cabin on top, running from the body's top at 2.4 up to
    /// 4.
    /// </summary>
    static readonly Part[] CarParts =
    [
        new(0f, 9f, 4.6f, 0.4f, 2.4f, PartLook.Body),
        new(-0.6f, 5f, 4f, 2.4f, 4f, PartLook.Cabin),
    ];

    /// <summary>
    /// A tall cargo box set behind centre and a lower cab ahead of it; together they span the
    /// truck's 13 length.
    /// </summary>
    static readonly Part[] TruckParts =
    [
        new(-1.8f, 9f, 5.2f, 0.6f, 6.5f, PartLook.Cargo),
        new(4.6f, 3.6f, 5f, 0.6f, 4.6f, PartLook.Body),
    ];

    readonly List<(float Depth, int Index)> _order = [];

    /// <summary>
    /// In is the heading onto the tile, so the entry edge is the opposite direction; a negative In
    /// passes -1 to AtEdge.
    /// </summary>
    static (Vector2 At, Vector2 Ahead) Place(Mirror m, Car c) =>
        RoadPath.Place(c.Tile, m.Width, c.In, c.Out, c.T,
            RoadPath.AtEdge(m, c.Tile, c.In >= 0 ? (c.In + 4) % 8 : -1, Lane),
            RoadPath.AtEdge(m, c.Tile, c.Out, Lane));

    public override void _Draw()
    {
        var m = _mirror;
        if (m is null || _cars.Count == 0) return;

        _mesh ??= new VehicleMesh { Heights = Heights };
        _mesh.View = View;
        _mesh.Raised = Raised;
        _mesh.Clear();
        _order.Clear();

        // Placed once rather than twice per car, and sorted by the ground point
        // the mesh projects.
        var placed = new (Vector2 At, Vector2 Ahead)[_cars.Count];
        for (int i = 0; i < _cars.Count; i++)
        {
            placed[i] = Place(m, _cars[i]);
            _order.Add((_mesh.OnGround(placed[i].At).Y, i));
        }
        // Ascending depth, so the cars nearest the bottom of the screen are drawn last.
        _order.Sort((p, q) => p.Depth.CompareTo(q.Depth));
        foreach (var (_, i) in _order)
            DrawCar(_cars[i], placed[i].At, placed[i].Ahead);
        _mesh.Flush(GetCanvasItem());
    }

    void DrawCar(Car c, Vector2 at, Vector2 ahead)
    {
        var mesh = _mesh!;
        var side = new Vector2(-ahead.Y, ahead.X);
        bool truck = c.Seed % TruckEvery == 0;
        var parts = truck ? TruckParts : CarParts;
        // The paint uses the seed's digits above the ones digit, which sets truck or car. For
        // example, seed 37 gives 3 % 11, the fourth paint.
        var paint = Paints[c.Seed / TruckEvery % Paints.Length];
        float alpha = c.Fade;
        float length = Length(c);

        var shadow = Shadow;
        shadow.A = Shadow.A * alpha;
        // The shadow is one unit longer than the body, 5.6 wide, and lies at height 0.
        mesh.Quad(mesh.Corners(at, ahead, side, length + 1, 5.6f, 0), shadow);

        // A truck's parts are drawn far to near, so the one lower on screen goes last.
        int first = truck && mesh.OnGround(at + ahead * parts[0].Ahead).Y > mesh.OnGround(at + ahead * parts[1].Ahead).Y ? 1 : 0;
        for (int j = 0; j < parts.Length; j++)
        {
            var part = parts[(first + j) % parts.Length];
            var centre = at + ahead * part.Ahead;
            var color = part.Look switch
            {
                PartLook.Cabin => Glass,
                PartLook.Cargo => Cargo,
                _ => paint,
            };
            color.A = alpha;
            mesh.Box(centre, ahead, part.Length, part.Width, part.Floor, part.Top, color, null);
            if (part.Look == PartLook.Cabin)
            {
                // The roof, in the body's colour over the glass.
                var roof = paint;
                roof.A = alpha;
                mesh.Quad(mesh.Corners(centre, ahead, side, part.Length * 0.8f, part.Width * 0.86f, part.Top), roof);
            }
        }
    }
}
