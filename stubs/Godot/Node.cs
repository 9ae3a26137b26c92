// Stand-in for the Godot engine's C# API: the node tree, its lifecycle and the frame loop, for real.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Godot;

public class Node : GodotObject
{
    public enum InternalMode { Disabled = 0, Front = 1, Back = 2 }

    public const long NotificationEnterTree = 10;
    public const long NotificationExitTree = 11;
    public const long NotificationReady = 13;
    public const long NotificationWMCloseRequest = 1006;
    public const long NotificationWMDpiChange = 1009;

    static long _unnamed;
    readonly List<Node> _children = new();
    Node? _parent;
    bool _internal;
    internal SceneTree? Tree;
    bool _readyNotified, _readyDone;
    internal bool ProcessEnabled = true;

    public StringName Name { get; set; } = "";

    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }
    public virtual void _ExitTree() { }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node._parent != null) { GD.PushError($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'."); return; }
        if (node == this) { GD.PushError("Can't add a node as its own child."); return; }
        node._internal = @internal != InternalMode.Disabled;
        if (@internal == InternalMode.Front) _children.Insert(_children.Count(c => c._internal), node); else _children.Add(node);
        node._parent = this;
        if (((string)node.Name).Length == 0)
            node.Name = forceReadableName ? node.GetType().Name : $"@{NativeName(node.GetType())}@{Interlocked.Increment(ref _unnamed)}";
        OnChildrenChanged();
        if (Tree != null)
        {
            node.PropagateEnterTree(Tree);
            if (_readyNotified) node.PropagateReady();
        }
    }

    public void RemoveChild(Node node)
    {
        if (node._parent != this) { GD.PushError($"Can't remove child '{node.Name}': not a child of '{Name}'."); return; }
        if (node.Tree != null)
        {
            Viewport.DropFocusWithin(node);
            node.PropagateExitTree();
        }
        _children.Remove(node);
        node._parent = null;
        OnChildrenChanged();
    }

    public void Reparent(Node newParent, bool keepGlobalTransform = true)
    {
        // The keepGlobalTransform argument is ignored: the node is simply removed and added again,
        // so a Node2D keeps its local transform. Godot by default restores the global transform of
        // a 2D node after reparenting.
        _parent?.RemoveChild(this);
        newParent.AddChild(this);
    }

    public void MoveChild(Node childNode, int toIndex)
    {
        var visible = _children.Where(c => !c._internal).ToList();
        if (toIndex < 0) toIndex += visible.Count;
        // An out-of-range index is clamped here to the first or last visible slot. Godot reports
        // an invalid index and leaves the order unchanged.
        toIndex = Math.Clamp(toIndex, 0, visible.Count - 1);
        visible.Remove(childNode);
        visible.Insert(toIndex, childNode);
        var front = _children.Where(c => c._internal && _children.IndexOf(c) < _children.IndexOf(_children.FirstOrDefault(x => !x._internal) ?? c)).ToList();
        var back = _children.Where(c => c._internal && !front.Contains(c)).ToList();
        _children.Clear();
        _children.AddRange(front.Concat(visible).Concat(back));
        OnChildrenChanged();
    }

    IEnumerable<Node> Kids(bool includeInternal) => includeInternal ? _children : _children.Where(c => !c._internal);

    public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(Kids(includeInternal));
    public int GetChildCount(bool includeInternal = false) => Kids(includeInternal).Count();
    public T GetChild<T>(int idx, bool includeInternal = false) where T : class
    {
        var kids = Kids(includeInternal).ToList();
        if (idx < 0) idx += kids.Count;
        // An index out of range throws here, from the list indexer. Godot reports an error and
        // returns null instead.
        return (T)(object)kids[idx];
    }
    public int GetIndex(bool includeInternal = false) => _parent == null ? -1 : _parent.Kids(includeInternal || _internal).ToList().IndexOf(this);
    public Node GetParent() => _parent;
    public bool IsInsideTree() => Tree != null;
    public bool IsNodeReady() => _readyDone;
    public SceneTree GetTree() => Tree;
    public void SetProcess(bool enable) => ProcessEnabled = enable;

    public Viewport GetViewport()
    {
        // This walks up the parents even outside the tree, so a detached subtree under a Viewport
        // still finds it. Godot returns null for any node that isn't inside the tree.
        for (Node? n = this; n != null; n = n._parent) if (n is Viewport v) return v;
        return null;
    }

    public Window GetWindow()
    {
        for (Node? n = this; n != null; n = n._parent) if (n is Window w) return w;
        return null;
    }

    public Tween CreateTween()
    {
        var tween = new Tween(this);
        (Tree ?? SceneTree.Current)?.Tweens.Add(tween);
        return tween;
    }

    /// <summary>Frees the node and its children at the end of the frame.</summary>
    public void QueueFree()
    {
        var tree = Tree ?? SceneTree.Current;
        if (tree == null) { Free(); return; }
        lock (tree.DeleteQueue) if (!tree.DeleteQueue.Contains(this)) tree.DeleteQueue.Add(this);
    }

    internal void Free()
    {
        if (Freed) return;
        _parent?.RemoveChild(this);
        MarkFreed();
    }

    void MarkFreed()
    {
        Freed = true;
        foreach (var c in _children) c.MarkFreed();
    }

    public void PropagateNotification(int what)
    {
        Notification(what);
        foreach (var c in _children.ToList()) c.PropagateNotification(what);
    }

    void PropagateEnterTree(SceneTree tree)
    {
        Tree = tree;
        Notification((int)NotificationEnterTree);
        foreach (var c in _children.ToList()) c.PropagateEnterTree(tree);
    }

    void PropagateReady()
    {
        _readyNotified = true;
        foreach (var c in _children.ToList()) if (c._parent == this && c.Tree != null) c.PropagateReady();
        if (_readyDone || Tree == null) return;
        _readyDone = true;
        _Ready();
        Notification((int)NotificationReady);
    }

    void PropagateExitTree()
    {
        for (int i = _children.Count - 1; i >= 0; i--) if (i < _children.Count) _children[i].PropagateExitTree();
        _ExitTree();
        Notification((int)NotificationExitTree);
        Tree = null;
        _readyNotified = false;
    }

    /// <summary>Marks the tree as the host's root: in the tree and ready from the start.</summary>
    internal void MakeRoot(SceneTree tree) { Tree = tree; _readyNotified = _readyDone = true; }

    internal virtual void OnChildrenChanged() { }

    /// <summary>This node and its subtree in tree order.</summary>
    internal void Collect(List<Node> into)
    {
        into.Add(this);
        foreach (var c in _children.ToList()) c.Collect(into);
    }

    internal int CountInTree() => 1 + _children.Sum(c => c.CountInTree());

    internal bool IsAncestorOf(Node node)
    {
        for (var n = node._parent; n != null; n = n._parent) if (n == this) return true;
        return false;
    }

    internal IReadOnlyList<Node> AllChildren => _children;

    /// <summary>The engine class a script class stands on, as Godot names it.</summary>
    internal static string NativeName(Type type)
    {
        while (type.Namespace != "Godot" && type.BaseType != null) type = type.BaseType;
        return type.Name;
    }

    /// <summary>Runs a callback the engine makes, printing what it throws rather than stopping the frame.</summary>
    internal static void Guard(Action call)
    {
        try { call(); }
        catch (Exception e) { GD.PushError(e.ToString()); }
    }
}

