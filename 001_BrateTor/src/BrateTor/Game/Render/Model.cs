using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace BrateTor.Game.Render;

/// <summary>
/// A town made of faceted, shaded polygons — low-poly 3D built from flat faces.
/// Roofs and toppings are built from the same polygons as the walls.
///
/// A parapet frames a flat roof with a lip. A hip runs all four slopes to a ridge;
/// a mansard runs a slope up to a flat deck; a gable has two slopes and two
/// triangular ends. Pieces nest; <see cref="Faces"/> is the flat list of everything.
/// </summary>
public sealed class Model
{
    /// <summary>How opaque the model is.</summary>
    public float Fade { get; set; }

    public bool OnRoad(float x, float y)
    {
        foreach (var (origin, dir, gap) in RoadCorners)
        {
            var o = origin;
            var d = dir;
            // A point counts when its projection along dir, measured from origin, is below gap.
            // With origin (0,0), dir (1,0) and gap 5, the point (3,10) gives 3 and is on the road,
            // and so is any point behind origin. Dir is not normalised here, so gap is in units of
            // its length.
            if ((x - o.X) * d.X + (y - o.Y) * d.Y < gap) return true;
        }
        // With no road corners, nothing is on the road.
        return false;
    }

    private int _pieces, _piece;

    /// <summary>Everything added by the body is one piece. Nests.</summary>
    public IDisposable Piece()
    {
        var outer = _piece;
        // Ids only ever increase, so each piece gets a unique id starting at 1, and 0 means "in no
        // piece". Faces take whichever id is current when they are added.
        _piece = ++_pieces;
        return new EndPiece(this, outer);
    }

    private sealed class EndPiece : IDisposable
    {
        private readonly Model _model;
        private readonly int _outer;

        public EndPiece(Model model, int outer)
        {
            _model = model;
            _outer = outer;
        }

        public void Dispose()
        {
            // This restores the id that was current when the piece opened. Nested pieces must
            // therefore be disposed innermost first, as using blocks do, or later faces are filed
            // under the wrong piece.
            _model._piece = _outer;
        }
    }

    /// <summary>One flat polygon — the unit every other shape is made of.</summary>
    public readonly record struct Face(
        Vector3[] Points,
        Material Material,
        bool TwoSided,
        int Piece = 0)
    {
        /// <summary>Resting on the ground itself.</summary>
        public bool OnGround => Points.All(p => p.Z <= GroundTop);
    }

    /// <summary>A rounded lump of foliage, optionally rooted in the ground.</summary>
    public readonly record struct Blob(
        System.Numerics.Vector3 Center,
        float RadiusX,
        float RadiusZ,
        Rgb Color,
        int Seed,
        System.Numerics.Vector2? Root = null);

    /// <summary>An axis-aligned volume that blocks movement.</summary>
    public readonly record struct Solid(
        float X0,
        float X1,
        float Y0,
        float Y1,
        float Z0,
        float Z1);

    /// <summary>
    /// Faces with every point at or below this height count as on the ground.
    /// </summary>
    private const float GroundTop = 0.5f;

    public List<Face> Faces { get; } = [];
    public List<Blob> Blobs { get; } = [];
    public List<Solid> Solids { get; } = [];
    public List<(System.Numerics.Vector3 Center, float Radius)> Spheres { get; } = [];
    public List<(System.Numerics.Vector3 At, float Half)> Vents { get; } = [];
    public List<(System.Numerics.Vector3 At, float Size)> Canopies { get; } = [];
    public List<(System.Numerics.Vector2 Origin, System.Numerics.Vector2 Dir, float Gap)> RoadCorners { get; } = [];

    public void Poly(Material material, params Vector3[] points)
    {
        Faces.Add(new Face(points, material, TwoSided: false, Piece: _piece));
    }

    /// <summary>A flat rectangle — a path, a lot, a square.</summary>
    public void Ground(float x0, float y0, float x1, float y1, Material material, float z = 0f)
    {
        Poly(material,
            new Vector3(x0, y0, z), new Vector3(x1, y0, z),
            new Vector3(x1, y1, z), new Vector3(x0, y1, z));
    }

    /// <summary>
    /// An upright box. Corners run counter-clockwise seen from outside, so face normals point out.
    /// Only <paramref name="casts"/> walls block movement.
    /// </summary>
    public void Box(float x0, float y0, float x1, float y1, float z0, float z1,
        Material[] walls, Material? top = null, bool casts = true)
    {
        // The walls go in the order y0 side, x1 side, y1 side, x0 side, so the array needs at
        // least four entries.
        Poly(walls[0], new(x0, y0, z0), new(x1, y0, z0), new(x1, y0, z1), new(x0, y0, z1));
        Poly(walls[1], new(x1, y0, z0), new(x1, y1, z0), new(x1, y1, z1), new(x1, y0, z1));
        Poly(walls[2], new(x1, y1, z0), new(x0, y1, z0), new(x0, y1, z1), new(x1, y1, z1));
        Poly(walls[3], new(x0, y1, z0), new(x0, y0, z0), new(x0, y0, z1), new(x0, y1, z1));

        if (top is not null)
        {
            Ground(x0, y0, x1, y1, top, z1);
        }

        if (casts)
        {
            Solids.Add(new Solid(x0, x1, y0, y1, z0, z1));
        }
    }

