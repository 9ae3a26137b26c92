using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

// The key's pictures: a look at the front of a building on a green lot, the render trimmed to what it covers and
// shrunk to a small fixed square. Nothing here is a Godot class, so the key is built and tested without running the game.
public static class KeyPictures
{
    public const int Side = 50;      // the square a picture is shrunk into
    public const int EntrySide = 24; // a ledger entry's picture

    private const float Tile = 32f;       // the in-game world scale: one tile, in pixels
    private const float FrameRoom = 0.9f; // the cut square's share of the render's bounds
    public const float FrontYaw = 202.5f;
    private const float FrameCorner = 4f; // a corner's radius, in pixels, after the shrink

    // a building's picture: a FrontYaw look at its model
    public static Picture Of(BuildingKind kind, int side = Side)
    {
        // First throws if the catalog has no spec for `kind`.
        var spec = Catalog.Default.First(s => s.Kind == kind);
        // These are half the footprint in pixels. A footprint 3 tiles wide gives px = 48.
        float px = spec.W * Tile / 2f, py = spec.H * Tile / 2f;
        var full = kind switch
        {
            BuildingKind.BrateTor => LotModels.BrateTor(px, py),
            BuildingKind.School => LotModels.School(px, py),
            BuildingKind.MayorsHouse => LotModels.MayorsHouse(px, py),

            BuildingKind.CoalPlant => LotModels.CoalPlant(px, py),
            BuildingKind.Clinic => LotModels.Clinic(px, py),
            BuildingKind.Police => LotModels.Police(px, py),
            BuildingKind.Fire => LotModels.FireStation(px, py, 3),
            BuildingKind.WaterTower => LotModels.WaterTower(px, py),
            BuildingKind.Station => LotModels.Station(px, py),
            BuildingKind.Depot => LotModels.Depot(px, py),

            BuildingKind.Gym => LotModels.Gym(px, py, 0),
            BuildingKind.IceRink => LotModels.Rink(px, py, 0),
            BuildingKind.BasketballCourt => LotModels.Court(px, py, 0),
            BuildingKind.TennisCourts => LotModels.Tennis(px, py, 0),
            BuildingKind.BaseballField => LotModels.Ballfield(px, py, 0),
            BuildingKind.Plaza => LotModels.Plaza(px, py),
            BuildingKind.SoccerPitch => LotModels.Soccer(px, py, 0),
            BuildingKind.FootballField => LotModels.Football(px, py, 0),
            BuildingKind.Skatepark => LotModels.Skatepark(px, py, 0),
            BuildingKind.CommunityPool => LotModels.Pool(px, py, 0),
            BuildingKind.SplashPad => LotModels.SplashPad(px, py, 0),
            BuildingKind.TrailHead => LotModels.TrailHead(px, py, 4, 0, 0),

            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "parks have their own pictures")
        };
        // the grounds are framed by their whole render
        bool standing = kind is not (BuildingKind.IceRink or BuildingKind.BasketballCourt or BuildingKind.TennisCourts or
            BuildingKind.BaseballField or BuildingKind.Plaza or BuildingKind.SoccerPitch or BuildingKind.FootballField or
            BuildingKind.Skatepark or BuildingKind.CommunityPool or BuildingKind.SplashPad or BuildingKind.TrailHead);
        // the school's own body
        if (kind == BuildingKind.School) return Framed(full, side, SchoolAlone, standing);
        // the BrateTor's own body
        if (kind == BuildingKind.BrateTor)
            return Framed(full, side, p => Math.Abs(p.X) <= 45f && p.Y >= -28f &&
                (Math.Abs(p.X) <= 26f || p.Y >= -7.5f), standing);
        if (kind == BuildingKind.MayorsHouse) // the house itself
            return Framed(full, side, p => p.X <= 22f && p.Y >= -28f &&
                p.Y <= 9.5f, standing);
        // Grounds are framed by their whole render, ground faces included. Standing buildings are
        // framed by their faces off the ground.
        return Framed(full, side, standing: standing);
    }

    // a tile's site, in the shape its building will have, on its ground
    public static Picture OfSite(SiteKind kind, int side = Side)
    {
        // A site is drawn on a square of SiteSize tiles.
        float px = Tuning.Default.SiteSize * Tile / 2f;
        return Framed(LotModels.SiteBuilding(kind, px, px, Ground.Plain), side);
    }

    // a lot's picture from the front yaw, in the posture its state draws it in: frontage is the row along the street
    public static Picture OfLot(Zone zone, HomeType type, float hx, float hy, int variant,
        LotState state, Ground ground, int frontage, int side = Side, Wealth level = default)
    {
        // A lot still being built is framed by its whole render, ground included.
        return Framed(LotModels.Build(zone, type, hx, hy, variant, state, ground, frontage, level), side,
            standing: state != LotState.Building);
    }

    // a density's picture, null for a density that has none
    public static Picture? OfDensity(Zone zone, Density density, int side = Side)
    {
        (HomeType type, int tw, int th, int variant)? pick = zone switch
        {
            Zone.Housing when density == Density.Single => (HomeType.House, 1, 2, 0),
            Zone.Housing when density == Density.Multi => (HomeType.Rowhouses, 2, 2, 1),
            Zone.Housing when density == Density.WalkUp => (HomeType.WalkUp, 2, 2, 0),
            Zone.Housing when density == Density.Tower => (HomeType.HighRise, 2, 2, 0),

            Zone.Extraction when density == Density.Single => (HomeType.None, 1, 1, 0),

            Zone.Retail when density == Density.Single => (HomeType.None, 2, 2, 0),
            Zone.Retail when density == Density.Multi => (HomeType.None, 2, 3, 0),
            Zone.Retail when density == Density.WalkUp => (HomeType.None, 3, 3, 0),

            Zone.Manufacturing when density == Density.Single => (HomeType.None, 2, 2, 0),
            Zone.Manufacturing when density == Density.Multi => (HomeType.None, 2, 2, 0),

            _ => null
        };
        // The frontage is the lot's width in tiles, so the street row runs along tw.
        return pick is { } p ? OfLot(zone, p.type, p.tw * Tile / 2f, p.th * Tile / 2f, p.variant,
            LotState.InUse, Ground.Plain, p.tw, side) : null;
    }

    // the bulldozer's portrait
    public static Picture Bulldozer(int side = Side) => Framed(LotModels.Bulldozer(), side);

    // a park building's portrait, from its own model
    public static Picture Park(Model model, int side = Side) => Framed(model, side, standing: false);

    // a key of trees: a mixed group, or three of one species
    public static Picture Trees(Species species, int side = Side)
    {
        var model = new Model();
        var trees = species == Species.Mixed ? new[] { (Species.Pine, 9f, 9f), (Species.Poplar, -9f, 3f), (Species.Oak, 10f, -6f), (Species.Birch, -6f, -10f) }
            : new[] { (species, -11f, 8f), (species, 12f, 4f), (species, 0f, -11f) };
        // The variant is always in 0 to 3, because of the mask. For x = 9 and z = 9 it is 18 & 3 =
        // 2. For x = -9 and z = 3 it is -6 & 3 = 2.
        foreach (var (s, x, z) in trees) TreeModels.Add(model, s, x, z, 1.2f, ((int)(x + z)) & 3);
        return Framed(model, side, standing: false);
    }

    // the school's body alone, and its awning's pillars
    private static bool SchoolAlone(Vector3 p) =>
        (Math.Abs(p.X) <= 45f && p.Y >= -29f && (p.Y <= 25f || Math.Abs(p.X) <= 20f)) || // the body and the steps
        p.X >= -23f && p.X <= -15f; // the awning's pillars

    // a model's picture: rendered at FrontYaw, cut to a square around what it covers (when standing, only the faces
    // off the ground that `keep` passes count), laid on grass, shrunk and rounded at the corners
    public static Picture Framed(Model model, int side = 50, Func<Vector3, bool>? keep = null, bool standing = true)
    {
        var render = ModelRenderer.Render(model, FrontYaw, ModelPart.All);
        var main = render;
        if (standing)
        {
            var bare = new Model();
            // Ground faces never count in the bounds, and `keep` must pass every point of a face
            // for that face to count.
            bare.Faces.AddRange(model.Faces.Where(f => !f.OnGround && (keep == null || f.Points.All(keep))));
            main = ModelRenderer.Render(bare, FrontYaw, ModelPart.All);
        }
        int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
        // Only pixels with alpha above 32 count toward the bounds, so faint edges do not widen the
        // cut.
        for (int y = 0; y < main.Height; y++) for (int x = 0; x < main.Width; x++)
            if (main.Pixels[(y * main.Width + x) * 4 + 3] > 32)
            {
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            }
        // The bare render can have its own size and offset, so its bounds are moved into the full
        // render's pixel space before they are used to cut the full render.
        int mx = main.OffsetX - render.OffsetX, my = main.OffsetY - render.OffsetY;
        float cx = (minX + maxX + 1) / 2f + mx, cy = (minY + maxY + 1) / 2f + my;
        // The cut is a square on the longer side of the bounds, trimmed to FrameRoom. Bounds of 80
        // by 60 give a square of 72, centred on the bounds.
        int w = (int)MathF.Ceiling(Math.Max(maxX - minX + 1, maxY - minY + 1) * FrameRoom);
        int ox = (int)MathF.Round(cx - w / 2f), oy = (int)MathF.Round(cy - w / 2f);
        var grass = Materials.Grass(Palette.Lawn, 0);
        var pixels = new byte[w * w * 4];
        for (int y = 0; y < w; y++) for (int x = 0; x < w; x++)
        {
            int i = ox + x, j = oy + y;
            int o = (y * w + x) * 4;
            var map = grass(i, j);
            float a = 0f;
            var over = map;
            // Parts of the square that fall outside the render keep alpha 0 and show only grass.
            if (i >= 0 && j >= 0 && i < render.Width && j < render.Height)
            {
                int p = (j * render.Width + i) * 4;
                a = render.Pixels[p + 3] / 255f;
                over = new(render.Pixels[p], render.Pixels[p + 1], render.Pixels[p + 2]);
            }
            var rgb = map.Mix(over, a);
            pixels[o] = (byte)Math.Clamp(rgb.R, 0, 255);
            pixels[o + 1] = (byte)Math.Clamp(rgb.G, 0, 255);
            pixels[o + 2] = (byte)Math.Clamp(rgb.B, 0, 255);
            // Every cut pixel is opaque here. Only RoundCorners makes any of it transparent again.
            pixels[o + 3] = 255;
        }
        var picture = Shrink(pixels, w, w, side);
        RoundCorners(picture);
        return picture;
    }

    // corners rounded to FrameCorner px, with an anti-aliased edge
    public static void RoundCorners(Picture picture)
    {
        int w = picture.Width, h = picture.Height;
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
        {
            float px = x + 0.5f, py = y + 0.5f;
            // dx and dy are zero except within FrameCorner of a corner, so only the four corners
            // change.
            float dx = Math.Max(0, Math.Max(FrameCorner - px, px - (w - FrameCorner)));
            float dy = Math.Max(0, Math.Max(FrameCorner - py, py - (h - FrameCorner)));
            // At the corner pixel (0,0), dx and dy are both 3.5, the distance is about 4.95, and
            // cover clamps to 0. About one pixel inside the arc, cover reaches 1.
            float cover = Math.Clamp(FrameCorner - MathF.Sqrt(dx * dx + dy * dy) + 0.5f, 0f, 1f);
            int i = (y * w + x) * 4 + 3;
            // Only alpha is scaled. The colour bytes are left as they are.
            picture.Pixels[i] = (byte)(picture.Pixels[i] * cover);
        }
    }

    // the render shrunk: each pixel's colour is carried at its alpha, so an edge fades the colour underneath rather than to black
    public static Picture Shrink(byte[] pixels, int width, int height, int side)
    {
        // The scale is capped at 1, so a render smaller than `side` is never enlarged. A 72-pixel
        // square shrunk to 50 gives a scale of 0.694.
        float scale = Math.Min(1f, (float)side / Math.Max(width, height));
        int w = Math.Max(1, (int)MathF.Round(width * scale)), h = Math.Max(1, (int)MathF.Round(height * scale));
        var sum = new double[w * h * 5];
        for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
        {
            int i = (y * width + x) * 4;
            double a = pixels[i + 3] / 255.0;
            // Each source pixel falls wholly into the one output cell that holds its centre. There
            // is no blending across cells.
            int cell = ((int)((y + 0.5f) * h / height) * w + (int)((x + 0.5f) * w / width)) * 5;
            sum[cell] += pixels[i] * a;
            sum[cell + 1] += pixels[i + 1] * a;
            sum[cell + 2] += pixels[i + 2] * a;
            sum[cell + 3] += a;
            sum[cell + 4]++;
        }
        var result = new byte[w * h * 4];
        for (int c = 0; c < w * h; c++)
        {
            double a = sum[c * 5 + 3], n = sum[c * 5 + 4];
            if (a <= 0 || n <= 0) continue;
            // Colour is divided by the summed alpha, which undoes the weighting. A cell with no
            // alpha stays transparent black.
            for (int k = 0; k < 3; k++) result[c * 4 + k] = (byte)Math.Clamp(Math.Round(sum[c * 5 + k] / a), 0, 255);
            // Output alpha is the mean alpha of the source pixels in the cell.
            result[c * 4 + 3] = (byte)Math.Clamp(Math.Round(a / n * 255), 0, 255);
        }
        return new(result, w, h);
    }

    /// <summary>
    /// Pixels are RGBA, 4 bytes each, in rows from the top.
    /// </summary>
    public readonly record struct Picture(byte[] Pixels, int Width, int Height);
}
