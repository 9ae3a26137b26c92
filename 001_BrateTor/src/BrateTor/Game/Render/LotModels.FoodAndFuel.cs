using System.Numerics;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

// The lot shells that are not houses: food, fuel and grocery. Pure geometry, built into a Model.
public static partial class LotModels
{
    // A drive-thru lane beside and behind a shell: an L-shaped asphalt lane with a kerb, grass out
    // to the lot's edges, the pickup window on the shell's east flank and a menu board.
    private static void DriveThru(Model m, Site s, float x0, float x1, float y0, float y1,
        float at, Rgb brand)
    {
        // The lane is 7 m wide and keeps a 1 m gap from the shell, running from x1 + 1 to x1 + 8
        // on the east and from y1 + 1 to y1 + 8 behind.
        float a = x1 + 1f, b = a + 7f, c = y1 + 1f, d = c + 7f;
        Material apron = Materials.Asphalt(Palette.Tarmac.Tone(0.8f), 0, 12);
        m.Ground(a, y0 - 4, b, d, apron, 0.3f);
        m.Ground(x0 - 1f, c, a, d, apron, 0.3f);
        // The lane's kerb, then grass out to the lot's edges.
        var guard = Materials.Flat(Rgb.Hex(0xC9C5BA));
        m.Box(b, y0 - 4, b + 0.8f, d + 0.8f, 0, 0.8f, guard, guard, false);
        m.Box(x0 - 1f, d, b, d + 0.8f, 0, 0.8f, guard, guard, false);
        // The lawn runs 0.4 m past the lot's half-extents.
        m.Ground(b + 0.8f, y0 - 4, s.Hx + 0.4f, s.Hy + 0.4f, Lawn(s), 0.32f);
        m.Ground(x0 - 1f, d + 0.8f, b + 0.8f, s.Hy + 0.4f, Lawn(s), 0.32f);
        // The brand-coloured pickup window against the shell's east flank.
        m.Box(x1, y0 + at - 1f, x1 + 2.2f, y0 + at + 5f, BowlRim, 8.2f, Materials.Flat(brand.Tone(0.9f)), Materials.Flat(brand), false);
        // A vacant lot keeps the lane and the window but gets no menu board and no cars.
        if (s.Vacant)
        {
            return;
        }
        // The menu board at the lane's corner.
        m.Box(b - 1.2f, c - 4, b - 0.4f, c, 0, 5f, Board(brand, Rgb.Hex(0xF4F2EA), 5f, false, s.Variant), Materials.Flat(brand), false);
        float qx = (a + b) / 2f;
        if (Materials.Noise(s.Variant, 1, 83) > BowlFloor)
        {
            Car(m, qx, y0 + at + 2f, Rgb.Hex(CarColors[s.Variant % CarColors.Length])); // at the window
        }
        // The queued car sits 12 m behind the one at the window. It is drawn only when the stretch
        // from y0 + at + 8 to the lane's turn is at least PipeWall.
        if (Materials.Noise(s.Variant, 2, 83) > 0.5f && c - (y0 + at + 8f) >= PipeWall)
        {
            Car(m, qx, y0 + at + 14f, Rgb.Hex(CarColors[(s.Variant + 1) % CarColors.Length]));
        }
    }

    // A striped stall row: bay marks and parked cars, at most `most` of them; Vacant leaves the
    // pavement bare.
    private static void StallRow(Model m, Site s, float x0, float x1, float y, int most)
    {
        // Bays are one per 7 m, never fewer than one, and stretched to fill the row: 30 m gives 4
        // bays of 7.5 m. Drawing bays + 1 marks closes both ends.
        int bays = System.Math.Max(1, (int)((x1 - x0) / 7f));
        float w = (x1 - x0) / bays;
        var line = Materials.Flat(Rgb.Hex(0xD8D6C8));
        for (int i = 0; i <= bays; i++)
        {
            m.Ground(x0 + i * w - 0.5f, y, x0 + i * w + 0.5f, y + 11f, line, 0.4f);
        }
        if (s.Vacant)
        {
            return;
        }
        int n = 0;
        for (int i = 0; i < bays && n < most; i++)
        {
            if (Materials.Noise(i, y, s.Variant + 89) > 0.45f)
            {
                // n advances only when a car is parked, so parked cars take consecutive colours
                // and the count stops at most.
                Car(m, x0 + (i + 0.5f) * w, y + 5.5f, Rgb.Hex(CarColors[(n++ + s.Variant + 2) % CarColors.Length]));
            }
        }
    }

    // ------------------------------------------------------------------ food

    // A small food shell: a diner or a cafe, chosen by the variant's lowest bit; the rest of the
    // variant picks the look within the kind.
    private static void CafeOrDiner(Model m, Site s)
    {
        if (IsDiner(s.Variant))
        {
            // The kind is read from the lowest bit and then dropped by halving, so Diner and Cafe
            // see only the remaining bits. Variant 7 opens a diner with look 3.
            s.Variant /= 2;
            Diner(m, s);
        }
        else
        {
            s.Variant /= 2;
            Cafe(m, s);
        }
    }

    // The food kind a variant opens as: odd variants are diners.
    private static bool IsDiner(int look)
    {
        // C# remainder keeps the sign, so a negative odd variant gives -1 here and opens as a
        // cafe.
        return look % 2 == 1;
    }

