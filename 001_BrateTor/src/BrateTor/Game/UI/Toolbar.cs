/*
 * Assembles the toolbar in _Ready and keeps it current through Refresh, which gets the city's
 * Mirror. _Ready builds the fixed key column, the hotbar, the options panel, the variation rows,
 * the key columns and the set picker, and hooks the controller and build panel events that keep
 * _activeSlot and _lastSite current. Refresh syncs every key from the tool in hand and the city,
 * then Arrange lays everything out from the bottom of the screen up. SizeHotbar and SizeColumn
 * grow the keys to the room available and only lay them out again when the size changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Game.Render;
using BrateTor.Sim;
using Zone = BrateTor.Sim.Zone;

namespace BrateTor.Game.UI;

/// <summary>
/// The bottom-left tool buttons. Hold left click to paint where the tool allows it.
/// </summary>
public partial class Toolbar : Control
{
    /// <summary>
    /// Effectively the floor of the key size. The real size is worked out in <see cref="SizeColumn"/>, which grows the keys to fill the room above the status panel.
    /// </summary>
    public const int KeySize = 56;

    /// <summary>
    /// These required init properties must be set when the toolbar is created; _Ready already reads
    /// Controller and Build.
    /// </summary>
    public required ToolController Controller { get; init; }
    public required BuildPanel Build { get; init; }
    public required Action ToggleReports { get; init; }
    /// <summary>Whether the reports panel is open, so its key can show it.</summary>
    public required Func<bool> ReportsOpen { get; init; }
    /// <summary>The overlays key: opens the map-layer panel.</summary>
    public required Action ToggleOverlays { get; init; }
    /// <summary>Whether the map layers panel is open, so its key can show it.</summary>
    public required Func<bool> OverlaysOpen { get; init; }
    /// <summary>The mail key: opens the letter list or closes it.</summary>
    public required Action ToggleMail { get; init; }
    /// <summary>Whether the letter list is open, so the key can show it.</summary>
    public required Func<bool> MailOpen { get; init; }
    /// <summary>Unread letters: the mail key shows the count while there are any.</summary>
    public required Func<int> Unread { get; init; }
    /// <summary>The menu key.</summary>
    public required Action OpenMenu { get; init; }
    /// <summary>The panel it shares the bottom of the screen with, so the column reaches up to level with it.</summary>
    public required Control Status { get; init; }
    /// <summary>Where the panels open from: right of the key column.</summary>
    public float PanelsLeft => 8 + _fixedKey + 8;
    /// <summary>Where a panel starts: right of the key column, or of an open column or options panel beside it.</summary>
    public float PanelsStart { get; private set; } = 72;
    /// <summary>
    /// The current key sides, both starting at KeySize; SizeHotbar and SizeColumn compare against
    /// them to skip relayout, and the column's keys never grow past _hotbarKey.
    /// </summary>
    private int _hotbarKey = KeySize;
    private int _fixedKey = KeySize;

    /// <summary>
    /// A shared shader that replaces each pixel's colour with its luma-weighted grey and keeps
    /// alpha; KeyButton.Sync applies it to disabled pictures.
    /// </summary>
    private static readonly ShaderMaterial Grayscale = new()
    {
        Shader = new Shader
        {
            Code = "shader_type canvas_item;\nvoid fragment() {\n    float g = dot(COLOR.rgb, vec3(0.299, 0.587, 0.114));\n    COLOR = vec4(vec3(g), COLOR.a);\n}",
        },
    };

    /// <summary>The key caps: neutral, so they read over any terrain colour.</summary>
    private static readonly Color KeyCap = new(0.36f, 0.42f, 0.48f, 0.7f);

    /// <summary>
    /// _fixed keeps the column's keys in order, bulldoze and dezone at 0 and 1 and then the zone
    /// and group keys; LayColumn and Arrange depend on that order.
    /// </summary>
    private readonly List<Fixed> _fixed = [];
    private readonly List<KeyButton> _slots = [];
    private readonly List<OptionRow> _rows = [];
    /// <summary>
    /// One column per painted zone, then the site column; Arrange places the first visible one.
    /// </summary>
    private readonly List<KeyColumn> _keyColumns = [];
    private readonly List<KeyRow> _variations = [];
    private readonly Button[] _setTabs = new Button[2];
    private Control _hotbarKeys;
    private ColorRect _tab;
    /// <summary>
    /// The site tool last in hand, so the resources key brings it back; Farmhouse until one has
    /// been used.
    /// </summary>
    private Tool _lastSite = Tool.Farmhouse;
    /// <summary>
    /// -1 while the city has a bratetor. Refresh sets it on every pass.
    /// </summary>
    private int _hallSlot = -1;
    /// <summary>The hotbar key the player just used, or -1.</summary>
    private int _activeSlot = -1;
    private static readonly Tool[] SiteTools = Tools.SiteTools;
    private static readonly Tool[] LandShapes = Tools.LandShapes;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        // Children are drawn in the order they are added, so later parts such as the key columns,
        // the tab and the set picker are drawn over the earlier ones.
        AddChild(BuildColumn());
        AddChild(BuildHotbar());
        AddChild(BuildOptions());
        foreach (var row in BuildVariations())
        {
            _variations.Add(row);
            AddChild(row.Root);
        }
        // LayColumn ran inside BuildColumn before these columns existed, so they start at their
        // own default of KeySize, the same size the fixed column starts at.
        foreach (var zone in ZoneExtensions.Painted) _keyColumns.Add(DensityColumn(zone));
        _keyColumns.Add(SiteColumn());
        foreach (var column in _keyColumns) AddChild(column.Root);
        _tab = new ColorRect { Visible = false, MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_tab);
        // Records the last site tool, and drops _activeSlot once the new tool is one that slot
        // does not cover; SlotCovers is false for -1, so with no active slot it simply stays at
        // -1.
        Controller.ToolChanged += tool =>
        {
            if (SiteTools.Contains(tool)) _lastSite = tool;
            if (!SlotCovers(_activeSlot, tool)) _activeSlot = -1;
        };
        // A pick from the build panel selects the slot directly rather than through a hotbar key,
        // so no key is left active.
        Build.Picked += slot =>
        {
            _activeSlot = -1;
            Controller.Select(slot);
        };
        Build.Assigned += (index, slot) => Hotbar.Set(index, slot);
        // Added last, so the picker is drawn over the other parts.
        _setPicker = BuildSetPicker();
        AddChild(_setPicker);
    }

    /// <summary>Brings every key, tab and panel up to date with the city and the tool in hand, then lays them out.</summary>
    public void Refresh(Mirror m)
    {
        var tool = Controller.Tool;
        foreach (var fix in _fixed) fix.Sync(tool);
        // The office key is locked with a reason while the city has no office setting, and a null
        // reason unlocks it.
        _office?.Lock(Tools.Settings(Tool.Office, m).Length == 0 ? Strings.Get("tools.fixed.office") : null);
        var shown = Hotbar.Shown;
        // Without a bratetor the first free slot offers one.
        _hallSlot = !m.HasBrateTor ? Math.Max(0, Array.IndexOf(shown, (Slot?)null)) : -1;
        for (var i = 0; i < _slots.Count; i++)
        {
            var key = _slots[i];
            // Every key starts enabled; only a gated slot is disabled below.
            key.Button.Disabled = false;
            if (i == _hallSlot)
            {
                key.Show(Tool.BrateTor, Strings.Get("tools.hotbar.hall_slot"));
                key.Button.Tip = new ToolTipOf(Tool.BrateTor, 0, m.Tuning, Strings.Get("tools.hotbar.hall_tip", ("hint", Tools.Hint(Tool.BrateTor))), false);
                // Pressed while the bratetor is in hand, unless another slot is active; pending,
                // and so pulsing, while it is not in hand.
                key.Sync(tool == Tool.BrateTor && (_activeSlot < 0 || _activeSlot == i), tool != Tool.BrateTor);
            }
            else if (shown[i] is { } slot)
            {
                (string, object) name = ("slot", slot.Describe());
                (string, object) hint = ("hint", Tools.Hint(slot.Tool));
                var group = slot.IsGroup ? Tools.GroupOf(slot.Tool) : null;
                // The tooltip is chosen by kind: a plain slot, a grouped set worded by how it is
                // picked, zone densities, or other variations.
                var tooltip = group == null || !group.HasChoice ? Strings.Get("tools.hotbar.slot", name, hint)
                    : group.IsSet ? Strings.Get(SetKey(group, "tools.hotbar.slot_set", "tools.hotbar.slot_set_column", "tools.hotbar.slot_set_shape"), name, ("list", GroupList(slot.Tool)))
                    : Tools.IsZoneTool(slot.Tool) ? Strings.Get("tools.hotbar.slot_densities", name, hint)
                    : Strings.Get("tools.hotbar.slot_variations", name, hint);
                key.Show(slot.Tool, tooltip, slot.Setting);
                // Group slots are never gated here; a single tool's Done reason disables the key
                // and replaces its tip.
                var done = slot.IsGroup ? null : Tools.Done(slot.Tool, m);
                key.Button.Disabled = done != null;
                var tip = done ?? (group == null || !group.HasChoice ? Strings.Get("tools.hotbar.tip", hint)
                    : group.IsSet ? Strings.Get(SetKey(group, "tools.hotbar.tip_set", "tools.hotbar.tip_set_column", "tools.hotbar.tip_set_shape"))
                    : Tools.IsZoneTool(slot.Tool) ? Strings.Get("tools.hotbar.tip_densities", hint)
                    : Strings.Get("tools.hotbar.tip_variations", hint));
                key.Button.Tip = new ToolTipOf(slot.Tool, slot.Setting, m.Tuning, tip, slot.IsGroup);
                // Pressed means: with an active slot, only that slot and only while it covers the
                // tool; otherwise any slot Holds matches. The band shows the zone colour for the
                // zone tools.
                key.Sync(_activeSlot < 0 ? Holds(slot) : _activeSlot == i && slot.Covers(tool), band: BandOf(slot.Tool));
            }
            else
            {
                // The cast picks the string overload, and a null icon clears the picture.
                key.Show((string)null, Strings.Get("tools.hotbar.empty"));
                key.Sync(false);
            }
        }
        // Each tab shows its row's set number and stays pressed while its picker is open.
        for (var row = 0; row < 2; row++)
        {
            _setTabs[row].Text = SetNumber(Hotbar.RowSet(row));
            _setTabs[row].SetPressedNoSignal(_setPicker.Visible && _pickerRow == row);
        }
        // The build key shows pressed only while the panel is open for picking.
        _buildKey.Sync(Build.Visible && !Build.Assigning);
        _inspectKey.Sync(tool == Tool.Inspect);
        _routeKey.Sync(tool == Tool.ShowRoute);
        _reportsKey.Sync(ReportsOpen());
        _overlaysKey.Sync(OverlaysOpen());
        _mailKey.Sync(MailOpen(), Unread());
        foreach (var column in _keyColumns) column.Sync(tool);
        // The options panel shows if any row wants it; Arrange hides it again unless a fixed key
        // is held.
        var options = false;
        foreach (var row in _rows) options |= row.Sync(tool);
        _options.Visible = options;
        _landLevel.Text = Controller.LandLevel.ToString();
        foreach (var row in _variations) row.Sync(tool);
        Arrange(tool);
    }

    /// <summary>Lays out the launch card, the hotbar, the key column and whatever opens beside or above them.</summary>
    private void Arrange(Tool tool)
    {
        // Everything hangs from the bottom edge: the status panel at the left, the launch card
        // right of it, the hotbar right of the card, and the key column above the status panel.
        var bottom = Size.Y - Margin;
        var status = Status.Size;
        var top = bottom - status.Y;
        Fit(_launch);
        _launch.Position = new Vector2(Margin + status.X + Margin, bottom - _launch.Size.Y);
        var left = _launch.Position.X + _launch.Size.X + Margin;
        // Sized from the card's height and the remaining width; this has to come before Fit, which
        // reads the new minimum size.
        SizeHotbar(_launch.Size.Y, Size.X - Margin - left);
        Fit(_hotbar);
        _hotbar.Position = new Vector2(left, bottom - _hotbar.Size.Y);
        // The column gets the height above the status panel less a margin at the top and bottom.
        SizeColumn(top - 2 * Margin);
        Fit(_column);
        _column.Position = new Vector2(Margin, top - Margin - _column.Size.Y);
        if (_setPicker.Visible)
        {
            // The size is reset so Fit can also shrink the picker after a refill.
            _setPicker.Size = Vector2.Zero;
            Fit(_setPicker);
            _setPicker.Position = new Vector2(_hotbar.Position.X, _hotbar.Position.Y - RowGap - _setPicker.Size.Y);
        }
        foreach (var row in _variations.Where(r => r.Root.Visible))
        {
            Fit(row.Root);
            row.Root.Position = new Vector2(_hotbar.Position.X, _hotbar.Position.Y - RowGap - row.Root.Size.Y);
        }
        // Back to the default on every pass; an open column or options panel pushes it further
        // right below.
        PanelsStart = PanelsLeft;
        var held = _fixed.FirstOrDefault(f => f.Holds(tool));
        var right = _column.Position.X + _fixedKey;
        _tab.Visible = false;
        if (held != null)
        {
            var open = _keyColumns.FirstOrDefault(d => d.Root.Visible);
            if (open != null)
            {
                // The column opens level with its key, pushed up where it would run past the bottom
                var rows = _fixed.Skip(2).Select(f => _column.Position.Y + f.Key.Button.Position.Y).ToArray();
                // The held key's position among those rows.
                var at = _fixed.IndexOf(held) - 2;
                // Clamped so every key of the column falls within the rows. Example: with 6 rows,
                // a 4-key column for the key at row 4 starts at min(4, 6 − 4 = 2), two rows up.
                var first = Math.Max(0, Math.Min(at, rows.Length - open.Count));
                open.Arrange(rows, first, right + TabGap);
                _tab.Color = Palette.Selected;
                // The tab sits at the held key's row, running from the column's right edge toward
                // the open column.
                _tab.Position = new Vector2(right, rows[at]);
                _tab.Size = new Vector2(RowBreak, _fixedKey);
                _tab.Visible = true;
                right = open.Root.Position.X + open.Root.Size.X;
                PanelsStart = right + Margin;
            }
        }
        // The options panel stays only while a fixed key is held.
        _options.Visible &= held != null;
        if (!_options.Visible || held == null) return;
        Fit(_options);
        var button = held.Key.Button;
        // Level with the held key, but pushed up so its bottom stays Margin above the top of the
        // status panel.
        var y = Math.Min(_column.Position.Y + button.Position.Y, top - Margin - _options.Size.Y);
        _options.Position = new Vector2(right + Margin, y);
        PanelsStart = _options.Position.X + _options.Size.X + Margin;
    }

    /// <summary>
    /// These parts sit in plain Controls that do no layout, so each is sized to its own combined
    /// minimum by hand.
    /// </summary>
    private static void Fit(Control part) => part.Size = part.GetCombinedMinimumSize();

    /// <summary>The zone colour a key shows under its picture, for the painted zone tools.</summary>
    private static Color? BandOf(Tool tool) => tool switch
    {
        Tool.Housing => Palette.Zone(Zone.Housing.Index()),
        Tool.Retail => Palette.Zone(Zone.Retail.Index()),
        Tool.Production => Palette.Zone(Zone.Manufacturing.Index()),
        Tool.Office => Palette.Zone(Zone.Office.Index()),
        _ => null,
    };

    /// <summary>A key: a group of tools behind one picture, standing for whichever one is held.</summary>
    private sealed class Fixed
    {
        public readonly string Action;
        public readonly KeyButton Key;
        private readonly ToolController _controller;
        /// <summary>
        /// The tools this key counts as holding; the first one is drawn and described.
        /// </summary>
        private readonly Tool[] _members;
        /// <summary>
        /// A null _select leaves the key disabled; a null _step makes next_option do nothing for
        /// it.
        /// </summary>
        private readonly Action _select;
        private readonly Action<int> _step;
        private readonly string _name;
        private readonly string _icon;
        private readonly string _badge;
        private readonly bool _picture;
        /// <summary>Draw the icon on a warning sign.</summary>
        private readonly bool _sign;
        private readonly string _hint;
        private string _why;

        public Fixed(ToolController controller, string action, string name, string icon, string badge, Tool[] members, Action select, Action<int> step, string hint
            , bool picture = false, bool sign = false)
        {
            _sign = sign;
            _hint = hint;
            _controller = controller;
            Action = action;
            _members = members;
            _select = select;
            _step = step;
            _name = name;
            _icon = icon;
            _badge = badge;
            _picture = picture;
            Key = new KeyButton(action, icon, name);
            Key.Button.Pressed += Press;
            Key.Button.Disabled = select == null;
        }

        public bool Holds(Tool tool) => _members.Contains(tool);

        /// <summary>
        /// Works as a toggle: it selects when none of its tools is in hand and otherwise puts the
        /// tool down; a disabled key ignores presses from its shortcut as well.
        /// </summary>
        public void Press()
        {
            if (Key.Button.Disabled) return;
            if (!Holds(_controller.Tool)) _select?.Invoke();
            else _controller.SetTool(Tool.None);
        }

        public void Step(int step) => _step?.Invoke(step);

        public void Sync(Tool tool)
        {
            // A picture key tries its picture again on each sync until one is shown.
            if (_picture && !Key.ShowsPicture) Key.Show(_members[0], Key.Button.TooltipText);
            Key.Sync(Holds(tool));
            Tip();
        }

        /// <summary>Grey the key out, or put it back. The gate's own reason replaces the name in the popup.</summary>
        public void Lock(string why)
        {
            // A key without a select action stays disabled even when the gate opens.
            Key.Button.Disabled = why != null || _select == null;
            Key.Button.TooltipText = why ?? _name;
            _why = why;
            Tip();
        }

        /// <summary>The key's tip.</summary>
        private void Tip()
        {
            var first = _members[0];
            var group = Tools.GroupOf(first);
            // The tip is marked selected when the key stands for a whole group with a choice, its
            // members matching the group's in order.
            var selected = group != null && group.HasChoice && group.Members.SequenceEqual(_members);
            Key.Button.Tip = new ToolTipOf(first, 0, _controller.Mirror.Tuning, _why ?? _hint, selected);
        }

        /// <summary>
        /// Redraws the art at the new size: a badge key gets a new badge, a picture key reloads its
        /// picture, a sign key is redrawn on the alarm sign; any other key keeps its icon.
        /// </summary>
        public void Resize(int key, Vector2 at)
        {
            Key.Button.Position = at;
            Key.Button.CustomMinimumSize = new Vector2(key, key);
            Key.Button.Size = new Vector2(key, key);
            if (_badge != null) Key.Show(ToolIcons.KeyBadge(_icon, _badge, (int)MathF.Round(key * BadgeShare)), _name);
            else if (_picture) Key.Show(_members[0], _name);
            else if (_sign) Key.Show(ToolIcons.Sign(_icon, Palette.Alarm, Key.PictureSide), _name);
            Tip();
        }
    }

    // SUBMENUS ---------------------------------------------------------------

    private Control _options;
    /// <summary>
    /// The stepper's value label, rewritten with the land level on each refresh.
    /// </summary>
    private Label _landLevel;
    /// <summary>A control of a tool's action, with the caption to put under it when it has one.</summary>
    private sealed record RowKey(Func<string> Icon, Func<string> Tooltip, Func<bool> IsOn, Action Press, Action RightPress = null, string Label = "", Func<int, ImageTexture> Picture = null, Func<string> Done = null);

    /// <summary>A row of its tool's variations, shown above the hotbar while that tool is the one in hand.</summary>
    private sealed class KeyRow
    {
        public readonly PanelContainer Root = new() { Visible = false };
        private readonly Func<Tool, bool> _shows;
        private readonly (RowKey Key, KeyButton Button)[] _keys;

        public KeyRow(Func<Tool, bool> shows, RowKey[] choices)
        {
            _shows = shows;
            var line = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            line.AddThemeConstantOverride("separation", 4);
            Root.AddChild(line);
            var keys = new List<(RowKey Key, KeyButton Button)>();
            foreach (var choice in choices)
            {
                // A null choice becomes an 11 px spacer that splits the row into groups.
                if (choice == null)
                {
                    line.AddChild(new Control { CustomMinimumSize = new Vector2(11, 0), MouseFilter = MouseFilterEnum.Ignore });
                    continue;
                }
                // The icon and tooltip are read once here, and again on every Sync.
                var key = new KeyButton(null, choice.Icon(), choice.Tooltip());
                key.Label(choice.Label);
                key.Button.CustomMinimumSize = new Vector2(KeySize, KeySize);
                key.Button.Pressed += choice.Press;
                var right = choice.RightPress;
                // A right click runs RightPress and is accepted, so it goes no further; in the
                // tree row it steps the brush down.
                if (right != null) key.Button.GuiInput += e =>
                {
                    if (e is not InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true }) return;
                    right();
                    key.Button.AcceptEvent();
                };
                line.AddChild(key.Button);
                keys.Add((choice, key));
            }
            _keys = [.. keys];
        }

        /// <summary>
        /// Only the minimum sizes change and the HBox lays them out; the zero size lets Fit work
        /// out the row's size again.
        /// </summary>
        public void Resize(int key)
        {
            foreach (var (_, button) in _keys) button.Button.CustomMinimumSize = new Vector2(key, key);
            Root.Size = Vector2.Zero;
        }

        public void Sync(Tool tool)
        {
            Root.Visible = _shows(tool);
            if (!Root.Visible) return;
            foreach (var (choice, key) in _keys)
            {
                // A Done reason disables the key and replaces its tooltip; a picture at this key's
                // side, when one is available, is shown in place of the icon.
                var done = choice.Done?.Invoke();
                key.Button.Disabled = done != null;
                var tip = done ?? choice.Tooltip();
                var art = choice.Picture?.Invoke(key.PictureSide);
                if (art != null) key.Show(art, tip);
                else key.Show(choice.Icon(), tip);
                key.Sync(choice.IsOn());
            }
        }
    }

    /// <summary>The variation rows: park sizes and looks, tree species and settings, and one row per grouped set picked from a row.</summary>
    private IEnumerable<KeyRow> BuildVariations()
    {
        var c = Controller;
        // The park row: one key per size, a spacer, then four looks whose names and pictures
        // follow the current size.
        yield return new KeyRow(t => t == Tool.Park, [.. Tools.ParkSizes.Select(s => new RowKey(() => ToolIcons.OfParkSize(s.Size), () => Variation(s.NameKey, s.DetailKey), () => c.ParkSize == s.Size, () => c.SetParkSize(s.Size))), null, .. Enumerable.Range(0, 4).Select(k => new RowKey(() => ToolIcons.OfLook((ParkLook)k), () => Variation(Tools.ParkLooksOf(c.ParkSize)[k].Item2, Tools.ParkLooksOf(c.ParkSize)[k].Item3), () => c.ParkLook == k, () => c.SetParkLook(k), null, "", side => ToolIcons.PictureSoon(Tool.Park, Tools.ParkSetting(c.ParkSize, k), side)))]);
        var densities = Tools.TreeDensities;
        // The current density's index, looked up again on each call.
        int DensityIndex() => Array.FindIndex(densities, d => d.Item1 == c.TreeDensity);
        // The tree row: species keys pressed only while not clearing, a spacer, a density key that
        // cycles to the next density and wraps, a clear toggle, and a brush key that steps the
        // radius up on a left click and down on a right click.
        yield return new KeyRow(t => t == Tool.Trees, [.. Tools.TreeSpecies.Select(s => new RowKey(() => ToolIcons.OfSpecies(s.Species), () => Variation(s.NameKey, s.DetailKey), () => !c.TreeClear && c.TreeSpecies == s.Species, () => c.SetTreeSpecies(s.Species), null, "", side => ToolIcons.PictureSoon(Tool.Trees, (byte)s.Species, side))), null
            , new RowKey(() => ToolIcons.OfTreeDensity(c.TreeDensity), () => Strings.Get("tools.trees.density_key", ("name", Strings.Get(densities[DensityIndex()].Item2)), ("detail", Strings.Lower(Strings.Get(densities[DensityIndex()].Item3)))), () => false, () => c.SetTreeDensity(densities[(DensityIndex() + 1) % densities.Length].Item1))
            , new RowKey(() => "M10 4a5 5 0 1 0 0 10a5 5 0 1 0 0-10M10 14v6M4 4l16 16", () => Strings.Get("tools.trees.clear_key"), () => c.TreeClear, () => c.SetTreeClear(!c.TreeClear))
            , new RowKey(() => ToolIcons.Brush(c.BrushRadius), () => Strings.Get("tools.trees.brush_key", ("radius", c.BrushRadius)), () => false, () => c.StepBrush(1), () => c.StepBrush(-1), "[ ]")]);
        // One row per grouped set picked from a row, shown while the picked group is that group
        // and holds the tool; a member gated by Done is disabled.
        foreach (var group in Tools.Badged.Where(g => g.IsSet && g.Picker == GroupPicker.Row))
            yield return new KeyRow(t => InRow(t) == group, [.. group.Members.Select(t => new RowKey(() => ToolIcons.Of(t), () => Strings.Get("tools.group_key", ("name", Tools.Label(t)), ("cost", Tools.CostLabel(t, c.Mirror.Tuning, 1)), ("hint", Tools.Hint(t))), () => c.Tool == t, () => c.SetToolInGroup(t), null, "", side => ToolIcons.PictureSoon(t, 0, side), () => Tools.Done(t, c.Mirror)))]);
    }

    /// <summary>The painted zone's column: a key per density.</summary>
    private KeyColumn DensityColumn(Zone zone)
    {
        var c = Controller;
        var tool = Tools.ToolOf(zone);
        return new KeyColumn(t => t == tool, BandOf(tool), [.. Tools.DensitiesOf(zone).Select(d =>
        {
            var densities = Names.Density(zone, d.Density);
            var builds = d.Name;
            // Locked gives null while the density is open for the city, otherwise a reason naming
            // what unlocks it; while locked the tip shows that unlock text in place of the hint.
            return new ColumnKey(ToolIcons.OfDensity(zone, d.Density), () => Tools.Open(zone, d.Density, c.Mirror) ? null : Strings.Get("tools.density_key.locked", ("density", densities), ("builds", builds), ("unlocks", Tools.Unlocks(zone, d.Density, c.Mirror.Tuning))), Strings.Get("tools.density_key", ("density", densities), ("builds", builds)), () => c.DensityOf(zone) == d.Density, () => c.SetDensity(zone, d.Density), side => ToolIcons.DensityPictureSoon(zone, d.Density, side), locked
                    => new ToolTipOf(tool, (byte)d.Density, c.Mirror.Tuning, locked == null ? Tools.Hint(tool) : Tools.Unlocks(zone, d.Density, c.Mirror.Tuning), false));
        })]);
    }

    private const int ClearKeys = 2;
    /// <summary>
    /// Icon and Tooltip are fixed when the column is built; Locked, IsOn, Picture and Tip are read
    /// on every sync.
    /// </summary>
    private sealed record ColumnKey(string Icon, Func<string> Locked, string Tooltip, Func<bool> IsOn, Action Pick, Func<int, ImageTexture> Picture = null, Func<string, ToolTipOf> Tip = null);

    /// <summary>The column a fixed key opens beside the key column: its keys, in a framed panel, with the band colour the held key shows.</summary>
    private sealed class KeyColumn
    {
        public readonly Panel Root = new() { Visible = false };
        private readonly Func<Tool, bool> _shows;
        private readonly Color? _band;
        private readonly (ColumnKey Key, KeyButton Button)[] _keys;
        /// <summary>
        /// The current key side, which sets the frame's width and height in Arrange.
        /// </summary>
        private int _key = KeySize;

        public KeyColumn(Func<Tool, bool> shows, Color? band, ColumnKey[] choices)
        {
            _shows = shows;
            _band = band;
            Root.AddThemeStyleboxOverride("panel", Palette.Box(Palette.Panel, Palette.Line, 4));
            _keys = [.. choices.Select(choice =>
            {
                var key = new KeyButton(null, choice.Icon, choice.Tooltip);
                key.Button.CustomMinimumSize = new Vector2(KeySize, KeySize);
                key.Button.Size = new Vector2(KeySize, KeySize);
                key.Button.Pressed += choice.Pick;
                Root.AddChild(key.Button);
                return (choice, key);
            })];
        }

        /// <summary>
        /// Arrange uses this to keep the column within the fixed column's rows.
        /// </summary>
        public int Count => _keys.Length;

        public void Resize(int key)
        {
            _key = key;
            foreach (var (_, button) in _keys)
            {
                button.Button.CustomMinimumSize = new Vector2(key, key);
                button.Button.Size = new Vector2(key, key);
            }
        }

        /// <summary>Puts each key level with a row of the key column, starting at <paramref name="first"/>, inside a frame a pad wide.</summary>
        public void Arrange(float[] rows, int first, float left)
        {
            // Each key sits at its row's offset from the first row, inside a ColumnPad frame; the
            // caller must keep first + Count within rows. Example: rows at 100, 164 and 228, first
            // 0, pad 4: keys at y 4, 68 and 132, the frame at y 96 and 128 + key + 8 tall.
            var top = rows[first];
            for (var k = 0; k < _keys.Length; k++) _keys[k].Button.Button.Position = new Vector2(ColumnPad, ColumnPad + rows[first + k] - top);
            Root.Position = new Vector2(left, top - ColumnPad);
            Root.Size = new Vector2(_key + 2 * ColumnPad, rows[first + _keys.Length - 1] - top + _key + 2 * ColumnPad);
        }

        public void Sync(Tool tool)
        {
            Root.Visible = _shows(tool);
            if (!Root.Visible) return;
            foreach (var (choice, key) in _keys)
            {
                var why = choice.Locked?.Invoke();
                key.Button.Disabled = why != null;
                var art = choice.Picture?.Invoke(key.PictureSide);
                if (art != null) key.Show(art, why ?? choice.Tooltip);
                else key.Show(choice.Icon, why ?? choice.Tooltip);
                key.Button.Tip = choice.Tip?.Invoke(why);
                var on = choice.IsOn();
                // The band shows only on the chosen key.
                key.Sync(on, band: on ? _band : null);
            }
        }
    }

    private Fixed _office;

    /// <summary>The fixed key column: bulldoze and dezone, then the zone, resources, manufacturing and landscaping keys.</summary>
    private Control BuildColumn()
    {
        var panel = new Control { MouseFilter = MouseFilterEnum.Ignore };
        var c = Controller;
        // Bulldoze shows its picture; dezone draws its icon on the alarm sign.
        var fixedTools = new[]
        {
            new Fixed(c, "tool_bulldoze", Tools.Label(Tool.Bulldoze), ToolIcons.Of(Tool.Bulldoze), null, [Tool.Bulldoze], () => c.SetTool(Tool.Bulldoze), null, Tools.Hint(Tool.Bulldoze), true),
            new Fixed(c, "tool_dezone", Tools.Label(Tool.Dezone), ToolIcons.Of(Tool.Dezone), null, [Tool.Dezone], () => c.SetTool(Tool.Dezone), null, Tools.Hint(Tool.Dezone), false, true),
        };
        fixedTools[0].Key.Outline(Palette.Alarm);
        fixedTools[1].Key.Outline(Palette.Alarm);
        _fixed.AddRange(fixedTools);
        _fixed.Add(new Fixed(c, "fixed_1", Strings.Get("common.zone.housing"), ToolIcons.Of(Tool.Housing), HousingBadge, [Tool.Housing], () => c.SetTool(Tool.Housing), step => c.StepDensity(Zone.Housing, step), DensityTip(Tool.Housing)));
        _fixed.Add(new Fixed(c, "fixed_2", Strings.Get("common.zone.retail"), ToolIcons.Of(Tool.Retail), RetailBadge, [Tool.Retail], () => c.SetTool(Tool.Retail), step => c.StepDensity(Zone.Retail, step), DensityTip(Tool.Retail)));
        // the office: dimmed until the city has a density it may build
        _office = new Fixed(c, "fixed_3", Strings.Get("common.zone.office"), "M6 21V4h9v17M15 9h4v12M3 21h18M9 7h3M9 11h3M9 15h3", OfficeBadge, [Tool.Office], () => c.SetTool(Tool.Office), step => c.StepDensity(Zone.Office, step), DensityTip(Tool.Office));
        _fixed.Add(_office);
        // the resources key: whichever site tool it last left in hand, with the others one step away
        _fixed.Add(new Fixed(c, "fixed_4", Strings.Get("tools.fixed.resources"), "M12 3l6 6l-6 12l-6-12zM6 9h12", ResourcesBadge, SiteTools, () => c.SetTool(_lastSite), step => c.SetTool(Next(SiteTools, c.Tool, step)), Strings.Get("tools.fixed.tip_column")));
        _fixed.Add(new Fixed(c, "fixed_5", Strings.Get("tools.fixed.manufacturing"), ToolIcons.Of(Tool.Production), ManufacturingBadge, [Tool.Production], () => c.SetTool(Tool.Production), step => c.StepDensity(Zone.Manufacturing, step), DensityTip(Tool.Production)));
        // the landscaping key: whichever land shape it last stood on, with the others one step away
        _fixed.Add(new Fixed(c, "fixed_6", Strings.Get("tools.group.landscaping"), "M2 19l6-9l4 5l3-4l7 8zM8 10l2-3l2 3", LandscapingBadge, LandShapes, () => c.SetTool(c.LandShape), step => c.SetTool(Next(LandShapes, c.Tool, step)), Strings.Get("tools.fixed.tip_shape")));
        // LayColumn below sets each key's real position and size.
        foreach (var fix in _fixed) Place(panel, fix.Key, 0, 0);
        _column = panel;
        LayColumn(KeySize);
        return panel;
    }

    private static string DensityTip(Tool zone) => Strings.Get("tools.fixed.tip_densities", ("hint", Tools.Hint(zone)));

    /// <summary>The hotbar: a set tab and ten slots in each of two rows.</summary>
    private Control BuildHotbar()
    {
        var bar = new PanelContainer();
        var left = SetTabWidth + KeyGap;
        // The tab plus ten pitches less the trailing gap, by two pitches less a gap; with KeySize
        // 56 that is 28 + 600 − 4 = 624 by 116.
        var keys = new Control { CustomMinimumSize = new Vector2(left + Pitch * 10 - KeyGap, Pitch * 2 - KeyGap), MouseFilter = MouseFilterEnum.Ignore };
        bar.AddChild(keys);
        _hotbarKeys = keys;
        for (var row = 0; row < 2; row++)
        {
            // A copy per pass, so each tab's handler keeps its own row.
            var r = row;
            var tab = new Button { ToggleMode = true, FocusMode = FocusModeEnum.None, Position = new Vector2(0, row * Pitch), Size = new Vector2(SetTabWidth, KeySize), TooltipText = Strings.Get(row == 0 ? "tools.hotbar.set_tab.top" : "tools.hotbar.set_tab.bottom") };
            tab.AddThemeFontSizeOverride("font_size", 13);
            tab.Pressed += () => ToggleSetPicker(r);
            _setTabs[row] = tab;
            keys.AddChild(tab);
        }
        // Twenty slots: 0 to 9 in the top row and 10 to 19 below, so index / 10 is the row and
        // index % 10 the column.
        for (var index = 0; index < 20; index++)
        {
            var slot = index;
            var key = new KeyButton(Hotbar.Actions[index], null, "");
            key.Button.Pressed += () => PressSlot(slot);
            key.Button.GuiInput += e =>
            {
                if (e is not InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true }) return;
                // A right click goes to ChooseSlot and is accepted.
                ChooseSlot(slot);
                key.Button.AcceptEvent();
            };
            // A drag starts only from a filled slot and carries the row's current set and column;
            // a drop is accepted for any data Hotbar.FromDrag can read and is handed to
            // DropOnSlot.
            key.Button.SetDragForwarding(
                Callable.From<Vector2, Variant>(_ =>
                {
                    if (Hotbar.At(slot) is not { } held) return default;
                    key.Button.SetDragPreview(DragPreview(key.Picture));
                    return Hotbar.DragData(held, Hotbar.RowSet(slot / 10), slot % 10);
                }),
                Callable.From<Vector2, Variant, bool>((at, data) => Hotbar.FromDrag(data, out _, out _, out _)),
                Callable.From<Vector2, Variant>((_, data) => DropOnSlot(slot, data)));
            _slots.Add(key);
            Place(keys, key, left + slot % 10 * Pitch, slot / 10 * Pitch);
        }
        _hotbar = bar;
        return bar;
    }

    /// <summary>Sizes the key column to what is free above the status panel, never past the hotbar's keys.</summary>
    private void SizeColumn(float room)
    {
        // Splits the room among the keys after count − 2 normal gaps and the wider bulldoze gap.
        // Example: 8 keys and 600 px give floor((600 − 24 − 12) / 8) = 70, then capped at the
        // hotbar key and held at least KeySize.
        var count = _fixed.Count;
        var fit = (int)MathF.Floor((room - (count - 2) * KeyGap - BulldozeGap) / count);
        var key = Math.Max(KeySize, Math.Min(_hotbarKey, fit));
        if (key != _fixedKey) LayColumn(key);
    }

    /// <summary>Lays the column's keys out a pitch apart, with a wider break after bulldoze and dezone.</summary>
    private void LayColumn(int key)
    {
        _fixedKey = key;
        var pitch = key + KeyGap;
        for (var i = 0; i < _fixed.Count; i++)
        {
            // From index 2 on, each key moves down by how much wider the bulldoze gap is than a
            // normal gap. Example: key 56, pitch 60 gives 0, 60, then 128, 188 and so on.
            var pile = i >= 2 ? BulldozeGap - KeyGap : 0;
            _fixed[i].Resize(key, new Vector2(0, i * pitch + pile));
        }
        var n = _fixed.Count;
        // The height runs to the bottom of the last key.
        _column.CustomMinimumSize = new Vector2(key, (n - 1) * pitch + BulldozeGap - KeyGap + key);
        // The size is reset so Fit can work it out again from the new minimum.
        _column.Size = Vector2.Zero;
        foreach (var column in _keyColumns) column.Resize(key);
    }

    /// <summary>A hotbar key's size: the smaller of what the two rows' height and the ten slots' width allow, never below <see cref="KeySize"/>.</summary>
    private void SizeHotbar(float height, float room)
    {
        // The margins of the hotbar panel's own style box.
        var margins = _hotbar.GetThemeStylebox("panel").GetMinimumSize();
        // The two rows share the height less the margins and one gap. Example: height 200 with 16
        // px of margin gives (200 − 16 − 4) / 2 = 90.
        var byHeight = (height - margins.Y - KeyGap) / 2;
        // Each of the ten slots gets a tenth of the width left after the margins and the set tab,
        // less one gap.
        var byWidth = (room - margins.X - SetTabWidth - KeyGap + KeyGap) / 10 - KeyGap;
        // The smaller of the two limits, floored and held at least KeySize.
        var key = Math.Max(KeySize, (int)MathF.Floor(Math.Min(byHeight, byWidth)));
        if (key == _hotbarKey) return;
        _hotbarKey = key;
        var pitch = key + KeyGap;
        var left = SetTabWidth + KeyGap;
        _hotbarKeys.CustomMinimumSize = new Vector2(left + 10 * pitch - KeyGap, 2 * pitch - KeyGap);
        for (var row = 0; row < 2; row++)
        {
            _setTabs[row].Position = new Vector2(0, row * pitch);
            _setTabs[row].Size = new Vector2(SetTabWidth, key);
        }
        for (var i = 0; i < _slots.Count; i++)
        {
            var button = _slots[i].Button;
            button.Position = new Vector2(left + i % 10 * pitch, i / 10 * pitch);
            var size = new Vector2(key, key);
            button.CustomMinimumSize = size;
            button.Size = size;
        }
        // The variation rows follow the hotbar's key size.
        foreach (var row in _variations) row.Resize(key);
        _hotbar.Size = Vector2.Zero;
    }

    /// <summary>Which row's tab opened the picker.</summary>
    private int _pickerRow;
    private PanelContainer _setPicker;

    /// <summary>One of the ten sets, as its number key.</summary>
    private static string SetNumber(int set) => ((set + 1) % 10).ToString();

    private VBoxContainer _setList;

    private PanelContainer BuildSetPicker()
    {
        var picker = new PanelContainer { Visible = false };
        _setList = new VBoxContainer();
        _setList.AddThemeConstantOverride("separation", 2);
        picker.AddChild(_setList);
        return picker;
    }
}
