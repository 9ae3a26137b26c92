using System;
using System.Linq;
using System.Numerics;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>
/// Block models of the larger lots: the school and the work sites.
/// </summary>
public static partial class LotModels
{
    /// <summary>
    /// A flat polygon at height z. Its points are put in the same winding
    /// whichever way round they were given.
    /// </summary>
    static void FlatPoly(Model m, Material material, float z, params Vector2[] points)
    {
        // Twice the signed area by the shoelace sum; a negative sum means the points run
        // clockwise. For (0,0),(1,0),(0,1) the sum is 1 and the order is kept. Given the other way
        // round it is -1.
        var area = 0f;
        for (int i = 0; i < points.Length; i++)
        {
            var a = points[i];
            // The modulo wraps the last point back to the first, closing the polygon.
            var b = points[(i + 1) % points.Length];
            area += a.X * b.Y - b.X * a.Y;
        }
        static Vector3 At(Vector2 p, float z) => new(p.X, p.Y, z);

        var ordered = points.Select(p => At(p, z));
        // Only a negative sum reverses, so every polygon comes out counter-clockwise. A zero-area
        // input keeps its given order.
        m.Poly(material, (area < 0 ? ordered.Reverse() : ordered).ToArray());
    }

    static void Line(Model m, float x0, float y0, float x1, float y1)
    {
        // Raised a little off the grass it's painted over, so it never z-fights.
        m.Ground(x0, y0, x1, y1, Materials.Flat(Chalk), z: 0.4f);
    }

    static void Outline(Model m, float x0, float y0, float x1, float y1, float width)
    {
        // Each strip lies inside the rectangle and is width thick; the corners are covered twice.
        Line(m, x0, y0, x1, y0 + width);
        Line(m, x0, y1 - width, x1, y1);
        Line(m, x0, y0, x0 + width, y1);
        Line(m, x1 - width, y0, x1, y1);
    }

    static void Ring(Model m, float x, float y, float r, float width)
    {
        const int seg = 20;
        for (int i = 0; i < seg; i++)
        {
            var a0 = i * MathF.PI * 2 / seg;
            var a1 = (i + 1) * MathF.PI * 2 / seg;
            // The width is centred on r: r = 10 and width 1 give 9.5 to 10.5.
            float outerR = r + width / 2, innerR = r - width / 2;
            // At the same 0.4 height as Line, so rings and lines sit level.
            m.Poly(Materials.Flat(Chalk),
                new Vector3(x + MathF.Cos(a0) * outerR, y + MathF.Sin(a0) * outerR, 0.4f),
                new Vector3(x + MathF.Cos(a1) * outerR, y + MathF.Sin(a1) * outerR, 0.4f),
                new Vector3(x + MathF.Cos(a1) * innerR, y + MathF.Sin(a1) * innerR, 0.4f),
                new Vector3(x + MathF.Cos(a0) * innerR, y + MathF.Sin(a0) * innerR, 0.4f));
        }
    }

    public static Model School(float hx, float hy)
    {
        var m = new Model();
        Yard(m, new Site(hx, hy, 0, false, Ground.Plain, 1), Materials.Grass(Palette.Lawn));
        // The plan runs from -48 to 48 on each axis, so plan 48 lands on the lot's half size: with
        // hx = 24, X(42) is 21.
        BrickSchool(m, px => px * hx / 48f, py => py * hy / 48f);
        return m;
    }