    // The diner: a steel barrel with rounded ends on a brick plinth, a vestibule with the door and
    // a sign on the roof.
    private static void Diner(Model m, Site s)
    {
        Yard(m, s, Materials.Paving(Rgb.Hex(0xBDB6A7), 6f));
        Rgb stripe = s.Pick(DinerStripes);
        float half = System.Math.Min(s.Hx - 3, 20f);
        float d = System.Math.Min(11f, s.Hy - 3f);
        var (y0, _, back) = Footprint(s, s.Hy - 3f, 6f, d, -s.Hy + System.Math.Min(8f, s.Hy * 0.45f), false);
        float dy1 = y0 + d;
        // The end caps have radius g, half the depth, so the straight box from -half + g to half -
        // g plus the caps spans exactly -half to half. With half 20 and d 11, the box runs to
        // ±14.5 and the caps reach ±20.
        float g = d / 2f;
        float cy = (y0 + dy1) / 2f;
        var steel = Rgb.Hex(0xCFD3D6);
        // Steel courses 1.6 m wide, a window band with mullions, and two stripes in the brand colour.
        var band = new Material((u, v) =>
        {
            // The barrel starts on the 1.2 m plinth, so h is the height above ground. Windows run
            // from 4.2 to 7.6 m, and the stripes sit at 2.6–3.6 and 8.2–8.9 m. The glass shades
            // from the dark tone at the sill to the light one at the head across the band's 3.4 m.
            float h = v + 1.2f;
            if (h >= 4.2f && h < 7.6f)
            {
                // Boards on a vacant diner alternate tone every 4 m along the wall.
                return s.Vacant ? Palette.Boards.Tone(0.8f + 0.2f * (System.MathF.Floor(u / 4f) % 2f))
                    : u % 3.5f < 0.6f ? Rgb.Hex(0x8A9094)
                    : Rgb.Hex(0x4B6A7C).Mix(Rgb.Hex(0xCFE2E6), (h - 4.2f) / 3.4f);
            }

            return h >= 2.6f && h < 3.6f || h >= 8.2f && h < 8.9f ? stripe
                : steel.Tone(u % 1.6f < 0.5f ? 0.9f : 1f);
        });
        // The brick plinth the barrel sits on.
        m.Box(-half + 1f, y0 + 1f, half - 1f, dy1 - 1f, 0f, 1.2f, Materials.Brick(Rgb.Hex(0x9C5A44)));
        var barrel = Materials.Patch(band, 0f, 6f, 0f, 7f,
            s.Vacant ? Materials.Flat(Palette.Boards) : Materials.Door(Rgb.Hex(0x8A9094)));
        m.Box(-half + g, y0, half - g, dy1, 1.2f, PipeWall, [band, band, band, band], Materials.Flat(steel.Tone(0.92f)), true);
        // Its rounded end caps, then the roof between them.
        foreach (float bx in new[] { -half + g, half - g })
        {
            m.Cylinder(bx, cy, g, 1.2f, PipeWall, band, Materials.Flat(steel.Tone(0.92f)), 14, true);
        }

        // The roof stays 2.5 m inside the barrel's front and back so it sits within the caps'
        // curve.
        m.Box(-half + g, cy - g + 2.5f, half - g, cy + g - 2.5f, PipeWall, 11.5f, Materials.Flat(steel.Tone(0.85f)), Materials.Flat(steel.Tone(0.95f)));
        // The vestibule with the door, and the roof sign above the barrel.
        m.Box(-3f, y0 - 3f, 3f, y0, 0, 9.5f, [barrel, Materials.Flat(steel), Materials.Flat(steel), Materials.Flat(steel)], Materials.Flat(stripe));
        float ex = System.Math.Min(8f, half - 4f);
        m.Box(-ex, cy - 0.4f, ex, cy + 0.4f, 11.5f, 16f,
            Board(stripe, Rgb.Hex(0xF4F2EA), 4.5f, s.Vacant, s.Variant + 9), Materials.Flat(stripe.Tone(0.9f)));
        // The sign's post at its west end.
        m.Box(-ex + 1f, cy - 0.3f, -ex + 1.6f, cy + 0.3f, 11.5f, 16f,
            Materials.Flat(Palette.Dark));
        if (back)
        {
            Parking(m, s, -s.Hy, y0 - 6f, 2, null);
        }
        else if (!s.Vacant && y0 - 3f - (-s.Hy) >= 3f)
        {
            // Stopping short of -5 keeps the shrubs west of the vestibule, which spans -3 to 3.
            for (float x = -half + 4f; x < -5f; x += 6f)
            {
                m.Shrub(x, y0 - 1.5f, 1.6f, (int)x + s.Variant);
            }
        }
    }

