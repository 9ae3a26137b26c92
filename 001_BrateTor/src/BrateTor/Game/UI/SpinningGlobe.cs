/*
 * Draws a wireframe globe that appears to rotate. Each frame, _Process advances one shared angle
 * and asks for a redraw. _Draw then paints a faint disc, its outline and an equator, followed by
 * three meridians spaced Pi/3 apart.
 */
using Godot;

namespace BrateTor.Game.UI;

// A small wireframe globe that keeps turning.
public partial class SpinningGlobe : Control
{
    private const float TurnsPerSecond = 0.35f;
    private static readonly Color Line = new(1, 1, 1, 0.8f);
    private static readonly Color Fill = new(1, 1, 1, 0.08f);

    private float _spin;

    public SpinningGlobe() => CustomMinimumSize = new Vector2(56, 56);

    public override void _Process(double delta)
    {
        // PosMod keeps the angle within [0, Tau), so it never grows without bound.
        _spin = Mathf.PosMod(_spin + (float)delta * TurnsPerSecond * Mathf.Tau, Mathf.Tau);
        QueueRedraw();
    }

    public override void _Draw()
    {
        var center = Size / 2;
        var width = Mathf.Max(1.5f, Mathf.Min(Size.X, Size.Y) / 40);
        // Subtracting the stroke width keeps the outline inside the control. At 56×56, width is
        // max(1.5, 1.4) = 1.5, so radius = 28 − 1.5 = 26.5.
        var radius = Mathf.Min(Size.X, Size.Y) / 2 - width;

        DrawCircle(center, radius, Fill);
        DrawArc(center, radius, 0, Mathf.Tau, 64, Line, width, antialiased: true);
        DrawLine(center - new Vector2(radius, 0), center + new Vector2(radius, 0), Line, width, antialiased: true);

        // Meridians: ellipses that narrow to a line as they turn edge-on
        for (var i = 0; i < 3; i++) DrawMeridian(center, radius, _spin + i * Mathf.Pi / 3, width);
    }

    private void DrawMeridian(Vector2 center, float radius, float phase, float width)
    {
        // Scales the ellipse's horizontal half-width. At phase 0 it is a full circle, and at Pi/2
        // it is a vertical line.
        var depth = Mathf.Abs(Mathf.Cos(phase));
        // There are 25 points for 24 segments because the last point (a = Tau) repeats the first,
        // which closes the ellipse.
        var line = new Vector2[25];
        for (var i = 0; i <= 24; i++)
        {
            var a = Mathf.Tau * i / 24f;
            line[i] = center + new Vector2(radius * depth * Mathf.Sin(a), -radius * Mathf.Cos(a));
        }
        DrawPolyline(line, Line, width, antialiased: true);
    }
}