    public void Box(float x0, float y0, float x1, float y1, float z0, float z1,
        Material walls, Material? top = null, bool casts = true)
        => Box(x0, y0, x1, y1, z0, z1, [walls, walls, walls, walls], top, casts);

    /// <summary>
    /// A flat roof with a lip — an upstand ringing the slab, capped by four
    /// slivers, with the roof material filling the middle.
    /// </summary>
    public void Parapet(float x0, float y0, float x1, float y1, float z,
        Rgb color, Material roof, float rise = 2.5f, float width = 1.5f)
    {
        // The lip itself: pictured, but it does not block movement.
        Box(x0, y0, x1, y1, z, z + rise, Materials.Flat(color), top: null, casts: false);

        // The cap on the lip is a lighter tone of the lip colour: four slivers
        // around the inside, with the roof material in the middle.
        var slab = Materials.Flat(color.Tone(1.08f));
        var top = z + rise;

        // The x-running slivers span the full width and the y-running ones the full depth, so the
        // four corners are covered twice.
        Ground(x0, y0, x1, y0 + width, slab, top);
        Ground(x0, y1 - width, x1, y1, slab, top);
        Ground(x0, y0, x0 + width, y1, slab, top);
        Ground(x1 - width, y0, x1, y1, slab, top);
        // The deck sits GroundTop above the slab base, below the cap. It has area only while each
        // side is longer than twice the width.
        Ground(x0 + width, y0 + width, x1 - width, y1 - width, roof, z + GroundTop);
    }

    /// <summary>A four-sided roof that comes to a ridge on the longer axis.</summary>
    public void Hip(float x0, float y0, float x1, float y1, float z, float rise,
        Material material, float overhang = 2f)
    {
        // The overhang is applied first, so the ridge, the slopes and the blocking volume all use
        // the widened footprint.
        x0 -= overhang; y0 -= overhang; x1 += overhang; y1 += overhang;
        var cx = (x0 + x1) / 2;
        var cy = (y0 + y1) / 2;
        var peakZ = z + rise;

        if (x1 - x0 >= y1 - y0)
        {
            // The ridge runs along the longer axis and stops half the shorter side from each end,
            // so the hip ends slope at 45 degrees in plan. On a 20 by 10 footprint with cx 10, the
            // ridge runs from x 5 to 15. On a square both ridge points coincide.
            var ridge0 = new Vector3(cx - (x1 - x0) / 2 + (y1 - y0) / 2, cy, peakZ);
            var ridge1 = new Vector3(cx + (x1 - x0) / 2 - (y1 - y0) / 2, cy, peakZ);
            Poly(material, new(x0, y0, z), new(x1, y0, z), ridge1, ridge0);
            Poly(material, new(x1, y0, z), new(x1, y1, z), ridge1);
            Poly(material, new(x1, y1, z), new(x0, y1, z), ridge0, ridge1);
            Poly(material, new(x0, y1, z), new(x0, y0, z), ridge0);
        }
        else
        {
            var ridge0 = new Vector3(cx, cy - (y1 - y0) / 2 + (x1 - x0) / 2, peakZ);
            var ridge1 = new Vector3(cx, cy + (y1 - y0) / 2 - (x1 - x0) / 2, peakZ);
            Poly(material, new(x0, y0, z), new(x1, y0, z), ridge0);
            Poly(material, new(x1, y0, z), new(x1, y1, z), ridge1, ridge0);
            Poly(material, new(x1, y1, z), new(x0, y1, z), ridge1);
            Poly(material, new(x0, y1, z), new(x0, y0, z), ridge0, ridge1);
        }

        // The blocking volume is 3 inside the overhung edges and reaches 60% of the rise. With the
        // default overhang of 2, that sits 1 inside the walls. Spans of 6 or less after overhang
        // give X0 at or above X1.
        Solids.Add(new Solid(x0 + 3, x1 - 3, y0 + 3, y1 - 3, z, z + rise * 0.6f));
    }