    // The cafe: a hip-roofed shop with a display window and an off-centre door, a striped awning
    // and a sign board over the front, tables in front and a shade tree.
    private static void Cafe(Model m, Site s)
    {
        Yard(m, s, Materials.Paving(Rgb.Hex(0xBDB6A7), 6f));
        Rgb awning = s.Pick(CafeAwnings);
        Rgb wall = s.Pick(CafeWalls);
        float half = System.Math.Min(s.Hx - 2f, 14f);
        var (y0, y1, back) = Footprint(s, s.Hy - System.Math.Min(3f, s.Hy * 0.15f), 8f, 22f, -s.Hy + System.Math.Min(8f, s.Hy * 0.5f), false);
        float w = 2f * half;
        Material skin = s.Variant % 2 == 0 ? Materials.Siding(wall) : Materials.Brick(wall.Mix(Rgb.Hex(0x9C5A44), 0.4f));
        // A display window across the front and the door set off centre.
        var skinFacade = Materials.Patch(skin, 1.5f, w - 1.5f, 1f, 9f, Materials.Shopfront(8f, s.Vacant));
        skinFacade = Materials.Patch(skinFacade, w * 0.7f - 3f, w * 0.7f + 3f, 0f, 8.5f,
            s.Vacant ? Materials.Flat(Palette.Boards) : Materials.Door(awning.Tone(0.7f)));
        var sideClap = Materials.Windows(skin, 13f, Trim, s.Vacant, 13f, 3f, 6f, 9f, 5f, 0f);
        m.Box(-half, y0, half, y1, 0, 13f, [skinFacade, sideClap, ShopBack(wall, w, s.Vacant), sideClap], null, true);
        m.Hip(-half, y0, half, y1, 13f, 6f, Materials.Corrugated(awning.Tone(0.75f)), 1f);
        // The awning, a sloped striped slab over the shopfront with a valance along its edge;
        // a vacant shop keeps only a bracket.
        float edge = System.Math.Min(4.5f, 6f);
        float z0 = 9f, z3 = 11.5f;
        if (s.Vacant)
        {
            m.Box(-half + 1f, y0 - edge, -half + 1.5f, y0, z0, z0 + 0.4f, Materials.Flat(Palette.Dark));
        }
        else
        {
            var fascia = Materials.Stripes(awning, Rgb.Hex(0xF4F0E2), 2.5f);
            // The awning rises from 9 m at its outer edge, 4.5 m out, to 11.5 m where it meets the
            // wall.
            m.Poly(fascia, [new Vector3(-half + 1f, y0 - edge, z0), new Vector3(half - 1f, y0 - edge, z0),
                new Vector3(half - 1f, y0, z3), new Vector3(-half + 1f, y0, z3)]);
            m.Box(-half + 1f, y0 - edge, half - 1f, y0 - edge + 0.4f, z0 - 1.2f, z0, fascia);
        }

        // lz is 13 - 11.5 - 0.5 = 1 m, the same height as the sign box from 11.7 to 12.7.
        float lx = System.Math.Min(8f, half - 2f), lz = 13f - z3 - 0.5f;
        m.Box(-lx, y0 - 0.5f, lx, y0, z3 + 0.2f, 12.7f,
            Board(Rgb.Hex(0x3A3531), Rgb.Hex(0xF4E2A1), lz, s.Vacant, s.Variant + 11));
        // Tables in front of the awning, west of the door.
        if (!s.Vacant && y0 - (-s.Hy) >= 5f)
        {
            // Tables stand 7 m in front of the wall (the awning depth plus 2.5 m). They are pulled
            // back when needed to keep 2.5 m from the lot front, which the guard above requires to
            // be at least 5 m away.
            float tz = y0 - System.Math.Min(edge + 2.5f, y0 + s.Hy - 2.5f);
            // Tables stop 5 m short of the door centre. With half 14 the door is at x = 5.6, so
            // tables stand at -10 and -3.
            for (float x = -half + 4f; x < w * 0.7f - half - 5f; x += 7f)
            {
                Table(m, x, tz, awning, true);
            }
        }

        if (back)
        {
            Parking(m, s, -s.Hy, y0 - 8f, 2, null);
        }

        if (!s.Vacant && s.Hx - half >= 7f) // the one shade tree a working cafe keeps
        {
            m.Tree(s.Hx - 4f, y0 + 3f, DeckRailing, 7f, 3 + s.Variant);
        }
    }

    // A cafe table with two chairs and, optionally, a striped parasol.
    private static void Table(Model m, float x, float y, Rgb cloth, bool umbrella)
    {
        // The using block ends the piece even when a table without a parasol returns early.
        using (m.Piece())
        {
            Rgb cup = Rgb.Hex(0xEFE9DA);
            m.Cylinder(x, y, 1.4f, 2.2f, 2.7f, Materials.Flat(cup), Materials.Flat(cup), 8, false);
            m.Box(x - 0.25f, y - 0.25f, x + 0.25f, y + 0.25f, 0, 2.2f, Materials.Flat(Palette.Dark), null, false);
            foreach (float ux in new[] { -2.4f, 2.4f }) // two chairs
            {
                m.Box(x + ux - 0.6f, y - 0.6f, x + ux + 0.6f, y + 0.6f, 0, 1.6f,
                    Materials.Flat(Palette.Dark.Tone(1.3f)), null, false);
            }

            if (!umbrella)
            {
                return;
            }

            // The parasol: pole, then a tent roof (the shared hip) in stripes.
            m.Box(x - 0.2f, y - 0.2f, x + 0.2f, y + 0.2f, 2.7f, 6.5f, Materials.Flat(cup.Tone(0.8f)), null, false);
            m.Hip(x - 2.6f, y - 2.6f, x + 2.6f, y + 2.6f, 6f, RailTop, Materials.Stripes(cloth, cup, 1.3f), 0f);
        }
    }

