/*
 * Procedural models for three premises: an auto repair shop drawn from a Site, and a trailhead and
 * a water tower built from half extents and returned as a Model. Each model is assembled by adding
 * ground patches, boxes, cylinders, gables and planting to a Model, with `m.Piece()` scopes
 * grouping parts that belong together. Surface materials are functions of (u, v), and facades are
 * layered by wrapping one material in another with Materials.Patch. Variation comes from Site.Pick
 * and Materials.Noise seeded by the variant, so the same inputs always give the same model.
 * TrailHeadOpenings reads the map and returns the bitmask that TrailHead's `openings` parameter
 * consumes.
 */
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>Procedural prefab models for the build premises. One function per prefab so a building's shape both reads consistently everywhere it appears and can be swapped without touching its callers.</summary>
public static partial class LotModels
{
    /// <summary>Auto repair shop: a service building with roll-up bays, cars in front, a tire rack and a pole sign.</summary>
    private static void AutoService(Model m, LotModels.Site s)
    {
        Yard(m, s, Materials.Paving(Rgb.Hex(0xc9c5ba), PipeWall));

        Rgb brand = s.Pick(AutoBrands);
        Rgb wall = s.Pick(AutoWalls);
        // The shop is centred on x, with a half-width of at most ParkTile that still leaves 3
        // units to each side edge. Its back wall sits min(3, 12% of Hy) in from the back edge, and
        // its depth is at most twice ParkingAisle or 55% of Hy.
        float x0 = -Math.Min(s.Hx - 3f, ParkTile);
        float x1 = -x0;
        float stall = s.Hy - Math.Min(3f, s.Hy * 0.12f);
        float closet = stall - Math.Min(ParkingAisle * 2f, s.Hy * 0.55f);
        float across = x1 - x0;
        // The front is split into an office section `busHalf` wide, then up to three bays. For
        // example, across = 60 gives busHalf = 13, bays = clamp(47 / 12 → 3) = 3 and bayHalf =
        // min(9, 47 / 3 − 2.5) = 9.
        float busHalf = Math.Min(13f, across * 0.28f);
        int bays = Math.Clamp((int)((across - busHalf) / 12f), 1, 3);
        float bayHalf = Math.Min(9f, ((across - busHalf) / bays) - 2.5f);
        // Leftover width is shared equally among the gaps before, between and after the bays. With
        // 60 across that is (60 − 13 − 27) / 4 = 5, so the bays start at u = 18, 32 and 46.
        float lot = (across - busHalf - (bays * bayHalf)) / (bays + 1f);
        // The wall band from v 9.4 to 10.8 carries the brand colour, or a darkened wall tone when
        // vacant. Everywhere else is concrete.
        Material body = new((u, v) =>
            v is >= 9.4f
            and < 10.8f
            ? s.Vacant ? wall.Tone(0.80f) : brand
            : Materials.Concrete(wall, 8f)(u, v));
        // Each Patch wraps the previous material, so later patches draw over earlier ones inside
        // their rectangle. The shopfront fills the office section, and the door or boards go
        // centred on top of it.
        Material facade = Materials.Patch(body, 1f, busHalf - 1f, 1f, BowlRim, Materials.Shopfront(6.5f, s.Vacant));
        facade = Materials.Patch(facade, (busHalf / 2f) - 3f, (busHalf / 2f) + 3f, 0f, BowlRim, s.Vacant ? Materials.Flat(Palette.Boards) : Materials.Door(Rgb.Hex(0x3a4a55)));
        bool[] serviced = new bool[bays];

        for (int i = 0; i < bays; i++)
        {
            // A bay counts as serviced only on an occupied site and when its noise exceeds
            // VacantFade. The same flags decide the cars further down.
            serviced[i] = !s.Vacant && Materials.Noise(i, s.Variant, 101) > VacantFade;
            float x = busHalf + lot + (i * (bayHalf + lot));
            // The frame patch is 0.6 wider on each side and 0.6 taller than the door patch laid
            // over it, which leaves a visible frame.
            facade = Materials.Patch(facade, x - 0.6f, x + bayHalf + 0.6f, 0f, 10.1f, Materials.Flat(wall.Tone(PipeFlat)));
            facade = Materials.Patch(facade, x, x + bayHalf, 0f, 9.5f, serviced[i] ? BayInside : RollUp(s.Vacant));
        }

        // The face list gives the front facade, sides in plain body and a back from ShopBack, and
        // the walls rise ParkingAisle high.
        m.Box(x0, closet, x1, stall, 0f, ParkingAisle, [facade, body, ShopBack(wall, across, s.Vacant), body], casts: true);
        m.Gable(x0, closet, x1, stall, ParkingAisle, Math.Min(4f, (stall - closet) * 0.25f), Materials.Corrugated(brand.Tone(0.85f)), body, alongX: true, 1f);
        // The car row stands 6.5 in front of the shop face. Cars only go in when 5 more units
        // still fit before the front margin.
        float row = closet - 5.5f - 1f;

        if (!s.Vacant && row - 5f >= -s.Hy + 1f)
        {
            // Cars parked in front of the bays.
            for (int i = 0; i < bays; i++)
            {
                // These are the facade's bay offsets shifted by x0, so each car lands at the
                // centre of its bay.
                float x = x0 + busHalf + lot + (i * (bayHalf + lot));
                // Serviced bays always get a car. Idle bays get one only when their second noise
                // value is above 0.5.
                if (!(!serviced[i] && Materials.Noise(i, s.Variant, 103) <= 0.5f)) Car(m, x + (bayHalf / 2f), row, Rgb.Hex(CarColors[(i + s.Variant) % CarColors.Length]));
            }
        }

        // Tire rack beside the shop when there is room.
        if (!s.Vacant && s.Hx - x1 >= 3f && stall - closet >= ParkingAisle)
        {
            TireRack(m, x1 + RailTop, closet + 2f, closet + Math.Min(PipeWall, stall - closet - 4f));
        }

        m.Ground(-s.Hx - 0.4f, -s.Hy - 0.4f, s.Hx + 0.4f, -s.Hy + 3f, Lawn(s), 0.32f);

        if (!s.Vacant)
        {
            // Shrubs are spaced 7 apart along the front strip. Each is seeded from its truncated
            // position plus the variant, so the same site repeats.
            for (float u = -s.Hx + 8f; u < s.Hx - 2f; u += 7f)
            {
                m.Shrub(u, -s.Hy + 1.5f, 1.4f, (int)u + s.Variant);
            }
        }

        // A stall row is added only when at least 19 units lie between the car row and the front
        // lawn strip. It spans at most 28 units from the left.
        if (row - 5f - (-s.Hy + 3f) >= 19f)
        {
            StallRow(m, s, -s.Hx + PipeWall, Math.Min(s.Hx - 4f, -s.Hx + PipeWall + 28f), -s.Hy + 4f, 3);
        }

        // Pole sign at the front corner.
        using (m.Piece())
        {
            float px = -s.Hx + 2.5f;
            float py = -s.Hy + 2.5f;
            // The sign board's half-width scales with Hx but is capped at 5.5. It sits on a
            // 20-high pole from z 20 to 27.
            float halfX = Math.Min(5.5f, s.Hx * SkatePadZ);
            m.Box(px - 0.7f, py - 0.7f, px + 0.7f, py + 0.7f, 0f, 20f, Materials.Flat(Rgb.Hex(0x5e6063)), casts: false);
            m.Box(px - halfX, py - 1f, px + halfX, py + 1f, 20f, 27f, Board(brand, Rgb.Hex(0x2a2826), 7f, s.Vacant, s.Variant + 23), Materials.Flat(s.Vacant ? Rgb.Hex(0x8f8a7e) : brand));
        }
    }

