using System;
using Godot;

namespace BrateTor.Game.Render;

/// Procedural surfaces for building art: a material
/// answers u, v (pixels across it and pixels up it) with a color.
public static class Materials
{
    /// <summary>
    /// Integer hash to a value from 0 to 1 inclusive. Coordinates are truncated to int, so callers
    /// pass floored cell values to keep each cell on one value.
    /// </summary>
    public static float Noise(float x, float y, int seed = 0)
    {
        // The products overflow on purpose and wrap in C#'s default unchecked context.
        int h = (int)x * 374_761_393 + (int)y * 668_265_263 + seed * 2_147_483_647;
        h = (h ^ (h >>> 13)) * 1_274_126_177;
        // Only the low 16 bits are kept, so 65535 maps to exactly 1.
        return ((uint)((h ^ (h >>> 16)) & 0xFFFF)) / 65535f;
    }

    /// <summary>
    /// Floors toward negative infinity, so -0.5 lands in cell -1, not cell 0.
    /// </summary>
    private static float Cell(float a, float size) => MathF.Floor(a / size);
    /// <summary>
    /// Never negative for a positive size: Mod(-1, 6) is 5, where % would give -1.
    /// </summary>
    private static float Mod(float a, float size) => a - size * MathF.Floor(a / size);

    public static Material Flat(Rgb c) => (_, _) => c;

    /// Fine tonal noise, per pixel.
    public static Material Grass(Rgb c, int seed = 0) =>
        (u, v) => c.Tone(0.99f + Noise(MathF.Floor(u), MathF.Floor(v), seed) * 0.02f);

    /// Tiled slabs with seams: noise per slab, and the seams keep close to the slab's
    /// own tint.
    public static Material Paving(Rgb c, float block = 6) => (u, v) => Mod(u, block) < 1f || Mod(v, block) < 1f
        ? c.Tone(0.82f)
        : c.Tone(0.96f + (Noise(Cell(u, block), Cell(v, block), 4) * 0.07f));

    /// Asphalt: per-pixel noise, with optional stripes along the front.
    public static Material Asphalt(Rgb c, float stripes = 0, float depth = 12) =>
        (u, v) => stripes > 0 && Mod(u, stripes) < 1f && v < depth
            ? Rgb.Hex(0xD8D6C8)
            : c.Tone(0.94f + (Noise(MathF.Floor(u), MathF.Floor(v), 3) * 0.12f));

    /// Running-bond brick: six-pixel bricks on three-pixel courses, each course offset,
    /// with per-brick tonal noise.
    public static Material Brick(Rgb c) => (u, v) =>
    {
        // Three-pixel courses. The first pixel row of each is mortar.
        float row = Cell(v, 3);
        if (Mod(v, 3) < 1) return c.Tone(0.80f); // joints read as mortar from distance
        // Each course shifts by 3, half of a 6-pixel brick, so every other course lines up.
        float du = u + (row * 3);
        return c.Tone(0.92f + (Noise(Cell(du, 6), row, 5) * 0.16f));
    };

    /// House siding: a plank seam every three pixels.
    public static Material Siding(Rgb c) => (_, v) => c.Tone(Mod(v, 3) < 1 ? 0.86f : 1f);

    /// Stucco: fine two-pixel grain.
    public static Material Stucco(Rgb c) => (u, v) => c.Tone(0.96f + (Noise(Cell(u, 2), Cell(v, 2), 6) * 0.07f));

    /// Concrete: panels `panel` pixels wide and eleven high, seams between them and
    /// noise per panel.
    public static Material Concrete(Rgb c, float panel = 16) => (u, v) =>
        Mod(u, panel) < 1 || Mod(v, 11) < 1 ? c.Tone(0.84f) : c.Tone(0.96f + (Noise(Cell(u, panel), Cell(v, 11), 7) * 0.07f));

    /// Corrugated sheet: metal ribs every three pixels.
    public static Material Corrugated(Rgb c) => (u, _) => c.Tone(Mod(u, 3) < 1.2f ? 0.88f : 1f);

    /// Stepped shingle courses.
    public static Material Shingles(Rgb c) => (u, v) =>
    {
        float row = Cell(v, 3);
        if (Mod(v, 3) < 0.7f) return c.Tone(0.90f);
        // A 2-pixel shift per course on 4-pixel shingles is a half-shingle stagger.
        float du = u + (row * 2);
        return c.Tone(0.94f + (Noise(Cell(du, 4), row, 8) * 0.12f));
    };

    /// <summary>
    /// 14-pixel plates with per-plate tone, plus per-pixel grain on top. Interior tone runs from
    /// 0.93 to 1.07.
    /// </summary>
    public static Material Gravel(Rgb c) => (u, v) =>
        Mod(u, 14) < 0.8f || Mod(v, 14) < 0.8f
            ? c.Tone(0.84f) // shadowed scores between the plates
            : c.Tone(0.93f + (Noise(Cell(u, 14), Cell(v, 14), 13) * 0.06f) + (Noise(MathF.Floor(u), MathF.Floor(v), 2) * 0.08f));

