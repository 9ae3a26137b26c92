/*
 * Builds the shared Godot pieces for menu screens: a full-screen backdrop, a margined container
 * over it, layered themes, styled boxes, a busy overlay and a list of regions read from disk. The
 * themes nest: BuildTheme starts from the HUD theme and swaps the button font, and BandTheme
 * builds on BuildTheme. Fill calls Background before adding its own container, so the backdrop is
 * the earlier child of the layer and draws beneath it. Regions scans one folder level and keeps
 * only the subfolders whose manifest reads without error.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using BrateTor.Sim;

namespace BrateTor.Game.UI;

// Shared pieces for the glass-church screens — themed, centred column.
public static class Menu
{
    public static Theme BuildTheme()
    {
        // Starting from the HUD theme keeps its defaults; only the Button font is replaced here.
        Theme theme = Hud.BuildTheme();
        theme.SetFont("font", "Button", Palette.MenuButtonFont());
        return theme;
    }

    // The standard centred column with margins; returns the container to fill.
    public static MarginContainer Fill(CanvasLayer layer)
    {
        Background(layer);
        MarginContainer margin = new() { Theme = BuildTheme() };
        margin.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // Each side gets the same 24-pixel margin through the "margin_left", "margin_right" and
        // similar constants.
        foreach (string side in new[] { "left", "right", "top", "bottom" })
        {
            margin.AddThemeConstantOverride("margin_" + side, 24);
        }
        layer.AddChild(margin);
        return margin;
    }

    // The flat dark screen the title, menus and the band layout all rest on.
    public static Panel Background(CanvasLayer layer)
    {
        Panel backdrop = new() { Theme = BuildTheme() };
        backdrop.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = Palette.Screen });
        backdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(backdrop);
        return backdrop;
    }

    // Available regions, each with its manifest.
    public static IEnumerable<(string Folder, RegionFile Manifest)> Regions(string regionsFolder)
    {
        List<(string Folder, RegionFile Manifest)> regions = [];
        // A missing regions folder yields an empty sequence rather than an error.
        if (!Directory.Exists(regionsFolder))
        {
            return regions;
        }
        foreach (string folder in Directory.GetDirectories(regionsFolder))
        {
            // Folders without region.json are skipped silently, while folders that have it but
            // fail to read are reported with GD.PushError and left out, so one bad region does not
            // stop the listing.
            if (!File.Exists(Path.Combine(folder, "region.json")))
            {
                continue;
            }
            try
            {
                regions.Add((folder, RegionFolder.Read(folder)));
            }
            catch (System.Exception error)
            {
                GD.PushError($"can't read region {folder}: {error.Message}");
            }
        }
        // Sorts by manifest name, ignoring case under the current culture, so "alps" comes before
        // "Baltic".
        return regions.OrderBy(region => region.Manifest.Name, System.StringComparer.CurrentCultureIgnoreCase);
    }

    // A modal holding the globe over a line of text — a region finishes opening, or going down.
    public static Control BusyNotice(string text)
    {
        // The overlay, the dimming rectangle and the column all ignore the mouse, so clicks pass
        // through to the controls beneath.
        Control overlay = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        // Anchoring right and bottom to 1 stretches the 35% black tint over the whole overlay.
        overlay.AddChild(
            new ColorRect
            {
                Color = new Color(0, 0, 0, 0.35f),
                MouseFilter = Control.MouseFilterEnum.Ignore,
                AnchorRight = 1,
                AnchorBottom = 1,
            }
        );

        // Full anchors make the column as large as the overlay, so its Center alignment places the
        // globe and text in the vertical middle.
        VBoxContainer box = new() { Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = Control.MouseFilterEnum.Ignore, AnchorRight=1, AnchorBottom=1};
        box.AddThemeConstantOverride("separation", 10);
        box.AddChild(new SpinningGlobe { SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter });
        Label label = new() { Text = text, HorizontalAlignment = HorizontalAlignment.Center };
        label.AddThemeFontSizeOverride("font_size", 20);
        label.AddThemeColorOverride("font_color", Godot.Colors.White);
        box.AddChild(label);
        LoadingLine status = new() { HorizontalAlignment = HorizontalAlignment.Center };
        status.AddThemeFontSizeOverride("font_size", 14);
        status.AddThemeColorOverride("font_color", new Color(1, 1, 1, 0.75f));
        box.AddChild(status);
        overlay.AddChild(box);
        return overlay;
    }

    /// <summary>
    /// The font size defaults to 28 unless the caller passes another value.
    /// </summary>
    public static Label Heading(string text, int size = 28)
    {
        Label label = new() { Text = text };
        label.AddThemeFontOverride("font", Palette.MenuButtonFont());
        label.AddThemeFontSizeOverride("font_size", size);
        return label;
    }

    // The pause menu's look: light type, dark buttons.
    public static Theme BandTheme()
    {
        Theme theme = BuildTheme();
        // Only the normal stylebox is replaced; the other button states keep what BuildTheme gives
        // them.
        theme.SetStylebox("normal", "Button", Palette.Box(Palette.BandButton, radius: 4));
        foreach (string color in new[] { "font_color", "font_hover_color", "font_focus_color" })
        {
            theme.SetColor(color, "Button", Palette.BandText);
        }
        theme.SetColor("font_color", "Label", Palette.BandText);
        return theme;
    }

    // The green pane the bands sit in, translucent so the title shows through.
    public static StyleBoxFlat BandBox(float opacity, int margin)
    {
        // Only the alpha of the band colour changes, so an opacity of 1 gives a fully opaque pane.
        StyleBoxFlat pane = new() { BgColor = Palette.Band with { A = opacity } };
        // The margin applies to the left and right sides only; top and bottom keep the stylebox
        // defaults.
        pane.ContentMarginLeft = pane.ContentMarginRight = margin;
        return pane;
    }

    // A white, filled button — the act a screen is organised around.
    public static void Primary(Button button)
    {
        button.AddThemeStyleboxOverride("normal", Palette.Box(Palette.Selected, radius: 4));
        // On hover the fill is the selected colour lightened by 10%.
        button.AddThemeStyleboxOverride("hover", Palette.Box(Palette.Selected.Lightened(0.1f), radius: 4));
        foreach (string color in new[] { "font_color", "font_hover_color", "font_focus_color" })
        {
            button.AddThemeColorOverride(color, Palette.SelectedText);
        }
    }

    // The bordered panel a strip of text sits in.
    public static StyleBoxFlat PanelBox()
    {
        StyleBoxFlat box = Palette.Box(Palette.Panel, Palette.Line, radius: 4);
        box.ContentMarginLeft = box.ContentMarginRight = 24;
        box.ContentMarginTop = box.ContentMarginBottom = 20;
        return box;
    }
    // Copies a font with spaced glyphs.
    public static Font Spaced(Font font, float spacing)
    {
        FontVariation? variation = font as FontVariation;
        // An existing FontVariation is duplicated so the caller's font keeps its own spacing; any
        // other font is wrapped as the base of a new variation.
        FontVariation copy = variation == null ? new FontVariation { BaseFont = font } : (FontVariation)variation.Duplicate();
        // Glyph spacing is whole pixels, so a spacing of 1.6 becomes 2.
        copy.SpacingGlyph = Mathf.RoundToInt(spacing);
        return copy;
    }
}