    /// <summary>
    /// The school, laid out on a 96-by-96 plan scaled to the lot: a brick main
    /// block with two lower wings in front, an entrance hall, a tower over the
    /// middle, an extension behind, and the schoolyard with its paved lots,
    /// bus, flagpole, shrubs and trees.
    /// </summary>
    static void BrickSchool(Model m, Func<float, float> X, Func<float, float> Y)
    {
        var brick = Rgb.Hex(0xB4503A);
        var trim = Rgb.Hex(0xF2EDE0);
        var green = Rgb.Hex(0x3F7D5C);
        var roofMat = Materials.Shingles(green);

        // The main block under a green hip roof.
        var plinth = Materials.Stucco(trim.Tone(0.9f));
        var wall = Materials.Brick(brick);

        // A brick wall with its stucco plinth and a trim band under the eaves.
        Material Facade(float width, float height) =>
            Materials.Patch(Materials.Patch(wall, 0, width, 0, 3, plinth),
                0, width, height - 2.5f, height, Materials.Flat(trim));

        float x1 = X(-42), x0 = X(42);
        float yw = Y(2), yp = Y(22);
        // The facade is sized to the box, so its trim band falls in the top 2.5 of the 26-high
        // wall.
        m.Box(x1, yw, x0, yp, 0, 26, Facade(x0 - x1, 26), casts: true);
        m.Hip(x1, yw, x0, yp, 26, 11, roofMat, overhang: 2);

        // Two lower wings in front of the main block, each under its own hip roof.
        foreach (var (wx0, wx1) in new[] { (-42f, BenchY), (28f, 42f) })
        {
            float a = X(wx0), b = X(wx1);
            float wy = Y(-26);
            // Each wing runs 4 past the main block's front wall at yw, overlapping it.
            m.Box(a, wy, b, yw + 4, 0, 15.5f, Facade(b - a, 15.5f), casts: true);
            m.Hip(a, wy, b, yw + 4, 15.5f, 7, roofMat, overhang: 2);
        }

        // The paved lots south of the school: asphalt, with walks between.
        var asphalt = Materials.Asphalt(Palette.Tarmac, 0, ParkingAisle);
        m.Ground(X(PadY0), Y(-48), X(RailY), Y(-4), asphalt, z: SkatePadZ);
        m.Ground(X(14), Y(-48), X(24), Y(-4), asphalt, z: SkatePadZ);
        m.Ground(X(PadY0), Y(RailY), X(24), Y(-4), asphalt, z: SkatePadZ);
        m.Ground(X(BenchY), Y(-48), X(PadY0),
                 yw, Materials.Paving(Palette.Walk, 5), z: 0.4f);
        m.Ground(X(24), Y(-48), X(28),
                 yw, Materials.Paving(Palette.Walk, 5), z: 0.4f);
        m.Ground(X(PadY0), Y(-4), X(24),
                 yw, Materials.Paving(Palette.Walk, 5), z: 0.4f);

        // The school bus, parked in the lot.
        Bus(m, X(-19), Y(-33.5f));

        const float poleTop = 30f;
        // With a top of 30, the flag fills 21.5 to 30.
        Flagpole(m, X(6), Y(-40), poleTop);

        // A row of shrubs across the yard.
        for (float px = -10; px <= 10; px += 4)
            m.Shrub(X(px), Y(-16.5f), r: 1.8f, seed: (int)px + 40);

        m.Tree(X(-6), Y(-30), r: 5, h: 8, seed: 17);

        // The entrance hall in front of the main block: an arched doorway,
        // a board above it, and a round window in the gable.
        float west = X(-10), east = X(10), south = Y(-2);

        float width = east - west;
        var facade = Materials.Brick(brick);
        facade = Materials.Patch(
            facade, 0, width, 0, 3, plinth);
        facade = Materials.Arch(
            facade, width / 2, 0.5f, 6.5f, 15, new Material((u, v) => Rgb.Hex(0x1E2628)));
        facade = Materials.Patch(facade, width / 2 - 7, width / 2 + 7, PierAcross, 22, new Material((u, v) => Rgb.Hex(0x5A4632)));
        facade = Materials.Patch(facade, 0, width, 25.5f, 28, Materials.Flat(trim));
        // The four faces take the front first, then alternate the depth and width of the hall.
        m.Box(west, south, east, yw + 1, 0, 28,
            new[] { facade, Facade(yw - south, 26), Facade(width, 26), Facade(yw - south, 26) }, casts: true);
        m.Gable(west, south, east, yw + 6, 28, 9,
            roofMat,
            Materials.Disc(Materials.Flat(trim), width / 2, 4, 2, Rgb.Hex(0x3C5A6A)),
            alongX: false, overhang: 1.2f);

        // The tower over the middle of the main block, with an arched opening
        // in each face of its top storey.
        float yexhaust = (yw + yp) / 2;
        // The tower's x extents and its size are not passed through X or Y, so they stay the same
        // on any lot. Only its y centre, midway through the main block, follows the plan.
        m.Box(-4.5f, yexhaust - 4.5f, 4.5f, yexhaust + 4.5f, 32, 40, Materials.Flat(trim), Materials.Flat(trim), casts: true);
        // The arch is centred at u = 4, the middle of the 8-wide face.
        var skirt = Materials.Arch(Materials.Flat(trim), 4, 1, 2.4f, 6,
            new Material((u, v) => v < 4 && MathF.Abs(u - 2.4f) < 1.2f && v > 1 ? Rgb.Hex(0x7A6A3A) : Rgb.Hex(0x23262A)));
        // The top storey is inset 0.5 on each side of the 9-wide storey below it.
        m.Box(-4, yexhaust - 4, 4, yexhaust + 4, 40, 48, skirt, casts: true);
        // The cornice and the roof over the tower.
        m.Box(-5.1f, yexhaust - 5.1f, 5.1f, yexhaust + 5.1f, 48, 49.2f, Materials.Flat(trim), Materials.Flat(trim));
        // The roof starts at 49.2, the top of the cornice, which juts 1.1 past the storey under
        // it.
        m.Hip(-4.5f, yexhaust - 4.5f, 4.5f, yexhaust + 4.5f, 49.2f, 7, roofMat, overhang: 0.8f);

        // The extension behind the main block, lit by a row of high windows.
        float internalX0 = X(-18), internalX1 = X(18);
        float internalY0 = Y(44);
        var high = Materials.HighWindows(Materials.Brick(brick), 20, false, 6, 10, 7);
        m.Box(internalX0, yp, internalX1, internalY0, 0, 20, high, casts: true);
        m.Gable(internalX0, yp, internalX1, internalY0, 20, 7, roofMat, Materials.Brick(brick), false, 1.5f);

        // Shrubs along the front of the wings.
        foreach (float fx in new float[] { -39, -35, -31, 31, 35, 39 })
        {
            // The seed is the plan x, so each of the six shrubs differs.
            m.Shrub(X(fx), Y(-28.5f), r: 2, seed: (int)fx);
        }

        // Trees at the corners of the lot and beside the extension.
        foreach (var (gx, gy) in new[] { (-44f, -42f), (44f, -42f), (-36f, 32f), (-26f, 42f), (36f, 32f), (26f, 42f), (-44f, 44f), (44f, 44f) })
            m.Tree(X(gx), Y(gy), r: 6, h: 9, seed: (int)(gx * 3 + gy));
    }