public class MainLoop : GodotObject
{
    /// <summary>One frame; true when the loop should end.</summary>
    public virtual bool _Process(double delta) => false;
    public virtual void _Finalize() { }
}

/// <summary>The tree and its frame loop. The host makes one, adds its first node to <see cref="Root"/>,
/// and calls <see cref="_Process"/> once a frame until it returns true, then <see cref="_Finalize"/>.</summary>
public class SceneTree : MainLoop
{
    internal static SceneTree? Current;
    internal static readonly ConcurrentQueue<Action> Deferred = new();
    internal readonly List<Tween> Tweens = new();
    internal readonly List<Node> DeleteQueue = new();
    bool _quit;
    internal double Fps;

    public SceneTree()
    {
        Current = this;
        // The root window always starts at 1280 by 720 here. In Godot its size comes from the
        // project's display settings and the real window.
        Root = new Window { Name = "root", Size = new Vector2I(1280, 720) };
        Root.MakeRoot(this);
    }

    public Window Root { get; }
    public bool AutoAcceptQuit { get; set; } = true;

    public void Quit(int exitCode = 0)
    {
        _quit = true;
        if (exitCode >= 0) OS.ExitCode = exitCode;
    }

    internal override void OnEngineNotification(int what)
    {
        if (what is (int)Node.NotificationWMCloseRequest or (int)Node.NotificationWMDpiChange) Root.PropagateNotification(what);
        if (what == (int)Node.NotificationWMCloseRequest && AutoAcceptQuit) Quit();
    }

