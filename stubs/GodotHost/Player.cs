// Stands in for the person at the keyboard and mouse, and for the platform that turns their hands into the
// engine's input events. Each line is one thing a person does; everything reaches the game through
// Input.ParseInputEvent, as the engine's own events do, except what a popup, a file dialog or a slider's
// grabber does inside the engine (choose, activate, file, set), which goes through the stand-in's Host* members.
//
//   wait N | wait Ns | wait WHAT [S] | wait no WHAT [S]   frames, seconds, until a screen of that class (or a shown,
//                                    enabled control of that text) is up / gone (S: timeout in seconds, 60)
//   press NAME [K]                   click the (K-th) shown control of that text, tooltip, label or class
//   type TEXT [in NAME]              click a field, erase it and type TEXT, key by key
//   choose ITEM [in NAME]            pick an item of an option button, item list or tree
//   activate ITEM [in NAME]          pick it and activate it (a double click)
//   set NAME VALUE                   drag a slider to VALUE
//   key KEY [hold|up]                e.g. Escape, Enter, F11, Quoteleft, Shift+Key1, a (hold: it stays down; up: let go)
//   action NAME [hold|up]            the key the action is bound to, e.g. pause, open_build
//   click|doubleclick|rightclick tile X Y    on the map, aimed with MapView.ToScreen
//   click|doubleclick|rightclick NAME X Y    at a point of a control (its own pixels, or 25% of its size)
//   drag tile X1 Y1 X2 Y2 [right|middle] [hold] | drag NAME X1 Y1 X2 Y2 [hold]   (hold: the button stays down)
//   drag NAME X1 Y1 onto NAME2 X2 Y2 [hold]   from a point of one control to a point of another
//   release [right|middle]           let the button go where the pointer is
//   wheel up|down [N] [tile X Y | NAME X Y]   turn the wheel N notches (at that place)
//   file PATH                        answer the open file dialog
//   close                            close the window
//   show                             print the shown controls' texts in tree order
using System.Text;
using Godot;
using BrateTor.Game.Render;

namespace GodotHost;

public sealed class Player
{
    const float Tile = 32;
    readonly SceneTree _tree;
    readonly Lines _lines;
    IEnumerator<int>? _current;
    int _lineNo;
    bool _ended;
    Vector2 _mouse;
    MouseButtonMask _buttons;

    public Player(SceneTree tree, Lines lines)
    {
        _tree = tree;
        _lines = lines;
    }

    public bool Failed { get; private set; }
    public DateTime? ClosedAt { get; private set; }
    Window Root => _tree.Root;

    sealed class HostError(string message) : Exception(message);

    /// <summary>Runs what is due before the next frame; false once there is nothing more to do.</summary>
    public bool Step()
    {
        while (true)
        {
            if (_current != null)
            {
                try
                {
                    if (_current.MoveNext()) return true;
                }
                catch (HostError e)
                {
                    Console.Error.WriteLine($"host: line {_lineNo}: {e.Message}");
                    Failed = true;
                    _current = null;
                    return false;
                }
                _current = null;
            }
            if (_ended || Failed) return false;
            if (!_lines.TryTake(out var line, out bool ended))
            {
                if (!ended) return true;
                _ended = true;
                return false;
            }
            _lineNo++;
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            Console.Out.WriteLine("> " + line);
            var words = Words(line);
            _current = Lazily(words).GetEnumerator();
        }
    }

    /// <summary>The command, started at its first step (so that what it finds wrong stops the input there).</summary>
    IEnumerable<int> Lazily(List<string> words)
    {
        foreach (var f in Run(words)) yield return f;
    }

    /// <summary>The person closes the window; <see cref="ClosedAt"/> keeps when they first did.</summary>
    public void Close()
    {
        ClosedAt ??= DateTime.UtcNow;
        _tree.Notification((int)Node.NotificationWMCloseRequest);
    }

