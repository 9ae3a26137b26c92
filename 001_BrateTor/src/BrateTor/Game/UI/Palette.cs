using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Game;

namespace BrateTor.Game.UI;

public static class Palette
{
    public const string DefaultId = "mist";
    public const string StrongLabel = "StrongLabel";

    /// <summary>
    /// Shared by both slate schemes; a change to this array shows in both.
    /// </summary>
    static readonly Color[] BrightZones =
        [new("4df259"), new("4d8cff"), new("ffd933"), new("b080ff")];

    public static readonly Scheme[] Schemes =
    [
        new("mist", "screens.settings.colors.mist",
            new("b6c8d6"), new("c8d6e2"), new("d4e0ea"), new("7f97ab"),
            new("1e2a33"), new("445460"), new("3f6e95"), new("ffffff"),
            new("c98a00"), new("257a33"), new("c0392f"), new("a9bccb"),
            [new("2fa443"), new("2f6fd6"), new("c99a12"), new("8e5bd6")],
            new("bcd3e8"), new("d9e6f2"), new("2a4a6b")),
        new("paper", "screens.settings.colors.paper",
            new("ede6d6"), new("f8f4ea"), new("fffdf7"), new("b9ac92"),
            new("2b2a26"), new("6b6557"), new("2f5d7c"), new("ffffff"),
            new("b5791a"), new("2c7a34"), new("b83a2e"), new("d8cfba"),
            [new("2fa443"), new("2f6fd6"), new("c99a12"), new("8e5bd6")],
            new("ede6d6"), new("f8f4ea"), new("2b2a26")),
        new("lifted_slate", "screens.settings.colors.lifted_slate",
            new("4a5864"), new("5a6975"), new("687884"), new("81919d"),
            new("f4f6f7"), new("d3dbe0"), new("c4d8e8"), new("1b2732"),
            new("ffe066"), new("8cf28c"), new("ff7a6e"), new("262d33"),
            BrightZones,
            new("4a5864"), new("5a6975"), new("f4f6f7")),
        new("slate", "screens.settings.colors.slate",
            new("2f3a44"), new("3c4954"), new("4a5966"), new("5c6c79"),
            new("e8ecee"), new("bcc6cc"), new("9fb8cc"), new("1b2732"),
            new("ffe066"), new("8cf28c"), new("ff7366"), new("1c1f21"),
            BrightZones,
            new("2f3a44"), new("3c4954"), new("e8ecee")),
    ];

    /// <summary>
    /// Unknown ids, such as a stale saved setting, fall back to Schemes[0], so the first entry must
    /// stay the DefaultId scheme, "mist".
    /// </summary>
    public static Scheme Find(string id) =>
        Schemes.FirstOrDefault(s => s.Id == id) ?? Schemes[0];

    /// <summary>
    /// Re-resolved on every read, so a scheme switch shows on the next access; an override, when
    /// set, takes precedence over the saved choice.
    /// </summary>
    public static Scheme Current => Find(Settings.PaletteOverride ?? Settings.Palette);
    public static Color Panel => Current.Panel;
    public static Color Raised => Current.Raised;
    public static Color Hover => Current.Hover;
    public static Color Line => Current.Line;
    public static Color Text => Current.Text;
    public static Color Muted => Current.Muted;
    public static Color Selected => Current.Selected;
    public static Color SelectedText => Current.SelectedText;
    public static Color Pending => Current.Pending;
    public static Color Gain => Current.Gain;
    public static Color Alarm => Current.Alarm;
    public static Color Screen => Current.Screen;
    /// <summary>
    /// Every scheme holds four zone colours, so index must be 0 to 3; anything else throws
    /// IndexOutOfRangeException.
    /// </summary>
    public static Color Zone(int index) => Current.Zones[index];
    public static Color Band => Current.Band;
    public static Color BandButton => Current.BandButton;
    public static Color BandText => Current.BandText;

    // Barlow Semi Condensed ships as static weight files; this loads one by weight.
    public static FontFile LoadFont(string weight)
    {
        FontFile font = new();
        font.LoadDynamicFont($"res://Assets/fonts/BarlowSemiCondensed-{weight}.ttf");
        return font;
    }

    /// <summary>
    /// Keyed by weight string, so "Bold" and "bold" become separate entries.
    /// </summary>
    static readonly Dictionary<string, Font> _tabular = new();

    // Tabular figures keep counting digits from shoving the layout; a FontVariation
    // with the tnum feature switched on provides them, cached per weight.
    public static Font TabularFont(string weight)
    {
        if (!_tabular.TryGetValue(weight, out Font font))
        {
            // A feature value of 1 switches tnum on.
            font = new FontVariation { BaseFont = LoadFont(weight), OpentypeFeatures = new() { [TextServerManager.GetPrimaryInterface().NameToTag("tnum")] = 1 } };
            _tabular[weight] = font;
        }
        return font;
    }

    // Variable fonts: one file, and a weight request picks the instance along the
    // wght axis. "wght" is an OpenType tag, same as "tnum" above.
    public static Font LoadVariableFont(string name, int weight)
    {
        FontFile file = new();
        file.LoadDynamicFont($"res://Assets/fonts/{name}.ttf");
        // The weight goes straight onto the wght axis, so 700 asks for the bold instance.
        return new FontVariation { BaseFont = file, VariationOpentype = new() { [TextServerManager.GetPrimaryInterface().NameToTag("wght")] = weight } };
    }

    // The title wordmark font: Cinzel at weight 700.
    public static Font WordmarkFont() => LoadVariableFont("Cinzel", 700);

    // Inconsolata, the mono font.
    public static Font MonoFont()
    {
        FontFile file = new();
        file.LoadDynamicFont("res://Assets/fonts/Inconsolata-Regular.ttf");
        return file;
    }

    // The menu buttons' font: Work Sans at weight 600.
    public static Font MenuButtonFont() => LoadVariableFont("WorkSans", 600);

    // One panel treatment for every box: fill, optional 1px border, rounded corners.
    public static StyleBoxFlat Box(Color fill, Color? border = null, int radius = 4)
    {
        StyleBoxFlat box = new()
        {
            BgColor = fill,
            ContentMarginLeft = 8, ContentMarginRight = 8, ContentMarginTop = 4, ContentMarginBottom = 4,
        };
        box.SetCornerRadiusAll(radius);
        // Without a border the box keeps its zero border width, so it draws no outline.
        if (border is Color c) { box.BorderColor = c; box.SetBorderWidthAll(1); }
        return box;
    }

    // Godot's button themes give each visual state its own font and icon colour,
    // so every state is painted with the same colour.
    public static void Paint(Button button, Color color)
    {
        string[] states = ["normal", "hover", "pressed", "hover_pressed", "focus", "disabled"];
        foreach (string state in states)
        {
            // The normal state's font colour is "font_color", not "font_normal_color", while its
            // icon colour does follow the icon_{state}_color pattern.
            string font = state == "normal" ? "font_color" : $"font_{state}_color";
            button.AddThemeColorOverride(font, color);
            button.AddThemeColorOverride($"icon_{state}_color", color);
        }
    }

    // A same-colour re-paint is a no-op, so callers can paint unconditionally.
    public static void Paint(this Label label, Color color)
    {
        // GetThemeColor returns the resolved colour, so an override equal to the inherited theme
        // colour is skipped as well.
        if (label.GetThemeColor("font_color") != color) label.AddThemeColorOverride("font_color", color);
    }
}
