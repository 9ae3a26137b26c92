namespace BrateTor.Game.Render;

using System.Numerics;
using BrateTor.Sim;

public static partial class LotModels
{
    /// <summary>
    /// Brick apartments: a hipped slate roof with dormers and two chimneys, a porch
    /// and a paved walk at each door, and shrubs along the front. A deep, wide lot
    /// also gets a garage across the back.
    /// </summary>
    static void ColonialApartments(Model m, Site s, int floors)
    {
        // Each floor is 11 high, so 3 floors make 33.
        float wallH = floors * 11f;
        var bricks = PickAt(s, FineBricks, s.Variant / 4);
        Material brickwork = Materials.Brick(bricks);

        // the block is set back from the side lot lines
        var setback = System.Math.Min(6f, s.Hx * 0.2f);
        var dx0 = -s.Hx + setback;
        var dx1 = s.Hx - setback;
        var deep = s.Hy >= 28f && s.Hx >= 24f;   // room for a garage at the back
        // The same Variant / 4 picks the brick, so brick and side change together. Variants 0 to 3
        // put the walk on the right and 4 to 7 on the left.
        var partyRight = s.Variant / 4 % 2 == 0 ? 1f : -1f;
        // This is 5 in from the side lot line on the party side. With Hx = 30 it is 25 or -25.
        var off = partyRight * (s.Hx - 5f);
        if (deep)
        {
            // The house side toward the walk ends 5 short of off, leaving 2 clear of the walk's
            // edge at off - 3. With Hx = 30 and a right party side, dx1 drops from 24 to 20.
            if (partyRight > 0) dx1 = off - 5f; else dx0 = off + 5f;
        }

        var front = System.Math.Min(14f, s.Hy * 0.42f);
        var dy0 = -s.Hy + front;
        var dy1 = dy0 + System.Math.Min(26f, s.Hy * 0.8f);
        // On a deep lot the back wall stops 20 short of the back line: 11 for the garage, 8 for
        // the apron and 1 clear. With Hy = 30 it ends at 10 or nearer the front.
        if (deep) dy1 = System.Math.Min(dy1, s.Hy - 11f - 8f - 1f);

        Material wall = Plinth(Shuttered(brickwork, wallH, s.Vacant, 11f, 3f, 5.5f, 8f, 3.4f));
        Material door = EstateDoor(s);
        var doors = DoorsAlong(dx0, dx1);
        Material patch = wall;
        // u on the door face runs from dx0, so each door x is shifted by dx0. Every patch wraps
        // the previous one, so all the doors stack onto one material.
        foreach (var ax in doors) patch = Materials.Patch(patch, ax - dx0 - 3f, ax - dx0 + 3f, 0f, 9f, door);
        // Only the first face in the list carries the doors.
        m.Box(dx0, dy0, dx1, dy1, 0f, wallH, new[] { patch, wall, wall, wall }, null);
        m.Box(dx0 - 0.5f, dy0 - 0.5f, dx1 + 0.5f, dy1 + 0.5f, wallH - 0.8f, wallH + SkatePadZ,
            Materials.Flat(StoneTrim), null, false);

        var roof = Materials.Shingles(Slate);
        var sy = System.Math.Min(9f, (dy1 - dy0) * 0.4f);
        m.Hip(dx0, dy0, dx1, dy1, wallH + SkatePadZ, sy, roof, 0.9f);
        // Dormers start 6 in from each end and are skipped within 3 of any door.
        for (float dormerX = dx0 + 6; dormerX <= dx1 - 6; dormerX += PipeWall)
        {
            if (System.Array.TrueForAll(doors, a => System.Math.Abs(dormerX - a) > 3f))
                Dormer(m, dormerX, dy0 + 1.4f, wallH + 0.8f, roof, s.Vacant);
        }

        // two brick chimney stacks along the middle of the roof
        var roofY = (dy0 + dy1) / 2;
        // Each stack is the same SkatePadZ fraction in from its end. It rises 2 past the hip's
        // rise sy.
        foreach (float x in new[] { dx0 + (dx1 - dx0) * SkatePadZ, dx1 - (dx1 - dx0) * SkatePadZ })
            m.Box(x - 1.6f, roofY - 1.6f, x + 1.6f, roofY + 1.6f, wallH,
                wallH + sy + 2f, Materials.Brick(bricks.Tone(0.9f)), Materials.Flat(Palette.Soot), false);

        // a porch and a paved walk to the street at each door
        var walks = new System.Collections.Generic.List<(float, float)>();
        foreach (var ax in doors)
        {
            // The porch depth is capped at 4 and kept 3 short of the front setback.
            Portico(m, ax, 4f, dy0, System.Math.Min(4f, front - 3f), 9.5f, roof);
            m.Ground(ax - RailTop, -s.Hy, ax + RailTop, dy0, Pavers, 0.4f);
            // Each hedge gap is 2.2 either side of the door.
            walks.Add((ax - 2.2f, ax + 2.2f));
            // a lamp to either side of the walk once there's room
            if (!s.Vacant && front >= PipeWall)
                foreach (float lx in new[] { ax - 3.2f, ax + 3.2f })
                    Lamp(m, lx, -s.Hy + 2.6f, true, 6f);
        }

        // shrubs along the front wall, clear of the doors
        if (!s.Vacant)
            for (float ax = dx0 + 3; ax <= dx1 - 3; ax += 6f)
                if (System.Array.TrueForAll(doors, a => System.Math.Abs(ax - a) > 6f))
                    m.Shrub(ax, dy0 - 2f, 1.9f, (int)ax + s.Variant, HedgeGreen);

        // the front hedge leaves a gap at each walk, and at the garage walk on a deep lot
        if (deep) walks.Add((off - 3.4f, off + 3.4f));
        FrontHedge(m, s, -s.Hx + 0.6f, s.Hx - 0.6f, walks.ToArray());

        // The garden only goes on a lot without the garage, since the garage takes the back. The
        // early return skips everything below.
        if (!deep) { EstateGarden(m, s, dx0, dx1, dy1); return; }

        // a deep lot: a garage across the back, reached by a walk past the house
        var base2 = s.Hy - 0.8f;
        var gz0 = base2 - 11f;
        var gz1 = base2;
        var gx0 = -s.Hx + 1.5f; var gx1 = s.Hx - 1.5f;
        // This walk runs from the lot front right up to the apron, 6 wide around off.
        m.Ground(off - 3f, -s.Hy, off + 3f, gz0, Pavers, 0.38f);   // the walk past the house
        // The apron is 7 deep and runs the lot's width, 1 in from each side.
        m.Ground(-s.Hx + 1f, gz0 - 8f + 1f, s.Hx - 1f, gz0, Pavers, 0.38f);   // the apron in front of the garage
        // a paved yard behind the house
        m.Ground(dx0, dy1, dx1, dy1 + System.Math.Min(5f, gz0 - 8f - dy1), Flagstones, 0.36f);
        Material garageWall = Materials.Brick(bricks.Tone(0.95f));
        // roller doors in the garage front
        Material rolled = new((u, v) => (v < 6f && Wrap(u, 8f) is >= 1.2f and < 6.8f)
            ? Wrap(u, RailTop) < SkatePadZ ? Rgb.Hex(0x3A2E24) : s.Vacant ? Rgb.Hex(0x8A8678) : Rgb.Hex(0x4F3E30)
            : garageWall(u, v));
        using (m.Piece())
        {
            m.Box(gx0, gz0, gx1, gz1, 0, 8f, new[] { rolled, garageWall, garageWall, garageWall }, null);
            m.Gable(gx0, gz0, gx1, gz1, 8f, 4f, roof, garageWall, true, 0.5f);
        }

        // a hedge behind the house, beside the garage walk
        if (!s.Vacant)
            HedgeRow(m, partyRight > 0 ? -s.Hx + 0.6f : off + 3.4f, dy1 + 6f, partyRight > 0 ? off - 3.4f : s.Hx - 0.6f, dy1 + 7.4f, 2.4f);
    }

