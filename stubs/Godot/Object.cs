// Stand-in for the Godot engine's C# API: objects, signals awaited, the console and the engine's singletons.
// The engine itself is not rebuilt: the render and display servers keep what they are given and do nothing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Godot;

public class GodotObject : IDisposable
{
    volatile bool _freed;
    Dictionary<string, Variant>? _meta;
    List<(string Signal, SignalAwaiter Awaiter)>? _awaiters;

    internal bool Freed { get => _freed; set => _freed = value; }

    public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance._freed;

    /// <summary>
    /// Only suppresses finalization and releases nothing, unlike Godot, where disposing also drops
    /// the native object's reference.
    /// </summary>
    public void Dispose() => GC.SuppressFinalize(this);

    public virtual void _Notification(int what) { }

    /// <summary>Sends a notification to this object (its engine part first, then <see cref="_Notification"/>).</summary>
    public void Notification(int what, bool reversed = false)
    {
        OnEngineNotification(what);
        _Notification(what);
    }

    internal virtual void OnEngineNotification(int what) { }

    public void SetMeta(StringName name, Variant value) => (_meta ??= new())[name] = value;
    public Variant GetMeta(StringName name, Variant @default = default) =>
        _meta != null && _meta.TryGetValue(name, out var v) ? v : @default;

    public SignalAwaiter ToSignal(GodotObject source, StringName signal)
    {
        var awaiter = new SignalAwaiter();
        lock (source) (source._awaiters ??= new()).Add((signal, awaiter));
        return awaiter;
    }

    /// <summary>Completes whatever awaits this object's signal.</summary>
    internal void EmitToAwaiters(string signal, params Variant[] args)
    {
        List<SignalAwaiter> done = new();
        lock (this)
        {
            if (_awaiters == null) return;
            foreach (var (s, a) in _awaiters) if (s == signal) done.Add(a);
            _awaiters.RemoveAll(x => x.Signal == signal);
        }
        foreach (var a in done) a.Complete(args);
    }
}

public class SignalAwaiter : INotifyCompletion
{
    Action? _continuation;
    Variant[] _result = Array.Empty<Variant>();
    public bool IsCompleted { get; private set; }
    public void OnCompleted(Action continuation) => _continuation = continuation;
    public Variant[] GetResult() => _result;
    public SignalAwaiter GetAwaiter() => this;

    internal void Complete(Variant[] args)
    {
        _result = args;
        IsCompleted = true;
        _continuation?.Invoke();
    }
}

public class Resource : RefCounted
{
    Rid _rid;
    /// <summary>
    /// The deep flag is ignored and the copy is a memberwise clone, so it shares array and object
    /// fields and keeps any Rid already assigned, unlike Godot, which builds a new resource with
    /// its own Rid.
    /// </summary>
    public Resource Duplicate(bool deep = false) => (Resource)MemberwiseClone();
    public Rid GetRid() => _rid.Equals(default(Rid)) ? _rid = Rid.Fresh() : _rid;
}

public static class GD
{
    static readonly object Lock = new();

    public static void Print(string what) { lock (Lock) Console.Out.WriteLine(what); }
    public static void Print(params object[] what) => Print(string.Concat(Array.ConvertAll(what, o => o switch
    {
        null => "<null>",
        Variant v => v.AsString(),
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => o.ToString(),
    })));
    public static void PushError(string message) { lock (Lock) Console.Error.WriteLine("ERROR: " + message); }
    public static void PushWarning(string message) { lock (Lock) Console.Error.WriteLine("WARNING: " + message); }
}

public static class Engine
{
    /// <summary>Frames per second the host aims for; 0 is no limit.</summary>
    public static int MaxFps { get; set; }
    public static string GetLicenseText() => "";
    public static Collections.Dictionary GetLicenseInfo() => new();
    public static Collections.Array<Collections.Dictionary> GetCopyrightInfo() => new();
}

public static class OS
{
    /// <summary>Host: the command-line arguments after "--".</summary>
    public static string[] HostUserArgs { get; set; } = Array.Empty<string>();
    /// <summary>The exit code the tree's Quit gave.</summary>
    public static int ExitCode { get; set; }