    public override bool _Process(double delta)
    {
        Current = this;
        if (delta > 0) Fps = 1 / delta;
        while (Input.TryDequeue(out var e))
        {
            Input.Update(e);
            Root.PushInput(e);
            FlushDeferred();
        }
        FlushDeferred();
        var nodes = new List<Node>();
        Root.Collect(nodes);
        // Nodes run their _Process in plain tree order here. Godot sorts them by process priority
        // first, which this stub doesn't model.
        foreach (var n in nodes)
            if (n.Tree == this && n.ProcessEnabled && !n.Freed) Node.Guard(() => n._Process(delta));
        FlushDeferred();
        foreach (var t in Tweens.ToList()) if (!t.Step(delta)) Tweens.Remove(t);
        FlushDeferred();
        Control.Layout(Root);
        CanvasItem.DrawQueued(Root);
        List<Node> doomed;
        lock (DeleteQueue) { doomed = DeleteQueue.ToList(); DeleteQueue.Clear(); }
        foreach (var n in doomed) Node.Guard(n.Free);
        RenderingServer.Singleton.EmitToAwaiters(RenderingServer.SignalName.FramePostDraw);
        FlushDeferred();
        return _quit;
    }

    internal static void FlushDeferred()
    {
        while (Deferred.TryDequeue(out var call)) Node.Guard(call);
    }

    /// <summary>Frees the whole tree, as the engine does when it stops.</summary>
    public override void _Finalize()
    {
        foreach (var n in Root.GetChildren(true).Reverse()) Node.Guard(n.Free);
        Tweens.Clear();
    }
}

public class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
}

public class CanvasItem : Node
{
    public const long NotificationVisibilityChanged = 31;
    public enum TextureFilterEnum { ParentNode = 0, Nearest = 1, Linear = 2, NearestWithMipmaps = 3, LinearWithMipmaps = 4 }
    public enum TextureRepeatEnum { ParentNode = 0, Disabled = 1, Enabled = 2, Mirror = 3 }

    bool _visible = true;
    bool _redraw = true;
    Rid _canvasItem;

    public event Action VisibilityChanged;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (!value) Viewport.DropFocusWithin(this);
            Control.MarkLayout();
            PropagateVisibilityChanged();
        }
    }

    void PropagateVisibilityChanged()
    {
        Notification((int)NotificationVisibilityChanged);
        VisibilityChanged?.Invoke();
        foreach (var c in AllChildren.OfType<CanvasItem>().ToList()) if (c._visible) c.PropagateVisibilityChanged();
    }

    public void Hide() => Visible = false;

    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        for (Node? n = this; n != null; n = n.GetParent())
        {
            if (n is CanvasItem ci && !ci._visible) return false;
            if (n is Window w && !w.Visible) return false;
        }
        return true;
    }

    public Color Modulate { get; set; } = new(1, 1, 1);
    public Color SelfModulate { get; set; } = new(1, 1, 1);
    public int ZIndex { get; set; }
    public Material Material { get; set; }
    public bool UseParentMaterial { get; set; }
    public TextureFilterEnum TextureFilter { get; set; }
    public TextureRepeatEnum TextureRepeat { get; set; }

    public virtual void _Draw() { }
    public void QueueRedraw() => _redraw = true;

    internal static void DrawQueued(Node node)
    {
        if (node is CanvasItem ci)
        {
            if (!ci._visible) return;
            if (ci._redraw) { ci._redraw = false; Guard(ci._Draw); }
        }
        if (node is Window w && !w.Visible) return;
        foreach (var c in node.AllChildren.ToList()) DrawQueued(c);
    }

    public Rid GetCanvasItem() => _canvasItem.Equals(default(Rid)) ? _canvasItem = Rid.Fresh() : _canvasItem;

    /// <summary>This item's own transform in its parent.</summary>
    internal virtual Transform2D LocalTransform => Transform2D.Identity;

    public Transform2D GetGlobalTransform() =>
        GetParent() is CanvasItem parent ? parent.GetGlobalTransform() * LocalTransform : LocalTransform;

    /// <summary>From the canvas to the screen: the camera's for the viewport's own canvas, none under a canvas layer.</summary>
    public Transform2D GetCanvasTransform()
    {
        for (Node? n = GetParent(); n != null; n = n.GetParent())
        {
            if (n is CanvasLayer) return Transform2D.Identity;
            if (n is Viewport v) return v.GetCanvasTransform();
        }
        return Transform2D.Identity;
    }

    public Transform2D GetGlobalTransformWithCanvas() => GetCanvasTransform() * GetGlobalTransform();

    public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? new Rect2();

    /// <summary>
    /// Every drawing call here has an empty body, so _Draw records nothing and nothing is rendered.
    /// In Godot these calls add drawing commands to the item's canvas.
    /// </summary>
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false) { }
    public void DrawMesh(Mesh mesh, Texture2D texture, Transform2D? transform = null, Color? modulate = null) { }
    public void DrawMultiline(ReadOnlySpan<Vector2> points, Color color, float width) { }
    public void DrawPolygon(Vector2[] points, Color[] colors, Vector2[] uvs = null, Texture2D texture = null) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1, bool antialiased = false) { }
    public void DrawPolyline(ReadOnlySpan<Vector2> points, Color color, float width, bool antialiased) { }
    public void DrawPrimitive(Vector2[] points, Color[] colors, Vector2[] uvs, Texture2D texture = null) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled, float width) { }
    public void DrawSetTransform(Vector2 position, float rotation = 0, Vector2? scale = null) { }
    public void DrawSetTransformMatrix(Transform2D xform) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16, Color? modulate = null, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal, float oversampling = 0) { }
    public void DrawStringOutline(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16, int size = 1, Color? modulate = null, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal, float oversampling = 0) { }
    public void DrawStyleBox(StyleBox styleBox, Rect2 rect) { }
    public void DrawTexture(Texture2D texture, Vector2 position, Color? modulate = null) { }
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }
    public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null, bool transpose = false, bool clipUV = true) { }
}

