/*
 * Adds park, playground and site props to a Model by emitting boxes, polygons, cylinders, shrubs
 * and trees at plan coordinates, with z as height. The private helpers draw into the Model they
 * are given, mostly inside a using block on m.Piece() so their primitives are grouped. FlowerBed
 * and the planted rows of FormalBed are drawn outside any such block. The public builders
 * DeckUnder, DeckRailings, Bulldozer and Clinic each create and return a fresh Model. Materials
 * are functions of surface coordinates (u, v) that pick colours from noise or repeating stripes,
 * and deck pieces are laid out in a rotated frame built by Along and Slab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using BrateTor.Sim;
using V3 = System.Numerics.Vector3;

namespace BrateTor.Game.Render
{
    public static partial class LotModels
    {
        /// <summary>
        /// Builds an arched bridge from x0 to x1, centred on y and 4.4 wide, as six sloped deck
        /// segments. Each height follows 0.5 + 1.4·sin(π·i/6), so the ends sit at 0.5 and the
        /// middle (i = 3) peaks at 1.9.
        /// </summary>
        static void Footbridge(Model m, float x0, float x1, float y)
        {
            using (m.Piece())
            {
                var deck = Materials.Siding(BenchWood.Tone(1.1f));
                var rail = Materials.Flat(BenchWood);
                int n = 6;
                for (int i = 0; i < n; i++)
                {
                    // Segment i spans from x0 + (x1-x0)·i/6 to x0 + (x1-x0)·(i+1)/6; for example,
                    // x0 = 0 and x1 = 12 gives 2-unit steps.
                    float ax = x0 + (x1 - x0) * i / n;
                    float bx = x0 + (x1 - x0) * (i + 1) / n;
                    float az = 0.5f + 1.4f * MathF.Sin(MathF.PI * i / n);
                    float bz = 0.5f + 1.4f * MathF.Sin(MathF.PI * (i + 1) / n);
                    m.Poly(deck, new V3(ax, y - 2.2f, az), new V3(bx, y - 2.2f, bz),
                        new V3(bx, y + 2.2f, bz), new V3(ax, y + 2.2f, az));
                    // Adds a 0.5-deep vertical skirt under the y-2.2 edge only.
                    m.Poly(rail, new V3(ax, y - 2.2f, az - 0.5f), new V3(bx, y - 2.2f, bz - 0.5f),
                        new V3(bx, y - 2.2f, bz), new V3(ax, y - 2.2f, az));
                    // On each side this draws a post at the segment start and a sloped rail band
                    // between RailTop and 2.1 above the deck. The band uses az and bz, so it
                    // follows the arch.
                    foreach (float ry in new[] { y - 2.2f, y + 2.2f })
                    {
                        m.Box(ax - 0.15f, ry - 0.15f, ax + 0.15f, ry + 0.15f,
                            az, az + 2f, rail, null, false);
                        m.Poly(rail,
                            new V3(ax, ry - 0.1f, az + RailTop),
                            new V3(bx, ry - 0.1f, bz + RailTop),
                            new V3(bx, ry - 0.1f, bz + 2.1f),
                            new V3(ax, ry - 0.1f, az + 2.1f));
                    }
                }
                // The loop places posts only at segment starts, so the two end posts at x1 are
                // added here. They run from 0.5 to 2.5, matching the deck height at the end, where
                // sin π is about zero.
                foreach (float ry in new[] { y - 2.2f, y + 2.2f })
                    m.Box(x1 - 0.15f, ry - 0.15f, x1 + 0.15f, ry + 0.15f,
                        0.5f, 2.5f, rail, null, false);
            }
        }

        /// <summary>
        /// Builds a 1.4-high planter box with a furrowed soil top tinted by earths[seed % 3]. The
        /// seed is expected to be non-negative so that the remainder is a valid index.
        /// </summary>
        static void RaisedBed(Model m, float x0, float y0, float x1, float y1, int seed)
        {
            using (m.Piece())
            {
                var earths = new[] { Rgb.Hex(0x5F9A3A), Rgb.Hex(0x7AA84A), Rgb.Hex(0x4A7A3A) };
                m.Box(x0, y0, x1, y1, 0, 1.4f, Materials.Flat(BenchWood),
                    Materials.Furrows(Soil, earths[seed % 3]), false);
                float mid = (y0 + y1) / 2f;
                // Planting spots start 2 in from x0 along the bed's middle line, step by 3, and
                // stop more than 1 short of x1.
                for (float x = x0 + 2f; x < x1 - 1f; x += 3f)
                {
                    // h hashes position and seed. Its low two bits choose a flowering shrub (when
                    // they are 0) and the higher bits pick the colour. For example, x = 5 and seed
                    // = 1 give 35 + 13 = 48, and 48 & 3 = 0, so a bloom uses Blooms[12 % Length].
                    // Other spots get a plain green shrub only in beds where seed % 4 == 1.
                    int h = Math.Abs((int)(x * 7f) + seed * 13);
                    if ((h & 3) == 0) m.Shrub(x, mid, 1.1f, h,
                        Blooms[(h >> 2) % Blooms.Length].Mix(earths[seed % 3], 0.4f));
                    else if (seed % 4 == 1) m.Shrub(x, mid, 1.2f, h, earths[(h >> 2) % 3]);
                }
            }
        }

        /// <summary>
        /// Fences the rectangle's four sides with posts and two rails, leaving openings at gates.
        /// Each gate names a side with the codes passed below (1 for the y0 edge, 4 for y1, 8 for
        /// x0, 2 for x1). Its point's X or Y gives the position along that side.
        /// </summary>
        static void PicketFence(Model m, float x0, float y0, float x1, float y1,
            Rgb color, float h, params (int side, Vector2 at)[] gates)
        {
            var paint = Materials.Flat(color);
            void Run(float a0, float a1, bool alongX, float at, int side)
            {
                // Only the coordinate running along this side is taken from each gate point.
                var gapsHere = gates.Where(g => g.side == side)
                    .Select(g => alongX ? g.at.X : g.at.Y).ToArray();
                // Each gap splits a segment only when the span from gap − DeckRailing to gap +
                // DeckRailing lies strictly inside it. A gap too near a segment end leaves that
                // segment whole, so no opening appears there.
                var segs = new List<(float a, float b)> { (a0, a1) };
                foreach (float gap in gapsHere)
                    segs = segs.SelectMany(s => gap - DeckRailing > s.a && gap + DeckRailing < s.b
                        ? new[] { (s.a, gap - DeckRailing), (gap + DeckRailing, s.b) }
                        : new[] { s }).ToList();
                foreach (var (a, b) in segs)
                {
                    // Posts are spaced (b-a)/round((b-a)/3) apart, which is roughly every 3 units,
                    // with posts at both ends. The 0.01 slack keeps float error from dropping the
                    // last post. For example, a 10-long segment gives round(3.33) = 3 steps and
                    // posts at 0, 3.33, 6.67 and 10.
                    for (float v = a; v <= b + 0.01f; v += (b - a) / MathF.Max(1f, MathF.Round((b - a) / 3f)))
                    {
                        if (alongX) m.Box(v - 0.2f, at - 0.2f, v + 0.2f, at + 0.2f, 0, h, paint, null, false);
                        else m.Box(at - 0.2f, v - 0.2f, at + 0.2f, v + 0.2f, 0, h, paint, null, false);
                    }
                    // Each segment gets two 0.3-thick rails, one at h·BowlFloor and one at 0.8h.
                    foreach (float rl in new[] { h * BowlFloor, h * 0.8f })
                    {
                        if (alongX) m.Box(a, at - 0.1f, b, at + 0.1f, rl, rl + 0.3f, paint, null, false);
                        else m.Box(at - 0.1f, a, at + 0.1f, b, rl, rl + 0.3f, paint, null, false);
                    }
                }
            }
            // The four Run calls tag each side with the gate code that PicketFence's gates refer
            // to.
            using (m.Piece())
            {
                Run(x0, x1, true, y0, 1);
                Run(x0, x1, true, y1, 4);
                Run(y0, y1, false, x0, 8);
                Run(y0, y1, false, x1, 2);
            }
        }

        /// <summary>
        /// Builds an octagonal gazebo with a 1.2-high floor of radius r, eight posts rising to 7,
        /// and a pyramid roof from the eaves to an apex at 11. The posts sit at radius r − 0.8,
        /// inside the floor edge, while the eaves reach r + 0.8 so the roof overhangs.
        /// </summary>
        static void Gazebo(Model m, float x, float y, float r)
        {
            using var _ = m.Piece();
            var white = Materials.Flat(GazeboWhite);
            m.Cylinder(x, y, r, 0, 1.2f, Materials.Flat(GazeboWhite.Tone(0.88f)),
                Materials.Flat(Rgb.Hex(0xB89A72)), 8, true);
            for (int i = 0; i < 8; i++)
            {
                float a = MathF.Tau * (i + 0.5f) / 8f;
                float px = x + MathF.Cos(a) * (r - 0.8f), py = y + MathF.Sin(a) * (r - 0.8f);
                m.Box(px - 0.3f, py - 0.3f, px + 0.3f, py + 0.3f, 1.2f, 7f, white, null, false);
            }
            // The eave corners use the same half-step angles (i + 0.5)/8 as the posts, so each
            // post lines up under a roof corner.
            var eave = new Vector2[8];
            for (int i = 0; i < 8; i++)
            {
                float a = MathF.Tau * (i + 0.5f) / 8f;
                eave[i] = new Vector2(x + MathF.Cos(a) * (r + 0.8f), y + MathF.Sin(a) * (r + 0.8f));
            }
            var roof = Materials.Shingles(GazeboRoof);
            var apex = new V3(x, y, 11f);
            for (int i = 0; i < 8; i++)
            {
                m.Poly(roof, new V3(eave[i], 7f), new V3(eave[(i + 1) % 8], 7f), apex);
                // Adds a fascia band from 6.4 to 7 under each roof edge.
                m.Poly(white, new V3(eave[i], 6.4f), new V3(eave[(i + 1) % 8], 6.4f),
                    new V3(eave[(i + 1) % 8], 7f), new V3(eave[i], 7f));
            }
            // The collision solid is a square reaching 0.7r each way from the centre, from floor
            // top to 9, rather than the exact octagon.
            m.Solids.Add(new Model.Solid(x - r * 0.7f, x + r * 0.7f, y - r * 0.7f, y + r * 0.7f, 1.2f, 9f));
        }

        /// <summary>
        /// Builds two stacked irregular rings: soil-grass at 0.3, then a speckled ring one unit
        /// smaller at 0.33 that sits just above it. Four flowering shrubs go at half the radii.
        /// </summary>
        static void FlowerBed(Model m, float x, float y, float rx, float ry, int seed)
        {
            FlatPoly(m, Materials.Grass(Soil, seed), 0.3f, Ring(x, y, rx, ry, seed, 0.08f, 16));
            FlatPoly(m, Speckled(Rgb.Hex(0x4F8A3A), seed), 0.33f,
                Ring(x, y, rx - 1f, ry - 1f, seed, 0.08f, 16));
            for (int i = 0; i < 4; i++)
            {
                // Shrub angles step 1.6 radians from the seed, so each bed's shrubs fall at
                // different bearings around its centre.
                float a = seed + i * 1.6f;
                m.Shrub(x + MathF.Cos(a) * rx * 0.5f, y + MathF.Sin(a) * ry * 0.5f, 1.2f, seed * 5 + i,
                    Blooms[(seed + i) % Blooms.Length].Mix(Palette.Shrub, 0.3f));
            }
        }

        /// <summary>
        /// Uses noise per integer (u, v) cell. A cell above 0.55 takes a Blooms colour; otherwise
        /// it is green toned by 0.92 + 0.15n.
        /// </summary>
        static Material Speckled(Rgb green, int seed) => (u, v) =>
        {
            float n = Materials.Noise(MathF.Floor(u), MathF.Floor(v), 61 + seed);
            return n > 0.55f ? Blooms[(int)(n * 97f) % Blooms.Length] : green.Tone(0.92f + n * 0.15f);
        };

        /// <summary>
        /// Mixes two noise scales. Unit cells give sparse flowers above 0.93, and 6×6 blocks shift
        /// the grass toward the second tint by up to half, so the colour varies in patches.
        /// </summary>
        static Material Wildflowers() => (u, v) =>
        {
            float n = Materials.Noise(MathF.Floor(u), MathF.Floor(v), 77);
            float patch = Materials.Noise(MathF.Floor(u / 6f), MathF.Floor(v / 6f), 79);
            // (int)(n·211) % Length spreads the narrow band of n above 0.93 across several palette
            // entries.
            if (n > 0.93f) return Blooms[(int)(n * 211f) % Blooms.Length];
            return TallGrass.Mix(Rgb.Hex(0xA8A85A), patch * 0.5f).Tone(0.9f + n * 0.15f);
        };

        /// <summary>
        /// Builds two 2.4-high posts 4 apart with a crossbar from 1.6 to 1.9.
        /// </summary>
        static void Hurdle(Model m, float x, float y)
        {
            using (m.Piece())
            {
                var frame = Materials.Flat(Rgb.Hex(0xF2F0EA));
                m.Box(x - 2.2f, y - 0.2f, x - 1.8f, y + 0.2f, 0, 2.4f, frame, null, false);
                m.Box(x + 1.8f, y - 0.2f, x + 2.2f, y + 0.2f, 0, 2.4f, frame, null, false);
                m.Box(x - 2f, y - 0.15f, x + 2f, y + 0.15f, 1.6f, 1.9f,
                    Materials.Flat(Rgb.Hex(0xD23A32)), null, false);
            }
        }

        /// <summary>
        /// Builds a body box, a raised head box at the +x end, and two leg boxes under the body,
        /// with lighter tops and darker legs.
        /// </summary>
        static void Dog(Model m, float x, float y, Rgb coat)
        {
            using (m.Piece())
            {
                var body = Materials.Flat(coat);
                m.Box(x - 1.2f, y - 0.5f, x + 1.2f, y + 0.5f, 0.8f, RailTop, body,
                    Materials.Flat(coat.Tone(1.1f)), false);
                m.Box(x + 1f, y - 0.4f, x + 1.9f, y + 0.4f, 1.6f, 2.5f, body,
                    Materials.Flat(coat.Tone(1.1f)), false);
                foreach (float dx in new[] { x - 1f, x + 0.8f })
                    m.Box(dx - 0.15f, y - 0.4f, dx + 0.15f, y + 0.4f, 0, 0.8f,
                        Materials.Flat(coat.Tone(0.8f)), null, false);
            }
        }

        static void Greenhouse(Model m, float x0, float y0, float x1, float y1)
        {
            using (m.Piece())
            {
                // Frame lines fall every 4 units of u (0.5 wide) and every 3 units of v (0.4
                // wide), with sine-shaded panes between them. Writing u − 4·floor(u/4) gives a
                // non-negative remainder even for negative u, unlike %.
                var glass = new Material((u, v) =>
                {
                    bool key = u - 4f * MathF.Floor(u / 4f) < 0.5f || v - 3f * MathF.Floor(v / 3f) < 0.4f;
                    return key ? GreenhouseFrame
                        : GreenhouseGlass.Tone(0.9f + 0.1f * MathF.Sin(u * 0.3f + v * 0.2f));
                });
                // The door is a patch centred on the width x1 − x0, 4 wide and 5 high. It is used
                // as the third entry in the box's face array.
                var door = Materials.Patch(glass, (x1 - x0) / 2f - 2f, (x1 - x0) / 2f + 2f,
                    0, 5f, Materials.Door(Rgb.Hex(0x4F7A5A)));
                // The paving pad extends one unit beyond the footprint on every side.
                m.Ground(x0 - 1f, y0 - 1f, x1 + 1f, y1 + 1f, Materials.Paving(Palette.Walk, 4f), 0.3f);
                m.Box(x0, y0, x1, y1, 0, 6f, new[] { glass, glass, door, glass }, null, true);
                BarrelRoof(m, x0, y0, x1, y1, 6f, (y1 - y0) * 0.35f, glass, glass);
                // The two trees use fixed seeds, so every greenhouse gets the same pair.
                m.Tree((x0 + x1) / 2f - 5f, (y0 + y1) / 2f, 3f, 8f, 111, Rgb.Hex(0x3F8A4A));
                m.Tree((x0 + x1) / 2f + 6f, (y0 + y1) / 2f - 2f, 2.5f, 6f, 113, Rgb.Hex(0x5A9A3A));
            }
        }

        /// <summary>
        /// Builds a hedge border of four 1.5-thick boxes, four coloured planting rows inset 2.5
        /// from the edges, and a central shrub. Only the hedge is grouped in the Piece block.
        /// </summary>
        static void FormalBed(Model m, float x0, float y0, float x1, float y1, int seed)
        {
            using (m.Piece())
            {
                var hedge = Materials.Flat(Hedge);
                var hedgeTop = Materials.Flat(Hedge.Tone(1.15f));
                m.Box(x0, y0, x1, y0 + 1.5f, 0, RailTop, hedge, hedgeTop, false);
                m.Box(x0, y1 - 1.5f, x1, y1, 0, RailTop, hedge, hedgeTop, false);
                m.Box(x0, y0, x0 + 1.5f, y1, 0, RailTop, hedge, hedgeTop, false);
                m.Box(x1 - 1.5f, y0, x1, y1, 0, RailTop, hedge, hedgeTop, false);
            }
            int rows = 4;
            // Rows share the depth less 5. For example, y1 − y0 = 25 gives rowH = 5 and rows
            // starting at y0 + 2.5, 7.5, 12.5 and 17.5. The last row ends at y1 − 2.5, and each
            // row is inset 0.4 at both edges to leave soil strips.
            float rowH = (y1 - y0 - 5f) / rows;
            for (int i = 0; i < rows; i++)
            {
                float ry = y0 + 2.5f + i * rowH;
                // Row colours take consecutive Blooms entries starting at seed·2.
                var c = Blooms[(seed * 2 + i) % Blooms.Length];
                m.Ground(x0 + 2.5f, ry + 0.4f, x1 - 2.5f, ry + rowH - 0.4f,
                    Materials.Grass(c.Mix(Soil, 0.25f), seed + i), 0.35f);
            }
            m.Shrub((x0 + x1) / 2f, (y0 + y1) / 2f, 2.6f, seed * 7, Hedge.Tone(1.1f));
        }

        /// <summary>
        /// Builds a sided shed 6.5 high with a door patch as its third face and a gabled roof. A
        /// dock 6 deep beyond y1 is raised from 0.4 to 1.
        /// </summary>
        static void Boathouse(Model m, float x0, float y0, float x1, float y1)
        {
            using (m.Piece())
            {
                var wall = Materials.Siding(Rgb.Hex(0x7A5A3A));
                var west = Materials.Patch(wall, (x1 - x0) / 2f - 2.5f, (x1 - x0) / 2f + 2.5f,
                    0, 5f, Materials.Door(Rgb.Hex(0xE8E0CC)));
                m.Box(x0, y0, x1, y1, 0, 6.5f, new[] { wall, wall, west, wall }, null, true);
                m.Gable(x0, y0, x1, y1, 6.5f, 3f, Materials.Shingles(Rgb.Hex(0x3F5A4A)), wall, true, 1f);
                var dock = Materials.Siding(BenchWood.Tone(1.1f));
                m.Box(x0 + 2f, y1, x1 - 2f, y1 + 6f, 0.4f, 1f, Materials.Flat(BenchWood), dock, false);
            }
        }

        /// <summary>
        /// Builds a hull box from 0.4 to 1.3 and a thin canopy slab from 2.6 to 2.9, held up by a
        /// single post near the −x end.
        /// </summary>
        static void PaddleBoat(Model m, float x, float y, Rgb color)
        {
            using (m.Piece())
            {
                m.Box(x - 1.8f, y - 1.2f, x + 1.8f, y + 1.2f, 0.4f, 1.3f,
                    Materials.Flat(color.Tone(0.85f)), Materials.Flat(color), false);
                m.Box(x - 1f, y - 0.9f, x + 0.6f, y + 0.9f, 2.6f, 2.9f,
                    Materials.Flat(Rgb.Hex(0xF2F0EA)), Materials.Flat(Rgb.Hex(0xF6F4EE)), false);
                m.Box(x - 1f, y - 0.1f, x - 0.8f, y + 0.1f, 1.3f, 2.6f, Materials.Flat(Palette.Dark), null, false);
            }
        }

        /// <summary>
        /// Builds four corner posts around a 6×6 platform whose top is at deck, with a hipped roof
        /// from deck + 4. Ladder rungs sit just outside the y − 3 side.
        /// </summary>
        static void PlayTower(Model m, float x, float y, float deck)
        {
            using (m.Piece())
            {
                var wood = Materials.Flat(PlayWood);
                var posts = new[] { (-3f, -3f), (2.5f, -3f), (-3f, 2.5f), (2.5f, 2.5f) };
                foreach (var (dx, dy) in posts)
                    m.Box(x + dx, y + dy, x + dx + 0.5f, y + dy + 0.5f, 0, deck + 4, wood, null, false);
                m.Box(x - 3f, y - 3f, x + 3f, y + 3f, deck - 0.5f, deck, wood,
                    Materials.Siding(PlayWood.Tone(1.1f)), true);
                m.Hip(x - 3f, y - 3f, x + 3f, y + 3f, deck + 4, 2.5f,
                    Materials.Flat(Rgb.Hex(0x3F7A4A)), 0.5f);
                // Rungs start at 1 and step by 1.5 while below deck, so a deck of 1 or less gets
                // none.
                for (float sz = 1f; sz < deck; sz += 1.5f)
                    m.Box(x - 1f, y - 3f - 0.6f, x + 1f, y - 3f - 0.3f, sz, sz + 0.25f, wood, null, false);
            }
        }

        /// <summary>
        /// Builds a sagging bridge: the boards follow deck − 1.2·sin(π·i/6), so the ends sit at
        /// deck and the middle dips to deck − 1.2. Rope bands at ±1.3 run 2 to 2.3 above the boards
        /// and follow the same sag.
        /// </summary>
        static void RopeBridge(Model m, float x0, float x1, float y, float deck)
        {
            using (m.Piece())
            {
                var boards = Materials.Flat(PlayWood.Tone(1.1f));
                var rope = Materials.Flat(Rope);
                int n = 6;
                for (int i = 0; i < n; i++)
                {
                    float ax = x0 + (x1 - x0) * i / n;
                    float bx = x0 + (x1 - x0) * (i + 1) / n;
                    float az = deck - 1.2f * MathF.Sin(MathF.PI * i / n);
                    float bz = deck - 1.2f * MathF.Sin(MathF.PI * (i + 1) / n);
                    m.Poly(boards, new V3(ax, y - 1.2f, az), new V3(bx, y - 1.2f, bz),
                        new V3(bx, y + 1.2f, bz), new V3(ax, y + 1.2f, az));
                    foreach (float ry in new[] { y - 1.3f, y + 1.3f })
                        m.Poly(rope,
                            new V3(ax, ry, az + 2f), new V3(bx, ry, bz + 2f),
                            new V3(bx, ry, bz + 2.3f), new V3(ax, ry, az + 2.3f));
                }
            }
        }

        /// <summary>
        /// Builds the skirt under a deck section. The slab spans ±through along the Span direction
        /// and ±13 across it, from deck − 4 to deck. With ends false, only the two faces at ±13 are
        /// drawn.
        /// </summary>
        public static Model DeckUnder(int axis, float deck, bool pier)
        {
            var m = new Model();
            var (a, t) = Along(axis);
            var side = Materials.Flat(DeckEdge);
            float extent = 13f;
            Slab(m, a, -t, t, -extent, extent, deck - 4f, deck, side, null, false);
            // A pier is added only when the skirt bottom is above ground. It is 6 by 18 with
            // closed ends and runs from 0 up to deck − 4.
            if (pier && deck - 4f > 0f)
                Slab(m, a, -3f, 3f, -9f, 9f, 0f, deck - 4f, Materials.Flat(DeckPier), null, true);
            return m;
        }

        /// <summary>
        /// Builds two 1.5-thick railing slabs at the ±13 edges, 3.5 high above deck. Each has an
        /// open-ended pair of walls and a lighter top.
        /// </summary>
        public static Model DeckRailings(int axis, float deck)
        {
            var m = new Model();
            var (a, t) = Along(axis);
            float extent = 13f;
            var cap = Materials.Flat(RailingColor);
            var hand = Materials.Flat(RailingColor.Tone(1.08f));
            Slab(m, a, -t, t, -extent, -extent + 1.5f, deck, deck + 3.5f, cap, hand, false);
            Slab(m, a, -t, t, extent - 1.5f, extent, deck, deck + 3.5f, cap, hand, false);
            return m;
        }

        /// <summary>
        /// Keeps only the X and Y of the direction returned by DeckLayer.Span, along with its
        /// through extent.
        /// </summary>
        static (Vector2 along, float through) Along(int axis)
        {
            var (n, through) = DeckLayer.Span(axis);
            return (new Vector2(n.X, n.Y), through);
        }

        /// <summary>
        /// Draws a box in a frame turned to along. u runs along it and v along the perpendicular
        /// (−y, x). The corners go (u0,v0), (u1,v0), (u1,v1), (u0,v1), so faces 0 and 2 are the v0
        /// and v1 sides. Faces 1 and 3 are the u1 and u0 ends, drawn only when ends is true. The
        /// top uses the same corner order, and no bottom is drawn.
        /// </summary>
        static void Slab(Model m, Vector2 along, float u0, float u1, float v0, float v1,
            float z0, float z1, Material side, Material? top, bool ends)
        {
            var across = new Vector2(-along.Y, along.X);
            Vector2 At(float u, float v) => along * u + across * v;
            var c = new[] { At(u0, v0), At(u1, v0), At(u1, v1), At(u0, v1) };
            for (int i = 0; i < 4; i++)
            {
                if (!ends && i % 2 == 1) continue;
                var a = c[i]; var b = c[(i + 1) % 4];
                m.Poly(side, new V3(a, z0), new V3(b, z0),
                    new V3(b, z1), new V3(a, z1));
            }
            if (top != null) m.Poly(top, c.Select(p => new V3(p, z1)).ToArray());
        }

        /// <summary>
        /// Builds a standalone bulldozer model on its own lawn and dirt pad. It has two tracks with
        /// cylinder end caps, two yellow body boxes, a glass cab with corner posts and a roof slab,
        /// and a vertical cylinder. There is also a blade at x −15 with arms and a brace, an earth
        /// dome beyond the blade, and steel boxes at the +x end.
        /// </summary>
        public static Model Bulldozer()
        {
            var m = new Model();
            m.Ground(-30, -16, 22, 16, Materials.Grass(Palette.Lawn, 0), 0);
            m.Ground(-16, -10.5f, 16, 10.5f, Materials.Flat(Dirt), 0.1f);
            // For non-negative u, the tread darkens the first 0.6 of every 2 units.
            var track = new Material((u, _) => u % 2f < 0.6f ? DozerTrack.Tone(0.75f) : DozerTrack);
            foreach (float y in new[] { -8f, 4.5f })
            {
                m.Box(-10, y, 12, y + 3.5f, 0, 4.2f, track, Materials.Flat(DozerTrack.Tone(1.15f)), true);
                // The end cylinders are centred on each track's mid-line (y + 1.75) with radius
                // 2.1, a little more than half the 3.5 track width.
                m.Cylinder(-10, y + 1.75f, 2.1f, 0, 4.2f, Materials.Flat(DozerTrack), null, 12, false);
                m.Cylinder(12, y + 1.75f, 2.1f, 0, 4.2f, Materials.Flat(DozerTrack), null, 12, false);
            }
            m.Box(-9, -4.5f, 4, 4.5f, 3.2f, 9, Materials.Flat(DozerYellow),
                Materials.Flat(DozerYellow.Tone(1.1f)), true);
            m.Box(-9.3f, -4.8f, -8.8f, 4.8f, 3.6f, 8.2f, Materials.Flat(DozerTrack), null, false);
            m.Box(3, -4.5f, 11, 4.5f, 3.2f, 8, Materials.Flat(DozerYellow), Materials.Flat(DozerYellow.Tone(1.1f)), true);
            m.Box(4, -4, 10.5f, 4, 8, 13.5f, Materials.Flat(DozerGlass), null, false);
            foreach (var (gx, gy) in new[] { (4f, -4f), (10.5f, -4f), (4f, 4f), (10.5f, 4f) })
                m.Box(gx - 0.5f, gy - 0.5f, gx + 0.5f, gy + 0.5f, 8f, 13.5f,
                    Materials.Flat(DozerYellow.Tone(0.9f)), null, false);
            m.Box(3.3f, -4.8f, 11.2f, 4.8f, 13.5f, 14.6f, Materials.Flat(DozerYellow.Tone(0.9f)),
                Materials.Flat(DozerYellow.Tone(1.1f)), true);
            m.Cylinder(-5, 2, 0.8f, 9, 13, Materials.Flat(DozerTrack), Materials.Flat(DozerTrack.Tone(0.7f)), 8, true);
            m.Box(-15, -10, -13.5f, 10, 0.3f, 8.5f, Materials.Flat(DozerYellow.Tone(0.85f)),
                Materials.Flat(DozerYellow), true);
            m.Box(-13.5f, -10, -12.5f, 10, 7, 9.5f, Materials.Flat(DozerYellow.Tone(0.85f)),
                Materials.Flat(DozerYellow), false);
            m.Box(-15.3f, -10.2f, -14.8f, 10.2f, 0, 1, Materials.Flat(DozerSteel), null, false);
            foreach (float sy in new[] { -7f, 6f })
                m.Box(-13.5f, sy, -8f, sy + 1, 2.5f, 4, Materials.Flat(DozerYellow.Tone(0.8f)), null, false);
            m.Box(-11f, -1, -9f, 1, 3.5f, 8f, Materials.Flat(DozerSteel), null, false);
            m.Dome(-20, 0, 6, 0, 4.5f, Materials.Flat(DozerEarth), 6, 10);
            m.Box(12, -2, 14, 2, 3, 5, Materials.Flat(DozerSteel), null, false);
            m.Box(14, -0.6f, 15.2f, 0.6f, 0.2f, 5, Materials.Flat(DozerSteel.Tone(0.8f)), null, false);
            return m;
        }

        /// <summary>
        /// Builds a clinic lot placed through site.X and site.Y. Parking runs up to Y(−29) with a
        /// walk strip beyond it, and a 26-high main block stands next. In front of the block are a
        /// 12-high glazed entrance with a canopy and a cross sign, and to its +x side is an asphalt
        /// bay under a raised cover with an ambulance. Shrubs and trees finish the lot.
        /// </summary>
        public static Model Clinic(float hx, float hy)
        {
            var m = new Model();
            var site = new Site(hx, hy);
            Yard(m, site, Materials.Grass(Palette.Lawn, 0));
            var frame = Rgb.Hex(0x3C4A52);
            var copper = Rgb.Hex(0xA4705A);
            Parking(m, site, -hy, site.Y(-29f), 4, null);
            m.Ground(site.X(-48f), site.Y(-29f), site.X(48f), site.Y(-24f),
                Materials.Paving(Palette.Walk, 5f), 0.4f);
            float fx0 = site.X(-44f), fx1 = site.X(20f);
            float fy0 = site.Y(-22f), fy1 = site.Y(22f);
            // The main block's walls: white render with windows on each floor, the bays
            // stretched so a whole number of them spans the wall.
            Material SpanX(float width) => Materials.Windows(Materials.Stucco(ClinicWhite), 26f, frame,
                every: width / MathF.Max(1f, MathF.Round(width / 9f)), ground: 2f);
            m.Box(fx0, fy0, fx1, fy1, 0, 26f, SpanX(fx1 - fx0), null, true);
            m.Parapet(fx0, fy0, fx1, fy1, 26f, ClinicWhite.Tone(0.95f),
                Materials.Gravel(copper), 1.5f, 1f);
            // Adds two rooftop boxes from 26.6 to 31 above the main block.
            foreach (var (ux, vy) in new[] { (-30f, 4f), (-12f, 10f) })
                m.Box(site.X(ux) - 4, site.Y(vy) - 3, site.X(ux) + 4, site.Y(vy) + 3,
                    26.6f, 31, Materials.Corrugated(Palette.Metal), Materials.Flat(Rgb.Hex(0x8E9092)), true);
            float ix0 = site.X(-24f), ix1 = site.X(-4f);
            float iy = site.Y(-28f);
            var curtain = Materials.Curtain(ParkingAisle, frame, null, null, 5f, ParkingAisle);
            // The entrance door is a patch centred on the entrance width, 8 wide and 8 high, used
            // as the first face.
            var clinicSouth = Materials.Patch(curtain, (ix1 - ix0) / 2f - 4f, (ix1 - ix0) / 2f + 4f,
                0, 8, Materials.Door(Rgb.Hex(0x3C3840)));
            // The entrance box runs from iy to 0.5 past fy0, so it overlaps the main block's wall
            // and leaves no gap.
            m.Box(ix0, iy, ix1, fy0 + 0.5f, 0, 12f, new[] { clinicSouth, curtain, curtain, curtain }, null, true);
            // The canopy from 12 to 13.2 reaches 3 beyond each entrance side and 4 past its front.
            // It is also registered in Solids on the next line.
            m.Box(ix0 - 3, iy - 4, ix1 + 3, fy0, 12f, 13.2f, Materials.Flat(ClinicTeal),
                Materials.Flat(ClinicWhite), false);
            m.Solids.Add(new Model.Solid(ix0 - 3, ix1 + 3, iy - 4, fy0, 12f, 13.2f));
            // Draws a plus sign centred at (5, 5) with arms 2.8 wide and 7.2 long. For example,
            // (5, 2) has du 0 and dv 3, so it is red, while (2, 2) is outside both arms and stays
            // white.
            var cross = new Material((u, v) =>
            {
                float du = MathF.Abs(u - 5), dv = MathF.Abs(v - 5);
                return (du < 1.4f && dv < 3.6f) || (dv < 1.4f && du < 3.6f)
                    ? CrossRed : Rgb.Hex(0xF6F6F2);
            });
            float cx = (ix0 + ix1) / 2f;
            // The sign panel is 0.8 thick on the fy0 wall, 10 wide and 10 high, and centred over
            // the entrance. Only its first face carries the cross.
            m.Box(cx - 5, fy0 - 0.8f, cx + 5, fy0, 14f, 24f,
                new[] { cross, Materials.Flat(ClinicWhite), Materials.Flat(ClinicWhite), Materials.Flat(ClinicWhite) },
                Materials.Flat(ClinicWhite), false);
            float bx0 = site.X(22f), bx1 = site.X(46f);
            float by0 = site.Y(-6f), by1 = site.Y(20f);
            m.Ground(bx0, site.Y(-29f), bx1, by1,
                Materials.Asphalt(Palette.Tarmac, 0f, ParkingAisle), 0.35f);
            // Two posts near bx1 carry the cover. The cover spans from the main block's fx1 wall
            // to bx1 at 14 to 15.5, has its own solid, and has a red strip along the by0 edge
            // above it.
            foreach (float lapY in new[] { by0 + 2f, by1 - 2f })
                m.Box(bx1 - 2f, lapY - 0.6f, bx1 - 0.8f, lapY + 0.6f, 0, 14f, Materials.Flat(frame), null, false);
            m.Box(fx1, by0, bx1, by1, 14, 15.5f, Materials.Flat(ClinicWhite.Tone(0.9f)),
                Materials.Flat(copper), false);
            m.Solids.Add(new Model.Solid(fx1, bx1, by0, by1, 14f, 15.5f));
            m.Box(fx1, by0, bx1, by0 + 0.4f, 15.5f, 18, Materials.Flat(CrossRed), null, false);
            Ambulance(m, site.X(34f), site.Y(RailY));
            // The loop value is an x offset passed to site.X and also used as the shrub seed.
            // Shrubs step DeckRailing apart along Y(−24.5).
            for (float wy = -42f; wy <= -28f; wy += DeckRailing)
                m.Shrub(site.X(wy), site.Y(-24.5f), 2f, (int)wy);
            for (float wx = 0f; wx <= 16f; wx += DeckRailing)
                m.Shrub(site.X(wx), site.Y(-24.5f), 2f, (int)wx + 7);
            // Each tree seed is tx·5 + ty; for example, (−40, 36) gives −164.
            foreach (var (tx, ty) in new[] { (-40f, 36f), (-20f, 40f), (2f, 36f), (24f, 40f), (42f, 30f) })
                m.Tree(site.X(tx), site.Y(ty), 6f, 9f, (int)(tx * 5 + ty));
            return m;
        }
    }
}