    // Stone lots: an ashlar house whose two wings reach forward around a paved
    // court, mansard roofs with dormers, a small fountain in the court, and a
    // lantern either side of the walk.
    static void StoneCourt(Model m, Site s, int floors)
    {
        // The walls are one storey short of floors, and the mansard of height bay sits above them.
        // 3 floors give 22.
        var wallH = (floors - 1) * 11f;
        var bay = PipeWall + 1;     // the mansard's height

        var fine = PickAt(s, FineStones, s.Variant / 4 + 1);
        // the house is inset from the lot's sides, front and back
        var sx0 = s.Hx - System.Math.Min(6f, s.Hx * 0.16f);
        var sy0 = -s.Hy + System.Math.Min(9f, s.Hy * 0.25f);
        var sy1 = s.Hy - System.Math.Min(10f, s.Hy * 0.2f);
        // Both wings together take at most 38% of the block's width, which leaves the court
        // between them.
        var w = System.Math.Min(16f, sx0 * 0.38f);           // the wings' width
        var wallY = sy0 + (sy1 - sy0) * 0.55f;               // front of the main block; the wings reach forward of it

        Material wallM = Plinth(Materials.Windows(Ashlar(fine), wallH, SoftFrame, s.Vacant, 11f, 3f, 6f, BowlRim, 3.4f, 0f));
        Material door = EstateDoor(s);
        // u on this face starts at -sx0, so the door at x = 0 is centred at u = sx0.
        Material projMain = Materials.Patch(wallM, sx0 - 3f, sx0 + 3f, 0f, 9f, door);
        float projMid = (wallY - sy0) / 2;
        // Each wing's door sits halfway along its depth from sy0 to wallY.
        Material projSide = Materials.Patch(wallM, projMid - 3f, projMid + 3f, 0f, 9f, door);
        var roof = Materials.Shingles(Slate);

        var quads = new[] { (-sx0, wallY, sx0, sy1), (-sx0, sy0, -sx0 + w, wallY), (sx0 - w, sy0, sx0, wallY) };
        m.Box(-sx0, wallY, sx0, sy1, 0, wallH, new[] { projMain, wallM, wallM, wallM }, null);
        // The wings reach 0.1 past wallY, so they overlap the main block rather than just touching
        // it. The quads used for the roofs stop exactly at wallY.
        m.Box(-sx0, sy0, -sx0 + w, wallY + 0.1f, 0, wallH, new[] { wallM, projSide, wallM, wallM }, null);
        m.Box(sx0 - w, sy0, sx0, wallY + 0.1f, 0, wallH, new[] { wallM, wallM, wallM, projSide }, null);

        // a cap course and a mansard roof on the main block and each wing
        foreach (var q in quads)
        {
            m.Box(q.Item1 - 0.9f, q.Item2 - 0.9f, q.Item3 + 0.9f, q.Item4 + 0.9f,
                wallH - 1f, wallH + SkatePadZ, Materials.Flat(StoneTrim), null, false);
            m.Mansard(q.Item1, q.Item2, q.Item3, q.Item4, wallH + SkatePadZ, bay, 3f, roof, LeadRoof, 0.5f);
        }
        // a dormer on each wing, and dormers along the main block clear of its middle
        foreach (float dx in new[] { -sx0 + w / 2, sx0 - w / 2 })
            Dormer(m, dx, sy0 + 0.8f, wallH + 2f, roof, s.Vacant);
        // Dormers on the main block start 5 in from each wing and stand every 8. Any within 3 of
        // the centre door is skipped.
        for (float dx = -sx0 + w + 5; dx <= sx0 - w - 5; dx += 8)
            if (System.Math.Abs(dx) > 3f) Dormer(m, dx, wallY + 0.8f, wallH + 2f, roof, s.Vacant);

        // a paved court between the wings
        var strip = sx0 - w;
        var my = (sy0 + wallY) / 2;
        m.Ground(-strip, sy0, strip, wallY, Flagstones, 0.36f);
        m.Ground(-3f, -s.Hy, 3f, sy0, Flagstones, 0.38f);   // a walk to the sidewalk
        if (!s.Vacant)
        {
            // hedges along the court on either side of the walk
            foreach (var sign in new[] { -1f, 1f })
            {
                // Each row stops 4.5 from the centre, clear of the 6-wide walk, both at the front
                // and the back of the court.
                HedgeRow(m, sign < 0 ? -strip + 1f : 4.5f, sy0 + 1.5f, sign < 0 ? -4.5f : strip - 1f, sy0 + 2.9f, 2f);
                HedgeRow(m, sign < 0 ? -strip + 1f : 4.5f, wallY - 2.9f, sign < 0 ? -4.5f : strip - 1f, wallY - 1.5f, 2f);
            }
            // a small fountain in the court
            using (m.Piece())
            {
                m.Cylinder(0, my, 3.6f, 0, 1.2f, Ashlar(StoneTrim.Tone(0.94f)), Materials.Flat(FountainWater), 12, false);
                m.Cylinder(0, my, PipeFlat, 1.2f, 4f, Materials.Flat(StoneTrim), Materials.Flat(FountainWater.Tone(1.15f)), 6, false);
            }
        }
        // a stone pedestal with a lantern either side of the walk
        foreach (float lx in new[] { -3.6f, 3.6f })
        {
            // The using declaration ends each loop pass, so every lantern and its pedestal make
            // their own piece.
            using var _ = m.Piece();
            m.Box(lx - 0.9f, sy0 - 0.9f, lx + 0.9f, sy0 + 0.9f, 0, 4.5f, Ashlar(StoneTrim.Tone(0.94f)), Materials.Flat(StoneTrim), false);
            m.Box(lx - 0.6f, sy0 - 0.6f, lx + 0.6f, sy0 + 0.6f, 4.5f, 6f, Materials.Flat(s.Vacant ? Rgb.Hex(0x8A8678) : Lamplight), Materials.Flat(Ironwork), false);
        }
        // iron rails along the front of the court
        if (!s.Vacant)
        {
            // The rails stop 4.5 from the centre, the same opening as the hedges.
            Railing(m, -strip, sy0 - 0.2f, -4.5f, sy0 + 0.2f, 0, 3f);
            Railing(m, 4.5f, sy0 - 0.2f, strip, sy0 + 0.2f, 0, 3f);
        }
        // a hedge along the front, open at the walk
        FrontHedge(m, s, -s.Hx + 0.6f, s.Hx - 0.6f, new[] { (-3.2f, 3.2f) });

        EstateGarden(m, s, -sx0, sx0, sy1);
    }