public class Node2D : CanvasItem
{
    Transform2D _transform = Transform2D.Identity;
    public Vector2 Position { get => _transform.Origin; set => _transform.Origin = value; }
    public Transform2D Transform { get => _transform; set => _transform = value; }
    internal override Transform2D LocalTransform => Transform;
    public Vector2 ToLocal(Vector2 globalPoint) => GetGlobalTransform().AffineInverse() * globalPoint;
}

/// <summary>A camera that centres the viewport's canvas on its position, scaled by its zoom.</summary>
public class Camera2D : Node2D
{
    public Vector2 Zoom { get; set; } = new(1, 1);

    public void MakeCurrent()
    {
        if (GetViewport() is { } v) v.CurrentCamera = this;
    }

    internal override void OnEngineNotification(int what)
    {
        var v = GetViewport();
        if (v == null) return;
        if (what == NotificationEnterTree && v.CurrentCamera == null) v.CurrentCamera = this;
        if (what == NotificationExitTree && v.CurrentCamera == this) v.CurrentCamera = null;
    }
}

public class CanvasGroup : Node2D
{
    public float FitMargin { get; set; } = 10;
}

public class MeshInstance2D : Node2D
{
    public Mesh Mesh { get; set; }
    public Texture2D Texture { get; set; }
}

public class TileMapLayer : Node2D
{
    readonly Dictionary<Vector2I, Vector2I> _cells = new();
    public TileSet TileSet { get; set; }
    public int RenderingQuadrantSize { get; set; } = 16;

    public void SetCell(Vector2I coords, int sourceId = -1, Vector2I? atlasCoords = null, int alternativeTile = 0)
    {
        var atlas = atlasCoords ?? new Vector2I(-1, -1);
        // Only the atlas coordinates are stored; the source id and alternative tile are dropped
        // once the cell counts as set. Godot keeps all three for each cell.
        if (sourceId < 0 || atlas == new Vector2I(-1, -1)) _cells.Remove(coords);
        else _cells[coords] = atlas;
    }

    public void EraseCell(Vector2I coords) => _cells.Remove(coords);
    public void Clear() => _cells.Clear();
    public Vector2I GetCellAtlasCoords(Vector2I coords) => _cells.TryGetValue(coords, out var a) ? a : new Vector2I(-1, -1);

    public Vector2I LocalToMap(Vector2 localPosition)
    {
        Vector2 size = TileSet?.TileSize ?? new Vector2I(16, 16);
        return new Vector2I((int)MathF.Floor(localPosition.X / size.X), (int)MathF.Floor(localPosition.Y / size.Y));
    }
}

public class TileSet : Resource
{
    readonly Dictionary<int, TileSetSource> _sources = new();
    public Vector2I TileSize { get; set; } = new(16, 16);

    public int AddSource(TileSetSource source, int atlasSourceIdOverride = -1)
    {
        int id = atlasSourceIdOverride >= 0 ? atlasSourceIdOverride : (_sources.Count == 0 ? 0 : _sources.Keys.Max() + 1);
        _sources[id] = source;
        return id;
    }

