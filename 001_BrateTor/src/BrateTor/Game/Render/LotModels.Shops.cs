using System;
using System.Numerics;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>
/// Procedural lot models: buildings and their yards, in lot-local coordinates.
/// </summary>
public static partial class LotModels
{
    /// <summary>
    /// One shop kit's look.
    /// </summary>
    private static ShopLook Look(ShopKind kind) => kind switch
    {
        ShopKind.Grocer => new ShopLook(
            Rgb.Hex(0xD7C9A0), Rgb.Hex(0x2F7A45), Rgb.Hex(0xF0EAD6), Rgb.Hex(0x245C37), Rgb.Hex(0xF4E2A1), Rgb.Hex(0x2F5A3C),
            new[] { Rgb.Hex(0xC8452F), Rgb.Hex(0xE59A2C), Rgb.Hex(0x6C9E3A), Rgb.Hex(0xE3C84A) }, 0.5f),
        ShopKind.Barber => new ShopLook(
            Rgb.Hex(0xC9D3D8), Rgb.Hex(0x2F5D9C), Rgb.Hex(0xF2F2EE), Rgb.Hex(0x22375E), Rgb.Hex(0xF2F2EE), Rgb.Hex(0xB5403A),
            new[] { Rgb.Hex(0xCFE4EA), Rgb.Hex(0xE9F2F4), Rgb.Hex(0xA9C8D2) }, PipeFlat),
        ShopKind.Hardware => new ShopLook(
            Rgb.Hex(0xA8805F), Rgb.Hex(0x6B7075), Rgb.Hex(0x565A5E), Rgb.Hex(0xB5332B), Rgb.Hex(0xF6F1DF), Rgb.Hex(0x3C3F42),
            new[] { Rgb.Hex(0x4D4F52), Rgb.Hex(0x8D8F90), Rgb.Hex(0xB5602F), Rgb.Hex(0x3F5F7A) }, 0.85f),
        _ => new ShopLook(
            Rgb.Hex(0xE6D6C0), Rgb.Hex(0xC2627A), Rgb.Hex(0xF6ECDC), Rgb.Hex(0x6D4630), Rgb.Hex(0xF6E6C8), Rgb.Hex(0x7A4A33),
            new[] { Rgb.Hex(0xE8C078), Rgb.Hex(0xF4E0B0), Rgb.Hex(0xC98F4A) }, 0.6f),
    };

    /// <summary>The eaves' colour, from the kit's board (hardware) or cloth.</summary>
    private static Rgb RoofEdge(ShopKind kind)
        => (kind == ShopKind.Hardware ? Look(kind).Board : Look(kind).Cloth).Tone(0.9f);

    /// <summary>
    /// Shop kits rotate deterministically by site variant and slot.
    /// </summary>
    private static ShopKind KindOf(Site s, int k = 0) => (ShopKind)((s.Variant + k) % 4);

    /// <summary>
    /// A shop window's glazing: display colours under a sky reflection, boarded when vacant.
    /// </summary>
    private static Material Display(ShopLook look, float height, bool boarded, int seed)
    {
        return (u, v) =>
        {
            if (v < 1.5f) return Rgb.Hex(0x4A3F38); // kick plate
            if (boarded) return Palette.Boards.Tone(0.75f + (MathF.Abs(MathF.Floor(u / 4f)) % 2 == 0 ? 0f : 0.25f));
            // t runs from 0 at the top of the kick plate to 1 at the top of the glazing. The floor
            // of 1 on the divisor keeps t finite when height is 2.5 or less.
            float t = Math.Clamp((v - 1.5f) / Math.Max(1f, height - 1.5f), 0f, 1f);
            Rgb sky = Rgb.Hex(0x4B6A7C).Mix(Rgb.Hex(0xCFE2E6), t);
            // The modulo wraps a product equal to Length back to the first colour. Cells are 2 by
            // 2 units.
            Rgb display = look.Display[(int)(Materials.Noise(MathF.Floor(u / 2f), MathF.Floor(v / 2f), seed) * look.Display.Length) % look.Display.Length];
            // The sky's share is 0.15 at the bottom and rises to 1.15 - Glass at the top: 0.65 for
            // glass 0.5, 0.3 for 0.85.
            return display.Mix(sky, t * (1f - look.Glass) + 0.15f);
        };
    }

