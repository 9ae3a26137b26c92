/*
 * Builds the 3D model for one lot and picks the inspector name key for it, working from zone, home
 * type, half-extents `hx`/`hy`, a variant index, lot state and wealth. `Build` sends lots in the
 * Building state to `Construction`. Every other lot is routed by zone and type to a builder;
 * retail lots first go through `ShopOf`, which picks a merchant from a pool chosen by size and
 * wealth in `ShopBuildings`. `NameKey` repeats the zone, type and size thresholds of `Build`, so
 * the two must change together. Builders receive a `Site` record carrying extents, variant,
 * vacancy, ground and frontage, and draw with `Box`, `Gable`, `Hip` and `Ground` calls. Props wrap
 * their boxes in `m.Piece()` scopes.
 */
using System;
using System.Collections.Generic;
using Zone = BrateTor.Sim.Zone;
using Wealth = BrateTor.Sim.Wealth;
using Ground = BrateTor.Sim.Ground;
using HomeType = BrateTor.Sim.HomeType;
using ShopKind = BrateTor.Game.Render.ShopBuilding;

namespace BrateTor.Game.Render;

public static partial class LotModels
{
    /// <summary>
    /// Draws an emergency vehicle centred on (x, y): a tall body from y-5 to y+9 and a lower cab
    /// from y-10 to y-5. The side material is keyed on height v: dark below 1.4, a red band between
    /// 3.4 and 4.6, light elsewhere.
    /// </summary>
    static void Ambulance(Model m, float x, float y)
    {
        // The scope lasts until the method returns, so every box below belongs to this one piece.
        using var _ = m.Piece();
        var body = new Material((u, v) => v < 1.4f ? Rgb.Hex(2763306) : v > 3.4f && v < 4.6f ? CrossRed : Rgb.Hex(16053488));
        m.Box(x - DeckRailing, y - 5f, x + DeckRailing, y + 9f, 0.6f, 9f, body, Materials.Flat(Rgb.Hex(15790316)), true);
        // Two crossing red boxes on the roof, sitting 9 to about 9.25 above the ground, form the
        // cross.
        m.Box(x - 1.2f, y - 1f, x + 1.2f, y + 5f, 9f, 9.2f, Materials.Flat(CrossRed), (Material?)null, false);
        m.Box(x - 1.1f, y + 1f, x + 1.1f, y + 3f, 9f, 9.25f, Materials.Flat(CrossRed), (Material?)null, false);
        m.Box(x - 3.2f, y - 10f, x + 3.2f, y - 5f, 0.6f, 6.5f,
            Materials.Flat(Rgb.Hex(16053488)), Materials.Flat(Rgb.Hex(16053488)), false);
        // A thin dark box on the cab's front face, just outside y-10.
        m.Box(x - 2.8f, y - 10.1f, x + 2.8f, y - 9.9f, 3.8f, 6f, Materials.Flat(Palette.Dark), (Material?)null, false);
        // A small box on the roof straddling the join between cab and body.
        m.Box(x - 1.5f, y - 5.6f, x + 1.5f, y - 4.6f, 9f, 10f, Materials.Flat(Rgb.Hex(3828440)), (Material?)null, false);
    }

    /// <summary>
    /// Compares hx*hy with an area threshold plus 1, which tolerates a product landing just past a
    /// threshold. For example hx=32, hy=48 gives 1536, which is at most 1537, so it counts as "up
    /// to 1536".
    /// </summary>
    static bool UpTo(float hx, float hy, float area) => hx * hy <= area + 1f;

    /// <summary>Merchants built for the district's wealth.</summary>
    public static IReadOnlyList<ShopBuilding> ShopBuildings(float hx, float hy, Wealth level = Wealth.Low)
    {
        // Only Mid wealth has its own pools; every other level uses the low pools below. Both
        // branches use the same thresholds: SmallShopArea, then 1536.
        if (level == Wealth.Mid)
        {
            if (UpTo(hx, hy, SmallShopArea)) return MidSmallShops;
            if (UpTo(hx, hy, 1536f)) return MidMediumShops;
            return MidLargeShops;
        }
        if (UpTo(hx, hy, SmallShopArea)) return SmallShops;
        if (UpTo(hx, hy, 1536f)) return MediumShops;
        return LargeShops;
    }

