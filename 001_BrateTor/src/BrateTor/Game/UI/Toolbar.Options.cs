/*
 * Builds the options panel for land tools and the hotbar set picker, and decides what pressing a
 * hotbar slot does. OptionRow and Choice read their state from closures on every Sync, so their
 * pressed and locked looks follow the controller rather than any state of their own. PressSlot
 * works as a toggle: a slot already held puts the tool down, otherwise its tool is selected and
 * the slot becomes _activeSlot, which Refresh uses to decide which key shows pressed. The set
 * picker is rebuilt from the hotbar each time it opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace BrateTor.Game.UI;

/// <summary>
/// The toolbar's options panel and hotbar sets: the land rows, the set picker, and pressing a slot.
/// </summary>
public partial class Toolbar
{
    /// <summary>A row of a tool's options, shown while a tool it covers is in hand.</summary>
    private sealed class OptionRow
    {
        /// <summary>
        /// Root stays hidden until Sync finds a tool the row shows for.
        /// </summary>
        public readonly VBoxContainer Root = new() { Visible = false };
        public readonly HBoxContainer Choices = new();
        /// <summary>
        /// Decides, from the tool in hand, whether the row appears.
        /// </summary>
        private readonly Func<Tool, bool> _shows;
        private readonly Choice[] _choices;

        public OptionRow(string title, Func<Tool, bool> shows, Choice[] choices)
        {
            _shows = shows;
            _choices = choices;
            Root.AddThemeConstantOverride("separation", 2);
            var label = SmallLabel(12, Palette.Muted);
            label.Text = title;
            Root.AddChild(label);
            Choices.AddThemeConstantOverride("separation", 4);
            foreach (var choice in choices) Choices.AddChild(choice.Button);
            Root.AddChild(Choices);
        }

        /// <summary>
        /// Choices sync only while the row is visible; the return value lets Refresh tell whether
        /// any row needs the panel.
        /// </summary>
        public bool Sync(Tool tool)
        {
            Root.Visible = _shows(tool);
            if (Root.Visible)
                foreach (var choice in _choices) choice.Sync();
            return Root.Visible;
        }
    }

    private sealed class Choice
    {
        public readonly Button Button;
        private readonly Func<bool> _isOn;
        /// <summary>
        /// Returns a reason the choice is unavailable, or null when it is open; with no function
        /// the choice is never locked.
        /// </summary>
        private readonly Func<string> _locked;
        private readonly string _detail;

        public Choice(string title, string detail, Func<bool> isOn, Action pick, Func<string> locked = null)
        {
            _isOn = isOn;
            _locked = locked;
            _detail = detail ?? "";
            var button = new Button { Text = title, ToggleMode = true, FocusMode = FocusModeEnum.None, TooltipText = detail ?? "", CustomMinimumSize = new Vector2(44, GeneralHeight) };
            Button = button;
            Button.AddThemeFontSizeOverride("font_size", 13);
            Button.Pressed += pick;
        }

        public void Sync()
        {
            // The pressed state is rewritten from _isOn without a signal, so a toggle button does
            // not keep a click's state the controller did not take.
            Button.SetPressedNoSignal(_isOn());
            if (_locked == null) return;
            var why = _locked();
            Button.Disabled = why != null;
            // The gate's reason takes the detail's place
            Button.TooltipText = why ?? _detail;
        }
    }

    /// <summary>The options panel: the land shapes, the land operations and the level stepper.</summary>
    private Control BuildOptions()
    {
        var panel = new PanelContainer { Visible = false };
        var rows = new VBoxContainer();
        rows.AddThemeConstantOverride("separation", 4);
        panel.AddChild(rows);
        var c = Controller;
        // The shape row and the land row both show for any land tool.
        AddRow(rows, Strings.Get("tools.row.shape"), Tools.IsLandTool, LandShapes.Select(t => new Choice(Tools.Label(t), null, () => c.Tool == t, () => c.SetTool(t))));
        // Each LandOps entry is read as the operation, then the string keys of its title and
        // detail.
        var land = AddRow(rows, Strings.Get("tools.row.land"), Tools.IsLandTool, Tools.LandOps.Select(o => new Choice(Strings.Get(o.Item2), Strings.Get(o.Item3), () => c.LandOp == o.Item1, () => c.PressLandOp(o.Item1))));
        // The level stepper is appended to the land row's choices, with ',' and '.' shown as its
        // keys; its value label is kept so Refresh can write the current level.
        _landLevel = AddStepper(land.Choices, Strings.Get("tools.row.level"), Strings.Get("tools.row.level.tip"), ",", ".", c.StepLandLevel);
        _options = panel;
        return panel;
    }

    /// <summary>The string key for a grouped set, by how the group is picked.</summary>
    public static string SetKey(BadgeGroup group, string row, string column, string shape) => group.Picker switch
    {
        GroupPicker.Column => column,
        GroupPicker.Shape => shape,
        _ => row,
    };

    /// <summary>The group's members as one list: "A, b and c".</summary>
    private static string GroupList(Tool tool)
    {
        // The first name keeps its case and the rest are lowered; three members come out as "A, b"
        // joined to "c" through the tools.list.last string.
        var names = Tools.GroupOf(tool).Members.Select((t, i) => i == 0 ? Tools.Label(t) : Strings.Lower(Tools.Label(t))).ToList();
        if (names.Count >= 2) return Strings.Get("tools.list.last", ("list", string.Join(", ", names.Slice(0, names.Count - 1))), ("last", names[^1]));
        // A single member returns its bare name.
        return names[0];
    }

    private static string Variation(string name, string detail) => Strings.Get("tools.variation", ("name", Strings.Get(name)), ("detail", Strings.Get(detail)));

    /// <summary>
    /// Registering the row in _rows is what lets Refresh sync it.
    /// </summary>
    private OptionRow AddRow(Control parent, string title, Func<Tool, bool> shows, IEnumerable<Choice> choices)
    {
        var row = new OptionRow(title, shows, choices.ToArray());
        _rows.Add(row);
        parent.AddChild(row.Root);
        return row;
    }

    /// <summary>A titled − value + stepper; returns the value's label.</summary>
    private static Label AddStepper(Control row, string title, string tooltip, string downKey, string upKey, Action<int> step)
    {
        // Lays out, left to right in the given row: the title, a minus button, the value and a
        // plus button.
        var label = SmallLabel(12, Palette.Muted);
        label.Text = title;
        label.VerticalAlignment = VerticalAlignment.Center;
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 6);
        margin.AddChild(label);
        row.AddChild(margin);
        row.AddChild(StepButton("−", WithKey(tooltip, downKey), () => step(-1)));
        var value = SmallLabel(14, Palette.Text);
        value.ThemeTypeVariation = "StrongLabel";
        // At least 20 px wide, so the value's width does not shift as its digit count changes.
        value.CustomMinimumSize = new Vector2(20, 0);
        value.HorizontalAlignment = HorizontalAlignment.Center;
        value.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(value);
        row.AddChild(StepButton("+", WithKey(tooltip, upKey), () => step(1)));
        return value;
    }

    private static Button StepButton(string text, string tooltip, Action press)
    {
        var button = new Button { Text = text, FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(28, 28), TooltipText = tooltip };
        button.Pressed += press;
        return button;
    }

    /// <summary>
    /// A new set can change what each slot holds, so the active slot is cleared, and the picker
    /// closes.
    /// </summary>
    private void ShowSet(int row, int set)
    {
        Hotbar.ShowSet(row, set);
        _activeSlot = -1;
        _setPicker.Visible = false;
    }

    /// <summary>A hotbar slot's tool: its own, or the bratetor for the hall slot.</summary>
    private Tool SlotTool(int index) => index < 0 ? Tool.None : index == _hallSlot ? Tool.BrateTor : Hotbar.At(index) is Slot ours ? ours.Tool : Tool.None;

    /// <summary>Selects the slot's tool, or puts the tool down when the slot is already the one held.</summary>
    private void PressSlot(int index)
    {
        // With an active slot, only that same slot counts as held, and only while it covers the
        // tool in hand; without one, any slot Holds matches counts. Example: two slots hold the
        // same tool and the first was pressed last, so pressing the second selects it rather than
        // clearing.
        var held = _activeSlot >= 0
            ? index == _activeSlot && SlotCovers(index, Controller.Tool)
            : Hotbar.At(index) is { } slot && Holds(slot);
        if (held)
        {
            Controller.SetTool(Tool.None); // click again to clear
            return;
        }
        // A disabled, gated key ignores the press, though a held one can still be cleared above.
        if (_slots[index].Button.Disabled) return;
        if (index == _hallSlot) Controller.SetTool(Tool.BrateTor);
        else if (Hotbar.At(index) is { } ours) Controller.Select(ours);
        else return;
        _activeSlot = index;
    }

    private void ToggleSetPicker(int row)
    {
        // Pressing the same tab again closes the picker
        var open = !_setPicker.Visible || _pickerRow != row;
        // ClosePanels hides the picker too, so it only shows again below.
        ClosePanels();
        if (!open) return;
        _pickerRow = row;
        FillSetPicker();
        _setPicker.Visible = true;
    }

    /// <summary>One row per set: its number and its slots' icons.</summary>
    private void FillSetPicker()
    {
        // RemoveChild before QueueFree takes the old rows out of the list at once instead of at
        // the end of the frame.
        foreach (var old in _setList.GetChildren())
        {
            _setList.RemoveChild(old);
            old.QueueFree();
        }
        // shown is the set this row displays; other is the set the opposite row displays, which
        // gets its own tooltip.
        var shown = Hotbar.RowSet(_pickerRow);
        var other = Hotbar.RowSet(1 - _pickerRow);
        // Ten sets, labelled 1 to 9 and then 0 by SetNumber.
        for (var s = 0; s < 10; s++)
        {
            // A copy per pass, so each row's handler keeps its own set rather than the loop's
            // final value.
            var set = s;
            var line = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Position = new Vector2(6, 3) };
            line.AddThemeConstantOverride("separation", 2);
            var number = SmallLabel(13, s == shown ? Palette.SelectedText : Palette.Text);
            number.Text = SetNumber(s);
            number.CustomMinimumSize = new Vector2(16, 22);
            number.VerticalAlignment = VerticalAlignment.Center;
            line.AddChild(number);
            foreach (var slot in Hotbar.SetSlots(s))
                line.AddChild(SlotIcon(slot, PickerIcon, s == shown ? Palette.SelectedText : Palette.Text));
            var row = new Button
            {
                ToggleMode = true,
                ButtonPressed = s == shown,
                FocusMode = FocusModeEnum.None,
                CustomMinimumSize = new Vector2(268, GeneralHeight),
                TooltipText = Strings.Get(s == other ? "tools.hotbar.set_other" : "tools.hotbar.set", ("set", SetNumber(s))),
            };
            row.AddChild(line);
            // _pickerRow is read when the row is pressed, and it is the row whose tab opened the
            // picker.
            row.Pressed += () => ShowSet(_pickerRow, set);
            _setList.AddChild(row);
        }
    }

    /// <summary>A slot's icon: the group's badge, the tool's picture, or its tinted icon.</summary>
    internal static TextureRect SlotIcon(Slot? slot, int size, Color tint, bool asKey = false, bool soon = false)
    {
        var icon = new TextureRect
        {
            CustomMinimumSize = new Vector2(size, size),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // A null slot gives an empty icon of the requested size.
        if (slot is not Slot held) return icon;
        // As a key, the picture is inset by PictureInset on each side.
        var side = asKey ? KeyPictureSide(size) : size;
        ImageTexture picture;
        // A group slot tries its badge first; at key size the badge is scaled by BadgeShare.
        if (held.IsGroup && ToolIcons.Badge(held.Tool, asKey ? (int)MathF.Round(size * BadgeShare) : size) is { } badge)
        {
            icon.Texture = badge;
        }
        else if ((picture = !asKey ? ToolIcons.Picture(held.Tool, held.Setting) : soon ? ToolIcons.PictureSoon(held.Tool, held.Setting, side) : ToolIcons.PictureAt(held.Tool, held.Setting, side)) != null)
        {
            icon.Texture = picture;
            // As a key, the picture is placed at the inset rather than at the corner.
            if (asKey) { icon.CustomMinimumSize = new Vector2(side, side); icon.Position = new Vector2(PictureInset, PictureInset); }
        }
        else
        {
            // The fallback icon is tinted; at key size it uses IconSize, otherwise it is 4 px
            // smaller than the slot.
            icon.Texture = ToolIcons.Texture(ToolIcons.Of(held.Tool), asKey ? IconSize : size - 4);
            icon.Modulate = tint;
        }
        // Badges and icons left at the origin as keys are centred at their own size rather than
        // stretched to fill.
        if (asKey && icon.Texture != null && icon.Position == Vector2.Zero) icon.StretchMode = TextureRect.StretchModeEnum.KeepCentered;
        icon.Size = icon.CustomMinimumSize;
        return icon;
    }

    /// <summary>A picture's side inside a key of <paramref name="size"/>.</summary>
    internal static int KeyPictureSide(int size) => size - 2 * PictureInset;
}
