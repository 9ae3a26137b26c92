// Stand-in for the Godot engine's C# API: input events, the input state and the action map, for real.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public enum Key : long
{
    None = 0,
    Escape = 4194305, Tab = 4194306, Backtab = 4194307, Backspace = 4194308, Enter = 4194309, Kpenter = 4194310,
    Insert = 4194311, Delete = 4194312, Pause = 4194313, Home = 4194317, End = 4194318,
    Left = 4194319, Up = 4194320, Right = 4194321, Down = 4194322, Pageup = 4194323, Pagedown = 4194324,
    Shift = 4194325, Ctrl = 4194326, Meta = 4194327, Alt = 4194328,
    F1 = 4194332, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    Space = 32, Apostrophe = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
    Key0 = 48, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
    Semicolon = 59, Equal = 61,
    A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Bracketleft = 91, Backslash = 92, Bracketright = 93, Quoteleft = 96,
}

public enum MouseButton : long { None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5, WheelLeft = 6, WheelRight = 7 }

[Flags]
public enum MouseButtonMask : long { Left = 1, Right = 2, Middle = 4 }

public class InputEvent : Resource
{
    public virtual bool IsPressed() => false;
    public virtual bool IsEcho() => false;

    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) =>
        IsPressed() && (allowEcho || !IsEcho()) && InputMap.Matches(action, this, exactMatch);

    /// <summary>Whether this event, standing in an action, matches the given one.</summary>
    internal virtual bool ActionMatch(InputEvent e, bool exactMatch) => false;
}

public class InputEventFromWindow : InputEvent { }

public class InputEventWithModifiers : InputEventFromWindow
{
    public bool AltPressed { get; set; }
    public bool CtrlPressed { get; set; }
    public bool MetaPressed { get; set; }
    public bool ShiftPressed { get; set; }

    internal int Modifiers => (AltPressed ? 1 : 0) | (CtrlPressed ? 2 : 0) | (MetaPressed ? 4 : 0) | (ShiftPressed ? 8 : 0);
}

public class InputEventKey : InputEventWithModifiers
{
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }
    public bool Pressed { get; set; }
    public bool Echo { get; set; }
    /// <summary>The character the key types, 0 for none.</summary>
    public long Unicode { get; set; }

    public override bool IsPressed() => Pressed;
    public override bool IsEcho() => Echo;

    internal override bool ActionMatch(InputEvent e, bool exactMatch)
    {
        if (e is not InputEventKey key) return false;
        bool match = Keycode != Key.None ? Keycode == key.Keycode
            : PhysicalKeycode != Key.None && PhysicalKeycode == key.PhysicalKeycode;
        if (key.Pressed) match &= (Modifiers & key.Modifiers) == Modifiers;
        if (exactMatch) match &= Modifiers == key.Modifiers;
        return match;
    }

    internal static InputEventKey FromProperties(Dictionary<string, Variant> p)
    {
        Key K(string name) => p.TryGetValue(name, out var v) ? (Key)(long)v : Key.None;
        bool B(string name) => p.TryGetValue(name, out var v) && v.Obj is true;
        return new InputEventKey
        {
            Keycode = K("keycode"), PhysicalKeycode = K("physical_keycode"),
            AltPressed = B("alt_pressed"), CtrlPressed = B("ctrl_pressed"), MetaPressed = B("meta_pressed"), ShiftPressed = B("shift_pressed"),
        };
    }
}

public class InputEventMouse : InputEventWithModifiers
{
    public MouseButtonMask ButtonMask { get; set; }
    /// <summary>Where the pointer is, local to the control that gets the event.</summary>
    public Vector2 Position { get; set; }
    /// <summary>Where the pointer is in the window.</summary>
    public Vector2 GlobalPosition { get; set; }
}

public class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
    public bool DoubleClick { get; set; }
    public override bool IsPressed() => Pressed;
}

public class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
}

public class InputEventJoypadButton : InputEvent { }

/// <summary>The input state, kept as events arrive; events are queued and handed to the tree each frame.</summary>
public static class Input
{
    static readonly ConcurrentQueue<InputEvent> Queue = new();
    static readonly HashSet<string> PressedActions = new();
    static MouseButtonMask _mouse;

    /// <summary>Feeds an event in, as the platform does for a key, click or move.</summary>
    public static void ParseInputEvent(InputEvent @event) => Queue.Enqueue(@event);