    /// <summary>Roll-up bay door.</summary>
    private static Material RollUp(bool vacant) => new((_, v) =>
    {
        Rgb c = vacant ? Rgb.Hex(0xb8b3a6) : Rgb.Hex(0xe2e4e2);
        // Every 1.4 of height, the lowest 0.35 is darkened, which reads as horizontal slats.
        return c.Tone(v % 1.4f < 0.35f ? 0.82f : 1f);
    });

    /// <summary>Tire rack: two shelves between end posts, with tires standing on each shelf.</summary>
    private static void TireRack(Model m, float x, float y0, float y1)
    {
        using var _ = m.Piece();
        Material wood = Materials.Flat(Rgb.Hex(0x4a5560));
        Material rubber = Materials.Flat(Rgb.Hex(0x262626));

        // Bottom and top shelves.
        foreach (float z in (float[])[0f, 3f])
        {
            // Each shelf is 0.4 thick. The tires below start at z 0.4 and 3.4, so they stand on
            // the shelves.
            m.Box(x - 1.2f, y0, x + 1.2f, y1, z, z + 0.4f, wood, wood);
        }

        // End posts.
        foreach (float y in (float[])[y0, y1 - 0.4f])
        {
            m.Box(x - 1.2f, y, x + 1.2f, y + 0.4f, 0f, 5.5f, wood);
        }

        // Tires are 2.4 apart from y0 + 1.4. For y0 = 0 and y1 = 8 they stand at 1.4, 3.8 and 6.2,
        // and a span shorter than 2.6 gets none.
        for (float y = y0 + 1.4f; y <= y1 - 1.2f; y += 2.4f)
        {
            foreach (float z in (float[])[0.4f, 3.4f])
            {
                m.Cylinder(x, y, 1.1f, z, z + 2.2f, rubber, Materials.Flat(Rgb.Hex(0x3a3a3a)), casts: false);
            }
        }
    }