    // Modern lots: a white rendered block with glazed bays, cedar-clad
    // entrances, balconies alternating from floor to floor, and a cedar
    // pergola on the flat roof of a wide block.
    static void ModernApartments(Model m, Site s, int floors)
    {
        var wallH = floors * 11f;

        var sx0 = s.Hx - System.Math.Min(8f, s.Hx * 0.22f);
        var front = System.Math.Min(16f, s.Hy * 0.42f);
        var dy0 = -s.Hy + front;
        // The block is up to 26 deep but always ends at least min(10, Hy * 0.2) before the back
        // line.
        var dy1 = System.Math.Min(dy0 + 26f, s.Hy - System.Math.Min(10f, s.Hy * 0.2f));

        Material wall = new((u, v) =>
        {
            var h = Wrap(u, PipeWall);
            // a pane in each bay of each floor, boarded up when vacant
            if (h is >= 2.5f and < BowlRim && Wrap(v, 11f) is >= 1.5f and < 9.8f)
                return s.Vacant ? Palette.Boards : Materials.Glass(u, v, 11f);
            return Materials.Stucco(WhiteRender)(u, v);
        });

        // a cedar-clad entrance bay with a dark door at each doorway
        var doors = DoorsAlong(-sx0, sx0);
        var windowless = s.Vacant ? Materials.Flat(Palette.Boards) : Materials.Flat(Rgb.Hex(0x3A3D42));
        Material wallBf = wall;
        foreach (var ax in doors)
            wallBf = Materials.Patch(Materials.Patch(wallBf, ax + sx0 - DeckRailing, ax + sx0 + DeckRailing, 0, wallH, Materials.Siding(Cedar)),
                ax + sx0 - 2f, ax + sx0 + 2f, 0f, 8.5f, windowless);

        m.Box(-sx0, dy0, sx0, dy1, 0, wallH, new[] { wallBf, wall, wall, wall }, null);

        // a flat roof behind a low parapet
        var modernRoof = Materials.Flat(Rgb.Hex(0x3A3D42));
        m.Box(-sx0 - 0.4f, dy0 - 0.4f, sx0 + 0.4f, dy1 + 0.4f, wallH, wallH + 0.8f, modernRoof, FlatRoof, false);
        // balconies on the upper floors, alternating from floor to floor and clear of the doors
        for (var level = 1; level < floors; level++)
        {
            var ly = level * 11f;
            // A bay is only placed if it ends within sx0. The 0.1 allows for float drift from
            // adding PipeWall over and over.
            for (var ax = -sx0; ax + PipeWall <= sx0 + 0.1f; ax += PipeWall)
            {
                // Bay index plus floor decides the pattern. Floor 1 gets bays 1, 3, 5 and floor 2
                // gets bays 0, 2, 4, a checkerboard up the face.
                if (((int)System.MathF.Round((ax + sx0) / PipeWall) + level) % 2 == 1) continue;
                // A bay is skipped when a door falls more than 1 inside either of its edges.
                if (System.Array.Exists(doors, a => a > ax + 1 && a < ax + PipeWall - 1)) continue;
                using var _ = m.Piece();
                m.Box(ax + 0.5f, dy0 - DeckRailing, ax + PipeWall - 0.5f, dy0, ly - 1f, ly, Materials.Flat(WhiteRender.Tone(0.9f)), Materials.Flat(WhiteRender), false);
                if (!s.Vacant)
                {
                    Material gl = Materials.Flat(BalconyGlass);
                    m.Box(ax + 0.5f, dy0 - DeckRailing, ax + PipeWall - 0.5f, dy0 - 3.2f, ly, ly + 3f, gl, null, false);
                    // short glass panels up the sides, so it reads as a balcony from the street
                    m.Box(ax + 0.5f, dy0 - DeckRailing, ax + 0.8f, dy0, ly, ly + 3f, gl, null, false);
                    m.Box(ax + PipeWall - 0.8f, dy0 - DeckRailing, ax + PipeWall - 0.5f, dy0, ly, ly + 3f, gl, null, false);
                }
            }
        }

        // a cedar pergola on the roof of a wide block, and shrubs along the front
        if (!s.Vacant && sx0 >= ParkingAisle)
        {
            var postX0 = -sx0 * 0.6f;
            var postX1 = sx0 * 0.1f;
            var postY0 = dy0 + 3f;
            var postY1 = System.Math.Min(dy1 - 3f, dy0 + 13f);
            var cedar = Materials.Flat(Cedar);
            using (m.Piece())
            {
                foreach (var (ex, fy) in new[] { (postX0, postY0), (postX1, postY0), (postX0, postY1), (postX1, postY1) })
                    m.Box(ex - SkatePadZ, fy - SkatePadZ, ex + SkatePadZ, fy + SkatePadZ, wallH + 0.8f, wallH + 6f, cedar, null, false);
                // Posts stand at the four corners. Beams cross every RailTop across x, resting on
                // the posts' tops at wallH + 6.
                for (var bx = postX0; bx <= postX1; bx += RailTop)
                    m.Box(bx - 0.2f, postY0, bx + 0.2f, postY1, wallH + 6f, wallH + 6.5f, cedar, null, false);
            }
            for (var cx = sx0 * 0.3f; cx <= sx0 - 3; cx += 5)
                m.Shrub(cx, dy0 - 2.5f, 1.6f, (int)cx + s.Variant, HedgeGreen);
        }
        var walks = new System.Collections.Generic.List<(float, float)>();
        foreach (var ax in doors)
        {
            m.Ground(ax - 2f, -s.Hy, ax + 2f, dy0, Pavers, 0.4f);
            walks.Add((ax - 2.4f, ax + 2.4f));
            // a lamp beside the walk once there's room
            if (!s.Vacant && front >= PipeWall)
                Lamp(m, ax + 3.4f, -s.Hy + 2.6f, true, 6f);
        }
        if (!s.Vacant && front >= ParkingAisle)
        {
            m.Tree(-s.Hx * 0.6f, -s.Hy + front * 0.5f, 3.6f, BowlRim, 21 + s.Variant, Rgb.Hex(0x8A4A3A));
            // The second tree only appears on lots at least 24 wide in Hx.
            if (s.Hx >= 24f)
                m.Tree(s.Hx * 0.6f, -s.Hy + front * 0.5f, 3.6f, BowlRim, 23 + s.Variant, Rgb.Hex(0x4A7A3C));
        }

        FrontHedge(m, s, -s.Hx + 0.6f, s.Hx - 0.6f, walks.ToArray());
        EstateGarden(m, s, -sx0, sx0, dy1);
    }

