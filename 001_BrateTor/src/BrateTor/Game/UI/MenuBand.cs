using Godot;

namespace BrateTor.Game.UI;

// A screen in the glass-church layout: the title band across the top, and a
// dark green band in its own column from the middle of the screen to
// the right edge — like the pause menu — whose content runs down
// that whole column. The screens build their buttons inside it and end with
// Foot: its back button on the left, its main action on the right.
public static class MenuBand
{
    public const float MinWidth = 380;
    public const float ColumnMaxWidth = 400;
    public const int Margin = 32;        // of each band
    /// <summary>
    /// ColumnMaxWidth plus a Margin on each side: 400 + 2 × 32 = 464.
    /// </summary>
    public const float MaxWidth = 464;
    public const int FontSize = 18;
    public const float ControlHeight = 36;  // of the small row buttons and the header's
    public const float MainStretch = 1.6f;  // the main action between the foot's two thirds

    // The dark backdrop and the band over it; `picture` is the area beside the
    // band that screens may anchor to.
    public static VBoxContainer Build(CanvasLayer layer, out Control picture)
    {
        // Added before the band row so it draws underneath it.
        Menu.Background(layer);
        BandRow root = new()
        {
            Theme = Menu.BuildTheme(),
            BandMinWidth = MinWidth,
            BandMaxWidth = MaxWidth,
        };
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(root);

        // The band carries its own theme, so the smaller type and list styles reach only its
        // contents, not the rest of the row.
        PanelContainer band = new() { Theme = Theme() };
        band.AddThemeStyleboxOverride("panel", Menu.BandBox(1, Margin));
        root.AddChild(band);

        MarginContainer inset = new();
        // BandBox sets only side margins, so the top and bottom inset comes from here.
        inset.AddThemeConstantOverride("margin_top", 24);
        inset.AddThemeConstantOverride("margin_bottom", 24);
        band.AddChild(inset);

        VBoxContainer column = new() { SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter };
        column.AddThemeConstantOverride("separation", 12);
        inset.AddChild(column);

        // Keeps the column inside the band's side margins, capped at 400. A 464-wide band gives a
        // 400 column, and a 380-wide one gives 316.
        band.Resized += () => column.CustomMinimumSize = new Vector2(Mathf.Min(ColumnMaxWidth, band.Size.X - 2 * Margin), 0);

        // The title picture behind the bands — just an area to aim at: the bands
        // ignore it, present only for the screens that anchor it.
        picture = new Control();
        // The picture is added to the row after the band.
        root.AddChild(picture);
        return column;
    }

    // The up-and-down band's theme: the smaller type, a slim slider, the lists
    // and a darker chosen item.
    public static Theme Theme()
    {
        Theme theme = Menu.BandTheme();
        theme.DefaultFontSize = FontSize;
        // A slim track with the dot drawn over it.
        StyleBoxFlat track = Palette.Box(Palette.Line, radius: 3);
        track.ContentMarginTop = track.ContentMarginBottom = 3;
        StyleBoxFlat fill = Palette.Box(Palette.Selected, radius: 3);
        fill.ContentMarginTop = fill.ContentMarginBottom = 3;
        theme.SetStylebox("slider", "HSlider", track);
        theme.SetStylebox("grabber_area", "HSlider", fill);
        // The same fill is used when hovered, so the filled part of the track doesn't change under
        // the pointer.
        theme.SetStylebox("grabber_area_highlight", "HSlider", fill);
        theme.SetIcon("grabber", "HSlider", Dot(20, Palette.Selected, Palette.BandButton));
        // A 20-pixel dot, lightened by 15% while hovered.
        theme.SetIcon("grabber_highlight", "HSlider", Dot(20, Palette.Selected.Lightened(0.15f), Palette.BandButton));
        StyleBoxFlat list = Palette.Box(Palette.BandButton, border: Palette.Line, radius: 4);
        theme.SetStylebox("panel", "ItemList", list);
        // An empty focus box means no focus outline is drawn around the lists.
        theme.SetStylebox("focus", "ItemList", new StyleBoxEmpty());
        theme.SetStylebox("selected", "ItemList", Palette.Box(Palette.Selected, radius: 4));
        theme.SetStylebox("selected_focus", "ItemList", Palette.Box(Palette.Selected, radius: 4));
        theme.SetStylebox("hovered", "ItemList", Palette.Box(Palette.Hover, radius: 4));
        theme.SetColor("font_color", "ItemList", Palette.BandText);
        theme.SetColor("font_hovered_color", "ItemList", Palette.BandText);
        theme.SetColor("font_selected_color", "ItemList", Palette.SelectedText);
        theme.SetColor("guide_color", "ItemList", Colors.Transparent);
        theme.SetConstant("v_separation", "ItemList", 6);
        return theme;
    }

    // One of a row of buttons a screen's header or foot is made of.
    public static Button Small(string text, System.Action pressed)
    {
        Button button = new() { Text = text };
        // Width 0 with ExpandFill, so the buttons in a row share its width evenly, each at least
        // 36 tall.
        button.CustomMinimumSize = new Vector2(0, ControlHeight);
        button.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        button.Pressed += pressed;
        return button;
    }

    // The foot: back on the left, a wider main action on the right. Returns the
    // main action, to be filled and added as the band's last sibling.
    public static Button Foot(Container column, System.Action back, string main, System.Action pressed)
    {
        HBoxContainer row = new();
        row.AddThemeConstantOverride("separation", 10);
        // The row goes into the column now, so call Foot after the screen's other rows to keep it
        // last.
        column.AddChild(row);
        row.AddChild(Large(Strings.Get("screens.back"), back));
        Button action = Large(main, pressed);
        // Against the back button's ratio of 1, the action takes 1.6 / 2.6, about 62% of the row's
        // free width.
        action.SizeFlagsStretchRatio = MainStretch;
        // The white action is the one the screen is organised around.
        Menu.Primary(action);
        row.AddChild(action);
        return action;
    }

    private static Button Large(string text, System.Action pressed)
    {
        Button button = new() { Text = text };
        // Taller than Small's 36 pixels, with type at 20 against the band's 18.
        button.CustomMinimumSize = new Vector2(0, 40);
        button.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        button.AddThemeFontSizeOverride("font_size", 20);
        button.Pressed += pressed;
        return button;
    }

    // A round dot, its rim a step darker than its fill — what the sliders
    // grab with.
    private static ImageTexture Dot(int size, Color fill, Color rim)
    {
        Image image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        float centre = size / 2f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Distances are measured to pixel centres, so the dot stays symmetric.
                float distance = new Vector2(x + .5f - centre, y + .5f - centre).Length();
                Color colour = distance < centre - 3 ? fill : rim;
                // Pixels within 3 of the edge take the rim colour. Alpha fades over the last
                // pixel: at size 20 the centre is 10, so a pixel 9.5 out gets alpha 0.5, and
                // beyond 10 it is transparent.
                image.SetPixel(x, y, colour with { A = Mathf.Clamp(centre - distance, 0, 1) });
            }
        }
        return ImageTexture.CreateFromImage(image);
    }
}
