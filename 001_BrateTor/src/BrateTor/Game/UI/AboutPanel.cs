using System;
using Godot;
using BrateTor.Game;

namespace BrateTor.Game.UI;

/// <summary>
/// A modal panel over whatever screen asked for it: the game's name, version and credits, with buttons for the licences and to close.
/// </summary>
public partial class AboutPanel : Control
{
    /// <summary>
    /// This is also the blurb's minimum width, so its wrapping has a fixed column to fill.
    /// </summary>
    const float TextWidth = 520.0f; // The width of the panel's column.

    /// <summary>
    /// Raised for the Close button or Escape.
    /// </summary>
    public event Action? Closed;

    /// <summary>
    /// Raised for the Licenses button.
    /// </summary>
    public event Action? LicensesPressed;

    /// <summary>
    /// Whether the Licenses button has focus when the panel opens, as when its menu entry asked for it.
    /// </summary>
    public bool FocusLicenses { get; init; }

    /// <summary>
    /// Built entirely in code. FocusLicenses is read here, so it has to be set at construction,
    /// which init enforces.
    /// </summary>
    public override void _Ready()
    {
        // Covers the whole parent, so the dimming below spans the screen that opened the panel.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = Menu.BuildTheme();

        // Drawn first, so it sits behind the card. As a Control it stops pointer events by
        // default, keeping clicks off the screen underneath.
        AddChild(new ColorRect
        {
            Color = new Color(0.0f, 0.0f, 0.0f, 0.5f),
            AnchorRight = 1.0f,
            AnchorBottom = 1.0f,
        });

        // Ignoring the pointer lets clicks outside the card fall through to the dimming rect.
        CenterContainer center = new()
        {
            AnchorRight = 1.0f,
            AnchorBottom = 1.0f,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        AddChild(center);

        PanelContainer card = new();
        card.AddThemeStyleboxOverride("panel", Menu.PanelBox());
        center.AddChild(card);

        VBoxContainer layout = new() { CustomMinimumSize = new Vector2(TextWidth, 0.0f) };
        layout.AddThemeConstantOverride("separation", 16);
        card.AddChild(layout);

        // The wordmark and subtitle stacked tightly, then the version, small and muted.
        Label wordmark = Centered(Strings.Get("screens.title.wordmark"), 48);
        wordmark.AddThemeFontOverride("font", Palette.WordmarkFont());
        VBoxContainer heading = new();
        heading.AddThemeConstantOverride("separation", 0);
        heading.AddChild(wordmark);
        heading.AddChild(Centered(Strings.Get("screens.title.subtitle"), 20));
        Label versionLabel = Centered(GameVersion.Label, 16);
        versionLabel.AddThemeColorOverride("font_color", Palette.Muted);
        heading.AddChild(versionLabel);
        layout.AddChild(heading);

        VBoxContainer credit = new();
        credit.AddThemeConstantOverride("separation", 2);
        Label by = Centered(Strings.Get("screens.about.by"), 18);
        by.ThemeTypeVariation = "StrongLabel";
        credit.AddChild(by);
        credit.AddChild(Centered(Strings.Get("screens.about.featuring"), 18));
        layout.AddChild(credit);

        // A wrapping label has no width of its own, so without this minimum it would collapse
        // inside the column.
        layout.AddChild(new Label
        {
            Text = Strings.Get("screens.about.blurb"),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(TextWidth, 0.0f),
        });

        Label copyright = Centered(Strings.Get("screens.about.copyright"), 14);
        copyright.AddThemeColorOverride("font_color", Palette.Muted);
        layout.AddChild(copyright);

        HBoxContainer buttons = new()
        {
            Alignment = BoxContainer.AlignmentMode.End,
        };
        buttons.AddThemeConstantOverride("separation", 12);

        Button licensesButton = new() { Text = Strings.Get("screens.about.licenses"), CustomMinimumSize = new Vector2(100, 0) };
        // Invoked at press time, so handlers attached after _Ready still receive it.
        licensesButton.Pressed += () => LicensesPressed?.Invoke();
        Button closeButton = new() { Text = Strings.Get("screens.close"), CustomMinimumSize = new Vector2(100, 0) };
        closeButton.Pressed += () => Closed?.Invoke();

        buttons.AddChild(licensesButton);
        buttons.AddChild(closeButton);
        layout.AddChild(buttons);

        (FocusLicenses ? licensesButton : closeButton).GrabFocus();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (!e.IsActionPressed("ui_cancel"))
        {
            return;
        }

        // Consumed here so screens beneath don't also act on the same Escape. Nothing in this
        // class frees the panel, which is left to whoever handles Closed.
        GetViewport().SetInputAsHandled();
        Closed?.Invoke();
    }

    static Label Centered(string text, int size)
    {
        Label label = new()
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        label.AddThemeFontSizeOverride("font_size", size);
        return label;
    }
}