    /// Tilled field: furrow rows in the soil color, broad crop bands between.
    public static Material Furrows(Rgb soil, Rgb crop) => (u, v) => Mod(v, 4) < 1.8f
        ? soil.Tone(0.94f + (Noise(MathF.Floor(u), MathF.Floor(v), 9) * 0.1f))
        : crop.Tone(0.8f + (Noise(MathF.Floor(u / 2), Cell(v, 4), 10) * 0.4f));

    /// <summary>
    /// Alternating bands of `width` pixels. Cell gives whole numbers, so the exact comparison with
    /// 0 holds.
    /// </summary>
    public static Material Stripes(Rgb a, Rgb b, float width = 3.6f) =>
        (u, _) => Mod(Cell(u, width), 2) == 0 ? a : b;

    // Glass shows the sky: a vertical gradient plus a soft tonal field, so a whole
    // facade of windows shimmers instead of looking like one painted panel.
    private static readonly Rgb GlassLow = Rgb.Hex(0x4F7C98), GlassHigh = Rgb.Hex(0xC6E0EA);
    private static readonly Rgb LitWindow = Rgb.Hex(0xE8DCA0);

    /// One glazed pixel's color at u across, v up: a linear gradient plus drifting
    /// tone noise, so no two panels repeat exactly.
    public static Rgb Glass(float u, float v, float height, int seed = 0, Rgb? low = null, Rgb? high = null)
    {
        // Max keeps a zero or negative height from dividing by zero. The clamp keeps pixels above
        // the height at the top colour.
        float gradient = Math.Clamp(v / Math.Max(1f, height), 0f, 1f);
        Rgb a = low ?? GlassLow, b = high ?? GlassHigh;
        return a.Mix(b, (gradient * 0.8f) + (Noise(Cell(u, 9), Cell(v, 11), seed) * 0.2f));
    }

    /// Walls with glazed cells: one window per bay, floor after floor, some of them lit.
    /// Boarded lots show planks with seams where the glass was.
    public static Material Windows(
        Material wall, float height, Rgb frame, bool boarded = false,
        float floor = 11, float sill = 3.5f, float tall = 6, float every = 9, float wide = 5,
        float ground = 0) => (u, v) =>
        {
            // Below the ground floor, and in the top two rows, the wall shows with no windows.
            if (v < ground || v > height - 2) return wall(u, v);
            float vf = Mod(v - ground, floor);
            float uw = Mod(u, every);
            // With the defaults, glass fills rows 3.5 to 9.5 of each 11-pixel floor and columns
            // 1.5 to 6.5 of each 9-pixel bay.
            if (vf >= sill && vf < sill + tall && uw >= 1.5f && uw < 1.5f + wide)
            {
                if (boarded) return Boards.Tone(0.8f + (0.25f * Mod(MathF.Floor(vf), 2))); // cells: plank seams
                // The first and last column and row of the cell form the frame.
                if (uw < 2.5f || uw >= wide + 0.5f || vf < sill + 1 || vf >= sill + tall - 1)
                    return frame; // the window's frame
                // The hash uses bay and floor cells, not pixels, so about 28% of panes light up in
                // whole blocks rather than as speckle.
                return Noise(Cell(u, every), Cell(v - ground, floor), 11) > 0.72f ? LitWindow : Glass(u, v, height);
            }
            // The sill: a ledge just under the glazing, not a row of wall noise.
            if (vf >= sill - 1 && vf < sill && uw >= 0.5f && uw < 2.5f + wide) return frame.Tone(0.9f);
            return wall(u, v);
        };

    /// A curtain wall: glass panes in a grid of frame-colored bays and floors.
    public static Material Curtain(float height, Rgb frame, Rgb? low = null, Rgb? high = null,
        float bay = 8, float floor = 8) => (u, v) =>
        Mod(u, bay) < 1 || Mod(v, floor) < 1 ? frame : Glass(u * 0.6f + v * 0.45f, v, height, 12, low, high);

    /// Ribbon windows: a band of glass across each floor, split by mullions; boarded
    /// lots show planks instead.
    public static Material Ribbons(Material wall, float height, float ground, bool boarded = false) => (u, v) =>
    {
        if (v < ground || v > height - 2) return wall(u, v);
        // Floors here are 9 pixels and ignore Windows' floor parameter.
        float vf = Mod(v - ground, 9); // the facade's window grid: 9 per floor
        // The glass band runs over rows 2.5 to 7.5 of each floor, with a mullion every 7 pixels.
        if (vf < 2.5f || vf >= 7.5f) return wall(u, v);
        if (boarded) return Boards.Tone(0.8f + (0.25f * Mod(MathF.Floor(vf), 2)));
        if (Mod(u, 7) < 1) return Rgb.Hex(0x44515A);
        return Glass(u, v, height);
    };