    // --- the mayor's house ---------------------------------------------

    /// <summary>The mayor's house: its lot's half extents, its colours, and the surfaces made from them.</summary>
    private sealed class lt
    {
        public float hx, hy;
        public Rgb brick, trim, shutter;
        public Material door, glass;

        /// <summary>An X authored on the 48 reference, scaled to the lot's hx.</summary>
        public float btg(float px) => ScaleX(px, hx);

        /// <summary>A Y authored on the 48 reference, scaled to the lot's hy.</summary>
        public float bth(float py) => ScaleY(py, hy);

        /// <summary>
        /// A brick wall <paramref name="width"/> long under the 25-high eaves: a window with a
        /// shutter either side in each bay of each floor, the bays stretched so a whole number of
        /// them spans the wall, and a trim band under the eaves. The seed picks which panes are lit.
        /// </summary>
        public Material bti(float width, int seed)
        {
            float every = width / System.MathF.Max(1f, System.MathF.Round(width / 10f)), shift = seed * every * 7f;
            Material windows = Materials.Windows(Materials.Brick(brick), 25f, trim, false, 11f, 3.5f, 6f, every, 4f, 1.5f);
            Rgb band = trim, shutters = shutter;
            return (u, v) =>
            {
                if (v >= 23f) return band;
                float cell = u % every, pane = (v - 1.5f) % 11f;
                // The panes fill 1.5 to 5.5 of each bay; the shutters the unit either side.
                if (v >= 1.5f && pane >= 3.5f && pane < 9.5f && (cell is >= 0.5f and < 1.5f || cell is >= 5.5f and < 6.5f))
                    return shutters;
                return windows(u + shift, v);
            };
        }