    /// <summary>
    /// A shop front's wall: the kit's display glazing across its height, its door, and the
    /// kit's own arrangement of them. Vacant units board up.
    /// </summary>
    private static Material ShopWall(Material wall, ShopKind kind, float width, float tall, bool boarded, int seed)
    {
        ShopLook look = Look(kind);
        Material display = Display(look, tall, boarded, seed);
        Material door = boarded ? Materials.Flat(Palette.Boards) : Materials.Door(look.Door);
        float doorX = kind switch
        {
            ShopKind.Barber => width * 0.68f - 3f,   // off to the flanking side
            ShopKind.Grocer => width / 2f - 3f,      // mid
            _ => width * 0.12f,                      // near the street-side end
        };
        // Math.Clamp throws when its minimum exceeds its maximum, so the upper bound is held at
        // 0.5 or more for fronts under 7 wide. Otherwise the 6-wide door ends 0.5 short of the far
        // end.
        doorX = Math.Clamp(doorX, 0.5f, Math.Max(0.5f, width - 6.5f));
        Material w = Materials.Patch(wall, 1f, Math.Max(1.5f, width - 1f), 0f, tall, display);
        // These branches replace the full-width glazing rather than adding to it. Barber glazing
        // stops at the door or at 55% of the width. Hardware gets two panes split by a 1.5-wide
        // pier at width / 2 + 3. Example: a barber front 20 wide has its door at 10.6..16.6 and
        // glazing at 1.5..10.6.
        if (kind == ShopKind.Barber && width >= 14f)
            w = Materials.Patch(wall, 1.5f, Math.Min(doorX, width * 0.55f), 2f, tall, display);
        else if (kind == ShopKind.Hardware && width >= 16f)
            w = Materials.Patch(Materials.Patch(wall, doorX + 7f, width / 2f + 3f, 1f, tall, display),
                width / 2f + 4.5f, width - 1f, 1f, tall, display);
        // Fronts under 8 wide get no door. The door is patched last, over the glazing, and stands
        // no taller than 8.5.
        return width >= 8f ? Materials.Patch(w, doorX, doorX + 6f, 0f, Math.Min(tall, 8.5f), door) : w;
    }

    /// <summary>
    /// A fascia band's board: the kit's letters on its board colour, a blank panel on vacancy.
    /// </summary>
    private static Material Board(Rgb board, Rgb letters, float height, bool blank, int seed)
    {
        return (u, v) =>
        {
            if (blank) return Rgb.Hex(0x8F8A7E);
            // The frame is 1 unit wide at the top, bottom and left only.
            if (v < 1f || v >= height - 1f || u < 1f) return board.Tone(0.8f);
            // The +200 shift keeps % and Floor on positive values for u down to -200, since C# %
            // keeps the dividend's sign. Letters fill 2 of every 3 units, in 12-unit words that
            // noise sometimes drops, on a 2-unit line centred on the board.
            bool word = (u + 200f) % 3f < 2f && Materials.Noise(MathF.Floor((u + 200f) / 12f), 0f, seed) > 0.12f
                        && v >= height / 2f - 1f && v < height / 2f + 1f;
            return word ? letters : board;
        };
    }

    /// <summary>
    /// Street-frontage dressing shared by every kit: a canopy over the front (a dark stub when
    /// vacant, a flat corrugated one for hardware, a striped slope otherwise), then the
    /// signboard centred on the front.
    /// </summary>
    private static void Dress(Model m, Site s, ShopKind kind, float x0, float x1, float y,
        float tall, float signAt, float signTall, int seed)
    {
        ShopLook look = Look(kind);
        // Canopy depth is 28% of Hy, kept between 1.5 and 5 (4 for hardware). Hy 10 gives 2.8.
        float embed = Math.Min(kind == ShopKind.Hardware ? 4f : 5f, Math.Max(1.5f, s.Hy * 0.28f));
        float wy0 = y - embed;
        // The striped canopy drops 3 from the eave at the wall to its outer edge.
        float over = tall - 1.5f, eave = tall + 1.5f;
        if (s.Vacant)
            m.Box(x0, y - embed, x0 + 0.5f, y, over, over + 0.4f, Materials.Flat(Palette.Dark));
        else if (kind == ShopKind.Hardware)
            m.Box(x0, wy0, x1, y, tall, tall + 1f, Materials.Flat(look.Cloth), Materials.Corrugated(look.Stripe));
        else
        {
            Material skirt = Materials.Stripes(look.Cloth, look.Stripe, kind == ShopKind.Barber ? 2.4f : 3.6f);
            m.Poly(skirt, new[] { new Vector3(x0, wy0, over), new Vector3(x1, wy0, over), new Vector3(x1, y, eave), new Vector3(x0, y, eave) });
            m.Box(x0, wy0, x1, wy0 + 0.4f, over - 1.2f, over, skirt); // the canopy's hanging edge
        }
        // The sign's half-width leaves 0.5 at each end and is capped at 16 for hardware, 9
        // otherwise.
        float half = Math.Min((x1 - x0) / 2f - 0.5f, kind == ShopKind.Hardware ? 16f : 9f), cen = (x0 + x1) / 2f;
        Material board = Board(look.Board, look.Letters, signTall, s.Vacant, seed);
        m.Box(cen - half, y - 0.5f, cen + half, y, signAt, signAt + signTall, board, Materials.Flat(look.Board.Tone(0.9f)));
    }

