/*
 * Builds the Godot panel that shows the active map overlay. It has a header with a close button, a
 * column of choices for the current overlay, a framed readout with name, caption, minimap and
 * legend, and a grid of check boxes for picking an overlay. _Ready creates every child node and
 * must run before ShowOverlay or MapChanged, because both dereference the fields it fills.
 * Pressing a list item or the close button only raises OverlayPicked; ShowOverlay is what checks
 * the matching box and rebuilds the legend and choices. Choice radios write straight into the
 * OverlayLayer through its setters, and a traffic measure change also rebuilds the legend here.
 */
using System;
using System.Collections.Generic;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Game.Render;
using BrateTor.Sim;

namespace BrateTor.Game.UI;

/// <summary>
/// Names the active overlay and shows its legend beside a minimap, lists every overlay to pick from,
/// and offers whatever choices the active overlay has.
/// </summary>
public partial class OverlayPanel : PanelContainer
{
    /// <summary>
    /// Each inner array becomes one column of the pick list, and each tuple a heading key followed
    /// by its overlays in display order. The last column's empty key still adds a Heading label,
    /// only with empty text.
    /// </summary>
    private static readonly (string Heading, Overlay[] Overlays)[][] Columns =
    [
        [
            ("panels.overlay.group.networks", [Render.Overlay.Traffic]),
            ("panels.overlay.group.utilities", [Render.Overlay.Power, Render.Overlay.Water, Render.Overlay.RoadAccess]),
        ],
        [
            ("panels.overlay.group.services", [Render.Overlay.Jobs, Render.Overlay.School, Render.Overlay.Healthcare, Render.Overlay.Police, Render.Overlay.Fire]),
        ],
        [
            ("panels.overlay.group.land", [Render.Overlay.LandValue, Render.Overlay.Desirability, Render.Overlay.Density, Render.Overlay.Pollution, Render.Overlay.Noise]),
        ],
        [
            ("", [Render.Overlay.Crime, Render.Overlay.Happiness, Render.Overlay.Wealth, Render.Overlay.Resources, Render.Overlay.Topography]),
        ],
    ];

    /// <summary>The desirability overlay's four views, in <see cref="DesirabilityView"/> order.</summary>
    private static readonly string[] DesirabilityViewKeys =
    [
        "panels.overlay.h_low",
        "panels.overlay.h_mid",
        "panels.overlay.r_low",
        "panels.overlay.r_mid",
    ];

    /// <inheritdoc cref="DesirabilityViewKeys"/>
    private static readonly string[] DesirabilityTipKeys =
    [
        "panels.overlay.desirability.h_low.tip",
        "panels.overlay.desirability.h_mid.tip",
        "panels.overlay.desirability.r_low.tip",
        "panels.overlay.desirability.r_mid.tip",
    ];

    /// <summary>The size of the panel's small text: headings, choices and legend labels.</summary>
    internal const int SmallFont = 13;

    /// <summary>The legend column's minimum width.</summary>
    private const float LegendWidth = 130f;

    /// <summary>The choices column's minimum width.</summary>
    private const float ChoicesWidth = 110f;

    /// <summary>The height of the first ramp's colour bar; every later ramp gets half of it.</summary>
    private const float RampHeight = 110f;

    /// <summary>
    /// Filled by BuildList with one check box per listed overlay. ShowOverlay looks boxes up here,
    /// so None and any overlay missing from Columns have no entry. A repeated overlay would keep
    /// only its last box.
    /// </summary>
    private readonly Dictionary<Overlay, CheckBox> _items = [];

    /// <summary>
    /// These five nodes are created in _Ready and stay null until then, which is why their uses
    /// carry the null-forgiving operator.
    /// </summary>
    private Label? _title;
    private Label? _caption;
    private MiniMap? _miniMap;
    private VBoxContainer? _legend;
    private VBoxContainer? _choices;

    /// <summary>
    /// Handed on only to the minimap in _Ready.
    /// </summary>
    public required Mirror Mirror { get; init; }

    /// <inheritdoc cref="OverlayLayer"/>
    public required OverlayLayer Overlay { get; init; }

    /// <inheritdoc cref="MapView"/>
    public required MapView Map { get; init; }

