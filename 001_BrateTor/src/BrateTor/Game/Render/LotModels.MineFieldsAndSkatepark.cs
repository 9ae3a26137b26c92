using System;
using System.Linq;
using System.Numerics;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>
/// Models for special lots: the mine, fence runs, cleared woods, spoil
/// heaps, the ball fields and the skatepark.
/// </summary>
public static partial class LotModels
{
    /// <summary>
    /// A colliery: a steel headframe with its sheave wheels over the
    /// shaft, the winding house, a brick office, a loading bin on legs,
    /// wagons, a loaded tub on the track and a spoil heap.
    /// </summary>
    private static void MineHead(Model m, Site s)
    {
        Material tip = new(
        (u, v) =>
        {
            // Two track bands run across u. Elsewhere the tip is striped along v with a period of
            // 4, the first 1.6 of each in the darker shade.
            bool track = (u < 2.1f && u > 1.1f) || (u > 5.9f && u < 6.9f);
            return track ? Rgb.Hex(0x3C3D40) : Mod(v, 4f) < 1.6f ? Rgb.Hex(0x5A4332) : Rgb.Hex(0x565249);
        });
        Yard(m, s, Speckle(Rgb.Hex(0x6E6A60), 60, 2f, 0.2f));
        m.Ground(0f, -s.Hy - 0.4f, 8f, 0f, tip, 0.4f);
        // Headframe legs, tapering from the ground up to the top at 56.
        Vector3 Rise(float sx, float sy, float hu)
        {
            // The leg half-spread shrinks linearly with height around the centre (4, 8): 9.5 at
            // the ground, 3.6 at the top at 56.
            float half = 9.5f - 5.9f * (hu / 56f);
            return new Vector3(4f + (sx * half), 8f + (sy * half), hu);
        }
        Rgb steel = Rgb.Hex(0x7A3D2C);
        Material wood = Materials.Flat(steel);
        Material prop = Materials.Flat(steel.Tone(0.72f));
        // Winding house.
        Material shed = Materials.Corrugated(Rgb.Hex(0x8D97A0));
        m.Box(-6f, -2f, 14f, 18f, 0f, 11f, shed, null, true);
        m.Gable(-6f, -2f, 14f, 18f, 11f, 5f, Materials.Corrugated(Rgb.Hex(0x667079)), shed, true, 1f);
        foreach (var (sx, sy) in new (float, float)[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
        {
            Strut(m, Rise(sx, sy, 0f), Rise(sx, sy, 56f), 2f, wood);
        }

        float[] beams = { 16f, 28f, 39f, 48f, 56f };
        for (int i = 0; i < beams.Length; i++)
        {
            for (int k = 0; k < 4; k++)
            {
                // Corners are listed in turn around the square. (k + 1) % 4 wraps the last back to
                // the first, so each level closes into a ring.
                var (sx, sy) = new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) }[k];
                var (tx, ty) = new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) }[(k + 1) % 4];
                Strut(m, Rise(sx, sy, beams[i]), Rise(tx, ty, beams[i]), 1.3f, prop);
                if (i > 0)
                {
                    // A diagonal runs from one corner at the level below to the next corner at
                    // this level, bracing each bay.
                    Strut(m, Rise(sx, sy, beams[i - 1]), Rise(tx, ty, beams[i]), 1f, prop);
                }
            }
        }
        // Back legs and the platform at the top.
        foreach (float sx in new float[] { -1, 1 })
        {
            // Each back leg leaves the frame at 54 and lands on the ground at y 31, behind the
            // frame.
            Strut(m, Rise(sx, 1f, 54f), new Vector3(4f + (sx * 8f), 31f, 0f), 2f, wood);
        }

        // The platform spans x -1.5..9.5 and y 2.5..13.5. It is centred on the frame axis (4, 8)
        // and overhangs the 3.6 half-spread at 56.
        m.Box(-1.5f, 2.5f, 9.5f, 13.5f, 56f, 57.4f, prop, prop, false);
        // Spoked sheave wheels on top, each with its rope running down.
        Material worn = Materials.Flat(Rgb.Hex(0x2F3338));
        foreach (float sx in new float[] { 4f - 2.6f, 4f + 2.6f })
        {
            // The hubs sit at x 4 ∓ 2.6, and each wheel turns in the y–z plane.
            Vector3 foot = new(sx, 8, 63.3f);
            const int trace = 12;
            for (int k = 0; k < trace; k++)
            {
                float p = (6.2831855f * k) / ParkingAisle;
                float q = (6.2831855f * (k + 1)) / ParkingAisle;
                Vector3 a = foot + new Vector3(0f, MathF.Cos(p) * 6.5f, MathF.Sin(p) * 6.5f);
                Vector3 b = foot + new Vector3(0f, MathF.Cos(q) * 6.5f, MathF.Sin(q) * 6.5f);
                Strut(m, a, b, 1.3f, worn);
                if (k % 3 == 0)
                {
                    Strut(m, foot, a, 0.9f, worn);
                }
            }

            // The rope leaves the rim at hub height on the +y side and runs down to (sx, 24, 14).
            Strut(m, foot + new Vector3(0f, 6.5f, 0f), new Vector3(sx, 24f, 14f), 0.8f, Materials.Flat(Rgb.Hex(0x23262A)));
        }

        // Brick office with its door on the road side.
        Rgb red = Rgb.Hex(0x8A4F3C);
        Material wall = Materials.Windows(
            Materials.Brick(red),
            15f,
            Rgb.Hex(0xD9D1BB),
            false,
            15f,
            4f,
            7f,
            8f,
            4f);
        Material office = Materials.Patch(wall, 4f, 9f, 0f, 9f, Materials.Door(Rgb.Hex(0x3A3F44)));
        // The door patch goes only on the first side material; the other three sides use the plain
        // window wall.
        m.Box(-12f, 22f, 30f, 31f, 0f, 15f, new[] { office, wall, wall, wall }, null, true);
        m.Gable(-12f, 22f, 30f, 31f, 15f, 6f, Materials.Shingles(Rgb.Hex(0x4F4A45)), Materials.Brick(red), true, 2f);
        // Loading bin on four legs, fed by an inclined conveyor.
        foreach (float lx in new float[] { -28f, -13f })
        {
            foreach (float ly in new float[] { -26f, -12f })
            {
                // Legs stand at x -28 and -13, y -26 and -12, 1.8 square and 10 high. The bin
                // above starts at 10 and its footprint covers them.
                m.Box(lx - 0.9f, ly - 0.9f, lx + 0.9f, ly + 0.9f, 0f, 10f, wood, null, false);
            }
        }

        m.Box(-29f, -27f, -12f, -11f, 10f, 21f, Materials.Corrugated(Rgb.Hex(0x5A5D62)), Materials.Flat(Rgb.Hex(0x3E3F42)), true);
        // The conveyor ends at z 23 over the bin, above its top at 21.
        Strut(m, new Vector3(-4f, 4f, 11f), new Vector3(-15f, -14f, 23f), 3f, Materials.Corrugated(Rgb.Hex(0x7A7F85)));
        // Wagons under the bin, the spoil heap and a loaded tub on the track.
        Rgb paint = Rgb.Hex(0xC98A2B);
        m.Box(-24f, -32f, -17f, -21f, 1f, 5.5f, Materials.Flat(Rgb.Hex(0x4A4C50)), Materials.Flat(Palette.Coal), false);
        m.Box(-24f, -21f, -17f, -15f, 1f, 7.5f, Materials.Flat(paint), Materials.Flat(paint.Tone(1.08f)), false);
        m.Dome(20f, -19f, 10f, 0f, 8f, Speckle(Rgb.Hex(0x4A4640), 61, 1.6f, 0.26f), 12, 24);
        m.Box(1.4f, -21f, 6.6f, -14f, 0.8f, 4.5f, Materials.Flat(Rgb.Hex(0x4F5155)), Speckle(Palette.Coal, 62, 1f, 0.4f), false);
    }

    /// <summary>
    /// A fence run along one lot edge: posts at a spacing that depends on
    /// the kind of site, with horizontal rails or coloured post caps.
    /// </summary>
    public static Model ClaimEdge(SiteKind kind, bool alongX)
    {
        Model m = new();
        // Per kind: post spacing, rail heights, post height, thickness, post colour, rail colour
        // and an optional cap colour. The kind with a cap colour has no rail heights, so its rail
        // colour is never drawn.
        var (spot, beams, lift, thick, shaft, top, rail) = kind switch
        {
            SiteKind.Farmhouse => (8f, new[] { 2.8f, 5.2f }, 6.5f, 1.3f, Rgb.Hex(0x8D7A5E), Rgb.Hex(0xC2B08C), (Rgb?)null),
            SiteKind.MineHead => (16f, new float[] { }, 10f, 2f, Rgb.Hex(0xCFC4A8), Rgb.Hex(0), Rgb.Hex(0xE8591C)),
            _ => (10.67f, new[] { 3.8f }, 4.8f, 1.3f, Rgb.Hex(0x53575C), Rgb.Hex(0xD0B23A), (Rgb?)null),
        };
        float half = thick / 2f;
        // The bound 15.9 keeps any post off +16. Spacing 8 gives -16, -8, 0, 8; 10.67 gives -16,
        // -5.33, 5.34; 16 gives -16 and 0.
        for (float d = -16f; d < 15.9f; d += spot)
        {
            float x = alongX ? d : 0f;
            float y = alongX ? 0f : d;
            if (rail is { } steel)
            {
                // Capped posts split at lift - 5, so the top 5 is the cap: for lift 10, the shaft
                // is 0..5 and the cap 5..10.
                m.Box(x - half, y - half, x + half, y + half, 0f, lift - 5f, Materials.Flat(shaft), null, false);
                m.Box(x - half, y - half, x + half, y + half, lift - 5f, lift, Materials.Flat(steel), Materials.Flat(steel.Tone(1.1f)), false);
            }
            else
            {
                m.Box(x - half, y - half, x + half, y + half, 0f, lift, Materials.Flat(shaft), Materials.Flat(shaft.Tone(1.1f)), false);
            }
        }

        Material deck = Materials.Flat(top), cap = Materials.Flat(top.Tone(1.12f));
        foreach (float rung in beams)
        {
            if (alongX)
            {
                m.Box(-16f, -0.5f, 16f, 0.5f, rung, rung + 1.1f, deck, cap, false);
            }
            else
            {
                m.Box(-0.5f, -16f, 0.5f, 16f, rung, rung + 1.1f, deck, cap, false);
            }
        }

        return m;
    }

    /// <summary>
    /// Tree stumps on a cleared lot, in one of four layouts picked by
    /// <paramref name="k"/>.
    /// </summary>
    public static Model Stumps(int k)
    {
        Model m = new();
        Material cut = Materials.Flat(Rgb.Hex(0xD9B67C)),
            ringed = Materials.Flat(Rgb.Hex(0x5F4228));
        (float, float)[][] places =
        {
            new[] { (-9f, 5f), (6f, -9f), (10f, 8f), (-3f, -3f) },
            new[] { (8f, 4f), (-10f, -7f), (-4f, 10f), (3f, -10f) },
            new[] { (-7f, -9f), (10f, -3f), (2f, 8f), (-11f, 6f) },
            new[] { (5f, 9f), (-8f, 2f), (9f, -9f), (-2f, -6f) },
        };
        // k must be 0..3; any other value throws when indexing places.
        foreach (var (x, y) in places[k])
        {
            m.Cylinder(
                x,
                y,
                1.7f,
                0f,
                2.4f,
                ringed,
                cut,
                8,
                false);
        }
        // A fallen trunk across the even layouts.
        if (k % 2 == 0)
        {
            Strut(m, new Vector3(-6f, 8f, 1.4f), new Vector3(7f, 2f, 1.4f), 2.4f, Bark(Rgb.Hex(0x5F4228), 3.4f));
        }

        return m;
    }

    /// <summary>The stumps with two felled trunks lying on the
    /// ground.</summary>
    public static Model Felled(int k)
    {
        // Built on Stumps(k), so even layouts also keep its fallen trunk, and k is limited to 0..3
        // here too.
        Model m = Stumps(k);
        Material bark = Bark(Rgb.Hex(0x6B4A30), 3.4f);
        // (x0, y0, x1, y1): each trunk's ends in plan.
        (float, float, float, float)[][] fells =
        {
            new[] { (-11f, -6f, 3f, -10f), (2f, 10f, 12f, 3f) },
            new[] { (-3f, -11f, 9f, -4f), (-12f, 6f, -1f, 11f) },
            new[] { (-1f, -4f, 11f, 3f), (-12f, -2f, -4f, 9f) },
            new[] { (-10f, -10f, 1f, -5f), (3f, 2f, 12f, 10f) },
        };
        foreach (var (x0, y0, x1, y1) in fells[k])
        {
            Strut(m, new Vector3(x0, y0, 1.5f), new Vector3(x1, y1, 1.5f), 2.8f, bark);
        }

        return m;
    }

    /// <summary>The stumps once the timber is cut up: on the odd layouts
    /// a stack of logs with their cut ends showing.</summary>
    public static Model Cleared(int k)
    {
        Model m = Stumps(k);
        if (k % 2 == 1)
        {
            Rgb rings = Rgb.Hex(0x5F4228);
            Material ends = LogEnds(Rgb.Hex(0xD9B67C), rings, 3.4f), bark = Bark(rings, 3.4f);
            // Cut ends go on the first and third sides, bark on the other two and the top.
            m.Box(-5f, -6f, 6f, 6f, 0f, 5f, new[] { ends, bark, ends, bark }, bark, false);
        }

        return m;
    }

    /// <summary>Spoil heaps on the lot before it is graded.</summary>
    public static Model Spoil(int k)
    {
        Model m = new();
        // Size and placement grow with k: k 0 gives radius 8 and height 7 at (-2, 1); k 1 gives
        // radius 9 and height 8.5 at (1, 0).
        float radius = 8f + k, height = 7f + (1.5f * k);
        m.Blobs.Add(new Model.Blob(new Vector3(-2f + (3 * k), 1 - k, height * 0.35f), radius, height * 0.75f, Rgb.Hex(0x7B7367), 70 + k, null));
        if (k != 1)
        {
            m.Blobs.Add(new Model.Blob(new Vector3(8 - (2 * k), -7, 1.5f), 4.5f, 3.5f, Rgb.Hex(0x6A6358), 74, null));
        }

        return m;
    }

    /// <summary>A soccer pitch on a park lot: chalk lines, centre circle,
    /// penalty areas, goals, benches, bleachers and trees.</summary>
    public static Model Soccer(float hx, float hy, int lawn = 0)
    {
        Material grass = ParkLawn(lawn);
        Model m = new();
        Yard(m, new Site(hx, hy, 0, false), grass);
        // Maps an 80-unit reference pitch onto the lot with Ux(40) = hx. For example, with hx 32,
        // Ux(13) is 10.4.
        float Ux(float u) => u * hx / 40;
        float Uy(float u) => u * hy / 40;
        float l = Ux(-40), r = Ux(40);
        float b = Uy(PadY0), t = Uy(26);
        float mid = (b + t) / 2f;
        float band = Ux(TwoRowRoom) / ParkingAisle;
        Material across = new(
        (u, v) =>
        {
            int s = (int)MathF.Floor(v / ParkingAisle);
            return (v - (s * ParkingAisle) is > 0.75f and < ParkingAisle - 0.75f) ? Rgb.Hex(0x42454c) : Rgb.Hex(0x2f3138);
        });
        m.Ground(
            l - Ux(3),
            b - Uy(3),
            r + Ux(3),
            t + Uy(3),
            across,
            SkatePadZ);
        Outline(m, l, b, r, t, BowlFloor);
        Line(m, -0.18f, b, 0.18f, t);
        Ring(m, 0f, mid, Uy(7), SkatePadZ);
        m.Ground(-0.6f, mid - 0.6f, 0.6f, mid + 0.6f, Materials.Flat(Chalk), 0.4f);
        foreach (float sx in new float[] { -1f, 1f })
        {
            float goal = sx * Ux(40);
            // Measured from the goal line toward the centre. Min/Max order the corners, because
            // for sx -1 the goal line is the smaller x.
            float near = goal - (sx * Ux(13)), spot = goal - (sx * Ux(5)), pen = goal - (sx * Ux(9));
            Outline(m, Math.Min(goal, near), mid - Uy(15), Math.Max(goal, near), mid + Uy(15), SkatePadZ);
            Outline(m, Math.Min(goal, spot), mid - Uy(7), Math.Max(goal, spot), mid + Uy(7), SkatePadZ);
            m.Ground(pen - 0.5f, mid - 0.5f, pen + 0.5f, mid + 0.5f, Materials.Flat(Chalk), 0.4f);
            Goal(m, goal + (sx * SkatePadZ), mid, Uy(4), sx);
        }

        Bench(m, Ux(-8), Uy(BenchY), true);
        Bench(m, Ux(8), Uy(BenchY), true);
        Bleachers(m, Ux(-26), Uy(-30), Ux(9), 3, -1);
        Bleachers(m, Ux(26), Uy(-30), Ux(9), 3, -1);
        m.Tree(Ux(-43), Uy(42), 4.5f, 6, 51);
        m.Tree(Ux(43), Uy(41), 5, 6.5f, 53);
        m.Shrub(Ux(-44), Uy(-44), 2.5f, 55);
        return m;
    }

    private static void Goal(Model m, float x, float y, float half, float outward)
    {
        using var _ = m.Piece();
        Material posts = Materials.Flat(Chalk), mesh = Materials.Flat(Rgb.Hex(0xDCDCD4).Tone(0.9f));
        float d = x + (outward * 2.5f);
        m.Box(x - SkatePadZ, y - half - SkatePadZ, x + SkatePadZ, y - half + SkatePadZ, 0f, 4.5f, posts, null, false);
        m.Box(x - SkatePadZ, y + half - SkatePadZ, x + SkatePadZ, y + half + SkatePadZ, 0f, 4.5f, posts, null, false);
        m.Box(x - SkatePadZ, y - half, x + SkatePadZ, y + half, 4f, 4.5f, posts, posts, false);
        Vector3 crossPost = new(x, y - half, 4.5f), opposite = new(x, y + half, 4.5f), sand = new(d, y - half, 0.2f),
            sandAcross = new(d, y + half, 0.2f);
        // The back net slopes from the crossbar down to its foot 2.5 outward, and the two
        // triangles close the sides.
        m.Faces.Add(new Model.Face(new[] { crossPost, opposite, sandAcross, sand }, mesh, true));
        m.Faces.Add(new Model.Face(new[] { new Vector3(x, y - half, 0f), crossPost, sand }, mesh, true));
        m.Faces.Add(new Model.Face(new[] { new Vector3(x, y + half, 0f), opposite, sandAcross }, mesh, true));
    }

    /// <summary>An American-football field on a park lot: turf with yard
    /// lines every ten, hash marks, end zones, goal posts, bleachers and
    /// floodlight masts.</summary>
    public static Model Football(float hx, float hy, int lawn = 0)
    {
        Material grass = ParkLawn(lawn);
        Model m = new();
        Yard(m, new Site(hx, hy, 0, false), grass);
        float Ux(float u) => u * hx / 40;
        float Uy(float u) => u * hy / 40;
        // The field of play spans ±l, with end zones from l to r on each side: with hx 40, that is
        // ±35 and 35..43.
        float l = Ux(35), r = Ux(43);
        float b = Uy(-18), t = Uy(20);
        float mid = (b + t) / 2f;
        // Ten equal stripes across the field of play; hx 40 gives yard10 7.
        float yard10 = 2f * l / 10;
        Material ground = new(
        (u, v) =>
        {
            // Counting starts at -l, and the first 0.4 of each stripe is line colour. Past -l, u10
            // is negative and C# gives -1 for an odd remainder, which still picks the second
            // shade, so the stripes keep alternating.
            int u10 = (int)MathF.Floor((u + l) / yard10);
            return((u + l) - (u10 * yard10) < 0.4f) ? Rgb.Hex(0xd9d4bd) : (u10 % 2 == 0 ? Rgb.Hex(0x364334) : Rgb.Hex(0x3b4739));
        });
        m.Ground(-r - Ux(2), b - Uy(2), r + Ux(2), t + Uy(2), ground, SkatePadZ);
        m.Ground(-r, b, -l, t, Materials.Flat(EndZone), BowlFloor);
        m.Ground(l, b, r, t, Materials.Flat(EndZone), BowlFloor);
        Outline(m, -r, b, r, t, BowlFloor);
        for (int ln = 0; ln <= 10; ln++)
        {
            float u = -l + (ln * yard10);
            Line(
                m,
                u - 0.17f,
                b,
                u + 0.17f,
                t);
        }

        // Odd half-steps put a hash pair midway along each stripe, 4 to 5 units either side of the
        // centre line.
        for (int ln = 1; ln < 20; ln += 2)
        {
            float u = -l + ((ln * yard10) / 2f);
            Line(m, u - 0.12f, mid - Uy(5), u + 0.12f, mid - Uy(4));
            Line(m, u - 0.12f, mid + Uy(4), u + 0.12f, mid + Uy(5));
        }

        foreach (float sx in new float[] { -1, 1 })
        {
            // The posts stand one unit beyond each end line.
            FieldGoal(m, sx * (r + Ux(1)), mid);
        }
        // Grandstand down one touchline, a low set opposite.
        Bleachers(m, Ux(-18), Uy(-23), Ux(14), 4, -1);
        Bleachers(m, Ux(18), Uy(-23), Ux(14), 4, -1);
        Bleachers(m, 0, Uy(25), Ux(22), 3, 1);
        foreach (var (sx, sy) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
        {
            Floodlight(m, sx * Ux(45), sy > 0 ? Uy(44) : Uy(-44));
        }

        return m;
    }

    private static void FieldGoal(Model m, float x, float y)
    {
        using var _ = m.Piece();
        Material gold = Materials.Flat(GoalpostGold);
        m.Box(x - BowlFloor, y - BowlFloor, x + BowlFloor, y + BowlFloor, 0f, 3.2f, gold, null, true);
        m.Box(x - 0.25f, y - 2.8f, x + 0.25f, y + 2.8f, 2.8f, 3.2f, gold, gold, false);
        m.Box(x - 0.25f, y - 2.8f - 0.25f, x + 0.25f, y - 2.8f + 0.25f, 3.2f, 10f, gold, null, false);
        m.Box(x - 0.25f, y + 2.8f - 0.25f, x + 0.25f, y + 2.8f + 0.25f, 3.2f, 10f, gold, null, false);
    }

    private static void Floodlight(Model m, float x, float y)
    {
        using var _ = m.Piece();
        m.Box(x - 0.4f, y - 0.4f, x + 0.4f, y + 0.4f, 0f, 16f, Materials.Flat(Palette.Metal.Tone(0.8f)), null, true);
        m.Box(x - 1.8f, y - 0.6f, x + 1.8f, y + 0.6f, 16f, 18f, Materials.Flat(Palette.Dark), Materials.Flat(Rgb.Hex(0xF3EFD8)), false);
    }

    private static void Bleachers(Model m, float x, float y, float half, int rows, int away)
    {
        using var _ = m.Piece();
        Material body = Materials.Flat(Bleacher), lit = Materials.Flat(Bleacher.Tone(1.1f));
        for (int ln = 0; ln < rows; ln++)
        {
            // Each row steps 1.6 in the sign of away and is 1.2 taller. Three rows with away -1
            // run from y-1.6..y at 1.2 to y-4.8..y-3.2 at 3.6. Min/Max keep the corners ordered
            // for a negative step.
            float near = y + (away * ln * 1.6f), far = near + (away * 1.6f);
            m.Box(x - half, Math.Min(near, far), x + half, Math.Max(near, far), 0f, 1.2f + (ln * 1.2f), body, lit, true);
        }
    }

    /// <summary>
    /// The skatepark on a pad: a halfpipe along the far side, a funbox
    /// with a bank on each side, a grind rail, the bowl with a bank up to
    /// its deck, two benches, two trees and a shrub. The drawn surfaces
    /// are backed by solids for the riding height field.
    /// </summary>
    public static Model Skatepark(float hx, float hy, int lawn = 0)
    {
        // Pad units scale by hx/ParkTile and hy/ParkTile, while SkateSurface takes pad units
        // unscaled.
        float X(float px) => px * hx / ParkTile;
        float Y(float px) => px * hy / ParkTile;
        Model m = new();
        Yard(m, new Site(hx, hy, 0, false), ParkLawn(lawn));
        m.Ground(X(-27), Y(PadY0), X(27), Y(25), SkatePad, SkatePadZ);
        Halfpipe(m, X(-27), X(27), Y(9), Y(25), X(4), X(PipeWall), 8f);
        Material concrete = Materials.Concrete(SkateConcrete.Tone(0.94f), 6f);
        m.Box(X(-6), Y(-1), X(6), Y(7), SkatePadZ, 2f, Materials.Flat(SkateConcrete.Tone(0.82f)), Materials.Flat(SkateConcrete.Tone(0.97f)), true);
        Wedge(m, X(-12), Y(-1), X(-6), Y(7), 1.7f, concrete);
        Wedge(m, X(6), Y(-1), X(ParkingAisle), Y(7), 1.7f, concrete, true, -1);
        // Grind rail on two posts.
        using (m.Piece())
        {
            Material steel = Materials.Flat(Palette.Dark.Tone(1.3f));
            float ry = Y(RailY);
            m.Box(X(RailX0), ry - 0.2f, X(-8), ry + 0.2f, 1.4f, RailTop, steel, steel, false);
            m.Box(X(-21), ry - 0.2f, X(-20.4f), ry + 0.2f, SkatePadZ, 1.4f, steel, null, false);
            m.Box(X(-9.6f), ry - 0.2f, X(-9), ry + 0.2f, SkatePadZ, 1.4f, steel, null, false);
        }

        // The bowl at the east end of the pad, with a bank up to its deck
        // from the west.
        float gcx = X(15), gcy = Y(BowlY), ghalf = X(9), gdeck = BowlDeck;
        Bowl(m, gcx, gcy, ghalf, X(BowlRim), gdeck);
        // The bank runs from 5 units west of the bowl to its west edge and rises by the deck
        // height less pad level, so it meets the deck.
        Wedge(m, gcx - ghalf - X(5), gcy - ghalf, gcx - ghalf, gcy + ghalf, gdeck - SkatePadZ, concrete);
        Bench(m, X(RailY), Y(BenchY), true);
        Bench(m, X(14), Y(BenchY), true);
        m.Tree(X(-30), Y(29), 4, 5.5f, 61);
        m.Tree(X(30), Y(-29), DeckRailing, 5, 63);
        m.Shrub(X(29), Y(30), 2.2f, 65);
        return m;
    }

    /// <summary>Reference measures of the skate course in pad metres,
    /// among them the bowl's centre, rim radius and deck height and a
    /// bench position.</summary>
    public static (float, float, Vector2, float, float, float, float, Vector2) SkateLines =>
        (17f, 23f, new Vector2(15f, BowlY), BowlRim, 3f, BowlDeck, 25f, new Vector2(14f, BenchY));

    /// <summary>The height of the riding surface at a point in pad
    /// metres, matching the drawn course: 0 off the pad, SkatePadZ on the
    /// open pad.</summary>
    public static float SkateSurface(float x, float y)
    {
        // Checks run in order and the first match wins. The bench test comes before the off-pad
        // test, so a bench seat reports its height even where it lies outside the pad.
        if (MathF.Abs(y - BenchY) <= 0.6f && MathF.Abs(MathF.Abs(x) - 14f) <= 2.5f)
        {
            return y < -27.7f ? 1.5f : 2.6f;
        }

        // Coordinates are pad units, the values passed to X and Y in Skatepark. A world point maps
        // back by px = x * ParkTile / hx.
        if (MathF.Abs(x) > 27f || y < PadY0 || y > 25f)
        {
            return 0f;
        }

        // Halfpipe: flat bottom, then a quadratic wall up to the deck.
        if (y >= 9f && y <= 25f && MathF.Abs(x) <= 27f)
        {
            float half = 13f;
            float back = MathF.Min(
                MathF.Max((MathF.Abs(x) - half) / 10f, 0f),
                1f);
            return 0.7f + (8f * back * back);
        }

        // Funbox: flat top with a bank down each side.
        if (y >= -1f && y <= 7f && MathF.Abs(x) <= 12f)
        {
            if (MathF.Abs(x) <= 6f)
            {
                return 2f;
            }

            // The bank falls linearly from 2 at |x| 6 to 0.3 at |x| 12, the same 1.7 rise the
            // funbox wedges are drawn with.
            return 0.3f + (1.7f * (12f - MathF.Abs(x)) / 6f);
        }

        if (MathF.Abs(y - RailY) < 0.6f && x >= RailX0 && x <= -8f)
        {
            return 1.8f;
        }

        // Bank up to the bowl's deck, then the bowl: a rounded profile
        // from the floor up to the rim.
        float dx = x - 15f, dz = y - BowlY;
        if (dx < -9f && dx >= RailY && MathF.Abs(dz) <= 9f)
        {
            // Rises 4 over 5 units, from 0.3 at dx -14 to 4.3 at dx -9. This meets the deck height
            // returned at the rim below.
            return 0.3f + (4f * (dx + 9f + 5f) / 5f);
        }

        if (MathF.Abs(dx) <= 9f && MathF.Abs(dz) <= 9f)
        {
            // rf must equal the floor radius Bowl draws, 0.4 of the rim radius, for this profile
            // to agree with the drawn rings.
            float r = MathF.Sqrt((dx * dx) + (dz * dz)), rf = 3f;
            if (r >= BowlRim)
            {
                return 4.3f;
            }

            float f = MathF.Min(
                MathF.Max((BowlRim - r) / (BowlRim - rf), 0f),
                1f);
            // Same curve as the drawn walls: deck height at the rim, easing into the floor with
            // zero slope. For example, f 0.5 leaves a quarter of the deck-to-floor drop above the
            // floor.
            return BowlFloor + ((BowlDeck - BowlFloor) * (1f - f) * (1f - f));
        }

        return SkatePadZ;
    }

    private static void TwoSided(Model m, Material material, params Vector3[] points) =>
        m.Faces.Add(new Model.Face(points, material, true));

    /// <summary>
    /// A halfpipe across the pad: a flat bottom between two walls that
    /// rise on a quadratic curve, each topped by a deck with a steel
    /// coping. The walls are drawn two-sided and backed by solids for the
    /// riding height field.
    /// </summary>
    private static void Halfpipe(Model m, float x0, float x1, float y0, float y1, float deckWidth, float wall, float height)
    {
        // The flat bottom runs between the walls' feet, because each side gives up deckWidth for
        // the deck and wall for the curve.
        float fx0 = x0 + deckWidth + wall, fx1 = x1 - deckWidth - wall;
        Material shell = Materials.Flat(SkateConcrete.Tone(1.02f)), under = Materials.Flat(SkateConcrete.Tone(0.78f)),
            deck = Materials.Flat(SkateConcrete.Tone(0.95f));
        Material rail = Materials.Flat(Palette.Metal.Tone(1.2f));
        // Flat bottom between the two walls.
        m.Box(fx0, y0, fx1, y1, 0f, 0.7f, under, shell, false);
        foreach (int sign in new[] { -1, 1 })
        {
            using var _ = m.Piece();
            // floor is the deck's inner edge, where the wall tops out. wallHead is the wall's
            // foot; for sign -1 it equals fx0, so the wall and the bottom meet.
            float outer = sign < 0 ? x0 : x1, floor = outer - (sign * deckWidth), wallHead = floor - (sign * wall);
            const float cz = PipeFlat;
            float top = cz + height, deckX0 = MathF.Min(outer, floor), deckX1 = MathF.Max(outer, floor);
            m.Box(deckX0, y0, deckX1, y1, 0f, top, under, deck, true);
            // The coping is 0.6 wide on the deck's inner edge, stepping inward by sign.
            m.Box(MathF.Min(floor, floor - (0.6f * sign)), y0, MathF.Max(floor, floor - (0.6f * sign)), y1, top, top + 0.6f, rail, rail, false);
            const int steps = 5;
            for (int k = 0; k < steps; k++)
            {
                float p = k / (float)steps;
                float q = (k + 1) / (float)steps;
                float x = wallHead + (sign * wall * p), ex = wallHead + (sign * wall * q);
                // Quadratic rise from the foot. With height 8 and five steps, the joints sit at 0,
                // 0.32, 1.28, 2.88, 5.12 and 8 above cz.
                float z = cz + (height * p * p), ez = cz + (height * q * q);
                TwoSided(m, shell, new Vector3(x, y0, z), new Vector3(x, y1, z), new Vector3(ex, y1, ez), new Vector3(ex, y0, ez));
                // These end faces close the gap under the curve, from pad level up to the wall, at
                // both y ends.
                TwoSided(m, under, new Vector3(x, y0, SkatePadZ), new Vector3(ex, y0, SkatePadZ), new Vector3(ex, y0, ez), new Vector3(x, y0, z));
                TwoSided(m, under, new Vector3(x, y1, SkatePadZ), new Vector3(ex, y1, SkatePadZ), new Vector3(ex, y1, ez), new Vector3(x, y1, z));
                // One box per step, at the step's mean height, stands in for the curve in the
                // riding height field.
                m.Solids.Add(new Model.Solid(MathF.Min(x, ex), MathF.Max(x, ex), y0, y1, SkatePadZ, (z + ez) / 2f));
            }
        }
    }

    /// <summary>
    /// A round bowl sunk into a square deck: the deck top around the rim,
    /// walls in four rings curving down to a flat floor, and a steel
    /// coping at the rim.
    /// </summary>
    private static void Bowl(Model m, float x, float y, float half, float r, float deck)
    {
        const int seg = 24;
        // The floor radius is 0.4 of the rim radius, and SkateSurface's rf assumes the same ratio.
        float rf = r * 0.4f;
        Material underside = Materials.Flat(SkateConcrete.Tone(0.8f)), interior = Materials.Flat(SkateConcrete.Tone(1.05f)),
            edge = Materials.Flat(SkateConcrete.Tone(0.9f));
        Material rail = Materials.Flat(Palette.Metal.Tone(1.2f));
        // The block up to the deck; its top is drawn as faces around the
        // rim.
        m.Box(x - half, y - half, x + half, y + half, 0f, deck, underside, null, true);
        Vector3 P(int i, float radius, float z)
        {
            float th = i * 6.2831855f / seg;
            return new Vector3(x + (MathF.Cos(th) * radius), y + (MathF.Sin(th) * radius), z);
        }

        // Where the direction of step i meets the square deck's edge.
        Vector3 Edge(int i)
        {
            float th = i * 6.2831855f / seg;
            float c = MathF.Cos(th), s = MathF.Sin(th);
            // Stretching the ray by 1/max(|cos|, |sin|) lands it on the square: half at 0°,
            // half·√2 (the corner) at 45°.
            float reach = half / MathF.Max(MathF.Abs(c), MathF.Abs(s));
            return new Vector3(x + (c * reach), y + (s * reach), deck);
        }

        for (int i = 0; i < seg; i++)
        {
            // Edge(seg) is a full turn and equals Edge(0), so the last quad closes the ring.
            TwoSided(m, interior, P(i, r, deck), Edge(i), Edge(i + 1), P(i + 1, r, deck));
            for (int k = 0; k < 4; k++)
            {
                float p = k / 4f, q = (k + 1) / 4f;
                float rp = r - ((r - rf) * p), rq = r - ((r - rf) * q);
                // Height falls as (1 - p)², steepest at the rim and flat where it meets the floor.
                // The rings sit at 1, 0.5625, 0.25, 0.0625 and 0 of the deck-to-floor drop.
                float zp = BowlFloor + ((deck - BowlFloor) * (1f - p) * (1f - p)), zq = BowlFloor + ((deck - BowlFloor) * (1f - q) * (1f - q));
                TwoSided(m, edge, P(i, rp, zp), P(i + 1, rp, zp), P(i + 1, rq, zq), P(i, rq, zq));
            }
            // Steel coping around the rim.
            TwoSided(m, rail, P(i, r - 0.3f, deck + 0.35f), P(i + 1, r - 0.3f, deck + 0.35f), P(i + 1, r + 0.7f, deck + 0.35f), P(i, r + 0.7f, deck + 0.35f));
        }

        // The floor uses the same 24 points as the innermost ring, so it seals the bottom.
        m.Poly(edge, Enumerable.Range(0, seg).Select(i => P(i, rf, BowlFloor)).ToArray());
    }
}
