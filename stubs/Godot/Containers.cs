// Stand-in for the Godot engine's C# API: the containers, laying out their children as the engine does.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public class Container : Control
{
    public const long NotificationSortChildren = 51;

    public Container() => MouseFilter = MouseFilterEnum.Pass;

    public event Action SortChildren;

    internal void RaiseSortChildren()
    {
        // Only the sort notification and event are raised; Godot sends the pre-sort notification
        // and signal first.
        Notification((int)NotificationSortChildren);
        SortChildren?.Invoke();
    }

    /// <summary>Places the children; a plain container leaves that to its script.</summary>
    internal virtual void Sort() { }

    /// <summary>Puts a child in a rect, shrunk to its minimum size where its size flags don't say fill.</summary>
    public void FitChildInRect(Control child, Rect2 rect)
    {
        var min = child.GetCombinedMinimumSize();
        var pos = rect.Position;
        var size = rect.Size;
        if ((child.SizeFlagsHorizontal & SizeFlags.Fill) == 0)
        {
            size.X = min.X;
            if ((child.SizeFlagsHorizontal & SizeFlags.ShrinkEnd) != 0) pos.X += rect.Size.X - min.X;
            else if ((child.SizeFlagsHorizontal & SizeFlags.ShrinkCenter) != 0) pos.X += MathF.Floor((rect.Size.X - min.X) / 2);
        }
        if ((child.SizeFlagsVertical & SizeFlags.Fill) == 0)
        {
            size.Y = min.Y;
            if ((child.SizeFlagsVertical & SizeFlags.ShrinkEnd) != 0) pos.Y += rect.Size.Y - min.Y;
            else if ((child.SizeFlagsVertical & SizeFlags.ShrinkCenter) != 0) pos.Y += MathF.Floor((rect.Size.Y - min.Y) / 2);
        }
        // Only the rect is set: Godot's version also resets the child's rotation and scale, and
        // mirrors shrunk children under right-to-left layout.
        child.SetRect(pos, size);
    }

    internal override void OnChildrenChanged() => MarkLayout();
}

public class BoxContainer : Container
{
    public enum AlignmentMode { Begin = 0, Center = 1, End = 2 }
    readonly bool _vertical;
    internal BoxContainer(bool vertical) => _vertical = vertical;

    public AlignmentMode Alignment { get; set; }

    float Along(Vector2 v) => _vertical ? v.Y : v.X;
    float Across(Vector2 v) => _vertical ? v.X : v.Y;
    Vector2 Make(float along, float across) => _vertical ? new Vector2(across, along) : new Vector2(along, across);
    int Separation => ThemeConstant("separation", 4);

    internal override Vector2 EngineMinimumSize()
    {
        float along = 0, across = 0;
        int n = 0;
        foreach (var c in LaidOutChildren)
        {
            var min = c.GetCombinedMinimumSize();
            along += Along(min);
            across = Math.Max(across, Across(min));
            n++;
        }
        return Make(along + Separation * Math.Max(0, n - 1), across);
    }

    internal override void Sort()
    {
        var kids = LaidOutChildren.ToList();
        if (kids.Count == 0) return;
        float room = Along(Size) - Separation * (kids.Count - 1);
        var mins = kids.Select(c => Along(c.GetCombinedMinimumSize())).ToArray();
        var sizes = (float[])mins.Clone();
        var expand = kids.Select(c => ((_vertical ? c.SizeFlagsVertical : c.SizeFlagsHorizontal) & SizeFlags.Expand) != 0).ToArray();
        // Room beyond the minimums goes to the expanding children by their ratios; one whose minimum is
        // bigger than its share keeps its minimum and leaves the sharing.
        var sharing = Enumerable.Range(0, kids.Count).Where(i => expand[i]).ToList();
        while (sharing.Count > 0)
        {
            float spare = room - Enumerable.Range(0, kids.Count).Where(i => !sharing.Contains(i)).Sum(i => mins[i]);
            float ratios = sharing.Sum(i => kids[i].SizeFlagsStretchRatio);
            int over = sharing.FindIndex(i => mins[i] > spare * kids[i].SizeFlagsStretchRatio / ratios);
            if (over >= 0) { sharing.RemoveAt(over); continue; }
            foreach (int i in sharing) sizes[i] = spare * kids[i].SizeFlagsStretchRatio / ratios;
            break;
        }
        float used = sizes.Sum();
        float at = 0;
        if (!expand.Any(e => e))
            at = Alignment switch { AlignmentMode.Center => MathF.Floor((room - used) / 2), AlignmentMode.End => room - used, _ => 0 };
        for (int i = 0; i < kids.Count; i++)
        {
            FitChildInRect(kids[i], new Rect2(Make(at, 0), Make(sizes[i], Across(Size))));
            at += sizes[i] + Separation;
        }
    }
}

public class VBoxContainer : BoxContainer { public VBoxContainer() : base(true) { } }
public class HBoxContainer : BoxContainer { public HBoxContainer() : base(false) { } }

public class MarginContainer : Container
{
    (int L, int T, int R, int B) Margins => (ThemeConstant("margin_left", 0), ThemeConstant("margin_top", 0), ThemeConstant("margin_right", 0), ThemeConstant("margin_bottom", 0));

    internal override Vector2 EngineMinimumSize()
    {
        var m = Margins;
        var min = LaidOutChildren.Aggregate(Vector2.Zero, (a, c) => a.Max(c.GetCombinedMinimumSize()));
        return min + new Vector2(m.L + m.R, m.T + m.B);
    }

