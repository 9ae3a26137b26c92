using System;

namespace BrateTor.Game.Render;

/// <summary>
/// Ground colours for worked lots, one 32-pixel tile at a time: crop rows, fallow farm soil,
/// cut and regrowing camp ground, a mine's worked floor, and the stepped walls of a pit.
/// </summary>
public static class SiteGround
{
    private const int Size = 32;
    /// <summary>The bench's shades, rim to floor — one per tread.</summary>
    private static readonly Rgb[] Benches = [
        Rgb.Hex(0x867C6Au), Rgb.Hex(0x6F6657u), Rgb.Hex(0x5A5246u),
        Rgb.Hex(0x474138u), Rgb.Hex(0x37322Bu), Rgb.Hex(0x2B2722u),
    ];
    /// <summary>Rows per tread of the pit's bench.</summary>
    private const int BenchWidth = 9;

    /// <summary>Per-pixel mottle: a tone factor centred on 1, spread by <paramref name="amount"/>.</summary>
    private static float Grain(int x, int y, int seed, float amount)
        => 1f - amount / 2f + Materials.Noise(x, y, seed) * amount;

    /// <summary>Bilinear value noise at a scale coarser than the tile: lobed patches,
    /// not the hard edges of the cell hash.</summary>
    private static float Patches(int x, int y, int cells, int seed)
    {
        // Corners wrap at cells, so the right and bottom edges sample the same corners as x or y
        // of 0, and the pattern tiles seamlessly. Expects x and y in 0–31.
        float Corner(int a, int k) => Materials.Noise((a % cells), (k % cells), seed);
        float s = (float)Size / cells;
        float px = x / s, py = y / s;
        int ix = (int)px, iy = (int)py;
        float fx = px - ix, fy = py - iy;
        // Smoothstep the fractions so lobes meet without visible cell seams.
        fx = fx * fx * (3 - 2 * fx);
        fy = fy * fy * (3 - 2 * fy);
        float top = Corner(ix, iy) + (Corner(ix + 1, iy) - Corner(ix, iy)) * fx;
        float bottom = Corner(ix, iy + 1) + (Corner(ix + 1, iy + 1) - Corner(ix, iy + 1)) * fx;
        return top + (bottom - top) * fy;
    }

    /// <summary>One crop's rows. <paramref name="variant"/> salts the grain so fields of the
    /// same crop don't read as copies.</summary>
    public static Rgb Crop(int crop, bool alongX, int variant, int x, int y)
    {
        int along = alongX ? y : x, across = alongX ? x : y;
        // Crops step the seed by 5, so variants 0–4 stay clear of the next crop's seeds.
        int seed = 100 + crop * 5 + variant;
        // Crop 3 and any other value draw as rice.
        return crop switch
        {
            // Lettuce: soft broad heads, a faint darker line every fourth row.
            0 => Rgb.Hex(0xCDAE55u).Tone((along % 4 == 0 ? 0.9f : 1f) * Grain(across / 2, along, seed, 0.09f)),
            // Tomatoes: staked rows with a gap between plants.
            1 => (along % 4 >= 3 ? Rgb.Hex(0x63492Fu).Tone(Grain(across, along, seed, 0.14f))
                : Rgb.Hex(0x5C9A3Eu).Tone(Grain(across / 2, along, seed, 0.2f))),
            // Corn: stalks running across, a break between rows.
            2 => (along % 8 >= 2 ? Rgb.Hex(0xB5BB62u).Tone(Grain(across, along, seed, 0.06f))
                : Rgb.Hex(0x98A149u).Tone(Grain(across / 2, along, seed, 0.12f))),
            // Rice: young blades in flooded rows, a thin line every eighth row.
            _ => along % 8 >= 7 ? Rgb.Hex(0x4F5A30u).Tone(Grain(across, along, seed, 0.1f))
                : Rgb.Hex(0x47823Cu).Tone((across % 4 == 0 ? 0.9f : 1f) * Grain(across / 2, along / 2, seed, 0.14f)),
        };
    }