    static void Flagpole(Model m, float x, float y, float top)
    {
        // The base runs from 0.4 to 1.6, and the staff starts on its top.
        m.Cylinder(x, y, RailTop, 0.4f, 1.6f, Materials.Stucco(Palette.Stone), Materials.Stucco(Palette.Stone));
        // The staff, and the flag at its top.
        m.Box(x - BowlFloor, y - BowlFloor, x + BowlFloor, y + BowlFloor, 1.6f, top,
            Materials.Flat(Rgb.Hex(0xD6D6D2)));
        var banner = new Material((u, v) => v > 3 && v < 5.5f ? Rgb.Hex(0xF2EFE2) : Rgb.Hex(0x2F5A94));
        // A single face 11 wide and 8.5 tall, west of the staff. It is two-sided since it has no
        // back.
        m.Faces.Add(new Model.Face(new[]
            {
                new Vector3(x - 11, y, top - 8.5f), new Vector3(x, y, top - 8.5f),
                new Vector3(x, y, top), new Vector3(x - 11, y, top)
            }, banner, TwoSided: true));
    }

    static void Bus(Model m, float x, float y)
    {
        // The piece stays open until the method returns, so all the bus's boxes fall within it.
        using var _ = m.Piece();
        var side = new Material((u, v) =>
        {
            if (v < 1.4f) return Rgb.Hex(0x2A2A2A);
            if (v > 4.5f && v < 8 && u % 3.2f > PipeFlat) return Rgb.Hex(0x34414A); // windows, a pillar between each
            if (v > 3.2f && v < 3.8f) return Rgb.Hex(0x2A2A2A); // the black stripe under the glass
            return BusYellow;
        });
        // The body ends where the hood begins, at y + PipeWall.
        m.Box(x - 3.2f, y - 13, x + 3.2f, y + PipeWall, 0.6f, 9.5f,
            side, Materials.Flat(BusRoof), casts: true);
        // The hood and bumper, lower than the body and the same yellow.
        m.Box(x - 3, y + PipeWall, x + 3, y + 14, 0.6f, 6,
            Materials.Flat(BusYellow), Materials.Flat(BusYellow.Tone(1.05f)));
        // The windscreen above the hood.
        m.Box(x - 2.6f, y + 10.1f, x + 2.6f, y + 10.2f, 6, 9, Materials.Flat(Rgb.Hex(0x34414A)));
    }

