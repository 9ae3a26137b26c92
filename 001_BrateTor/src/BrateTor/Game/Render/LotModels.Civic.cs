/*
 * Builds the 3D models for the civic lots: an ice rink, a community gym, a splash pad, a swimming
 * pool, a train station, a freight depot and a pharmacy. Each public builder scales a fixed design
 * grid to the lot's half-extents, lays the yard first, then adds buildings, roofs, ground paint,
 * props and collision solids to one Model that it returns. The helpers Wedge, BarrelRoof, Shutter
 * and PharmacyLane add geometry or materials to a model that the caller passes in. Pharmacy
 * differs from the others: it draws into a caller's model and takes its sizes, seed and vacancy
 * flag from a Site.
 */
using System;
using System.Linq;
using System.Numerics;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>
/// Models for the civic lots: the rink, gym, pool, train station, freight
/// depot and pharmacy.
/// </summary>
public static partial class LotModels
{
    /// <summary>A wedge run-up of the given rise, laid along x or y, with closed
    /// sides.</summary>
    private static void Wedge(Model m, float x0, float y0, float x1, float y1,
        float rise, Material material, bool alongX = true, int upward = 1, float z0 = SkatePadZ)
    {
        static Vector3 P(float x, float y, float z) => new(x, y, z);
        // The scope from m.Piece() stays open until the method returns on either branch, so it
        // covers every face and the solid added below.
        using var _ = m.Piece();
        var z1 = z0 + rise;
        var side = Materials.Flat(SkateConcrete.Tone(.8f));
        // Along y, the slope climbs from lowY to highY. For example, with y0 = 0, y1 = 10 and
        // upward = -1, it rises toward y = 0, and the tall back wall stands there.
        if (!alongX)
        {
            var lowY = upward > 0 ? y0 : y1;
            var highY = upward > 0 ? y1 : y0;
            m.Faces.Add(new Model.Face(new[]
                { P(x0, lowY, z0), P(x1, lowY, z0), P(x1, highY, z1), P(x0, highY, z1) }, material, true));
            // Closed ends keep the wedge solid.
            m.Faces.Add(new Model.Face(new[] { P(x0, lowY, z0), P(x0, highY, z0), P(x0, highY, z1) }, side, true));
            m.Faces.Add(new Model.Face(new[] { P(x1, lowY, z0), P(x1, highY, z0), P(x1, highY, z1) }, side, true));
            m.Faces.Add(new Model.Face(new[] { P(x0, highY, z0), P(x1, highY, z0), P(x1, highY, z1), P(x0, highY, z1) }, side, true));
            // The collision box covers the whole footprint but only reaches half the rise. That is
            // the mean height of a straight slope.
            m.Solids.Add(new Model.Solid(x0, x1, y0, y1, z0, z0 + rise / 2));
            return;
        }
        // Along x, the same rule picks which end is high: a positive upward rises toward x1,
        // otherwise toward x0.
        var lowX = upward > 0 ? x0 : x1;
        var highX = upward > 0 ? x1 : x0;
        m.Faces.Add(new Model.Face(new[]
            { P(lowX, y0, z0), P(lowX, y1, z0), P(highX, y1, z1), P(highX, y0, z1) }, material, true));
        m.Faces.Add(new Model.Face(new[] { P(lowX, y0, z0), P(highX, y0, z0), P(highX, y0, z1) }, side, true));
        m.Faces.Add(new Model.Face(new[] { P(lowX, y1, z0), P(highX, y1, z0), P(highX, y1, z1) }, side, true));
        m.Faces.Add(new Model.Face(new[] { P(highX, y0, z0), P(highX, y1, z0), P(highX, y1, z1), P(highX, y0, z1) }, side, true));
        m.Solids.Add(new Model.Solid(x0, x1, y0, y1, z0, z0 + rise / 2));
    }

    // --- Rink ---------------------------------------------------------------

