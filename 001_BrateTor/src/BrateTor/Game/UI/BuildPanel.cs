using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Sim;
using static BrateTor.Game.UI.Palette;

namespace BrateTor.Game.UI;

/// <summary>
/// Every tool on one panel, opened from the hotbar rather than taking a bar slot of its own.
/// Picking puts the tool in the hand, which then builds until something else is chosen — or
/// assigns to the hotbar slot it was opened from.
/// </summary>
public partial class BuildPanel : PanelContainer
{
    public event Action<Slot> Picked;
    public event Action<int, Slot?> Assigned;

    private const int Columns = 4;
    private const int ColumnGap = 12;
        private const int GroupGap = 10;
    private const int EntryWidth = 150;

    /// <summary>Small: the badge sits beside a name, in a heading row.</summary>
    private const int BadgeSize = 20;
    private const float MaxListHeight = 400;

    /// <summary>A size row is shorter than an entry, so its names fit beside its pictures.</summary>
    private const int HeadingHeight = 24;

    /// <summary>
    /// A slot of -1 means picking; any slot of 0 or above means assigning to that hotbar slot.
    /// </summary>
    public bool Assigning => _slot >= 0;
    public Mirror Mirror { get; init; }

    public ToolController Controller { get; init; }
    /// <summary>
    /// Without a controller, new entries face south, as a controller starts.
    /// </summary>
    private Facing Facing => Controller?.Facing ?? Facing.South;

    /// <summary>Which hotbar slot this is choosing for, and the current pick wherever there is one to reuse.</summary>
    private int _slot = -1;
    private Slot? _current;

    private Label _title;
    private LineEdit _search;
    private Control _assignRow;
    private Button _useCurrent;
    private Button _clear;
    private HBoxContainer _grid;
    private readonly VBoxContainer[] _columns = new VBoxContainer[Columns];
    private ScrollContainer _scroll;

    private readonly List<Group> _groups = new();
    private sealed record Group(string Label, Control Box, Entry Head, List<Entry> Entries);

    /// <summary>One tool — or, for a size group, one zone at one density, the tool untuned.</summary>
    private sealed class Entry
    {
        public readonly ToolTipButton Button;
        public readonly string Name;
        public readonly string Search;
        /// <summary>
        /// Fixed by the row itself — a zone at a density — rather than read off the controller,
        /// which is what the pick view does.
        /// </summary>
        private readonly Slot _slot;
        private readonly BuildPanel _panel;
        private readonly bool _pick;

        /// <summary>
        /// The density this entry stands for, if it is one: pinned the same way
        /// <see cref="_slot"/> is, and what the row's picture is read from.
        /// </summary>
        private readonly Density? _density;

        /// <summary>
        /// The tool's own pixels where there are any to draw — see <see cref="ToolIcons.ListPicture"/>
        /// and <see cref="ToolIcons.DensityPicture"/> for which tools these are.
        /// </summary>
        private readonly ImageTexture _picture;

        public Entry(BuildPanel panel, Slot slot, string name, bool pick, bool heading = false, string search = null)
        {
            _panel = panel;
            _slot = slot;
            _pick = pick;
            Name = name;
            Search = search ?? name;

            // Only a zone tool with a positive setting pins a density. A setting of 0 or below
            // leaves the entry without one and never locked.
            _density = Tools.IsZoneTool(slot.Tool) && slot.Setting > 0
                ? (Density)slot.Setting : null;

            // The badge takes priority for a group, then the density picture, then the list
            // picture. With none of these, the 18-pixel glyph is used instead.
            _picture = slot.IsGroup
                ? ToolIcons.Badge(slot.Tool, BadgeSize)
                : _density is { } pinned
                    ? ToolIcons.DensityPicture(Tools.ZoneOf(slot.Tool), pinned, HeadingHeight)
                    : ToolIcons.ListPicture(slot.Tool, slot.Setting);
            // The tool's own picture over the glyph standing in for it.
            var icon = _density is { } d ? ToolIcons.OfDensity(Tools.ZoneOf(slot.Tool), d) : ToolIcons.Of(slot.Tool);

            Button = new ToolTipButton
            {
                Text = name,
                Icon = _picture ?? ToolIcons.Texture(icon, 18),
                Alignment = HorizontalAlignment.Left,
                FocusMode = FocusModeEnum.None,
                CustomMinimumSize = new Vector2(EntryWidth, 28)
            };
            Button.AddThemeFontSizeOverride("font_size", 13);
            if (heading)
            {
                Button.Flat = true;
                Button.CustomMinimumSize = new Vector2(EntryWidth, HeadingHeight);
                Button.AddThemeColorOverride("font_color", Muted);
            }
            // This theme tints an icon with font_color, which would repaint a picture, and every
            // icon variant needs its own tint.
            if (_picture is not null)
            {
                foreach (var variant in new[] { "normal", "hover", "pressed", "hover_pressed", "focus" })
                {
                    Button.AddThemeColorOverride("icon_" + variant + "_color", Colors.White);
                }
                Button.AddThemeColorOverride("icon_disabled_color", ToolIcons.PictureDimmed);
            }
            Button.Pressed += Press;
            // Only drag data is forwarded; drop checks and drops stay with the button.
            Button.SetDragForwarding(
                Callable.From<Vector2, Variant>(HotbarDrag),
                default, default);
        }

