/*
 * Builds 3D models of medium and large park lots from a fixed layout for each look. Each builder
 * sets up local helpers that map design coordinates onto the lot's real half-extents (hx, hy). It
 * lays the lawn with Yard, then places paths, water and props at the mapped positions. Paths leave
 * the lot at edge openings, whose sides are listed as a bitmask by ParkOpenings and located by
 * OpeningTile and Opening. Curve, Ring and Walk turn control points into outlines and flat strips,
 * and the prop helpers at the end group their boxes with model.Piece().
 */
using System;
using System.Linq;
using System.Numerics;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

public static partial class LotModels
{
    /// <summary>
    /// Side flags are distinct powers of two, so a set of sides fits in one int; ParkOpenings
    /// returns such sets.
    /// </summary>
    public const int North = 1;
    public const int East = 2;
    public const int South = 4;
    public const int West = 8;

    private const float ParkWalkWidth = 4f;
    /// <summary>
    /// Works out to 3, three quarters of the 4-unit park walk.
    /// </summary>
    private const float TrailWidth = ParkWalkWidth * 3 / 4f;
    public const float DeckDepth = 4f;
    public const float DeckRailing = 3.5f;
    private const float PierAlong = 6f;
    private const float PierAcross = 18f;
    private const int RowHomesPerFront = 3;
    private const float WalkUpFloor = 11f;
    public const float BuildingHeight = 58f;
    private const float VacantFade = 0.45f;
    private const float YardBleed = 0.4f;

    private const float StallLength = 11f;
    private const float StallWidth = 7f;
    private const float ParkingAisle = 12f;
    private const int EntranceStalls = 2;
    private const float ParkingHedge = 2f;

    private const float TwoRowRoom = 80f;

    private const float SmallShopArea = 512f;
    private const float MediumShopArea = 1536f;
    private const float WorkshopArea = 1024f;
    private const float FactoryArea = 1536f;
    private const float BayTop = 12.5f;
    private const float BayDepth = 14f;
    public const int Bays = 3;
    private const float DriveThruLane = 7f;
    private const float PumpEvery = 15f;
    private const float IslandLength = 9f;

    /// <summary>
    /// Number of lawn variants.
    /// </summary>
    public const int ParkLawns = 4;
    private const float ParkTile = 32f;
    private const int ParkPatchCells = 4;

    private const float ParkPatches = 0.08f;
    private const float ParkGrain = 0.04f;
    private const float ParkLitBlades = 0.07f;
    private const float ParkShadedBlades = 0.05f;
    private const float LineZ = 0.4f;

    private const float SkatePadZ = 0.3f;

    private const float PipeOuter = 27f;
    private const float PipeY0 = 9f;
    private const float PipeY1 = 25f;
    private const float PipeDeck = 4f;
    private const float PipeWall = 10f;
    private const float PipeHeight = 8f;
    private const float PipeFlat = 0.7f;
    private const float BoxHalf = 6f;
    private const float BoxRamp = 6f;
    private const float BoxY0 = -1f;
    private const float BoxY1 = 7f;
    private const float BoxTop = 2f;
    private const float RailY = -14f;
    private const float RailX0 = -22f;
    private const float RailX1 = -8f;
    private const float RailTop = 1.8f;
    private const float BowlX = 15f;
    private const float BowlY = -13f;
    private const float BowlHalf = 9f;
    private const float BowlRim = 7.5f;
    private const float BowlDeck = 4.3f;
    private const float BowlFloor = 0.35f;
    private const float BowlFloorShare = 0.4f;
    private const float BowlBank = 5f;
    private const float PadX = 27f;
    private const float PadY0 = -24f;
    private const float PadY1 = 25f;
    private const float BenchX = 14f;
    private const float BenchY = -28f;
    private const float TrailVerge = 5f;

