using System;
using System.Linq;
using Godot;

namespace BrateTor.Game.UI;

/// <summary>
/// The toolbar's slot logic: which key holds the tool in hand, stepping through variations, and drag and drop between slots.
/// </summary>
public partial class Toolbar
{
    /// <summary>Whether a hotbar slot stands for the tool: the bratetor for its slot, otherwise whatever the slot covers.</summary>
    private bool SlotCovers(int index, Tool tool)
    {
        // -1 stands for no slot.
        if (index < 0) return false;
        // The hall slot stands only for the bratetor, whatever the hotbar stores there.
        if (index == _hallSlot) return tool == Tool.BrateTor;
        return Hotbar.At(index) is { } slot && slot.Covers(tool);
    }

    /// <summary>A tool with a variation row: parks, trees and the members of a grouped set picked from a row.</summary>
    private bool HasVariations(Tool tool) => tool is Tool.Park or Tool.Trees || InRow(tool) != null;

    /// <summary>The picked group, when it is a set picked from a row and holds the tool.</summary>
    private BadgeGroup InRow(Tool tool)
    {
        var group = Controller.PickedGroup;
        // Only the currently picked group counts, so a tool in several groups gets the row of the
        // one picked.
        return group is { IsSet: true, Picker: GroupPicker.Row } && group.Members.Contains(tool) ? group : null;
    }

    /// <summary>What <c>next_option</c> moves: the held fixed key's own step, or else the tool's variations.</summary>
    private void StepOption(int step)
    {
        // A held fixed key takes the step before any variation row.
        var fixedFix = _fixed.FirstOrDefault(f => f.Holds(Controller.Tool));
        if (fixedFix != null) fixedFix.Step(step);
        else if (HasVariations(Controller.Tool)) StepVariation(step);
    }

    /// <summary>The held tool's variation by <paramref name="step"/>: the group's next open member for a grouped key, otherwise the next setting.</summary>
    private void StepVariation(int step)
    {
        var slot = Controller.Current;
        var grouped = InRow(slot.Tool);
        if (grouped != null)
        {
            // Skip a gated member
            var next = slot.Tool;
            // Walks in the step's direction past gated members. Example: [A, B, C] at A with B
            // gated, step 1 gives C. The loop stops back at the start if every other member is
            // gated.
            do next = Next(grouped.Members, next, step); while (next != slot.Tool && Tools.Done(next, Controller.Mirror) != null);
            Controller.SetToolInGroup(next);
            return;
        }
        var settings = Tools.Settings(slot.Tool);
        // A setting missing from the list gives IndexOf -1, so step 1 lands on the first setting.
        Controller.Select(slot with { Setting = settings[Wrap(Array.IndexOf(settings, slot.Setting) + step, settings.Length)] });
    }

    /// <summary>
    /// C# % keeps the dividend's sign, so −1 % 4 is −1. Adding n first makes Wrap(−1, 4) = 3.
    /// </summary>
    private static int Wrap(int i, int n) => ((i % n) + n) % n;

    private static Tool Next(Tool[] tools, Tool now, int step) => tools[Wrap(Array.IndexOf(tools, now) + step, tools.Length)];

    /// <summary>Whether a slot is the one held: for a group any member, otherwise the same tool and setting, and for a rotating tool the same facing too.</summary>
    private bool Holds(Slot slot)
    {
        var current = Controller.Current;
        if (slot.IsGroup) return slot.Covers(current.Tool);
        // Facing counts only for rotating tools.
        return current.Tool == slot.Tool && current.Setting == slot.Setting && (!Tools.Rotates(slot.Tool) || current.Facing == slot.Facing);
    }

    /// <summary>One drop: a new tool into the slot, or a swap with the slot it was dragged from.</summary>
    private void DropOnSlot(int index, Variant data)
    {
        if (!Hotbar.FromDrag(data, out var slot, out var from, out var column)) return;
        // A drag that came from no hotbar slot writes its slot in.
        if (from < 0)
        {
            Hotbar.Set(index, slot);
            // The active slot's contents changed, so it no longer claims the tool in hand.
            if (_activeSlot == index) _activeSlot = -1;
            return;
        }
        var absolute = Hotbar.ShownIndex(from, column);
        if (absolute == index) return;
        Hotbar.SwapIn(from, column, Hotbar.RowSet(index / 10), index % 10);
        // The active slot follows its tool through the swap.
        if (_activeSlot == absolute) _activeSlot = index;
        else if (_activeSlot == index) _activeSlot = absolute;
    }

    /// <summary>The drag ghost: the picture, centred on the cursor.</summary>
    public static Control DragPreview(Texture2D picture)
    {
        var root = new Control();
        // A 48-pixel picture offset by half its size sits centred on the cursor, at 80% opacity.
        root.AddChild(new TextureRect { Texture = picture, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, Size = new Vector2(48, 48), Position = new Vector2(-24, -24), Modulate = new Color(1, 1, 1, 0.8f) });
        return root;
    }
}