    /// A row of high windows just under the roofline: `wide` pixels of glass in each
    /// `every`-pixel bay.
    public static Material HighWindows(Material wall, float height, bool boarded, float tall = 7,
        float every = 12, float wide = 8) => (u, v) => v < height - tall - 4 || v >= height - 4 || Mod(u, every) >= wide
            ? wall(u, v)
            : boarded ? Boards.Tone(0.9f)
            : Mod(u, 4f) < 1 // mullion seams between panes read at roof distance
                ? Rgb.Hex(0x33444F)
                : Glass(u, v - height + tall + 12, 12);

    /// A door painted on the facade: a four-pixel panel with a lighter rail, on a pale
    /// surround.
    public static Material Door(Rgb c) => (u, v) => u is >= 1 and < 5 && v < 8
        ? v > 2.5f && v < 3.5f ? c.Tone(1.15f) : c // the panel's lock rail
        : Rgb.Hex(0xE8E2D2);

    /// A painted shopfront: a dark step, then glazing that pales toward the top, split
    /// by mullions.
    public static Material Shopfront(float height, bool boarded = false) => (u, v) =>
    {
        // The step is drawn even when the shop is boarded.
        if (v < 1.5f) return Rgb.Hex(0x4A3F38); // step
        if (boarded) return Boards.Tone(0.75f + (0.25f * Mod(Cell(u, 4), 2))); // planks
        return Mod(u, 8) < 1 ? Rgb.Hex(0x3A3A3F) : Rgb.Hex(0x4B6A7C).Mix(Rgb.Hex(0xCFE2E6), v / height);
    };

    /// A filled disc over another surface.
    public static Material Disc(Material under, float cu, float cv, float r, Rgb c) => (u, v) =>
        (u - cu) * (u - cu) + ((v - cv) * (v - cv)) < r * r ? c : under(u, v);

    /// An arch-topped opening: a rectangle under a semicircular head, whose own art
    /// maps onto the opening.
    public static Material Arch(Material under, float cu, float v0, float half, float tall, Material inside) => (u, v) =>
    {
        // The semicircle's centre sits `half` below the top, so the arch reaches exactly v0 +
        // tall.
        float du = u - cu, crown = v0 + tall - half;
        bool opening = Math.Abs(du) < half && v >= v0 && (v < crown || (du * du) + ((v - crown) * (v - crown)) < half * half);
        // Inside art is mapped from the opening's bottom-left corner.
        return opening ? inside(du + half, v - v0) : under(u, v);
    };

    /// A clock face over a surface: a dark bezel, dark hands and hour ticks on a pale
    /// face.
    public static Material Clock(Material under, float cu, float cv, float r) => (u, v) =>
    {
        // Pixels at distance r or more show the surface beneath. The outermost pixel ring is the
        // bezel.
        float du = cu - u, dv = v - cv, d = MathF.Sqrt((du * du) + (dv * dv));
        if (d >= r) return under(u, v);
        if (d >= r - 1) return Rgb.Hex(0x2D2A26); // the bezel
        float angle = MathF.Atan2(du, dv); // clockwise from twelve
        // The two hands sit a third of a turn either side of twelve, at half and three quarters of
        // the radius.
        bool hand = OnHand(du, dv, -MathF.PI / 3, r * 0.5f) || OnHand(du, dv, MathF.PI / 3, r * 0.74f);
        // Hour ticks just inside the bezel.
        bool tick = d >= r - 2.2f && Mod(angle + (0.16f / 2), MathF.PI / 6) < 0.16f;
        return hand || tick ? Rgb.Hex(0x2D2A26) : Rgb.Hex(0xF6F1DF);
    };

    private static bool OnHand(float x, float y, float angle, float length)
    {
        // Projects the point onto the hand's direction and its perpendicular. Half-width 0.55
        // gives a line about one pixel thick.
        float along = (x * MathF.Sin(angle)) + (y * MathF.Cos(angle)), across = (x * MathF.Cos(angle)) - (y * MathF.Sin(angle));
        return along >= 0 && along <= length && Math.Abs(across) < 0.55f;
    }

    /// Another material laid over a rectangle of this one, mapped from the rectangle's
    /// corner.
    public static Material Patch(Material under, float u0, float u1, float v0, float v1, Material patch) => (u, v) =>
        u >= u0 && u < u1 && v >= v0 && v < v1 ? patch(u - u0, v - v0) : under(u, v);

    /// Boarded glazing's planks.
    private static readonly Rgb Boards = Palette.Boards;
}