    public static string[] GetCmdlineUserArgs() => HostUserArgs;

    public static string GetKeycodeString(Key code) => code switch
    {
        Key.None => "",
        Key.Quoteleft => "QuoteLeft",
        Key.Pageup => "PageUp",
        Key.Pagedown => "PageDown",
        Key.Kpenter => "Kp Enter",
        >= Key.Key0 and <= Key.Key9 => ((int)code - (int)Key.Key0).ToString(),
        _ => Enum.IsDefined(code) ? code.ToString() : "(" + (long)code + ")",
    };
}

public static class Time
{
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
    public static ulong GetTicksUsec() => (ulong)(Clock.ElapsedTicks * 1_000_000.0 / Stopwatch.Frequency);
}

public static class Performance
{
    public enum Monitor
    {
        TimeFps = 0, TimeProcess = 1, ObjectNodeCount = 9, RenderTotalObjectsInFrame = 11,
        RenderTotalPrimitivesInFrame = 12, RenderTotalDrawCallsInFrame = 13, RenderVideoMemUsed = 14,
    }

    /// <summary>Only what the stand-in knows: frames per second and the nodes in the tree; the rest is 0.</summary>
    public static double GetMonitor(Monitor monitor) => monitor switch
    {
        Monitor.TimeFps => SceneTree.Current?.Fps ?? 0,
        Monitor.ObjectNodeCount => SceneTree.Current?.Root.CountInTree() ?? 0,
        _ => 0,
    };
}

public static class DisplayServer
{
    /// <summary>
    /// Returns the key unchanged, unlike Godot, which maps a physical key through the current
    /// keyboard layout.
    /// </summary>
    public static Key KeyboardGetKeycodeFromPhysical(Key keycode) => keycode;
    /// <summary>
    /// Always 1 for any screen, unlike Godot, which reports the screen's real scale.
    /// </summary>
    public static float ScreenGetScale(int screen = -1) => 1;
}

public class RenderingDevice : GodotObject
{
    public enum DeviceType { Other = 0, IntegratedGpu = 1, DiscreteGpu = 2, VirtualGpu = 3, Cpu = 4 }
}

public class RenderingServerInstance : GodotObject { }

/// <summary>Draws nothing: keeps no canvas, hands out fresh ids, and signals the end of each frame.</summary>
public static class RenderingServer
{
    public enum CanvasItemTextureFilter { Default = 0, Nearest = 1, Linear = 2, NearestWithMipmaps = 3, LinearWithMipmaps = 4 }

    public static class SignalName
    {
        public static readonly StringName FramePostDraw = "frame_post_draw";
    }

    public static RenderingServerInstance Singleton { get; } = new();

    /// <summary>Host: what the video adapter is said to be.</summary>
    public static string HostVideoAdapterName { get; set; } = "";

    public static string GetVideoAdapterName() => HostVideoAdapterName;
    public static RenderingDevice.DeviceType GetVideoAdapterType() => RenderingDevice.DeviceType.Other;

    public static Rid CanvasItemCreate() => Rid.Fresh();
    public static void CanvasItemClear(Rid item) { }
    public static void CanvasItemSetParent(Rid item, Rid parent) { }
    public static void CanvasItemSetDrawIndex(Rid item, int index) { }
    public static void CanvasItemSetUseParentMaterial(Rid item, bool enabled) { }
    public static void CanvasItemSetDefaultTextureFilter(Rid item, CanvasItemTextureFilter filter) { }
    public static void CanvasItemAddPrimitive(Rid item, Vector2[] points, Color[] colors, Vector2[] uvs, Rid texture) { }
    public static void CanvasItemAddTextureRect(Rid item, Rect2 rect, Rid texture, bool tile = false, Color? modulate = null, bool transpose = false) { }
    public static void CanvasItemAddTriangleArray(Rid item, int[] indices, Vector2[] points, Color[] colors, Vector2[] uvs = null, int[] bones = null, float[] weights = null, Rid texture = default, int count = -1) { }
    public static void FreeRid(Rid rid) { }
}