    /// <summary>Bitmask of the sides where a trail meets the trailhead; the front when none does.</summary>
    public static int TrailHeadOpenings(Map map, Building b)
    {
        Tile[] spots = TrailHeads.TrailSpots(b.X, b.Y, b.W, b.H, b.Facing);
        int openings = 0;

        for (int i = 0; i < spots.Length; i++)
        {
            if (!map.InBounds(spots[i].X, spots[i].Y) || !Paths.IsTrail(map, map.Index(spots[i].X, spots[i].Y))) continue;
            // Spot 0 sets bit 4, spot 1 sets bit 8, and every later spot sets bit 2. In TrailHead
            // these bits send paths to the +y edge, the −x edge and the +x edge.
            openings |= i switch { 0 => 4, 1 => 8, _ => 2 };
        }

        // Falling back to 4 keeps at least one path leading through the park.
        return openings == 0 ? 4 : openings;
    }

    /// <summary>Trailhead: a gravel lot with parking, a split-rail fence, dirt paths toward each opening, a map kiosk, a sign and planting.</summary>
    public static Model TrailHead(float hx, float hy, int openings = 4, int variant = 0, int lawn = 0)
    {
        // The layout is written in a design grid where x = ±16 and y = ±32 reach the site edges.
        // These helpers scale it to the real half extents.
        float wx(float px) => (px * hx) / 16f;
        float wy(float px) => (px * hy) / 32f;
        System.Numerics.Vector2 V(float x, float y) => new(wx(x), wy(y));
        var m = new Model();
        var site = new Site(hx, hy, variant, false, default(Ground), 1);
        Yard(m, site, ParkLawn(lawn));
        // Gravel lot across the front, with its entry from the street.
        m.Ground(-hx - 0.4f, -hy - 0.4f, hx + 0.4f, wy(-1f), LooseGravel(TrailGravel), BowlFloor);
        // The entry strip runs 5 units past the front edge, joining the lot to the street.
        m.Ground(wx(-6f), -hy - 5f, wx(6f), -hy, LooseGravel(TrailGravel), BowlFloor);
        // The lot width is split into four stalls, each 11 deep, ending at wy(−2). The three lines
        // go between the stalls and the wheel stops sit at the back of each one.
        float slot = 2f * hx / 4f;
        float makeT = wy(-2f) - 11f;
        float makeB = wy(-2f);

        // Stall lines.
        Material stop = Materials.Flat(TrailGravel.Tone(0.82f));
        for (int b = 1; b < 4; b++)
        {
            m.Ground(-hx + (b * slot) - 0.4f, makeT, -hx + (b * slot) + 0.4f, makeB, stop, 0.4f);
        }

        // Wheel stops.
        Material headRail = Materials.Flat(RailWood.Tone(0.85f));
        for (int i = 0; i < 4; i++)
        {
            float rx = -hx + ((i + 0.5f) * slot);
            m.Box(rx - 2f, makeB - 1.4f, rx + 2f, makeB - 0.6f, BowlFloor, 0.9f, headRail, Materials.Flat(RailWood));
        }

        int cars = 0;

        for (int i = 0; i < 4; i++)
        {
            // Stall 0 always gets a car because the count is still zero. Later stalls get one only
            // when their noise is at least VacantFade.
            if (!(Materials.Noise(i, 3f, variant + 51) < VacantFade) || cars <= 0)
            {
                Car(m, -hx + ((i + 0.5f) * slot), (makeT + makeB) / 2f - 0.5f, Rgb.Hex(CarColors[(i + variant) % CarColors.Length]));
                cars++;
            }
        }

        // Split-rail fence between the lot and the park, open in the middle.
        float strip = wy(0.5f);
        // The two fence runs leave a gap from wx(−3) to wx(3) for the trail that starts at the lot
        // edge.
        SplitRail(m, -hx + 0.5f, wx(-3f), strip);
        SplitRail(m, wx(3f), hx - 0.5f, strip);
        System.Numerics.Vector2 deck = V(0f, -1f);
        System.Numerics.Vector2 dropoff = V(0f, 12f);
        Material trail = Materials.Grass(TrailDirt, 9);
        Material trailEdge = Materials.Grass(TrailDirt.Tone(0.8f), 9);
        // A trunk path always runs from the lot edge to a drop-off point at y = 12 in the grid.
        // Each opening bit adds a branch from there to the matching edge.
        var ports = new System.Collections.Generic.List<System.Numerics.Vector2[]> { Curve(deck, V(1f, 6f), dropoff, 10) };
        if ((openings & 4) != 0) ports.Add(Curve(dropoff, V(-4f, 22f), new System.Numerics.Vector2(0f, hy), 10));
        if ((openings & 2) != 0) ports.Add(Curve(dropoff, V(6f, 18f), new System.Numerics.Vector2(hx, wy(16f)), 10));
        if ((openings & 8) != 0) ports.Add(Curve(dropoff, V(-6f, 18f), new System.Numerics.Vector2(-hx, wy(16f)), 10));

        // Paths are drawn in two passes: every 4-wide darker edge first, then every 3-wide dirt
        // centre over them. This leaves a border of the edge colour on each side.
        foreach (System.Numerics.Vector2[] p in ports) Walk(m, trailEdge, p, 4f, SkatePadZ);

        foreach (System.Numerics.Vector2[] p in ports) Walk(m, trail, p, 3f, 0.33f);

        using (m.Piece())
        {
            // Map kiosk with a shingled roof.
            float cx = wx(-8f);
            float cy = wy(6f);
            Material pillar = Materials.Flat(KioskWood);
            m.Box(cx - 3.4f, cy - 0.4f, cx - 2.8f, cy + 0.4f, 0f, 6.5f, pillar);
            m.Box(cx + 2.8f, cy - 0.4f, cx + 3.4f, cy + 0.4f, 0f, 6.5f, pillar);
            m.Box(cx - 2.8f, cy - SkatePadZ, cx + 2.8f, cy + SkatePadZ, 2.2f, 5.8f,
                [Materials.Flat(TrailMap), pillar, pillar, pillar],
                top: pillar, casts: true);
            m.Gable(cx - 3.8f, cy - 1.6f, cx + 3.8f, cy + 1.6f, 6.5f, 1.5f,
                Materials.Shingles(KioskRoof), pillar, alongX: true, 0.4f);
        }

        using (m.Piece())
        {
            // Trail sign.
            float mx = wx(6f);
            float my = wy(5f);
            m.Box(mx - 0.5f, my - 0.5f, mx + 0.5f, my + 0.5f, 0f, 4.5f, Materials.Flat(KioskWood), Materials.Flat(Rgb.Hex(0xd8b84a)));
            m.Box(mx - 0.55f, my - 0.55f, mx + 0.55f, my + 0.55f, 3.4f, 3.9f, Materials.Flat(Rgb.Hex(0x3f7a9a)));
        }

        // Green bin and a bench.
        m.Cylinder(wx(10f), wy(3f), 0.9f, 0f, 2.2f, Materials.Flat(Rgb.Hex(0x3f5a3a)),
            Materials.Flat(Rgb.Hex(0x2f4a2a)), 10, casts: true);
        Bench(m, wx(-9f), wy(15f), false);
        // Trees and shrubs use fixed seeds rather than the variant, so the planting is the same on
        // every trailhead.
        m.Tree(wx(-11f), wy(26f), 5.5f, 8f, 101);
        m.Tree(wx(11f), wy(23f), 6f, 8.5f, 102);
        m.Tree(wx(-4f), wy(30f), 3.5f, 6f, 103, Palette.Leaf.Mix(Rgb.Hex(0x3f5a34), 0.4f));
        m.Tree(wx(ParkingAisle), wy(9f), 4f, 6f, 104, Palette.Leaf.Mix(Rgb.Hex(0x7a8f3a), 0.3f));
        m.Shrub(wx(-13f), wy(10f), 2.2f, 105);
        m.Shrub(wx(5f), wy(30f), 2f, 106);
        return m;
    }