    /// <summary>
    /// Returns a bitmask of the sides whose edge opening the chosen look's paths use: 10 is
    /// East|West, 5 is North|South, 15 is all four sides and 4 is South alone. For example,
    /// DuckPond's walks end at Open(West) and Open(East), giving 2+8=10. Any other building kind
    /// gets 0, meaning no openings.
    /// </summary>
    public static int ParkOpenings(BuildingKind kind, int look) => kind switch
    {
        BuildingKind.ParkMedium => (MediumParkLook)look switch
        {
            MediumParkLook.DuckPond => 10,
            MediumParkLook.CommunityGarden => 5,
            MediumParkLook.GazeboGreen => 15,
            _ => 4
        },
        BuildingKind.ParkLarge => (LargeParkLook)look switch
        {
            LargeParkLook.Meadow => 10,
            LargeParkLook.AdventurePlayground => 5,
            _ => 15
        },
        _ => 0
    };
    /// <summary>
    /// Picks which edge tile holds an opening on a lot that is size tiles wide. Odd sizes always
    /// use the middle tile, so size 3 gives tile 1 on every side. Even sizes have two middle tiles,
    /// so North and East take size/2 while South and West take size/2-1: size 2 gives tile 1 for
    /// North and East and tile 0 for South and West.
    /// </summary>
    public static int OpeningTile(int size, int side) =>
        size % 2 == 1 ? size / 2
        : (side == North || side == East) ? size / 2 : size / 2 - 1;
    /// <summary>
    /// Turns an opening tile into a point on the lot edge. North is at y=-h, South at y=+h, West at
    /// x=-h and East at x=+h.
    /// </summary>
    private static Vector2 Opening(int size, int side, float h)
    {
        // Worked example for size 2 and h=32: tile=32, North gives at=-32+1.5*32=16, so the point
        // is (16,-32), and South gives at=-16, so the point is (-16,32).
        float tile = 2f * h / size;
        float at = -h + (OpeningTile(size, side) + 0.5f) * tile;
        return side switch
        {
            North => new Vector2(at, -h),
            East => new Vector2(h, at),
            South => new Vector2(at, h),
            _ => new Vector2(-h, at),
        };
    }

