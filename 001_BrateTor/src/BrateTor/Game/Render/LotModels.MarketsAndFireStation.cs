using System;
using System.Linq;
using System.Numerics;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

public static partial class LotModels
{
    // A brick market hall with an arched, glazed entrance and a clock in the
    // gable, a glazed lantern on deep lots, stalls under awnings along the
    // front, and parking or lamps before it.
    private static void MarketHall(Model m, Site s)
    {
        Yard(m, s, Pavers);
        var hall = PickAt(s, FineBricks, 0);
        var awning = PickAt(s, FineCloths, 1);
        // Bit 2 of the variant picks the roof: variants 4–7 and 12–15 get corrugated metal, and
        // the others, including negative ones, get slate.
        var roof = s.Variant / 4 % 2 == 1 ? Materials.Corrugated(Patina) : Materials.Shingles(Slate);
        // The hall keeps 3 clear each side and is capped at 44. Hx 20 gives 34, and any Hx of 25
        // or more gives 44.
        var len = Math.Min(2 * s.Hx - 6, 44);
        float x0 = -len / 2, x1 = len / 2;
        var (ry0, ry1, parks) = Footprint(s, s.Hy - 2.5f, 7, 46, -s.Hy + Math.Min(8, s.Hy * 0.45f));
        var hip = Math.Min(11, len * 0.38f);
        var upper = Materials.Brick(hall);
        var windows = Materials.Curtain(13, Ironwork, null, null, 3, 3);
        // The front: an arched, glazed entrance with a door in it, boarded
        // when vacant.
        float liftDeep = Math.Min(len * 0.3f, 8);
        // liftDeep also bounds the stalls below, which stop 0.8 short of ±liftDeep, so the arch
        // width and the stall runs must stay in step.
        var through = Materials.Arch(upper, len / 2, 0.8f, liftDeep, 11.8f, s.Vacant ? Materials.Flat(Palette.Boards) : windows);
        through = Materials.Patch(through, len / 2 - 3, len / 2 + 3, 0, 8, s.Vacant ? Materials.Flat(Palette.Boards) : Materials.Door(Ironwork));
        var celling = Materials.HighWindows(upper, 13, s.Vacant, 5, 9, 6);
        m.Box(x0, ry0, x1, ry1, 0, 13, new[] { through, celling, ShopBack(hall, len, s.Vacant), celling }, null, true);
        var clock = Materials.Clock(upper, len / 2, hip * 0.48f, Math.Min(2.8f, hip * 0.22f));
        clock = Materials.Patch(clock, len / 2 - Math.Min(8, len * 0.3f), len / 2 + Math.Min(8, len * 0.3f),
            0.6f, 2.6f, GiltBoard(awning, 2, s.Vacant, s.Variant + 5));
        m.Gable(x0, ry0, x1, ry1, 13, hip, roof, clock, false, 1);
        m.Box(x0 - 0.2f, ry0 - 0.4f, x1 + 0.2f, ry0 + 0.2f, 12.2f, 13, Materials.Flat(StoneTrim), null, false);

        // A glazed lantern on the ridge where the hall is deep enough.
        float brow = Math.Max(1.6f, len * 0.12f);
        // This is the roof height at x = ±brow, so the lantern's glass starts where it meets the
        // slope. For example, len 34 gives brow 4.08 and hip 11, so upperY is 13 + 11 × 0.76 ≈
        // 21.4 and top is 26.2.
        float upperY = 13 + hip * (1 - brow / (len / 2));
        float top = 13 + hip + 2.2f;
        // The lantern is inset 4 at each end, so at the minimum depth of 12 it is 4 long.
        if (ry1 - ry0 >= 12)
        {
            var glass = Materials.Curtain(top - upperY, Ironwork, null, null, 2.5f, 9);
            m.Box(-brow, ry0 + 4, brow, ry1 - 4, upperY, top, glass);
            m.Gable(-brow, ry0 + 4, brow, ry1 - 4, top, 1.4f, roof,
                Materials.Flat(Ironwork), false, 0.4f);
        }

        // Stalls under awnings either side of the entrance, only a bar on
        // posts when vacant.
        float pierY = ry0 - 7 + 1.5f;
        var row = Look(ShopKind.Grocer).Display;
        // drew runs across both runs, so the produce colours continue rather than restart on the
        // second side.
        var drew = 0;
        // Each pair holds the start and end x of one stall run, not a point.
        foreach (var (x, y) in new (float, float)[] { (x0, -liftDeep - 0.8f), (liftDeep + 0.8f, x1) })
        {
            // Runs shorter than 4 get no stalls, posts or bar.
            if (y - x < 4) continue;
            if (s.Vacant) m.Box(x, pierY, y, pierY + 0.3f, 6.5f, 6.8f, Materials.Flat(Ironwork));
            else
            {
                m.Box(x, pierY, y, ry0, 6.5f, 7.1f,
                    new[] { Materials.Flat(awning.Tone(0.85f)), Materials.Flat(awning), Materials.Flat(awning), Materials.Flat(awning) },
                    Materials.Flat(awning));
                // Crates are 3.5 wide every 4.5. A run of 14 holds three, at 0.8, 5.3 and 9.8.
                for (float ax = x + 0.8f; ax + 3.5f <= y - 0.6f; ax += 4.5f)
                {
                    m.Box(ax, pierY + 0.6f, ax + 3.5f, pierY + 3, 0, 2.6f, Materials.Siding(Palette.Crate),
                        Materials.Flat(row[(drew + s.Variant) % row.Length]));
                    drew++;
                }
            }
            foreach (var ax in new[] { x + 0.3f, y - 0.3f })
                m.Box(ax - 0.3f, pierY, ax + 0.3f, pierY + 0.6f, 0, 6.5f, Materials.Flat(Ironwork));
        }

        // The parking stops at ry0 - 7, just in front of the stalls.
        if (parks) { Parking(m, s, -s.Hy, ry0 - 7, Math.Max(2, (int)(s.Hx / 10))); TreeRow(m, s, -s.Hx, s.Hx, -s.Hy + 1.2f, 16, true); }
        else
        {
            Lamp(m, x0 - 1.5f, -s.Hy + 1, !s.Vacant);
            Lamp(m, x1 + 1.5f, -s.Hy + 1, !s.Vacant);
        }
        BackGarden(m, s, -s.Hx + 1, s.Hx - 1, ry1);
    }