    /// <summary>Gravel with a coarse speckle and a softer large-scale variation.</summary>
    private static Material LooseGravel(Rgb c) => new((u, v) =>
    {
        // The fine speckle works on cells 2/3 of a unit wide. Its extreme values give bright or
        // dark stones, and the rest get a gentle tone from 5-unit cells.
        float tooth = Materials.Noise(MathF.Floor(u * 1.5f), MathF.Floor(v * 1.5f), 17);
        return c.Tone(
            tooth > 0.85f ? 1.10f :
            tooth < 0.15f ? 0.86f :
            0.96f + (Materials.Noise(MathF.Floor(u / 5f), MathF.Floor(v / 5f), 18) * 0.06f));
    });

    /// <summary>Split-rail fence along x from x0 to x1: evenly spaced posts carrying two rails.</summary>
    private static void SplitRail(Model m, float x0, float x1, float y)
    {
        using (m.Piece())
        {
            Material wood = Materials.Flat(RailWood);
            // The posts are about 5 apart, with at least 2 so both ends get one and the division
            // below never hits zero. A 22-unit run gives round(4.4) + 1 = 5 posts at 5.5 spacing.
            int posts = Math.Max(2, (int)MathF.Round((x1 - x0) / 5f) + 1);

            for (int i = 0; i < posts; i++)
            {
                float x = x0 + ((x1 - x0) * i / (posts - 1));
                m.Box(x - 0.35f, y - 0.35f, x + 0.35f, y + 0.35f, 0f, 2.6f, wood);
            }

            m.Box(x0, y - 0.2f, x1, y + 0.2f, 1.1f, 1.5f, wood, wood);
            m.Box(x0, y - 0.2f, x1, y + 0.2f, 2f, 2.4f, wood, wood);
        }
    }