        /// <summary>
        /// What to build with: this row's tool and setting, except that a tool with a setting of
        /// its own on the pick view takes whatever that setting and the facing are now.
        /// </summary>
        private Slot Chosen()
        {
            return _pick && _panel.Controller is { } tools
                ? new Slot(_slot.Tool, tools.SettingOf(_slot.Tool), tools.Facing)
                : _slot;
        }

        public void Press()
        {
            _panel.Finish(Chosen());
        }

        /// <summary>Gray out and re-label against the unlock tree and the money.</summary>
        /// <param name="m">The simulation state to check unlocks and cost against.</param>
        public void Sync(Mirror m)
        {
            string done = _slot.IsGroup ? null : Tools.Done(_slot.Tool, m);
            var zone = Tools.ZoneOf(_slot.Tool);
            bool locked = _density is { } density && !Tools.Open(zone, density, m);
            Button.Disabled = done != null || locked;
            if (_picture is not null)
            {
                Button.Icon = Button.Disabled ? ToolIcons.Grayed(_picture) : _picture;
            }

            string cost = _slot.IsGroup
                ? Tools.GroupCost(Tools.GroupOf(_slot.Tool), m.Tuning)
                : Tools.CostLabel(_slot.Tool, m.Tuning, _slot.Setting);
            // A done message wins over a lock. _density.Value is read only when locked, and locked
            // already requires a density.
            string why = done ?? (locked ? Tools.Unlocks(zone, _density.Value, m.Tuning) : "");
            // A blocked entry shows why it is blocked. Otherwise it shows its cost.
            Button.TooltipText = why != "" ? why : cost;

            var size = _slot.IsGroup ? Tools.GroupOf(_slot.Tool) : null;
            var hint = why != "" ? why
                : size is not { HasChoice: true } ? Tools.Hint(_slot.Tool)
                : Tools.IsZoneTool(_slot.Tool) ? Strings.Get("tools.build.zone_hint")
                : Strings.Get(Toolbar.SetKey(size,
                    "tools.build.group_hint", "tools.build.group_hint_column", "tools.build.group_hint_shape"));
            // The tip is rebuilt only when the hint text changes or a different tuning object
            // arrives. Tuning is compared by identity, so this runs every frame without
            // allocating.
            if (Button.Tip is not { } t || t.Hint != hint || !ReferenceEquals(t.Tuning, m.Tuning))
            {
                Button.Tip = new ToolTipOf(_slot.Tool, _slot.Setting, m.Tuning, hint, _slot.IsGroup);
            }
        }

        private Variant HotbarDrag(Vector2 _ = default)
        {
            // A group keeps its own setting when dragged but takes the panel's current facing.
            var source = _slot.IsGroup ? _slot with { Facing = _panel.Facing } : Chosen();
            // The button's picture, not the controller's remembered setting —
            // see Toolbar.DragPreview.
            Button.SetDragPreview(Toolbar.DragPreview(Button.Icon));
            return Hotbar.DragData(source);
        }
    }

    public override void _Ready()
    {
        Visible = false;
        ToolIcons.DrawAhead();
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 6);
        AddChild(box);