    /// <summary>
    /// Like Mirror, used only to construct the minimap.
    /// </summary>
    public required MapCamera Camera { get; init; }

    /// <summary>The player picking a different overlay, or none via the panel's own close button.</summary>
    public event Action<Overlay>? OverlayPicked;

    /// <summary>The display name of an overlay.</summary>
    private static string NameOf(Overlay overlay) => Strings.Get(overlay switch
    {
        Render.Overlay.Power => "panels.overlay.power",
        Render.Overlay.Water => "panels.overlay.water",
        Render.Overlay.RoadAccess => "panels.overlay.road_access",
        Render.Overlay.Pollution => "panels.overlay.pollution",
        Render.Overlay.Noise => "panels.overlay.noise",
        Render.Overlay.LandValue => "panels.overlay.land_value",
        Render.Overlay.Traffic => "panels.overlay.traffic",
        Render.Overlay.Resources => "panels.overlay.resources",
        Render.Overlay.Desirability => "panels.overlay.desirability",
        Render.Overlay.Jobs => "panels.overlay.jobs",
        Render.Overlay.Happiness => "panels.overlay.happiness",
        Render.Overlay.School => "panels.overlay.school",
        Render.Overlay.Healthcare => "panels.overlay.healthcare",
        Render.Overlay.Police => "panels.overlay.police",
        Render.Overlay.Crime => "panels.overlay.crime",
        Render.Overlay.Fire => "panels.overlay.fire",
        Render.Overlay.Topography => "panels.overlay.topography",
        Render.Overlay.Density => "panels.overlay.density",
        Render.Overlay.Wealth => "panels.overlay.wealth",
        _ => "",
    });

    /// <summary>
    /// The add order fixes the layout: the header on top, then the body (choices, then readout),
    /// then the pick list at the bottom.
    /// </summary>
    public override void _Ready()
    {
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 8);
        AddChild(box);

        var header = new HBoxContainer();
        header.AddChild(new Label
        {
            Text = Strings.Get("panels.overlay.title"),
            ThemeTypeVariation = "StrongLabel",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        });
        // FocusMode None keeps the button from taking keyboard focus when clicked.
        var close = new Button { Text = "x", FocusMode = FocusModeEnum.None, TooltipText = Strings.Get("panels.overlay.off.tip") };
        // Reports None rather than hiding the panel itself; the panel hides only when
        // ShowOverlay(None) runs.
        close.Pressed += () => OverlayPicked?.Invoke(Render.Overlay.None);
        header.AddChild(close);
        box.AddChild(header);

        // Choices left, then the overlay's name, caption, minimap and legend in a grid beside them.
        var body = new HBoxContainer();
        body.AddThemeConstantOverride("separation", 10);
        box.AddChild(body);
        _choices = new VBoxContainer { CustomMinimumSize = new Vector2(ChoicesWidth, 0) };
        _choices.AddThemeConstantOverride("separation", 0);
        body.AddChild(_choices);

        var readout = new PanelContainer();
        readout.AddThemeStyleboxOverride("panel", Palette.Box(Palette.Raised, Palette.Line));
        body.AddChild(readout);
        var side = new VBoxContainer();
        side.AddThemeConstantOverride("separation", 6);
        readout.AddChild(side);
        // A two-column grid fills row by row, so the title and caption share the first row and the
        // minimap and legend the second. This puts the caption directly above the legend column.
        var row = new GridContainer { Columns = 2 };
        row.AddThemeConstantOverride("h_separation", 10);
        row.AddThemeConstantOverride("v_separation", 6);
        side.AddChild(row);
        _title = new Label { ThemeTypeVariation = "StrongLabel" };
        row.AddChild(_title);
        _caption = SmallLabel("");
        // Bottom alignment within a vertically filled cell lines the caption up with the bottom of
        // the title beside it.
        _caption.VerticalAlignment = VerticalAlignment.Bottom;
        _caption.SizeFlagsVertical = SizeFlags.Fill;
        row.AddChild(_caption);