    /// <summary>The merchant and storey a variant index builds.</summary>
    public static (ShopBuilding Kind, int Variant) ShopOf(float hx, float hy, int variant, Wealth level = Wealth.Low)
    {
        // The pool index and the storey come from one variant number. With a pool of 4, variant 9
        // gives merchant pool[1] and storey 2.
        var pool = ShopBuildings(hx, hy, level);
        return (pool[variant % pool.Count], variant / pool.Count);
    }

    /// <summary>The inspector's name key for a built lot.</summary>
    public static string NameKey(Zone zone, HomeType type, float hx, float hy, int variant, Wealth level = Wealth.Low) => zone switch
    {
        Zone.Housing => type switch
        {
            HomeType.Duplex => "inspect.lot.duplex",
            HomeType.Triplex => "inspect.lot.triplex",
            HomeType.Rowhouses => "inspect.lot.rowhouses",
            HomeType.WalkUp => "inspect.lot.walk_up",
            HomeType.HighRise => "inspect.lot.high_rise",
            _ => "inspect.lot.house",
        },
        Zone.Retail => ShopOf(hx, hy, variant, level) switch
        {
            (ShopBuilding.CafeOrDiner, var v) => IsDiner(v) ? "inspect.lot.diner" : "inspect.lot.cafe",
            (ShopBuilding.CornerShop, _) => "inspect.lot.corner_shop",
            (ShopBuilding.ShopRow, _) => "inspect.lot.shop_row",
            (ShopBuilding.StripMall, _) => "inspect.lot.strip_mall",
            (ShopBuilding.GasStation, _) => "inspect.lot.gas_station",
            (ShopBuilding.GasConvenience, _) => "inspect.lot.gas_convenience",
            (ShopBuilding.FastFood, _) => "inspect.lot.fast_food",
            (ShopBuilding.Restaurant, _) => "inspect.lot.restaurant",
            (ShopBuilding.Pharmacy, _) => "inspect.lot.pharmacy",
            (ShopBuilding.AutoService, _) => "inspect.lot.auto_service",
            (ShopBuilding.Grocery, _) => "inspect.lot.grocery",
            (ShopBuilding.CarDealership, _) => "inspect.lot.car_dealership",
            (ShopBuilding.GardenCenter, _) => "inspect.lot.garden_center",
            (ShopBuilding.Boutique, _) => "inspect.lot.boutique",
            (ShopBuilding.Bistro, _) => "inspect.lot.bistro",
            (ShopBuilding.Arcade, _) => "inspect.lot.arcade",
            (ShopBuilding.MarketHall, _) => "inspect.lot.market_hall",
            (ShopBuilding.LifestyleCenter, _) => "inspect.lot.lifestyle_center",
            (ShopBuilding.FineGrocer, _) => "inspect.lot.fine_grocer",
            _ => "inspect.lot.department_store",
        },
        Zone.Office => type == HomeType.OfficePark ? "inspect.lot.office_park" : "inspect.lot.office_walk_up",
        Zone.Manufacturing when UpTo(hx, hy, WorkshopArea) => "inspect.lot.workshop",
        Zone.Manufacturing when UpTo(hx, hy, 1536f) => "inspect.lot.factory",
        _ => "inspect.lot.heavy_works",
    };