        var header = new HBoxContainer();
        _title = new Label { ThemeTypeVariation = "StrongLabel", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        header.AddChild(_title);
        var close = new Button { Text = "x", FocusMode = FocusModeEnum.None, TooltipText = Strings.Get("tools.build.close") };
        close.Pressed += Close;
        header.AddChild(close);
        box.AddChild(header);

        _search = new LineEdit { PlaceholderText = Strings.Get("tools.build.search"), ClearButtonEnabled = true };
        _search.TextChanged += _ => Filter();
        _search.TextSubmitted += _ => PickFirst();
        _search.GuiInput += e =>
        {
            if (e.IsActionPressed("cancel"))
            {
                Close();
                // The cancel is consumed here so it closes only this panel.
                _search.AcceptEvent();
            }
        };
        box.AddChild(_search);

        // The tool you are on can be put somewhere else without scrolling; clearing only shows
        // once there is something behind the slot.
        var assigning = new HBoxContainer();
        assigning.AddThemeConstantOverride("separation", 6);
        _useCurrent = new Button { FocusMode = FocusModeEnum.None };
        // The button is shown only when there is a current pick, and this guard covers a press
        // anyway.
        _useCurrent.Pressed += () => { if (_current is { } s) Finish(s); };
        assigning.AddChild(_useCurrent);

        _clear = new Button { Text = Strings.Get("tools.build.clear_slot"), FocusMode = FocusModeEnum.None };
        // The event must fire before Close, which resets _slot to -1. A null slot clears it.
        _clear.Pressed += () => { Assigned?.Invoke(_slot, null); Close(); };
        assigning.AddChild(_clear);
        _assignRow = assigning;
        box.AddChild(assigning);

        _grid = new HBoxContainer();
        _grid.AddThemeConstantOverride("separation", ColumnGap);
        for (int c = 0; c < Columns; c++)
        {
            _columns[c] = new VBoxContainer { CustomMinimumSize = new Vector2(EntryWidth, 0) };
            _columns[c].AddThemeConstantOverride("separation", GroupGap);
            _grid.AddChild(_columns[c]);
        }
        // Width comes from the scroll's minimum size set in _Process, not from a horizontal
        // scroll.
        _scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _scroll.AddChild(_grid);
        box.AddChild(_scroll);
    }

    public void OpenToPick()
    {
        _slot = -1;
        _title.Text = Strings.Get("tools.build.title");
        _assignRow.Visible = false;
        Fill(false);
        Open();
    }

    public void OpenToAssign(int slot, string title, Slot? current, bool filled)
    {
        _slot = slot;
        _current = current;
        _title.Text = title;
        _assignRow.Visible = true;
        _useCurrent.Visible = current.HasValue;
        if (current is { } s)
        {
            _useCurrent.Text = Strings.Get("tools.build.use", ("slot", s.Describe()));
        }
        _clear.Visible = filled;
        Fill(true);
        Open();
    }

    /// <summary>Opens to choose what slot <paramref name="slot"/> of hotbar set <paramref name="set"/> holds,
    /// from the settings, where no tool is in hand to reuse.</summary>
    public void Open(int set, int slot)
    {
        var title = Strings.Get("tools.build.assign", ("set", ((set + 1) % 10).ToString()), ("slot", slot + 1));
        OpenToAssign(slot, title, null, Hotbar.SetSlots(set)[slot] != null);
    }

    private void Open()
    {
        // The search is reset on every open, so a filter from the last time never carries over.
        _search.Text = "";
        Filter();
        Visible = true;
        // Focus is taken after showing, since a hidden control cannot hold it.
        _search.GrabFocus();
    }

    public void Close()
    {
        if (!Visible)
        {
            return;
        }
        Visible = false;
        // Resetting the slot makes a closed panel report that it is not assigning.
        _slot = -1;
        _search.ReleaseFocus();
    }