    public static Model Rink(float hx, float hy, int lawn = 0)
    {
        // The builder is designed on a 48-unit grid per half-side, so X(48) equals hx and Y(-48)
        // equals -hy. With hx = 24, X(-40) is -20.
        float X(float px) => px * hx / 48f;
        float Y(float px) => px * hy / 48f;
        var m = new Model();
        var site = new Site(hx, hy, 0, false, default, 1);
        Yard(m, site, ParkLawn(lawn));
        // The parking strip runs from the lot's front edge up to Y(-27). The walk strip on the
        // next line continues from there to Y(-22).
        Parking(m, site, -hy, Y(-27f), 4, null);
        m.Ground(X(-48f), Y(-27f), X(48f), Y(-22f), Materials.Paving(Palette.Walk, 5f), .4f);
        // The hall's front wall is at y0. The entrance box below reaches from ey0 to half a unit
        // past y0, so it overlaps the hall wall and leaves no gap.
        float x0 = X(-40f), x1 = X(40f), y0 = Y(-20f), y1 = Y(38f);
        var side = Materials.HighWindows(Materials.Concrete(RinkWall, 10f), 18f, false, 4f, 10f, 7f);
        var end = Materials.Concrete(RinkWall.Tone(.95f), 10f);
        m.Box(x0, y0, x1, y1, 0f, 18f, new[] { side, end, side, end }, null, true);
        // The barrel roof starts at the 18-unit wall top and rises by X(9), which scales with the
        // lot's width.
        BarrelRoof(m, x0, y0, x1, y1, 18f, X(9f), Materials.Corrugated(RinkRoof), end);

        var glass = Rgb.Hex(0x34444F);
        float ex0 = X(-10f), ex1 = X(10f), ey0 = Y(-24f);
        var curtain = Materials.Curtain(10f, glass, null, null, 4f, 10f);
        m.Box(ex0, ey0, ex1, y0 + .5f, 0f, 10f, curtain, null, true);
        m.Box(ex0 - 3f, ey0 - 3f, ex1 + 3f, y0, 10f, 11.2f,
            Materials.Flat(Rgb.Hex(0x2D5D8A)), Materials.Flat(Rgb.Hex(0xDFE5EA)), false);
        m.Solids.Add(new Model.Solid(ex0 - 3f, ex1 + 3f, ey0 - 3f, y0, 10f, 11.2f));

        var logo = new Material((u, v) =>
        {
            // The offsets 7 and 2.5 are half of the 14-wide, 5-tall panel built below, which
            // centres the mark on it.
            var p = u - 7f;
            var q = v - 2.5f;
            // The mark joins a horizontal bar with two bars whose lines satisfy q = ±0.57p, about
            // 30 degrees either side of horizontal. The diagonal bars are clipped to radius √5.
            var mark = MathF.Abs(q) < .4f && MathF.Abs(p) < 2.2f
                || MathF.Abs(p * .5f - q * .87f) < .4f && p * p + q * q < 5f
                || MathF.Abs(p * .5f + q * .87f) < .4f && p * p + q * q < 5f;
            return mark ? Rgb.Hex(0xF4F7FA) : Rgb.Hex(0x2D5D8A);
        });
        // The logo panel hangs 0.6 units in front of the hall wall, between heights 12 and 17.
        m.Box(-7f, y0 - .6f, 7f, y0, 12f, 17f,
            new[] { logo, Materials.Flat(Chalk), Materials.Flat(Chalk), Materials.Flat(Chalk) },
            Materials.Flat(Chalk), false);
        m.Tree(X(-45f), Y(10f), 4f, 5.5f, 71);
        m.Tree(X(45f), Y(14f), 4.5f, 6f, 73);
        m.Tree(X(-44f), Y(43f), 4.5f, 6f, 75);
        m.Shrub(X(44f), Y(43f), 2.5f, 77);
        return m;
    }

    private static void BarrelRoof(Model m, float x0, float y0, float x1, float y1,
        float z, float rise, Material roof, Material end)
    {
        // The roof profile is a half-ellipse across y: its half-width is half the span and its
        // height is rise.
        var cy = (y0 + y1) / 2;
        var ry = (y1 - y0) / 2;
        var arc = new Vector2[11];
        for (var i = 0; i <= 10; i++)
        {
            // Angle 0 gives (y0, z), π/2 gives the crest (cy, z + rise), and π gives (y1, z). The
            // 11 points therefore bound 10 roof strips.
            var a = i * MathF.PI / 10;
            arc[i] = new Vector2(cy - ry * MathF.Cos(a), z + rise * MathF.Sin(a));
        }
        for (var i = 0; i < 10; i++)
            m.Poly(roof, new[]
            {
                new Vector3(x0, arc[i].X, arc[i].Y), new Vector3(x1, arc[i].X, arc[i].Y),
                new Vector3(x1, arc[i + 1].X, arc[i + 1].Y), new Vector3(x0, arc[i + 1].X, arc[i + 1].Y),
            });
        // The x0 end cap uses the arc points in order to fill the gable above the wall.
        m.Poly(end, arc.Select(p => new Vector3(x0, p.X, p.Y)).ToArray());
        // Reversing the points flips the winding, so the x1 cap faces the opposite way from the x0
        // cap.
        m.Poly(end, Enumerable.Reverse(arc).Select(p => new Vector3(x1, p.X, p.Y)).ToArray());
        // The roof's collision box reaches only 70% of the rise and does not follow the curve.
        m.Solids.Add(new Model.Solid(x0, x1, y0, y1, z, z + rise * .7f));
    }

    // --- Community gym ------------------------------------------------------