    // An awning sloping down to one side of a building with a valance along
    // its edge; when vacant only a bare bar remains.
    private static void FineAwningSide(Model m, Site s, float x, float y0, float y1, float low, float high,
        float reach, int dir, Rgb cloth)
    {
        float edge = x + dir * reach;
        if (s.Vacant)
        {
            m.Box(Math.Min(x, edge), y0, Math.Max(x, edge), y0 + 0.3f, low - 0.3f, low, Materials.Flat(Ironwork));
            return;
        }
        var cloth_ = Materials.Flat(cloth);
        // The mirrored side reverses the vertex order, so after the flip in x the face keeps the
        // same winding as the dir > 0 case.
        if (dir > 0)
            m.Poly(cloth_, new Vector3(edge, y0, low), new Vector3(edge, y1, low),
                new Vector3(x, y1, high), new Vector3(x, y0, high));
        else
            m.Poly(cloth_, new Vector3(edge, y1, low), new Vector3(edge, y0, low),
                new Vector3(x, y0, high), new Vector3(x, y1, high));
        m.Box(edge - 0.15f, y0, edge + 0.15f, y1, low - 1.4f, low, Materials.Flat(cloth.Tone(0.85f)));
    }

    // Ground-floor shop units repeated along a wall below the street height:
    // each with a painted fascia, a door and a display window.
    private static Material ShopUnits(Material upper, float street, bool vacant, int seed, float every = 11)
    {
        var glass = Materials.Shopfront(street - 3, vacant);
        var door = vacant ? Materials.Flat(Palette.Boards) : Materials.Door(Ironwork);
        return (u, v) =>
        {
            if (v >= street) return upper(u, v);
            float at = Wrap(u, every);
            var n = (int)MathF.Floor(u / every);
            if (at < 0.6f || at >= every - 0.6f) return upper(u, v);
            // The fascia is tested before the door. With the street height of 9 used here, the
            // band from 6.6 to 8.7 therefore covers the top of the 8.5-high door, so reordering
            // these checks changes the look.
            if (v >= street - 2.4f && v < street - 0.3f)
                return GiltBoard(Rgb.Hex(FineCloths[((n + seed) % FineCloths.Length + FineCloths.Length) % FineCloths.Length]),
                    2.1f, vacant, seed + n)(at, v - street + 2.4f);
            // With the default spacing of 11, each unit has a pier 0.6 either side of its
            // boundary, a window from 1.2 to 3.5, and a door from 4 to 10.
            if (at >= every - 7 && at < every - 1 && v < 8.5f) return door(at - every + 7, v);
            if (at >= 1.2f && at < every - 7.5f && v >= 0.6f && v < street - 2.8f) return glass(at - 1.2f, v - 0.6f);
            return upper(u, v);
        };
    }