    public TileSetSource GetSource(int sourceId) => _sources.GetValueOrDefault(sourceId);
}

public class TileSetSource : Resource { }

public class TileSetAtlasSource : TileSetSource
{
    public Texture2D Texture { get; set; }
    public Vector2I TextureRegionSize { get; set; } = new(16, 16);
    /// <summary>
    /// This has an empty body, so no tile is created. Godot adds a tile to the atlas at these
    /// coordinates.
    /// </summary>
    public void CreateTile(Vector2I atlasCoords, Vector2I? size = null) { }
}

public class Tweener : RefCounted { }
public class PropertyTweener : Tweener { }
public class CallbackTweener : Tweener { }

/// <summary>Steps run one after another (or together, after SetParallel); a property step moves its value
/// linearly over its duration; a callback step calls back. Dies with the node that made it.</summary>
public class Tween : RefCounted
{
    readonly Node _owner;
    readonly List<List<Stage>> _steps = new();
    bool _parallel, _chainNext, _killed;
    int _current;
    double _elapsed;

    internal Tween(Node owner) => _owner = owner;

    sealed class Stage
    {
        public double Duration;
        public Func<Variant>? From;
        public Action<double>? Apply;
        public Action? Callback;
        public bool Started, Done;
    }

    void Append(Stage step)
    {
        if (_steps.Count == 0 || !_parallel || _chainNext) _steps.Add(new List<Stage>());
        _steps[^1].Add(step);
        _chainNext = false;
    }

    public Tween SetParallel(bool parallel = true) { _parallel = parallel; return this; }
    public Tween Chain() { _chainNext = true; return this; }
    public void Kill() => _killed = true;

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
    {
        var step = new Stage { Duration = duration };
        string path = property.ToString();
        float start = 0;
        // Only numbers are tweened here, and the final value is converted to float once, now.
        // Godot interpolates any Variant type, such as colours and vectors.
        float end = Convert.ToSingle(finalVal.Obj ?? 0f, System.Globalization.CultureInfo.InvariantCulture);
        // The start value is read when the step first runs. Only modulate:a and self_modulate:a on
        // a CanvasItem, and volume_linear on an AudioStreamPlayer, are known here; any other
        // property throws at that point. Godot tweens any property path.
        step.From = () => { start = Read(@object, path); return default; };
        step.Apply = t => { if (IsInstanceValid(@object)) Write(@object, path, start + (end - start) * (float)t); };
        Append(step);
        return new PropertyTweener();
    }

    public CallbackTweener TweenCallback(Callable callback)
    {
        Append(new Stage { Callback = () => callback.Call() });
        return new CallbackTweener();
    }

    static float Read(GodotObject o, string path) => (o, path) switch
    {
        (CanvasItem c, "modulate:a") => c.Modulate.A,
        (CanvasItem c, "self_modulate:a") => c.SelfModulate.A,
        (AudioStreamPlayer p, "volume_linear") => p.VolumeLinear,
        _ => throw new NotSupportedException($"Tweening {path} on {o.GetType().Name}"),
    };

    static void Write(GodotObject o, string path, float value)
    {
        switch (o, path)
        {
            case (CanvasItem c, "modulate:a"): c.Modulate = c.Modulate with { A = value }; break;
            case (CanvasItem c, "self_modulate:a"): c.SelfModulate = c.SelfModulate with { A = value }; break;
            case (AudioStreamPlayer p, "volume_linear"): p.VolumeLinear = value; break;
        }
    }

    /// <summary>Advances the tween; false once it is over.</summary>
    internal bool Step(double delta)
    {
        if (_killed || !IsInstanceValid(_owner)) return false;
        if (!_owner.IsInsideTree()) return true;
        _elapsed += delta;
        while (_current < _steps.Count)
        {
            var group = _steps[_current];
            bool allDone = true;
            foreach (var s in group)
            {
                if (s.Done) continue;
                if (!s.Started) { s.Started = true; s.From?.Invoke(); }
                if (s.Callback != null) { s.Done = true; Node.Guard(s.Callback); if (_killed) return false; continue; }
                double t = s.Duration <= 0 ? 1 : Math.Min(1, _elapsed / s.Duration);
                s.Apply?.Invoke(t);
                if (t >= 1) s.Done = true; else allDone = false;
            }
            if (!allDone) return true;
            double longest = group.Max(s => s.Duration);
            _elapsed = Math.Max(0, _elapsed - longest);
            _current++;
        }
        return false;
    }
}