    public static Model Gym(float hx, float hy, int lawn = 0)
    {
        // The gym uses a 32-unit grid, so X(32) equals hx.
        float X(float px) => px * hx / 32f;
        float Y(float px) => px * hy / 32f;
        var m = new Model();
        Yard(m, new Site(hx, hy, 0, false, default, 1), ParkLawn(lawn));
        // The walk runs from just past the lot's front edge (-hy - 0.4) to the forecourt at
        // Y(-14).
        m.Ground(X(-5f), -hy - .4f, X(5f), Y(-14f), Materials.Paving(Palette.Walk, 5f), .35f);
        m.Ground(X(-26f), Y(-22f), X(26f), Y(-14f), Materials.Paving(Palette.Walk, 5f), .35f);
        var brick = Materials.Brick(GymBrick);
        float x0 = X(-26f), x1 = X(26f), y0 = Y(-6f), y1 = Y(26f);
        m.Box(x0, y0, x1, y1, 0f, 20f, Materials.HighWindows(brick, 20f, false, 5f, 9f, 6f), null, true);
        m.Parapet(x0, y0, x1, y1, 20f, GymBrick.Tone(.85f), Materials.Gravel(Rgb.Hex(0x9C9A94)), 1.5f, 1f);
        m.Box(X(8f), Y(6f), X(16f), Y(14f), 20.6f, 24f,
            Materials.Corrugated(Palette.Metal), Materials.Flat(Rgb.Hex(0x8E9092)), true);

        var glass = Rgb.Hex(0x3A3F44);
        float fx0 = X(-18f), fx1 = X(18f), fy0 = Y(-14f);
        var width = fx1 - fx0;
        // The front face is brick with windows. A 10-wide glass curtain is patched over its
        // middle, from width/2 - 5 to width/2 + 5, for the entrance.
        var front = Materials.Patch(Materials.Windows(brick, 10f, glass, false, 11f, 3.5f, 6f, 9f, 5f, 0f),
            width / 2 - 5f, width / 2 + 5f, 0f, 8f, Materials.Curtain(8f, glass, null, null, 2.5f, 8f));
        // The lobby annex runs from fy0 to half a unit inside the hall's front wall at y0, so the
        // two boxes overlap.
        m.Box(fx0, fy0, fx1, y0 + .5f, 0f, 10f, new[] { front, brick, brick, brick }, null, true);
        m.Parapet(fx0, fy0, fx1, y0, 10f, GymBrick.Tone(.85f), Materials.Gravel(Rgb.Hex(0x9C9A94)), 1.2f, 1f);
        m.Box(X(-7f), fy0 - 3f, X(7f), fy0, 8f, 9f,
            Materials.Flat(Rgb.Hex(0xD08A2E)), Materials.Flat(Rgb.Hex(0xE0A246)), false);
        m.Solids.Add(new Model.Solid(X(-7f), X(7f), fy0 - 3f, fy0, 8f, 9f));
        using (m.Piece())
        {
            for (var i = 0; i < 4; i++)
            {
                // Post spacing is 2 world units and is not scaled by X, so the four posts always
                // span 6 units, starting at X(-22).
                var x = X(-22f) + i * 2;
                m.Box(x - .15f, Y(-19f), x + .15f, Y(-17f), .35f, 2f, Materials.Flat(Palette.Metal), null, false);
            }
        }
        m.Shrub(X(-12f), Y(-17f), 2f, 81);
        m.Shrub(X(12f), Y(-17f), 2f, 83);
        m.Tree(X(-29f), Y(-26f), 3.5f, 5f, 85);
        m.Tree(X(29f), Y(29f), 4f, 5.5f, 87);
        return m;
    }

    // --- Leisure pools ------------------------------------------------------