    // A round basin with a column and a small upper bowl.
    private static void Fountain(Model m, float x, float y, float r, bool vacant)
    {
        var stone = Ashlar(StoneTrim.Tone(0.92f));
        var water = Materials.Flat(vacant ? Rgb.Hex(0x8A8A80) : Rgb.Hex(0x5F93AD));
        m.Cylinder(x, y, r, 0, 1.3f, stone, water, 16, true);
        m.Cylinder(x, y, 0.8f, 1.3f, 4.2f, stone, null, 8, false);
        m.Cylinder(x, y, 2, 4.2f, 4.9f, stone, water, 12, false);
    }

    // A bench: seat, back and two iron legs.
    private static void Bench(Model m, float x, float y)
    {
        using var piece = m.Piece();
        m.Box(x - 2, y - 0.6f, x + 2, y + 0.6f, 0.8f, 1.4f, Materials.Flat(Timber.Tone(0.8f)),
            Materials.Flat(Timber.Tone(0.9f)));
        m.Box(x - 2, y + 0.4f, x + 2, y + 0.7f, 1.4f, 2.6f, Materials.Flat(Timber.Tone(0.75f)));
        foreach (var leg in new[] { x - 1.7f, x + 1.7f })
            m.Box(leg - 0.2f, y - 0.5f, leg + 0.2f, y + 0.5f, 0, 0.8f, Materials.Flat(Ironwork));
    }

    // A stone plinth carrying a gilt sign panel.
    private static void Monument(Model m, Site s, float x0, float x1, float y, Rgb cloth, int seed)
    {
        using var piece = m.Piece();
        var stone = Ashlar(StoneTrim.Tone(0.9f));
        m.Box(x0, y - 1, x1, y + 1, 0, 1.6f, stone, Materials.Flat(StoneTrim));
        m.Box(x0 + 0.6f, y - 0.5f, x1 - 0.6f, y + 0.5f, 1.6f, 4.6f,
            GiltBoard(cloth, 3, s.Vacant, seed), Materials.Flat(cloth));
    }

