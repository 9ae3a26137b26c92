using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Game.UI;

namespace BrateTor.Game.Dev;

/// <summary>The console lives above every screen: that is what makes it usable while iterating from
/// the editor, where some screen is always already open. It grabs no focus until it is opened, so a
/// closed console never eats a keystroke that was meant for the game.</summary>
public partial class DevConsole : CanvasLayer
{
    /// <summary>What the console writes to. Static rather than reached through GetNode, because a
    /// command raising an error or dying is exactly when a node on the tree might already be gone.</summary>
    public static Action<string> Say { get; private set; }

    // The string files are read once at startup; watching them lets an edit show up in the
    // running game.
    private const double WatchSeconds = 1.0;
    private readonly Dictionary<string, ulong> _seen = new();

    private const int MaxLines = 200;
    private const int Height = 240;

    private PanelContainer _panel;
    private RichTextLabel _log;
    private LineEdit _input;
    private readonly List<string> _history = new();
    private int _back;
    private double _sinceWatch;

    /// <summary>Whatever is on screen right now. A function rather than the Node itself: the node
    /// is loaded asynchronously and gets freed with its screen, so the console asks each time.</summary>
    public required Func<Node> Screen { get; init; }

    /// <summary>Handed through to the commands that call for it, so Game's IsReady guard is not
    /// reached around from here.</summary>
    public Action<string> OpenTown { get; init; }

    /// <summary>Commands given before the game was ready for them, such as <c>--cmd</c> from the
    /// command line. They run one at a time once a screen has been up for a few frames.</summary>
    public List<string> Pending { get; init; } = new();
    private Node _waitingOn;
    // A screen that has only just come up is not yet one to run commands against.
    private int _framesUp;