    /// <summary>
    /// A splash pad: a round deck of wet paving on the park lawn with a shallow blue pad in the
    /// middle, a ring of spray posts and a tall jet in the centre, benches on two sides, a
    /// shade canopy and trees at the corners.
    /// </summary>
    public static Model SplashPad(float hx, float hy, int lawn = 0)
    {
        float X(float px) => px * hx / 32f;
        float Y(float px) => px * hy / 32f;
        var m = new Model();
        Yard(m, new Site(hx, hy, 0, false, default, 1), ParkLawn(lawn));
        // The smaller axis sets the radius so the round deck fits both ways. With hx = 32 and hy =
        // 24, X(22) is 22 and Y(22) is 16.5, so r = 16.5.
        float r = MathF.Min(X(22f), Y(22f));
        m.Cylinder(0f, 0f, r, 0f, .3f, Materials.Flat(PoolDeck.Tone(.9f)), Materials.Paving(PoolDeck, 4f), 20, false);
        // The pad is ringed in two blues, so it reads as wet even without the spray.
        var pad = new Material((u, v) => SplashBlue.Tone(.94f + .1f * MathF.Sin(u * .8f + MathF.Sin(v * .6f) * 1.4f)));
        // The pad rises from the deck top at 0.3 to 0.4 and covers 62% of the deck radius.
        m.Cylinder(0f, 0f, r * .62f, .3f, .4f, Materials.Flat(SplashBlue.Tone(.8f)), pad, 16, false);
        var spray = Materials.Flat(SprayWater);
        // Six spray posts on a ring, each with a plume above it.
        for (var k = 0; k < 6; k++)
        {
            // Spoke's argument steps by 4 across the six posts, and each post sits at 45% of the
            // deck radius.
            var at = Spoke(k * 4) * r * .45f;
            using (m.Piece())
            {
                m.Cylinder(at.X, at.Y, .5f, .4f, 2f, Materials.Flat(PlayBlue), Materials.Flat(PlayRed), 6, false);
                m.Cylinder(at.X, at.Y, .8f, 2f, 4.5f, spray, spray, 6, false);
            }
        }
        using (m.Piece())
        {
            // The central post is taller (0.4 to 3) and its jet reaches 8, above the ring plumes
            // that top out at 4.5.
            m.Cylinder(0f, 0f, .7f, .4f, 3f, Materials.Flat(PlayRed), null, 8, false);
            m.Cylinder(0f, 0f, 1.1f, 3f, 8f, spray, spray, 8, false);
        }
        Bench(m, X(-26f), Y(-4f), false);
        Bench(m, X(26f), Y(-4f), false);
        using (m.Piece())
        {
            // The canopy stands on one post behind the pad.
            m.Box(X(-.4f), Y(27f) - .4f, X(.4f), Y(27f) + .4f, 0f, 7f, Materials.Flat(Palette.Dark), null, false);
            m.Cylinder(0f, Y(27f), 4f, 7f, 7.6f, Materials.Flat(PlayBlue.Tone(.85f)), Materials.Flat(PlayBlue), 8, true);
        }
        m.Tree(X(-29f), Y(29f), 4f, 5.5f, 95);
        m.Tree(X(29f), Y(-29f), 3.5f, 5f, 97);
        return m;
    }

    /// <summary>
    /// The pool is built on a 32-unit grid: a paved deck, a basin with lane lines, a starting block
    /// and board, a lifeguard stand, loungers with parasols, and a changing house behind a fence.
    /// </summary>
    public static Model Pool(float hx, float hy, int lawn = 0)
    {
        float X(float px) => px * hx / 32f;
        float Y(float px) => px * hy / 32f;
        var m = new Model();
        Yard(m, new Site(hx, hy, 0, false, default, 1), ParkLawn(lawn));
        float dx0 = X(-28f), dx1 = X(28f), dy0 = Y(-20f), dy1 = Y(28f);
        m.Ground(dx0, dy0, dx1, dy1, Materials.Paving(PoolDeck, 4f), .3f);
        float px0 = X(-18f), px1 = X(18f), py0 = Y(-8f), py1 = Y(22f);
        // This pale ground extends 1 unit past the water on every side and sits just below it
        // (0.35 against 0.4), which leaves a coping rim.
        m.Ground(px0 - 1f, py0 - 1f, px1 + 1f, py1 + 1f, Materials.Flat(Rgb.Hex(0xF1EEE6)), .35f);
        var water = new Material((u, v)
            => PoolWater.Tone(.95f + .08f * MathF.Sin(u * .9f + MathF.Sin(v * .7f) * 1.5f)));
        m.Ground(px0, py0, px1, py1, water, .4f);
        const int lanes = 6;
        for (var i = 1; i < lanes; i++)
        {
            // There are five lines for six lanes, inset 2 units at each end. With px0 = -18 and
            // px1 = 18, they fall at -12, -6, 0, 6 and 12.
            var x = px0 + i * (px1 - px0) / lanes;
            m.Ground(x - .3f, py0 + 2f, x + .3f, py1 - 2f, Materials.Flat(PoolLane), .45f);
        }
        using (m.Piece())
        {
            m.Box(X(-2f), py1 + .5f, X(2f), py1 + 2.5f, .35f, 1.6f,
                Materials.Flat(Palette.Stone), Materials.Flat(Palette.Stone), true);
            // The board starts on the block top at 1.6 and reaches 5 units back over the water
            // from py1.
            m.Box(X(-1f), py1 - 5f, X(1f), py1 + 2.5f, 1.6f, 2f,
                Materials.Flat(Rgb.Hex(0x3A7AB8)), Materials.Flat(Rgb.Hex(0x4A8AC8)), false);
        }
        using (m.Piece())
        {
            // The stand sits X(4) beyond the water's right edge, at Y(8).
            var x = px1 + X(4f);
            var y = Y(8f);
            var white = Materials.Flat(Rgb.Hex(0xF2F0EA));
            m.Box(x - 1f, y - 1f, x + 1f, y + 1f, .3f, 5f, white, null, true);
            m.Box(x - 1.4f, y - 1.4f, x + 1.4f, y + 1.4f, 5f, 5.4f,
                Materials.Flat(Rgb.Hex(0xD23A32)), Materials.Flat(Rgb.Hex(0xD23A32)), false);
        }
        var parasols = new[] { Rgb.Hex(0xE0603A), Rgb.Hex(0xF0C040), Rgb.Hex(0x3A8AC0) };
        for (var i = 0; i < 3; i++)
        {
            // The three lounger sets are spaced by Y(10) from Y(-2), along the deck's left strip.
            var y = Y(-2f) + i * Y(10f);
            using (m.Piece())
            {
                m.Box(X(-26f), y - 1f, X(-22f), y + 1f, .3f, 1f,
                    Materials.Flat(Rgb.Hex(0xF2F0EA)), Materials.Flat(Rgb.Hex(0xF6F4EE)), false);
                m.Box(X(-24.2f), y + 2.4f, X(-23.8f), y + 2.8f, .3f, 5f, Materials.Flat(Palette.Dark), null, false);
                m.Cylinder(X(-24f), y + 2.6f, 3f, 5f, 5.5f,
                    Materials.Flat(parasols[i].Tone(.85f)), Materials.Flat(parasols[i]), 8, true);
            }
        }
        float bx0 = X(-16f), bx1 = X(16f), by0 = Y(-29f), by1 = Y(-20f);
        var stucco = Materials.Stucco(Rgb.Hex(0xECE7DA));
        // The door is centred on the front face: it spans 3 units either side of half the building
        // width, up to 6 units high.
        var front = Materials.Patch(stucco, (bx1 - bx0) / 2 - 3f, (bx1 - bx0) / 2 + 3f, 0f, 6f,
            Materials.Door(Rgb.Hex(0x3A7AB8)));
        m.Box(bx0, by0, bx1, by1, 0f, 9f, new[] { front, stucco, stucco, stucco }, null, true);
        m.Hip(bx0, by0, bx1, by1, 9f, 4f, Materials.Shingles(Rgb.Hex(0x6F8A96)), 1.2f);
        // The fence follows the deck outline, and the last argument is half the changing house's
        // width.
        ChainFence(m, dx0, dy0, dx1, dy1, (bx1 - bx0) / 2);
        m.Tree(X(-30f), Y(30f), 4f, 5.5f, 91);
        m.Tree(X(30f), Y(-29f), 3.5f, 5f, 93);
        return m;
    }

