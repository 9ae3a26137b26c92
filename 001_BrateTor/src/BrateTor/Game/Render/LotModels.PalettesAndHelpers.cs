/*
 * Holds the shared colour palettes, surface materials and small geometry helpers that lot models
 * draw with. Fixed colours are Rgb fields. The int arrays hold hex colours that Site.Pick chooses
 * by the lot's Variant, wrapping by each array's own length. Positions are written for a reference
 * lot with half extents 48 and scaled to the real lot by ScaleX/ScaleY or Site.X/Site.Y. Posts,
 * rails and IsNear take their model, wire material and reference point from small scope structs
 * passed by ref. SkatePad and BayInside work out a colour for each surface coordinate.
 */
using System.Numerics;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

public static partial class LotModels
{
    /// <summary>
    /// Fixed garden and yard colours. They do not depend on the variant, so every lot that uses
    /// them gets the same shade.
    /// </summary>
    private static readonly Rgb PondWater = Rgb.Hex(0x4F8AA8), PondShore = Rgb.Hex(0x6F7A4A), Reed = Rgb.Hex(0x6F8F3A),
        Willow = Rgb.Hex(0x7F9F48), Soil = Rgb.Hex(0x5F4632), Picket = Rgb.Hex(0xF0ECE2), ShedRed = Rgb.Hex(0x9A3F32),
        GazeboWhite = Rgb.Hex(0xF2EFE6), GazeboRoof = Rgb.Hex(0x5F6F7A), DogFence = Rgb.Hex(0x4A5048),
        GreenhouseGlass = Rgb.Hex(0xBFE0E0), GreenhouseFrame = Rgb.Hex(0xF0F0EA), Hedge = Rgb.Hex(0x3F6F34),
        TallGrass = Rgb.Hex(0x7F9A4A), MownGrass = Rgb.Hex(0x4F8A3A), PlayWood = Rgb.Hex(0xA87A4A), Rope = Rgb.Hex(0xD8C89A);
    /// <summary>
    /// Six flower colours, kept as Rgb values that are already built, not as hex ints.
    /// </summary>
    private static readonly Rgb[] Blooms =
        { Rgb.Hex(0xD84A5A), Rgb.Hex(0xF0C040), Rgb.Hex(0xE07AB0), Rgb.Hex(0x9A6AD0), Rgb.Hex(0xF2F0EA), Rgb.Hex(0xE0703A) };
    private static readonly Rgb DeckEdge = Rgb.Hex(0x9C978D), RailingColor = Rgb.Hex(0xD4D0C8), DeckPier = Rgb.Hex(0x8F8A80);
    /// <summary>
    /// Dozer colours: yellow body, dark tracks, steel, glass and the earth it pushes.
    /// </summary>
    private static readonly Rgb DozerYellow = Rgb.Hex(0xE8A91C), DozerTrack = Rgb.Hex(0x34332F), DozerSteel = Rgb.Hex(0x6D6A63),
        DozerGlass = Rgb.Hex(0x7D9DB2), DozerEarth = Rgb.Hex(0x9A6A3A);
    private static readonly Rgb ClinicWhite = Rgb.Hex(0xE8EBEA), ClinicTeal = Rgb.Hex(0x2F8A8C), CrossRed = Rgb.Hex(0xD23A32);