    /// <summary>
    /// A shop's sidewalk dressing in front of its door: one feature per wide-enough unit,
    /// none on vacancy.
    /// </summary>
    private static void Sidewalk(Model m, Site s, ShopKind kind, float x0, float x1, float y)
    {
        if (s.Vacant || x1 - x0 < 10f) return;
        ShopLook look = Look(kind);
        // Props stand 3.5 in front of the facade, but no closer than 0.5 to the site's front edge.
        float z = Math.Max(y - 3.5f, -s.Hy + 0.5f);
        switch (kind)
        {
            case ShopKind.Grocer:
                for (int k = 0; k < 3; k++)
                {
                    float at = x0 + 2f + 5 * k;
                    // Crates are 4 wide at a 5 pitch. They stop once a crate would come within 1
                    // of the unit's end.
                    if (at + 5f >= x1) break;
                    m.Box(at, z, at + 4f, z + 2.5f, 0f, 3f, Materials.Siding(Palette.Crate), Materials.Flat(look.Display[k % look.Display.Length]));
                }
                break;
            case ShopKind.Barber:
                // The +3 and second % 3 bring a negative stripe index back into 0..2, because C# %
                // keeps the dividend's sign.
                Material pole = new Material((u, v) => (((int)MathF.Floor((u * 0.8f + v) / 2f) % 3 + 3) % 3) switch
                {
                    0 => Rgb.Hex(0xC8352B),       // red
                    1 => Rgb.Hex(0xF4F2EA),       // white
                    _ => Rgb.Hex(0x2A5AA0),       // blue
                });
                m.Cylinder(x0 + (x1 - x0) * 0.6f, y - 0.9f, 0.9f, 1.5f, 10f, pole,
                    Materials.Flat(Rgb.Hex(0xE8E2D2)));
                break;
            case ShopKind.Hardware:
                // The unit is at least 10 wide here, so x1 - 6 stays at least 2 past the rack's
                // start.
                m.Box(x0 + 2f, z, Math.Min(x0 + 12f, x1 - 6f), z + 2.5f, 0f, 2.5f,
                    Materials.Flat(Timber.Tone(0.92f)), Materials.Siding(Timber));
                if (x1 - x0 >= 20f)
                    m.Box(x1 - 6.5f, z, x1 - 2.5f, z + 2.5f, 1f, 3f, Materials.Flat(Rgb.Hex(0xB5332B)), Materials.Flat(Rgb.Hex(0x7D2520)));
                break;
            default:
                if (x1 - x0 >= 16f)
                    m.Cylinder(x0 + 5f, z + 1.2f, 1.6f, 2.6f, 3f, Materials.Flat(Rgb.Hex(0xEFE9DA)), Materials.Flat(Rgb.Hex(0xEFE9DA)));
                m.Box(x1 - 4f, z, x1 - 2.2f, z + 0.5f, 0f, 4.5f, Materials.Flat(Rgb.Hex(0x3A3531)), null);
                break;
        }
    }

    /// <summary>
    /// A rear wall: stucco with a dark service door at one corner and a second opening,
    /// boarded over when vacant.
    /// </summary>
    private static Material ShopBack(Rgb wall, float width, bool vacant) =>
        Materials.Patch(Materials.Patch(Materials.Stucco(wall.Tone(0.9f)),
            Math.Max(0f, width - 8f), Math.Max(0f, width - 3f), 0f, 8f, Materials.Flat(Rgb.Hex(0x4A4F55))),
            Math.Min(3f, width / 2f), Math.Min(9f, width / 2f), 6f, 11f,
            vacant ? Materials.Flat(Palette.Boards) : Materials.Flat(Rgb.Hex(0x5D7486)));

    /// <summary>
    /// The parking depth in front of a site's building: 23 m, or 34 m on a deep lot.
    /// Returns 0 (no parking) for sites flagged as fronting the street and for shallow sites.
    /// </summary>
    private static float ParkingDepth(Site s, float room, bool street)
    {
        // Sites with a half-depth under 28 never get a lot in front.
        if (street || s.Hy < 28) return 0;
        if (room > TwoRowRoom) return 34f;
        return 23f;
    }