    // Shop blocks down both sides of a paved plaza with a fountain, trees,
    // benches and lamps, a block with a clock tower across the back, and
    // parking in front.
    private static void LifestyleCenter(Model m, Site s)
    {
        Yard(m, s, Pavers);
        float parkTop = s.Hy >= 40 ? 34 : 23;
        float edge = -s.Hy + parkTop;
        float rails = Math.Min(26, s.Hx * 0.55f);
        float y0 = edge + 4, y1 = s.Hy - 3;
        // f1 is the plaza half-width between the side blocks. For example, Hx 40 gives rails 22
        // and f1 16, so the blocks span 16 to 38 on each side.
        float f1 = s.Hx - 2 - rails;
        // The back block is at most 15 deep, or 30% of the depth. Hy 50 gives edge -16, a depth of
        // 59 and ry0 35.
        float ry0 = s.Hy - Math.Min(15, (y1 - y0) * 0.3f);

        // The plaza, with the fountain in its middle, trees, benches and lamps.
        m.Ground(-f1, edge + 1, f1, ry0, Flagstones, 0.33f);
        float fy = (edge + ry0) / 2;
        Fountain(m, 0, fy, Math.Min(5, f1 * 0.3f), s.Vacant);
        foreach (var ax in new[] { -f1 + 4.5f, f1 - 4.5f })
        {
            foreach (var tf in new[] { edge + 6, ry0 - 6 })
                StreetTree(m, ax, tf, s.Variant + (int)(ax + tf), 3.4f);
            if (!s.Vacant) Bench(m, ax * 0.55f, fy + (ax < 0 ? -6.5f : 6.5f));
            Lamp(m, ax, fy, !s.Vacant);
        }

        // The shop blocks down each side, with shop units facing the plaza,
        // awnings along the plaza side and across the front of the first one.
        int deep = Math.Max(1, (int)((y1 - y0) / 18));
        float ph = (y1 - y0) / deep;
        foreach (int side in new[] { -1, 1 })
        {
            float X = side < 0 ? -s.Hx + 2 : f1, Y = side < 0 ? -f1 : s.Hx - 2;
            for (int p = 0; p < deep; p++)
            {
                // The right side's indices start at 3, so its blocks take different walls, colours
                // and roofs from the left side's first three.
                int drew = p + (side < 0 ? 0 : 3);
                float a = y0 + p * ph, b = a + ph;
                var (bwall, corner) = FineWall(s, drew);
                var flat = Materials.Windows(bwall, 16, (s.Variant + drew) % 2 == 0 ? DarkFrame : StoneTrim, s.Vacant, 8, 2, 4.5f, 7, 3, PipeWall);
                var upper = ShopUnits(flat, 9, s.Vacant, s.Variant + drew);
                var toShop = upper;
                var away = flat;
                // toShop and away swap slots between the sides, so the shop units face the plaza
                // on both. Slot 0 carries shop units only on the first block, the one nearest the
                // street.
                m.Box(X, a, Y, b, 0, 16, side < 0
                    ? new[] { p == 0 ? upper : flat, toShop, ShopBack(corner, Y - X, s.Vacant), away }
                    : new[] { p == 0 ? upper : flat, away, ShopBack(corner, Y - X, s.Vacant), toShop }, null, true);
                bool flap = (drew + s.Variant) % 3 == 1;
                m.Gable(X, a, Y, b, 16, Math.Min(7, (Y - X) * 0.3f),
                    flap ? Materials.Corrugated(Patina) : Materials.Shingles(Slate),
                    bwall, false, 0.6f);
                var awning = PickAt(s, FineCloths, drew);
                // dir is -side, so the awning reaches into the plaza from the block's inner wall,
                // which is Y on the left and X on the right.
                FineAwningSide(m, s, side < 0 ? Y : X, a + 1, b - 1, 6, 7.4f, 2.6f, -side, awning);
                if (p == 0)
                    FineAwning(m, s, X + 1, Y - 1, a, 6, 7.4f, 2.6f, awning);
            }
        }

        // The block across the back with shop units and awnings, and a clock
        // tower with an arched doorway in its middle.
        var (pwall, pcorner) = FineWall(s, 1);
        var pflat = Materials.Windows(pwall, ParkingAisle, DarkFrame, s.Vacant, 8, 2, 4, 7, 3, PipeWall);
        var pUpper = ShopUnits(pflat, 9, s.Vacant, s.Variant + 7);
        m.Box(-f1, ry0, f1, y1, 0, ParkingAisle, new[] { pUpper, pwall, ShopBack(pcorner, 2 * f1, s.Vacant), pwall }, null, true);
        m.Gable(-f1, ry0, f1, y1, ParkingAisle, Math.Min(6, (y1 - ry0) * 0.4f), Materials.Shingles(Slate),
            pwall, true, 0.6f);
        // The two awnings leave -6.5 to 6.5 open for the tower, which spans -5 to 5.
        FineAwning(m, s, -f1 + 1, -6.5f, ry0, 6, 7.4f, 2.6f, PickAt(s, FineCloths, 2));
        FineAwning(m, s, 6.5f, f1 - 1, ry0, 6, 7.4f, 2.6f, PickAt(s, FineCloths, 3));
        var stone = Ashlar(PickAt(s, FineStones, 2));
        var screen = Materials.Clock(stone, 5, 24, 3);
        screen = Materials.Patch(screen, 1, 9, ParkingAisle, 15,
            GiltBoard(PickAt(s, FineCloths, 0), 3, s.Vacant, s.Variant + 9));
        // The arch is applied last, so the doorway overrides the clock and sign beneath it.
        screen = Materials.Arch(screen, 5, 0, 2.6f, 8, s.Vacant
            ? Materials.Flat(Palette.Boards)
            : Materials.Door(Ironwork));
        var twr = Materials.Clock(stone, 5, 24, 3);
        // The tower stands 3 proud of the back block's front.
        m.Box(-5, ry0 - 3, 5, ry0 + PipeWall - 3, 0, 30,
            new[] { screen, twr, stone, twr }, null, true);

        // The tower's cornice and hipped cap, then parking, trees and a sign.
        m.Box(-5.4f, ry0 - 3.4f, 5.4f, ry0 + PipeWall - 2.6f, 29, 30, Materials.Flat(StoneTrim));
        m.Hip(-5, ry0 - 3, 5, ry0 + PipeWall - 3, 30, 9, Materials.Corrugated(Patina), 0.8f);
        Parking(m, s, -s.Hy, edge, Math.Max(2, (int)(s.Hx / 8)));
        TreeRow(m, s, -s.Hx, s.Hx, -s.Hy + 1.2f, 16, true);
        Monument(m, s, 6, Math.Min(18, f1 - 2), edge + 1.6f, PickAt(s, FineCloths, 0), s.Variant + 3);
    }