    /// <summary>
    /// Four-entry palettes. Read through Site.Pick with one Variant, walls and roofs share the
    /// index Variant % 4, so variant 2 always pairs wall 0xC99C8A with roof 0x7A5A42.
    /// </summary>
    private static readonly int[] HouseWalls = { 0xE2D3AD, 0x9FB5C4, 0xC99C8A, 0xA9B793 }, HouseRoofs = { 0xA2593C, 0x59606B, 0x7A5A42, 0x4F4A45 },
        FlatWalls = { 0xD9C9A3, 0xB7C3B0, 0xA8B8C4, 0xD9C9A3 }, FlatRoofs = { 0x59606B, 0x8F5A3F, 0x4F4A45, 0x59606B };
    /// <summary>Row-house colours: brownstone, terrace brick, painted fronts and bays.</summary>
    private static readonly int[] RowBrownstones = { 0x8A5A48, 0x7D4C3F, 0x94644E }, RowTerraces = { 0xA8654C, 0xA8654C, 0x9C5A44 }, RowPainted = { 0xD8C48E, 0xB9866B, 0x9DB3A6, 0xC7CBB8, 0xB5A0A8 },
        RowBays = { 0xB3A68C, 0xA98A6A, 0xA39A84 };
    /// <summary>
    /// HouseDoors repeats its first colour at index 2, so variants 0 and 2 get the same door even
    /// when their walls differ.
    /// </summary>
    private static readonly int[] HouseDoors = { 0x7A2F2A, 0x2F4C63, 0x7A2F2A, 0x3F5A3A }, Bricks = { 0x9C5A44, 0x7D4C3F, 0xB3765A, 0x8A8578 },
        WalkUpTrims = { 0xEFE9DA, 0xD8CDB4, 0xE6E2D6, 0xC9BFA6 };
    private static readonly int[] WalkUpDoors = { 0x2E3F35, 0x5A2A26, 0x2F3F55, 0x3A3633 };
    /// <summary>
    /// Only three slates, against four doors and four trims. Variant 3 wraps to slate 0 but still
    /// gets door 3, so the combined look repeats only every twelve variants.
    /// </summary>
    private static readonly int[] WalkUpSlates = { 0x4F5560, 0x5A4F4A, 0x4A5A58 };

    /// <summary>Walk-up siding and stucco colours.</summary>
    private static readonly int[] WalkUpSidings = { 0xD9C9A3, 0xB7C3B0, 0xA8B8C4, 0xC9B49A, 0xE0D8C4 },
        WalkUpStuccos = { 0xE8DCC0, 0xD9B99A, 0xC7D3C4, 0xE6CFA8, 0xD8C8C8 };
    /// <summary>Band and corner accents.</summary>
    private static readonly int[] WalkUpAccents = { 0x2F6F62, 0x8A4A36, 0x3A5A8C, 0x5A554D };
    /// <summary>
    /// Shares its first two and fourth entries with HouseRoofs and FlatRoofs, so tiled walk-ups can
    /// match nearby house roofs.
    /// </summary>
    private static readonly int[] WalkUpTiles = { 0xA2593C, 0x8F5A3F, 0x7A5A42, 0x59606B };

    private static readonly int[] TowerWalls = { 0xC9C2B1, 0xB0B7BC, 0xC7A98F, 0xD6D0C0 };
    /// <summary>
    /// The lengths differ here, with six strip fronts and four of the rest. Through Pick, variant 5
    /// takes StripFronts[5] but Awnings[1], so a lot's combination depends on each array's length.
    /// </summary>
    private static readonly int[] Awnings = { 0xB5433B, 0x2F6F62, 0xC98A2B, 0x3A5A8C },
        StripFronts = { 0xD9B08C, 0xB9C8B0, 0xE0CF9A, 0xC7A9A0, 0xA9BCC8, 0xE6DCCB },
        ShopWalls = { 0xD7C49A, 0xC9B8A0, 0xB9A58C, 0xD8D0BD }, OfficeWalls = { 0x8A8D91, 0xA39B8C, 0x767D86, 0x98A08F },
        GlassLows = { 0x4F7C98, 0x3F7F7C, 0x7D6A4F, 0x5F6C78 }, GlassHighs = { 0xC6E0EA, 0xBFE3D8, 0xE0D2B2, 0xD2D9DF },
        GlassFrames = { 0x3F5563, 0x2F5552, 0x54483A, 0x454C54 }, ShedWalls = { 0x8D97A0, 0xA39684, 0x7F8F86, 0x9B8C8C },
        CarColors = { 0xB03A32, 0x3A5F8C, 0xD8D2BD, 0x4A6A4A }, CabColors = { 0xC8532F, 0x3F6F8F, 0xB58A2E, 0x4A6A4A };