    static void Swings(Model m, float x, float y0, float y1)
    {
        using var _ = m.Piece();
        var red = Materials.Flat(PlayRed);
        foreach (var ay in new[] { y0, y1 }) // the two A-frames
        {
            // Each leg rises from 3 either side of x on the ground to meet the other at height 11.
            m.Poly(red, new Vector3(x - 3 - 0.4f, ay, 0), new Vector3(x - 3 + 0.4f, ay, 0),
                new Vector3(x + 0.4f, ay, 11), new Vector3(x - 0.4f, ay, 11));
            m.Poly(red, new Vector3(x + 3 - 0.4f, ay, 0), new Vector3(x + 3 + 0.4f, ay, 0),
                new Vector3(x + 0.4f, ay, 11), new Vector3(x - 0.4f, ay, 11));
            // These must follow both Poly calls, so that ^1 and ^2 are the two legs just added.
            m.Faces[^1] = m.Faces[^1] with { TwoSided = true };
            m.Faces[^2] = m.Faces[^2] with { TwoSided = true };
        }
        // The crossbar between the tops.
        m.Box(x - 0.4f, y0, x + 0.4f, y1, 10.2f, 11, Materials.Flat(PlayBlue));
        // Two rows of chain, forward and back.
        for (int i = 1; i <= 3; i++)
        {
            // Chains hang at the quarter points: for y0 = 0 and y1 = 12, at 3, 6 and 9.
            float y = y0 + (y1 - y0) * i / 4;
            // Each chain runs from the seat top at 3 to the crossbar's underside at 10.2.
            m.Box(x - 0.1f, y - 1.2f, x + 0.1f, y - 1.1f, 3, 10.2f, Materials.Flat(Rgb.Hex(0x3A4A42)));
            m.Box(x - 0.1f, y + 1.1f, x + 0.1f, y + 1.2f, 3, 10.2f, Materials.Flat(Rgb.Hex(0x3A4A42)));
            m.Box(x - 1f, y - 1.4f, x + 1f, y + 1.4f, 2.6f, 3, Materials.Flat(Rgb.Hex(0x263039)));
        }
    }

    /// <summary>Four plank tiers, each a step higher than the one in front.</summary>
    static void Bleachers(Model m, float x, float y0, float y1)
    {
        using var _ = m.Piece();
        var plank = Materials.Flat(Rgb.Hex(0xB5B8BC));
        // Tier i spans x - 1.6(i+1) to x - 1.6i at height 1.2(i+1), so the tiers climb toward -x.
        // The last one is 4.8 high.
        for (int i = 0; i < 4; i++)
            m.Box(x - 1.6f * (i + 1), y0, x - 1.6f * i, y1, 0, 1.2f * (i + 1),
                plank, Materials.Flat(Rgb.Hex(0xC9CCD0)));
    }