    private void Fill(bool assigning)
    {
        foreach (var box in _columns)
        {
            foreach (var child in box.GetChildren())
            {
                child.QueueFree();
            }
        }
        // Old boxes are only queued for freeing, so they linger until the frame ends. Clearing the
        // list keeps Filter, Arrange and Sync off them.
        _groups.Clear();

        // Every box goes into the first column until Arrange measures it, so the search sees
        // them in the established groups rather than rebuilding on each keystroke.
        foreach (var group in Tools.Groups)
        {
            // ShrinkBegin keeps a box at its own height instead of stretching to fill the column.
            var box = new VBoxContainer { SizeFlagsVertical = SizeFlags.ShrinkBegin };
            box.AddThemeConstantOverride("separation", 2);
            var entries = new List<Entry>();

            // The group's own picture leads it where there is one — a second button carrying
            // the whole group's setting — rather than a bare name above the tools' own.
            var badged = Tools.Badged.FirstOrDefault(b => b.NameKey == group.LabelKey);
            Entry head = null;
            if (badged is not null)
            {
                head = new Entry(this, new Slot(badged.Lead, -1, Facing), badged.Name, !assigning, heading: true);
                box.AddChild(head.Button);
            }
            else
            {
                // A heading, not a tool: a plain label the search always shows, so a tool's own
                // name never decides whether its column's heading survives filtering.
                var heading = new Label
                {
                    Text = group.Label,
                    CustomMinimumSize = new Vector2(0, HeadingHeight),
                    VerticalAlignment = VerticalAlignment.Center
                };
                heading.AddThemeFontSizeOverride("font_size", ColumnGap);
                heading.AddThemeColorOverride("font_color", Muted);
                box.AddChild(heading);
            }

            foreach (var tool in group.Members)
            {
                var set = Tools.GroupOf(tool);
                // Guards are tried in order: zones first, then parks and other tools only when
                // picking. While assigning, everything but zones falls to the default, which lists
                // one entry per setting.
                switch (true)
                {
                    case var _ when Tools.IsZoneTool(tool):
                    {
                        var kind = Tools.ZoneOf(tool);
                        // A zone's densities are not always 1–5 — see Tools.DensitiesOf.
                        var densities = !assigning || Controller is not { } c
                            ? Tools.DensitiesOf(kind).Select(d => (int)d.Item1).ToArray()
                            : Tools.Settings(tool, c.Mirror);
                        foreach (int setting in densities)
                        {
                            var label = Names.Density(kind, (Density)setting);
                            entries.Add(new Entry(this, new Slot(tool, setting, Facing), label, false,
                                                 search: set?.Name + " " + label));
                        }
                        break;
                    }
                    case var _ when !assigning && tool == Tool.Park:
                    {
                        foreach (int setting in Tools.Settings(tool, null))
                        {
                            var noun = Tools.ParkLookName(setting);
                            var size = Strings.Get(Tools.ParkSizes[(int)Tools.ParkOf(setting).Value.Item1].Item2);
                            entries.Add(new Entry(this, new Slot(tool, setting, Facing), noun, false,
                                                 search: $"{set?.Name} {size} {noun}"));
                        }
                        break;
                    }
                    case var _ when !assigning:
                        // A group's picture stands for the whole group.
                        if (set is null || set.IsSet || !set.HasChoice)
                        {
                            // Setting 0 and south-east are fixed here. Because this entry picks,
                            // Chosen swaps in the controller's setting and facing at press time.
                            entries.Add(new Entry(this, new Slot(tool, 0, Facing.SouthEast), Tools.FullLabel(tool), true));
                        }
                        break;
                    default:
                    {
                        foreach (int setting in Tools.Settings(tool, Controller?.Mirror))
                        {
                            var target = new Slot(tool, setting, Facing);
                            entries.Add(new Entry(this, target, Describe(target), false));
                        }
                        break;
                    }
                }
            }

            foreach (var entry in entries)
            {
                box.AddChild(entry.Button);
            }
            _groups.Add(new Group(group.Label, box, head, entries));
            // Every box starts in column 0; Arrange moves it into place after Filter sets
            // visibility.
            _columns[0].AddChild(box);
        }
    }

    /// <summary>The tool's full label, with its setting's name where it has one.</summary>
    private static string Describe(Slot slot) =>
        Tools.SettingName(slot.Tool, slot.Setting) is not { } summary
            ? Tools.FullLabel(slot.Tool)
            : $"{Tools.FullLabel(slot.Tool)}, {Strings.Lower(summary)}";