    /// <summary>
    /// Shop building kinds grouped into small, medium and large tiers, plus separate mid tiers.
    /// Each array has its own length, so any pick from them has to wrap by that array's length.
    /// </summary>
    private static readonly ShopBuilding[] SmallShops = { ShopBuilding.CornerShop, ShopBuilding.GasStation, ShopBuilding.FastFood, ShopBuilding.CafeOrDiner },
        MediumShops = { ShopBuilding.ShopRow, ShopBuilding.GasConvenience, ShopBuilding.Restaurant, ShopBuilding.Pharmacy, ShopBuilding.AutoService },
        LargeShops = { ShopBuilding.StripMall, ShopBuilding.Grocery, ShopBuilding.CarDealership, ShopBuilding.GardenCenter },
        MidSmallShops = { ShopBuilding.Boutique, ShopBuilding.Bistro },
        MidMediumShops = { ShopBuilding.Arcade, ShopBuilding.MarketHall },
        MidLargeShops = { ShopBuilding.LifestyleCenter, ShopBuilding.FineGrocer };
    /// <summary>Door colours for estates.</summary>
    private static readonly int[] EstateDoors = { 0x34485C, 0x3C5442, 0x6A2A30, 0x44424A };

    /// <summary>
    /// Neutral building-part colours: roof, dirt, foundation, timber, trim, fence, shutters, hedge
    /// and the like.
    /// </summary>
    private static readonly Rgb Roof = Rgb.Hex(0xA39D8E), Dirt = Rgb.Hex(0x8F7350), Foundation = Rgb.Hex(0xA8A49A),
        Timber = Rgb.Hex(0xC9A56C), Trim = Rgb.Hex(0xEFE9DA), FenceColor = Rgb.Hex(0x9A8A70),
        ShutterColor = Rgb.Hex(0x23292E), HedgeGreen = Rgb.Hex(0x335F30), HalfTimber = Rgb.Hex(0x6E5846),
        SoftFrame = Rgb.Hex(0x8A8276), HomeIron = Rgb.Hex(0x5C6064), WhiteRender = Rgb.Hex(0xECE9E1),
        Cedar = Rgb.Hex(0x9A6A44);

    /// <summary>Story counts for walk-ups, one row per variant.</summary>
    private static readonly int[][] WalkUpFloors = { new[] { 4, 3, 4 }, new[] { 2, 2, 3 }, new[] { 3, 4, 3 }, new[] { 2, 3, 2 } };

    /// <summary>One gravel material shared by every flat roof.</summary>
    private static readonly Material FlatRoof = Materials.Gravel(Rgb.Hex(0xC4BFB2));

    /// <summary>
    /// Four-entry stone, brick and cloth palettes, so one variant index gives a matching set.
    /// </summary>
    private static readonly int[] FineStones = { 0xD6CCB4, 0xCABD9F, 0xDDD5C4, 0xC4B59A },
        FineBricks = { 0x7A3A2E, 0x5E3A30, 0x8A4A36, 0x6A4038 },
        FineCloths = { 0x23344F, 0x2F4A3A, 0x2A2A2E, 0x5E2630 };

    private static readonly Rgb Gilt = Rgb.Hex(0xD4AD52), Slate = Rgb.Hex(0x4C525C), Patina = Rgb.Hex(0x6A9E8A),
        Ironwork = Rgb.Hex(0x26282B), StoneTrim = Rgb.Hex(0xE6DFCC), Linen = Rgb.Hex(0xF1ECE0), Lamplight = Rgb.Hex(0xF6E2A0);
    /// <summary>
    /// A darker gravel than FlatRoof, built once and shared.
    /// </summary>
    private static readonly Material LeadRoof = Materials.Gravel(Rgb.Hex(0x6E737A));
    /// <summary>
    /// Two paving materials, each made once so every lot reuses the same instance. They differ in
    /// colour and in the numeric argument passed to Materials.Paving.
    /// </summary>
    private static readonly Material Pavers = Materials.Paving(Rgb.Hex(0xB5826A), 3.5f), Flagstones = Materials.Paving(Rgb.Hex(0xD2C9B6), 6f);

