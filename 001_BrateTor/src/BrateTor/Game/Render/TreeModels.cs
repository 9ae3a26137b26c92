using System.Numerics;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>Procedural trees: five species, four sizes, a few variants each, built from the same
/// pieces as the buildings.</summary>
public static class TreeModels
{
    /// <summary>How a finished tree stands on its tile: the simulated spot, species, size index,
    /// and which of its three proportion profiles.</summary>
    public readonly record struct Standing(Vector2 At, Species Species, int Size, int Variant);

    // Tree sizes, scaled against a full-grown 1.0 tree.
    public static readonly float[] Sizes = [0.35f, 0.6f, 0.8f, 1f];
    public const int Variants = 3;
    private static readonly Species[] MixedSpecies = [Species.Pine, Species.Oak, Species.Birch, Species.Poplar];
    public const int Slots = 7;
    private const float LastStart = 0.5f;

    public static readonly Rgb PineLeaf = Rgb.Hex(0x2C5A3C), OakLeaf = Rgb.Hex(0x3B6A2C),
        BirchLeaf = Rgb.Hex(0x86B04E), PoplarLeaf = Rgb.Hex(0x4C8538);
    // Young trees lean toward this fresh green (see Leaves): the smaller the tree, the paler.
    private static readonly Rgb Fresh = Rgb.Hex(0x8CC25A);
    public static readonly Rgb PalmLeaf = Rgb.Hex(0x6A9A3A);
    private static readonly Rgb Bark = Rgb.Hex(0x4E3A2A), BirchBark = Rgb.Hex(0xE4E0D4),
        PalmBark = Rgb.Hex(0x8C7552);
    // Faint ground shadow (an ambient-occlusion contact term) reaches this far from a trunk.
    private const float ShadowReach = 30, FaintShadow = 0.02f;

    /// <summary>The tree rendered with its ground shadow underneath, cropped to what shows.</summary>
    public static ModelRenderer.Result Render(Species species, int size, int variant, float yaw)
    {
        // Sizes is indexed by size, so only 0..3 are valid here.
        Model model = Tree(species, Sizes[size], variant);
        // A white plane 60 m square under the tree; the shadow is read back from how much the
        // renderer darkens it.
        model.Ground(-30, -30, ShadowReach, ShadowReach, Materials.Flat(new Rgb(255, 255, 255)));
        // Tree and ground render as separate passes so the shadow can become alpha-only and sit
        // under the tree.
        var standing = ModelRenderer.Render(model, yaw, ModelPart.Standing);
        var ground = ModelRenderer.Render(model, yaw, ModelPart.Ground);
        // Brightest red on the ground pass, at least 1, so the divide below never hits zero and
        // the brightest ground maps to no shadow.
        float darkest = 1;
        for (int i = 0; i < ground.Pixels.Length; i += 4)
            darkest = Math.Max(darkest, ground.Pixels[i]);
        // Bounds are inclusive and in the offset space both passes share; while x0 > x1 nothing
        // has been grown yet.
        int x0 = int.MaxValue, y0 = int.MaxValue, x1 = int.MinValue, y1 = int.MinValue;
        void Grow(int sx, int sy)
        {
            x0 = Math.Min(x0, sx); y0 = Math.Min(y0, sy);
            x1 = Math.Max(x1, sx); y1 = Math.Max(y1, sy);
        }
        float[] shadow = new float[ground.Width * ground.Height];
        for (int sy = 0; sy < ground.Height; sy++)
            for (int sx = 0; sx < ground.Width; sx++)
            {
                int i = sy * ground.Width + sx;
                if (ground.Pixels[i * 4 + 3] == 0)
                    continue;
                // Red 204 against a brightest of 255 gives alpha 0.2.
                float alpha = 1 - ground.Pixels[i * 4] / darkest;
                // Dropped pixels also stay out of the bounds, so they never widen the crop.
                if (alpha < FaintShadow)
                    continue; // nobody wants a wide field of 2% shadow
                shadow[i] = alpha;
                Grow(sx + ground.OffsetX, sy + ground.OffsetY);
            }
        // Opaque tree pixels widen the bounds too, since a crown can reach past its shadow.
        for (int sy = 0; sy < standing.Height; sy++)
            for (int sx = 0; sx < standing.Width; sx++)
            {
                if (standing.Pixels[(sy * standing.Width + sx) * 4 + 3] != 0)
                    Grow(sx + standing.OffsetX, sy + standing.OffsetY);
            }
        // Nothing visible gives a single transparent pixel rather than an empty image.
        if (x0 > x1)
            return new ModelRenderer.Result([0, 0, 0, 0], 1, 1, 0, 0);
        int w = x1 - x0 + 1, h = y1 - y0 + 1;
        byte[] pixels = new byte[w * h * 4];
        // Shadow goes in first and the tree is copied over it afterwards, so where they overlap
        // the tree shows.
        for (int sy = 0; sy < ground.Height; sy++)
            for (int sx = 0; sx < ground.Width; sx++)
            {
                float alpha = shadow[sy * ground.Width + sx];
                if (alpha == 0)
                    continue;
                // Each pass shifts from its own offset into the cropped image, whose corner is
                // (x0, y0).
                int p = ((sy + ground.OffsetY - y0) * w + sx + ground.OffsetX - x0) * 4;
                pixels[p + 3] = (byte)Math.Clamp(alpha * 255, 0, 255); // pure black, alpha only
            }
        for (int sy = 0; sy < standing.Height; sy++)
            for (int sx = 0; sx < standing.Width; sx++)
            {
                int s = (sy * standing.Width + sx) * 4;
                if (standing.Pixels[s + 3] == 0)
                    continue;
                int p = ((sy + standing.OffsetY - y0) * w + sx + standing.OffsetX - x0) * 4;
                // All four channels are copied, replacing any shadow beneath.
                Array.Copy(standing.Pixels, s, pixels, p, 4);
            }
        return new ModelRenderer.Result(pixels, w, h, x0, y0);
    }