    // A grocery hall with a stone base, a glazed entrance bay under a gable
    // with a sign, market stalls under canopies either side, and parking in
    // front on larger lots.
    private static void FineGrocer(Model m, Site s)
    {
        Yard(m, s, Pavers);
        var cloth = PickAt(s, FineCloths, 0);
        var stone = PickAt(s, FineStones, 1);
        // The hall sits behind the parking, if the lot has room for it.
        float parkEdge = s.Hy >= 40 ? 34f : s.Hy >= 28 ? 23f : 0;
        // The hall starts past the parking edge, the 7-deep stall canopy and a 1 gap. Hy 30 gives
        // parkEdge 23, y0 1 and y1 27.
        float y0 = -s.Hy + parkEdge + 7 + 1, y1 = Math.Min(s.Hy - 3, y0 + 46);
        float w = Math.Min(2 * s.Hx - 8, 84), x0 = -w / 2, x1 = w / 2;
        var ashlar = Ashlar(stone);
        var siding = Materials.Siding(cloth.Mix(Rgb.Hex(0x8A8A80), 0.25f));
        var wall = new Material((u, v) => v < 5 ? ashlar(u, v) : siding(u, v));
        var landward = Materials.Patch(wall, 3, w - 3, 0.8f, 9.5f, Materials.Shopfront(8.7f, s.Vacant));
        var glazed = Materials.HighWindows(wall, 16, s.Vacant, 4, 10, 6);
        m.Box(x0, y0, x1, y1, 0, 16, new[] { landward, glazed, ShopBack(cloth.Mix(Rgb.Hex(0x8A8A80), 0.25f), w, s.Vacant), glazed }, null, true);
        var roof = Materials.Shingles(Slate);
        m.Hip(x0, y0, x1, y1, 16, Math.Min(8, (y1 - y0) * 0.2f), roof, 1);
        // The entrance bay: a glazed front with a door, boarded when vacant,
        // under a gable carrying the sign.
        float dhx = Math.Min(14, w * 0.2f);
        float dry = Math.Min(10, dhx * 0.75f);
        var front = Materials.Patch(wall, 2, 2 * dhx - 2, 0.8f, 11,
            s.Vacant ? Materials.Flat(Palette.Boards) : Materials.Curtain(11, Ironwork, null, null, 3.5f, 5.5f));
        front = Materials.Patch(front, dhx - 4, dhx + 4, 0, 8.5f, s.Vacant ? Materials.Flat(Palette.Boards) : Materials.Door(Ironwork));
        // The bay projects 1.5 in front of the hall and runs 10 into it.
        m.Box(-dhx, y0 - 1.5f, dhx, y0 + 10, 0, 16, new[] { front, siding, siding, siding }, null, true);
        var dpain = Materials.Patch(Materials.Flat(StoneTrim), dhx - Math.Min(8, dhx * 0.6f), dhx + Math.Min(8, dhx * 0.6f),
            0.8f, 3.8f, GiltBoard(cloth, 3, s.Vacant, s.Variant + 15));
        m.Gable(-dhx, y0 - 1.5f, dhx, y0 + 10, 16, dry, roof,
            dpain, false, 0.8f);
        // The market stalls either side of the entrance: a canopy on posts,
        // and crates of produce beneath it unless vacant.
        var shut = Timber.Tone(0.62f);
        var row = Look(ShopKind.Grocer).Display;
        var drew = 0;
        foreach (var (x, y) in new (float, float)[] { (x0, -dhx - 0.4f), (dhx + 0.4f, x1) })
        {
            if (y - x < 4) continue;
            m.Box(x, y0 - 7, y, y0, 8.6f, 9.4f, Materials.Flat(shut), Materials.Corrugated(Patina));
            // Posts are at least 6 apart, otherwise the run is split into round(run / 9) parts. A
            // run of 30 gives a spacing of 10, with posts at 0.4, 10.4 and 20.4.
            for (float ax = x + 0.4f; ax <= y - 0.3f; ax += Math.Max(6, (y - x) / MathF.Max(1, MathF.Round((y - x) / 9))))
                m.Box(ax - 0.4f, y0 - 7 + 0.3f, ax + 0.4f, y0 - 7 + 1.1f, 0, 8.6f, Materials.Flat(shut));
            if (!s.Vacant)
            {
                for (float ax = x + 1.5f; ax + 3.5f <= y - 1; ax += 4.6f)
                {
                    m.Box(ax, y0 - 7 + 2, ax + 3.5f, y0 - 7 + 4.6f, 0, 2.4f, Materials.Siding(Palette.Crate),
                        Materials.Flat(row[(drew + s.Variant) % row.Length]));
                    drew++;
                }
            }
        }
        // Parking and trees in front when there is room, and a sign by the road.
        if (parkEdge > 0) { Parking(m, s, -s.Hy, -s.Hy + parkEdge, Math.Max(2, (int)(s.Hx / 8))); TreeRow(m, s, -s.Hx, s.Hx, -s.Hy + 1.2f, 16, parkEdge >= 34); }
        // The sign moves 3 back from the road when there is parking.
        Monument(m, s, -s.Hx + 2, -s.Hx + Math.Min(14, s.Hx * 0.4f), -s.Hy + 1.4f + (parkEdge > 0 ? 3 : 0),
            cloth, s.Variant + 17);
    }