    // --- Train station ------------------------------------------------------

    public static Model Station(float hx, float hy)
    {
        // The station lot uses 48 across x but only 16 across y, so each axis maps its own grid to
        // hx and hy.
        float X(float px) => px * hx / 48f;
        float Y(float px) => px * hy / 16f;
        var m = new Model();
        var site = new Site(hx, hy, 0, false, default, 1);
        Yard(m, site, Materials.Paving(Palette.Walk, 5f));
        var dark = Rgb.Hex(0x3A3330);
        // The platform fills Y(6) to Y(16). The strip on the next line marks its outer edge, from
        // Y(14.6), slightly higher at 0.45.
        m.Ground(X(-48f), Y(6f), X(48f), Y(16f), Materials.Concrete(Rgb.Hex(0xB9B4AA), 8f), .4f);
        m.Ground(X(-48f), Y(14.6f), X(48f), Y(16f), Materials.Flat(PlatformEdge), .45f);
        // Above v = 9.4 the wall turns to the trim colour. Below that, each sample is taken from a
        // brick material, which gives a trim band under the eaves.
        var wall = new Material((u, v) => v > 9.4f ? StationTrim : Materials.Brick(StationBrick).Invoke(u, v));
        var windows = Materials.Windows(wall, 11f, dark, false, 11f, 2.5f, 6f, 8f, 4f, 0f);
        float x0 = X(-28f), x1 = X(28f), y0 = Y(-9f), y1 = Y(6f);
        var width = x1 - x0;
        var front = Materials.Patch(windows, width / 2 - 3f, width / 2 + 3f, 0f, 7.5f,
            Materials.Door(Rgb.Hex(0x5B3A2A)));
        m.Box(x0, y0, x1, y1, 0f, 11f, new[] { front, windows, windows, windows }, null, true);
        m.Gable(x0, y0, x1, y1, 11f, 6f, Materials.Shingles(StationRoof), wall, true, 1.5f);
        // The clock panel is centred at x = 0, above the door, and rises past the 11-unit eave to
        // 14.5.
        m.Box(-2.2f, y0 - .6f, 2.2f, y0, 10.5f, 14.5f, new[]
        {
            Materials.Clock(Materials.Flat(StationTrim), 2.2f, 2f, 1.8f), Materials.Flat(StationTrim),
            Materials.Flat(StationTrim), Materials.Flat(StationTrim),
        }, null, false);

        var back = y1 - .5f;
        var edge = Y(15.5f);
        // The 0.1 tolerance keeps the last post at X(44) despite float rounding, so there are nine
        // posts: -44, -33 through 44, in grid units.
        for (var x = X(-44f); x <= X(44f) + .1f; x += X(11f))
            m.Box(x - .5f, edge - 1.5f, x + .5f, edge - .5f, 0f, 9.5f, Materials.Flat(dark), null, false);
        // The canopy spans from just inside the station's back wall to the posts and is topped at
        // 10.3. It gets a matching solid on the next line.
        m.Box(X(-46f), back, X(46f), edge, 9.5f, 10.3f,
            Materials.Flat(CanopyGreen.Tone(.8f)), Materials.Corrugated(CanopyGreen), false);
        m.Solids.Add(new Model.Solid(X(-46f), X(46f), back, edge, 9.5f, 10.3f));

        var line = Materials.Flat(Rgb.Hex(0xE6E4DC));
        foreach (var side in new[] { -1f, 1f })
        {
            var lx0 = side < 0 ? X(-48f) : X(29f);
            var lx1 = side < 0 ? X(-29f) : X(48f);
            m.Ground(lx0, Y(-8f), lx1, Y(5.5f), Materials.Asphalt(Rgb.Hex(0x4D4F52), 0f, 12f), .42f);
            for (var i = 0; i <= 3; i++)
            {
                // The four bay lines are spread evenly inside a 0.8-unit margin at each end of the
                // lot.
                var x = lx0 + .8f + i * (lx1 - lx0 - 1.6f) / 3f;
                m.Ground(x - .25f, Y(-7f), x + .25f, Y(5f), line, .44f);
            }
        }
        Car(m, X(-44.3f), Y(-1f), Rgb.Hex(0x8C2F2F));
        Car(m, X(-38f), Y(-1f), Rgb.Hex(0x3D5F8C));
        Car(m, X(38f), Y(-1f), Rgb.Hex(0xC9C4B8));
        foreach (var bx in new[] { -38f, -20f, 20f, 38f })
            m.Box(X(bx) - 3f, Y(8f), X(bx) + 3f, Y(9.4f), 1.4f, 2.4f,
                Materials.Flat(Rgb.Hex(0x6E4C30)), null, false);
        foreach (var sx in new[] { -42f, 42f })
        {
            // The signs stand on two posts, each 3 units from the sign centre, placed in front of
            // the station at Y(-13).
            m.Box(X(sx) - 3.5f, Y(-13f) - .3f, X(sx) + 3.5f, Y(-13f) + .3f, 5f, 8.5f,
                Materials.Flat(SignBlue), Materials.Flat(StationTrim), false);
            foreach (var dx in new[] { -3f, 3f })
                m.Box(X(sx) + dx - .3f, Y(-13f) - .3f, X(sx) + dx + .3f, Y(-13f) + .3f, 0f, 5f,
                    Materials.Flat(dark), null, false);
        }
        return m;
    }

