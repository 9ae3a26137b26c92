using System;
using System.Collections.Generic;
using Godot;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>
/// The pins that mark a problem on the map (a zot), and the round alert badges at the screen's
/// edge, painted in code: a pin is a drop in the zot's colour with a white eye, its tip on the
/// spot it marks; a badge is a disc with the alert's sign. Each picture is made once per
/// screen scale, at that many pixels a point, so it stays crisp.
/// </summary>
public static class ZotArt
{
    /// <summary>A pin's size on screen, in points.</summary>
    public static readonly Vector2 Size = new(18, 24);

    /// <summary>The row of the pin's tip, from its top, in points: the row that sits on the marked spot.</summary>
    public const float TipY = 24;

    /// <summary>An alert badge's size on screen, in points.</summary>
    public static readonly Vector2 AlertSize = new(36, 36);

    static readonly Dictionary<(int Code, int Scale), Texture2D> Made = new();

    /// <summary>One colour a zot, in <see cref="Zot"/> order from NoPower; None is never drawn.</summary>
    static readonly Color[] Colors =
    {
        new("f2c230"), new("8c8c94"), new("6a8fd8"), new("b05ad0"), new("d8803a"),
        new("c9a26a"), new("7a6a5a"), new("3aa8a0"), new("4fb04f"), new("e07aa8"),
        new("e04848"), new("4a4a8c"), new("3a8ae0"), new("a0a03a"),
    };

    static readonly Color Outline = new(0.1f, 0.1f, 0.12f, 0.85f);
    static readonly Color PausedColor = new("3a6ac0"), FireColor = new("e0502a");

    /// <summary>The pin for a zot at a screen scale.</summary>
    public static Texture2D Texture(Zot zot, float dpi) =>
        Cached((int)zot, dpi, scale => Pin(Colors[Math.Clamp((int)zot - 1, 0, Colors.Length - 1)], scale));

    /// <summary>The badge for an alert at a screen scale.</summary>
    public static Texture2D Texture(Alert alert, float dpi) =>
        Cached(-1 - (int)alert, dpi, scale => Badge(alert, scale));

    static Texture2D Cached(int code, float dpi, Func<float, Image> paint)
    {
        int key = Math.Max(1, (int)MathF.Round(dpi * 4));
        if (!Made.TryGetValue((code, key), out var texture))
            Made[(code, key)] = texture = ImageTexture.CreateFromImage(paint(key / 4f));
        return texture;
    }

    /// <summary>How much of a pixel lies inside a shape, from its signed distance in pixels (negative inside).</summary>
    static float Cover(float distance) => Math.Clamp(0.5f - distance, 0f, 1f);

    static Image Pin(Color color, float scale)
    {
        int w = Math.Max(1, (int)MathF.Ceiling(Size.X * scale)), h = Math.Max(1, (int)MathF.Ceiling(Size.Y * scale));
        var image = Image.CreateEmpty(w, h, false, Image.Format.Rgba8);
        float r = Size.X / 2 - 1, cx = Size.X / 2, cy = r + 1;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var p = new Vector2((x + 0.5f) / scale, (y + 0.5f) / scale);
                // The drop: the head's disc, joined to the tip by the two tangents below it.
                float head = p.DistanceTo(new Vector2(cx, cy)) - r;
                float t = Math.Clamp((p.Y - cy) / (TipY - cy), 0f, 1f);
                float body = p.Y < cy ? head : MathF.Abs(p.X - cx) - r * (1 - t) + (p.Y > TipY ? p.Y - TipY : 0);
                float drop = MathF.Min(head, body) * scale;
                float eye = (p.DistanceTo(new Vector2(cx, cy)) - r * 0.42f) * scale;
                float outer = Cover(drop - 1), inner = Cover(drop);
                if (outer <= 0) continue;
                var c = Outline.Lerp(color, inner).Lerp(Godot.Colors.White, Cover(eye));
                image.SetPixel(x, y, c with { A = outer });
            }
        return image;
    }

    static Image Badge(Alert alert, float scale)
    {
        int w = Math.Max(1, (int)MathF.Ceiling(AlertSize.X * scale)), h = Math.Max(1, (int)MathF.Ceiling(AlertSize.Y * scale));
        var image = Image.CreateEmpty(w, h, false, Image.Format.Rgba8);
        var centre = AlertSize / 2;
        float r = AlertSize.X / 2 - 1;
        var color = alert == Alert.Paused ? PausedColor : FireColor;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var p = new Vector2((x + 0.5f) / scale, (y + 0.5f) / scale);
                float disc = (p.DistanceTo(centre) - r) * scale;
                float outer = Cover(disc - 1);
                if (outer <= 0) continue;
                var d = p - centre;
                // The sign: two bars for paused; for fire a flame, a disc drawn up into a point.
                float sign = alert == Alert.Paused
                    ? MathF.Min(Bar(d - new Vector2(-r * 0.22f, 0), r), Bar(d - new Vector2(r * 0.22f, 0), r))
                    : MathF.Min(d.DistanceTo(new Vector2(0, r * 0.15f)) - r * 0.32f,
                        MathF.Abs(d.X) - r * 0.32f * Math.Clamp((d.Y + r * 0.6f) / (r * 0.75f), 0f, 1f) + (d.Y < -r * 0.6f ? -r * 0.6f - d.Y : 0));
                var c = Outline.Lerp(color, Cover(disc)).Lerp(Godot.Colors.White, Cover(sign * scale));
                image.SetPixel(x, y, c with { A = outer });
            }
        return image;
    }

    /// <summary>The signed distance to an upright bar of a pause sign, centred on the origin.</summary>
    static float Bar(Vector2 d, float r) => MathF.Max(MathF.Abs(d.X) - r * 0.11f, MathF.Abs(d.Y) - r * 0.42f);
}