    // ------------------------------------------------------------------ restaurant

    // A restaurant: brick or siding, gabled or hipped, with a porch and shrubs, a terrace east of
    // the building on wide lots or in front of it on narrow ones, and a menu board at the corner.
    private static void Restaurant(Model m, Site s)
    {
        Yard(m, s, Lawn(s));
        Rgb roof = s.Pick(RestaurantRoofs);
        Rgb wall = s.Pick(RestaurantWalls);
        // Wide or narrow: a wide lot leaves room for a patio east of the main block.
        bool patio = 2f * s.Hx - 6f >= 34f;
        float gap = patio ? System.Math.Min(16f, s.Hx * 0.4f) : 0f;
        float fw = System.Math.Min(44f, 2f * s.Hx - 6f - (patio ? gap + 2f : 0));
        // The building, the 2 m walk and the patio are centred as one group. With Hx 25 the gap is
        // 10, the building is 32 m wide from -22 to 10, and the patio runs from 12 to 22.
        float fx0 = -(fw + (patio ? gap + 2f : 0f)) / 2f;
        float fx1 = fx0 + fw;
        var (y0, y1, back) = Footprint(s, s.Hy - System.Math.Min(4f, s.Hy * 0.15f), patio ? 6f : 13f, 28f, -s.Hy + System.Math.Min(patio ? 8f : 14f, s.Hy * 0.55f), false);
        float width = fx1 - fx0;
        m.Ground(fx0 - 1.5f, y0 - (patio ? 6f : 13f) + 1f, fx1 + 1.5f, y1 + 1.5f,
            Materials.Paving(Rgb.Hex(0xC5BDAC), 5f), 0.3f);
        // The wall material comes from the variant's third bit and the roof shape from its lowest,
        // so the two vary independently.
        Material main = s.Variant / 4 % 2 == 0 ? Materials.Brick(wall) : Materials.Siding(wall);
        var skin = Materials.Windows(main, 11f, Trim, s.Vacant, 11f, 3f, 5.5f, 8f, 5f, 0f);
        var front = Materials.Patch(skin, width / 2f - 3f, width / 2f + 3f, 0f, 8.5f,
            s.Vacant ? Materials.Flat(Palette.Boards) : Materials.Door(Rgb.Hex(0x5A3426)));
        var side = Materials.Windows(main, 11f, Trim, s.Vacant, 11f, 3f, 5.5f, 8f, 5f, 0f);
        m.Box(fx0, y0, fx1, y1, 0, 11f, [front, side, ShopBack(wall, width, s.Vacant), side], null, true);
        Material shingles = Materials.Shingles(roof);
        if (s.Variant % 2 == 0)
        {
            m.Gable(fx0, y0, fx1, y1, 11f, System.Math.Min(9f, (y1 - y0) * 0.4f), shingles, main, true, 1.5f);
        }
        else
        {
            m.Hip(fx0, y0, fx1, y1, 11f, System.Math.Min(8f, (y1 - y0) * 0.35f), shingles, 1.5f);
        }

        Porch(m, width / 2f + fx0 - 5f, width / 2f + fx0 + 5f, y0, 3f, 9f, Materials.Shingles(roof.Tone(0.9f)));
        if (!s.Vacant)
        {
            for (float x = fx0 + 3f; x < fx1 - 2f; x += 5f)
            {
                // The porch spans 5 m either side of the door, so skipping 7 m leaves 2 m clear
                // beyond it.
                if (System.Math.Abs(x - (fx0 + width / 2f)) > 7f) // keep the porch steps clear
                {
                    m.Shrub(x, y0 - 2f, 1.8f, (int)x + s.Variant);
                }
            }
        }

        Rgb cloth = s.Pick(Umbrellas);
        if (patio && gap >= PipeWall)
        {
            Patio(m, s, fx1 + 2f, fx1 + 2f + gap, y0, System.Math.Min(y1, y0 + 17f), cloth);
        }
        else if (!patio && y0 - 13f + 1f - (-s.Hy) >= 0)
        {
            // A narrow lot puts its terrace in front of the building.
            Patio(m, s, fx0, fx1, y0 - 11f, y0 - DeckRailing, cloth);
        }

        if (back)
        {
            Parking(m, s, -s.Hy, y0 - (patio ? 6f : 13f), System.Math.Max(2, (int)(s.Hx / PipeWall)), null);
        }

        // The menu board on its plinth at the lot's front corner.
        float cxb = s.Hx - 9f, zb = -s.Hy + 2f;
        m.Box(cxb - 6f, zb - 1.2f, cxb + 6f, zb + 1.2f, 0, 3f, Materials.Paving(Palette.Stone, 2f), Materials.Flat(Palette.Stone.Tone(1.05f)), false);
        m.Box(cxb - 5f, zb - 0.6f, cxb + 5f, zb + 0.6f, 3f, 8.5f,
            Board(roof, Rgb.Hex(0xF4E2A1), 5.5f, s.Vacant, s.Variant + 13), Materials.Flat(roof), false);
    }