    /// <summary>
    /// A site's footprint: the building's near edge, set behind a parking lot where there is
    /// room and at <paramref name="street"/> otherwise, its far edge no more than
    /// <paramref name="most"/> beyond that and no further than <paramref name="back"/>,
    /// and whether a lot was left in front.
    /// </summary>
    private static (float Near, float Far, bool Parked) Footprint(Site s, float back, float walk, float most,
        float street, bool fronts = false)
    {
        // The room runs from the site's front edge to the building's back limit, less the walk.
        float depth = ParkingDepth(s, back + s.Hy - walk, fronts);
        // With a lot, the building starts depth plus walk in from the front edge. The callers here
        // park from -Hy to the near edge minus the walk, so the parked band is exactly depth. 34
        // clears Parking's two-row threshold of 33.5; 23 gives one row.
        float y1 = depth > 0 ? -s.Hy + depth + walk : street;
        // Example: Hy 40, back 37, walk 5, depth 23 gives a near edge of -12 and a far edge of
        // min(37, -12 + 56) = 37.
        return (y1, Math.Min(back, y1 + most), depth > 0);
    }

    /// <summary>
    /// A parking lot across the site between <paramref name="y0"/> and <paramref name="y1"/>:
    /// one row of stalls, or two with rails and an entrance gate along the front once the band
    /// is deep enough, and up to <paramref name="most"/> parked cars. Stalls listed in
    /// <paramref name="held"/> stay empty in the first row.
    /// </summary>
    private static void Parking(Model m, Site s, float y0, float y1, int most = int.MaxValue, int[] held = null)
    {
        float size = y1 - y0;
        // A band shallower than one aisle less 1 gets no lot at all.
        if (size < ParkingAisle - 1f) return;
        m.Ground(-s.Hx - 0.4f, y0 - 0.4f, s.Hx + 0.4f, y1,
            Materials.Asphalt(Palette.Tarmac, 0f, ParkingAisle), BowlFloor);
        // From 33.5 deep, a front row at y0 + 2 joins the back row, whose 11-deep stalls end at
        // y1.
        bool two = size >= 33.5f;
        float front = y0 + 2f;
        float[] bays = two ? new[] { y1 - 11f, front } : new[] { y1 - 11f };
        var (lots, pitch) = StallsAcross(s);
        // The gate is two stalls wide around the middle. With 8 stalls at pitch 7 it spans stalls
        // 3 and 4, from -Hx + 21 to -Hx + 35.
        float gate0 = -s.Hx + (lots / 2 - 1) * pitch, gate1 = gate0 + 2 * pitch;
        // The exact float comparison holds because the front bay is the very value stored in
        // front. Only the front row of a two-row lot leaves a gap for the gate.
        bool InGate(float y, float x) => two && y == front && x > gate0 + 0.5f && x < gate1 - 0.5f;
        if (two) // entrance passage: rails along the front opening
        {
            Material rail = Materials.Flat(Rgb.Hex(0x5B7A45));
            m.Box(-s.Hx - 0.4f, y0, gate0, front, 0, RailTop, rail, Materials.Flat(Rgb.Hex(0x6A8A50)));
            m.Box(gate1, y0, s.Hx + 0.4f, front, 0, RailTop, rail, Materials.Flat(Rgb.Hex(0x6A8A50)));
        }
        Material stall = Materials.Flat(Rgb.Hex(0xD8D6C8));
        foreach (float back in bays)
            for (int k = 0; k < lots; k++)
            {
                float x0 = -s.Hx + k * pitch;
                if (!InGate(back, x0)) m.Ground(x0, back, x0 + 1f, back + 11f, stall, 0.4f);
            }
        // Vacant lots keep their markings but get no cars.
        if (s.Vacant) return; // lot exists, nobody home
        int n = 0;
        foreach (float back in bays)
            for (int k = 0; k < lots && n < most; k++)
            {
                // The extra 0.5 centres the car between two 1-wide marks. It sits 5.5 into the
                // 11-deep stall.
                float x0 = -s.Hx + 0.5f + (k + 0.5f) * pitch;
                // Held indices clear stalls in the back row, bays[0], only.
                if (InGate(back, x0) || (back == bays[0] && held != null && Array.IndexOf(held, k) >= 0))
                    continue;
                // Noise is keyed on position and variant, so the same lot always parks the same
                // cars.
                if (Materials.Noise(x0, back, s.Variant + 41) < 0.6f) continue; // not every stall
                Car(m, x0, back + 5.5f, Rgb.Hex(CarColors[(n + s.Variant) % CarColors.Length]));
                n++;
            }
    }

    /// <summary>
    /// How many stalls fit across the site, and their pitch.
    /// </summary>
    private static (int Lots, float Pitch) StallsAcross(Site s)
    {
        // Stalls come out near 7 wide and fill the width exactly. Hx 24 gives round(6.86) = 7
        // stalls of pitch 6.86, and a tiny site still gets one.
        int lots = Math.Max(1, (int)MathF.Round(2f * s.Hx / 7f));
        return (lots, 2f * s.Hx / lots);
    }