    /// <summary>
    /// Medium-park layouts are drawn in a design grid of ±ParkTile (±32) on each axis, and X/Y
    /// scale that grid to hx and hy. For example, with hx=48, X(16) is 24.
    /// </summary>
    public static Model MediumPark(float hx, float hy, MediumParkLook look, int lawn = 0)
    {
        float X(float px) => px * hx / ParkTile;
        float Y(float px) => px * hy / ParkTile;
        Vector2 P(float x, float y) => new Vector2(X(x), Y(y));
        // Opening only knows hx, so its y is rescaled by hy/hx. This puts North and South on ±hy
        // and the East/West opening at the matching fraction of the lot's depth.
        Vector2 Open(int side) => Opening(2, side, hx) * new Vector2(1f, hy / hx);

        var model = new Model();
        Yard(model, new Site(hx, hy, (int)look, false, Ground.Plain, 1), ParkLawn(lawn));
        Material path = Materials.Grass(ParkPath, 3);
        switch (look)
        {
            case MediumParkLook.DuckPond:
                Pond(model, 0f, Y(1f), X(17f), Y(13f), 5);
                // The two walks end at (±18,0) in the design grid, and the footbridge spans X(-19)
                // to X(19), slightly overlapping both path ends.
                Walk(model, path, Curve(Open(West), P(-26f, -14f), P(-18f, 0f)));
                Walk(model, path, Curve(P(18f, 0f), P(26f, 14f), Open(East)));
                Footbridge(model, X(-19f), X(19f), 0f);
                foreach (var (x, y, seed) in new[] { (-14f, 9f, 1), (-8f, 12f, 2), (12f, -9f, 3), (15f, -5f, 4), (5f, 12f, 5) })
                    Reeds(model, X(x), Y(y), seed);
                LilyPads(model, X(-8f), Y(-6f), 3);
                LilyPads(model, X(9f), Y(7f), 4);
                Duck(model, X(-4f), Y(6f));
                Duck(model, X(7f), Y(-5f));
                model.Tree(X(-22f), Y(20f), 6f, 7f, 31, Willow);
                model.Tree(X(23f), Y(-21f), 5f, 7f, 33, null);
                model.Tree(X(24f), Y(24f), 4f, 5.5f, 35, Palette.Leaf.Mix(Rgb.Hex(0x7A8F3A), 0.35f));
                Bench(model, X(-24f), Y(-22f), true);
                Bench(model, X(22f), Y(4f), true);
                model.Shrub(X(-27f), Y(4f), 2f, 36, null);
                model.Shrub(X(5f), Y(-24f), 2.2f, 37, null);
                break;
            case MediumParkLook.CommunityGarden:
                Material gravel = Materials.Gravel(ParkPath.Tone(0.95f));
                // A gravel zigzag from the north opening to the south one. Its corner points are
                // not curved, so Walk's joint discs round off the bends.
                Walk(model, gravel, new[] { Open(North), P(16f, -3f), P(-16f, 3f), Open(South) });
                // Three rows of raised beds, 8 design units apart. The seeds i, i+3 and i+6 give
                // each of the nine beds a different seed from 0 to 8, and the lone bed after the
                // loop takes 9.
                for (int i = 0; i < 3; i++)
                {
                    RaisedBed(model, X(-27f), Y(-26 + i * 8), X(-14f), Y(-21 + i * 8), i);
                    RaisedBed(model, X(-11f), Y(-26 + i * 8), X(10f), Y(-21 + i * 8), i + 3);
                    RaisedBed(model, X(-10f), Y(9 + i * 8), X(11f), Y(14 + i * 8), i + 6);
                }
                RaisedBed(model, X(21f), Y(9f), X(27f), Y(16f), 9);
                using (model.Piece())
                {
                    Material siding = Materials.Siding(ShedRed);
                    model.Box(X(20f), Y(19f), X(28f), Y(27f), 0f, 6f, siding, null, true);
                    model.Gable(X(20f), Y(19f), X(28f), Y(27f), 6f, 2.5f, Materials.Shingles(Rgb.Hex(0x5A5048)), siding, true, 0.8f);
                }
                model.Cylinder(X(18f), Y(24f), 1.3f, 0f, 2.6f, Materials.Flat(Rgb.Hex(0x3F5F7A)), Materials.Flat(Rgb.Hex(0x2F4F6A)), 10, true);
                model.Box(X(21f), Y(-26f), X(27f), Y(-20f), 0f, 2.4f, Materials.Siding(BenchWood), Materials.Flat(Soil), true);
                model.Tree(X(24f), Y(-6f), 4.5f, 6f, 41, Palette.Leaf.Mix(Rgb.Hex(0x7A8F3A), 0.3f));
                // The fence runs 1 unit inside the lot edge. It is handed the north and south
                // openings, which are the ones the gravel walk uses.
                PicketFence(model, -hx + 1f, -hy + 1f, hx - 1f, hy - 1f, Picket, 2.4f,
                    new[] { (North, Open(North)), (South, Open(South)) });
                break;
            case MediumParkLook.GazeboGreen:
                // Four curved walks meet at the centre (0,0), where the gazebo stands. Each walk
                // bows sideways through its control point instead of running straight.
                Walk(model, path, Curve(Open(North), P(6f, -14f), P(0f, 0f)));
                Walk(model, path, Curve(P(0f, 0f), P(-6f, 14f), Open(South)));
                Walk(model, path, Curve(Open(West), P(-14f, -6f), P(0f, 0f)));
                Walk(model, path, Curve(P(0f, 0f), P(14f, 6f), Open(East)));
                Gazebo(model, 0f, 0f, X(8f));
                FlowerBed(model, X(-17f), Y(13f), X(7f), Y(5f), 1);
                FlowerBed(model, X(17f), Y(-13f), X(7f), Y(5f), 2);
                FlowerBed(model, X(-15f), Y(-17f), X(5f), Y(4f), 3);
                FlowerBed(model, X(15f), Y(17f), X(5f), Y(4f), 4);
                model.Tree(X(-25f), Y(-25f), 5f, 6.5f, 51, null);
                model.Tree(X(25f), Y(25f), 5f, 6.5f, 53, null);
                model.Tree(X(-25f), Y(25f), 4f, 5.5f, 55, Palette.Leaf.Mix(Rgb.Hex(0x7A8F3A), 0.35f));
                model.Tree(X(26f), Y(-25f), 4f, 5.5f, 57, null);
                Bench(model, X(-5f), Y(-22f), false);
                Bench(model, X(6f), Y(22f), false);
                break;
            default:
                // The default look is a dog-run layout: mulch patches, a fenced run with hurdles,
                // a water post and dogs.
                Material mulch = Materials.Grass(Mulch.Mix(ParkGreen, 0.45f), 7);
                FlatPoly(model, mulch, 0.25f, Ring(X(-4f), Y(-2f), X(14f), Y(10f), 9, 0.25f, 16));
                FlatPoly(model, mulch, 0.25f, Ring(X(14f), Y(12f), X(7f), Y(5f), 4, 0.2f, 12));
                // A short stub walk. South is +y, so subtracting Y(8) leads it 8 design units
                // inward from the south opening, which is the only gap passed to the fence.
                Walk(model, path, new[] { Open(South), Open(South) - new Vector2(0f, Y(8f)) });
                PicketFence(model, X(-28f), Y(-28f), X(28f), Y(24f), DogFence, 4f,
                    new[] { (South, Open(South)) });
                foreach (var (x, y) in new[] { (-14f, -12f), (-4f, -16f), (6f, -12f) })
                    Hurdle(model, X(x), Y(y));
                using (model.Piece())
                {
                    model.Box(X(8f), Y(4f), X(18f), Y(8f), 0f, 2.2f, Materials.Flat(Rgb.Hex(0x3A7AB8)), Materials.Flat(Rgb.Hex(0x4A8AC8)), true);
                }
                model.Cylinder(X(-20f), Y(14f), 0.8f, 0f, 3.5f, Materials.Flat(Palette.Metal), Materials.Flat(Palette.Stone), 8, true);
                model.Cylinder(X(-20f), Y(16f), 1.4f, 0f, 0.6f, Materials.Flat(Palette.Stone), Materials.Flat(Water), 10, false);
                Dog(model, X(-6f), Y(4f), Rgb.Hex(0x8A5A32));
                Dog(model, X(12f), Y(-4f), Rgb.Hex(0x2F2A28));
                Dog(model, X(-16f), Y(-4f), Rgb.Hex(0xD8C49A));
                model.Tree(X(20f), Y(-20f), 5.5f, 7f, 61, null);
                model.Tree(X(-22f), Y(-21f), 4.5f, 6f, 63, null);
                Bench(model, X(-8f), Y(19f), true);
                Bench(model, X(8f), Y(19f), true);
                model.Shrub(X(26f), Y(28f), 2f, 64, null);
                model.Shrub(X(-27f), Y(28f), 2f, 65, null);
                break;
        }
        return model;
    }