    // ── commerce: fast food / cafe / restaurant corners ──────────────────────
    private static readonly Rgb DarkFrame = Rgb.Hex(0x3A3D42), FireBrick = Rgb.Hex(0xA4563F), FireRed = Rgb.Hex(0xC0262A), FireChrome = Rgb.Hex(0xD8D8D2);
    /// <summary>
    /// Four-entry palettes for food lots. Picking with one variant lines up a roof, sign and wall
    /// from the same column.
    /// </summary>
    private static readonly int[] FastFoodRoofs = { 0xC8352B, 0xE07B24, 0xB5332B, 0xE8902A },
        FastFoodSigns = { 0xF2C230, 0xC8352B, 0xF4F2EA, 0x5A3A28 },
        FastFoodWalls = { 0xC9A27A, 0xD8C4A0, 0xB98A68, 0xE0D0B0 }, DinerStripes = { 0xC8352B, 0x2A7A8C, 0x2F5D9C, 0xD0802A },
        CafeAwnings = { 0x2F6F62, 0xB5433B, 0x3A5A8C, 0x8A4A6A }, CafeWalls = { 0xD8C48E, 0x9DB3A6, 0xC99C8A, 0xE6DCCB },
        RestaurantRoofs = { 0x8F3A2C, 0x3F6A45, 0x6A4A36, 0x2F5560 }, RestaurantWalls = { 0xD9C7A6, 0xB3765A, 0xE0D3B8, 0xA8805F },
        Umbrellas = { 0xB5433B, 0x2F6F62, 0xE0B040, 0x3A5A8C };

    // ── highway service: gas, grocery and dealerships ────────────────────────
    private static readonly int[] GasBrands = { 0xC8352B, 0x2F7A45, 0x2A5AA0, 0xE08A1E },
        GasAccents = { 0xF2C94C, 0xF2E6B0, 0xE8473A, 0x3A3531 },
        GroceryBrands = { 0x2F7A45, 0xC8352B, 0xE08A1E, 0x2A5AA0 }, GroceryWalls = { 0xE0D6C0, 0xD9C9A3, 0xC9B49A, 0xD8D0BD },
        DealerBrands = { 0x2A5AA0, 0xC8352B, 0x3A3D42, 0x2F7A45 },
        ShinyCars = { 0xC8282B, 0xF2F2EE, 0xB8BCC0, 0x26282B, 0x2A5AA0, 0xE0B81E, 0x2F6F62, 0xD8D2BD },
        PennantColors = { 0xC8352B, 0xF2C94C, 0x2A5AA0, 0xF4F2EA };

    /// <summary>Garden-centre roof and wall colours.</summary>
    private static readonly int[] GardenRoofs = { 0x2F7A45, 0x8F3A2A, 0x3F6A7A, 0x5A6A2F },
        GardenWalls = { 0xE6DCCB, 0xC9A27A, 0xD8C48E, 0xB7C3B0 };
    /// <summary>
    /// Single colours shared by signs, copper details and balcony glass.
    /// </summary>
    private static readonly Rgb SignWhite = Rgb.Hex(0xF4F2EA), Copper = Rgb.Hex(0x5F9A86), BalconyGlass = Rgb.Hex(0xB8D4D8);

