using System;

namespace BrateTor.Game.Render;

/// <summary>
/// A colour for the building and ground art, each channel on the 0–255 scale. Channels may leave
/// that range while colours are mixed and toned; the renderer clamps them when it writes pixels.
/// </summary>
public readonly record struct Rgb(float R, float G, float B)
{
    /// <summary>A colour from its 0xRRGGBB value.</summary>
    public static Rgb Hex(long rgb) => new((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);

    /// <summary>Every channel scaled by <paramref name="factor"/>: below 1 darker, above 1 lighter.</summary>
    public Rgb Tone(float factor) => new(R * factor, G * factor, B * factor);

    /// <summary>The colour <paramref name="t"/> of the way from this one to <paramref name="other"/>.</summary>
    public Rgb Mix(Rgb other, float t) => new(R + ((other.R - R) * t), G + ((other.G - G) * t), B + ((other.B - B) * t));
}

/// <summary>
/// A surface of the building art: the colour at <paramref name="u"/> pixels across it and
/// <paramref name="v"/> pixels up it.
/// </summary>
public delegate Rgb Material(float u, float v);