    /// <summary>
    /// Same scheme as MediumPark, but the design grid is ±48 and openings come from a 3-tile edge.
    /// Odd size means every opening is on the middle tile, centred on its side.
    /// </summary>
    public static Model LargePark(float hx, float hy, LargeParkLook look, int lawn = 0)
    {
        float X(float px) => px * hx / 48f;
        float Y(float px) => px * hy / 48f;
        Vector2 P(float x, float y) => new Vector2(X(x), Y(y));
        Vector2 Open(int side) => Opening(3, side, hx) * new Vector2(1f, hy / hx);

        var model = new Model();
        Yard(model, new Site(hx, hy, (int)look, false, Ground.Plain, 1), ParkLawn(lawn));
        Material path = Materials.Grass(ParkPath, 3);
        switch (look)
        {
            case LargeParkLook.BotanicalGarden:
                Material paving = Materials.Paving(Palette.Walk, 4f);
                // Two paved strips cross the whole lot and run 0.4 past each edge. They sit at z
                // 0.3, above the lawn.
                model.Ground(X(-2.5f), -hy - 0.4f, X(2.5f), hy + 0.4f, paving, 0.3f);
                model.Ground(-hx - 0.4f, Y(-2.5f), hx + 0.4f, Y(2.5f), paving, 0.3f);
                // A paved disc of radius X(9) at the crossing. It carries a raised stone planter
                // of radius X(6), from height 0.32 to 1.2, with a tree on top.
                model.Cylinder(0f, 0f, X(9f), 0f, 0.32f, paving, paving, 20, false);
                model.Cylinder(0f, 0f, X(6f), 0.32f, 1.2f, Materials.Flat(Palette.Stone), Speckled(ParkGreen, 11), 20, true);
                model.Tree(0f, 0f, 3f, 5f, 71, Rgb.Hex(0x4A8A5A));
                Greenhouse(model, X(10f), Y(-42f), X(42f), Y(-12f));
                // Formal beds fill three quadrants. The fourth, at positive x and negative y, is
                // taken by the greenhouse placed just above.
                foreach (var (sx, sy, seed) in new[] { (-1, -1, 1), (-1, 1, 2), (1, 1, 3) })
                {
                    float x0 = sx < 0 ? X(-42f) : X(10f);
                    float x1 = sx < 0 ? X(-10f) : X(42f);
                    float y0 = sy < 0 ? Y(-42f) : Y(10f);
                    float y1 = sy < 0 ? Y(-10f) : Y(42f);
                    FormalBed(model, x0, y0, x1, y1, seed);
                }
                foreach (var (x, y) in new[] { (-8f, -40f), (8f, -40f), (-8f, 40f), (8f, 40f), (-40f, -8f), (-40f, 8f), (40f, 8f), (40f, -8f) })
                    model.Shrub(X(x), Y(y), 1.8f, (int)(x * 3f + y), Hedge);
                break;
            case LargeParkLook.LakePark:
                Pond(model, 0f, 0f, X(27f), Y(21f), 9);
                // With wobble 0 this is a plain 28-sided ellipse around the pond. Appending its
                // first point closes the loop, so Walk also draws the last-to-first segment.
                Vector2[] shore = Ring(0f, 0f, X(34f), Y(29f), 0, 0f, 28);
                Walk(model, path, [.. shore, shore[0]]);
                // Each spoke runs from an edge opening to the shore ring's extreme point on that
                // axis: ±29 in y and ±34 in x, matching the ring's radii.
                Walk(model, path, new[] { Open(North), P(0f, -29f) });
                Walk(model, path, new[] { Open(South), P(0f, 29f) });
                Walk(model, path, new[] { Open(West), P(-34f, 0f) });
                Walk(model, path, new[] { Open(East), P(34f, 0f) });
                Boathouse(model, X(14f), Y(-28f), X(28f), Y(-18f));
                PaddleBoat(model, X(-8f), Y(-4f), Rgb.Hex(0xE0603A));
                PaddleBoat(model, X(6f), Y(8f), Rgb.Hex(0xF0C040));
                PaddleBoat(model, X(-14f), Y(10f), Rgb.Hex(0x3A8AC0));
                Duck(model, X(12f), Y(2f));
                foreach (var (x, y, seed) in new[] { (-24f, -10f, 1), (-20f, 15f, 2), (22f, 12f, 3), (-6f, 19f, 4) })
                    Reeds(model, X(x), Y(y), seed);
                model.Tree(X(-41f), Y(-40f), 6f, 7.5f, 81, null);
                model.Tree(X(41f), Y(41f), 6f, 7.5f, 83, null);
                model.Tree(X(-40f), Y(40f), 6.5f, 7f, 85, Willow);
                model.Tree(X(41f), Y(-40f), 5f, 6.5f, 87, null);
                model.Tree(X(-42f), Y(18f), 4.5f, 6f, 88, null);
                model.Tree(X(20f), Y(42f), 4.5f, 6f, 89, Palette.Leaf.Mix(Rgb.Hex(0x7A8F3A), 0.35f));
                Bench(model, X(-18f), Y(-36f), true);
                Bench(model, X(18f), Y(36f), true);
                Bench(model, X(-40f), Y(-8f), false);
                break;
            case LargeParkLook.Meadow:
                FlatPoly(model, Wildflowers(), 0.25f, Ring(0f, 0f, hx - 2f, hy - 2f, 13, 0.06f, 28));
                // Two Bézier curves are joined at (0,-4). Skip(1) drops the second curve's first
                // point, which duplicates the first curve's last point.
                Vector2[] trail = Curve(Open(West), P(-20f, -26f), P(0f, -4f))
                    .Concat(Curve(P(0f, -4f), P(20f, 22f), Open(East)).Skip(1)).ToArray();
                // A 9-wide mown strip is drawn first, then a 3-wide mulch track over it at z 0.33.
                // The slightly higher z keeps the narrow track above the wider strip.
                Walk(model, Materials.Grass(MownGrass, 5), trail, 9f);
                Walk(model, Materials.Grass(Mulch.Mix(ParkPath, 0.6f), 9), trail, 3f, 0.33f);
                model.Tree(X(-30f), Y(22f), 6.5f, 8f, 91, null);
                model.Tree(X(-22f), Y(32f), 4.5f, 6f, 92, null);
                model.Tree(X(32f), Y(-26f), 6f, 8f, 93, null);
                model.Tree(X(28f), Y(36f), 3.5f, 5f, 94, Palette.Leaf.Mix(Rgb.Hex(0x7A8F3A), 0.35f));
                model.Shrub(X(-36f), Y(-30f), 2.5f, 95, null);
                model.Shrub(X(14f), Y(-38f), 2.2f, 96, null);
                model.Shrub(X(38f), Y(10f), 2.4f, 97, null);
                Bench(model, X(2f), Y(-10f), true);
                using (model.Piece())
                {
                    // A post 6 units high holds a box from 6 to 8 with a hip roof on top.
                    float postX = X(-12f), postY = Y(16f);
                    model.Box(postX - 0.3f, postY - 0.3f, postX + 0.3f, postY + 0.3f, 0f, 6f, Materials.Flat(BenchWood), null, false);
                    model.Box(postX - 1.2f, postY - 1.2f, postX + 1.2f, postY + 1.2f, 6f, 8f, Materials.Flat(Rgb.Hex(0xD8C49A)), null, true);
                    model.Hip(postX - 1.2f, postY - 1.2f, postX + 1.2f, postY + 1.2f, 8f, 1.2f, Materials.Flat(ShedRed), 0.4f);
                }
                break;
            // The default look is a playground: a single walk from North to South, two mulch
            // areas, towers, a rope bridge, slide, swings, a climbing frame and a sandbox.
            default:
                Walk(model, path, Curve(Open(North), P(14f, -24f), P(4f, 0f))
                    .Concat(Curve(P(4f, 0f), P(-8f, 26f), Open(South)).Skip(1)).ToArray());
                model.Ground(X(-42f), Y(-40f), X(-6f), Y(-4f), Materials.Grass(Mulch, 5), 0.3f);
                model.Ground(X(12f), Y(4f), X(42f), Y(40f), Materials.Grass(Mulch, 6), 0.3f);
                PlayTower(model, X(-34f), Y(-32f), 8f);
                PlayTower(model, X(-14f), Y(-32f), 6f);
                RopeBridge(model, X(-31f), X(-17f), Y(-32f), 6f);
                Slide(model, X(-14f), Y(-21f));
                Swings(model, X(28f), Y(30f));
                using (model.Piece())
                {
                    // The climbing frame has two posts 14 units apart and a top beam from 7.4 to
                    // 8.
                    float cx = X(-26f), cy = Y(-12f);
                    Material wood = Materials.Flat(PlayWood);
                    model.Box(cx - 7f, cy - 0.4f, cx - 6.2f, cy + 0.4f, 0f, 8f, wood, null, false);
                    model.Box(cx + 6.2f, cy - 0.4f, cx + 7f, cy + 0.4f, 0f, 8f, wood, null, false);
                    model.Box(cx - 7f, cy - 0.4f, cx + 7f, cy + 0.4f, 7.4f, 8f, wood, null, false);
                    Material rope = Materials.Flat(Rope);
                    // Five vertical ropes, spaced 2.07 apart starting from the inner face of the
                    // left post. For example, i=1 is centred at cx-4.13.
                    for (int i = 1; i < 6; i++)
                        model.Box(cx - 6.2f + i * 2.07f - 0.1f, cy - 0.1f, cx - 6.2f + i * 2.07f + 0.1f, cy + 0.1f, 0.3f, 7.4f, rope, null, false);
                    // Three horizontal ropes at heights 1.85, 3.7 and 5.55.
                    for (int i = 1; i < 4; i++)
                        model.Box(cx - 6.2f, cy - 0.1f, cx + 6.2f, cy + 0.1f, i * 1.85f, i * 1.85f + 0.2f, rope, null, false);
                }
                model.Box(X(18f), Y(-36f), X(38f), Y(-16f), 0f, 1f, Materials.Flat(PlayWood), Materials.Grass(Palette.Sand, 8), false);
                model.Box(X(24f), Y(-30f), X(27f), Y(-27f), 1f, 1.8f, Materials.Flat(Rgb.Hex(0xE0603A)), Materials.Flat(Rgb.Hex(0xE0603A)), false);
                model.Tree(X(-40f), Y(38f), 6f, 7.5f, 101, null);
                model.Tree(X(40f), Y(-6f), 5f, 6.5f, 103, null);
                model.Tree(X(-20f), Y(40f), 4.5f, 6f, 105, Palette.Leaf.Mix(Rgb.Hex(0x7A8F3A), 0.35f));
                model.Tree(X(40f), Y(-42f), 4f, 5.5f, 107, null);
                Bench(model, X(-2f), Y(-40f), false);
                Bench(model, X(6f), Y(30f), false);
                Bench(model, X(-24f), Y(10f), true);
                break;
        }
        return model;
    }