    // A fire station: engine bays behind brick piers, a hose tower, an
    // ambulance under a carport, a flagpole, a hydrant, shrubs and trees.
    public static Model FireStation(float hx, float hy, int home = 3)
    {
            var model = new Model();
            // The layout is authored on the 48 reference and scaled to this lot.
            float bsl(float px) => ScaleX(px, hx);
            float bsm(float py) => ScaleY(py, hy);
            var rug = new Site(hx, hy, 0, false, Ground.Plain, 1);
            Yard(model, rug, Materials.Grass(Palette.Lawn, 0));
            var frame = Rgb.Hex(0xE4DED2);
            var darkLine = Rgb.Hex(0x8F8D88);
            // The pavement along the front and the paved apron before the bays.
            model.Ground(bsl(-48), bsm(-34), bsl(48), bsm(-29), Materials.Paving(Palette.Walk, 5), 0.4f);
            model.Ground(bsl(-40), bsm(-29), bsl(20), bsm(-16), Materials.Paving(Palette.Stone, 8), 0.4f);
            float x0 = bsl(-40), x1 = bsl(20), y0 = bsm(-16), y1 = bsm(24);
            // The station's brickwork, and the storey over the bays with a row of windows in it.
            Material bsn = Materials.Brick(FireBrick), bso = Materials.Windows(bsn, 13.5f, frame, false, 13.5f, 4, 6);
            var walls = new Material(bsn);
            model.Box(x0, y0, x1, y1, 12.5f, 26, new Material(bso), null, true);
            model.Parapet(x0, y0, x1, y1, 26, FireBrick.Tone(0.9f), Materials.Gravel(darkLine), 1.5f, 1f);
            var pillar = Materials.Brick(FireBrick);
            var rule = Rgb.Hex(0x3B3735);
            model.Box(x0, y0 + 14, x1, y1, 0, 12.5f, new[] { Materials.Flat(rule), pillar, pillar, pillar }, null, true);
            // The three bays between four brick piers, each with a concrete
            // floor and a striped red lintel; an engine stands in each bay the
            // station can fill, the middle one pulled out onto the apron.
            float mid = (x1 - x0 - 8) / 3;
            var red = new Material((_, v) => v % 0.8f < 0.2f ? FireRed.Tone(0.7f) : FireRed);
            // The four piers are 2 wide and the bays are mid wide, so pier 3 ends exactly at x1.
            for (int i = 0; i < 4; i++) { float p = x0 + i * (mid + 2); model.Box(p, y0, p + 2, y0 + 14, 0, 12.5f, pillar, null, true); }
            for (int b = 0; b < 3; b++)
            {
                float bfront = x0 + 2 + b * (mid + 2), bback = bfront + mid, bx = (bfront + bback) / 2;
                model.Ground(bfront, y0, bback, y0 + 14, Materials.Concrete(Rgb.Hex(0x5A5754), 6), 0.45f);
                model.Box(bfront, y0 + 0.3f, bback, y0 + 1.3f, 10.6f, 12.5f, red, Materials.Flat(FireRed.Tone(0.8f)));
                // Bays fill in the order left, right, then middle as home rises, and the default
                // of 3 fills all three.
                int needed = b == 0 ? 0 : b == 2 ? 1 : 2;
                if (home > needed)
                    if (b != 1) FireEngine(model, bx, y0 + 1);
                    else FireEngine(model, bx, bsm(-22));
            }
            // The hose tower with its louvred band and a cornice.
            float gx0 = bsl(-40), gx1 = bsl(-26), gy0 = bsm(PipeWall), gy1 = bsm(24);
            var gate = new Material((u, v) => v is > 40 and < 45 && u % 2 < 1 ? Palette.Dark : Materials.Brick(FireBrick)(u, v));
            model.Box(gx0, gy0, gx1, gy1, 0, 48, gate, null, true);
            model.Box(gx0 - 0.8f, gy0 - 0.8f, gx1 + 0.8f, gy1 + 0.8f, 48, 50, Materials.Flat(FireBrick.Tone(0.8f)), Materials.Flat(darkLine), true);
            // The side yard with a carport on four posts and the ambulance
            // under it, a hydrant, the flagpole, a row of shrubs and trees.
            float cx0 = bsl(24), cx1 = bsl(46), cy0 = bsm(-34), pad = bsm(26);
            model.Ground(cx0, cy0, cx1, pad, Materials.Asphalt(Palette.Tarmac, 0, ParkingAisle), 0.35f);
            model.Box(cx0 + 1, bsm(-4), cx1 - 1, bsm(18), ParkingAisle, 13.2f, Materials.Flat(Palette.Metal), Materials.Corrugated(Palette.Metal));
            // The carport roof is registered in Solids with the same bounds as the box above, so
            // the two must move together.
            model.Solids.Add(new Model.Solid(cx0 + 1, cx1 - 1, bsm(-4), bsm(18), ParkingAisle, 13.2f));
            foreach (var post in new[] { cx0 + 1.5f, cx1 - 1.5f })
                foreach (var tz in new[] { bsm(-3.5f), bsm(17.5f) })
                    model.Box(post - 0.4f, tz - 0.4f, post + 0.4f, tz + 0.4f, 0, ParkingAisle, Materials.Flat(Palette.Dark));
            Ambulance(model, (cx0 + cx1) / 2, bsm(7));
            float gzx = bsl(-44), gzz = bsm(-24);
            model.Box(gzx - 0.8f, gzz - 0.8f, gzx + 0.8f, gzz + 0.8f, 0, 3, Materials.Flat(FireRed), Materials.Flat(FireRed.Tone(1.15f)));
            Flagpole(model, bsl(16), bsm(-24), 30);
            // This places ten shrubs, at r = -12 to 19.5.
            for (float r = -12; r <= 20; r += 3.5f)
                model.Shrub(bsl(-44), bsm(r), 2, (int)r);
            foreach (var (tx, tz) in new[] { (RailY, 38f), (4f, 40f), (36f, 38f) })
                model.Tree(bsl(tx), bsm(tz), 6f, 9f, (int)(tx * 5 + tz));

        return model;
    }