    // ── parks, public spaces and sports grounds ──────────────────────────────
    private static readonly Rgb FountainWater = Rgb.Hex(0x5AA8C8),
        ParkGreen = Rgb.Hex(0x347A2C), ParkPath = Rgb.Hex(0xCDBB92), Water = Rgb.Hex(0x5D9CC0), Mulch = Rgb.Hex(0x8A6A48), BenchWood = Rgb.Hex(0x8A5F3C),
        SwingRed = Rgb.Hex(0xC8473A), SlideYellow = Rgb.Hex(0xE0B33A), SwingBlue = Rgb.Hex(0x3F6F9F);
    /// <summary>
    /// Police station stone, blue and lamp colours.
    /// </summary>
    private static readonly Rgb PoliceStone = Rgb.Hex(0xD8D2C4), PoliceBlue = Rgb.Hex(0x24467E), PoliceLamp = Rgb.Hex(0x3F7AE0);
    /// <summary>
    /// Gate colours: pole, red and white bars, and a dark base.
    /// </summary>
    private static readonly Rgb GatePole = Rgb.Hex(0xD8D6D0), GateRed = Rgb.Hex(0xC8352C), GateWhite = Rgb.Hex(0xF2F0EA), GateDark = Rgb.Hex(0x2A2A2C);
    /// <summary>
    /// Court and sports ground colours, including the chain-link and bleacher greys.
    /// </summary>
    private static readonly Rgb CourtAsphalt = Rgb.Hex(0x5A5D62), CourtPaint = Rgb.Hex(0xB5643A), TennisSurround = Rgb.Hex(0x4F8A5A),
        TennisCourt = Rgb.Hex(0x3E6F9E), ChainLink = Rgb.Hex(0x3C4A44), Bleacher = Rgb.Hex(0x9EA3A6);
    private static readonly Rgb PlazaStone = Rgb.Hex(0xC9BFAE), Planter = Rgb.Hex(0x8F8676);
    private static readonly Rgb BusYellow = Rgb.Hex(0xE8B02A), BusRoof = Rgb.Hex(0xF6DC72);
    private static readonly Rgb PlayRed = Rgb.Hex(0xC4453A), PlayBlue = Rgb.Hex(0x3A6AA8);
    /// <summary>
    /// Field markings: infield dirt, chalk lines, pitch green, end zone and goalpost.
    /// </summary>
    private static readonly Rgb InfieldDirt = Rgb.Hex(0xB08A5E), Chalk = Rgb.Hex(0xEEEADC), Pitch = Rgb.Hex(0x4F9A4A),
        EndZone = Rgb.Hex(0x7A2F36), GoalpostGold = Rgb.Hex(0xE2C23A);
    private static readonly Rgb SkateConcrete = Rgb.Hex(0xB9B6AE), RinkWall = Rgb.Hex(0x7D8FA3),
        RinkRoof = Rgb.Hex(0xC3C9CF);
    /// <summary>
    /// Gym brick and pool colours, with a lane stripe darker than the water.
    /// </summary>
    private static readonly Rgb GymBrick = Rgb.Hex(0x9A5A44), PoolDeck = Rgb.Hex(0xD9D2C2),
        PoolWater = Rgb.Hex(0x4FB0D6), PoolLane = Rgb.Hex(0x2F6F9E), SplashBlue = Rgb.Hex(0x6FB6C9),
        SprayWater = Rgb.Hex(0xD8EEF6);

    /// <summary>The rink surface texture: concrete slabs 18 units square, each slightly lightened and varied by noise,
    /// separated by plain joint lines 0.7 units wide.</summary>
    private static readonly Material SkatePad = new(static (u, v) =>
    {
        // The mod is built with Floor rather than %, so the result stays in [0, 18) even for
        // negative coordinates. For u = -1 it gives -1 - 18 * (-1) = 17, where -1 % 18 would give
        // -1.
        float ux = u - 18f * MathF.Floor(u / 18f), uz = v - 18f * MathF.Floor(v / 18f);
        // A point sits on a joint when it is within 0.7 of its cell's lower edge on either axis.
        // For (u, v) = (20, 5), ux is 2 and uz is 5, so the point is inside slab cell (1, 0). For
        // u = 18.3, ux is 0.3, so the point is on a joint.
        if (ux >= 0.7f && uz >= 0.7f)
        {
            // The noise is read at the slab's cell indices, not at (u, v), so its input is the
            // same across one slab. The tone then runs from 1.05 plus or minus 0.025 times the
            // noise value.
            return SkateConcrete.Tone(1.05f +
                Materials.Noise(MathF.Floor(u / 18f), MathF.Floor(v / 18f), 7) * 0.025f);
        }
        // Joint lines keep the base concrete tone. They are therefore slightly darker than the
        // slabs, whose base tone is 1.05.
        return SkateConcrete.Tone(1f);
    });

    // ── the rail station and goods depot ─────────────────────────────────────
    private static readonly Rgb StationBrick = Rgb.Hex(0x9C5A3C),
        StationTrim = Rgb.Hex(0xE9E2CF), StationRoof = Rgb.Hex(0x5A4A44), CanopyGreen = Rgb.Hex(0x3F6B52), PlatformEdge = Rgb.Hex(0xE8C33A),
        SignBlue = Rgb.Hex(0x2C4F7C), DepotSheet = Rgb.Hex(0x8A9096), DepotRoof = Rgb.Hex(0x5D6A72), DepotShutter = Rgb.Hex(0xC9A43C),
        CrateWood = Rgb.Hex(0x9B7448);