    static Material Infield(float hu, float hv, float bases) => new((u, v) =>
    {
        // v is flipped so positive Y points away from the plate into the field.
        var p = new Vector2(u - hu, hv - v); // off the plate, toward center
        float r = MathF.Sqrt(p.X * p.X + p.Y * p.Y);
        bool OnBase(Vector2 c) { var q = p - c; return MathF.Sqrt(q.X * q.X + q.Y * q.Y) < 1.7f; }
        // Checked first so the plate and bases paint over the lines and dirt. Each has radius 1.7,
        // at the corners of a square with side bases.
        if (OnBase(new(0, 0)) || OnBase(new(bases, 0)) || OnBase(new(bases, bases)) || OnBase(new(0, bases)))
            return Chalk; // the plate and the bases
        // The two foul lines run along the axes out to 2.6 times the base distance.
        if ((MathF.Abs(p.X) < 0.3f && p.Y > 0 || MathF.Abs(p.Y) < 0.3f && p.X > 0) && r < bases * 2.6f)
            return Chalk; // the foul lines
        // The inner square stays grass, 2.5 in from the base paths.
        bool grassInfield = p.X > 2.5f && p.Y > 2.5f && p.X < bases - 2.5f && p.Y < bases - 2.5f;
        // Dirt covers the quarter just past the foul lines out to 1.5 base lengths, plus a circle
        // of 2.6 round the plate.
        if (p.X > -1.8f && p.Y > -1.8f && r < bases * 1.5f && !grassInfield || r < 2.6f)
            return InfieldDirt.Tone(0.95f + Materials.Noise(MathF.Floor(u), MathF.Floor(v), 5) * 0.1f);
        // Diagonal bands along u + v, repeating every 8.
        return Palette.Lawn.Tone(System.Math.Abs((u + v) % 8 - 4) < 2 ? 1.04f : 0.98f);
    });

    /// <summary>Keeps a pattern's own integers small, whatever the site sits at.</summary>
    static float Mod(float a, float size) => a - size * MathF.Floor(a / size);

    /// <summary>A colour broken into cells of slightly varied tone.</summary>
    static Material Speckle(Rgb c, int seed, float cell = 2, float amount = 0.16f) => new((u, v) =>
        c.Tone(1 - amount / 2 + Materials.Noise(MathF.Floor(u / cell), MathF.Floor(v / cell), seed) * amount));

    /// <summary>Upright boards, darker at their joints.</summary>
    static Material Boarded(Rgb c, float width = 3.5f) => new((u, _) =>
        Mod(u, width) < 0.7f
            ? c.Tone(0.74f)
            : c.Tone(0.93f + Materials.Noise(MathF.Floor(u / width), 0, 21) * 0.14f));

    /// <summary>The end of a log pile: staggered rows of round ends in bark rings.</summary>
    static Material LogEnds(Rgb wood, Rgb bark, float d = 3.4f) => new((u, v) =>
    {
        // Mod rather than %, so rows below zero still alternate: Mod(-1, 2) is 1, where -1 % 2 is
        // -1. Odd rows shift half a diameter to stagger the ends.
        float row = MathF.Floor(v / d), shift = Mod(row, 2) == 1 ? d / 2 : 0;
        // a and b are the offset from the centre of the point's cell, each within half a diameter.
        float a = Mod(u + shift, d) - d / 2, b = Mod(v, d) - d / 2;
        float r = MathF.Sqrt(a * a + b * b);
        // With d = 3.4, beyond 1.63 is gap and from 1.16 to 1.63 is bark. The rest is the cut
        // face.
        if (r > d * 0.48f) return Rgb.Hex(0x2B2118); // the gap between ends
        if (r > d * 0.34f) return bark;
        // Noise is keyed on the shifted column and the row, so each end keeps one tone.
        return wood.Tone(0.92f + Materials.Noise(MathF.Floor((u + shift) / d), row, 31) * 0.16f);
    });

    /// <summary>A log pile's long side, a dark seam between each log.</summary>
    static Material Bark(Rgb c, float d = 3.4f) => new((u, v) =>
        Mod(v, d) < 0.8f ? c.Tone(0.62f)
            : c.Tone(0.9f + Materials.Noise(MathF.Floor(u / 3), MathF.Floor(v / d), 33) * 0.2f));

    /// <summary>A square beam between two points, in any direction.</summary>
    static void Strut(Model m, Vector3 a, Vector3 b, float w, Material material)
    {
        // a and b must differ, since a zero-length beam has no direction to normalize.
        var dir = Vector3.Normalize(b - a);
        // The helper axis must not lie near the beam, or the cross product collapses. A nearly
        // vertical beam uses X instead of Z.
        var along = MathF.Abs(dir.Z) > 0.9f ? Vector3.UnitX : Vector3.UnitZ;
        var s = Vector3.Normalize(Vector3.Cross(dir, along)) * (w / 2);
        // s and t are perpendicular to the beam and to each other, each half the width, so the
        // cross-section is a w-by-w square.
        var t = Vector3.Normalize(Vector3.Cross(dir, s)) * (w / 2);
        var a0 = new[] { a + s + t, a + s - t, a - s - t, a - s + t };
        var a1 = new[] { b + s + t, b + s - t, b - s - t, b - s + t };
        for (int i = 0; i < 4; i++)
        {
            int j = (i + 1) % 4;
            // Only the four long sides are built; the ends stay open.
            m.Faces.Add(new Model.Face([a0[i], a0[j], a1[j], a1[i]], material, TwoSided: true));
        }
    }