    internal static bool TryDequeue(out InputEvent e) => Queue.TryDequeue(out e);

    internal static void Update(InputEvent e)
    {
        if (e is InputEventMouseButton mb && mb.ButtonIndex is >= MouseButton.Left and <= MouseButton.Middle)
        {
            var bit = (MouseButtonMask)(1L << ((int)mb.ButtonIndex - 1));
            _mouse = mb.Pressed ? _mouse | bit : _mouse & ~bit;
        }
        if (e is InputEventKey { Echo: true }) return;
        foreach (var action in InputMap.ActionsMatching(e))
        {
            if (e.IsPressed()) PressedActions.Add(action); else PressedActions.Remove(action);
        }
    }

    internal static MouseButtonMask MouseButtons => _mouse;

    /// <summary>
    /// The exactMatch argument is ignored here, so any pressed action counts. In Godot, exactMatch
    /// also requires the event's modifiers to match the action's exactly.
    /// </summary>
    public static bool IsActionPressed(StringName action, bool exactMatch = false) => PressedActions.Contains(action);

    public static bool IsMouseButtonPressed(MouseButton button) =>
        button is >= MouseButton.Left and <= MouseButton.Middle && (_mouse & (MouseButtonMask)(1L << ((int)button - 1))) != 0;

    public static Vector2 GetVector(StringName negativeX, StringName positiveX, StringName negativeY, StringName positiveY, float deadzone = -1)
    {
        // Each action counts only as fully on or fully off here, taken from its pressed state.
        // Godot reads each action's raw strength, which can be fractional for joypad axes.
        float S(StringName a) => IsActionPressed(a) ? 1 : 0;
        var v = new Vector2(S(positiveX) - S(negativeX), S(positiveY) - S(negativeY));
        if (deadzone < 0) deadzone = 0.5f;
        float length = v.Length();
        if (length <= deadzone) return Vector2.Zero;
        if (length > 1) { v /= length; length = 1; }
        return v * ((length - deadzone) / (1 - deadzone) / length);
    }
}

/// <summary>The actions and their events: the project's, the engine's built-in ui_ ones, and changes made at run time.</summary>
public static class InputMap
{
    static Dictionary<string, List<InputEvent>>? _actions;

    static Dictionary<string, List<InputEvent>> Actions
    {
        get
        {
            if (_actions == null) LoadFromProjectSettings();
            return _actions!;
        }
    }

    public static void LoadFromProjectSettings()
    {
        // Only ui_accept and ui_cancel are built in here. Godot also supplies the other ui_
        // actions, such as ui_left, ui_up and ui_select.
        var actions = new Dictionary<string, List<InputEvent>>
        {
            ["ui_accept"] = new() { new InputEventKey { Keycode = Key.Enter }, new InputEventKey { Keycode = Key.Kpenter }, new InputEventKey { Keycode = Key.Space } },
            ["ui_cancel"] = new() { new InputEventKey { Keycode = Key.Escape } },
        };
        foreach (var (name, value) in ProjectSettings.All)
        {
            if (!name.StartsWith("input/")) continue;
            var events = value.AsGodotDictionary().TryGetValue("events", out var list) ? list.AsGodotArray() : new Collections.Array();
            actions[name[6..]] = events.Select(e => e.AsGodotObject()).OfType<InputEvent>().ToList();
        }
        _actions = actions;
    }

    public static Collections.Array<InputEvent> ActionGetEvents(StringName action) =>
        new(Actions.TryGetValue(action, out var events) ? events : Enumerable.Empty<InputEvent>());

    public static void ActionAddEvent(StringName action, InputEvent @event)
    {
        // An action that isn't in the map is skipped silently here, as it is in ActionEraseEvent.
        // Godot reports an error for an unknown action in both.
        if (Actions.TryGetValue(action, out var events) && !events.Contains(@event)) events.Add(@event);
    }

    public static void ActionEraseEvent(StringName action, InputEvent @event)
    {
        if (Actions.TryGetValue(action, out var events)) events.Remove(@event);
    }

    internal static bool Matches(string action, InputEvent e, bool exactMatch) =>
        Actions.TryGetValue(action, out var events) && events.Any(a => a.ActionMatch(e, exactMatch));

    internal static IEnumerable<string> ActionsMatching(InputEvent e) =>
        Actions.Where(kv => kv.Value.Any(a => a.ActionMatch(e, false))).Select(kv => kv.Key).ToList();
}