    // ── the pharmacy ─────────────────────────────────────────────────────────
    private static readonly int[] PharmacyBricks = { 0xA8654C, 0x8A5A48, 0xC9A27A, 0x9C7A62 };
    /// <summary>
    /// Pharmacy red, used apart from the brick palette above it.
    /// </summary>
    private static readonly Rgb PharmacyRed = Rgb.Hex(0xC8282B);

    // ── the garage and its service bay ───────────────────────────────────────
    private static readonly int[] AutoBrands = { 0xE0B81E, 0xC8352B, 0x2A5AA0, 0x2F7A45 }, AutoWalls = { 0xE2DCCB, 0xD8D2C0, 0xE6E2D6, 0xCFC8B4 };

    /// <summary>The inside of a service bay: a dark room that brightens upward, crossed by a dashed red stripe.</summary>
    private static readonly Material BayInside = new(static (u, v) =>
        v is >= 2.5f and < 3.1f && u % 6f < 4f ? Rgb.Hex(0xC8352B) : Rgb.Hex(0x2C2B2A).Tone(0.9f + 0.1f * (v / 9f)));

    // ── the trailhead ────────────────────────────────────────────────────────
    private static readonly Rgb TrailGravel = Rgb.Hex(0xB5AB95), TrailDirt = Rgb.Hex(0x9A7C56), KioskWood = Rgb.Hex(0x7A5A3A), KioskRoof = Rgb.Hex(0x4F5A44),
        TrailMap = Rgb.Hex(0xE8DCB8), RailWood = Rgb.Hex(0x8F7454);
    /// <summary>
    /// Tower paint and steel colours.
    /// </summary>
    private static readonly Rgb TowerPaint = Rgb.Hex(0xB9D0DE), TowerSteel = Rgb.Hex(0x7D8A92);

    /// <summary>
    /// Maps an x authored on the 48 reference to this lot. With hx = 24, px = 12 becomes 6, and px
    /// = 48 always lands on the lot's edge.
    /// </summary>
    private static float ScaleX(float px, ref LotModels.li scope)
    {
        return px * scope.hx / 48f;
    }
    /// <summary>
    /// The y counterpart of ScaleX, using hy. With hy = 30, py = 16 becomes 10.
    /// </summary>
    private static float ScaleY(float px, ref LotModels.li scope)
    {
        return px * scope.hy / 48f;
    }
    /// <summary>ScaleX and ScaleY for half extents given as they are.</summary>
    private static float ScaleX(float px, float hx) => px * hx / 48f;
    /// <summary>
    /// For a lot with Hy of 96, py = 48 maps to 96.
    /// </summary>
    private static float ScaleY(float py, float hy) => py * hy / 48f;
    /// <summary>
    /// Scales each axis separately, so on a non-square lot a point authored on the 48 square
    /// stretches to fit.
    /// </summary>
    private static Vector2 ScalePoint(float x, float y, ref LotModels.li scope)
    {
        return new Vector2(ScaleX(x, ref scope), ScaleY(y, ref scope));
    }
    private static Vector2 OpeningOnSide(int side, ref LotModels.li scope)
    {
        // Opening is called with the x half extent, then its y component is multiplied by hy / hx
        // to fit the lot's depth. With hx 48 and hy 24, y is halved. hx must be nonzero for the
        // ratio to be finite.
        return Opening(3, side, scope.hx) * new Vector2(1f, scope.hy / scope.hx);
    }

    /// <summary>The point with its Y replaced.</summary>
    internal static Vector3 WithY(Vector3 p, float y)
    {
        // The inputs are left unchanged; a new vector is returned with only Y replaced.
        return new Vector3(p.X, y, p.Z);
    }

    /// <summary>A thin upright post centred on (x, y), standing from 0 to 6 in the wire material.</summary>
    private static void Post(float x, float y, ref LotModels.mc scope)
    {
        // The post's square footprint reaches SkatePadZ on each side of (x, y).
        scope.m.Box(x - SkatePadZ, y - SkatePadZ, x + SkatePadZ, y + SkatePadZ, 0f, 6f, scope.wire, null, false);
    }

