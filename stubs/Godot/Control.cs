// Stand-in for the Godot engine's C# API: controls, their geometry (anchors, offsets, minimum sizes, containers),
// focus and input. Sizes of text come from a fixed font measure: nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public class Control : CanvasItem
{
    public const long NotificationResized = 40;

    /// <summary>
    /// Only some of Godot's cursor shapes are listed here, with Godot's numbers; others, such as
    /// Wait or Forbidden, are absent.
    /// </summary>
    public enum CursorShape { Arrow = 0, Ibeam = 1, PointingHand = 2, Cross = 3, Vsize = 9, Hsize = 10, Bdiagsize = 11, Fdiagsize = 12, Move = 13 }
    public enum FocusModeEnum { None = 0, Click = 1, All = 2 }
    public enum GrowDirection { Begin = 0, End = 1, Both = 2 }
    public enum LayoutPreset
    {
        TopLeft = 0, TopRight = 1, BottomLeft = 2, BottomRight = 3, CenterLeft = 4, CenterTop = 5, CenterRight = 6,
        CenterBottom = 7, Center = 8, LeftWide = 9, TopWide = 10, RightWide = 11, BottomWide = 12, VcenterWide = 13,
        HcenterWide = 14, FullRect = 15,
    }
    public enum LayoutPresetMode { Minsize = 0, KeepWidth = 1, KeepHeight = 2, KeepSize = 3 }
    public enum MouseFilterEnum { Stop = 0, Pass = 1, Ignore = 2 }
    [Flags]
    public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }

    // left, top, right, bottom
    readonly float[] _anchor = new float[4];
    readonly float[] _offset = new float[4];
    Vector2 _pos, _size;
    Vector2 _customMin;
    Dictionary<(string Kind, string Name), object>? _overrides;

    public Control() { }

    public event Action FocusEntered;
    public event Action FocusExited;
    public event Action Resized;
    public delegate void GuiInputEventHandler(InputEvent @event);
    public event GuiInputEventHandler GuiInput;

    internal void RaiseFocusEntered() => FocusEntered?.Invoke();
    internal void RaiseFocusExited() => FocusExited?.Invoke();

    public FocusModeEnum FocusMode { get; set; }
    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public CursorShape MouseDefaultCursorShape { get; set; }
    public bool ClipContents { get; set; }
    public string TooltipText { get; set; } = "";
    public Theme Theme { get; set; }
    public StringName ThemeTypeVariation { get; set; } = "";
    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
    public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
    public SizeFlags SizeFlagsHorizontal { get => _hFlags; set { _hFlags = value; MarkLayout(); } }
    public SizeFlags SizeFlagsVertical { get => _vFlags; set { _vFlags = value; MarkLayout(); } }
    public float SizeFlagsStretchRatio { get; set; } = 1;
    SizeFlags _hFlags = SizeFlags.Fill, _vFlags = SizeFlags.Fill;

    public Vector2 CustomMinimumSize { get => _customMin; set { _customMin = value; MarkLayout(); } }

    public float AnchorLeft { get => _anchor[0]; set => SetAnchor(0, value); }
    public float AnchorTop { get => _anchor[1]; set => SetAnchor(1, value); }
    public float AnchorRight { get => _anchor[2]; set => SetAnchor(2, value); }
    public float AnchorBottom { get => _anchor[3]; set => SetAnchor(3, value); }
    public float OffsetLeft { get => _offset[0]; set => SetOffset(0, value); }
    public float OffsetTop { get => _offset[1]; set => SetOffset(1, value); }
    public float OffsetRight { get => _offset[2]; set => SetOffset(2, value); }
    public float OffsetBottom { get => _offset[3]; set => SetOffset(3, value); }

    void SetAnchor(int side, float value) { _anchor[side] = value; Reanchor(); }
    void SetOffset(int side, float value) { _offset[side] = value; Reanchor(); }

    /// <summary>The rect again from anchors and offsets, where no container places the control.</summary>
    void Reanchor()
    {
        if (GetParent() is not Container) ApplyAnchors(ParentSize());
        MarkLayout();
    }

    public Vector2 Position
    {
        get => _pos;
        set => SetRect(value, _size);
    }

    public Vector2 Size
    {
        get => _size;
        set => SetRect(_pos, value.Max(GetCombinedMinimumSize()));
    }

    public Rect2 GetRect() => new(_pos, _size);

    /// <summary>
    /// The transform holds only the position: this stub has no rotation, scale or pivot, which
    /// Godot's controls have.
    /// </summary>
    internal override Transform2D LocalTransform => new(new Vector2(1, 0), new Vector2(0, 1), _pos);

    /// <summary>Moves and sizes the control, keeping its anchors: the offsets follow.</summary>
    internal void SetRect(Vector2 position, Vector2 size)
    {
        var parent = ParentSize();
        _offset[0] = position.X - _anchor[0] * parent.X;
        _offset[1] = position.Y - _anchor[1] * parent.Y;
        _offset[2] = position.X + size.X - _anchor[2] * parent.X;
        _offset[3] = position.Y + size.Y - _anchor[3] * parent.Y;
        Place(position, size);
    }

    void Place(Vector2 position, Vector2 size)
    {
        _pos = position;
        if (_size == size) return;
        _size = size;
        MarkLayout();
        if (_inLayout) _resized.Add(this);
        else RaiseResized();
    }

    void RaiseResized()
    {
        Notification((int)NotificationResized);
        Resized?.Invoke();
    }

    Vector2 ParentSize() => GetParent() switch
    {
        Control c => c._size,
        Viewport v => v.GetVisibleRect().Size,
        _ => GetViewport()?.GetVisibleRect().Size ?? Vector2.Zero,
    };

    void ApplyAnchors(Vector2 parent)
    {
        float l = _anchor[0] * parent.X + _offset[0], t = _anchor[1] * parent.Y + _offset[1];
        float r = _anchor[2] * parent.X + _offset[2], b = _anchor[3] * parent.Y + _offset[3];
        var min = GetCombinedMinimumSize();
        float w = r - l, h = b - t;
        if (w < min.X)
        {
            if (GrowHorizontal == GrowDirection.Begin) l -= min.X - w;
            else if (GrowHorizontal == GrowDirection.Both) l -= (min.X - w) / 2;
            w = min.X;
        }
        if (h < min.Y)
        {
            if (GrowVertical == GrowDirection.Begin) t -= min.Y - h;
            else if (GrowVertical == GrowDirection.Both) t -= (min.Y - h) / 2;
            h = min.Y;
        }
        Place(new Vector2(l, t), new Vector2(w, h));
    }

    static (float Begin, float End) PresetAnchors(LayoutPreset p, bool vertical)
    {
        if (vertical)
        {
            float top = p switch
            {
                LayoutPreset.CenterLeft or LayoutPreset.CenterRight or LayoutPreset.Center or LayoutPreset.HcenterWide => 0.5f,
                LayoutPreset.BottomLeft or LayoutPreset.BottomRight or LayoutPreset.CenterBottom or LayoutPreset.BottomWide => 1,
                _ => 0,
            };
            float bottom = p switch
            {
                LayoutPreset.TopLeft or LayoutPreset.TopRight or LayoutPreset.CenterTop or LayoutPreset.TopWide => 0,
                LayoutPreset.CenterLeft or LayoutPreset.CenterRight or LayoutPreset.Center or LayoutPreset.HcenterWide => 0.5f,
                _ => 1,
            };
            return (top, bottom);
        }
        float left = p switch
        {
            LayoutPreset.CenterTop or LayoutPreset.CenterBottom or LayoutPreset.Center or LayoutPreset.VcenterWide => 0.5f,
            LayoutPreset.TopRight or LayoutPreset.BottomRight or LayoutPreset.CenterRight or LayoutPreset.RightWide => 1,
            _ => 0,
        };
        float right = p switch
        {
            LayoutPreset.TopLeft or LayoutPreset.BottomLeft or LayoutPreset.CenterLeft or LayoutPreset.LeftWide => 0,
            LayoutPreset.CenterTop or LayoutPreset.CenterBottom or LayoutPreset.Center or LayoutPreset.VcenterWide => 0.5f,
            _ => 1,
        };
        return (left, right);
    }

    /// <summary>Sets the anchors of a preset; unless keepOffsets, the control stays where it is.</summary>
    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        var (l, r) = PresetAnchors(preset, false);
        var (t, b) = PresetAnchors(preset, true);
        var parent = ParentSize();
        float[] edges = { _pos.X, _pos.Y, _pos.X + _size.X, _pos.Y + _size.Y };
        _anchor[0] = l; _anchor[1] = t; _anchor[2] = r; _anchor[3] = b;
        if (!keepOffsets)
            for (int i = 0; i < 4; i++) _offset[i] = edges[i] - _anchor[i] * (i % 2 == 0 ? parent.X : parent.Y);
        Reanchor();
    }

    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        SetAnchorsPreset(preset, true);
        var parent = ParentSize();
        var min = GetCombinedMinimumSize();
        float w = resizeMode is LayoutPresetMode.KeepSize or LayoutPresetMode.KeepWidth ? _size.X : min.X;
        float h = resizeMode is LayoutPresetMode.KeepSize or LayoutPresetMode.KeepHeight ? _size.Y : min.Y;
        (float, float) Span(float begin, float end, float length, float room) => (begin, end) switch
        {
            (0, 0) => (margin, margin + length),
            (1, 1) => (room - margin - length, room - margin),
            (0.5f, 0.5f) => ((room - length) / 2, (room + length) / 2),
            _ => (margin, room - margin),
        };
        var (x0, x1) = Span(_anchor[0], _anchor[2], w, parent.X);
        var (y0, y1) = Span(_anchor[1], _anchor[3], h, parent.Y);
        _offset[0] = x0 - _anchor[0] * parent.X;
        _offset[2] = x1 - _anchor[2] * parent.X;
        _offset[1] = y0 - _anchor[1] * parent.Y;
        _offset[3] = y1 - _anchor[3] * parent.Y;
        Reanchor();
    }

    // ---- minimum sizes ----

    public virtual Vector2 _GetMinimumSize() => Vector2.Zero;

    /// <summary>The engine's own minimum size for the class; for a plain Control, the script's.</summary>
    internal virtual Vector2 EngineMinimumSize() => _GetMinimumSize();

    int _minPass = -1;
    Vector2 _minCache;

    public Vector2 GetCombinedMinimumSize()
    {
        if (_inLayout && _minPass == _pass) return _minCache;
        var min = EngineMinimumSize().Max(_customMin);
        if (_inLayout) { _minPass = _pass; _minCache = min; }
        return min;
    }

    /// <summary>The visible controls a container lays out.</summary>
    internal IEnumerable<Control> LaidOutChildren => AllChildren.OfType<Control>().Where(c => c.Visible);

    // ---- layout, once a frame when anything changed ----

    static bool _dirty = true, _inLayout;
    static int _pass;
    static readonly List<Control> _resized = new();
    static readonly List<Container> _sorted = new();

    internal static void MarkLayout() => _dirty = true;

    internal static void Layout(Viewport root)
    {
        if (_inLayout) return;
        for (int round = 0; round < 4 && _dirty; round++)
        {
            _dirty = false;
            _inLayout = true;
            _pass++;
            _resized.Clear();
            _sorted.Clear();
            try { LayoutNode(root, root.GetVisibleRect().Size, root.GetVisibleRect().Size); }
            finally { _inLayout = false; }
            foreach (var k in _sorted.ToList()) Guard(() => k.RaiseSortChildren());
            foreach (var c in _resized.ToList()) Guard(c.RaiseResized);
        }
    }

    static void LayoutNode(Node n, Vector2 parentSize, Vector2 viewSize)
    {
        if (n is Window w && w.GetParent() != null && !w.Visible) return;
        Vector2 inner = viewSize;
        if (n is Viewport v) inner = viewSize = v.GetVisibleRect().Size;
        if (n is Control c)
        {
            if (c.GetParent() is not Container) c.ApplyAnchors(parentSize);
            if (c is Container k) { k.Sort(); _sorted.Add(k); }
            inner = c._size;
        }
        foreach (var child in n.AllChildren.ToList()) LayoutNode(child, inner, viewSize);
    }

    // ---- theme ----

    void Override(string kind, StringName name, object value) { (_overrides ??= new())[(kind, name)] = value; MarkLayout(); }
    public void AddThemeColorOverride(StringName name, Color color) => Override("color", name, color);
    public void AddThemeConstantOverride(StringName name, int constant) => Override("constant", name, constant);
    public void AddThemeFontOverride(StringName name, Font font) => Override("font", name, font);
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => Override("font_size", name, fontSize);
    public void AddThemeIconOverride(StringName name, Texture2D texture) => Override("icon", name, texture);
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => Override("stylebox", name, stylebox);
    public void RemoveThemeStyleboxOverride(StringName name) { _overrides?.Remove(("stylebox", name)); MarkLayout(); }

    /// <summary>An override, else the nearest theme up the tree for this control's type variation or class.</summary>
    internal object? ThemeItem(string kind, string name, string? themeType = null)
    {
        if (themeType == null && _overrides != null && _overrides.TryGetValue((kind, name), out var own)) return own;
        for (Node? n = this; n != null; n = n.GetParent())
        {
            var theme = (n as Control)?.Theme ?? (n as Window)?.Theme;
            if (theme == null) continue;
            foreach (var type in ThemeTypes(theme, themeType))
                if (theme.Items.TryGetValue((kind, name, type), out var item)) return item;
        }
        // After the tree this stub gives null, where Godot goes on to the project theme and then
        // the engine's default theme. So an item that no override or ancestor's theme holds comes
        // out as opaque black from GetThemeColor and as an empty box from GetThemeStylebox.
        return null;
    }

    IEnumerable<string> ThemeTypes(Theme theme, string? themeType)
    {
        if (themeType != null) { yield return themeType; yield break; }
        for (string? v = ThemeTypeVariation; !string.IsNullOrEmpty(v); v = theme.Variations.GetValueOrDefault(v))
            yield return v;
        for (var t = GetType(); t != null && t != typeof(CanvasItem); t = t.BaseType)
            if (t.Namespace == "Godot") yield return t.Name;
    }

    internal int ThemeConstant(string name, int fallback) => ThemeItem("constant", name) is int i ? i : fallback;
    internal int ThemeFontSize() =>
        ThemeItem("font_size", "font_size") is int i ? i : DefaultFontSize();

    int DefaultFontSize()
    {
        for (Node? n = this; n != null; n = n.GetParent())
            if (((n as Control)?.Theme ?? (n as Window)?.Theme) is { DefaultFontSize: > 0 } t) return t.DefaultFontSize;
        // Likewise, no project or engine default theme is asked before the fallback size.
        return ThemeDB.FallbackFontSize;
    }

    public Color GetThemeColor(StringName name, StringName themeType = null) =>
        ThemeItem("color", name, themeType) is Color c ? c : new Color(0, 0, 0);
    public StyleBox GetThemeStylebox(StringName name, StringName themeType = null) =>
        ThemeItem("stylebox", name, themeType) as StyleBox ?? StyleBoxEmpty.Shared;

    internal Vector2 StyleMinimum(string name) => GetThemeStylebox(name).GetMinimumSize();

    // ---- focus and input ----

    public void GrabFocus()
    {
        // Returns silently when outside the tree or with FocusMode None, where Godot prints an
        // error or a warning before returning.
        if (!IsInsideTree() || FocusMode == FocusModeEnum.None) return;
        Viewport.SetFocus(this);
    }

    public void ReleaseFocus() { if (HasFocus()) Viewport.SetFocus(null); }
    public bool HasFocus() => Viewport.Focus == this;

    public virtual void _GuiInput(InputEvent @event) { }
    public virtual string _GetTooltip(Vector2 atPosition) => TooltipText;
    public virtual GodotObject _MakeCustomTooltip(string forText) => null;

    public void AcceptEvent() => Viewport.AcceptGuiEvent();

    /// <summary>The GUI's call: the signal, then the script, then the engine's own handling, until the event is accepted.</summary>
    internal void CallGuiInput(InputEvent e)
    {
        GuiInput?.Invoke(e);
        if (Viewport.Handled || !IsInsideTree()) return;
        _GuiInput(e);
        if (Viewport.Handled || !IsInsideTree()) return;
        EngineGuiInput(e);
    }

    internal virtual void EngineGuiInput(InputEvent e) { }

    internal Callable DragFunc, CanDropFunc, DropFunc;

    public void SetDragForwarding(Callable dragFunc, Callable canDropFunc, Callable dropFunc)
    {
        DragFunc = dragFunc;
        CanDropFunc = canDropFunc;
        DropFunc = dropFunc;
    }

    /// <summary>Draws no preview: nothing is shown under the pointer.</summary>
    public void SetDragPreview(Control control) { }

    /// <summary>The engine's measure of text: a fixed width a character, no font read.</summary>
    internal Vector2 TextSize(string text)
    {
        int size = ThemeFontSize();
        var lines = (text ?? "").Split('\n');
        return new Vector2(lines.Max(l => l.Length) * size * 0.6f, lines.Length * size * 1.4f);
    }
}