    /// <summary>
    /// Samples a quadratic Bézier curve at steps+1 evenly spaced t values, so both ends are
    /// included exactly. For example, t=0.5 gives 0.25*from + 0.5*control + 0.25*to.
    /// </summary>
    private static Vector2[] Curve(Vector2 from, Vector2 control, Vector2 to, int steps = 10)
    {
        var points = new Vector2[steps + 1];
        for (int i = 0; i <= steps; i++)
        {
            float t = (float)i / steps;
            float u = 1f - t;
            points[i] = u * u * from + 2f * u * t * control + t * t * to;
        }
        return points;
    }

    /// <summary>
    /// Returns sides points around an ellipse, starting at angle 0, which is (x+rx, y). Each radius
    /// is scaled by 1 + wobble times two blended sines. The blend stays within ±1, so wobble 0.12
    /// changes the radius by at most 12%. The seed shifts the sine phases, so equal seeds give
    /// equal outlines.
    /// </summary>
    private static Vector2[] Ring(float x, float y, float rx, float ry, int seed, float wobble, int sides)
    {
        var points = new Vector2[sides];
        for (int i = 0; i < sides; i++)
        {
            float angle = MathF.Tau * i / sides;
            float scale = 1f + wobble * (MathF.Sin(angle * 2f + seed) * 0.6f + MathF.Sin(angle * 3f + seed * 1.7f) * 0.4f);
            points[i] = new Vector2(x + MathF.Cos(angle) * rx * scale, y + MathF.Sin(angle) * ry * scale);
        }
        return points;
    }

