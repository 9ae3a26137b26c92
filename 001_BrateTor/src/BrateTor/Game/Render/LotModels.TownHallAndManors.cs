namespace BrateTor.Game.Render;

using System;
using System.Linq;
using System.Numerics;
using BrateTor.Sim;

/// Lot-specific compositions built from the shared room primitives: the town
/// hall landmark and the estate houses, each drawn as boxes, roofs and
/// materials on a Model.
public static partial class LotModels
{
    /// The bratetor: one lot-sized Model built once, with side wings, the
    /// central hall, an arcaded forebody, the clock tower and its spire, and
    /// the paved and planted grounds around it.
    public static Model BrateTor(float hx, float hy)
    {
        Model m = new Model();
        Rgb brick = Rgb.Hex(0xA0573F), stone = Rgb.Hex(0xD9D1BB), trim = Rgb.Hex(0xF0EBDC);
        Rgb roofSlate = Rgb.Hex(0x515C66), domeGreen = Rgb.Hex(0x5FA592), spireGold = Rgb.Hex(0xD8B24A), lampIron = Rgb.Hex(0x2B2F33);
        // The layout is authored on the 48 reference and scaled to this lot.
        float AtX(float px) => ScaleX(px, hx);
        float AtY(float py) => ScaleY(py, hy);
        // A hall wall: brick over a stone plinth, a row of tall windows on each floor and a trim band
        // under the eaves. The seed shifts the wall by whole bays, so each face lights other panes.
        Material HallWall(float width, float height, float floor, int seed)
        {
            Material windows = Materials.Windows(Materials.Brick(brick), height - 2.5f, trim, false, floor, 4, floor / 2, 9, 5, 3);
            Material shifted = (u, v) => windows(u + (seed * 63), v);
            return Materials.Patch(Materials.Patch(shifted, 0, width, 0, 3, Materials.Stucco(stone)),
                0, width, height - 2.5f, height, Materials.Flat(trim));
        }
        Yard(m, new Site(hx, hy, 0, false, Ground.Plain, 1), Materials.Grass(Palette.Lawn));
        // Paved forecourts south of the hall and the walk north of it.
        m.Ground(AtX(-30), AtY(-48), AtX(30), AtY(-33), Materials.Paving(Palette.Stone, 8f));
        m.Ground(AtX(-14), AtY(-33), AtX(14), AtY(-22), Materials.Paving(Palette.Stone, 8f));
        m.Ground(AtX(-4), AtY(30), AtX(4), AtY(48), Materials.Paving(Palette.Walk, 6f));
        // Side wings, each with its own hipped roof over a trim band.
        foreach ((float wx0, float wx1) in new[] { (-43f, -25f), (25f, 43f) })
        {
            Material wingFront = HallWall(AtX(wx1 - wx0), 28, 11.5f, 2);
            Material wingSide = HallWall(AtY(32), 28, 11.5f, 3);
            m.Box(AtX(wx0), AtY(-6), AtX(wx1), AtY(26), 0, 28, [wingFront, wingSide, wingFront, wingSide], null, true);
            m.Box(AtX(wx0) - 1, AtY(-6) - 1, AtX(wx1) + 1, AtY(26) + 1, 28, 30, Materials.Flat(trim), Materials.Flat(trim));
            m.Hip(AtX(wx0), AtY(-6), AtX(wx1), AtY(26), 30, 9, Materials.Shingles(roofSlate), 1f);
        }
        // The central hall: an arched gateway on the south face, a door on the north.
        float w = AtX(50);
        Material b = HallWall(w, 40, 17.5f, 5);
        Material sides = HallWall(AtY(44), 40, 17.5f, 4);
        // The dark strip at u = 4.5 splits the two leaves. Rails run every 5 up.
        Material doors = new Material((u, v) => Math.Abs(u - 4.5f) < 0.5f ? Rgb.Hex(0x2E2118)
            : v % 5f < 0.6f ? Rgb.Hex(0x4A3324) : Rgb.Hex(0x5F4330));
        // The stone surround and the arch are both centred at w / 2 on the south wall.
        Material sideS = Materials.Patch(b, w / 2 - 8, w / 2 + 8, 5, 22, Materials.Stucco(stone));
        sideS = Materials.Arch(sideS, w / 2, 5, 4.5f, 16, new Material(doors));
        Material front = Materials.Patch(b, w / 2 - 3, w / 2 + 3, 5, 14, Materials.Door(Rgb.Hex(0x4A3324)));
        m.Box(AtX(-25), AtY(-14), AtX(25), AtY(30), 0, 40, [sideS, sides, front, sides], null, true);
        m.Box(AtX(-25) - 1.5f, AtY(-14) - 1.5f, AtX(25) + 1.5f, AtY(30) + 1.5f, 40, 42.5f, Materials.Flat(trim), Materials.Flat(trim));
        m.Hip(AtX(-25), AtY(-14), AtX(25), AtY(30), 42.5f, 15, Materials.Shingles(roofSlate), 1.5f);

        // A low back porch on the north face.
        m.Box(-4.5f, AtY(30), 4.5f, AtY(30) + 3, 0, 5, Materials.Stucco(stone), Materials.Paving(stone, 4), false);

        // The arcaded forebody: a podium, four columns carrying an entablature,
        // a gable with a disc in its face, and steps down to the forecourt.
        float foreHalf = AtX(19), foreFront = AtY(-26), hallFront = AtY(-14);
        // The podium runs back to hallFront, the hall's south face, so it butts onto the hall.
        m.Box(-foreHalf - 1.5f, foreFront - 1.5f, foreHalf + 1.5f, hallFront, 0, 5, Materials.Stucco(stone), Materials.Paving(stone, 5), true);
        foreach (float ox in new float[]{-16.5f, -5.5f, 5.5f, 16.5f})
        {
            m.Cylinder(AtX(ox), foreFront + 2, 1.9f, 5f, 31, Materials.Flat(trim), null, 8, true);
            // The capital boxes are centred on the columns at foreFront + 2 and top out at 31, where the
            // entablature starts.
            m.Box(AtX(ox) - 2.4f, foreFront - 0.4f, AtX(ox) + 2.4f, foreFront + 4.4f, 29.5f, 31, Materials.Flat(trim), null);
        }
        m.Box(-foreHalf, foreFront, foreHalf, hallFront, 31, 38, Materials.Stucco(trim), null, true);
        m.Box(-foreHalf - 1, foreFront - 1, foreHalf + 1, hallFront, 38, 39.5f, Materials.Flat(trim), Materials.Flat(trim));
        Material disc = Materials.Disc(Materials.Stucco(trim), foreHalf, 4, 2.2f, Rgb.Hex(0x3C5A6A));
        // The gable runs past the hall's south face so it meets the hall roof.
        m.Gable(-foreHalf, foreFront, foreHalf, AtY(-1), 39.5f, 11, Materials.Shingles(roofSlate), disc, false, 1f);
        for (int sh = 0; sh < 4; sh++)
        {
            // All four treads end at the podium's edge, and each one up is 2.2 shallower and 1.25
            // higher. The top tread, 3.75 to 5, meets the 5-high podium.
            float y0 = foreFront - 1.5f - (4 - sh) * 2.2f;
            m.Box(AtX(-13), y0, AtX(13), foreFront - 1.5f, sh * 5f / 4, (sh + 1) * 5f / 4, Materials.Stucco(stone), Materials.Stucco(stone.Tone(1.05f)));
        }
        // Lamp pedestals flanking the steps.
        foreach (float cx in new float[] { -15.5f, 15.5f })
        {
            m.Box(AtX(cx) - 1.5f, foreFront - 11, AtX(cx) + 1.5f, foreFront - 8, 0, 6, Materials.Stucco(stone), Materials.Stucco(stone));
            m.Box(AtX(cx) - 0.4f, foreFront - 9.9f, AtX(cx) + 0.4f, foreFront - 9.1f, 6, 13, Materials.Flat(lampIron), null);
            m.Cylinder(AtX(cx), foreFront - 9.5f, 1.3f, 13, 15.5f, Materials.Flat(Rgb.Hex(0xF6EFC9)), Materials.Flat(lampIron), 8, false);
        }
        // The clock tower: brick shaft, clock stage, open belfry, drum and dome.
        float apex = AtY(8);
        Material shaft = Materials.Stucco(stone), bricks = Materials.Brick(brick);
        Material sideT = new Material(bricks);
        // The tower starts at 40, the hall's eave height, and each stage's base is the top of the
        // one below: shaft, trim, clock, trim, belfry, trim, drum and dome. The spire and its
        // collar sit above the dome.
        m.Box(-9, apex - 9, 9, apex + 9, 40, 64, sideT, null, true);
        m.Box(-9.8f, apex - 9 - 0.8f, 9.8f, apex + 9 + 0.8f, 64, 66, Materials.Flat(trim), Materials.Flat(trim));
        Material clock = Materials.Clock(Materials.Stucco(stone), 9, 9, BowlRim);
        m.Box(-9, apex - 9, 9, apex + 9, 66, 84, clock, null, true);
        m.Box(-9.8f, apex - 9 - 0.8f, 9.8f, apex + 9 + 0.8f, 84, 86, Materials.Flat(trim), Materials.Flat(trim));
        Material ring = Materials.Arch(Materials.Flat(trim), 7, 2, 3.8f, PipeWall, new Material((u, v) => v < 3 ? Rgb.Hex(0x8A8473) : Rgb.Hex(0x23262A)));
        m.Box(-7, apex - 7, 7, apex + 7, 86, 99, ring, null, true);
        m.Box(-7.8f, apex - 7 - 0.8f, 7.8f, apex + 7 + 0.8f, 99, 100.5f, Materials.Flat(trim), Materials.Flat(trim));
        m.Cylinder(0, apex, 6.2f, 100.5f, 102, Materials.Flat(trim), null, 14, false);
        m.Dome(0, apex, 6.2f, 102, PipeWall, Materials.Flat(domeGreen), 6, 14);
        // spire
        m.Box(-0.5f, apex - 0.5f, 0.5f, apex + 0.5f, 112, 119, Materials.Flat(spireGold), null);
        m.Cylinder(0, apex, 1.1f, 114, 116, Materials.Flat(spireGold), Materials.Flat(spireGold), 8, false);
        // A flagpole on a round base by the south-west forecourt, its flag at the top.
        float monumentY = AtY(-41), poleX = AtX(-34), poleY = AtY(-37);
        m.Ground(poleX - 5, poleY - 5, poleX + 5, poleY + 5, Materials.Paving(Palette.Stone, 5f));
        m.Cylinder(poleX, poleY, 3f, 0.4f, 2.5f, Materials.Stucco(stone), Materials.Stucco(stone), 10, false);
        m.Box(poleX - 0.4f, poleY - 0.4f, poleX + 0.4f, poleY + 0.4f, 2.5f, 44, Materials.Flat(Rgb.Hex(0xD6D6D2)), null);
        Material flag = new Material((u, v) => v > 3.5f && v < 6.5f ? Rgb.Hex(0xF2EFE2) : Rgb.Hex(0x2F5A94));
        // This is a vertical quad in the plane y = poleY, 13 long by 10 high, whose top edge meets
        // the pole top at 44. The light band is its middle third.
        m.Faces.Add(new Model.Face(new[] { new Vector3(poleX - 13, poleY, 34), new Vector3(poleX, poleY, 34), new Vector3(poleX, poleY, 44), new Vector3(poleX - 13, poleY, 44) }, flag, true));
        // A monument on its plinth by the south-east forecourt.
        float monumentX = AtX(23);
        m.Box(monumentX - DeckRailing, monumentY - DeckRailing, monumentX + DeckRailing, monumentY + DeckRailing, 0.4f, 7, Materials.Stucco(stone), Materials.Stucco(stone));
        m.Cylinder(monumentX, monumentY, RailTop, 7, 14, Materials.Flat(Rgb.Hex(0x4F6F62)), null, 8, true);
        m.Cylinder(monumentX, monumentY, 1.2f, 14, 16.5f, Materials.Flat(Rgb.Hex(0x5A7C6E)), Materials.Flat(Rgb.Hex(0x5A7C6E)), 8, false);
        // Shrubs along the fronts and backs of both wings.
        for (float x = 27; x <= 41; x += 3.5f)
            foreach (float sign in new float[] { -1, 1 }) m.Shrub(sign * AtX(x), AtY(-8.5f), 2.4f, (int)x);
        for (float x = 27.5f; x <= 41; x += 4.5f)
            foreach (float sign in new float[] { -1, 1 }) m.Shrub(sign * AtX(x), AtY(29), 2.2f, (int)x + 3);
        // Trees at the corners of the grounds.
        foreach ((float cy, float ha) in new[] { (41f, -36f), (-41f, -18f), (41f, -18f), (-39f, 39f), (39f, 39f) })
            m.Tree(AtX(cy), AtY(ha), 6, 9, (int)(cy + ha));
        return m;
    }

