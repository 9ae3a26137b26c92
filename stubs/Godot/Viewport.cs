// Stand-in for the Godot engine's C# API: viewports and windows, and input handed to the nodes in the engine's order.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public class Viewport : Node
{
    // The GUI state is one for the whole stand-in: embedded windows share their parent's.
    static Control? _focus, _hovered, _mouseFocus;
    static bool _handled;
    static Vector2 _mouse, _pressAt;
    static Variant _dragData;
    static bool _dragging;

    internal Camera2D? CurrentCamera;

    public event Action SizeChanged;

    internal void RaiseSizeChanged() => SizeChanged?.Invoke();

    public void SetInputAsHandled() => _handled = true;
    internal static void AcceptGuiEvent() => _handled = true;
    internal static bool Handled => _handled;

    public Vector2 GetMousePosition() => _mouse;
    public Control GuiGetFocusOwner() => _focus != null && _focus.IsInsideTree() ? _focus : null;
    public Control GuiGetHoveredControl() => _hovered != null && _hovered.IsVisibleInTree() ? _hovered : null;

    /// <summary>
    /// A viewport that is not a Window reports an empty rect in this stub, while Godot gives a
    /// SubViewport a rect of its own size.
    /// </summary>
    public virtual Rect2 GetVisibleRect() => new(Vector2.Zero, this is Window w ? (Vector2)w.Size / w.ContentScaleFactor : Vector2.Zero);

    public Transform2D GetCanvasTransform()
    {
        var cam = CurrentCamera;
        if (cam == null || !cam.IsInsideTree()) return Transform2D.Identity;
        Vector2 half = GetVisibleRect().Size / 2;
        Vector2 at = cam.GetGlobalTransform().Origin;
        return new Transform2D(new Vector2(cam.Zoom.X, 0), new Vector2(0, cam.Zoom.Y), half - at * cam.Zoom);
    }

    internal static void SetFocus(Control? control)
    {
        if (_focus == control) return;
        var old = _focus;
        _focus = control;
        if (old != null) old.RaiseFocusExited();
        control?.RaiseFocusEntered();
    }

    internal static Control? Focus => _focus;

    /// <summary>A hidden or removed subtree gives up the focus, the hover and the pointer.</summary>
    internal static void DropFocusWithin(Node node)
    {
        if (_focus != null && (_focus == node || node.IsAncestorOf(_focus))) SetFocus(null);
        if (_hovered != null && (_hovered == node || node.IsAncestorOf(_hovered))) _hovered = null;
        if (_mouseFocus != null && (_mouseFocus == node || node.IsAncestorOf(_mouseFocus))) _mouseFocus = null;
    }

    /// <summary>Hands an event to the nodes: _Input in reverse tree order, then the GUI, then _UnhandledInput,
    /// stopping wherever it is marked handled.</summary>
    public void PushInput(InputEvent @event, bool inLocalCoords = false)
    {
        // inLocalCoords is ignored in this stub, and no _ShortcutInput or _UnhandledKeyInput pass
        // runs; Godot calls those between the GUI and _UnhandledInput.
        _handled = false;
        if (@event is InputEventMouse m) _mouse = m.GlobalPosition;
        var nodes = new List<Node>();
        Collect(nodes);
        for (int i = nodes.Count - 1; i >= 0 && !_handled; i--)
            if (nodes[i].IsInsideTree() && !nodes[i].Freed) { var n = nodes[i]; Guard(() => n._Input(@event)); }
        if (_handled) return;
        Gui(@event);
        for (int i = nodes.Count - 1; i >= 0 && !_handled; i--)
            if (nodes[i].IsInsideTree() && !nodes[i].Freed) { var n = nodes[i]; Guard(() => n._UnhandledInput(@event)); }
    }

    void Gui(InputEvent e)
    {
        switch (e)
        {
            case InputEventMouseButton mb:
            {
                bool wheel = mb.ButtonIndex is >= MouseButton.WheelUp and <= MouseButton.WheelRight;
                if (mb.Pressed)
                {
                    var target = wheel ? ControlAt(_mouse) : _mouseFocus ?? ControlAt(_mouse);
                    if (target == null) return;
                    if (!wheel)
                    {
                        _mouseFocus = target;
                        _pressAt = _mouse;
                        if (target.FocusMode != Control.FocusModeEnum.None && mb.ButtonIndex is MouseButton.Left or MouseButton.Right)
                            target.GrabFocus();
                    }
                    CallGui(target, mb);
                    return;
                }
                if (_dragging && mb.ButtonIndex == MouseButton.Left)
                {
                    Drop(ControlAt(_mouse));
                    _handled = true;
                }
                else if ((wheel ? ControlAt(_mouse) : _mouseFocus ?? ControlAt(_mouse)) is { } target) CallGui(target, mb);
                if (Input.MouseButtons == 0) _mouseFocus = null;
                return;
            }
            case InputEventMouseMotion mm:
            {
                _hovered = ControlAt(_mouse);
                if (!_dragging && _mouseFocus is { } source && (Input.MouseButtons & MouseButtonMask.Left) != 0
                    && source.DragFunc.IsValid && _mouse.DistanceTo(_pressAt) >= 10)
                {
                    var local = source.GetGlobalTransformWithCanvas().AffineInverse() * _pressAt;
                    Variant data = default;
                    Guard(() => data = source.DragFunc.Call(local));
                    if (data.VariantType != Variant.Type.Nil)
                    {
                        _dragging = true;
                        _dragData = data;
                        _mouseFocus = null;
                    }
                }
                if (_dragging) return;
                if ((_mouseFocus ?? _hovered) is { } target) CallGui(target, mm);
                return;
            }
            default:
                if (GuiGetFocusOwner() is { } focus && focus.IsVisibleInTree()) CallGui(focus, e);
                return;
        }
    }

    void Drop(Control? at)
    {
        var data = _dragData;
        _dragging = false;
        _dragData = default;
        for (var c = at; c != null; c = c.GetParent() as Control)
        {
            var local = c.GetGlobalTransformWithCanvas().AffineInverse() * _mouse;
            if (c.CanDropFunc.IsValid && c.CanDropFunc.Call(local, data).Obj is true)
            {
                if (c.DropFunc.IsValid) { var cc = c; Guard(() => cc.DropFunc.Call(local, data)); }
                return;
            }
            if (c.MouseFilter == Control.MouseFilterEnum.Stop) return;
        }
    }

    /// <summary>The control gets the event, then its parents while none accepts it (for the pointer: up to one that stops it).</summary>
    static void CallGui(Control target, InputEvent e)
    {
        bool mouse = e is InputEventMouse;
        for (var c = target; c != null; c = c.GetParent() as Control)
        {
            if (!c.IsVisibleInTree()) break;
            if (!mouse || c.MouseFilter != Control.MouseFilterEnum.Ignore)
            {
                var ev = e;
                if (e is InputEventMouse me)
                {
                    var copy = (InputEventMouse)me.Duplicate();
                    // A control in a popup window is placed within that window, which sits at its Position.
                    var at = me.GlobalPosition;
                    for (var n = c.GetParent(); n != null; n = n.GetParent())
                        if (n is Window w && n.GetParent() != null) at -= (Vector2)w.Position;
                    copy.Position = c.GetGlobalTransformWithCanvas().AffineInverse() * at;
                    ev = copy;
                }
                var cc = c;
                Guard(() => cc.CallGuiInput(ev));
                if (_handled) return;
                if (mouse && c.MouseFilter == Control.MouseFilterEnum.Stop) { _handled = true; return; }
            }
        }
    }

    /// <summary>The topmost control under a point of the screen that takes the pointer.</summary>
    internal Control? ControlAt(Vector2 screen)
    {
        var layers = new List<(int Layer, int Order, Node Root, Transform2D ToScreen)>();
        int order = 0;
        void Gather(Node n, bool isRoot)
        {
            if (!isRoot)
            {
                if (n is CanvasLayer cl) { layers.Add((cl.Layer, order++, n, Transform2D.Identity)); }
                else if (n is Window w) { if (w.Visible) layers.Add((int.MaxValue, order++, n, new Transform2D(new Vector2(1, 0), new Vector2(0, 1), w.Position))); else return; }
            }
            foreach (var c in n.AllChildren) Gather(c, false);
        }
        layers.Add((0, order++, this, GetCanvasTransform()));
        Gather(this, true);
        foreach (var (_, _, root, toScreen) in layers.OrderByDescending(l => l.Layer).ThenByDescending(l => l.Order))
        {
            var point = toScreen.AffineInverse() * screen;
            var hit = Find(root, point, true);
            if (hit != null) return hit;
        }
        return null;
    }

    static Control? Find(Node n, Vector2 point, bool isLayerRoot)
    {
        if (!isLayerRoot && n is CanvasLayer or Window) return null;
        if (n is CanvasItem { Visible: false }) return null;
        var c = n as Control;
        Rect2 rect = default;
        if (c != null)
        {
            var t = c.GetGlobalTransform();
            rect = new Rect2(t.Origin, c.Size);
            if (c.ClipContents && !rect.HasPoint(point)) return null;
        }
        var kids = n.AllChildren;
        for (int i = kids.Count - 1; i >= 0; i--)
            if (Find(kids[i], point, false) is { } hit) return hit;
        return c != null && c.MouseFilter != Control.MouseFilterEnum.Ignore && rect.HasPoint(point) ? c : null;
    }
}

