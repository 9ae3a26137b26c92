using Godot;
using BrateTor.Game.Render;
using BrateTor.Sim;

namespace BrateTor.Game.UI;

/// <summary>
/// <para>
/// The key for the routes layer: which trips and which modes of transport are
/// drawn, and what each colour means. It lives next to the map rather than in a
/// tab, so deciding what to look at never means leaving the place you are
/// looking at.
/// </para>
/// <para>
/// Every row is a checkbox over the shared <see cref="RouteFilter"/> — which is
/// the whole of what there is to choose, since the paths are where they are and
/// nothing can be refreshed or rebuilt.
/// </para>
/// </summary>
public partial class RouteLegend : PanelContainer
{
    /// <summary>
    /// The trip kinds are listed by hand, unlike the modes, so a kind missing here gets no row. The
    /// order here is the order of the rows.
    /// </summary>
    private static readonly (RouteKind Kind, string Phrase)[] Kinds =
    [
        (RouteKind.Commute, "inspect.route.kind.commute"),
        (RouteKind.Shopping, "inspect.route.kind.shopping"),
        (RouteKind.Freight, "inspect.route.kind.freight"),
    ];

    private static readonly Vector2I SwatchSize = new(16, 12);

    /// <summary>Raised when the panel is dismissed, so the toolbar can lift its own pressed state.</summary>
    public event System.Action? Closed;

    public required RouteFilter Filter { get; init; }

    /// <summary>What a mode is called in the panel — the same word the person ticking it means.</summary>
    public static string NameOf(RouteMode mode) => mode switch
    {
        RouteMode.Walk => Strings.Get("inspect.route.mode.walk"),
        RouteMode.Car => Strings.Get("inspect.route.mode.car"),
        RouteMode.Train => Strings.Get("inspect.route.mode.train"),
        RouteMode.Truck => Strings.Get("inspect.route.mode.truck"),
        _ => Strings.Get("inspect.route.mode.freight_train"),
    };

    public override void _Ready()
    {
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 0);
        AddChild(box);

        var head = new HBoxContainer();
        head.AddChild(new Label
        {
            Text = Strings.Get("inspect.route.legend.title"),
            ThemeTypeVariation = "StrongLabel",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        });
        var close = new Button { Text = "x", FocusMode = FocusModeEnum.None };
        close.Pressed += Close;
        head.AddChild(close);
        box.AddChild(head);

        box.AddChild(Heading(Strings.Get("inspect.route.legend.trips")));
        foreach (var (kind, phrase) in Kinds)
        {
            box.AddChild(Item(
                Strings.Get(phrase),
                swatch: null,
                on: Filter.Shows(kind),
                toggled: on => Filter.Set(kind, on)));
        }

        box.AddChild(Heading(Strings.Get("inspect.route.legend.modes")));
        // Every declared mode gets a row with its map colour, in declaration order, so a new mode
        // appears here without touching this loop.
        foreach (var mode in System.Enum.GetValues<RouteMode>())
        {
            box.AddChild(Item(
                NameOf(mode),
                RouteLayer.ColorOf(mode),
                Filter.Shows(mode),
                on => Filter.Set(mode, on)));
        }

        // Narrow by design: it keeps the map visible behind it, which is what
        // lets a person see what unticking something has removed.
        CustomMinimumSize = new Vector2(170, 0);
        Visible = false;
    }

    public void Open() => Visible = true;

    public void Close()
    {
        // Closed is raised only when the panel actually goes from shown to hidden, so a second
        // Close does not tell the toolbar twice.
        if (!Visible)
        {
            return;
        }

        Visible = false;
        Closed?.Invoke();
    }

    private static Label Heading(string text)
    {
        var label = new Label { Text = text };
        label.AddThemeFontSizeOverride("font_size", 13);
        label.AddThemeColorOverride("font_color", Palette.Muted);
        return label;
    }

    private static CheckBox Item(string text, Color? swatch, bool on, System.Action<bool> toggled)
    {
        var row = new CheckBox { Text = text, ButtonPressed = on, FocusMode = FocusModeEnum.None };
        // CheckBox inherits no font size of its own, so this is what keeps it
        // the same size as the rest of the panel.
        row.AddThemeFontSizeOverride("font_size", 13);
        OverlayPanel.Flatten(row);
        if (swatch is { } colour)
        {
            var image = Image.CreateEmpty(SwatchSize.X, SwatchSize.Y, false, Image.Format.Rgba8);
            // Alpha is forced to 1, so the swatch is solid even where the mode's map colour is
            // see-through.
            image.Fill(new Color(colour.R, colour.G, colour.B, 1));
            row.Icon = ImageTexture.CreateFromImage(image);
        }
        // This is hooked up after ButtonPressed is set, so putting the row in its starting state
        // never writes back into the filter.
        row.Toggled += on => toggled(on);
        return row;
    }
}