    public static Model SiteBuilding(SiteKind kind, float hx, float hy, Ground ground)
    {
        var m = new Model();
        var site = new Site(hx, hy, 0, false, ground, 1);
        switch (kind)
        {
            case SiteKind.Farmhouse: Farmhouse(m, site); break;
            case SiteKind.LumberCamp: LumberCamp(m, site); break;
            // Any kind but Farm and LumberCamp gets the mine head.
            default: MineHead(m, site); break;
        }
        return m;
    }

    /// <summary>The farm: a clapboard house with a brick chimney and a porch
    /// on painted posts, a gravel drive and farmyard, a red barn with a
    /// cupola, a silo, round hay bales and a red tractor.</summary>
    static void Farmhouse(Model m, Site s)
    {
        var white = Rgb.Hex(0xECE5D3);
        var roof = Rgb.Hex(0x59606B);
        var torn = Speckle(Rgb.Hex(0xB5A988), 40, 2, 0.14f);
        Yard(m, s, Lawn(s));
        // The drive starts 0.4 past the lot's south edge.
        m.Ground(3, -s.Hy - 0.4f, 12, 2, torn, z: 0.4f);
        // The farmyard between the house, the barn and the tractor.
        m.Ground(-6, -6, 30, 6, torn, z: 0.4f);

        // Clapboard walls with windows, the front door on the first wall.
        var siding = Materials.Siding(white);
        var pane = Materials.Windows(siding, 14, Rgb.Hex(0x4D5A63), false, 14, 4.5f, 6, 7, 3.6f, 0);
        var front = Materials.Patch(pane, 9, 13, 0, 8.5f, Materials.Door(Rgb.Hex(0x7A2F2A)));
        m.Box(BenchY, PadY0, -6, -8, 0, 14, new[] { front, pane, pane, pane }, casts: true);
        m.Gable(BenchY, PadY0, -6, -8, 14, 9, Materials.Shingles(roof), Materials.Siding(white), alongX: true, overhang: 2);
        // The brick chimney.
        m.Box(PadY0, -18, -21, -15, 16, 26, Materials.Brick(Rgb.Hex(0x8A4F3C)), Materials.Flat(Palette.Soot));
        // The porch: its deck, three posts and a shingled lean-to roof.
        m.Box(-27, -30, -7, PadY0, 0, 1.6f, Materials.Flat(Rgb.Hex(0xCFC7B4)), Materials.Flat(Rgb.Hex(0xD9D1BE)),
            false);
        foreach (var px in new[] { -26f, -17, -8 })
            m.Box(px - 0.6f, -29.5f, px + 0.6f, -28.3f, 1.6f, 9.5f,
                Materials.Flat(Rgb.Hex(0xF4EFE2)));
        m.Poly(Materials.Shingles(roof),
            new Vector3(BenchY, -31, 9.5f), new Vector3(-6, -31, 9.5f),
            new Vector3(-6, PadY0, BayTop), new Vector3(BenchY, PadY0, BayTop));
        m.Solids.Add(new Model.Solid(BenchY, -6, -31, PadY0, 9.5f, 11));

        // The red barn: white corner trim, a braced door in the front, windows
        // down both sides and a hayloft door in the gable.
        var barnRed = Rgb.Hex(0xA23A2C);
        var trim = Rgb.Hex(0xF0EBDC);
        var boards = Boarded(barnRed, 3.5f);
        // The barn is 30 wide, so the trim takes the outer voxel at each end.
        var corners = new Material((u, v) => u < 1 || u > 29 ? trim : boards.Invoke(u, v));
        var doorBoards = Boarded(barnRed.Tone(0.86f), 3.5f);
        var door = new Material((u, v) =>
        {
            // u and v are measured within the 14-by-13 door patch.
            if (u < 0.8f || u > 13.2f || v > 12.2f) return trim;
            // across and up run from 0 at the door's centre to 1 at its frame. They are equal
            // along the diagonals, so the narrow band where they agree draws the X brace.
            float across = MathF.Abs(u - 7) / 6.2f;
            float up = MathF.Abs(v - 6) / 5.8f;
            return MathF.Abs(across - up) < 0.09f ? trim : doorBoards.Invoke(u, v);
        });
        var barnFront = Materials.Patch(corners, 8, 22, 0, 13, door);
        var barnSide = Materials.Windows(boards, 18, trim, false, 18, 8, 4, 8, 3, 0);
        m.Box(-1, 6, 29, 31, 0, 18, new[] { barnFront, barnSide, boards, barnSide }, casts: true);
        var hayBoards = Boarded(Rgb.Hex(0x4A2A22), 3.5f);
        // A frame 0.7 wide on both sides and above 6.3 of the 6-by-7 hayloft door.
        var hayDoor = new Material((u, v) => u < 0.7f || u > 5.3f || v > 6.3f ? trim : hayBoards.Invoke(u, v));
        // Centred on the 30-wide gable end at 15.
        var gableEnd = Materials.Patch(boards, 12, 18, 0, 7, hayDoor);
        // The ridge is at 31, the 18 wall plus the 13 rise, which is where the cupola sits.
        m.Gable(-1, 6, 29, 31, 18, 13, Materials.Corrugated(Rgb.Hex(0x7F8B8C)), gableEnd, alongX: false, overhang: 2);
        // The cupola on the ridge.
        m.Box(12.5f, 18.5f, 16.5f, 22.5f, 31, 34, Materials.Flat(trim), Materials.Flat(Rgb.Hex(0x7F8B8C)));

        // The silo, hooped every five voxels, under its domed cap.
        var silo = new Material((u, v) => Mod(v, 5) < 0.8f
            ? Rgb.Hex(0x7C7A72)
            : Rgb.Hex(0xB9B5A8).Tone(0.95f + Materials.Noise(MathF.Floor(u / 2.5f), 0, 41) * 0.1f));
        m.Cylinder(-12, 16, 6.2f, 0, 35, silo, null, 16, true);
        // The dome starts at 35, the silo's top.
        m.Dome(-12, 16, 6.2f, 35, 5.5f, Materials.Flat(Rgb.Hex(0x8F989A)), 6, 16);

        // Round hay bales beside the barn.
        var hay = Rgb.Hex(0xC9AB5D);
        foreach (var (bx, by) in new[] { (-27f, 24f), (-21f, 26f), (-26f, 13f) })
            m.Cylinder(bx, by, 2.6f, 0, 4, Materials.Flat(hay), Materials.Flat(hay.Tone(1.1f)), 10, false);

        // The red tractor in the farmyard: its body, the cab and the two big
        // rear wheels.
        var paint = Rgb.Hex(0xB84A2C);
        m.Box(PierAcross, -5, 22, 3, 1.5f, 5, Materials.Flat(paint), Materials.Flat(paint.Tone(1.08f)));
        m.Box(18.3f, -1, 21.7f, 3, 5, 8, Materials.Flat(Palette.Dark), Materials.Flat(paint));
        m.Cylinder(17.3f, 1.5f, RailTop, 0, 3.4f, Materials.Flat(Palette.Soot), null, 8, false);
        // The wheels sit 1 outside each side of the cab, which spans 18.3 to 21.7.
        m.Cylinder(22.7f, 1.5f, RailTop, 0, 3.4f, Materials.Flat(Palette.Soot), null, 8, false);

        // A tree west of the house and two shrubs by its east wall.
        m.Tree(-29, -3, r: 6, h: 10, seed: 3);
        m.Shrub(-3, -21, r: 2.2f, seed: 5);
        m.Shrub(-3, -12, r: 2.2f, seed: 6);
    }