    /// <summary>
    /// A mansard roof: a slope from the eaves to a break line, then a flat deck
    /// inside it. The slopes wear one material and the deck another.
    /// </summary>
    public void Mansard(float x0, float y0, float x1, float y1, float z, float rise,
        float inset, Material material, Material roof, float overhang = 0.5f)
    {
        var o = overhang;
        var breakZ = z + rise;

        var e00 = new Vector3(x0 - o, y0 - o, z);
        var e10 = new Vector3(x1 + o, y0 - o, z);
        var e11 = new Vector3(x1 + o, y1 + o, z);
        var e01 = new Vector3(x0 - o, y1 + o, z);
        // The eaves are pushed out by the overhang, but the break line is inset from the unwidened
        // edges. The inset must stay under half the shorter side, or the deck turns inside out.
        var b00 = new Vector3(x0 + inset, y0 + inset, breakZ);
        var b10 = new Vector3(x1 - inset, y0 + inset, breakZ);
        var b11 = new Vector3(x1 - inset, y1 - inset, breakZ);
        var b01 = new Vector3(x0 + inset, y1 - inset, breakZ);

        Poly(material, e00, e10, b10, b00);
        Poly(material, e10, e11, b11, b10);
        Poly(material, e11, e01, b01, b11);
        Poly(material, e01, e00, b00, b01);
        Ground(x0 + inset, y0 + inset, x1 - inset, y1 - inset, roof, breakZ);

        // Only the wall footprint up to the break line blocks, with no overhang and no deck height
        // above it.
        Solids.Add(new Solid(x0, x1, y0, y1, z, breakZ));
    }

    /// <summary>
    /// A pitched roof: two planes leaning out from a ridge along the chosen
    /// axis, and two triangular gables at the ends. The slopes take the roof
    /// material and the ends take the end material.
    /// </summary>
    public void Gable(float x0, float y0, float x1, float y1, float z, float rise,
        Material material, Material end, bool alongX, float overhang = 2f)
    {
        var ridgeZ = z + rise;
        var o = overhang;

        if (alongX)
        {
            var cy = (y0 + y1) / 2;
            Poly(material, new(x0 - o, y0 - o, z), new(x1 + o, y0 - o, z),
                new(x1 + o, cy, ridgeZ), new(x0 - o, cy, ridgeZ));
            Poly(material, new(x1 + o, y1 + o, z), new(x0 - o, y1 + o, z),
                new(x0 - o, cy, ridgeZ), new(x1 + o, cy, ridgeZ));
            // The gable ends use the unwidened wall lines, so they sit under the overhanging
            // slopes.
            Poly(end, new(x1, y0, z), new(x1, y1, z), new(x1, cy, ridgeZ));
            Poly(end, new(x0, y1, z), new(x0, y0, z), new(x0, cy, ridgeZ));
        }
        else
        {
            var cx = (x0 + x1) / 2;
            Poly(material, new(x1 + o, y0 - o, z), new(x1 + o, y1 + o, z),
                new(cx, y1 + o, ridgeZ), new(cx, y0 - o, ridgeZ));
            Poly(material, new(x0 - o, y1 + o, z), new(x0 - o, y0 - o, z),
                new(cx, y0 - o, ridgeZ), new(cx, y1 + o, ridgeZ));
            Poly(end, new(x0, y0, z), new(x1, y0, z), new(cx, y0, ridgeZ));
            Poly(end, new(x1, y1, z), new(x0, y1, z), new(cx, y1, ridgeZ));
        }

        // The blocking volume covers the walls' footprint to 55% of the rise.
        Solids.Add(new Solid(x0, x1, y0, y1, z, z + rise * 0.55f));
    }

    /// <summary>
    /// A see-through wire fence on a straight run from (x0, y0) to (x1, y1), standing from
    /// <paramref name="z"/> to z + <paramref name="height"/>: an upright wire every
    /// <paramref name="panel"/> or so along the run, and wires along it at the foot, the middle and
    /// the top. Each wire is a thin two-sided strip, so what stands behind the fence shows between them.
    /// </summary>
    public void Fence(float x0, float y0, float x1, float y1, float z, float panel, float height, Material material)
    {
        var from = new Vector2(x0, y0);
        var run = new Vector2(x1 - x0, y1 - y0);
        float length = run.Length();
        if (length < 1e-4f) return;
        var half = run / length * 0.06f;
        // Whole panels: the run splits into the nearest whole number of them, so wires stand at both ends.
        int count = Math.Max(1, (int)MathF.Round(length / panel));
        for (int i = 0; i <= count; i++)
        {
            var at = from + run * i / count;
            Faces.Add(new Face([new(at - half, z), new(at + half, z), new(at + half, z + height), new(at - half, z + height)],
                material, TwoSided: true, Piece: _piece));
        }
        foreach (float wire in new[] { z, z + (height / 2), z + height - 0.12f })
        {
            Faces.Add(new Face([new(x0, y0, wire), new(x1, y1, wire), new(x1, y1, wire + 0.12f), new(x0, y0, wire + 0.12f)],
                material, TwoSided: true, Piece: _piece));
        }
    }