public class Window : Viewport
{
    public enum ModeEnum { Windowed = 0, Minimized = 1, Maximized = 2, Fullscreen = 3, ExclusiveFullscreen = 4 }

    Vector2I _size = new(100, 100);
    float _scale = 1;
    bool _visible = true;

    /// <summary>The window's size in pixels; the host sets the root's.</summary>
    public Vector2I Size
    {
        get => _size;
        set { if (_size == value) return; _size = value; Control.MarkLayout(); RaiseSizeChanged(); }
    }
    public Vector2I Position { get; set; }
    public float ContentScaleFactor
    {
        get => _scale;
        set { if (_scale == value) return; _scale = value; Control.MarkLayout(); RaiseSizeChanged(); }
    }
    public ModeEnum Mode { get; set; }
    public int CurrentScreen { get; set; }
    public string Title { get; set; } = "";
    public Theme Theme { get; set; }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (!value) DropFocusWithin(this);
            Control.MarkLayout();
        }
    }

    public void Hide() => Visible = false;

    public void PopupCentered(Vector2I? minsize = null)
    {
        var min = minsize ?? Vector2I.Zero;
        var content = ContentMinimumSize();
        Size = new Vector2I(Math.Max(min.X, (int)MathF.Ceiling(content.X)), Math.Max(min.Y, (int)MathF.Ceiling(content.Y)));
        CenterInParent();
        Visible = true;
    }

    public void PopupCenteredRatio(float ratio = 0.8f)
    {
        // Without a parent viewport this stub uses a fixed 1280 by 720, while Godot will not pop
        // up a window that is outside the tree.
        var parent = GetParent()?.GetViewport()?.GetVisibleRect().Size ?? new Vector2(1280, 720);
        Size = new Vector2I((int)(parent.X * ratio), (int)(parent.Y * ratio));
        CenterInParent();
        Visible = true;
    }

    void CenterInParent()
    {
        var parent = GetParent()?.GetViewport()?.GetVisibleRect().Size ?? Vector2.Zero;
        Position = new Vector2I((int)((parent.X - Size.X) / 2), (int)((parent.Y - Size.Y) / 2));
    }

    internal virtual Vector2 ContentMinimumSize()
    {
        var min = Vector2.Zero;
        foreach (var c in AllChildren.OfType<Control>()) if (c.Visible) min = min.Max(c.GetCombinedMinimumSize());
        return min;
    }
}