    // A railed terrace: paving, a low rail on three sides, two planters with shrubs and a grid of
    // tables with parasols. Too small a space gets nothing.
    private static void Patio(Model m, Site s, float x0, float x1, float y0, float y1, Rgb cloth)
    {
        // Below 8 by 6 m nothing is drawn at all, neither paving nor rail.
        if (x1 - x0 < 8f || y1 - y0 < 6f)
        {
            return;
        }

        m.Ground(x0, y0, x1, y1, Materials.Paving(Rgb.Hex(0xC9A68A), 4f), 0.35f);
        var rail = Materials.Flat(Rgb.Hex(0x3A3531));
        // Rails run along the front, east and west sides, and the back edge at y1 stays open.
        m.Box(x0, y0, x1, y0 + 0.4f, 0.35f, 2.5f, rail);
        m.Box(x1 - 0.4f, y0, x1, y1, 0.35f, 2.5f, rail);
        m.Box(x0, y0, x0 + 0.4f, y1, 0.35f, 2.5f, rail);
        if (s.Vacant)
        {
            return;
        }

        foreach (var (bx, by) in new[] { (x0 + 1.5f, y0 + 1.5f), (x1 - 1.5f, y0 + 1.5f) }) // planters
        {
            m.Box(bx - 1.3f, by - 1.3f, bx + 1.3f, by + 1.3f, 0, 1.8f, Materials.Flat(Rgb.Hex(0x9A6A4A)), Materials.Flat(Dirt));
            m.Shrub(bx, by, 1.6f, (int)(bx + by) + s.Variant, Rgb.Hex(0x4F8A3A));
        }

        // Tables sit on an 8 m grid starting 5 m in, so a 12 m wide terrace holds a single column.
        for (float y = y0 + 5f; y <= y1 - 3f; y += 8f)
        {
            for (float x = x0 + 5f; x <= x1 - 4f; x += 8f)
            {
                Table(m, x, y, cloth, true);
            }
        }
    }

    // ------------------------------------------------------------------ gas

    // A filling station: a small store at the back of the lot, a pump island in front of it and
    // a price sign at the lot's front corner.
    private static void GasStation(Model m, Site s)
    {
        Yard(m, s, Materials.Paving(Rgb.Hex(0xC9C5BA), PipeWall));
        Rgb brand = s.Pick(GasBrands);
        float sx = System.Math.Min(s.Hx - 4f, PipeWall);
        float py0 = s.Hy - System.Math.Min(3f, s.Hy * 0.12f), py1 = py0 - System.Math.Min(11f, s.Hy * 0.4f);
        Store(m, s, -sx, sx, py1, py0, PipeWall, brand, false);
        // The pump island between the store and the street: two rows on even variants when
        // there is room.
        float qx = System.Math.Min(s.Hx - 4.5f, 20f);
        // The island stops 5 m short of the store and is at most 24 m deep. Two rows need both the
        // full 24 m and an even variant.
        float qy0 = -s.Hy + System.Math.Min(7f, s.Hy * 0.35f), qy1 = System.Math.Min(py1 - 5f, qy0 + 24);
        Forecourt(m, s, -qx, qx, qy0, qy1, s.Variant % 2 == 0 && qy1 - qy0 >= 24f ? 2 : 1, brand);
        PriceSign(m, s, s.Hx - 2.5f, -s.Hy + 2.5f, 20, brand);
    }

    // A filling station with a wider, taller convenience store, two pump rows when there is room,
    // cars parked at the store front and a taller price sign.
    private static void GasConvenience(Model m, Site s)
    {
        Yard(m, s, Materials.Asphalt(Palette.Tarmac, 0, 12));
        Rgb brand = s.Pick(GasBrands);
        float sx = System.Math.Min(s.Hx - 3f, 30f);
        float py0 = s.Hy - System.Math.Min(3f, s.Hy * 0.1f), py1 = py0 - System.Math.Min(22f, s.Hy * 0.4f);
        Store(m, s, -sx, sx, py1, py0, 13, brand, true);
        if (!s.Vacant && s.Hx - sx >= 2f) // cabinets along the store front
        {
            float shx = System.Math.Min(sx - 4f, 14);
            m.Box(shx, py1 - 3f, shx + 5f, py1 - 0.5f, 0, 4f, Materials.Flat(Rgb.Hex(0xEEF1F2)), Materials.Flat(Rgb.Hex(0xD9DFE2)));
            m.Box(shx + 0.5f, py1 - 3.05f, shx + 4.5f, py1 - 3f, 2.2f, 3.4f, Materials.Flat(Rgb.Hex(0x3F7FB8)), null, false);
            m.Box(-sx + 1f, py1 - 3, -sx + 3f, py1 - 1, 0f, 5f, Materials.Flat(Rgb.Hex(0xC8352B)), Materials.Flat(Rgb.Hex(0xE8E2D2)), false);
        }

        float qx = System.Math.Min(s.Hx - 5f, 26);
        float qy0 = -s.Hy + System.Math.Min(7f, s.Hy * 0.35f), qy1 = System.Math.Min(py1 - PipeWall, qy0 + 24);
        Forecourt(m, s, -qx, qx, qy0, qy1, qy1 - qy0 >= 24f ? 2 : 1, brand);
        // Cars need at least 17 m between the pumps and the store front, after 3 m is taken off.
        float dy = py1 - qy1 - 3f; // room between the pumps and the store for parked cars
        if (!s.Vacant && dy >= 17f)
        {
            for (int i = 0; i < 2; i++)
            {
                float bx = -sx + 5f + i * (7f * 1.5f);
                // Slots are 10.5 m apart, starting 5 m in from the store's west corner. A slot is
                // skipped when its east end would reach the cabinets at min(sx - 4, 14).
                if (bx + 3f >= System.Math.Min(sx - 4f, 14))
                {
                    continue;
                }

                Car(m, bx, py1 - 1f - 5f - 0.5f, Rgb.Hex(CarColors[(i + s.Variant + 1) % CarColors.Length]));
            }
        }

        PriceSign(m, s, s.Hx - 3f, -s.Hy + 3f, 24, brand);
    }