        // The minimap shares the panel's mirror, layer, map and camera; the init-only properties
        // are already set when _Ready runs.
        _miniMap = new MiniMap { Mirror = Mirror, Overlay = Overlay, Map = Map, Camera = Camera };
        _miniMap.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        row.AddChild(_miniMap);

        _legend = new VBoxContainer { CustomMinimumSize = new Vector2(LegendWidth, 0) };
        _legend.AddThemeConstantOverride("separation", 4);
        row.AddChild(_legend);

        box.AddChild(BuildList());
    }

    private Control BuildList()
    {
        // One group spans every column, so checking any overlay unchecks whichever was checked
        // before.
        var group = new ButtonGroup();
        var columns = new HBoxContainer();
        columns.AddThemeConstantOverride("separation", 14);
        foreach (var column in Columns)
        {
            var box = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            box.AddThemeConstantOverride("separation", 0);
            foreach (var (heading, overlays) in column)
            {
                // The empty key is passed through as is instead of being looked up.
                box.AddChild(Heading(heading == "" ? "" : Strings.Get(heading)));
                foreach (var overlay in overlays)
                {
                    var item = new CheckBox { Text = NameOf(overlay), ButtonGroup = group, FocusMode = FocusModeEnum.None };
                    item.AddThemeFontSizeOverride("font_size", SmallFont);
                    Flatten(item);
                    // The foreach variable is fresh on each iteration, so every box's handler
                    // reports its own overlay.
                    item.Pressed += () => OverlayPicked?.Invoke(overlay);
                    _items[overlay] = item;
                    box.AddChild(item);
                }
            }
            columns.AddChild(box);
        }
        return columns;
    }

    private static Label Heading(string text)
    {
        var heading = new Label { Text = text };
        heading.AddThemeFontSizeOverride("font_size", SmallFont);
        heading.AddThemeColorOverride("font_color", Palette.Muted);
        return heading;
    }

    /// <summary>
    /// Shared with AddRadio. Every lit state uses the same stylebox, so hovering or checking
    /// changes only the fill, never the padding.
    /// </summary>
    internal static void Flatten(CheckBox item)
    {
        // The flat box's 1 of top/bottom padding is this list's denseness; the hover/checked boxes need the same allowance or the text jumps by it.
        var rest = Palette.Box(Colors.Transparent, null, 4);
        rest.ContentMarginTop = rest.ContentMarginBottom = 1;
        var lit = Palette.Box(Palette.Raised, null, 4);
        lit.ContentMarginTop = lit.ContentMarginBottom = 1;
        item.AddThemeStyleboxOverride("normal", rest);
        item.AddThemeStyleboxOverride("pressed", lit);
        item.AddThemeStyleboxOverride("hover", lit);
        item.AddThemeStyleboxOverride("hover_pressed", lit);
        // The three lit states use the main text colour while an idle box uses the muted one, so
        // the checked or hovered item stands out.
        foreach (var state in new[] { "font_pressed_color", "font_hover_pressed_color", "font_hover_color" })
        {
            item.AddThemeColorOverride(state, Palette.Text);
        }
        item.AddThemeColorOverride("font_color", Palette.Muted);
    }

    /// <summary>
    /// Only forwards the changes; the minimap does the work.
    /// </summary>
    public void MapChanged(MirrorChanges changes) => _miniMap!.MapChanged(changes);

    public void ShowOverlay(Overlay mode)
    {
        // None just hides the panel and leaves its contents stale; the next visible overlay
        // rebuilds them.
        Visible = mode != Render.Overlay.None;
        if (!Visible)
        {
            return;
        }
        _title!.Text = NameOf(mode);
        // An overlay missing from the list leaves the previously checked box as it was.
        if (_items.TryGetValue(mode, out var item))
        {
            // Checks the box without emitting Pressed, so no pick is reported. The shared group
            // unchecks the previous overlay.
            item.ButtonPressed = true;
        }
        // The layer's current traffic view is passed so that a traffic legend matches the selected
        // measure.
        ShowLegend(OverlayLayer.LegendOf(mode, Overlay.TrafficView));
        ShowChoices(mode);
    }

    /// <summary>Rebuilds the legend column — ramps with their labels, then the swatches — from the overlay's legend.</summary>
    private void ShowLegend(OverlayLegend legend)
    {
        // QueueFree frees at the end of the frame, and GetChildren returns an array, so freeing
        // inside the loop does not disturb the iteration.
        foreach (var child in _legend!.GetChildren())
        {
            child.QueueFree();
        }
        // Only the first ramp's caption goes in the header cell, and it becomes empty when there
        // are no ramps or that caption is null.
        _caption!.Text = legend.Ramps.Length > 0 ? legend.Ramps[0].Caption ?? "" : "";
        for (var i = 0; i < legend.Ramps.Length; i++)
        {
            var ramp = legend.Ramps[i];
            if (i > 0)
            {
                _legend.AddChild(new Control { CustomMinimumSize = new Vector2(0, 4) });
            }
            // The first ramp's caption is already in the header, so only later ramps get a caption
            // inside the column.
            if (i > 0 && ramp.Caption != null)
            {
                _legend.AddChild(SmallLabel(ramp.Caption));
            }
            // The first ramp is 110 tall and each later one 55.
            var height = i == 0 ? RampHeight : RampHeight / 2f;
            var strip = new HBoxContainer();
            strip.AddThemeConstantOverride("separation", 6);
            strip.AddChild(new RampStrip { Colors = ramp.Colors, Height = height });
            var labels = new VBoxContainer { CustomMinimumSize = new Vector2(0, height) };
            // Expanding spacers between labels push the first label to the top and the last to the
            // bottom, spreading any middle ones evenly. A single label sits at the top.
            for (var j = 0; j < ramp.Labels.Length; j++)
            {
                if (j > 0)
                {
                    labels.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });
                }
                labels.AddChild(SmallLabel(ramp.Labels[j]));
            }
            strip.AddChild(labels);
            _legend.AddChild(strip);
        }
        // Swatches follow all ramps, each a 16 by 12 colour block beside its label.
        foreach (var swatch in legend.Swatches)
        {
            var item = new HBoxContainer();
            item.AddThemeConstantOverride("separation", 6);
            item.AddChild(new ColorRect { Color = swatch.Color, CustomMinimumSize = new Vector2(16, 12), SizeFlagsVertical = SizeFlags.ShrinkCenter });
            item.AddChild(SmallLabel(swatch.Label));
            _legend.AddChild(item);
        }
    }

    /// <summary>The overlay's own choice, if it has one: Jobs' wealth level, Desirability's four views, Traffic's measure
    /// and way. Emptied between overlays, so a choice never outlives its overlay.</summary>
    private void ShowChoices(Overlay mode)
    {
        // Only Jobs, Desirability and Traffic add choices; any other overlay leaves the column
        // empty.
        foreach (var child in _choices!.GetChildren())
        {
            child.QueueFree();
        }
        if (mode == Render.Overlay.Jobs)
        {
            // Each block of radios gets its own group, so exactly one wealth level, view, measure
            // or way can be checked.
            var group = new ButtonGroup();
            _choices.AddChild(Heading(Strings.Get("panels.overlay.open_to")));
            // The initial check comes from the layer's current value, so returning to an overlay
            // shows the choice it still uses.
            AddRadio(_choices, group, Strings.Get("panels.overlay.h_low"), Strings.Get("panels.overlay.jobs.h_low.tip"), Overlay.JobsLevel == Wealth.Low, () => Overlay.SetJobsLevel(Wealth.Low));
            AddRadio(_choices, group, Strings.Get("panels.overlay.h_mid"), Strings.Get("panels.overlay.jobs.h_mid.tip"), Overlay.JobsLevel == Wealth.Mid, () => Overlay.SetJobsLevel(Wealth.Mid));
            return;
        }
        if (mode == Render.Overlay.Desirability)
        {
            var group = new ButtonGroup();
            _choices.AddChild(Heading(Strings.Get("panels.overlay.desirable_to")));
            for (var i = 0; i < DesirabilityViewKeys.Length; i++)
            {
                // The index is cast straight to the enum, so DesirabilityView's values 0 to 3 and
                // both key arrays must keep the same order and length.
                var view = (Render.DesirabilityView)i;
                AddRadio(_choices, group, Strings.Get(DesirabilityViewKeys[i]), Strings.Get(DesirabilityTipKeys[i]), Overlay.DesirabilityView == view, () => Overlay.SetDesirabilityView(view));
            }
            return;
        }
        if (mode == Render.Overlay.Traffic)
        {
            var group = new ButtonGroup();
            _choices.AddChild(Heading(Strings.Get("panels.overlay.measure")));
            // Measure radios go through SetTrafficView, which also rebuilds the legend. Way radios
            // call the layer directly and leave the legend alone.
            AddRadio(_choices, group, Strings.Get("panels.overlay.congestion"), Strings.Get("panels.overlay.congestion.tip"), Overlay.TrafficView == TrafficView.Congestion, () => SetTrafficView(TrafficView.Congestion));
            AddRadio(_choices, group, Strings.Get("panels.overlay.volume"), Strings.Get("panels.overlay.volume.tip"), Overlay.TrafficView == TrafficView.Volume, () => SetTrafficView(TrafficView.Volume));
            var way = new ButtonGroup();
            // An 8-pixel spacer separates the measure block from the way block.
            _choices.AddChild(new Control { CustomMinimumSize = new Vector2(0, 8) });
            _choices.AddChild(Heading(Strings.Get("panels.overlay.way")));
            foreach (var (key, tip, value) in new (string Key, string Tip, TrafficWay Way)[]
                     {
                         ("panels.overlay.car", "panels.overlay.car.tip", TrafficWay.Car),
                         ("panels.overlay.rail", "panels.overlay.rail.tip", TrafficWay.Rail),
                         ("panels.overlay.pedestrian", "panels.overlay.pedestrian.tip", TrafficWay.Foot),
                     })
            {
                // The deconstructed value is fresh on each iteration, so each radio sets its own
                // way.
                AddRadio(_choices, way, Strings.Get(key), Strings.Get(tip), Overlay.TrafficWay == value, () => Overlay.SetTrafficWay(value));
            }
        }
    }

    /// <summary>Switches the traffic view and rebuilds the legend to match it.</summary>
    private void SetTrafficView(TrafficView view)
    {
        // The legend is rebuilt with the traffic overlay and the new view, the same inputs
        // ShowOverlay uses for traffic.
        Overlay.SetTrafficView(view);
        ShowLegend(OverlayLayer.LegendOf(Render.Overlay.Traffic, view));
    }

    /// <summary>
    /// ButtonPressed is assigned after ButtonGroup in the initializer, so the group unchecks
    /// others. This programmatic check does not raise Pressed, so pick runs only on a user press.
    /// </summary>
    private static void AddRadio(Container box, ButtonGroup group, string text, string tooltip, bool on, Action pick)
    {
        var item = new CheckBox { Text = text, ButtonGroup = group, ButtonPressed = on, FocusMode = FocusModeEnum.None, TooltipText = tooltip };
        item.AddThemeFontSizeOverride("font_size", SmallFont);
        Flatten(item);
        item.Pressed += pick;
        box.AddChild(item);
    }

    /// <summary>
    /// Unlike Heading, it keeps the theme's normal text colour.
    /// </summary>
    private static Label SmallLabel(string text)
    {
        var label = new Label { Text = text };
        label.AddThemeFontSizeOverride("font_size", SmallFont);
        return label;
    }

    /// <summary>One legend ramp's colours painted top-down as equal bands along a fixed-width bar of the given height.</summary>
    private partial class RampStrip : Control
    {
        public required Color[] Colors { get; init; }

        public required float Height { get; init; }

        /// <summary>
        /// The bar is 14 wide and as tall as requested; the legend's label column is given the same
        /// height.
        /// </summary>
        public override void _Ready() => CustomMinimumSize = new Vector2(14, Height);

        public override void _Draw()
        {
            // A 110-high bar with 5 colours gets bands 22 high, top to bottom in array order.
            var stripHeight = Size.Y / Colors.Length;
            for (var i = 0; i < Colors.Length; i++)
            {
                // Each band reaches half a unit into the next one, so fractional band heights
                // leave no gaps between colours.
                DrawRect(new Rect2(0, i * stripHeight, Size.X, stripHeight + 0.5f), Colors[i]);
            }
        }
    }
}