    /// A storey-rounded height scaled by lot size, varied per lot so neighbors
    /// do not repeat one another.
    static float Height(float tall, Site s) =>
        MathF.Round(tall * (PipeFlat + SkatePadZ * Math.Min(1f, Math.Min(s.Hx, s.Hy) / 48)) / 11 + s.Variant % 3 - 1) * 11;

    /// The estate's front door, picked per lot; a vacant lot gets boards.
    static Material EstateDoor(Site s) => s.Vacant ? Materials.Flat(Palette.Boards)
        : Materials.Door(s.Pick(EstateDoors));

    /// The window fields, each pane given shutters to either side of it.
    static Material Shuttered(
        Material wall, float height, bool boarded,
        float floor, float sill, float tall, float every, float wide)
    {
        Material windows = Materials.Windows(wall, height, DarkFrame.Mix(StoneTrim, 0.75f), boarded, floor, sill, tall, every, wide, 0f);
        return new Material((u, v) =>
        {
            if (v > height - 2) return windows(u, v);  // the top band stays plain
            float pane = Wrap(v, floor), cell = Wrap(u, every);
            // A pane fills cell 1.5 to 1.5 + wide. The shutters fill the bands just left and right
            // of it, and only within the pane's sill-to-top rows on each floor.
            if (cell >= SkatePadZ && cell < 1.5f || cell >= 1.5f + wide && cell < 2.7f + wide)
                return pane >= sill && pane < sill + tall ? ShutterColor : windows(u, v);
            return windows(u, v);
        });
    }

