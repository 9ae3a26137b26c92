using System;
using System.Collections.Generic;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Sim;

namespace BrateTor.Game.UI;

/// <summary>The objectives card and the dismiss control under it, anchored to the top-right corner.</summary>
public partial class TutorialPanel : PanelContainer
{
    public required SimHost Host { get; init; }
    public required Mirror Mirror { get; init; }

    /// <summary>
    /// Row i stands for TutorialStep i, so this order must follow the step values.
    /// </summary>
    static readonly string[] Words =
    {
        "tutorial.step.plant", "tutorial.step.plant_road", "tutorial.step.road_out",
        "tutorial.step.housing", "tutorial.step.retail", "tutorial.step.production",
    };

    /// <summary>
    /// Indexed by stage, so every stage shown before Tutorial.Finished reports true needs a title
    /// here.
    /// </summary>
    static readonly string[] Titles = { "tutorial.title", "tutorial.title.zoning" };

    readonly TickBox[] _boxes = new TickBox[Words.Length];

    readonly Label[] _objectives = new Label[Words.Length];
    readonly Control[] _rows = new Control[Words.Length];
    /// <summary>
    /// Starts at -1 so the first Refresh always sets the title and which rows show.
    /// </summary>
    int _stage = -1;
    /// <summary>
    /// Letters already enqueued, so repeated refreshes before the milestone reaches the mirror
    /// don't queue the same letter again.
    /// </summary>
    readonly HashSet<string> _asked = [];

    const int Margin = 8;
    const float Width = 270;

    /// <summary>
    /// Starts empty so the first done array compared against it differs and every row gets painted.
    /// </summary>
    bool[] _done = [];
    Label _title = null!;
    /// <summary>
    /// True only while the card is showing, so reaching a finished stage while hidden leaves the
    /// setting alone.
    /// </summary>
    bool _started;

    public override void _Ready()
    {
        Visible = false;
        // Lets clicks through to the map underneath; the skip button keeps its own filter and
        // still takes presses.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.TopRight);
        // Extra width grows leftward, keeping the right edge Margin pixels from the screen edge.
        GrowHorizontal = GrowDirection.Begin;
        OffsetRight = -Margin;
        OffsetTop = Margin;
        AddThemeStyleboxOverride("panel", Palette.Box(Palette.Panel with { A = 0.85f }));

        var stack = new VBoxContainer { CustomMinimumSize = new Vector2(Width, 0), MouseFilter = MouseFilterEnum.Ignore };
        stack.AddThemeConstantOverride("separation", 4);
        AddChild(stack);

        _title = new Label { ThemeTypeVariation = "StrongLabel" };
        stack.AddChild(_title);

        // A ticked objective is not taken out of the list: the order of the work stays where the player can read it.
        for (var i = 0; i < Words.Length; i++)
        {
            var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            row.AddThemeConstantOverride("separation", 6);

            _boxes[i] = new TickBox { SizeFlagsVertical = SizeFlags.ShrinkCenter };
            row.AddChild(_boxes[i]);

            _objectives[i] = new Label { Text = Strings.Get(Words[i]) };
            row.AddChild(_objectives[i]);

            stack.AddChild(row);
            _rows[i] = row;
        }

        // Skipping turns the tutorial off in the settings.
        Button skip = new() { Text = Strings.Get("tutorial.skip"), FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ShrinkEnd };
        skip.AddThemeFontSizeOverride("font_size", 12);
        skip.Pressed += () => Settings.Tutorial = false;
        stack.AddChild(skip);
    }

    /// <summary>Brings the card up to date with the mirror, and asks the host for the next stage's letter once the
    /// current stage is done.</summary>
    public void Refresh()
    {
        Mirror mirror = Mirror;

        // The card shows only while the tutorial setting is on and the welcome mail has been read.
        if (!Settings.Tutorial || !mirror.MailRead.Contains("welcome"))
        {
            _started = false;
            Visible = false;
            return;
        }

        var stage = Tutorial.Stage(mirror.MailRead);
        if (Tutorial.Finished(stage))
        {
            // Finishing it while the card was up ends the tutorial rather than only hiding the panel.
            if (_started)
            {
                Settings.Tutorial = false;
            }

            _started = false;
            Visible = false;
            return;
        }

        var done = Tutorial.Done(mirror.Map, mirror.Buildings, mirror.Development, mirror.Tuning);

        // Once a stage is done, the next stage's letter is asked for once, unless it has already been sent.
        var next = Tutorial.StageLetters[stage + 1];
        if (Tutorial.StageDone(stage, done) && !mirror.Milestones.Contains(next) && _asked.Add(next))
        {
            Host.Enqueue(new TutorialMailCmd(next));
        }

        if (stage != _stage)
        {
            _stage = stage;
            // Cleared so the new stage's rows repaint even when its done array matches the old
            // one.
            _done = [];
            _title.Text = Strings.Get(Titles[stage]);
            for (var i = 0; i < _rows.Length; i++)
            {
                // A row shows only if its step belongs to this stage.
                _rows[i].Visible = Array.IndexOf(Tutorial.Stages[stage], (TutorialStep)(byte)i) >= 0;
            }
        }

        var current = Tutorial.Current(stage, done);
        _started = true;
        Visible = true;
        // Nothing changed since the last paint, so the rows are left as they are.
        if (done.AsSpan().SequenceEqual(_done))
        {
            return;
        }

        _done = done;
        // done is indexed by step and must be no longer than Words.
        for (var i = 0; i < done.Length; i++)
        {
            // With no current step, no row is bold.
            var isCurrent = current is TutorialStep step && (byte)i == (int)step;
            _boxes[i].Ticked = done[i];
            _boxes[i].Tint = done[i] ? Palette.Muted : Palette.Text;

            _objectives[i].ThemeTypeVariation = isCurrent ? "StrongLabel" : "";
            Palette.Paint(_objectives[i], done[i] ? Palette.Muted : Palette.Text);
        }
    }

    sealed partial class TickBox : Control
    {
        public const float Side = 14;

        bool _ticked;
        public bool Ticked
        {
            get => _ticked;
            set
            {
                // Redraws only on a real change, since Refresh can set the same value every frame.
                if (_ticked != value)
                {
                    _ticked = value;
                    QueueRedraw();
                }
            }
        }

        Color _tint = Colors.White;
        public Color Tint
        {
            get => _tint;
            set
            {
                if (_tint != value)
                {
                    _tint = value;
                    QueueRedraw();
                }
            }
        }

        public override void _Ready()
        {
            CustomMinimumSize = new Vector2(Side, Side);
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public override void _Draw()
        {
            // The 12-pixel square sits 1 pixel in from each edge of the 14-pixel box, so the
            // 1.5-pixel outline stays inside.
            DrawRect(new Rect2(1, 1, 12, 12), _tint, false, 1.5f);
            if (_ticked)
            {
                DrawPolyline([new Vector2(3.5f, 7.5f), new Vector2(6, 10.5f), new Vector2(11, 3.5f)], Palette.Gain, 2f, true);
            }
        }
    }
}