    /// <summary>
    /// Returns a finished `Model`. Vacant lots are drawn like built ones but with a fade and
    /// vacancy-aware materials carried in the `Site`.
    /// </summary>
    public static Model Build(Zone zone, HomeType type, float hx, float hy, int variant,
                              LotState state, Ground ground = Ground.Plain, int frontage = 1,
                              Wealth level = Wealth.Low)
    {
        var vacant = state == LotState.Vacant;
        var s = new Site(hx, hy, variant, vacant, ground, frontage);
        var m = new Model { Fade = vacant ? VacantFade : 0 };
        // The Building state returns before the zone switch, so every zone shows the same
        // construction frame while it is being built.
        if (state == LotState.Building) { Construction(m, s); return m; }

        switch (zone)
        {
            // Mid-wealth housing gets the finer builders except for HighRise, which falls through
            // to the next case and still uses `Tower`.
            case Zone.Housing when level == Wealth.Mid && type != HomeType.HighRise:
                switch (type) { case HomeType.WalkUp: FineWalkUp(m, s); break;
                                case HomeType.Duplex: Townhomes(m, s, 2); break; case HomeType.Triplex: Townhomes(m, s, 3); break;
                                case HomeType.Rowhouses: Townhouses(m, s); break; default: Manor(m, s); break; }
                break;
            case Zone.Housing:
                switch (type) { case HomeType.Duplex: Flats(m, s, 2); break; case HomeType.Triplex: Flats(m, s, 3); break;
                                case HomeType.Rowhouses: Rows(m, s); break; case HomeType.WalkUp: WalkUp(m, s); break;
                                case HomeType.HighRise: Tower(m, s); break; default: House(m, s); break; }
                break;
            case Zone.Retail:
                // Takes the same merchant and storey that `NameKey` reports for this lot, so the
                // model and the inspector label agree.
                var (kind, storey) = ShopOf(hx, hy, variant, level);
                // The `with` copy swaps the raw variant for the storey quotient, so `Shop` sees
                // variant / pool size rather than the original index.
                Shop(m, s with { Variant = storey }, kind);
                break;
            case Zone.Office when type == HomeType.OfficePark: OfficePark(m, s); break;
            case Zone.Office: Office(m, s, false); break;
            // These thresholds match the Manufacturing arms of `NameKey`: up to WorkshopArea
            // builds a workshop, up to 1536 a factory, and anything larger heavy works.
            case Zone.Manufacturing when UpTo(hx, hy, WorkshopArea): Workshop(m, s); break;
            case Zone.Manufacturing when UpTo(hx, hy, 1536f): Factory(m, s); break;
            default: Works(m, s); break;
        }
        return m;
    }

    // ------------------------------------------------------------- yard

    static void Yard(Model m, Site s, Material material)
    {
        // The ground slab reaches 0.4 past each lot edge, which covers the seams between
        // neighbouring lots.
        m.Ground(-s.Hx - 0.4f, -s.Hy - 0.4f, s.Hx + 0.4f, s.Hy + 0.4f, material, 0);
    }

    /// <summary>
    /// The order of arms matters. Sand, rock, desert and mesa keep their palette even when vacant,
    /// while vacancy turns meadow, dry grass and every other ground into weeds.
    /// </summary>
    static Material Lawn(Site s) => s.Ground switch
    {
        Ground.Sand => Materials.Grass(Palette.Sand, s.Variant),
        Ground.Rock => Materials.Grass(Palette.Rock, s.Variant),
        Ground.Desert => Materials.Grass(Palette.Desert, s.Variant),
        Ground.Mesa => Materials.Grass(Palette.Mesa, s.Variant),
        _ when s.Vacant => Materials.Grass(Palette.Weeds, s.Variant),
        Ground.Meadow => Materials.Grass(Palette.Meadow, s.Variant),
        Ground.DryGrass => Materials.Grass(Palette.DryGrass, s.Variant),
        _ => Materials.Grass(Palette.Lawn, s.Variant),
    };