    /// <summary>
    /// A faceted cylinder, roughly circular in plan.
    /// </summary>
    public void Cylinder(float x, float y, float r, float z0, float z1,
        Material material, Material? top = null, int sides = 12, bool casts = true)
    {
        var rim = new Vector2[sides];

        for (var i = 0; i < sides; i++)
        {
            rim[i] = new Vector2(
                x + r * MathF.Cos(MathF.Tau * i / sides),
                y + r * MathF.Sin(MathF.Tau * i / sides));
        }

        for (var i = 0; i < sides; i++)
        {
            var a = rim[i];
            var b = rim[(i + 1) % sides];
            Poly(material, new Vector3(a, z0), new Vector3(b, z0), new Vector3(b, z1), new Vector3(a, z1));
        }

        if (top is not null)
        {
            // The rim runs counter-clockwise seen from above, so the cap faces up.
            Poly(top, rim.Select(p => new Vector3(p, z1)).ToArray());
        }

        if (casts)
        {
            // The blocking volume is a square of half-side 0.8r, not the faceted rim.
            Solids.Add(new Solid(x - r * 0.8f, x + r * 0.8f, y - r * 0.8f, y + r * 0.8f, z0, z1));
        }
    }

    /// <summary>
    /// A stepped half-sphere cap. The footprint shrinks by ring, so the
    /// read is a dome rather than a bucket, but every piece remains a face.
    /// </summary>
    public void Dome(float x, float y, float r, float z0, float rise, Material material,
        int rings = 6, int sides = 12)
    {
        for (var ring = 0; ring < rings; ring++)
        {
            // Ring angles run from 0 to 90 degrees, with the radius following cos and the height
            // following sin. With 6 rings, the first spans 0 to 15 degrees.
            var a0 = MathF.PI / 2 * ring / rings;
            var a1 = MathF.PI / 2 * (ring + 1) / rings;
            var r0 = r * MathF.Cos(a0);
            // The top ring's radius is held at 0.2, since cos of 90 degrees is about 0. The top is
            // left open.
            var r1 = Math.Max(r * MathF.Cos(a1), 0.2f);
            var z0r = z0 + rise * MathF.Sin(a0);
            var z1r = z0 + rise * MathF.Sin(a1);

            for (var i = 0; i < sides; i++)
            {
                var c0 = MathF.Cos(MathF.Tau * i / sides);
                var s0 = MathF.Sin(MathF.Tau * i / sides);
                var c1 = MathF.Cos(MathF.Tau * (i + 1) / sides);
                var s1 = MathF.Sin(MathF.Tau * (i + 1) / sides);

                Poly(
                    material,
                    new Vector3(x + r0 * c0, y + r0 * s0, z0r),
                    new Vector3(x + r0 * c1, y + r0 * s1, z0r),
                    new Vector3(x + r1 * c1, y + r1 * s1, z1r),
                    new Vector3(x + r1 * c0, y + r1 * s0, z1r));
            }
        }

        // The blocking volume is a square of half-side 0.7r reaching 70% of the rise.
        Solids.Add(new Solid(x - r * 0.7f, x + r * 0.7f, y - r * 0.7f, y + r * 0.7f, z0, z0 + rise * 0.7f));
    }

    /// <summary>
    /// A deciduous tree: a thin trunk and two overlapping lumpy blobs for
    /// canopy.
    /// </summary>
    public void Tree(float x, float y, float r = 6f, float h = 9f, int seed = 0,
        Rgb? color = null)
    {
        var leaf = color ?? Palette.Leaf;

        // The trunk is 1.6 across and never blocks. Blocking for the tree comes from the sphere
        // instead.
        Box(
            x - 0.8f, y - 0.8f, x + 0.8f, y + 0.8f, 0f, h,
            Materials.Flat(Palette.Trunk),
            casts: false);

        // Both blobs are rooted at the trunk base.
        Blobs.Add(new Blob(new Vector3(x, y, h + r * 0.75f), r, r * 0.9f, leaf, seed, new Vector2(x, y)));
        Blobs.Add(new Blob(new Vector3(x + r * 0.45f, y - r * 0.25f, h + r * 0.45f), r * 0.62f, r * 0.6f, leaf.Tone(0.92f), seed + 1, new Vector2(x, y)));

        // The blocking sphere is centred 0.7r above the trunk top, with a radius of 0.9r.
        Spheres.Add((new Vector3(x, y, h + r * 0.7f), r * 0.9f));
    }

    public void Shrub(float x, float y, float r = 2.5f, int seed = 0, Rgb? color = null)
    {
        // A shrub has no root and adds no blocking volume or sphere.
        Blobs.Add(new Blob(new Vector3(x, y, r * 0.7f), r, r * 0.8f, color ?? Palette.Shrub, seed));
    }
}