    /// <summary>An empty farm plot's soil, mottled in two shades by coarse patches.</summary>
    public static Rgb FarmFallow(int variant, int x, int y)
        => Patches(x, y, 8, 120 + variant) > 0.62f
            ? Rgb.Hex(0x83884Fu).Tone(Grain(x, y, 121, 0.08f))
            : Rgb.Hex(0x8B7A53u).Tone(Grain(x, y, 122, 0.07f));

    /// <summary>A freshly felled camp parcel's ground.</summary>
    public static Rgb CampCut(int variant, int x, int y)
        => Rgb.Hex(Patches(x, y, 4, 130 + variant) > 0.55f ? 0x7D6D48u : 0x6F7D46u)
            .Tone(Grain(x / 2, y / 2, 131 + variant, 0.14f));

    /// <summary>A felled camp parcel growing back.</summary>
    public static Rgb CampRegrow(int variant, int x, int y)
        => Rgb.Hex(Patches(x, y, 8, 135 + variant) > 0.7f ? 0x6D7F47u : 0x668F45u)
            .Tone(Grain(x / 2, y / 2, 136 + variant, 0.05f));

    /// <summary>A worked mine's floor: two patch shades with a scatter of dark and light specks.</summary>
    public static Rgb MineFallow(int variant, int x, int y)
    {
        // Halved coordinates make 2×2-pixel specks, and only the extreme ends of the noise become
        // specks.
        float deposit = Materials.Noise(x / 2, y / 2, 141 + variant);
        if (deposit > 0.975f) return Rgb.Hex(0x6A665Cu);
        if (deposit < 0.02f) return Rgb.Hex(0xA8A494u);
        return Rgb.Hex(Patches(x, y, 4, 140 + variant) > 0.5f ? 0x8E8A6Cu : 0x7C8259u)
            .Tone(Grain(x, y, 142, 0.08f));
    }

    /// <summary>The pit looked down into at <paramref name="depth"/>. <paramref name="edges"/>
    /// masks the sides (1, 2, 4, 8) and corners (16–128) that border the rim.</summary>
    public static Rgb Pit(int depth, int edges, int x, int y)
    {
        int m = Size - 1;
        int dist = int.MaxValue;
        // Sides are 1 top, 2 right, 4 bottom and 8 left. Each gives the pixel's distance from that
        // rim.
        if ((edges & 1) != 0) dist = Math.Min(dist, y);
        if ((edges & 2) != 0) dist = Math.Min(dist, m - x);
        if ((edges & 4) != 0) dist = Math.Min(dist, m - y);
        if ((edges & 8) != 0) dist = Math.Min(dist, x);
        // Corners are 16 top-right, 32 bottom-right, 64 bottom-left and 128 top-left. Taking the
        // larger axis distance cuts a square notch around the corner.
        if ((edges & 16) != 0) dist = Math.Min(dist, Math.Max(m - x, y));
        if ((edges & 32) != 0) dist = Math.Min(dist, Math.Max(m - x, m - y));
        if ((edges & 64) != 0) dist = Math.Min(dist, Math.Max(x, m - y));
        if ((edges & 128) != 0) dist = Math.Min(dist, Math.Max(x, y));
        // Down the wall: 32 rows per depth level, stepped at 9 rows per tread.
        int band = (depth - 1) * Size + (dist == int.MaxValue ? Size : dist);
        // Treads past the last shade clamp to the floor, from band 45 on.
        int treads = Math.Min(band / 9, Benches.Length - 1);
        // Within each tread, row 8 is the riser's shadow and row 0 the lit lip. The floor tread
        // gets neither.
        if (treads < Benches.Length - 1 && band % 9 == BenchWidth - 1)
            return Benches[treads].Tone(0.68f);       // the riser's shadow
        if (treads < Benches.Length - 1 && band % 9 == 0)
            return Benches[treads].Tone(1.12f);       // the lit lip
        return Benches[treads].Tone(Grain(x, y, 150 + treads, 0.12f));
    }
}