    // One store box: a brand band over a glazed front and a centred door, stucco flanks, a
    // parapet, and on wide, deep stores a rooftop unit.
    private static void Store(Model m, Site s, float x0, float x1, float y0, float y1, float h, Rgb brand, bool wide)
    {
        Rgb wall = Rgb.Hex(wide ? 0xE2DCCB : 0xE8E4DA);
        float width = x1 - x0;
        // Everything from band upward is the sign band: its lowest 0.8 m is the light strip and
        // the brand colour fills the rest. Glass fills the area below h - 4, set 1.5 m in from
        // each corner.
        float band = h - DeckRailing;
        var skin = Materials.Shopfront(band - 0.5f, s.Vacant);
        var door = s.Vacant ? Materials.Flat(Palette.Boards) : Materials.Door(Rgb.Hex(0x3A4A55));
        var facade = new Material((u, v) =>
        {
            return v >= band ? s.Vacant ? Rgb.Hex(0x9A958A) // the band, unlit
                : v < band + 0.8f ? Rgb.Hex(0xF4F2EA)       // a light strip under it
                : brand                                      // the brand band
                : u >= 1.5f && u < width - 1.5f && v < h - 4f ? skin(u, v) : wall;
        });
        // The door is capped at h - 4 so it stays within the glazing.
        facade = Materials.Patch(facade, width / 2f - 3f, width / 2f + 3f, 0f, System.Math.Min(8f, h - 4f), door);
        var side = Materials.Stucco(wall);
        m.Box(x0, y0, x1, y1, 0, h, [facade, side, ShopBack(wall, width, s.Vacant), side], null, true);
        m.Parapet(x0, y0, x1, y1, h, wall.Tone(0.85f), Materials.Gravel(Roof), 1.2f, 1f);
        if (wide && y1 - y0 >= 14f) // a rooftop unit
        {
            m.Box(x1 - PipeWall, y1 - 8f, x1 - 4f, y1 - 3f, h + 0.5f, h + DeckRailing, Materials.Corrugated(Palette.Metal), Materials.Flat(Rgb.Hex(0x8A8C8E)));
        }
    }

    // The pump islands: a paved apron, then per row and column a slab, its pumps (one near each
    // end of a long island, one in the middle of a short one), a canopy post with a brand-coloured
    // cap, and cars on either side.
    private static void Forecourt(Model m, Site s, float x0, float x1, float y0, float y1, int rows, Rgb brand)
    {
        // There is one island per 15 m of width, from one to four. A 40 m court gets two islands,
        // 20 m apart.
        int pumps = System.Math.Clamp((int)((x1 - x0) / 15f), 1, 4);
        float px = (x1 - x0) / pumps, py = (y1 - y0) / rows;
        Rgb slab = Rgb.Hex(0xD6D2C6), accent = s.Pick(GasAccents);
        m.Ground(x0 - 2f, y0 - 2f, x1 + 2f, y1 + 2f, Materials.Paving(Rgb.Hex(0xD2CEC2), PipeWall), 0.35f);
        int queue = 0;
        for (int row = 0; row < rows; row++)
        {
            for (int auto = 0; auto < pumps; auto++)
            {
                float x = x0 + (auto + 0.5f) * px, py0 = y0 + (row + 0.5f) * py;
                // An island is at most 9 m long and leaves at least 2 m at each end of its row. A
                // long enough island carries a pump 1.6 m in from each end; a shorter one carries
                // a single central pump.
                float span = System.Math.Min(9f, py - 4f) / 2f;
                m.Box(x - 1.3f, py0 - span, x + 1.3f, py0 + span, 0.35f, 1f, Materials.Flat(slab.Tone(0.9f)), Materials.Flat(slab));
                if (!s.Vacant)
                {
                    // The pumps on the island.
                    foreach (float cy in span >= DeckRailing ? new[] { py0 - span + 1.6f, py0 + span - 1.6f } : new[] { py0 })
                    {
                        var shaft = new Material((u, v) =>
                        {
                            return v >= 4.6f ? brand : v >= 2.8f && v < 3.6f ? Rgb.Hex(0x2F3B44) : Rgb.Hex(0xF0EEE6);
                        })
                        ;
                        m.Box(x - 1f, cy - 1.1f, x + 1f, cy + 1.1f, 1f, 6.5f, shaft, Materials.Flat(brand.Tone(1.1f)));
                    }

                    m.Box(x - 0.3f, py0 - 0.3f, x + 0.3f, py0 + 0.3f, 1f, 8f, Materials.Flat(Rgb.Hex(0x5E6063)));
                    var gable = new Material((u, v) => v < 0.6f ? accent : brand);
                    m.Box(x - 0.4f, py0 - 2f, x + 0.4f, py0 + 2f, 8f, 10.5f, gable, Materials.Flat(brand.Tone(1.1f)));
                    foreach (int dir in new[] { -1, 1 })
                    {
                        float cx = x + dir * 4.6f;
                        // The east car of island n and the west car of island n + 1 both use key
                        // 2n + 1, so the lane between them is filled or left empty together. A car
                        // is placed only when its 4.8 m body stays on the apron, and queue
                        // advances only for placed cars.
                        if (Materials.Noise(auto * 2 + dir, row, s.Variant + 71) > 0.45f && cx - 2.4f > x0 - 2f && cx + 2.4f < x1 + 2f)
                        {
                            Car(m, cx, py0, Rgb.Hex(CarColors[(queue++ + s.Variant) % CarColors.Length]));
                        }
                    }
                }
            }
        }
    }