    /// <summary>
    /// Draws each segment as a flat quad, width wide, centred on the segment. Then it puts an
    /// 8-sided disc of radius half on every interior point to fill the wedge gaps at bends. The two
    /// end points get no cap. A list of fewer than two points draws nothing.
    /// </summary>
    private static void Walk(Model m, Material material, Vector2[] points, float width = 4f, float z = 0.3f)
    {
        float half = width / 2f;
        for (int i = 0; i + 1 < points.Length; i++)
        {
            Vector2 a = points[i];
            Vector2 b = points[i + 1];
            // Points closer than 0.01 apart are skipped, because normalizing a near-zero vector
            // has no usable direction.
            if (Vector2.DistanceSquared(a, b) < 0.0001f)
                continue;
            Vector2 dir = Vector2.Normalize(b - a);
            Vector2 side = new Vector2(-dir.Y, dir.X) * half;
            FlatPoly(m, material, z, new[] { a + side, b + side, b - side, a - side });
        }
        foreach (Vector2 joint in points.Skip(1).SkipLast(1))
            FlatPoly(m, material, z, Ring(joint.X, joint.Y, half, half, 0, 0f, 8));
    }

    private static void Pond(Model m, float x, float y, float rx, float ry, int seed)
    {
        // The shore ring is 1.6 units wider at z 0.3, and the water is at z 0.4 with the same seed
        // and wobble. The shore therefore shows as an even band around the water's outline.
        FlatPoly(m, Materials.Grass(PondShore, seed), 0.3f, Ring(x, y, rx + 1.6f, ry + 1.6f, seed, 0.12f, 24));
        // The water tone ripples between 0.97 and 1.03 along a bent sine. On top of that it adds
        // noise, held constant across each unit cell by flooring u and v, offset by 0.5 and scaled
        // by ParkGrain.
        var water = new Material((float u, float v) =>
            PondWater.Tone(0.97f + 0.03f * MathF.Sin(u * 0.35f + MathF.Sin(v * 0.25f) * 1.5f)
                + (Materials.Noise(MathF.Floor(u), MathF.Floor(v), 83) - 0.5f) * ParkGrain));
        FlatPoly(m, water, 0.4f, Ring(x, y, rx, ry, seed, 0.12f, 24));
    }