    /// <summary>Water tower: four braced legs around a riser, a pump house and a domed tank on a gravel pad.</summary>
    public static Model WaterTower(float hx, float hy)
    {
        // The design grid spans ±32 on both axes, so the gravel pad at ±24 covers three quarters
        // of the site.
        float wx(float px) => (px * hx) / 32f;
        float wy(float px) => (px * hy) / 32f;
        var m = new Model();
        var site = new Site(hx, hy, 0, false, default(Ground), 1);
        Yard(m, site, Materials.Grass(Palette.Lawn, 0));
        m.Ground(wx(-24f), wy(-24f), wx(24f), wy(24f), Materials.Gravel(Palette.Stone), 0.3f);
        // The leg offset comes from hx alone and is used on both axes, so the legs stand on a
        // square. At wx(13) they sit inside the tank radius of wx(16).
        float leg = wx(13f);

        // Legs.
        foreach (float x in (float[])[-leg, leg])
        {
            foreach (float y in (float[])[-leg, leg])
            {
                m.Box(x - 0.9f, y - 0.9f, x + 0.9f, y + 0.9f, 0f, 34f, Materials.Flat(TowerSteel), casts: true);
            }
        }

        // Bracing halfway up.
        m.Box(-leg, -leg - 0.4f, leg, -leg + 0.4f, 17f, 17.8f, Materials.Flat(TowerSteel));
        // The four braces run at z 17 to 17.8, halfway up the 34-high legs, along each side of the
        // leg square.
        m.Box(-leg, leg - 0.4f, leg, leg + 0.4f, 17f, 17.8f, Materials.Flat(TowerSteel));
        m.Box(-leg - 0.4f, -leg, -leg + 0.4f, leg, 17f, 17.8f, Materials.Flat(TowerSteel));
        m.Box(leg - 0.4f, -leg, leg + 0.4f, leg, 17f, 17.8f, Materials.Flat(TowerSteel));

        // Riser.
        m.Cylinder(0f, 0f, 2.2f, 0f, 34f, Materials.Flat(TowerSteel), null, 8, true);

        // Pump house.
        m.Box(wx(4f), wy(-20f), wx(18f), wy(-8f), 0f, 7f, Materials.Flat(Palette.Stone), Materials.Flat(TowerSteel.Tone(0.8f)), casts: true);

        // Tank on its balcony ring.
        float tank = wx(16f);
        // The balcony ring is 1.5 wider than the tank and sits on the leg tops. The tank then
        // rises from 34 to 50, capped by a 3-high dome.
        m.Cylinder(0f, 0f, tank + 1.5f, 33.2f, 34f, Materials.Flat(TowerSteel), Materials.Flat(TowerSteel.Tone(1.1f)), 16, true);
        m.Cylinder(0f, 0f, tank, 34f, 50f, Materials.Flat(TowerPaint), null, 16, true);
        m.Dome(0f, 0f, tank, 50f, 3f, Materials.Flat(TowerPaint.Tone(1.05f)), 6, 16);

        m.Shrub(wx(-27f), wy(-27f), 2f, 1);
        m.Shrub(wx(27f), wy(27f), 2f, 2);
        m.Shrub(wx(-27f), wy(27f), 2f, 3);
        return m;
    }
}
