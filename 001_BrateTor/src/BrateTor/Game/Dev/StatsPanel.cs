/*
 * Builds a click-through panel pinned to the screen's top right in _Ready, then rewrites its label
 * every frame from Godot's Performance monitors. Place shifts the panel down without changing that
 * anchoring.
 */
using Godot;

namespace BrateTor.Game.Dev;

/// <summary>The frame's rendering numbers in the top right corner, for the console's
/// <c>stats</c> command.</summary>
public partial class StatsPanel : Control
{
    private const int Margin = 8;
    private Label _text;

    public override void _Ready()
    {
        // Clicks pass through to the game beneath.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.TopRight);
        // With the right-edge anchor, growing toward Begin makes wider text extend leftward rather
        // than off screen.
        GrowHorizontal = GrowDirection.Begin;
        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        panel.AddThemeStyleboxOverride("panel", UI.Palette.Box(new Color(0.05f, 0.06f, 0.08f, 0.8f), radius: 0));
        _text = new Label { HorizontalAlignment = HorizontalAlignment.Right };
        _text.AddThemeFontSizeOverride("font_size", 13);
        _text.AddThemeColorOverride("font_color", new Color(0.85f, 0.88f, 0.9f));
        panel.AddChild(_text);
        AddChild(panel);
        panel.SetAnchorsAndOffsetsPreset(LayoutPreset.TopRight);
        panel.GrowHorizontal = GrowDirection.Begin;
        // The negative x pulls the panel Margin pixels in from the right edge, and the positive y
        // drops it Margin below the top.
        panel.Position = new Vector2(-Margin, Margin);
    }

    /// <summary>Puts the panel's top at <paramref name="top"/> pixels from the screen's top.</summary>
    public void Place(float top)
    {
        OffsetTop = top;
        // Both offsets move together, so the zero-height anchor box shifts down without
        // stretching.
        OffsetBottom = top;
    }

    public override void _Process(double delta)
    {
        static double Monitor(Performance.Monitor m) => Performance.GetMonitor(m);
        // TimeProcess is in seconds, so it is multiplied by 1000 for milliseconds. Video memory is
        // in bytes, so 268435456 shows as 256 MB.
        _text.Text =
            $"{Monitor(Performance.Monitor.TimeFps):0} fps  {Monitor(Performance.Monitor.TimeProcess) * 1000:0.0} ms\n"
            + $"{Monitor(Performance.Monitor.RenderTotalDrawCallsInFrame):0} draw calls\n"
            + $"{Monitor(Performance.Monitor.RenderTotalObjectsInFrame):0} objects  {Monitor(Performance.Monitor.RenderTotalPrimitivesInFrame):0} primitives\n"
            + $"{Monitor(Performance.Monitor.RenderVideoMemUsed) / (1024 * 1024):0} MB video  {Monitor(Performance.Monitor.ObjectNodeCount):0} nodes";
    }
}