    static List<string> Words(string line)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        bool quoted = false, any = false;
        foreach (char c in line)
        {
            if (c == '"') { quoted = !quoted; any = true; }
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                if (any) words.Add(word.ToString());
                word.Clear();
                any = false;
            }
            else { word.Append(c); any = true; }
        }
        if (any) words.Add(word.ToString());
        return words;
    }

    IEnumerable<int> Run(List<string> w)
    {
        string Arg(int i) => i < w.Count ? w[i] : throw new HostError($"{w[0]}: too few words");
        float Num(int i) => float.TryParse(Arg(i), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : throw new HostError($"{w[0]}: '{w[i]}' is no number");
        // "... in NAME": the words before "in", and the name after it.
        (string What, string? Where) In(int from)
        {
            int at = w.IndexOf("in", from + 1);
            return at < 0 ? (string.Join(' ', w.Skip(from)), null) : (string.Join(' ', w.Skip(from).Take(at - from)), Arg(at + 1));
        }

        switch (w[0])
        {
            case "wait":
                return Wait(w);
            case "press":
                return Press(Arg(1), w.Count > 2 ? (int)Num(2) : 1);
            case "type":
            {
                var (text, field) = In(1);
                return Type(text, field);
            }
            case "choose":
            case "activate":
            {
                var (item, list) = In(1);
                return Choose(item, list, w[0] == "activate");
            }
            case "set":
            {
                var slider = One<Godot.Range>(Arg(1), 1);
                if (slider is Slider s) s.HostSet(Num(2)); else slider.Value = Num(2);
                return Frames(1);
            }
            case "key":
                return Key(ParseKey(Arg(1)), w.Skip(2).FirstOrDefault());
            case "action":
            {
                var key = InputMap.ActionGetEvents(Arg(1)).OfType<InputEventKey>().FirstOrDefault()
                    ?? throw new HostError($"no key is bound to the action {w[1]}");
                return Key(Copy(key), w.Skip(2).FirstOrDefault());
            }
            case "click":
            case "doubleclick":
            case "rightclick":
            {
                var at = Point(Arg(1), Arg(2), Arg(3));
                return Click(at, w[0] == "rightclick" ? MouseButton.Right : MouseButton.Left, w[0] == "doubleclick");
            }
            case "drag":
            {
                var from = Point(Arg(1), Arg(2), Arg(3));
                var to = Arg(4) == "onto" ? Point(Arg(5), Arg(6), Arg(7)) : Point(Arg(1), Arg(4), Arg(5));
                return Drag(from, to, ButtonOf(w.Skip(6)), hold: w.Skip(6).Contains("hold"));
            }
            case "release":
            {
                Button(ButtonOf(w.Skip(1)), false, false);
                return Frames(1);
            }
            case "wheel":
            {
                var button = Arg(1) switch { "up" => MouseButton.WheelUp, "down" => MouseButton.WheelDown, _ => throw new HostError("wheel: up or down?") };
                int times = w.Count > 2 ? (int)Num(2) : 1;
                Vector2? at = w.Count > 5 ? Point(Arg(3), Arg(4), Arg(5)) : null;
                return Wheel(button, times, at);
            }
            case "file":
            {
                var dialog = Screen.Shown(Root).OfType<FileDialog>().LastOrDefault() ?? throw new HostError("no file dialog is open");
                dialog.HostChoose(Path.GetFullPath(Arg(1)));
                return Frames(1);
            }
            case "close":
                Close();
                return Frames(1);
            case "show":
                foreach (var line in Screen.Show(Root)) Console.Out.WriteLine("  " + line);
                return Frames(0);
            default:
                throw new HostError($"unknown command '{w[0]}'");
        }
    }

    static IEnumerable<int> Frames(int n)
    {
        for (int i = 0; i < n; i++) yield return i;
    }

    IEnumerable<int> Wait(List<string> w)
    {
        if (w.Count < 2) throw new HostError("wait: for what?");
        string what = w[1];
        if (int.TryParse(what, out int frames))
        {
            foreach (var f in Frames(frames)) yield return f;
            yield break;
        }
        if (what.EndsWith('s') && double.TryParse(what[..^1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double seconds))
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until) yield return 0;
            yield break;
        }
        bool gone = what == "no";
        string name = gone ? (w.Count > 2 ? w[2] : throw new HostError("wait no: what?")) : what;
        int timeoutAt = gone ? 3 : 2;
        double timeout = w.Count > timeoutAt && double.TryParse(w[timeoutAt], out var t) ? t : 60;
        var end = DateTime.UtcNow.AddSeconds(timeout);
        while (Screen.IsUp(Root, name) == gone)
        {
            if (DateTime.UtcNow > end) throw new HostError($"{(gone ? "still up" : "not up")} after {timeout} s: {name}");
            yield return 0;
        }
    }

    T One<T>(string name, int nth) where T : Control
    {
        var found = Screen.Find<T>(Root, name);
        if (found.Count == 0) throw new HostError($"nothing shown is called '{name}'");
        if (nth < 1 || nth > found.Count) throw new HostError($"only {found.Count} shown controls are called '{name}'");
        return found[nth - 1];
    }

    IEnumerable<int> Press(string name, int nth)
    {
        var found = Screen.Find<BaseButton>(Root, name);
        Control target = found.Count >= nth ? found[nth - 1] : One<Control>(name, nth);
        if (target is BaseButton { Disabled: true }) Console.Error.WriteLine($"host: line {_lineNo}: '{name}' is disabled");
        foreach (var f in Reach(target, name)) yield return f;
        if (Hovers(target))
            foreach (var f in Click(_mouse, MouseButton.Left, false, move: false)) yield return f;
        else
        {
            // Out of the pointer's reach here (covered, or laid out off the window): the keyboard does it.
            target.GrabFocus();
            foreach (var f in Key(new InputEventKey { Keycode = Godot.Key.Enter, PhysicalKeycode = Godot.Key.Enter })) yield return f;
        }
    }

    /// <summary>Moves the pointer over a control's middle, and lets a frame pass so that it is hovered.</summary>
    IEnumerable<int> Reach(Control target, string name)
    {
        Move(Screen.ToScreen(target, target.Size / 2));
        yield return 0;
        // A panel rebuilt by the last input is laid out in that frame: the pointer follows the control there.
        if (Screen.ToScreen(target, target.Size / 2) is var moved && moved != _mouse) { Move(moved); yield return 0; }
        if (!Hovers(target))
            Console.Error.WriteLine($"host: line {_lineNo}: '{name}' is not under the pointer "
                + $"({Root.GuiGetHoveredControl()?.GetType().Name ?? "nothing"} is); using the keyboard");
    }

    bool Hovers(Control target)
    {
        var hovered = Root.GuiGetHoveredControl();
        for (Node? n = hovered; n != null; n = n.GetParent())
            if (n == target) return true;
        return false;
    }

    IEnumerable<int> Type(string text, string? field)
    {
        var edit = field != null ? One<LineEdit>(field, 1)
            : Root.GuiGetFocusOwner() as LineEdit ?? Screen.Shown(Root).OfType<LineEdit>().FirstOrDefault()
            ?? throw new HostError("no field is shown");
        if (!edit.HasFocus())
        {
            foreach (var f in Reach(edit, field ?? "the field")) yield return f;
            if (Hovers(edit))
                foreach (var f in Click(_mouse, MouseButton.Left, false, move: false)) yield return f;
            if (!edit.HasFocus()) edit.GrabFocus();
        }
        for (int i = edit.Text.Length; i > 0; i--) Send(KeyEvent(Godot.Key.Backspace, true), KeyEvent(Godot.Key.Backspace, false));
        foreach (char c in text)
        {
            var down = KeyEvent(KeyOf(c), true);
            down.Unicode = c;
            down.ShiftPressed = char.IsUpper(c);
            Send(down, KeyEvent(KeyOf(c), false));
        }
        yield return 0;
    }

    IEnumerable<int> Choose(string item, string? listName, bool activate)
    {
        static int Index(IEnumerable<string> texts, string item)
        {
            var all = texts.ToList();
            int i = all.FindIndex(t => string.Equals(t.Trim(), item, StringComparison.OrdinalIgnoreCase));
            return i >= 0 ? i : all.FindIndex(t => t.Contains(item, StringComparison.OrdinalIgnoreCase));
        }
        var lists = listName != null ? Screen.Find<Control>(Root, listName) : Screen.Shown(Root).OfType<Control>().ToList();
        foreach (var list in lists)
        {
            switch (list)
            {
                case OptionButton o when Index(Enumerable.Range(0, o.ItemCount).Select(o.GetItemText), item) is var i and >= 0:
                    o.HostChoose(i);
                    return Frames(1);
                case ItemList l when Index(Enumerable.Range(0, l.ItemCount).Select(l.GetItemText), item) is var i and >= 0:
                    l.HostChoose(i, activate);
                    return Frames(1);
                case Godot.Tree t when t.GetRoot() is { } top:
                    var items = Screen.Items(top).Skip(t.HideRoot ? 1 : 0).ToList();
                    int k = Index(items.Select(x => x.GetText(0)), item);
                    if (k < 0) continue;
                    t.GrabFocus();
                    items[k].Select(0);
                    if (activate) t.HostActivate();
                    return Frames(1);
            }
        }
        throw new HostError($"no shown list{(listName != null ? $" '{listName}'" : "")} holds '{item}'");
    }

    /// <summary>A map tile's middle, or a point of a control, on the screen.</summary>
    Vector2 Point(string what, string xText, string yText)
    {
        static float Parse(string t) => float.TryParse(t.TrimEnd('%'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : throw new HostError($"'{t}' is no number");
        float x = Parse(xText), y = Parse(yText);
        if (what == "tile")
        {
            var map = Screen.Shown(Root).OfType<MapView>().LastOrDefault() ?? throw new HostError("no map is shown");
            var at = map.ToScreen(new Vector2((x + 0.5f) * Tile, (y + 0.5f) * Tile));
            if (!Root.GetVisibleRect().HasPoint(at)) throw new HostError($"tile {x},{y} is off the screen (at {at})");
            return at;
        }
        var control = One<Control>(what, 1);
        // "50%" is halfway across (or down) the control.
        if (xText.EndsWith('%')) x *= control.Size.X / 100;
        if (yText.EndsWith('%')) y *= control.Size.Y / 100;
        return Screen.ToScreen(control, new Vector2(x, y));
    }

    IEnumerable<int> Click(Vector2 at, MouseButton button, bool twice, bool move = true)
    {
        if (move) { Move(at); yield return 0; }
        Button(button, true, false);
        yield return 0;
        Button(button, false, false);
        yield return 0;
        if (!twice) yield break;
        Button(button, true, true);
        yield return 0;
        Button(button, false, false);
        yield return 0;
    }

    static MouseButton ButtonOf(IEnumerable<string> words) =>
        words.Contains("right") ? MouseButton.Right : words.Contains("middle") ? MouseButton.Middle : MouseButton.Left;

    IEnumerable<int> Wheel(MouseButton button, int times, Vector2? at)
    {
        if (at is { } point) { Move(point); yield return 0; }
        for (int i = 0; i < times; i++)
        {
            Button(button, true, false);
            yield return 0;
            Button(button, false, false);
            yield return 0;
        }
    }

    IEnumerable<int> Drag(Vector2 from, Vector2 to, MouseButton button, bool hold)
    {
        const int Steps = 10;
        Move(from);
        yield return 0;
        Button(button, true, false);
        yield return 0;
        for (int i = 1; i <= Steps; i++)
        {
            Move(from.Lerp(to, i / (float)Steps));
            yield return 0;
        }
        if (hold) yield break;
        Button(button, false, false);
        yield return 0;
    }

    void Move(Vector2 to)
    {
        var e = new InputEventMouseMotion { Position = to, GlobalPosition = to, Relative = to - _mouse, ButtonMask = _buttons };
        _mouse = to;
        Send(e);
    }

    void Button(MouseButton button, bool pressed, bool twice)
    {
        if (button is MouseButton.Left or MouseButton.Right or MouseButton.Middle)
        {
            var bit = (MouseButtonMask)(1L << ((int)button - 1));
            _buttons = pressed ? _buttons | bit : _buttons & ~bit;
        }
        Send(new InputEventMouseButton
        {
            ButtonIndex = button, Pressed = pressed, DoubleClick = twice,
            Position = _mouse, GlobalPosition = _mouse, ButtonMask = _buttons,
        });
    }

    /// <summary>A key's press and let-go; "hold" sends only the press, "up" only the let-go.</summary>
    IEnumerable<int> Key(InputEventKey down, string? half = null)
    {
        down.Pressed = half != "up";
        Send(down);
        yield return 0;
        if (half != null) yield break;
        var up = Copy(down);
        up.Pressed = false;
        Send(up);
        yield return 0;
    }

    static void Send(params InputEvent[] events)
    {
        foreach (var e in events) Input.ParseInputEvent(e);
    }

    static InputEventKey Copy(InputEventKey k)
    {
        var code = k.Keycode != Godot.Key.None ? k.Keycode : k.PhysicalKeycode;
        return new InputEventKey
        {
            Keycode = code, PhysicalKeycode = code, Unicode = k.Unicode,
            ShiftPressed = k.ShiftPressed, CtrlPressed = k.CtrlPressed, AltPressed = k.AltPressed, MetaPressed = k.MetaPressed,
        };
    }

    static InputEventKey KeyEvent(Key key, bool pressed) => new() { Keycode = key, PhysicalKeycode = key, Pressed = pressed };

    /// <summary>"Shift+Ctrl+A", "F11", "Escape", "a", "`".</summary>
    static InputEventKey ParseKey(string text)
    {
        var parts = text.Split('+');
        string name = parts[^1].Length == 0 && parts.Length > 1 ? "+" : parts[^1];
        var e = new InputEventKey();
        foreach (var mod in parts[..^1])
        {
            switch (mod.ToLowerInvariant())
            {
                case "shift": e.ShiftPressed = true; break;
                case "ctrl": e.CtrlPressed = true; break;
                case "alt": e.AltPressed = true; break;
                case "meta": e.MetaPressed = true; break;
                case "": break;
                default: throw new HostError($"key: unknown modifier '{mod}'");
            }
        }
        Key key;
        if (name.Length == 1) { key = KeyOf(name[0]); e.Unicode = name[0]; }
        else if (!Enum.TryParse(name, true, out key)) throw new HostError($"key: unknown key '{name}'");
        if (key == Godot.Key.None) throw new HostError($"key: unknown key '{name}'");
        e.Keycode = e.PhysicalKeycode = key;
        return e;
    }

    /// <summary>The key that types a character on a US keyboard; None for one it has no key of its own for.</summary>
    static Key KeyOf(char c) => c switch
    {
        >= 'a' and <= 'z' => Godot.Key.A + (c - 'a'),
        >= 'A' and <= 'Z' => Godot.Key.A + (c - 'A'),
        >= '0' and <= '9' => Godot.Key.Key0 + (c - '0'),
        ' ' => Godot.Key.Space, '\'' => Godot.Key.Apostrophe, ',' => Godot.Key.Comma, '-' => Godot.Key.Minus,
        '.' => Godot.Key.Period, '/' => Godot.Key.Slash, ';' => Godot.Key.Semicolon, '=' => Godot.Key.Equal,
        '[' => Godot.Key.Bracketleft, '\\' => Godot.Key.Backslash, ']' => Godot.Key.Bracketright, '`' => Godot.Key.Quoteleft,
        _ => Godot.Key.None,
    };
}