    /// <summary>
    /// Plants trees on a grid inset by r from the rectangle and spaced `spacing` apart. Nothing is
    /// planted on vacant lots or when either side is shorter than 2r.
    /// </summary>
    static void Trees(Model m, Site s, float x0, float y0, float x1, float y1,
                               float spacing = 16f, float r = 5.5f)
    {
        if (s.Vacant || x1 - x0 < 2 * r || y1 - y0 < 2 * r) return;
        // Mixes the variant into the noise salt, so lots at the same spot with different variants
        // grow different trees.
        var salt = s.Variant * 13 + 1;
        for (var y = y0 + r; y <= y1 - r; y += spacing)
            for (var x = x0 + r; x <= x1 - r; x += spacing)
            {
                // Spots whose noise falls below 0.3 stay empty, which thins the grid.
                if (Materials.Noise(x, y, salt) < 0.3f) continue;
                // For noise between 0 and 1 the radius ranges from 0.8r to 1.2r; the height below
                // is 1.4 times that.
                var size = r * (0.8f + 0.4f * Materials.Noise(x, y, salt + 1));
                m.Tree(x, y, size, size * 1.4f, (int)(x * 3 + y * 7) + salt);
            }
    }

    // ------------------------------------------------------------- small parts

    static void Car(Model m, float x, float y, Rgb c)
    {
        using var _ = m.Piece();
        // The lower body is 4.8 by 10 and reaches height 3. A narrower cabin 4.2 by 5 sits on top,
        // dark on the sides and a lighter tone of the car colour on its roof.
        m.Box(x - 2.4f, y - 5f, x + 2.4f, y + 5f, SkatePadZ, 3f,
            Materials.Flat(c), Materials.Flat(c), false);
        m.Box(x - 2.1f, y - 2.5f, x + 2.1f, y + 2.5f, 3f, 5f,
            Materials.Flat(Palette.Dark), Materials.Flat(c.Tone(1.05f)), false);
    }

    static void Truck(Model m, float x, float y, Rgb cab)
    {
        using var _ = m.Piece();
        // The corrugated cargo box spans y-8 to y+8. The cab sits ahead of it, from y-14 to y-8,
        // and the thin dark strip at y-14 marks its front face.
        m.Box(x - 4f, y - 8f, x + 4f, y + 8f, 1f, 10f,
            Materials.Corrugated(Rgb.Hex(14078662)), Materials.Flat(Rgb.Hex(15131350)), false);
        m.Box(x - 4f, y - 14f, x + 4f, y - 8f, 1f, 8f, Materials.Flat(cab), Materials.Flat(cab.Tone(1.08f)), false);
        m.Box(x - DeckRailing, y - 14.1f, x + DeckRailing, y - 13.9f, 4f, 7f, Materials.Flat(Palette.Dark), (Material?)null, false);
    }

    static void Crates(Model m, float x, float y)
    {
        using var _ = m.Piece();
        // Three 6-by-6 crates in an L shape, with their offsets leaving a gap of 2 between crates.
        foreach (var (p, q) in new[] { (0, 0), (8, 0), (0, 8) })
            m.Box(x + p, y + q, x + p + 6f, y + q + 6f, 0, 5,
                Materials.Siding(Palette.Crate), Materials.Siding(Palette.Crate.Tone(1.1f)), false);
    }

    // ------------------------------------------------------------- free lot