    /// <summary>The lumber camp: a log cabin with a stovepipe, an open saw
    /// shed with its saw bench, a sawdust heap, and the log piles.</summary>
    static void LumberCamp(Model m, Site s)
    {
        var torn = Rgb.Hex(0xA58A60);
        Yard(m, s, Speckle(torn, 50, 2, 0.2f));

        // The cabin: log courses 2.6 voxels apart, windows all round, and the
        // door on the first wall.
        var log = Rgb.Hex(0x7B5A3B);
        // One log course every 2.6, with its bottom 0.7 a dark seam. The noise varies per course.
        var side = new Material((u, v) => Mod(v, 2.6f) < 0.7f
            ? log.Tone(0.6f)
            : log.Tone(0.92f + Materials.Noise(MathF.Floor(u / 5), MathF.Floor(v / 2.6f), 51) * 0.18f));
        var west = Materials.Windows(side, 10, Rgb.Hex(0xC9B48A), false, 10, 3, 4.5f, 8, 3.5f, 0);
        // The door goes on the first face, which is 20 wide, from 8.5 to 12.5.
        var end = Materials.Patch(west, 8.5f, 12.5f, 0, 7.5f, Materials.Door(Rgb.Hex(0x3F5A3A)));
        m.Box(-29, BenchY, -9, -13, 0, 10, new[] { end, west, west, west }, casts: true);
        m.Gable(-29, BenchY, -9, -13, 10, 8,
            Materials.Shingles(Rgb.Hex(0x4F5F48)),
            side,
            alongX: true, overhang: 2);
        // The stovepipe through the roof.
        m.Cylinder(-14, -19, 1, 13, 24, Materials.Flat(Palette.Soot), Materials.Flat(Palette.Dark), 6, false);

        // The saw shed: a boarded back wall and six posts under the roof.
        m.Box(-8, 29, 30, 30, 0, 14, Boarded(Rgb.Hex(0x866647), 3.5f));
        // Three posts along x in each of two rows, six in all. The back row stands against the
        // wall at y 29.
        foreach (var x in new[] { -7f, 11, 29 })
            foreach (var y in new[] { 9f, 29 })
                m.Box(x - 1, y - 1, x + 1, y + 1,
                    0, 14, Materials.Flat(Rgb.Hex(0x5A4330)));
        // The saw bench with a log on it, and the saw at its end.
        m.Box(-5, 16, 27, 22, 0, 3, Materials.Flat(Rgb.Hex(0x4F5155)), Materials.Flat(Rgb.Hex(0x6A6C70)));
        // The log rests on the bench top at 3.
        m.Box(-2, 17, 22, 21, 3, 7, Bark(Rgb.Hex(0x6B4A30), 3.4f), Bark(Rgb.Hex(0x6B4A30), 3.4f));
        m.Cylinder(24, 19, 3.5f, 3, 8, Materials.Flat(Rgb.Hex(0xB9BCC0)),
            Materials.Flat(Rgb.Hex(0xD3D6DA)), 12, false);

        // The shed's corrugated roof, and the sawdust heap beside the cabin.
        m.Gable(-8, 8, 30, 30, 14, 7,
            Materials.Corrugated(Rgb.Hex(0x8A5F45)),
            Materials.Flat(Rgb.Hex(0x866647)),
            alongX: true, overhang: 2);
        m.Dome(-20, 18, 9, 0, 8,
            Speckle(Rgb.Hex(0xD2B47C), 52, 1.5f, 0.12f), 12, 24);

        // Two log piles with their cut ends on opposite faces, and one log
        // lying on its own.
        var bark = Rgb.Hex(0x5F4228);
        // The same 3.4 diameter as the bark, so its seams line up with the rows of ends.
        var rings = LogEnds(Rgb.Hex(0xD9B67C), bark, 3.4f);
        var seasoned = Bark(bark, 3.4f);
        // Rings on the first and third faces and bark on the others, so cut ends show at both ends
        // of each pile.
        m.Box(0, -29, 13, -9, 0, 7, new[] { rings, seasoned, rings, seasoned },
            seasoned, casts: true);
        m.Box(16, -29, 30, -11, 0, 10,
            new[] { rings, seasoned, rings, seasoned }, seasoned, casts: true);
        // 3.4 high, one log diameter.
        m.Box(4, 0, 22, 4, 0, 3.4f, seasoned, seasoned);
    }
}