    /// <summary>The tree as geometry in map meters around its own foot. Same vocabulary as the
    /// buildings: boxes, cones, blobs.</summary>
    public static Model Tree(Species species, float size, int variant)
    {
        var m = new Model();
        Add(m, species, 0, 0, size, variant);
        return m;
    }

    /// <summary>One tree's geometry at an offset, for merging several into a single model. The
    /// size is clamped; unknown species fall back to an oak.</summary>
    public static void Add(Model m, Species species, float x, float y, float size, int variant)
    {
        // Every entry of Sizes lies inside this range, so the clamp only touches callers passing
        // their own size.
        size = Math.Clamp(size, 0.15f, 1.2f);
        switch (species)
        {
            case Species.Pine: Pine(m, x, y, size, variant); break;
            case Species.Oak: Oak(m, x, y, size, variant); break;
            case Species.Birch: BirchTree(m, x, y, size, variant); break;
            case Species.Poplar: Poplar(m, x, y, size, variant); break;
            case Species.Palm: Palm(m, x, y, size, variant); break;
            default: Oak(m, x, y, size, variant); break;
        }
    }

    // Gentle per-variant surface noise: same hue, not the same painting.
    private static float Hash(int variant, int salt) => Materials.Noise(variant * 7 + 3, salt * 13 + 1, 91);
    /// <summary>
    /// Hash 0.75 with spread 0.1 gives a factor of 1.05; a hash in 0..1 keeps it within 1 ± spread.
    /// </summary>
    private static float Vary(int variant, int salt, float spread) => 1 + (Hash(variant, salt) * 2 - 1) * spread;
    /// <summary>The tree's sap pushes up the tall ones: small trees read fresh-young overall, big
    /// ones fade back toward the full leaf color.</summary>
    private static Rgb Leaves(Rgb full, float size) => full.Mix(Fresh, Math.Clamp((1 - size) * 0.55f, 0, 0.4f));
    /// <summary>Foliage chunks: seeded by 1.6 x 1.6 m cell at slot-and-variant-dependent tone.</summary>
    private static Material Foliage(Rgb c, int seed) => new(
        (u, v) => c.Tone(0.9f + Materials.Noise(MathF.Floor(u / 1.6f), MathF.Floor(v / 1.6f), seed) * 0.2f));
    /// <summary>
    /// Bark cells of 1.2 by 1.4 m turn dark where the noise passes 0.78, giving patchy bark.
    /// </summary>
    private static Material Birch() => new(
        (u, v) => Materials.Noise(MathF.Floor(u / 1.2f), MathF.Floor(v / 1.4f), 17) > 0.78f ? Rgb.Hex(0x3A3631) : BirchBark);

    /// <summary>
    /// A box 2r across centred on (x, y), from the ground up to h.
    /// </summary>
    private static void Trunk(Model m, float x, float y, float r, float h, Material bark)
        => m.Box(x - r, y - r, x + r, y + r, 0, h, bark);