    static void Construction(Model m, Site s)
    {
        Yard(m, s, Materials.Flat(Dirt));
        // Keeps the frame 7 inside each lot edge, with half-widths capped at 16 across and 14
        // along. For example Hx=20 and Hy=30 give across=13 and along=14.
        float across = Math.Min(s.Hx - 7f, 16f), along = Math.Min(s.Hy - 7f, 14f);
        float x0 = -across, x1 = across, y0 = -along, y1 = along;
        // h0 is the top of the foundation slab, h1 the top of the posts, and post the half-width
        // of each post.
        const float h0 = 2.5f, h1 = 15f, post = 0.9f;
        m.Box(x0, y0, x1, y1, 0, h0, Materials.Flat(Foundation), Materials.Flat(Foundation.Tone(1.08f)), true);
        var mid = (y0 + y1) / 2;
        // Nine posts stand at the corners, the edge midpoints and the centre of the slab.
        foreach (var x in new[] { x0 + post, 0f, x1 - post })
            foreach (var y in new[] { y0 + post, mid, y1 - post })
                m.Box(x - post, y - post, x + post, y + post, h0, h1,
                    Materials.Flat(Timber), Materials.Flat(Timber.Tone(1.1f)), true);
        // Beams across x tie the front and back rows of posts at height h1; the next loop adds
        // beams along y over each post column.
        foreach (var y in new[] { y0 + post, y1 - post })
            m.Box(x0, y - post, x1, y + post, h1, 16.5f, Materials.Flat(Timber), Materials.Flat(Timber.Tone(1.1f)), false);
        foreach (var x in new[] { x0 + post, 0f, x1 - post })
            m.Box(x - post, y0, x + post, y1, h1, 16.5f, Materials.Flat(Timber), Materials.Flat(Timber.Tone(1.1f)), false);
        // A step sits 1.5 inside the lot front and is only built when at least 3 of room lies
        // before the slab. Its far edge is clamped to 0.5 short of the slab. For example Hy=20
        // gives step=-18.5 and y0=-13, so the step spans -18.5 to -15.5.
        var step = -s.Hy + 1.5f;
        if (y0 - step >= 3f && s.Hx >= 8f)
            m.Box(-6f, step, 6f, Math.Min(step + 3f, y0 - 0.5f),
                0, h0, Materials.Flat(Timber.Tone(0.9f)), Materials.Flat(Timber.Tone(1.15f)), false);
    }