    // A fire engine: body with a white band, cab, bumper, a ladder on the
    // roof and two warning lights.
    private static void FireEngine(Model m, float x, float y)
    {
        using var piece = m.Piece();
        var red = new Material((u, v) => v > 3.2f && v < 3.8f ? Rgb.Hex(0xF2F2EE) : u % 3.5f < 0.25f ? FireRed.Tone(0.75f) : FireRed);
        m.Box(x - 3, y - 2, x + 3, y + 12, 0.4f, 6, red, Materials.Flat(FireRed.Tone(0.9f)), true);
        m.Box(x - 3, y - 6, x + 3, y - 2, 0.4f, 7,
            new Material((u, v) => v > 4 ? Rgb.Hex(0x3B4C5C) : FireRed),
            Materials.Flat(FireRed), true);
        m.Box(x - 3.2f, y - 6.4f, x + 3.2f, y - 6, 0.4f, 1.6f, Materials.Flat(FireChrome));
        m.Box(x - 1.8f, y - 1, x - 1.2f, y + 12, 6, 6.8f, Materials.Flat(FireChrome));
        m.Box(x + 1.2f, y - 1, x + 1.8f, y + 12, 6, 6.8f, Materials.Flat(FireChrome));
        // This gives seven rungs, 2 apart, along the 12-long ladder.
        for (float v = 0; v <= 12; v += 2)
            m.Box(x - 1.2f, y + v - 0.25f, x + 1.2f, y + v + 0.25f, 6.2f, 6.6f, Materials.Flat(FireChrome));
        m.Box(x - 2.2f, y - 5, x - 0.2f, y - 4, 7f, 7.8f, Materials.Flat(Rgb.Hex(0xD23A32)));
        m.Box(x + 0.2f, y - 5, x + 2.2f, y - 4, 7f, 7.8f, Materials.Flat(Rgb.Hex(0xF0B040)));
    }