    public override void _Ready()
    {
        // Drawn above canvas layers with lower numbers.
        Layer = 100;

        // Stop keeps clicks on the open panel from reaching the game beneath it.
        _panel = new PanelContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Stop };
        _panel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopWide);
        _panel.OffsetBottom = Height;
        _panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0.05f, 0.06f, 0.08f, 0.92f),
            ContentMarginLeft = 8,
            ContentMarginRight = 8,
            ContentMarginTop = 6,
            ContentMarginBottom = 6,
        });
        AddChild(_panel);

        var box = new VBoxContainer();
        _panel.AddChild(box);

        // Mono: output is tables and columns, and a proportional font lines them up only by accident.
        Font mono = new SystemFont { FontNames = new[] { "DejaVu Sans Mono", "Menlo", "Consolas", "monospace" } };

        _log = new RichTextLabel
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            ScrollFollowing = true,
            SelectionEnabled = true,
            BbcodeEnabled = false,
            FocusMode = Control.FocusModeEnum.None,
        };
        _log.AddThemeFontOverride("normal_font", mono);
        _log.AddThemeFontSizeOverride("normal_font_size", 13);
        _log.AddThemeColorOverride("default_color", new Color(0.85f, 0.88f, 0.9f));
        box.AddChild(_log);

        _input = new LineEdit { PlaceholderText = "help lists the commands", KeepEditingOnTextSubmit = true };
        _input.AddThemeFontOverride("font", mono);
        _input.AddThemeFontSizeOverride("font_size", 14);
        _input.TextSubmitted += Submit;
        box.AddChild(_input);

        // The same path Print takes, and readable any time after this has run.
        Settings.Changed += OnSettings;
        Say = Print;

        ConsoleCommands.Screen = Screen;

        // Baseline the watch at startup rather than letting the first pass count a read as a
        // change: the copy just taken is from these same bytes, so comparing against "never seen"
        // would announce a reload for files that were loaded once already.
        foreach (string path in Strings.Files)
            _seen[path] = FileAccess.GetModifiedTime(path);
    }

    public override void _ExitTree()
    {
        Settings.Changed -= OnSettings;
        // Say is null from here on, so anything calling it after the console leaves the tree must
        // check first.
        Say = null;
        // A function returning null rather than null, so callers can still invoke it.
        ConsoleCommands.Screen = () => null;
    }

    private void OnSettings()
    {
        if (!Settings.DevConsoleOn && _panel.Visible) Close();
        if (!Settings.DevConsoleOn) ShowStats(false);
    }

    public void Open()
    {
        _panel.Visible = true;
        PlaceStats();
        _input.GrabFocus();
        _input.Edit();  // GrabFocus alone leaves the first keystroke for _Input to earn its way in.
    }

    public void Close()
    {
        _panel.Visible = false;
        PlaceStats();
        _input.ReleaseFocus();
    }

    /// <summary>Whether the stats panel is on screen.</summary>
    public bool StatsShown => _stats != null;

    private StatsPanel _stats;
    public void ShowStats(bool on)
    {
        if (on == StatsShown) return;
        if (on)
        {
            _stats = new StatsPanel { Name = "Stats" };
            AddChild(_stats);
            PlaceStats();
        }
        else
        {
            // QueueFree frees the node later, but the field is cleared now so that StatsShown
            // reads false at once.
            _stats.QueueFree();
            _stats = null;
        }
    }

    /// <summary>Moved down past the log while it is open, because both want the top of the
    /// screen.</summary>
    private void PlaceStats() => _stats?.Place(_panel.Visible ? Height : 0);

    public override void _Input(InputEvent e)
    {
        if (!(e is InputEventKey key) || !key.Pressed) return;

        // Echo is ignored so that holding the key does not toggle the console on every repeat.
        if (key.Keycode == Key.Quoteleft && !key.Echo && Settings.DevConsoleOn)
        {
            // Marked handled before Open grabs focus, so the same keypress is not also typed into
            // the input.
            GetViewport().SetInputAsHandled();
            if (_panel.Visible) Close(); else Open();
            return;
        }
        // Nothing else is ours unless the console is open and typing into it. Escape is answered
        // here rather than by the focused control, because a control that consumed it would never
        // be asked.
        if (!_panel.Visible || !_input.HasFocus()) return;

        switch (key.Keycode)
        {
            case Key.Escape:
                GetViewport().SetInputAsHandled();
                Close();
                break;
            case Key.Up:
                GetViewport().SetInputAsHandled();
                Recall(_back + 1);
                break;
            case Key.Down:
                GetViewport().SetInputAsHandled();
                Recall(_back - 1);
                break;
            case Key.Tab:
                GetViewport().SetInputAsHandled();
                Complete();
                break;
        }
    }

    public override void _Process(double delta)
    {
        // With the console turned off, pending commands stay queued and files are not watched.
        if (!Settings.DevConsoleOn) return;
        RunPending();

        // Editing the files out from under a running game is exactly how content gets tested, and
        // without this the only way to see it was to quit and start again.
        _sinceWatch += delta;
        if (_sinceWatch < WatchSeconds) return;
        // Set to zero rather than reduced by WatchSeconds, so one long frame never causes several
        // passes in a row.
        _sinceWatch = 0;

        var changed = new List<string>();
        foreach (string path in Strings.Files)
        {
            ulong now = FileAccess.GetModifiedTime(path);
            // A path with no entry in _seen counts as changed, so a file added to Strings.Files
            // after startup is read on the next pass.
            if (!_seen.TryGetValue(path, out ulong then) || then != now)
            {
                // Recorded before Reload is asked, so a file that fails to reload is not retried
                // until its modified time changes again.
                _seen[path] = now;
                changed.Add(path);
            }
        }
        if (changed.Count == 0) return;

        // Only files Reload reports as read are named, which may be fewer than were changed.
        List<string> done = Strings.Reload(changed);
        if (done.Count > 0)
            Print("read " + string.Join(", ", System.Linq.Enumerable.Select(done, System.IO.Path.GetFileName)) + " again");
    }

    /// <summary>Runs the next pending command once the current screen is ready and has stayed up
    /// for a few frames.</summary>
    private void RunPending()
    {
        if (Pending.Count == 0) return;
        Node screen = Screen();
        if (screen == null || !screen.IsNodeReady()) return;
        // A screen that has just been drawn can already be ready; wait a few frames on the same
        // screen before running anything against it.
        if (screen != _waitingOn) { _waitingOn = screen; _framesUp = 0; }
        // Runs on the third consecutive frame the same screen is ready: the counter goes 1, 2, 3
        // and the command runs on the call that reaches 3.
        if (++_framesUp < 3) return;
        string line = Pending[0];
        Pending.RemoveAt(0);
        // Reset after each command, so every later pending command waits its own three frames and
        // at most one runs per frame.
        _framesUp = 0;
        Run(line);
    }

    private void Submit(string text)
    {
        _input.Clear();
        _back = 0;
        if (text.Trim() == "") return;
        // A line repeating the previous entry is not stored again. The text is stored untrimmed.
        if (_history.Count == 0 || _history[^1] != text) _history.Add(text);
        Run(text);
    }

    /// <summary>Runs each <c>;</c>-separated command in turn: a failure in one is printed and does
    /// not stop the ones after it.</summary>
    public void Run(string line)
    {
        // Empty segments are dropped, so "a;;b" runs a then b. No argument can contain a
        // semicolon.
        foreach (string one in line.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            Print("> " + one);
            (ConsoleCommand command, string[] args) = ConsoleCommands.Parse(one);
            if (command == null)
            {
                // A group named on its own ("map") has no Run of its own, so say what the group
                // is for rather than only that there is no such command.
                string[] words = one.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // words always has at least one entry, because each segment is trimmed and
                // non-empty.
                Print((words.Length == 1 && ConsoleCommands.GroupHelp(words[0]) is { } group)
                    ? group
                    : "no command " + words[0] + "; help lists them");
                continue;
            }
            // The console clears itself rather than going through the command, for the reason the
            // log says: after a clear there is nothing left to hang the line on.
            if (command.Name == "clear") { _log.Clear(); continue; }
            try
            {
                // Screen() is read again for each command, so a command that changes screen
                // affects the ones after it in the same line.
                string result = command.Run(new ConsoleContext(Screen(), OpenTown, this), args);
                // An empty result prints nothing rather than a blank line.
                if (result != "") Print(result);
            }
            catch (ConsoleError error) { Print(command.Name + ": " + error.Message); }
            catch (Exception error) { Print($"{command.Name} failed: {error}"); }
        }
    }

    private void Print(string text)
    {
        // Mirrored to the editor's Output panel too.
        GD.Print("[dev] " + text.Replace("\n", "\n[dev] "));
        _log.AddText(text + "\n");
        while (_log.GetParagraphCount() > MaxLines) _log.RemoveParagraph(0);
    }

    private void Recall(int back)
    {
        // _back 0 is the empty live line. 1 is the newest entry, and the count is the oldest. Up
        // past the oldest stays on it.
        _back = Math.Clamp(back, 0, _history.Count);
        _input.Text = _back == 0 ? "" : _history[_history.Count - _back];
        _input.CaretColumn = _input.Text.Length;
    }

    /// <summary>Completes the word under the caret: the command word, then what the command says
    /// about its own arguments.</summary>
    private void Complete()
    {
        string text = _input.Text.TrimStart();
        bool afterSpace = text == "" || text.EndsWith(' ');
        string[] bits = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Everything before the word being completed. "map re" gives fixedPart "map " and word
        // "re"; "map " gives fixedPart "map " and word "". Leading spaces are dropped when the
        // text is written back.
        string fixedPart = afterSpace ? text : string.Join(' ', bits[..^1]) + (bits.Length > 1 ? " " : "");
        string word = afterSpace ? "" : bits[^1].ToLowerInvariant();

        SortedSet<string> words = new();
        string lead = fixedPart.Trim();
        foreach (ConsoleCommand command in ConsoleCommands.All)
        {
            string[] name = command.Name.Split(' ');
            int fixedWords = lead == "" ? 0 : lead.Split(' ').Length;
            // Two kinds of offer. The next word of a longer name, so "map re" offers "remove" and
            // "restore". And what the command declares about its own arguments, once the whole
            // name has been typed.
            if (fixedWords < name.Length && string.Join(' ', name[..fixedWords]) == lead)
                words.Add(name[fixedWords]);
            else if (fixedWords == name.Length && command.Name == lead && command.Args != null)
                foreach (string word2 in command.Args()) words.Add(word2);
        }
        List<string> matches = words.Where(w => w.StartsWith(word, StringComparison.Ordinal)).ToList();
        if (matches.Count == 0) return;

        // Longest common prefix of all matches: "remove" and "restore" give "re".
        string shared = matches.Aggregate((a, b) =>
            new string(a.Zip(b).TakeWhile(p => p.First == p.Second).Select(p => p.First).ToArray()));
        // A single match gets a trailing space, so the next Tab offers the word after it. With
        // several matches and nothing to add, they are listed instead.
        if (matches.Count == 1) shared += " ";
        else if (shared == word) Print(string.Join("  ", matches));

        _input.Text = fixedPart + shared;
        _input.CaretColumn = _input.Text.Length;
    }
}