    static void House(Model m, Site s)
    {
        Yard(m, s, Lawn(s));
        var wallM = Materials.Siding(s.Pick(HouseWalls)); var roofM = Materials.Shingles(s.Pick(HouseRoofs));
        var door = HomeDoor(s);
        // The variant cycles through four forms: cottage, front gable, ell, and hipped as the
        // default.
        var form = (HouseForm)(s.Variant % 4);
        // Lots with Hx of 24 or more reserve 14 on one side for a garage.
        var garage = s.Hx >= 24f;
        var side = garage ? 14f : 0f;
        // The front setback is 6 + 0.2*Hy, capped at 0.44*Hy. For example Hy=30 gives min(12,
        // 13.2) = 12.
        var hb = Math.Min(6f + s.Hy * 0.2f, s.Hy * 0.44f);
        // The width leaves 3 per side plus the garage strip, capped by 28 + 0.38*Hx. For example
        // Hx=30 with a garage gives min(40, 39.4) = 39.4.
        var wb = Math.Min(2f * s.Hx - 6f - side, 28f + s.Hx * 0.38f);
        var db = Math.Min(2f * s.Hy - hb - 2f, PierAcross + s.Hy * 0.16f);
        if (form == HouseForm.FrontGable) { wb *= 0.85f; }
        var cx = -side / 2; // shifted away from the garage side
        var x0 = cx - wb / 2; var x1 = cx + wb / 2;
        var y0 = -s.Hy + hb; var y1 = y0 + db; var fy = (y0 + y1) / 2;
        var wallH = form == HouseForm.Hipped ? 13f : 11f;
        var facade = Plinth(Materials.Windows(wallM, wallH, Trim, s.Vacant,
                                 14f, DeckRailing, 5f, 7.5f, 4f, 0));
        // A second facade with the door patched at mid-width, used as the third wall face in the
        // material arrays below.
        var facadeLift = Materials.Patch(facade, wb / 2 - 3f, wb / 2 + 3f, 0, 8.5f, door);
        // The ridge height sets the chimney top; the front-gable form replaces it with its own
        // steeper pitch.
        var ridge = wallH + 10f;
        var doorX = wb / 2;

        switch (form)
        {
            case HouseForm.Cottage:
                m.Gable(x0, y0, x1, y1, wallH, PipeWall, roofM, wallM, true, 2f);
                Porch(m, cx - wb * 0.28f, cx + wb * 0.28f, y0, Math.Min(4f, hb - 1), 9f, roofM);
                break;
            case HouseForm.FrontGable:
                ridge = wallH + wb * 0.34f;
                m.Gable(x0, y0, x1, y1, wallH, wb * 0.34f, roofM, wallM, false, 2f);
                Porch(m, x0, x1, y0, Math.Min(4.5f, hb - 1), 9f, roofM);
                doorX = wb * 0.68f;
                break;
            case HouseForm.Ell:
                // The ell pushes the main body back by wy. A wing over the left 45% of the width
                // keeps the front line and runs 30% of the depth past the main body's front.
                var wy = Math.Min(6f, db * 0.3f); var wx = x0 + wb * 0.45f; var by = y0 + wy;
                var facadeTall = Plinth(Materials.Windows(wallM, wallH, Trim, s.Vacant, 14f, DeckRailing, 5f, 7.5f, 4f, 0));
                m.Box(x0, y0, wx, by + db * 0.3f, 0, wallH, facadeTall, (Material?)null, true);
                m.Gable(x0, y0, wx, by + db * 0.3f, wallH, (wx - x0) * 0.42f, roofM, wallM, false, 1.5f);
                m.Gable(x0, by, x1, y1, wallH, PipeWall, roofM, wallM, true, 2f);
                doorX = wb * 0.72f;
                var facadeBack = Materials.Patch(facade, doorX - 3f, doorX + 3f, 0, 8.5f, door);
                // The ell draws its main body here with its own door patch, so the shared block
                // after the switch skips this form.
                m.Box(x0, by, x1, y1, 0, wallH,
                    new[] { facadeBack, facade, facadeLift, facade }, (Material?)null, true);
                // The main body sits wy behind the front setback, so the porch may be as deep as
                // hb + wy - 1, capped at DeckRailing.
                Porch(m, x0 + doorX - 5f, x0 + doorX + 5f, by, Math.Min(DeckRailing, hb + wy - 1), 9, roofM);
                break;
            default: // hipped
                m.Hip(x0, y0, x1, y1, wallH, PipeWall, roofM, 2f);
                // Only houses at least 25 wide get a dormer, centred on the front slope.
                if (wb >= 25f)
                {
                    var dz0 = wallH + 1.5f; var dz1 = dz0 + 5.5f;
                    // The dormer front shows glass, or boards when the lot is vacant.
                    var dormer = Materials.Patch(wallM, 1.5f, 5.5f, 1f, 4.5f,
                        s.Vacant ? Materials.Flat(Palette.Boards) : new Material((u, v) => Materials.Glass(u, v, 4f)));
                    m.Box(cx - DeckRailing, y0 + 2f, cx + DeckRailing, y0 + 8f, dz0, dz1, new[] { dormer, wallM, wallM, wallM }, (Material?)null, false);
                    m.Gable(cx - DeckRailing, y0 + 2f, cx + DeckRailing, y0 + 8f, dz1, 3f,
                        roofM, wallM, false, PipeFlat);
                }
                Porch(m, cx - 5.5f, cx + 5.5f, y0, Math.Min(DeckRailing, hb - 1), 9.5f, roofM);
                break;
        }

        if (form != HouseForm.Ell)
        {
            // The door patch is built after the switch so that the doorX set by a form, such as
            // 0.68 of the width for front gables, takes effect.
            var facadeRoom = Materials.Patch(facade, doorX - 3f, doorX + 3f, 0, 8.5f, door);
            m.Box(x0, y0, x1, y1, 0, wallH, new[] { facadeRoom, facade, facadeLift, facade }, (Material?)null, true);
        }

        // Variants below 2 put the chimney at 27% of the width to the left of centre, and all
        // others to the right. It rises from 3 above the walls to 3 above the ridge.
        var chimney = cx + (s.Variant < 2 ? -1 : 1) * wb * 0.27f;
        m.Box(chimney - 1.5f, fy - 1.5f, chimney + 1.5f, fy + 1.5f,
            wallH + 3f, ridge + 3f, Materials.Brick(Rgb.Hex(9391420)), Materials.Flat(Rgb.Hex(3814193)), false);
        // The front walk runs from the lot front edge to the house front at the door's x.
        m.Ground(x0 + doorX - 1.75f, -s.Hy, x0 + doorX + 1.75f, y0,
                              Materials.Paving(Palette.Walk, 5f), 0.4f);
        if (garage)
        {
            // The garage sits 1 right of the house and 2 behind its front line. Its driveway runs
            // from there to the lot front.
            var gx = x1 + 1f; var gy = y0 + 2f;
            m.Ground(gx + 0.5f, -s.Hy, gx + 11.5f, gy, Materials.Paving(Rgb.Hex(11051930), 8f), 0.4f);
            var gate = Materials.Patch(wallM, 1.5f, 10.5f, 0, 6.5f, Materials.Corrugated(Rgb.Hex(14144454)));
            using (m.Piece())
            {
                m.Box(gx, gy, gx + ParkingAisle, gy + 14f, 0, 8f, new[] { gate, wallM, wallM, wallM }, (Material?)null, true);
                m.Gable(gx, gy, gx + ParkingAisle, gy + 14f, 8f, 4f, roofM, wallM, true, 1f);
            }
            // A car appears on odd variants of occupied lots, and only when the driveway, gy + Hy
            // long, fits a parking aisle.
            if (!s.Vacant && s.Variant % 2 == 1 && gy + s.Hy >= ParkingAisle)
                Car(m, gx + 6f, gy - 6f, s.Pick(CarColors));
        }

        if (!s.Vacant)
        {
            m.Shrub(x0 - 1f, y0 - 1.5f, 2.2f, 2);
            if (form != HouseForm.FrontGable) m.Shrub(x1 - 2, y0 - 1.5f, 2, 6);
            // A front-yard tree appears only when the setback is at least 11. Its side alternates
            // with the variant's parity.
            if (hb >= 11f) m.Tree((s.Variant % 2 == 0 ? -1 : 1) * s.Hx * 0.62f + cx * 0.3f, -s.Hy + 5.5f, 5f, 8f, 7 + s.Variant);
        }

        // The back yard starts 2 behind the house's rear wall.
        BackYard(m, s, y1 + 2f);
    }