    // --- Freight depot ------------------------------------------------------

    private static Material Shutter(Rgb c) => new Material((_, v)
        => Mod(v, 1.4f) < .3f ? c.Tone(.78f) : c);

    /// <summary>
    /// The depot uses the same 48 by 16 grid as the station. Its shutter doors use Shutter, which
    /// tones down bands where Mod(v, 1.4) is under 0.3.
    /// </summary>
    public static Model Depot(float hx, float hy)
    {
        float X(float px) => px * hx / 48f;
        float Y(float px) => px * hy / 16f;
        var m = new Model();
        var site = new Site(hx, hy, 0, false, default, 1);
        Yard(m, site, Materials.Asphalt(Rgb.Hex(0x55575A), 0f, 12f));
        var dark = Rgb.Hex(0x3A3330);
        // The loading dock is a raised slab 2.2 high. The edge strip on the next line sits at
        // 2.25, just on top of it.
        m.Box(X(-46f), Y(5f), X(46f), Y(15.5f), 0f, 2.2f,
            Materials.Flat(Rgb.Hex(0xA9A59C)), Materials.Concrete(Rgb.Hex(0xB9B4AA), 8f), false);
        m.Ground(X(-46f), Y(14.4f), X(46f), Y(15.5f), Materials.Flat(PlatformEdge), 2.25f);
        float x0 = X(-40f), x1 = X(40f), y0 = Y(-10f), y1 = Y(5f);
        var width = x1 - x0;
        var sheet = Materials.Corrugated(DepotSheet);
        // The front face has two shutters, each 10 wide and 3 units from its end.
        var front = Materials.Patch(Materials.Patch(sheet, 3f, 13f, 0f, 7.5f, Shutter(DepotShutter)),
            width - 13f, width - 3f, 0f, 7.5f, Shutter(DepotShutter));
        var dock = sheet;
        for (var i = 0; i < 3; i++)
        {
            // The dock face has three shutters centred at each third, starting at the dock height
            // of 2.2. With width 80, the centres are about 13.3, 40 and 66.7.
            var u = width * (i + .5f) / 3f;
            dock = Materials.Patch(dock, u - 5f, u + 5f, 2.2f, 8.7f, Shutter(DepotShutter));
        }
        var side = Materials.Windows(sheet, 10f, dark, false, 11f, 4f, 2.5f, 6f, 3.5f, 0f);
        m.Box(x0, y0, x1, y1, 0f, 10f, new[] { front, side, dock, side }, null, true);
        m.Gable(x0, y0, x1, y1, 10f, 3.5f, Materials.Corrugated(DepotRoof), sheet, true, 1.2f);
        // The crates stand on the dock top at 2.2. The tuple gives the grid x, the width (the
        // depth is 80% of that) and the height.
        foreach (var (cx, size, height) in new[] { (-34f, 4f, 3.5f), (-29f, 3f, 2.5f), (22f, 5f, 4f), (30f, 3.5f, 3f) })
            m.Box(X(cx) - size / 2, Y(8f), X(cx) + size / 2, Y(8f) + size * .8f, 2.2f, 2.2f + height,
                Boarded(CrateWood, 1.6f), Materials.Flat(CrateWood.Tone(1.1f)), true);
        m.Box(X(4f) - 3f, Y(8.5f), X(4f) + 3f, Y(8.5f) + 3f, 2.2f, 2.2f + .6f,
            Materials.Flat(CrateWood.Tone(.8f)), null, false);
        return m;
    }