    private static void Pine(Model m, float x, float y, float size, int variant)
    {
        // S scales the whole tree per variant; prop only widens or narrows the tiers.
        float S = size * Vary(variant, 1, 0.1f), prop = Vary(variant, 2, 0.12f);
        Rgb leaf = Leaves(PineLeaf, size);
        float low = 2.5f * S, high = 22 * S, baseR = 5.6f * S * prop;
        // The trunk stops thinning below S 0.5 so saplings keep a visible trunk.
        Trunk(m, x, y, 0.7f * Math.Max(S, 0.5f), low + 2, Materials.Flat(Bark));
        // Tiers from the bottom up, each narrower than the last.
        int tiers = size < 0.45f ? 2 : size < 0.75f ? 3 : 4;
        // Tier count follows size, not S, so every variant of one size gets the same count: 0.35
        // gets 2, 0.6 gets 3, larger sizes 4. With S 1 and four tiers, tier 0 spans 2.5 to 12.25
        // m.
        for (int t = 0; t < tiers; t++)
        {
            float f = (float)t / tiers;
            float top = low + (high - low) * f * 0.78f, mid = top + (high - low) * (0.5f - 0.12f * f);
            float r = baseR * (1 - f * 0.62f);
            // The turn shifts with tier and variant so the seven facets of stacked tiers don't
            // line up.
            Cone(m, x, y, r, top, Math.Min(mid, high), Foliage(leaf.Tone(1 + 0.03f * t), variant + t), 7, t * 0.45f + variant);
        }
        m.Canopies.Add((new Vector3(x, y, low + (high - low) * 0.35f), baseR * 0.8f));
    }

    /// <summary>A cone: an n-gon ring of radius r at z0, fanned to an apex at z1.</summary>
    private static void Cone(Model m, float x, float y, float r, float z0, float z1, Material material, int sides, float turn)
    {
        var apex = new Vector3(x, y, z1);
        // Only the sloped sides are added; the ring gets no base cap.
        for (int s = 0; s < sides; s++)
        {
            float a0 = MathF.Tau * s / sides + turn, a1 = MathF.Tau * (s + 1) / sides + turn;
            m.Poly(material,
                new Vector3(x + r * MathF.Cos(a0), y + r * MathF.Sin(a0), z0),
                new Vector3(x + r * MathF.Cos(a1), y + r * MathF.Sin(a1), z0), apex);
        }
    }

    private static void Oak(Model m, float x, float y, float size, int variant)
    {
        float S = size * Vary(variant, 1, 0.1f), prop = Vary(variant, 2, 0.12f);
        Rgb leaf = Leaves(OakLeaf, size);
        float trunk = 6 * S, r = 7.2f * S * prop;
        // The trunk reaches half the crown radius into the crown.
        Trunk(m, x, y, 1.1f * Math.Max(S, 0.5f), trunk + r * 0.5f, Materials.Flat(Bark));
        var foot = new Vector2(x, y);
        float turn = Hash(variant, 3) * MathF.Tau;
        // Seeds run from variant * 5 to variant * 5 + 3, below the next variant's start, so no two
        // variants share one.
        m.Blobs.Add(new Model.Blob(new Vector3(x, y, trunk + r * 0.8f), r, r * 0.82f, leaf, variant * 5, foot));
        // Of the listed sizes only 0.35 falls under 0.45 and gets a single lump.
        int lumps = size < 0.45f ? 1 : 3;
        for (int i = 0; i < lumps; i++)
        {
            float a = turn + MathF.Tau * i / lumps, fr = r * (0.58f + 0.1f * Hash(variant, 10 + i));
            // Lumps spread less along y (0.45 r) than along x (0.55 r), an oval ring.
            m.Blobs.Add(new Model.Blob(new Vector3(x + MathF.Cos(a) * r * 0.55f, y + MathF.Sin(a) * r * 0.45f,
                trunk + r * (0.55f + 0.3f * Hash(variant, 20 + i))), fr, fr * 0.85f, leaf.Tone(0.94f + 0.08f * i / lumps), variant * 5 + i + 1, foot));
        }
        m.Canopies.Add((new Vector3(x, y, trunk + r * 0.75f), r * 0.85f));
    }