    private void Filter()
    {
        string terms = _search.Text.Trim();
        foreach (var group in _groups)
        {
            // An empty search matches everything, because Contains with an empty string is always
            // true, so clearing the box shows every group.
            bool titled = group.Label.Contains(terms, StringComparison.OrdinalIgnoreCase);
            bool any = false;
            foreach (var entry in group.Entries)
            {
                entry.Button.Visible = titled
                    || entry.Search.Contains(terms, StringComparison.OrdinalIgnoreCase);
                any |= entry.Button.Visible;
            }
            // A group whose label matches stays visible even when none of its entries do.
            group.Box.Visible = any || titled;
        }
        Arrange();
    }

    /// <summary>Reflow into <see cref="Columns"/> columns, each group into the shortest one.</summary>
    private void Arrange()
    {
        var heights = new float[Columns];
        foreach (var group in _groups)
        {
            int shortest = 0;
            for (int c = 1; c < Columns; c++)
            {
                // A column must be more than half a pixel shorter to win, so ties and rounding
                // noise keep the leftmost column. With heights 10, 10, 5, 5 the group goes to
                // column 2, not 3.
                if (heights[c] < heights[shortest] - 0.5f)
                {
                    shortest = c;
                }
            }
            if (group.Box.GetParent() != _columns[shortest])
            {
                group.Box.Reparent(_columns[shortest], false);
            }
            // Moving to the end even when the parent is unchanged keeps each column in the order
            // of _groups, since the groups are visited in that order.
            _columns[shortest].MoveChild(group.Box, -1);
            // Hidden groups are still placed, so their order is kept, but they add no height. A
            // filtered-out group therefore never pushes later groups into another column.
            if (group.Box.Visible)
            {
                // GroupGap is added because it is the separation each column puts between its
                // boxes.
                heights[shortest] += group.Box.GetCombinedMinimumSize().Y + GroupGap;
            }
        }
    }

    /// <summary>Enter builds what the search first matches — the size rows and the flat list alike.</summary>
    private void PickFirst()
    {
        string terms = _search.Text.Trim();
        foreach (var group in _groups)
        {
            // A group's head is tried before its entries and matched on its name alone. With an
            // empty search, the first visible head is the one pressed.
            if (group.Head is { } head && group.Box.Visible && head.Name.Contains(terms, StringComparison.OrdinalIgnoreCase))
            {
                head.Press();
                return;
            }
            foreach (var entry in group.Entries)
            {
                // Disabled entries are skipped, so Enter never builds something locked or
                // unaffordable.
                if (entry.Button.Visible && !entry.Button.Disabled)
                {
                    entry.Press();
                    return;
                }
            }
        }
    }

    private void Finish(Slot slot)
    {
        if (Assigning)
        {
            Assigned?.Invoke(_slot, slot);
        }
        else
        {
            Picked?.Invoke(slot);
        }
        // Close comes last for the same reason: it resets _slot, which the Assigning check and the
        // event both read.
        Close();
    }

    /// <summary>Keep the status line in step while open — costs move with the treasury.</summary>
    public override void _Process(double delta)
    {
        if (!Visible)
        {
            return;
        }
        // The dock measures this panel to position it, and it keeps what it first saw, so one
        // laid out while the grid still held every column — its width untruncated, its height
        // counted from the top — stays there after the filter makes both drop away.
        if (_search.Text.Trim().Length == 0)
        {
            var full = _grid.GetCombinedMinimumSize();
            // The height is capped and the rest scrolls. A grid measuring 636 by 900 gives a
            // scroll area of 648 by 400.
            var want = new Vector2(full.X + ColumnGap, Mathf.Min(full.Y, MaxListHeight));
            if (_scroll.CustomMinimumSize != want)
            {
                _scroll.CustomMinimumSize = want;
                // Zeroing the size makes the panel fall back to its new minimum, so it can shrink
                // as well as grow.
                Size = Vector2.Zero;
            }
        }
        // Entries are neither grayed nor retitled while assigning, or when there is no simulation
        // state to check against.
        if (Assigning || Mirror is null)
        {
            return;
        }
        foreach (var group in _groups)
        {
            group.Head?.Sync(Mirror);
            foreach (var entry in group.Entries)
            {
                entry.Sync(Mirror);
            }
        }
    }
}