    /// <summary>
    /// The pharmacy is a brick shop with a chamfered front-left corner that carries a taller sign
    /// tower. A drive-through lane is added on wide lots, a monument sign sits at the lot's front
    /// corner, and parking goes in front when Footprint allows it.
    /// </summary>
    private static void Pharmacy(Model m, Site s)
    {
        Yard(m, s, Lawn(s));
        var tone = s.Pick(PharmacyBricks);
        // The lane is only added when the lot is at least 48 wide, and it reserves 10 units to the
        // right of the building.
        var lane = 2f * s.Hx >= 48f;
        var laneWidth = lane ? 10f : 0f;
        // With Hx = 30, there is a lane, width = min(48, 60 - 6 - 10) = 44, x0 = -27 and x1 = 17,
        // leaving 13 units for the lane and kerb.
        var width = Math.Min(48f, 2f * s.Hx - 6f - laneWidth);
        var x0 = -(width + laneWidth) / 2;
        var x1 = x0 + width;
        var (y0, y1, parking) = Footprint(s, s.Hy - Math.Min(3f, s.Hy * .12f), 5f, 34f,
            -s.Hy + Math.Min(8f, s.Hy * .45f), false);
        // The chamfer is a quarter of the shorter side, capped at 7.
        var cut = Math.Min(7f, Math.Min(width, y1 - y0) * .25f);
        m.Ground(x0 - 1.5f, y0 - 5f + 1f, x1 + 1.5f, y1 + 1.5f, Materials.Paving(Rgb.Hex(0xC5BDAC), 5f), .3f);
        var brick = Materials.Brick(tone);
        var sign = Board(PharmacyRed, Rgb.Hex(0xF4F2EA), 4f, s.Vacant, s.Variant + 17);
        var frontWidth = x1 - x0 - cut;
        var front = Materials.Windows(brick, 11f, Trim, s.Vacant, 14f, 4f, 4f, 12f, 4f, 0f);
        // The brick patch clears the window grid from the front's left part. The shopfront is then
        // set inside it, 0.5 units from each side.
        front = Materials.Patch(front, 0f, Math.Min(13f, frontWidth * .4f), 0f, 8.5f, brick);
        front = Materials.Patch(front, .5f, Math.Min(12f, frontWidth * .4f - 1f), 1f, 8f,
            Materials.Shopfront(7f, s.Vacant));
        front = Materials.Patch(front, 0f, frontWidth, 9.5f, 13.5f, sign);
        // The pickup window sits 45% of the way back along the side, but no more than 12 units.
        var windowY = y0 + Math.Min(12f, (y1 - y0) * .45f);
        var laneSide = Materials.Patch(brick, 0f, y1 - y0, 9.5f, 13.5f, sign);
        if (lane)
            laneSide = Materials.Patch(laneSide, windowY - y0 - 2.5f, windowY - y0 + 2.5f, 3f, 7.5f,
                s.Vacant ? Materials.Flat(Palette.Boards) : Materials.Shopfront(4.5f, false));
        var wingWidth = y1 - y0 - cut;
        var wingSide = Materials.Patch(brick, 0f, wingWidth, 9.5f, 13.5f, sign);
        var roof = Materials.Gravel(Roof);
        // The main box starts after the chamfer on x. The wing box on the next line fills the
        // strip x0 to x0 + cut behind the chamfer, so together they leave the corner cut away.
        m.Box(x0 + cut, y0, x1, y1, 0f, 14f,
            new[] { front, laneSide, ShopBack(tone, width, s.Vacant), brick }, roof, true);
        m.Box(x0, y0 + cut, x0 + cut, y1, 0f, 14f, new[] { brick, brick, brick, wingSide }, roof, true);
        m.Box(x0 + cut, y0 - .3f, x1 + .3f, y0 + .6f, 14f, 14.8f, Materials.Flat(tone.Tone(.8f)), null, false);

        // This is the length of the 45-degree chamfer face, used as the u span of its material.
        var diagonal = cut * MathF.Sqrt(2f);
        var corner = Materials.Patch(Materials.Flat(tone.Tone(.85f)), 1f, diagonal - 1f, 0f, 8.5f,
            s.Vacant ? Materials.Flat(Palette.Boards) : Materials.Shopfront(8.5f, false));
        corner = Materials.Patch(corner, 0f, diagonal, 13f, 18.5f,
            Board(PharmacyRed, Rgb.Hex(0xF4F2EA), 4.5f, s.Vacant, s.Variant + 19));
        var p0 = new Vector3(x0, y0 + cut, 0f);
        var p1 = new Vector3(x0 + cut, y0, 0f);
        var p2 = new Vector3(x0 + cut, y0 + cut, 0f);
        var top = new Vector3(0f, 0f, 19f);
        var eave = new Vector3(0f, 0f, 14f);
        // The chamfer face rises to 19, above the 14-unit eaves. The next two quads close the
        // tower's inner sides above the eave, and the triangle caps it.
        m.Poly(corner, new[] { p0, p1, p1 + top, p0 + top });
        m.Poly(brick, new[] { p1 + eave, p2 + eave, p2 + top, p1 + top });
        m.Poly(brick, new[] { p2 + eave, p0 + eave, p0 + top, p2 + top });
        m.Poly(Materials.Flat(tone.Tone(.8f)), new[] { p0 + top, p1 + top, p2 + top });

        // The rooftop unit is only placed when the building is at least 24 wide, so that it fits 5
        // to 12 units in from the right end.
        if (width >= 24f)
            m.Box(x1 - 12f, y1 - 10f, x1 - 5f, y1 - 5f, 14f, 17f,
                Materials.Corrugated(Palette.Metal), Materials.Flat(Rgb.Hex(0x8A8C8E)), false);
        if (lane)
            PharmacyLane(m, s, x1, y0, y1, windowY, 5f);
        // The shrubs start 14 units past the chamfer, clear of the shopfront, and repeat every 5
        // units. Each is seeded by its x plus the variant.
        if (!s.Vacant)
            for (var x = x0 + cut + 14f; x < x1 - 2f; x += 5f)
                m.Shrub(x, y0 - 2f, 1.7f, (int)x + s.Variant);
        if (parking)
            Parking(m, s, -s.Hy, y0 - 5f, Math.Max(2, (int)(s.Hx / 10f)), null);
        // The monument sign sits near the front-left corner, 9 units in or half of Hx on small
        // lots. Its board is at most 5 wide on each side.
        var signX = -s.Hx + Math.Min(9f, s.Hx * .5f);
        var signY = -s.Hy + 2f;
        var half = Math.Min(5f, s.Hx * .3f);
        m.Box(signX - half - 1f, signY - 1.2f, signX + half + 1f, signY + 1.2f, 0f, 2.5f,
            Materials.Brick(tone), Materials.Flat(tone.Tone(1.05f)), false);
        m.Box(signX - half, signY - .6f, signX + half, signY + .6f, 2.5f, 8f,
            Board(Rgb.Hex(0xF4F2EA), PharmacyRed, 5.5f, s.Vacant, s.Variant + 21), Materials.Flat(PharmacyRed), false);
    }