    // The freestanding price sign: a pole and a panel with a lit header and rows of prices in the
    // accent colour; unlit when the station is vacant.
    private static void PriceSign(Model m, Site s, float x, float y, float h, Rgb brand)
    {
        using (m.Piece())
        {
            float pxw = System.Math.Min(4f, s.Hx * 0.25f);
            m.Box(x - 0.6f, y - 0.6f, x + 0.6f, y + 0.6f, 0, h - 9f, Materials.Flat(Rgb.Hex(0x5E6063)));
            Rgb accent = s.Pick(GasAccents);
            // The panel is 2 · pxw wide and 9 m tall, from h - 9 to h, with u running across its
            // width.
            var panel = new Material((u, v) =>
            {
                if (s.Vacant)
                {
                    return Rgb.Hex(0x8F8A7E); // unlit price panel and frame
                }

                if (v >= 6.5f || u < 0.6f || u >= 2f * pxw - 0.6f) // frame rails
                {
                    return v >= 6.5f && v < 8.4f && u >= 1f && u < 2f * pxw - 1f
                        ? Rgb.Hex(0xF4F2EA) // lit header band
                        : brand;
                }

                // Price lines: accent digits on the dark panel.
                float dv = v % 2.2f;
                // Price lines repeat every 2.2 m of height and are lit from 0.5 to 1.6 m within
                // each repeat. Digits are 1 m wide on a 1.4 m pitch.
                bool line = dv >= 0.5f && dv < 1.6f && u >= 1.2f && u < 2f * pxw - 1.2f && (u + 0.4f) % 1.4f < 1f;
                return line ? accent.Mix(Rgb.Hex(0xFFFFFF), 0.5f) : Rgb.Hex(0x2A2A2E);
            })
            ;
            m.Box(x - pxw, y - 0.8f, x + pxw, y + 0.8f, h - 9f, h, panel, Materials.Flat(s.Vacant ? Rgb.Hex(0x8F8A7E) : brand));
        }
    }

    // ------------------------------------------------------------------ grocery