        /// <summary>Inside the front arch: the door.</summary>
        public Rgb btj(float u, float v) => door(u, v);

        /// <summary>The glazed wing: glass over a trim sill.</summary>
        public Rgb btk(float u, float v) => v < 1.5f ? trim : glass(u, v);
    }

    public static Model MayorsHouse(float hx, float hy)
    {
        var m = new Model();
        var house = new lt { hx = hx, hy = hy };
        house.brick = Rgb.Hex(0x9C4B39);
        house.trim = Rgb.Hex(0xF2EEE2);
        var roofing = Rgb.Hex(0x4C5560);
        house.shutter = Rgb.Hex(0x2F4A3A);
        var fence = Rgb.Hex(0x2A2C2E);
        var green = Rgb.Hex(0x3F6B34);

        // grounds
        Yard(m, new(house.hx, house.hy, 0, false, Ground.Plain, 1), Materials.Grass(Palette.Lawn, 0));
        // the main block's footprint
        var gx0 = house.btg(-21f); var gx1 = house.btg(21f);
        var gz0 = house.bth(-17f);
        var gz1 = house.bth(9f);
        // a walk from the street to the steps, a gravel drive beside the house,
        // and a paved terrace behind it
        var walkX = house.btg(-2.5f); var walkX1 = house.btg(2.5f); var walkS = house.bth(-48f); var walkN = gz0 - 6f;
        m.Ground(walkX, walkS, walkX1, walkN, Materials.Paving(Palette.Stone, 5f), 0.4f);
        m.Ground(house.btg(23f), house.bth(-48f), house.btg(31f), house.bth(30f), Materials.Gravel(Rgb.Hex(0xB5AB95)), 0.35f);
        m.Ground(gx0, gz1, gx1, gz1 + house.bth(7f), Materials.Paving(Palette.Stone, 6f), 0.4f);

        var dx = gx1 - gx0; var dz = gz1 - gz0;
        var southWall = house.bti(dx, 5);
        var sideWall = house.bti(dz, 3);

        // a dark panelled door
        house.door = new((u, v) => System.Math.Abs(u - 3f) < SkatePadZ ? Rgb.Hex(0x1E2A24) : v % 3f < 0.4f ? Rgb.Hex(0x22362C) : Rgb.Hex(0x2C4A3A));

        // the front entrance: a trim surround with an arch over it
        southWall = Materials.Patch(southWall, dx / 2 - 4.5f, dx / 2 + 4.5f, 1.5f, 11f, Materials.Flat(house.trim));
        southWall = Materials.Arch(southWall, dx / 2, 1.5f, 3f, PipeWall, house.btj);
        // This face is built from a fresh house.bti call rather than southWall, so its door has
        // neither the trim surround nor the arch.
        var porchSouth = Materials.Patch(house.bti(dx, 5), dx / 2 - 2.5f, dx / 2 + 2.5f, 1.5f, 9f, Materials.Door(Rgb.Hex(0x2C4A3A)));
        m.Box(gx0, gz0, gx1, gz1, 0, 25, new[] { southWall, sideWall, porchSouth, sideWall }, null);
        m.Box(gx0 - 1, gz0 - 1, gx1 + 1, gz1 + 1, 25, 26.5f, Materials.Flat(house.trim), Materials.Flat(house.trim), false);
        var eaveY = 26.5f; var ridge = PipeWall;
        m.Hip(gx0, gz0, gx1, gz1, eaveY, ridge, Materials.Shingles(roofing), 1.5f);

        // dormers along the front: a glazed face in trim under a small gable
        var dormTrim = Materials.Flat(house.trim);
        var dormFace = Materials.Patch(dormTrim, 1f, 4f, 0.8f, 4.2f, (u, v) => Materials.Glass(u, v, 5f));
        foreach (var ax in new[] { -12f, 0f, 12f })
        {
            var x = house.btg(ax);
            var pitch = eaveY + 1.5f; var roof = pitch + 5f;
            m.Box(x - 2.5f, gz0 + 2f, x + 2.5f, gz0 + 7f, pitch, roof, new[] { dormFace, dormTrim, dormTrim, dormTrim }, null, false);
            m.Gable(x - 2.5f, gz0 + 2f, x + 2.5f, gz0 + 7f, roof, 2.5f, Materials.Shingles(roofing), dormTrim, false, 0.6f);
        }

        // two chimneys, capped above the ridge
        foreach (var x0 in new[] { gx0 + 4f, gx1 - 4f })
        {
            var gz = (gz0 + gz1) / 2;
            m.Box(x0 - 2f, gz - 3f, x0 + 2f, gz + 3f, 25, eaveY + ridge + 4f,
                Materials.Brick(house.brick), Materials.Flat(Rgb.Hex(0x3A3331)), true);
            m.Box(x0 - 2.5f, gz - DeckRailing, x0 + 2.5f, gz + DeckRailing, eaveY + ridge + 4f, eaveY + ridge + 5f,
                Materials.Flat(Rgb.Hex(0x8C8A84)), Materials.Flat(Rgb.Hex(0x6E6C68)), false);
        }
        // the portico: a raised floor and four columns
        var bx0 = house.btg(9f);
        var bz0 = gz0 - 6f;
        var bz1 = gz0;
        m.Box(-bx0 - 1f, bz0 - 1f, bx0 + 1f, bz1, 0, 2,
            Materials.Stucco(Palette.Stone), Materials.Paving(Palette.Stone, 4f), true);
        foreach (var x in new[] { -bx0 + 1.5f, -bx0 / 3, bx0 / 3, bx0 - 1.5f })
            m.Cylinder(x, bz0 + 1.5f, 1.2f, 2, 21, Materials.Flat(house.trim), null, 8, true);

        // the entablature and a pediment with a round window
        m.Box(-bx0, bz0, bx0, bz1, 21, 23.5f, Materials.Stucco(house.trim), null, true);
        var pediment = Materials.Disc(Materials.Stucco(house.trim), bx0, 3f, 1.6f, Rgb.Hex(0x6E8A9C));
        m.Gable(-bx0, bz0, bx0, bz1 + 1, 23.5f, 6f, Materials.Shingles(roofing), pediment, false, 0.8f);
        // steps up to the portico
        for (var pz = 0; pz < 2; pz++)
            m.Box(house.btg(-6f), bz0 - 1 - (2 - pz) * RailTop, house.btg(6f), bz0 - 1, pz * 2f / 2, (pz + 1) * 2f / 2,
                Materials.Stucco(Palette.Stone), Materials.Stucco(Palette.Stone), false);

        // a glazed single-storey wing to the west, with a balustrade on its roof
        var wx0 = house.btg(-30f); var wx1 = gx0;
        var wz0 = house.bth(-9f); var wz1 = house.bth(5f);
        house.glass = Materials.Curtain(ParkingAisle, house.trim, null, null, DeckRailing, ParkingAisle);
        var wBf = new Material(house.btk);
        m.Box(wx0, wz0, wx1, wz1, 0, 11, wBf, Materials.Flat(Rgb.Hex(0x8E9196)));
        m.Box(wx0 - 0.5f, wz0 - 0.5f, wx1, wz1 + 0.5f, 11, ParkingAisle, Materials.Flat(house.trim), Materials.Flat(house.trim), false);
        // The balustrade runs along the wing's front, back and west end. The east end meets the
        // main block at gx0, so it has no rail.
        foreach (var pz in new[] { wz0, wz1 - 0.5f }) m.Box(wx0, pz, wx1, pz + 0.5f, ParkingAisle, 14, Materials.Flat(house.trim), null, false);
        m.Box(wx0, wz0, wx0 + 0.5f, wz1, ParkingAisle, 14, Materials.Flat(house.trim), null, false);

        // an iron fence along the street, open at the walk
        var ry0 = house.bth(-46f);
        // The fence opens from -4.5 to 4.5, wider than the 5-wide walk.
        foreach (var (x0, x1) in new (float, float)[] { (house.btg(-31f), house.btg(-4.5f)), (house.btg(4.5f), house.btg(22f)) })
        {
            m.Box(x0, ry0 - SkatePadZ, x1, ry0 + SkatePadZ, 4.5f, 5f, Materials.Flat(fence), null, false);
            for (var x = x0; x <= x1; x += 1.6f)
                m.Box(x - 0.15f, ry0 - 0.15f, x + 0.15f, ry0 + 0.15f, 0, 5.5f, Materials.Flat(fence), null, false);
        }
        // brick gate piers, capped in trim
        foreach (var ax in new[] { house.btg(-4.5f) - 1f, house.btg(4.5f) + 1f, house.btg(22f) + 1f })
        {
            m.Box(ax - 1.2f, ry0 - 1.2f, ax + 1.2f, ry0 + 1.2f, 0, 7, Materials.Brick(house.brick), Materials.Flat(house.trim));
            m.Cylinder(ax, ry0, 0.9f, 7, 8.5f, Materials.Flat(house.trim), null, 8, false);
        }

        // planters along the front wall; a shrub either side of the steps
        m.Box(gx0 + 1, gz0 - 3, -bx0 - 2, gz0 - 0.5f, 0, 3, Materials.Flat(green), Materials.Grass(green, 0), false);
        m.Box(bx0 + 2, gz0 - 3, gx1 - 1, gz0 - 0.5f, 0, 3, Materials.Flat(green), Materials.Grass(green, 0), false);
        foreach (var x in new[] { house.btg(-6.5f), house.btg(6.5f) }) m.Shrub(x, bz0 - 7, 2.2f, (int)x + 3, green);

        // the set pieces: the flag, two trees out front, and a car on the drive
        Flagpole(m, house.btg(-16), house.bth(-32), ParkTile);
        m.Tree(house.btg(15), house.bth(-34), 6, 9, 11);
        m.Tree(house.btg(-27), house.bth(-40), 5, 8, 5);
        Car(m, house.btg(27), house.bth(16), Rgb.Hex(0x1F2A3C));

        // a garden behind the house: hedged on three sides, crossed by two
        // gravel paths, with flowerbeds in the quarters and a fountain in the middle
        var gardenX0 = house.btg(-29f); var gardenX1 = house.btg(21f);
        var gardenZ0 = gz1 + house.bth(9f); var gardenZ1 = house.bth(45);
        // The hedges run along the back and both sides, leaving the garden open toward the
        // terrace.
        foreach (var (x0, z0, x1, z1) in new (float, float, float, float)[] {
            (gardenX0, gardenZ1 - 1.5f, gardenX1, gardenZ1), (gardenX0, gardenZ0, gardenX0 + 1.5f, gardenZ1), (gardenX1 - 1.5f, gardenZ0, gardenX1, gardenZ1) })
            m.Box(x0, z0, x1, z1, 0, DeckRailing, Materials.Flat(green), Materials.Grass(green, 0), false);
        // This path is offset from the garden's centre by house.btg(4f), not centred.
        var pathX = (gardenX0 + gardenX1) / 2 + house.btg(4f); var pathZ = (gardenZ0 + gardenZ1) / 2;
        m.Ground(pathX - 1.5f, gz1 + house.bth(7f), pathX + 1.5f, gardenZ1 - 1.5f, Materials.Gravel(Rgb.Hex(0xCFC6B0)), 0.4f);
        m.Ground(gardenX0 + 1.5f, pathZ - 1.5f, gardenX1 - 1.5f, pathZ + 1.5f, Materials.Gravel(Rgb.Hex(0xCFC6B0)), 0.4f);

        // flowers in red, yellow and white among the leaves
        var flowers = new Material((u, v) => { var test = Materials.Noise(System.MathF.Floor(u / 1.5f), System.MathF.Floor(v / 1.5f), 21); return test < .25f ? Rgb.Hex(0xD8546A) : test < .4f ? Rgb.Hex(0xF0D25A) : test < .5f ? Rgb.Hex(0xF4F0F0) : Rgb.Hex(0x4D7A3C); });
        foreach (var (bedX0, bedX1) in new (float, float)[] { (gardenX0 + 3f, pathX - 3), (pathX + 3, gardenX1 - 3) })
            foreach (var (bedZ0, bedZ1) in new (float, float)[] { (gardenZ0 + 1.5f, pathZ - 3), (pathZ + 3f, gardenZ1 - 3) })
                if (bedX1 - bedX0 > 2f && bedZ1 - bedZ0 > 2f) m.Box(bedX0, bedZ0, bedX1, bedZ1, 0, 0.8f, Materials.Flat(Rgb.Hex(0x6A5440)), flowers, false);
        m.Ground(pathX - 5f, pathZ - 5f, pathX + 5f, pathZ + 5f, Materials.Paving(Palette.Stone, 4f), 0.45f);
        m.Cylinder(pathX, pathZ, 4f, 0.45f, RailTop, Materials.Stucco(Palette.Stone), Materials.Flat(Rgb.Hex(0x5F95B8)), 14, false);
        m.Cylinder(pathX, pathZ, 0.8f, RailTop, 4.5f, Materials.Stucco(Palette.Stone), Materials.Stucco(Palette.Stone), 8, false);
        m.Tree(house.btg(PadY0), house.bth(40f), 5.5f, 8f, 0x11);
        m.Tree(house.btg(27f), house.bth(40f), 6f, 9f, 0x17);
        return m;
    }