    /// <summary>
    /// This draws the drive-through to the right of the building. The lane starts 1 unit past x1,
    /// is 7 wide, and reaches back from the front walk offset to 1 unit behind the building.
    /// </summary>
    private static void PharmacyLane(Model m, Site s, float x1, float y0, float y1, float wy, float walk)
    {
        var lx0 = x1 + 1f;
        var lx1 = lx0 + 7f;
        m.Ground(lx0, y0 - walk, lx1, y1 + 1f, Materials.Asphalt(Palette.Tarmac.Tone(.8f), 0f, 12f), .32f);
        var kerb = Materials.Flat(Rgb.Hex(0xC9C5BA));
        m.Box(lx1, y0 - walk + 1f, lx1 + .8f, y1 + 1f, 0f, .8f, kerb, kerb, false);
        var canopy = Materials.Flat(Rgb.Hex(0xE8E4DA));
        // The canopy spans from the wall to the outer kerb, 8 units long and centred on the pickup
        // window.
        m.Box(x1, wy - 4f, lx1 + .8f, wy + 4f, 8.5f, 9.7f, Materials.Flat(PharmacyRed), canopy, false);
        foreach (var y in new[] { wy - 3.4f, wy + 3.4f })
            m.Box(lx1, y - .4f, lx1 + .8f, y + .4f, 0f, 8.5f, canopy, null, false);
        // A waiting car is only added to occupied lots, when the seeded noise is above 0.35. Its
        // colour index is (Variant + 2) modulo the palette size.
        if (!s.Vacant && Materials.Noise(s.Variant, 3f, 97) > .35f)
            Car(m, (lx0 + lx1) / 2, wy + 1f, Rgb.Hex(CarColors[(s.Variant + 2) % CarColors.Length]));
    }
}