    static void HedgeRow(Model m, float x0, float y0, float x1, float y1, float h = 2.4f)
    {
        // A run under 0.5 in either direction is skipped, which also covers reversed bounds.
        if (x1 - x0 < 0.5f || y1 - y0 < 0.5f) return;  // a margin too small to plant
        Material leaves = new Material((u, v) => HedgeGreen.Tone(0.9f + Materials.Noise(MathF.Floor(u), MathF.Floor(v), 23) * 0.18f));
        m.Box(x0, y0, x1, y1, 0, h, leaves, Materials.Flat(HedgeGreen.Tone(1.12f)));
    }

    /// A clipped hedge along a lot's street frontage, broken at each gap.
    static void FrontHedge(Model m, Site s, float x0, float x1,
        params (float X0, float X1)[] gaps)
    {
        if (s.Vacant) return;
        float front = -s.Hy + 0.5f, from = x0;
        // Gaps are taken left to right whatever order they are passed in. A run that would end
        // before it starts is under 0.5 wide and skipped, and from never moves back, so
        // overlapping gaps merge. A (0, 0) gap opens nothing: it only splits the hedge at x = 0,
        // or is skipped once the hedge has passed zero.
        foreach ((float g0, float g1) in gaps.OrderBy(g => g.X0))
        {
            HedgeRow(m, from, front, Math.Min(g0, x1), front + 1.6f);
            from = Math.Max(from, g1);
        }
        HedgeRow(m, from, front, x1, front + 1.6f);
    }