    /// <summary>
    /// The corner lot: a single standalone shop (one kit, rotating per lot) under a mansard
    /// roof, with its own lot where there is room.
    /// </summary>
    private static void CornerShop(Model m, Site s)
    {
        ShopKind kind = KindOf(s, 0);
        ShopLook look = Look(kind);
        Yard(m, s, Materials.Paving(Rgb.Hex(0xBDB6A7), 6f));
        // The half-width insets by up to 2.5 and is capped at 26.
        float hx = Math.Min(s.Hx - Math.Min(2.5f, s.Hx * 0.15f), 26f);
        var (y0, y1, rows) = Footprint(s, s.Hy - Math.Min(3f, s.Hy * 0.15f), 5f, 56f,
            -s.Hy + Math.Min(6f, s.Hy * 0.42f));
        float width = 2 * hx;
        Rgb wallc = look.Wall.Tone(0.96f + 0.04f * (s.Variant % 2));
        Material wall = kind == ShopKind.Hardware ? Materials.Brick(wallc) : Materials.Stucco(wallc);
        Material front = ShopWall(wall, kind, width, 9.5f, s.Vacant, s.Variant + 3);
        Material bayw = Materials.Windows(wall, 15f, Trim, s.Vacant, 15f, 4f, 6f, 12f, 6f, 0f);
        m.Box(-hx, y0, hx, y1, 0f, 15f, new[] { front, bayw, ShopBack(wallc, width, s.Vacant), bayw });
        m.Mansard(-hx, y0, hx, y1, 15f, 4f, 3f, Materials.Corrugated(RoofEdge(kind)), Materials.Gravel(Roof), 0.6f);
        m.Box(hx - 9f, y1 - 9f, hx - 4f, y1 - 5f, 19f, 22f, Materials.Corrugated(Palette.Metal), Materials.Flat(Rgb.Hex(0x8A8C8E)));
        Dress(m, s, kind, -hx, hx, y0, 9.5f, 10.5f, 4.5f, s.Variant);
        Sidewalk(m, s, kind, -hx, hx, y0);
        // Parking stops 5 short of the building, which is the walk Footprint left.
        if (rows) Parking(m, s, -s.Hy, y0 - 5f, 2);
        // A tree goes in only where the side yard is 8 or more.
        if (!s.Vacant && s.Hx - hx >= 8f)
            m.Tree(s.Hx - 5f, y0 + 4f, 3.8f, 7f, 7 + s.Variant);
    }

    /// <summary>
    /// A shop row: walls side by side whose kits rotate per slot, each under its own parapet
    /// and edging, and a lot behind where the site is deep enough.
    /// </summary>
    private static void ShopRow(Model m, Site s)
    {
        Yard(m, s, Materials.Paving(Rgb.Hex(0xB9B2A3), 7f));
        float back = Math.Min(1.5f, s.Hx * 0.08f), x0 = -s.Hx + back, x1 = s.Hx - back;
        // Passing fronts means this row always stands at street distance and never gets a lot in
        // front.
        var (y0, y1, rows) = Footprint(s, s.Hy - Math.Min(3f, s.Hy * 0.15f), 5f, 56f,
            -s.Hy + Math.Min(6f, s.Hy * 0.4f), true);
        // Units are about 16 wide, 1 to 6 per row.
        int n = Math.Clamp((int)((x1 - x0) / 16f), 1, 6);
        float step = (x1 - x0) / n;
        for (int k = 0; k < n; k++)
        {
            ShopKind kind = KindOf(s, k);
            ShopLook look = Look(kind);
            float a = x0 + k * step, b = a + step;
            // Noise keyed on slot and variant keeps heights and tones fixed for a given lot.
            float tall = 23f + (Materials.Noise(k, s.Variant, 53) > 0.6f ? 2.5f : 0f);
            Rgb wallc = look.Wall.Tone(0.86f + 0.14f * Materials.Noise(k, s.Variant, 59));
            Material wall = k % 2 == 0 ? Materials.Brick(wallc.Mix(Rgb.Hex(0x9C5A44), 0.45f)) : Materials.Stucco(wallc);
            Material front = ShopWall(Materials.Windows(wall, tall, Trim, s.Vacant, 11f, 3.5f, 5.5f,
                Math.Min(step / 2f, 8f), Math.Min(3.5f, step / 2f - 2f), 10f), kind, step, 10f, s.Vacant, s.Variant * 5 + k);
            Material bayw = Materials.Windows(Materials.Stucco(wallc.Tone(0.9f)), tall, Trim, s.Vacant, 11f, 3.5f, 5.5f,
                Math.Min(step / 2f, 8f), Math.Min(3.5f, step / 2f - 2f), 10f);
            m.Box(a, y0, b, y1, 0f, tall, new[] { front, wall, bayw, wall });
            m.Parapet(a, y0, b, y1, tall, wallc.Tone(0.8f), Materials.Gravel(Roof), 1.5f, 1f);
            Rgb edge = RoofEdge(kind);
            m.Box(a, y0 - 0.7f, b, y0 + 0.2f, tall, tall + 1.8f, Materials.Flat(edge),
                Materials.Flat(edge.Tone(1.1f)));
            // The 0.5 inset at each unit edge keeps neighbouring canopies apart.
            Dress(m, s, kind, a + 0.5f, b - 0.5f, y0, 9f, 10.2f, 2.6f, s.Variant + k);
            Sidewalk(m, s, kind, a, b, y0);
        }
        const float shopwalk = 23f;
        // A 23-deep rear lot runs to the site's back edge, and only where 25 is clear behind the
        // building.
        if (s.Hy - y1 >= shopwalk + 2f) Parking(m, s, s.Hy - shopwalk, s.Hy, Math.Max(1, n - 1));
    }