    private static void BirchTree(Model m, float x, float y, float size, int variant)
    {
        float S = size * Vary(variant, 1, 0.1f);
        Rgb leaf = Leaves(BirchLeaf, size);
        float low = 7 * S, top = 4.2f * S, sway = (Hash(variant, 4) - 0.5f) * 2 * S;
        // The birch trunk stops thinning below S 0.6.
        Trunk(m, x, y, 0.55f * Math.Max(S, 0.6f), low + top * 2, Birch());
        var foot = new Vector2(x, y);
        float turn = Hash(variant, 3) * MathF.Tau;
        m.Blobs.Add(new Model.Blob((new Vector3(x + sway * 0.5f, y, low + top * 1.3f)), top * 0.95f, top * 1.25f, leaf, variant * 7, foot));
        int lumps = size < 0.45f ? 2 : 4;
        for (int i = 0; i < lumps; i++)
        {
            float a = turn + MathF.Tau * i / lumps, y0 = low + top * (0.7f + 1.3f * i / lumps);
            // Each lump shifts by sway in proportion to its height over low + 3 top, so the crown
            // leans more toward its top.
            m.Blobs.Add(new Model.Blob(new Vector3(x + sway * y0 / (low + 3 * top) + MathF.Cos(a) * top * 0.6f, y + MathF.Sin(a) * top * 0.5f, y0),
                top * 0.6f, top * 0.62f, leaf.Tone(0.95f + 0.1f * Hash(variant, 60 + i)), variant * 7 + i + 1, foot));
        }
        m.Canopies.Add((new Vector3(x, y, low + top * 1.2f), top * 0.9f));
    }

    private static void Poplar(Model m, float x, float y, float size, int variant)
    {
        float S = size * Vary(variant, 1, 0.1f);
        Rgb leaf = Leaves(PoplarLeaf, size);
        float low = 3 * S, high = 28 * S * Vary(variant, 2, 0.08f), r = 2.9f * S * Vary(variant, 3, 0.1f);
        Trunk(m, x, y, 0.7f * Math.Max(S, 0.5f), low + 3, Materials.Flat(Bark));
        var foot = new Vector2(x, y);
        // Four lumps at every size.
        int lumps = 4;
        for (int i = 0; i < lumps; i++)
        {
            // Width peaks near f 0.3: the lumps at f 0.125, 0.375, 0.625 and 0.875 get about 0.96,
            // 1.02, 0.85 and 0.62 of r.
            float f = (i + 0.5f) / lumps, fr = r * (1.05f - 0.55f * MathF.Pow(Math.Abs(f - 0.3f) / 0.7f, 1.3f));
            float z = low + (high - low) * f;
            m.Blobs.Add(new Model.Blob(new Vector3(x, y, z), fr, (high - low) / lumps * 0.85f,
                leaf.Tone(1 + 0.02f * i), variant * 11 + i, foot));
        }
        m.Canopies.Add((new Vector3(x, y, (low + high) * 0.45f), r));
    }

    private static void Palm(Model m, float x, float y, float size, int variant)
    {
        float S = size * Vary(variant, 1, 0.08f);
        Rgb leaf = Leaves(PalmLeaf, size);
        float trunk = 20 * S, lean = Hash(variant, 2) * MathF.Tau;
        float reach = 4.5f * S * (0.6f + 0.4f * Hash(variant, 3));
        var away = new Vector2(MathF.Cos(lean), MathF.Sin(lean));
        // Curved log: six stacked boxes climbing while the path pushes away, a hair wider at
        // the foot so the bole flares.
        var foot = new Vector2(x, y);
        // Offset grows with the square of the climb fraction, so the trunk bends more near the top
        // and ends reach away from the foot.
        for (int i = 0; i < 6; i++)
        {
            float a = i / 6f, b = (i + 1f) / 6;
            var ga = new Vector2(x, y) + away * reach * a * a;
            var gb = new Vector2(x, y) + away * reach * b * b;
            var center = (ga + gb) / 2;
            // Half width tapers to 0.79 of the foot's on the top segment.
            float half = 0.85f * Math.Max(S, 0.5f) * (1 - 0.25f * a);
            // Each box runs 0.3 m past the next one's bottom so the segments leave no gap.
            m.Box(center.X - half, center.Y - half, center.X + half, center.Y + half,
                trunk * a, trunk * b + 0.3f, Materials.Flat(PalmBark.Tone(i % 2 == 0 ? 1 : 0.88f)));
            // After the loop foot holds the top of the last segment, where the hub goes.
            foot = gb;
        }
        // Fronds fan out from a hub right over the bent trunk top, drooping at the ends.
        var hub = new Vector3(foot, trunk);
        int fronds = 7;
        float len = 8.5f * S, a0 = Hash(variant, 5) * MathF.Tau;
        for (int i = 0; i < fronds; i++)
        {
            // Evenly spaced fronds, each with up to ±0.2 rad of jitter.
            float a = a0 + MathF.Tau * i / fronds + (Hash(variant, 30 + i) - 0.5f) * 0.4f;
            var dir = new Vector3(MathF.Cos(a), MathF.Sin(a), 0);
            var side = new Vector3(-dir.Y, dir.X, 0) * 1.6f * S;
            float flen = len * (0.8f + 0.3f * Hash(variant, 40 + i));
            // The mid point rises 1.8 S and the tip drops 3.5 S for the droop; each frond is two
            // triangles meeting at a width of 3.2 S.
            var tip = hub + dir * flen + new Vector3(0, 0, -3.5f * S);
            var mid = hub + dir * (flen * 0.5f) + new Vector3(0, 0, 1.8f * S);
            Material card = Foliage(leaf.Tone(0.92f + 0.12f * Hash(variant, 50 + i)), variant + i);
            m.Faces.Add(new Model.Face([hub, mid + side, mid - side], card, true));
            m.Faces.Add(new Model.Face([mid - side, mid + side, tip], card, true));
        }
        m.Blobs.Add(new Model.Blob(hub + new Vector3(0, 0, 0.4f), 1.4f * S, 1.3f * S, PalmBark.Tone(0.8f), variant, new Vector2(x, y)));
        m.Canopies.Add((hub, len * 0.5f));
    }