    static void Flats(Model m, Site s, int units)
    {
        Yard(m, s, Lawn(s));
        var form = (FlatForm)(s.Variant % 4);
        // Only the flat-roof form uses brick walls; the other three use siding.
        var brick = form == FlatForm.FlatRoof;
        var wall = brick ? s.Pick(Bricks) : s.Pick(FlatWalls);
        var wallM = brick ? Materials.Brick(wall) : Materials.Siding(wall); var roofM = Materials.Shingles(s.Pick(FlatRoofs));
        var hs = Math.Min(5f + s.Hy * 0.18f, s.Hy * 0.4f);
        var ws = Math.Min(2f * s.Hx - 6f, units * 13f + s.Hx * 0.3f);
        var ds = Math.Min(2f * s.Hy - hs - 2f, 22f + s.Hy * 0.1f);
        // Parking is added when at least 8 remains beside the building and at least 14 behind it;
        // the building then shifts 4 to the left.
        var parking = s.Hx - ws / 2 >= 8f && s.Hy - (-s.Hy + hs + ds) >= 14f;
        var st = parking ? -4f : 0f;
        var x0 = st - ws / 2; var x1 = st + ws / 2;
        var y0 = -s.Hy + hs; var y1 = y0 + ds;
        var ym = (y0 + y1) / 2;
        var unitW = ws / units;

        var facade = Plinth(Materials.Windows(wallM, 23f, Trim, s.Vacant, 11.5f, 3f, 5.5f, 7.5f, 4, 0));
        var door = HomeDoor(s);
        var facadeR = facade;
        // Each unit gets a door at its own centre, with patches chained onto one material. For
        // example ws=39 and 3 units give doors at 6.5, 19.5 and 32.5.
        for (var i = 0; i < units; i++)
        { var dx = unitW * (i + 0.5f); facadeR = Materials.Patch(facadeR, dx - 3f, dx + 3f, 0, 8.5f, door); }
        var facadeLift = Materials.Patch(facade, ws / 2 - 3f, ws / 2 + 3f, 0, 8.5f, door);
        m.Box(x0, y0, x1, y1, 0, 23f, new[] { facadeR, facade, facadeLift, facade }, (Material?)null, true);

        switch (form)
        {
            case FlatForm.SideGable: m.Gable(x0, y0, x1, y1, 23f, PipeWall, roofM, wallM, true, 2f); break;
            case FlatForm.Gables:
                m.Gable(x0, y0, x1, y1, 23f, PipeWall, roofM, wallM, true, 2f);
                // Each unit also gets a small cross gable over the front half of the block.
                for (var i = 0; i < units; i++)
                    m.Gable(x0 + unitW * i + 0.5f, y0, x0 + unitW * (i + 1) - 0.5f, ym, 23f, PipeWall, roofM, wallM, false, 0.8f);
                break;
            case FlatForm.Hipped: m.Hip(x0, y0, x1, y1, 23f, 9f, roofM, 2f); break;
            default:
                // The default arm is the flat-roof form: a parapet over gravel plus a trim band
                // from 23 to 24.
                m.Parapet(x0, y0, x1, y1, 23f, wall.Tone(0.85f), Materials.Gravel(Roof), 2f, 1.5f);
                m.Box(x0 - 0.8f, y0 - 0.8f, x1 + 0.8f, y1 + 0.8f, 23f, 24f, Materials.Flat(Trim), (Material?)null, false);
                break;
        }

        // Stoops and porches reach at most 4 forward, and always stay 1 short of the lot front.
        var stoop = Math.Min(4f, hs - 1f);
        if (form == FlatForm.FlatRoof)
        {
            for (var i = 0; i < units; i++)
            { var px = x0 + unitW * (i + 0.5f); m.Box(px - DeckRailing, y0 - stoop, px + DeckRailing, y0, 0, 1.5f,
                Materials.Concrete(Rgb.Hex(10855323), 16f), Materials.Concrete(Rgb.Hex(12433837), 16f), false); }
        }
        else if (form == FlatForm.Gables)
        {
            for (var i = 0; i < units; i++)
            { var px = x0 + unitW * (i + 0.5f); Porch(m, px - 4.5f, px + 4.5f, y0, stoop, 9f, roofM); }
        }
        else Porch(m, x0, x1, y0, stoop, 9.5f, roofM);

        for (var i = 0; i < units; i++)
        {
            var px = x0 + unitW * (i + 0.5f);
            // Each unit gets its own walk from the lot front edge to the foot of its stoop.
            m.Ground(px - 1.5f, -s.Hy, px + 1.5f, y0 - stoop, Materials.Paving(Palette.Walk, 5f), 0.4f);
        }

        var back = y1 + 2f;
        if (parking)
        {
            var lot = Materials.Paving(Rgb.Hex(11051930), 8f);
            // The parking forms an L: a strip right of the building from the lot front to 13 past
            // the rear, plus a strip across the back.
            m.Ground(x1 + 1.5f, -s.Hy, x1 + 10.5f, y1 + 13f, lot, 0.4f);
            m.Ground(x0, y1 + 1f, x1 + 1.5f, y1 + 13f, lot, 0.4f);
            if (!s.Vacant)
            {
                Car(m, x1 - 5f, y1 + 7f, s.Pick(CarColors));
                // Blocks with more than two units get a second car, using the next colour in the
                // list after the picked one.
                if (units > 2) Car(m, x1 - 19f, y1 + 7f, Rgb.Hex(CarColors[(s.Variant + 1) % CarColors.Length]));
            }
            // The back yard starts past the rear parking strip rather than 2 behind the building.
            back = y1 + 15f;
        }
        BackYard(m, s, back);
    }
}