    static void Railing(Model m, float x0, float y0, float x1, float y1,
        float z = 0f, float h = 2.4f)
    {
        // A run under 0.2 in either direction, or with reversed bounds, draws nothing.
        if (x1 - x0 < 0.2f || y1 - y0 < 0.2f) return;  // a run too thin to mark
        m.Box(x0, y0, x1, y1, z, z + h, Materials.Flat(HomeIron), null);
    }

    /// The back garden: a paved terrace behind the house, hedged beds, a pool
    /// with benches on larger lots, and trees at the far end.
    static void EstateGarden(Model m, Site s, float x0, float x1, float y)
    {
        // span is the depth from the house's back wall to the lot's back edge. The features below
        // appear in order as it grows: terrace from 5, hedges from 12, trees from 10 and the pool
        // from 22.
        float span = s.Hy - y;
        if (span < 5) return;
        float x = -s.Hx + 0.6f, x1b = s.Hx - 0.6f, z = s.Hy - 0.6f;
        // The terrace is at most 6 deep. On a vacant lot it is the only thing drawn.
        float steps = Math.Min(6, span * BowlFloor);
        m.Ground(x0, y, x1, y + steps, Flagstones, BowlFloor);  // the terrace behind the house
        if (s.Vacant) return;
        if (span >= 12)
        {
            HedgeRow(m, x, z - 1.4f, x1b, z);  // hedges round the back and both sides
            HedgeRow(m, x, y + 2, x + 1.4f, z - 1.4f);
            HedgeRow(m, x1b - 1.4f, y + 2, x1b, z - 1.4f);
        }
        // a pool edged in flags, off to one side
        float f = s.Variant % 2 == 0 ? 1 : -1;
        if (span >= 22 && s.Hx >= 14)
        {
            // For example, Hx = 20 and span = 25 give an 18 by 9.5 pool, placed just past the
            // terrace with a 2 gap.
            float pw = Math.Min(22, s.Hx * 0.9f), ph = Math.Min(11, span * 0.38f);
            // f puts the pool to one side. Max(0, …) stops its centre crossing the lot's midline.
            float pcx = f * Math.Max(0, s.Hx * BowlFloor - pw / 2 - 2), pcy = y + steps + 2;
            m.Ground(pcx - pw / 2 - 1.2f, pcy - 1.2f, pcx + pw / 2 + 1.2f, pcy + ph + 1.2f, Flagstones, 0.4f);
            m.Ground(pcx - pw / 2, pcy, pcx + pw / 2, pcy + ph,
                new Material((u, v) => PoolWater.Tone(0.92f + Materials.Noise(MathF.Floor(u / 3), MathF.Floor(v / 3), 47) * 0.12f)), VacantFade);
            if (s.Hx >= 24)  // two stone benches past the pool
                foreach (float bx0 in new[] { pcx - pw / 2 + 3, pcx - pw / 2 + 8 })
                    m.Box(bx0 - 1.2f, pcy + ph + 2, bx0 + 1.2f, pcy + ph + 6.5f, SkatePadZ, 1, Materials.Flat(Linen), null);
        }
        if (span >= 10)
        {
            // The first tree stands on the side opposite the pool.
            m.Tree(-f * s.Hx * 0.6f, s.Hy - Math.Min(6.5f, span * 0.4f), 5, 8, 11 + s.Variant,
                Rgb.Hex(0x4A7A3C));
            if (s.Hx >= 30 && span >= 30)
                m.Tree(f * s.Hx * PipeFlat, s.Hy - 7, 5.5f, 9, 17 + s.Variant, Rgb.Hex(0x6A5A3C).Mix(Palette.Leaf, 0.4f));
        }
    }