    /// <summary>The trees standing on map tile <paramref name="i"/>.</summary>
    public static List<Standing> On(Map map, int i)
    {
        // Capacity of Slots, the number of spots a tile offers.
        var list = new List<Standing>(Slots);
        On(map, i, list);
        return list;
    }

    /// <summary>
    /// Fills <paramref name="into"/> with the trees standing on map tile <paramref name="i"/>. The
    /// tile's cap sets how many slots hold a tree, up to <see cref="Slots"/> at the densest; its
    /// growth (Trees against TreeCap) raises them in turn, slot 0 first and the last starting at
    /// <see cref="LastStart"/> of the way, each through the four sizes. A mixed stand picks a
    /// species per slot; the same tile and slot always give the same tree.
    /// </summary>
    public static void On(Map map, int i, List<Standing> into)
    {
        into.Clear();
        var kind = (Species)map.TreeKind[i];
        int cap = map.TreeCap[i];
        if (kind == Species.None || cap == 0) return;
        int tx = i % map.Width, ty = i / map.Width;
        int count = Math.Clamp((int)MathF.Round(Slots * cap / 255f), 1, Slots);
        float grown = Math.Clamp(map.Trees[i] / (float)cap, 0f, 1f);
        for (int slot = 0; slot < count; slot++)
        {
            float start = count == 1 ? 0 : LastStart * slot / (count - 1);
            float size = (grown - start) / (1 - start);
            if (size <= 0) continue;
            int sizeIndex = Math.Clamp((int)MathF.Ceiling(size * Sizes.Length) - 1, 0, Sizes.Length - 1);
            int variant = Math.Min(Variants - 1, (int)(Materials.Noise(tx * 3 + slot, ty * 11 - slot, 9) * Variants));
            var species = kind == Species.Mixed
                ? MixedSpecies[Math.Min(MixedSpecies.Length - 1, (int)(Materials.Noise(tx * 13 - slot, ty * 7 + slot, 10) * MixedSpecies.Length))]
                : kind;
            into.Add(new Standing(Spot(tx, ty, slot), species, sizeIndex, variant));
        }
    }

    /// <summary>Where a tile's trees stand, slot by slot 0..<see cref="Slots"/>. Slot 0 sits at the
    /// tile's centre; the rest ring it 6 to 13 m out at golden-angle steps, each nudged a little.
    /// The same tile and slot always give the same spot. (x, y) in map meters.</summary>
    public static Vector2 Spot(int tx, int ty, int slot)
    {
        // 2.39996 rad is the golden angle; the per-tile noise term turns the whole pattern per
        // tile.
        float angle = slot * 2.39996f + Materials.Noise(tx, ty, 5) * MathF.Tau;
        // Slot 0 stays at the centre.
        float ring = slot == 0 ? 0 : 6 + 7 * Materials.Noise(tx * 7 + slot, ty * 3 - slot, 6);
        // With noise in 0..1 each nudge spans ±3 m.
        float nudge = (Materials.Noise(tx * 5 + slot, ty, 7) - 0.5f) * 6;
        float nudgeY = (Materials.Noise(tx, ty * 5 + slot, 8) - 0.5f) * 6;
        // Tiles are 32 m, so tile (2, 1) centres at (80, 48).
        return new Vector2(tx * 32 + 16 + MathF.Cos(angle) * ring + nudge, ty * 32 + 16 + MathF.Sin(angle) * ring + nudgeY);
    }
}