    // --- the park --------------------------------------------------------------

    /// <summary>A small park on a lawn: a grove, a fountain court, or a playground.</summary>
    public static Model Park(float hx, float hy, ParkLook look, int lawn = 0)
    {
        // layout positions run from -16 to 16 across the lot
        float X(float px) => px * hx / 16f;
        float Y(float px) => px * hy / 16f;
        var m = new Model();
        // The site's variant is the look's number, so each look gets its own value.
        var s = new Site(hx, hy, (int)look, false, Ground.Plain, 1);
        Yard(m, s, ParkLawn(lawn));
        switch (look)
        {
            case ParkLook.Grove:
                var gPath = Materials.Grass(ParkPath, 3);     // rolled-earth walk
                m.Poly(gPath, new Vector3[] { new(X(-16), Y(-13), SkatePadZ), new(X(-13), Y(-16), SkatePadZ), new(X(16), Y(13), SkatePadZ), new(X(13), Y(16), SkatePadZ) });
                Bench(m, X(-1), Y(-8 + 2.5f), true);          // a bench beside the path
                m.Tree(X(-8), Y(7), 5.5f, 6f, 4, null);
                m.Tree(X(8), Y(-7), 4.5f, 5, 9, null);
                m.Tree(X(10), Y(9), 3.5f, 4, 13, Palette.Leaf.Mix(Rgb.Hex(0x7A8F3A), 0.35f));
                m.Shrub(X(-11), Y(-6), RailTop, 2);          // shrubs along the path
                m.Shrub(X(-9), Y(-9), 1.5f, 3);
                break;
            case ParkLook.Fountain:
                var walk = Materials.Paving(Palette.Walk, 3f);
                m.Ground(X(-2), Y(-16f), X(2), Y(16f), walk, 0.3f);    // north-south walk
                m.Ground(X(-16f), Y(-2), X(16), Y(2), walk, 0.3f);     // east-west
                // The court and basin radii scale by X only, so on an oblong lot they stay round
                // and are sized from the width.
                m.Cylinder(0, 0, X(7), 0, BowlFloor, walk, walk, 16, false);    // a circular paved court
                m.Cylinder(0, 0, X(4), BowlFloor, 1.6f, Materials.Flat(Palette.Stone), Materials.Flat(Water), 16, true);
                m.Cylinder(0, 0, X(0.8f), 1.6f, 4.5f, Materials.Flat(Palette.Stone.Tone(0.9f)), Materials.Flat(Rgb.Hex(0xCFE6F0)), 8, true);
                foreach (var (ix, iy) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
                {   // shrubs out of each corner of the court, off the paving
                    // Every shrub is at least 14 units from the centre, beyond the court's radius
                    // of 7, and 6 or more off each walk's centre line.
                    m.Shrub(X(10 * ix), Y(10 * iy), 3, 5 + ix + 3 * iy);
                    m.Shrub(X(13 * ix), Y(6 * iy), 2.2f, 8 + ix);
                    m.Shrub(X(6 * ix), Y(13 * iy), 2.2f, 9 + iy);
                }
                break;
            case ParkLook.Playground:
                m.Ground(X(-13), Y(-12), X(9), Y(6), Materials.Grass(Mulch, 5), 0.3f);
                Swings(m, X(-6), Y(1));
                Slide(m, X(4), Y(-5));
                m.Tree(X(10), Y(11), 5, 5.5f, 6);
                m.Shrub(X(-12), Y(11), RailTop, 1);
                Bench(m, X(-3), Y(-14), true);
                break;
        }
        return m;
    }
}
