using Godot;

namespace BrateTor.Game.UI;

// A line of text under the cover's notice: while visible during startup it cross-fades through the
// pack's loading lines, and it hides once the app is under way.
public partial class LoadingLine : Label
{
    private const double LoadingLineTime = 3.0;
    private const double LineFade = 0.25;

    /// <summary>
    /// Seconds until the next turn.
    /// </summary>
    private double _left;

    public override void _Ready()
    {
        // After startup, Turn hides the line. If it is visible, the first line shows without a
        // fade. If it is hidden, it waits for the visibility change.
        if (!LoadingLines.Starting || IsVisibleInTree())
        {
            Turn(false);
        }
    }

    public override void _Notification(int what)
    {
        // Each time it is shown, a fresh line appears at once and the timer restarts.
        if (what == NotificationVisibilityChanged && IsInsideTree() && IsVisibleInTree())
        {
            Turn(false);
        }
    }

    public override void _Process(double delta)
    {
        // The countdown only runs while the line is visible.
        if (IsVisibleInTree() && (_left -= delta) <= 0.0)
        {
            Turn(true);
        }
    }

    private void Turn(bool fade)
    {
        if (!LoadingLines.Starting)
        {
            Visible = false;
            SetProcess(false);
            return;
        }
        _left = LoadingLineTime;
        string next = LoadingLines.Next() ?? "";
        // With nothing shown yet there is nothing to fade out. An empty result also lands here.
        if (!fade || Text.Length == 0)
        {
            Text = next;
            return;
        }
        // 0.25 s out, the text swaps at the dip, then 0.25 s back in. The 3 s timer runs from the
        // start.
        Tween tween = CreateTween();
        tween.TweenProperty(this, "modulate:a", 0f, LineFade);
        tween.TweenCallback(Callable.From(() => Text = next));
        tween.TweenProperty(this, "modulate:a", 1f, LineFade);
    }
}