    /// A portico on columns in front of the door: a stone base, columns, a
    /// lintel and a small gable.
    static void Portico(Model m, float x, float half, float y, float depth, float h, Material roof)
    {
        // A portico shallower than 2 draws nothing.
        if (depth < 2) return;
        float cy = y - depth;
        Material lintel = Materials.Flat(StoneTrim);
        using (m.Piece())
        {
            m.Box(x - half - 0.6f, cy - 0.6f, x + half + 0.6f, y, 0, 1.2f,
                Ashlar(StoneTrim.Tone(0.92f)), Materials.Flat(StoneTrim.Tone(0.97f)));
            foreach (float cx in new[] { x - half + PipeFlat, x - half / 3, x + half / 3, x + half - PipeFlat })
                m.Cylinder(cx, cy + 0.6f, 0.55f, 1.2f, h, lintel, null, 6, false);
            m.Box(x - half, cy, x + half, y, h, h + 1, lintel, null);
            // The gable's height is half the portico's half-width, capped at DeckRailing.
            m.Gable(x - half, cy, x + half, y, h + 1, Math.Min(DeckRailing, half * 0.5f), roof, lintel, false, 0.4f);
        }
    }

    /// An estate house set back on a household lot, in one of four forms, with a
    /// drive and garage where the lot is wide, front grounds and a back garden.
    static void Manor(Model m, Site s)
    {
        Yard(m, s, Lawn(s));
        ManorForm form = (ManorForm)(s.Variant % 4);
        bool wide = s.Hx >= 24;  // room beside the house for a garage
        // Setback is 8 + 0.22 Hy, capped at 0.42 Hy. pA reserves the garage strip: 13 wide plus
        // the gap from the house.
        float pA = wide ? 15 : 0, setback = Math.Min(8 + s.Hy * 0.22f, s.Hy * 0.42f);
        // Worked example for Hx = 30, Hy = 30 on a wide lot: setback = min(14.6, 12.6) = 12.6, hx0
        // = min(39, 42.6) = 39 and hz0 = min(44.4, 22.8) = 22.8. The 6 and the pA keep the house
        // inside the lot with room for the garage.
        float hx0 = Math.Min(2 * s.Hx - 6 - pA, 30 + s.Hx * 0.42f),
              hz0 = Math.Min(2 * s.Hy - setback - 3, 18 + s.Hy * 0.16f);
        // The house shifts left by half the garage allowance. For Hx = 30 that gives x0 = -27 and
        // x1 = 12, so the garage runs 13 to 26, inside the lot edge at 30.
        float cx = -pA / 2;
        float x0 = cx - hx0 / 2, x1 = cx + hx0 / 2;
        float z0 = -s.Hy + setback, z1 = z0 + hz0;
        float axz = (z0 + z1) / 2;  // the line the chimneys stand on
        float tall = form == ManorForm.Modern ? 9.5f : 19f;
        Material roof = Materials.Shingles(Slate);
        Material door = EstateDoor(s);
        Rgb wall = form switch
        {
            ManorForm.Colonial => PickAt(s, FineBricks, 0),
            ManorForm.Modern => WhiteRender,
            _ => PickAt(s, FineStones, 0),
        };
        // the bare walls: brick, dressed stone, half-timbering over a stone
        // ground floor, and white render
        Material skin = form switch
        {
            ManorForm.Colonial => Materials.Brick(wall),
            ManorForm.Georgian => Ashlar(PickAt(s, FineStones, 0)),
            ManorForm.Tudor => new Material((u, v) =>
                v < 9.5f ? Ashlar(PickAt(s, FineStones, 1))(u, v)
                : Wrap(u, 6f) < 0.5f || (v is >= 9.5f and < 10.1f) || v > 18.3f ? HalfTimber
                : Materials.Stucco(Linen)(u, v)),
            _ => Materials.Stucco(WhiteRender),
        };
        // the window fronts: plain casements over the half-timbering, a band of
        // large panes on the modern house, shuttered sashes on the rest
        Material face = form switch
        {
            ManorForm.Tudor => Materials.Windows(skin, tall, SoftFrame, s.Vacant, 9.5f, 2.8f, 4.5f, 9, 4.5f, 0f),
            ManorForm.Modern => new Material((u, v) =>
            {
                float e = Wrap(u, PipeWall);
                bool cell = e >= 1.5f && e < 8.5f && v >= 1.5f && v < 8.3f;
                return cell ? s.Vacant
                    ? Palette.Boards
                    : Materials.Glass(u, v, 9.5f, 0)
                    : skin(u, v);
            }),
            _ => Shuttered(skin, tall, s.Vacant,
                floor: 9.5f, sill: 2.8f, tall: 5, every: 7.5f, wide: 3.2f),
        };
        // The plinth goes on after the windows but before the door patches, so the doors cover it
        // rather than the reverse.
        face = Plinth(face);  // lifted stone course along the foot of the wall
        float mid = hx0 / 2f;
        // Both long faces get a door centred on the wall, since mid is half the face width. The
        // first list entry is the street face, as on the hall's south front.
        Material frontL = Materials.Patch(face, mid - 3, mid + 3, 0, 8.5f, door),
                 frontR = Materials.Patch(face, hx0 / 2 - 3, hx0 / 2 + 3, 0, 8.5f, door);
        m.Box(x0, z0, x1, z1, 0, tall, [frontL, face, frontR, face], null, true);
        float roofAt = tall;
        switch (form)
        {
            case ManorForm.Colonial:
                // The ridge height is at most 9, or 0.45 of the depth on shallow houses.
                float dwellingRowhouse = Math.Min(9, hz0 * 0.45f);
                roofAt = tall + dwellingRowhouse;
                m.Gable(x0, z0, x1, z1, tall, dwellingRowhouse, roof, skin, true, 0.8f);
                // There are 1 to 3 dormers, one per 10 of frontage, each centred in an equal share
                // of the width. For example, hx0 = 39 gives 3.
                int d = Math.Clamp((int)(hx0 / 10), 1, 3);
                for (int k = 0; k < d; k++)
                    Dormer(m, x0 + hx0 * (k + 0.5f) / d, z0 + 1.2f, tall + 0.6f, roof, s.Vacant);
                // Each stack is 2 * RailTop wide and inset by RailTop, so its outer face lies
                // flush with the gable end.
                foreach (float bx in new[] { x0 + RailTop, x1 - RailTop })  // brick stacks
                    m.Box(bx - RailTop, axz - RailTop, bx + RailTop, axz + RailTop, tall, roofAt + 2.5f, Materials.Brick(wall.Tone(0.9f)), Materials.Flat(Palette.Soot));
                // Portico draws nothing when its depth is under 2, so a setback under 4 leaves the
                // door bare.
                Portico(m, x0 + hx0 / 2, 4.5f, z0, Math.Min(4.5f, setback - 2),
                    10, roof);
                break;
            case ManorForm.Georgian:
                float istare = Math.Min(8, hz0 * 0.4f);
                roofAt = tall + istare;
                m.Box(x0 - 0.5f, z0 - 0.5f, x1 + 0.5f, z1 + 0.5f, tall - 0.8f,
                    tall + SkatePadZ, Materials.Flat(StoneTrim), null);  // a cornice under the roof
                // The hip starts at the cornice's top so there is no gap between them.
                m.Hip(x0, z0, x1, z1, tall + SkatePadZ, istare, roof, 0.9f);
                foreach (float px in new[] { x0 + hx0 * 0.25f, x1 - hx0 * 0.25f })
                    m.Box(px - 1.6f, axz - 1.6f, px + 1.6f, axz + 1.6f, tall, roofAt + 2, Ashlar(wall), Materials.Flat(Palette.Soot));  // flank chimneys on the ridge
                // This is the same depth rule as the colonial portico, so the balcony needs a
                // setback of at least 4.
                float cut = Math.Min(4.5f, setback - 2);
                if (cut >= 2)
                {
                    // two columns carrying a balcony over the door
                    float cxp = x0 + mid;
                    using (m.Piece())
                    {
                        foreach (float ox in new[] { cxp - 5 + PipeFlat, cxp + 5 - PipeFlat })
                            m.Cylinder(ox, z0 - cut + 0.6f, 0.55f, 0, 9, Materials.Flat(StoneTrim), null, 6, false);
                        m.Box(cxp - 5, z0 - cut, cxp + 5, z0, 9, 10.1f, Materials.Flat(StoneTrim), Materials.Flat(StoneTrim.Tone(0.95f)));
                        Railing(m, cxp - 5, z0 - cut, cxp + 5, z0 - cut + 0.25f, 10.1f, 1.6f);
                    }
                }
                break;
            case ManorForm.Tudor:
                float gable = Math.Min(11, hz0 * 0.55f);
                roofAt = tall + gable;
                m.Gable(x0, z0, x1, z1, tall, gable, roof, skin, true, 0.8f);
                // The bays project 2 in front of the main wall. Their window width shrinks to bay
                // - 3 on narrow bays.
                float bay = Math.Min(10, hx0 * 0.32f);
                foreach (float bx0 in new[] { x0 + bay / 2 + 0.5f, x1 - bay / 2 - 0.5f })
                {
                    Material eaveW = Materials.Windows(skin, tall, SoftFrame, s.Vacant, 9.5f, 2.8f, 4.5f, bay, Math.Min(4.5f, bay - 3), 0f);
                    m.Box(bx0 - bay / 2, z0 - 2, bx0 + bay / 2, z0 + 3, 0, tall, [eaveW, skin, skin, skin], null, true);
                    m.Gable(bx0 - bay / 2, z0 - 2, bx0 + bay / 2, z0 + hz0 * 0.5f, tall, bay * PipeFlat, roof, skin, false, 0.6f);  // the bay's own gable
                }
                // Variant / 4 reads the next bit above the Variant % 4 that picks the form, so the
                // stack's side varies independently of the house form.
                float ch = x0 + hx0 * (s.Variant / 4 % 2 == 0 ? 0.62f : 0.38f);  // an off-centre stack
                m.Box(ch - 1.6f, axz - 1.6f, ch + 1.6f, axz + 1.6f, tall, roofAt + 3.5f, Ashlar(PickAt(s, FineStones, 1)), Materials.Flat(Palette.Soot));
                break;
            default:
                m.Box(x0 - 0.4f, z0 - 0.4f, x1 + 0.4f,
                    z1 + 0.4f, tall, tall + 0.8f, Materials.Flat(Rgb.Hex(0x3A3D42)), FlatRoof);  // a flat slab over the ground floor
                // an upper storey set in from the front, glazed in a band, with
                // cedar cladding at its near end
                float cu = s.Variant / 4 % 2 == 0 ? x0 + hx0 * BowlFloor : x0,
                    open = hx0 * 0.65f;
                Material justWall = new Material((u, v) =>
                {
                    // Glass wins over the cedar, and cedar only covers the first 4 along the face.
                    float e = Wrap(u, 7);
                    if (e is >= 1f and < 6f && v is >= 1.2f and < 8f)
                        return s.Vacant ? Palette.Boards : Materials.Glass(u, v, 9.5f, 0);
                    if (u < 4) return Materials.Siding(Cedar)(u, v);
                    return skin(u, v);
                });
                m.Box(cu, z0 + 3, cu + open, z1 - 1, tall + 0.8f, tall + 0.8f + 9.5f, justWall, FlatRoof, true);
                m.Box(cu - 0.4f, z0 + 2.6f, cu + open + 0.4f, z1 - 0.6f, tall + 0.8f + 9.5f, tall + 1.6f + 9.5f,
                    Materials.Flat(Rgb.Hex(0x3A3D42)), FlatRoof, false);
                roofAt = tall + 9.5f + 1.6f;
                break;
        }
        float po = x0 + hx0 / 2;
        // The front walk is 4 wide, centred on the door, from the street to the house front.
        m.Ground(po - 2, -s.Hy, po + 2, z0, Pavers);
        float gx0 = x1 + 1, gx1 = gx0 + 13;
        if (wide)  // the drive and garage beside the house
        {
            float dacha = z0 + 3;
            // The garage starts 3 behind the house front and is at most 15 deep, never reaching
            // past the back wall.
            float slot = Math.Min(z1, dacha + 15);
            m.Ground(gx0, -s.Hy, gx1, dacha, Pavers);  // the drive from the street
            Material haspra = new Material((u, v) =>
                Wrap(u, 2.2f) < SkatePadZ ? Rgb.Hex(0x3A2E24)
                : Rgb.Hex(s.Vacant ? 0x8A8678 : 0x5A4636));
            // These are two garage doors, at 1 to 6 and 7 to ParkingAisle along the garage front.
            Material mat = Materials.Patch(Materials.Patch(skin, 1, 6, 0, 6.5f, haspra), 7, ParkingAisle, 0, 6.5f, haspra);
            using (m.Piece())
            {
                m.Box(gx0, dacha, gx1, slot, 0, 9, [mat, skin, skin, skin], null, true);
                if (form == ManorForm.Modern)
                    m.Box(gx0 - SkatePadZ, dacha - SkatePadZ, gx1 + SkatePadZ, slot + SkatePadZ, 9, 9.8f,
                        Materials.Flat(Rgb.Hex(0x3A3D42)), FlatRoof);  // the garage's flat roof
                else
                    m.Hip(gx0, dacha, gx1, slot, 9, 4, roof, 0.6f);  // the garage's own roof
            }
        }
        if (!s.Vacant)
        {
            float lampY = -s.Hy + 2.6f;
            // Lamps go in only when there are at least 4 between the lamp line and the house
            // front.
            if (z0 - lampY >= 4)
                foreach (float gx in new[] { po - 3.2f, po + 3.2f })
                    Lamp(m, gx, lampY, true, 6f);  // lamps either side of the front walk
            m.Shrub(x0 + 1.5f, z0 - RailTop, 2, 3, HedgeGreen);  // the bush by the door
            m.Shrub(x1 - 1.5f, z0 - RailTop, 2, 5, HedgeGreen);  // and one by the parlour window
            if (setback >= 13)
                m.Tree((wide || s.Variant % 2 == 0 ? -1 : 1) * s.Hx * 0.55f + cx * 0.3f, -s.Hy + setback * 0.5f,
                    4.5f, 8, 19 + s.Variant,
                    s.Variant % 3 == 0 ? Rgb.Hex(0x8A4A3A) : Rgb.Hex(0x4A7A3C));
            // the clipped hedge along the frontage, gapped at the front walk
            // and, on a wide lot, at the drive
            FrontHedge(m, s, -s.Hx + 0.6f, s.Hx - 0.6f, (po - 2.4f, po + 2.4f),
                wide ? (gx0 - 0.4f, gx1 + 0.4f) : (0, 0));
        }
        // On a wide lot the terrace runs to the garage's far side as well as behind the house.
        EstateGarden(m, s, x0, wide ? gx1 : x1, z1);  // the back garden behind the house
    }
}
