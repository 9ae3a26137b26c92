/*
 * Shared colors kept as static readonly values, so every reader gets the same instance. Most come
 * from hex codes through Rgb.Hex; the ground tones take fractional channels through the Rgb
 * constructor.
 */
namespace BrateTor.Game.Render;

/// Shared colors for the ground and building art.
public static class Palette
{
    public static readonly Rgb Leaf = Rgb.Hex(0x3F7A3A);
    public static readonly Rgb Shrub = Rgb.Hex(0x48803F);
    public static readonly Rgb Trunk = Rgb.Hex(0x5B4230);
    /// <summary>
    /// Lawn through Mesa take fractional channel values instead of hex codes, so they can sit
    /// between whole steps.
    /// </summary>
    public static readonly Rgb Lawn = new Rgb(105.7f, 153.4f, 78.8f);
    public static readonly Rgb Sand = new Rgb(227.2f, 206.1f, 147.9f);
    public static readonly Rgb Meadow = new Rgb(92.5f, 155.9f, 71.4f);
    public static readonly Rgb DryGrass = new Rgb(150.6f, 147.9f, 92.5f);
    public static readonly Rgb Rock = new Rgb(140f, 134.7f, 124.2f);
    public static readonly Rgb Desert = new Rgb(211.4f, 174.4f, 116.2f);
    public static readonly Rgb Mesa = new Rgb(174.4f, 100.4f, 66.1f);
    public static readonly Rgb Weeds = Rgb.Hex(0x7F7A55);
    public static readonly Rgb Coal = Rgb.Hex(0x2B2A2C);
    public static readonly Rgb Stone = Rgb.Hex(0xB8B2A4);
    public static readonly Rgb Walk = Rgb.Hex(0xC5BDAC);
    public static readonly Rgb Yard = Rgb.Hex(0x6D6C66);
    public static readonly Rgb Tarmac = Rgb.Hex(0x55565B);
    public static readonly Rgb Crate = Rgb.Hex(0xA98D5E);
    public static readonly Rgb Metal = Rgb.Hex(0xA4A6A8);
    public static readonly Rgb Tank = Rgb.Hex(0x8D6A4A);
    public static readonly Rgb Dark = Rgb.Hex(0x2F3B44);
    public static readonly Rgb Soot = Rgb.Hex(0x262422);
    /// <summary>
    /// Materials reads this as its plank color for boarded windows, ribbons, high windows and
    /// shopfronts, so changing it retints all of them.
    /// </summary>
    public static readonly Rgb Boards = Rgb.Hex(0x7A6548);
}