    internal override void Sort()
    {
        var m = Margins;
        foreach (var c in LaidOutChildren)
            FitChildInRect(c, new Rect2(m.L, m.T, Size.X - m.L - m.R, Size.Y - m.T - m.B));
    }
}

public class PanelContainer : Container
{
    public PanelContainer() => MouseFilter = MouseFilterEnum.Stop;

    internal override Vector2 EngineMinimumSize() =>
        LaidOutChildren.Aggregate(Vector2.Zero, (a, c) => a.Max(c.GetCombinedMinimumSize())) + StyleMinimum("panel");

    internal override void Sort()
    {
        var style = GetThemeStylebox("panel");
        float l = style.Margin(0), t = style.Margin(1), r = style.Margin(2), b = style.Margin(3);
        foreach (var c in LaidOutChildren) FitChildInRect(c, new Rect2(l, t, Size.X - l - r, Size.Y - t - b));
    }
}

public class CenterContainer : Container
{
    internal override Vector2 EngineMinimumSize() =>
        LaidOutChildren.Aggregate(Vector2.Zero, (a, c) => a.Max(c.GetCombinedMinimumSize()));

    internal override void Sort()
    {
        foreach (var c in LaidOutChildren)
        {
            var min = c.GetCombinedMinimumSize();
            FitChildInRect(c, new Rect2(MathF.Floor((Size.X - min.X) / 2), MathF.Floor((Size.Y - min.Y) / 2), min.X, min.Y));
        }
    }
}

public class GridContainer : Container
{
    public int Columns { get; set; } = 1;

    (List<float> Widths, List<float> Heights, List<Control> Kids) Cells()
    {
        var kids = LaidOutChildren.ToList();
        int cols = Math.Max(1, Columns);
        var widths = new List<float>();
        var heights = new List<float>();
        for (int i = 0; i < kids.Count; i++)
        {
            int col = i % cols, row = i / cols;
            var min = kids[i].GetCombinedMinimumSize();
            if (widths.Count <= col) widths.Add(0);
            if (heights.Count <= row) heights.Add(0);
            widths[col] = Math.Max(widths[col], min.X);
            heights[row] = Math.Max(heights[row], min.Y);
        }
        return (widths, heights, kids);
    }

    internal override Vector2 EngineMinimumSize()
    {
        var (w, h, _) = Cells();
        return new Vector2(w.Sum() + ThemeConstant("h_separation", 4) * Math.Max(0, w.Count - 1),
                           h.Sum() + ThemeConstant("v_separation", 4) * Math.Max(0, h.Count - 1));
    }

    internal override void Sort()
    {
        var (widths, heights, kids) = Cells();
        int cols = Math.Max(1, Columns);
        int hs = ThemeConstant("h_separation", 4), vs = ThemeConstant("v_separation", 4);
        var expandCols = Enumerable.Range(0, widths.Count).Where(c => kids.Where((k, i) => i % cols == c).Any(k => (k.SizeFlagsHorizontal & SizeFlags.Expand) != 0)).ToList();
        var expandRows = Enumerable.Range(0, heights.Count).Where(r => kids.Where((k, i) => i / cols == r).Any(k => (k.SizeFlagsVertical & SizeFlags.Expand) != 0)).ToList();
        float spareW = Size.X - widths.Sum() - hs * Math.Max(0, widths.Count - 1);
        float spareH = Size.Y - heights.Sum() - vs * Math.Max(0, heights.Count - 1);
        // Spare room is split evenly on top of each expanding column's minimum, so columns with
        // different minimums stay unequal; Godot instead gives each expanding column an equal
        // share of the width left after the non-expanding ones, dropping the column with the
        // largest minimum from expansion until the shares fit. Rows are handled the same way on
        // the next line.
        if (spareW > 0 && expandCols.Count > 0) foreach (int c in expandCols) widths[c] += spareW / expandCols.Count;
        if (spareH > 0 && expandRows.Count > 0) foreach (int r in expandRows) heights[r] += spareH / expandRows.Count;
        for (int i = 0; i < kids.Count; i++)
        {
            int col = i % cols, row = i / cols;
            float x = widths.Take(col).Sum() + hs * col, y = heights.Take(row).Sum() + vs * row;
            FitChildInRect(kids[i], new Rect2(x, y, widths[col], heights[row]));
        }
    }
}

public class ScrollContainer : Container
{
    public enum ScrollMode { Disabled = 0, Auto = 1, ShowAlways = 2, ShowNever = 3 }
    public bool FollowFocus { get; set; }
    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;

    internal override Vector2 EngineMinimumSize()
    {
        var min = LaidOutChildren.Aggregate(Vector2.Zero, (a, c) => a.Max(c.GetCombinedMinimumSize()));
        // This adds no scroll bar or panel style and has no vertical mode, so the minimum height
        // is always 0; Godot adds those and takes the child's minimum height when vertical
        // scrolling is disabled.
        return new Vector2(HorizontalScrollMode == ScrollMode.Disabled ? min.X : 0, 0);
    }

    internal override void Sort()
    {
        foreach (var c in LaidOutChildren)
        {
            var min = c.GetCombinedMinimumSize();
            float w = HorizontalScrollMode == ScrollMode.Disabled ? Size.X : Math.Max(Size.X, min.X);
            // Children sit at the origin whatever the scroll position, and no room is taken by
            // scroll bars or a panel style, where Godot offsets them by the scroll values and the
            // visible bars.
            FitChildInRect(c, new Rect2(0, 0, w, Math.Max(Size.Y, min.Y)));
        }
    }
}