    /// <summary>
    /// Six stalks fan around the point. Their reach cycles 0.6, 1.2, 1.8, and their height is 2.5
    /// plus (i*7+seed)%3, so 2.5, 3.5 or 4.5. For example, seed 1 and i=0 give height 3.5.
    /// Even-numbered stalks get a darker head box on top.
    /// </summary>
    private static void Reeds(Model m, float x, float y, int seed)
    {
        using (m.Piece())
        {
            for (int i = 0; i < 6; i++)
            {
                float angle = seed * 2.3f + i * 1.1f;
                float reach = 0.6f + i % 3 * 0.6f;
                float rx = x + MathF.Cos(angle) * reach;
                float ry = y + MathF.Sin(angle) * reach;
                float height = 2.5f + (i * 7 + seed) % 3;
                // Stalks start at z 0.3, level with the pond shore ring.
                m.Box(rx - 0.15f, ry - 0.15f, rx + 0.15f, ry + 0.15f, 0.3f, height, Materials.Flat(Reed), null, false);
                if (i % 2 == 0)
                    m.Box(rx - 0.3f, ry - 0.3f, rx + 0.3f, ry + 0.3f, height, height + 0.9f, Materials.Flat(Rgb.Hex(0x6A4A2A)), Materials.Flat(Rgb.Hex(0x7A5A3A)), false);
            }
        }
    }