    /// <summary>
    /// Picks the shop building's model.
    /// </summary>
    private static void Shop(Model m, Site s, ShopBuilding building)
    {
        switch (building)
        {
            case ShopBuilding.CornerShop: CornerShop(m, s); return;
            case ShopBuilding.ShopRow: ShopRow(m, s); return;
            case ShopBuilding.StripMall: StripMall(m, s); return;
            case ShopBuilding.GasStation: GasStation(m, s); return;
            case ShopBuilding.GasConvenience: GasConvenience(m, s); return;
            case ShopBuilding.FastFood: FastFood(m, s); return;
            case ShopBuilding.CafeOrDiner: CafeOrDiner(m, s); return;
            case ShopBuilding.Restaurant: Restaurant(m, s); return;
            case ShopBuilding.Pharmacy: Pharmacy(m, s); return;
            case ShopBuilding.AutoService: AutoService(m, s); return;
            case ShopBuilding.Grocery: Grocery(m, s); return;
            case ShopBuilding.CarDealership: CarDealership(m, s); return;
            case ShopBuilding.GardenCenter: GardenCenter(m, s); return;
            case ShopBuilding.Boutique: Boutique(m, s); return;
            case ShopBuilding.Bistro: Bistro(m, s); return;
            case ShopBuilding.Arcade: Arcade(m, s); return;
            case ShopBuilding.MarketHall: MarketHall(m, s); return;
            case ShopBuilding.LifestyleCenter: LifestyleCenter(m, s); return;
            case ShopBuilding.FineGrocer: FineGrocer(m, s); return;
            // Any value not listed falls through to the department store.
            default: DepartmentStore(m, s); return;
        }
    }

    /// <summary>
    /// A shop lot's model: faded when vacant, scaffolded while being built.
    /// </summary>
    public static Model ShopModel(ShopBuilding building, float hx, float hy, int look, LotState state,
        Ground ground = default, int frontage = 1)
    {
        bool vacant = state == LotState.Vacant;
        Site site = new Site(hx, hy, look, vacant, ground, frontage);
        Model model = new Model { Fade = vacant ? VacantFade : 0f };
        // A lot under construction shows Construction whatever its building is.
        if (state == LotState.Building) Construction(model, site);
        else Shop(model, site, building);
        return model;
    }