    // A fast-food restaurant on asphalt: a brick box with a mansard roof, a
    // drive-through on larger lots, a row of parking stalls and a tall sign
    // by the road.
    private static void FastFood(Model m, Site s)
    {
        Yard(m, s, Materials.Asphalt(Palette.Tarmac, 0, ParkingAisle));
        var roof = s.Pick(FastFoodRoofs);
        var shell = s.Pick(FastFoodWalls);
        // Either half-extent reaching 20 brings the drive-through and reserves a 9.5 lane on two
        // sides.
        bool promote = s.Hx >= 20 || s.Hy >= 20;
        float inv = promote ? 9.5f : 0;           // room left for the drive-through lane
        float ex = s.Hx - 2 - inv, ez = s.Hy - 2 - inv;
        // The building keeps at least 3 from the left edge and 9 from the front. Hx = Hy = 25
        // gives a 22 × 16 building from (-8.5, -2.5) to (13.5, 13.5).
        float m0 = Math.Min(22, ex + s.Hx - 3), b0 = Math.Min(16, ez + s.Hy - 9);
        float m1 = ex - m0, b1 = ez - b0;
        // The pad extends 1.5 beyond the back and side only without the drive-through, whose lane
        // takes that room.
        m.Ground(m1 - 1.5f, b1 - 2.5f, ex + (promote ? 0 : 1.5f), ez + (promote ? 0 : 1.5f),
            Materials.Paving(Rgb.Hex(0xC5BDAC), 5), 0.3f);
        var thru = Materials.Brick(shell);
        var street = Materials.Patch(thru, 1.5f, m0 - 1.5f, 1, 7, Materials.Shopfront(6, s.Vacant));
        // The door in the middle of the street front.
        street = Materials.Patch(street, m0 / 2 - 3, m0 / 2 + 3, 0, 7.5f,
            s.Vacant ? Materials.Flat(Palette.Boards) : Materials.Door(Rgb.Hex(0x3A4A55)));
        // wz places the side window, and DriveThru receives the same value so the lane lines up
        // with it.
        float wz = b0 * 0.3f;
        var yardFront = promote ? Materials.Patch(thru, wz, wz + 4, 3, 7, s.Vacant ? Materials.Flat(Palette.Boards) : Materials.Shopfront(4, s.Vacant))
                                : thru;
        // Windows on the side wall, and a fascia band around the top.
        var face = Materials.Patch(thru, 2, Math.Max(2, b0 * 0.6f), 2, 7, Materials.Shopfront(5, s.Vacant));
        m.Box(m1, b1, ex, ez, 0, 9, new[] { street, yardFront, ShopBack(shell, m0, s.Vacant), face }, null, true);
        m.Box(m1 - 0.1f, b1 - 0.1f, ex + 0.1f, ez + 0.1f, 7.4f, 9, Materials.Flat(s.Vacant ? Rgb.Hex(0x9A958A) : Rgb.Hex(0xF4F2EA)));
        m.Mansard(m1, b1, ex, ez, 9, 6, 3.5f, Materials.Shingles(roof), Materials.Gravel(Roof), 0.8f);
        // A rooftop plant box on wider buildings.
        if (m0 >= 16) m.Box(m1 + 4, ez - 9, m1 + 9, ez - 6, 15, 17.5f, Materials.Corrugated(Palette.Metal), Materials.Flat(Rgb.Hex(0x8A8C8E)));
        // The drive-through on larger lots.
        if (promote)
            DriveThru(m, s, m1, ex, b1, ez, wz, roof);
        // A row of parking stalls beside the building, or in front of it when
        // there is more room there.
        if (m1 - 3 - (-s.Hx + 2) >= 14) StallRow(m, s, -s.Hx + 2, m1 - 3, ez - 11, 2);
        else if (b1 - 4 - -s.Hy >= 15) StallRow(m, s, Math.Max(m1, -s.Hx + 6), ex, b1 - 4 - 11, 2);
        // A tall sign on a pole by the road.
        using (m.Piece())
        {
            float px = -s.Hx + 2.5f, pz = -s.Hy + 2.5f, belfry = Math.Min(5, s.Hx * 0.3f);
            m.Box(px - PipeFlat, pz - PipeFlat, px + PipeFlat, pz + PipeFlat, 0, 23, Materials.Flat(Rgb.Hex(0x5E6063)));
            var board = Board(s.Pick(FastFoodSigns), roof, 7, s.Vacant, s.Variant + 5);
            m.Box(px - belfry, pz - 1, px + belfry, pz + 1, 23, 30, board,
                Materials.Flat(s.Vacant ? Rgb.Hex(0x8F8A7E) : roof));
        }
    }
}
