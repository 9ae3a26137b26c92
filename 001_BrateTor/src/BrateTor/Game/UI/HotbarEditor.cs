using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Sim;

namespace BrateTor.Game.UI;

/// <summary>
/// Edits every hotbar set: one row of ten slots per set, led by its number key. Right-click a
/// slot to choose what goes in it; drag to move slots within and between sets.
/// </summary>
public partial class HotbarEditor : VBoxContainer
{
    /// <summary>A slot was right-clicked: its set and index.</summary>
    public event Action<int, int> Choose;

    /// <summary>
    /// Starts at SlotMin. Fit may change it before or after _Ready.
    /// </summary>
    private int _slotSize = 48;

    private readonly Button[,] _slots = new Button[Hotbar.Sets, Hotbar.RowSlots];
    private readonly Label[] _numbers = new Label[Hotbar.Sets];

    // For every button that's waiting on its icon, so only those get checked on later frames.
    private readonly List<(int Set, int Index)> _waiting = new();

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 4);

        for (int set = 0; set < Hotbar.Sets; set++)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 4);
            row.AddChild(_numbers[set] = new Label
            {
                Text = ((set + 1) % 10).ToString(), CustomMinimumSize = new Vector2(20, _slotSize), VerticalAlignment = VerticalAlignment.Center,
            }, false, Node.InternalMode.Disabled);
            for (int i = 0; i < Hotbar.RowSlots; i++)
                row.AddChild(_slots[set, i] = SlotButton(set, i), false, Node.InternalMode.Disabled);
            AddChild(row, false, Node.InternalMode.Disabled);
        }
        Refresh();
    }

    private Button SlotButton(int set, int index)
    {
        var button = new Button
        {
            CustomMinimumSize = new Vector2(_slotSize, _slotSize),
            FocusMode = FocusModeEnum.None,
        };
        button.GuiInput += (InputEvent e) =>
        {
            if (e is InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true })
            {
                Choose?.Invoke(set, index);
                // This keeps the right-click from reaching other handlers.
                button.AcceptEvent();
            }
        };
        button.SetDragForwarding(
            Callable.From<Vector2, Variant>(_ =>
            {
                // An empty slot returns a nil Variant, so no drag starts.
                if (Hotbar.SetSlots(set)[index] is not { } slot) return default;
                button.SetDragPreview(Toolbar.DragPreview(
                    button.GetChildCount() > 0 ? button.GetChild<TextureRect>(0).Texture : null));
                return Hotbar.DragData(slot, set, index);
            }),
            Callable.From<Vector2, Variant, bool>((Vector2 at, Variant data) => Hotbar.FromDrag(data, out _, out _, out _)),
            Callable.From<Vector2, Variant>((Vector2 _, Variant data) => Drop(set, index, data)));
        return button;
    }

    private const int SlotMin = 48, SlotMax = 66;

    /// <summary>Makes the slots fit the width they're given: what's left beside the number label,
    /// shared among the ten slots less their gaps, kept between 48 and 66.</summary>
    public void Fit(float width)
    {
        // For example, a width of 600 gives (600 - 20) / 10 - 4 = 54. A width of 400 gives 34,
        // which is raised to 48.
        int sized = Math.Clamp((int)Mathf.Floor((width - NumberWidth) / Hotbar.RowSlots) - SlotGap, SlotMin, SlotMax);
        if (sized == _slotSize) return;
        _slotSize = sized;
        // Fit can run before _Ready has built the buttons.
        if (_numbers[0] == null) return; // Not built yet: _Ready uses the new size.
        for (int set = 0; set < Hotbar.Sets; set++)
        {
            _numbers[set].CustomMinimumSize = new Vector2(NumberWidth, sized);
            for (int i = 0; i < Hotbar.RowSlots; i++)
                _slots[set, i].CustomMinimumSize = new Vector2(sized, sized);
        }
        Refresh();
    }

    // The gap beside each slot, and the width of a set's number label.
    private const int SlotGap = 4;
    private const int NumberWidth = 20;

    public override void _Process(double delta)
    {
        if (_waiting.Count == 0) return;
        // Refresh while something might have changed what a slot should show: a button that
        // was waiting but no longer is, or the last download finished.
        bool somethingChanged = _waiting.Any(w =>
            Waiting(w.Set, w.Index) is bool waiting && !waiting);
        // Refresh rebuilds every icon and the waiting list itself.
        if (somethingChanged || ToolIcons.Pending == 0) Refresh();
        // Once no downloads are pending, polling stops, even for slots still without a picture.
        if (ToolIcons.Pending == 0) _waiting.Clear();
    }

    private bool? Waiting(int set, int index)
    {
        // Null means there is nothing to wait for: the slot is empty, or it is neither a group nor
        // a tile.
        if (Hotbar.SetSlots(set)[index] is not Slot { } s
            || !(s.IsGroup || ToolIcons.IsTile(s.Tool))) return null;
        // True means the picture at this size isn't ready yet.
        return ToolIcons.PictureSoon(s.Tool, s.Setting, Toolbar.KeyPictureSide(_slotSize)) == null;
    }

    private void Drop(int set, int index, Variant data)
    {
        if (!Hotbar.FromDrag(data, out var slot, out int fromSet, out int fromIndex)) return;
        if (fromSet < 0) Hotbar.SetIn(set, index, slot);   // From outside the hotbar: adds a copy,
        else if (fromSet != set || fromIndex != index) Hotbar.SwapIn(fromSet, fromIndex, set, index); // From a hotbar slot: swaps.
        Refresh();
    }

    public void Refresh()
    {
        _waiting.Clear();
        for (int set = 0; set < Hotbar.Sets; set++)
        {
            _numbers[set].AddThemeColorOverride("font_color", Palette.Muted);
            var slots = Hotbar.SetSlots(set);
            for (int i = 0; i < Hotbar.RowSlots; i++)
            {
                var button = _slots[set, i];
                foreach (var child in button.GetChildren())
                {
                    // Removing the child before freeing it means GetChild(0) in the drag code
                    // finds the new icon, not a child only queued for freeing.
                    button.RemoveChild(child);
                    child.QueueFree();
                }
                button.AddChild(Toolbar.SlotIcon(slots[i], _slotSize, Palette.Text, true, true), false, Node.InternalMode.Disabled);
                if (Waiting(set, i) is true) _waiting.Add((set, i));
                // The set number is shown modulo 10, like the row labels, so the tenth set reads
                // 0.
                var slotNumber = Strings.Get("screens.settings.hotbar.slot", ("set", (set + 1) % Hotbar.Sets), ("slot", i + 1));
                button.TooltipText = slots[i] is Slot slot ? $"{slotNumber}: {slot.Describe()}" : slotNumber;
            }
        }
    }
}