    /// <summary>
    /// The strip centre: a block of attached single shops under one continuous facade, its
    /// shared awning running the whole frontage under per-shop signboards, and a nose-in lot
    /// in front where there is room, with a monument sign on wide sites.
    /// </summary>
    private static void StripMall(Model m, Site s)
    {
        Yard(m, s, Materials.Paving(Rgb.Hex(0xB5AFA2), 7f));
        float back = Math.Min(2f, s.Hx * 0.1f), x0 = -s.Hx + back, x1 = s.Hx - back;
        float y0 = s.Hy - Math.Min(2.5f, s.Hy * 0.15f);
        // The street argument is never less than y0 - 26, so without a front lot the block is at
        // most 26 deep.
        var (top, barY, rows) = Footprint(s, y0, 4.5f, 56f, Math.Max(y0 - 26f, -s.Hy + Math.Min(5f, s.Hy * 0.45f)));
        Rgb wallc = Rgb.Hex(0xC9C2B0);
        Rgb eye = wallc.Tone(s.Variant % 4 == 0 ? 1f : 0.95f);
        Rgb awn = s.Pick(Awnings);
        int n = Math.Clamp((int)((x1 - x0) / 15f), 1, 7);
        float bay = (x1 - x0) / n;
        for (int k = 0; k < n; k++)
        {
            float a = x0 + k * bay;
            // Slots take kits from k + 1, so the first unit's kit is the monument sign's upper
            // face.
            ShopKind kind = KindOf(s, k + 1);
            Rgb facade = eye.Mix(Rgb.Hex(StripFronts[(int)(Materials.Noise(k, s.Variant, 61) * StripFronts.Length) % StripFronts.Length]), 0.55f);
            Material front = ShopWall(Materials.Stucco(facade), kind, bay, 9f, s.Vacant, s.Variant * 3 + k);
            m.Box(a, top, a + bay, barY, 0f, 13f,
                new[] { front, Materials.Stucco(facade), ShopBack(eye, bay, s.Vacant), Materials.Stucco(facade) });
            // Some units carry their own raised roof, so the row's skyline breaks.
            float rise = n > 1 && k == n / 2 ? 10f : Materials.Noise(k, s.Variant, 67) > 0.5f ? 5f : 0f;
            if (rise > 0)
            {
                Rgb rt = RoofEdge(kind);
                m.Box(a + 0.5f, top, a + bay - 0.5f, top + 2f, 13f, 13f + rise,
                    new[] { Materials.Stucco(rt), Materials.Flat(rt.Tone(0.85f)), Materials.Flat(rt.Tone(0.7f)), Materials.Flat(rt.Tone(0.85f)) },
                    Materials.Flat(rt.Tone(1.1f)));
            }
            ShopLook sk = Look(kind);
            // Each board sits on the awning's outer edge, from the awning's top at 10.4 up to
            // 12.8.
            m.Box(a + 0.6f, top - 3.2f, a + bay - 0.6f, top - 2.8f, 10.4f, 12.8f,
                Board(sk.Board, sk.Letters, 2.4f, s.Vacant, s.Variant + k));
        }
        m.Parapet(x0, top, x1, barY, 13f, eye.Tone(0.82f), Materials.Gravel(Roof), 1.5f, 1.5f);
        m.Box(x0, top - 3f, x1, top, 9f, 10.4f, Materials.Flat(s.Vacant ? eye.Tone(0.75f) : awn),
            Materials.Flat(eye.Tone(1.02f)));
        // Only frontages 30 or wider get piers, spaced 18 apart under the awning's outer edge.
        if (x1 - x0 >= 30f)
            for (float pier = x0 + 8f; pier < x1 - 2f; pier += 18f)
                m.Box(pier, top - 2.8f, pier + 0.8f, top - 2f, 0f, 9f, Materials.Flat(eye.Tone(0.85f)));
        if (rows)
        {
            Parking(m, s, -s.Hy, top - 4.5f, Math.Max(1, (int)(s.Hx / 12f)));
            if (s.Hx >= 20f) // one monument sign over the lot, its faces split between two kits
            {
                float mx = s.Hx - 5f, mz = -s.Hy + 4f;
                using (m.Piece())
                {
                    m.Box(mx - 0.7f, mz - 0.7f, mx + 0.7f, mz + 0.7f, 0f, 26f, Materials.Flat(Rgb.Hex(0x5E6063)));
                    if (!s.Vacant)
                        for (int face = 0; face < 2; face++)
                        {
                            ShopLook sg = Look(KindOf(s, face));
                            // The two faces stack 4.5 apart, at 18–22 and 22.5–26.5.
                            m.Box(mx - 5f, mz - 0.7f, mx + 5f, mz + 0.7f, 18 + 4.5f * face, 22 + 4.5f * face,
                                Board(sg.Board, sg.Letters, 4f, false, face), Materials.Flat(sg.Board));
                        }
                }
            }
        }
    }