    // A supermarket: a concrete box with a brand band and two shopfronts, rooftop units, a taller
    // entrance block with an arched or gabled roof, a glazed vestibule with cart rows either side,
    // parking with cart corrals, and a pole sign at the lot's front corner.
    private static void Grocery(Model m, Site s)
    {
        Yard(m, s, Materials.Paving(Rgb.Hex(0xB5AFA2), 7f));
        Rgb brand = s.Pick(GroceryBrands);
        Rgb wall = s.Pick(GroceryWalls);
        float x0 = -System.Math.Min(s.Hx - 4f, 42f), x1 = -x0, width = x1 - x0;
        var (y0, y1, back) = Footprint(s, s.Hy - System.Math.Min(3f, s.Hy * 0.12f), 6f, 50f, -s.Hy + System.Math.Min(9f, s.Hy * 0.45f), false);
        m.Ground(x0 - 1f, y0 - 6f + 1f, x1 + 1f, y1 + 1f, Materials.Paving(Rgb.Hex(0xC5BDAC), 5f), 0.3f);
        Material main = Materials.Concrete(wall, 12f);
        var skinFront = new Material((u, v) =>
        {
            // The band from 11 to 14 m also runs round both sides, since skinFront skins the
            // flanks too.
            return v >= 11 && v < 14 ? s.Vacant ? wall.Tone(0.8f) : brand : main(u, v);
        })
        ;
        float dw = System.Math.Min(26f, width * 0.34f), ix0 = -dw / 2f, ix1 = dw / 2f;
        // u runs from the west corner at x0, so each shopfront is 11 m wide and keeps a 1 m gap
        // from the entrance block. With x0 at -42 and dw 26, they cover u 17–28 and 56–67.
        var front = Materials.Patch(skinFront, ix0 - x0 - 12f, ix0 - x0 - 1f, 0f, 8.5f, Materials.Shopfront(8f, s.Vacant));
        front = Materials.Patch(front, ix1 - x0 + 1f, ix1 - x0 + 12, 0f, 8.5f, Materials.Shopfront(8f, s.Vacant));
        m.Box(x0, y0, x1, y1, 0, 15f, [front, skinFront, ShopBack(wall, width, s.Vacant), skinFront], null, true);
        m.Parapet(x0, y0, x1, y1, 15f, wall.Tone(0.85f), Materials.Gravel(Roof), 1.2f, 1.5f);
        // Two rooftop units above the parapet.
        foreach (float tx in new[] { x0 + width * 0.25f, x0 + width * 0.7f })
        {
            // Both rooftop units need a store at least 24 m deep.
            if (y1 - y0 >= 24f)
            {
                m.Box(tx, y1 - 14f, tx + 7f, y1 - 8f, 15.5f, 19f, Materials.Corrugated(Palette.Metal), Materials.Flat(Rgb.Hex(0x8A8C8E)));
            }
        }

        // The entrance block: a taller front carrying the sign, under an arched or gabled roof.
        bool arch = s.Variant % 2 == 1;
        // The entrance block stands 1.5 m proud of the front and reaches 5 m into the store, and
        // its gable runs 4 m further back.
        float az0 = 20f, by0 = y0 - 1.5f, by1 = y0 + 5f;
        var arcade = Materials.Flat(s.Vacant ? wall.Tone(0.9f) : brand.Mix(wall, 0.25f));
        var sign = Board(SignWhite, brand.Tone(0.8f), 5f, s.Vacant, s.Variant + 25);
        // The sign is 18 m wide and centred on the block, from 12 to 17 m up, above a shopfront
        // set 1 m in from each side.
        var parapet = Materials.Patch(Materials.Patch(main, 1f, dw - 1f, 0f, 9f, Materials.Shopfront(9f, s.Vacant)), dw / 2f - 9f, dw / 2f + 9f, 12f, 17f, sign);
        m.Box(ix0, by0, ix1, by1, 0, az0, [parapet, main, main, main], Materials.Flat(wall.Tone(0.8f)), true);
        if (arch)
        {
            ArchFront(m, ix0, ix1, by0, by1, az0, System.Math.Min(8f, dw * 0.3f), arcade, Materials.Corrugated(brand.Tone(0.85f)));
        }
        else
        {
            m.Gable(ix0, by0, ix1, by1 + 4f, az0, System.Math.Min(9f, dw * 0.35f), Materials.Corrugated(brand.Tone(0.85f)), arcade, false, 0.8f);
        }

        // The glazed vestibule in front of the entrance, its brand-coloured fascia, and cart rows
        // either side of it.
        float vx = System.Math.Min(dw / 2f - 2f, 9f);
        float vy = by0 - System.Math.Min(5f, 4.5f);
        var glass = s.Vacant ? Materials.Flat(Palette.Boards) : Materials.Curtain(9f, Rgb.Hex(0x4A5560), null, null, 5f, PipeWall);
        m.Box(-vx, vy, vx, by0, 0, 9f, glass, Materials.Flat(Rgb.Hex(0xD8D4C8)), true);
        m.Box(-vx - 0.3f, vy - 0.3f, vx + 0.3f, vy + 0.6f, 9f, PipeWall, Materials.Flat(s.Vacant ? wall.Tone(0.8f) : brand));
        if (!s.Vacant)
        {
            // Each cart row is 7 m long and keeps 2 m from its side of the vestibule.
            foreach (float cx in new[] { -vx - 9f, vx + 2f })
            {
                Carts(m, cx, cx + 7f, vy + 0.5f);
            }
        }

        if (back)
        {
            var (bays, bayWidth) = StallsAcross(s);
            // Corrals go in the third bay from each end, and only on rows of at least 8 bays.
            int[] rowEnds = bays >= 8 ? new[] { 2, bays - 3 } : System.Array.Empty<int>();
            Parking(m, s, -s.Hy, y0 - 6f, System.Math.Max(2, (int)(s.Hx / 8f)), rowEnds);
            if (!s.Vacant)
            {
                foreach (int sl in rowEnds)
                {
                    // Bays are counted from the lot's west edge. A corral takes its bay less 1 m
                    // on the west side, and the 11 m stall depth in front of y0 - 6 less 1 m at
                    // each end.
                    Corral(m, -s.Hx + sl * bayWidth + 1f, -s.Hx + (sl + 1) * bayWidth, y0 - 6f - 11f + 1f, y0 - 6f - 1f, brand);
                }
            }
        }

        using (m.Piece()) // the freestanding pole sign at the lot's front corner
        {
            float ssx = s.Hx - 3f, sy = -s.Hy + 1.5f;
            float pw = System.Math.Min(7f, s.Hx * 0.3f);
            m.Box(ssx - 0.8f, sy - 0.8f, ssx + 0.8f, sy + 0.8f, 0f, 22f, Materials.Flat(Rgb.Hex(0x5E6063)));
            // The panel is 8 m tall and sits on top of the 22 m pole.
            m.Box(ssx - pw, sy - 1f, ssx + pw, sy + 1f, 22f, 30f, Board(brand, SignWhite, 8f, s.Vacant, s.Variant + 27),
                Materials.Flat(s.Vacant ? Rgb.Hex(0x8F8A7E) : brand));
        }
    }
}