    /// <summary>A thin rail at height 5.6 to 6 along a constant-y line, from x = <paramref name="from"/> to <paramref name="to"/>.</summary>
    private static void RailAlongX(float from, float to, float y, ref LotModels.mc scope)
    {
        // The rail is 0.3 thick, centred on y, and its top at 6 is level with the top of Post.
        // Posts and rails therefore meet flush.
        scope.m.Box(from, y - 0.15f, to, y + 0.15f, 5.6f, 6f, scope.wire, null, false);
    }

    /// <summary>The constant-x counterpart of <see cref="RailAlongX"/>.</summary>
    private static void RailAlongY(float from, float to, float x, ref LotModels.mc scope)
    {
        // The same 0.3 thickness and 5.6-to-6 band as RailAlongX, so the two kinds of rail join
        // cleanly at corners.
        scope.m.Box(x - 0.15f, from, x + 0.15f, to, 5.6f, 6f, scope.wire, null, false);
    }

    /// <summary>Whether (x, y) lies within one unit of the stored point on both axes.</summary>
    private static bool IsNear(float x, float y, ref LotModels.mk scope)
    {
        // The bounds are strict: a point exactly one unit away on either axis does not count. The
        // test is a square, not a circle, so (a + 0.9, b + 0.9) counts even though it lies about
        // 1.27 away.
        return Math.Abs(scope.a - x) < 1f && Math.Abs(scope.b - y) < 1f;
    }

    /// <summary>The unit vector at <paramref name="k"/> twenty-fourths of a full turn.</summary>
    internal static Vector2 Spoke(int k)
    {
        // For k = 0 this gives (1, 0). For k = 6 it gives about (0, 1), and for k = 12 about (-1,
        // 0). Any k outside 0–23 wraps around through the trigonometric functions.
        return new Vector2(MathF.Cos((float)Math.PI * 2f * k / 24f), MathF.Sin((float)Math.PI * 2f * k / 24f));
    }

    // ───────────────────────────────────────────────────────────────────────

    /// <summary>A lot's half extents, look variant, occupancy, ground and frontage.</summary>
    private record struct Site(float Hx, float Hy, int Variant = 0, bool Vacant = false,
        Ground Ground = default, int Frontage = 1)
    {
        /// <summary>An X authored on the 48 reference, scaled to this lot's Hx.</summary>
        public float X(float px) => ScaleX(px, Hx);

        /// <summary>A Y authored on the 48 reference, scaled to this lot's Hy.</summary>
        public float Y(float py) => ScaleY(py, Hy);

        /// <summary>
        /// Takes the variant modulo the array length, so one variant works with palettes of any
        /// length. For Variant 5, a four-colour array gives index 1 and a six-colour array gives
        /// index 5.
        /// </summary>
        public Rgb Pick(int[] colors) => Rgb.Hex(colors[Variant % colors.Length]);
    }

    /// <summary>One shopfront's face and its fittings.</summary>
    private record struct ShopLook(Rgb Wall, Rgb Cloth, Rgb Stripe, Rgb Board, Rgb Letters, Rgb Door, Rgb[] Display, float Glass);

    /// <summary>A lot's half extents, as <see cref="ScalePoint"/> and <see cref="OpeningOnSide"/> read them.</summary>
    private struct li
    {
        /// <summary>
        /// Both half extents feed the 48-reference scaling, and OpeningOnSide also divides by hx.
        /// </summary>
        public float hx, hy;
    }

    /// <summary>The model that <see cref="Post"/> and the rails draw into, and their material.</summary>
    private struct mc
    {
        /// <summary>
        /// The model that Post and the rails add boxes to.
        /// </summary>
        public Model m;
        /// <summary>
        /// The one material used for every post and rail box.
        /// </summary>
        public Material wire;
    }

    /// <summary>The stored point that <see cref="IsNear"/> measures from.</summary>
    private struct mk
    {
        /// <summary>
        /// The reference point's coordinates on the two axes that IsNear tests against.
        /// </summary>
        public float a, b;
    }

    private sealed partial class FacadeKit
    {
        public Material window;
        public Material wall;
        public Rgb band;
        public Material street0;
    }
}