    /// <summary>
    /// The department store: a single concrete block with a glazed ground floor under a sign
    /// band, windowed upper floors behind a parapet, rooftop plant, and its own lot where
    /// there is room.
    /// </summary>
    private static void DepartmentStore(Model m, Site s)
    {
        Yard(m, s, Materials.Paving(Palette.Stone, 8f));
        float hx = s.Hx - Math.Min(4f, s.Hx * 0.18f);
        var (y0, y1, rows) = Footprint(s, s.Hy - Math.Min(3f, s.Hy * 0.15f), 5f, 64f,
            -s.Hy + Math.Min(5f, s.Hy * 0.45f), false);
        float depth = y1 - y0, width = 2 * hx;
        Rgb wallc = s.Variant % 4 == 1 ? Rgb.Hex(0xCBBFA4) : Rgb.Hex(0xB9A58C);
        Rgb band = s.Variant % 4 == 1 ? Rgb.Hex(0x2F4F6F) : Rgb.Hex(0x7A3F33);
        Material wall = Materials.Concrete(wallc, 16f);
        // Look builds a new value on every call, so editing this copy leaves the other kits' looks
        // unchanged.
        var look = Look(ShopKind.Baker); look.Display = new[] { Rgb.Hex(0xC2627A), Rgb.Hex(0xE8DFC8), Rgb.Hex(0x47688A), Rgb.Hex(0xC98F4A) }; look.Glass = 0.6f;
        Material shop = Display(look, 9f, s.Vacant, s.Variant + 9);
        Material shopdoor = s.Vacant ? Materials.Flat(Palette.Boards) : Materials.Door(Rgb.Hex(0x2C3D49));
        Material street0 = (u, v) =>
            v < 9f && (u + 200f) % 14f >= 1.5f ? shop(u, v) : wall(u, v);
        // The band takes 9 to 10.5, so the v < 10 branch only ever sees v below 9.
        Material street = (u, v) =>
            v >= 9 && v < 10.5f ? band : (v < 10 ? street0(u, v) : wall(u, v)); // band above the shop windows
        // The 10-wide entrance is centred on the front, where u runs from 0 to 2 * hx.
        street = Materials.Patch(street, Math.Max(0, hx - 5f), hx + 5f, 0f, Math.Min(9f, 8f), shopdoor);
        Material cells = Materials.Windows(wall, 22f, Trim, s.Vacant, 22f, 13f, 5f, 14f, 8f, 0f);
        m.Box(-hx, y0, hx, y1, 0f, 22f, new[] { street, cells, ShopBack(wallc, width, s.Vacant), cells });
        m.Parapet(-hx, y0, hx, y1, 22f, wallc.Tone(0.85f), Materials.Gravel(Rgb.Hex(0x98948A)), 2f, 1.5f);
        // The store's sign: a board high on the front, and a fascia strip over the entrance.
        float signHalf = Math.Min(hx - 2f, 20f);
        m.Box(-signHalf, y0 - 0.5f, signHalf, y0, 13f, 20f, Board(band, Rgb.Hex(0xF0E6C8), 7f, s.Vacant, s.Variant));
        if (!s.Vacant)
        {
            float embed = Math.Min(5f, Math.Max(1.5f, s.Hy * 0.28f)), logoHalf = Math.Min(hx - 1f, 9f);
            m.Box(-logoHalf, y0 - embed, logoHalf, y0, 9f, 10.5f, Materials.Flat(band), Materials.Flat(band.Tone(1.1f)));
        }
        // Rooftop plant needs a depth of 20 and takes at most a quarter of it.
        if (depth >= 20f) // mechanical units on the roof
        {
            float a = (y0 + y1) / 2f;
            m.Box(-hx * 0.5f, a, -hx * 0.1f, a + Math.Min(8f, depth * 0.25f), 22.5f, 26.5f,
                Materials.Corrugated(Palette.Metal), Materials.Flat(Rgb.Hex(0x898B8D)));
        }
        if (rows && y0 + s.Hy >= 12f) // its own lot, deep enough for a stall
            Parking(m, s, -s.Hy, y0 - 5f, Math.Max(1, (int)(s.Hx / 12f)));
    }

    /// <summary>
    /// An office building: a low concrete block with ribbon windows under a parapet, a lot
    /// where there is room, and trees in the yard when occupied.
    /// </summary>
    private static void OfficePark(Model m, Site s)
    {
        Yard(m, s, Lawn(s));
        Rgb wallc = s.Pick(OfficeWalls);
        float back = Math.Min(5f, s.Hx * 0.15f), x0 = -s.Hx + back, x1 = s.Hx - back;
        float y0 = s.Hy - Math.Min(5f, s.Hy * 0.2f);
        var (top, barY, rows) = Footprint(s, y0, 3f, 40f, -s.Hy + Math.Min(8f, s.Hy * 0.3f));
        Material side = Materials.Ribbons(Materials.Concrete(wallc, 20f), 11f, 1.5f, s.Vacant);
        Material door = s.Vacant ? Materials.Flat(Rgb.Hex(0x6E5A3E)) : Materials.Door(Rgb.Hex(0x36485A));
        // Face u starts at 0, so mid centres the 6-wide door on the front.
        float mid = (x1 - x0) / 2f;
        Material front = Materials.Patch(side, mid - 3f, mid + 3f, 0f, 8f, door);
        m.Box(x0, top, x1, barY, 0f, 11f, new[] { front, side, side, side });
        m.Parapet(x0, top, x1, barY, 11f, wallc.Tone(0.86f), Materials.Gravel(Rgb.Hex(0x8F8B7F)), 2.5f, 1.5f);
        if (rows) Parking(m, s, -s.Hy, top - 3f, Math.Max(1, (int)(s.Hx / 10f)));
        // Trees need 4 or more behind the building. They stand halfway to the back edge, 3 in from
        // each end.
        if (!s.Vacant && s.Hy - barY >= 4f)
        {
            m.Tree(x0 + 3f, (barY + s.Hy) / 2f, 3.4f, 6f, 4 + s.Variant);
            m.Tree(x1 - 3f, (barY + s.Hy) / 2f, 3.4f, 6f, 5 + s.Variant);
        }
    }
}