    /// <summary>
    /// Three pads sit 2.1 radians apart on a 2 by 1.6 ellipse around the point. Their z of 0.45 is
    /// just above the water's 0.4.
    /// </summary>
    private static void LilyPads(Model m, float x, float y, int seed)
    {
        for (int i = 0; i < 3; i++)
        {
            float angle = seed + i * 2.1f;
            FlatPoly(m, Materials.Flat(Rgb.Hex(0x4F8A3A)), 0.45f,
                Ring(x + MathF.Cos(angle) * 2f, y + MathF.Sin(angle) * 1.6f, 0.9f, 0.9f, 0, 0f, 8));
        }
    }

    /// <summary>
    /// A two-box duck: a white body from 0.4 to 1.1, floating just above the water at 0.4, and a
    /// green head box on the +x end.
    /// </summary>
    private static void Duck(Model m, float x, float y)
    {
        using (m.Piece())
        {
            m.Box(x - 0.9f, y - 0.5f, x + 0.9f, y + 0.5f, 0.4f, 1.1f, Materials.Flat(Rgb.Hex(0xF2F0EA)), Materials.Flat(Rgb.Hex(0xF8F6F0)), false);
            m.Box(x + 0.5f, y - 0.3f, x + 1.1f, y + 0.3f, 1.1f, 1.8f, Materials.Flat(Rgb.Hex(0x2F6A3A)), Materials.Flat(Rgb.Hex(0x3A7A4A)), false);
        }
    }
}
