using Godot;

namespace BrateTor.Game.UI;

/// <summary>
/// One small triangle marking a direction, or what a side menu holds closed or open.
/// <br/>
/// Drawn rather than spelled in a character, because Godot falls back to another
/// font at any character the main font lacks.
/// </summary>
public sealed partial class Glyph : Control
{
    /// <summary>
    /// The width and height of the triangle's box, in pixels.
    /// </summary>
    public const int DefaultSide = 10;

    /// <summary>Which way it points.</summary>
    public enum Shapes { None, Up, Down, Closed, Open }

    /// <summary>Drawn at the left edge rather than centred across.</summary>
    public bool Left { get; init; }

    /// <summary>How far down, in pixels, it sits from the middle.</summary>
    public float Drop { get; init; }

    public float Side { get; init; } = DefaultSide;

    Shapes _shape;

    public Shapes Shape
    {
        get => _shape;
        set
        {
            // Redraws only on a real change.
            if (_shape == value) { return; }
            _shape = value;
            QueueRedraw();
        }
    }

    Color? _color;

    /// <summary>Of the text when left to itself; a set value stays through the shifts.</summary>
    public Color Color
    {
        // When unset, it reads Palette.Text at each draw.
        get => _color ?? Palette.Text;
        set
        {
            if (_color == value) { return; }
            _color = value;
            QueueRedraw();
        }
    }

    public Glyph()
    {
        // Clicks pass to whatever lies beneath.
        MouseFilter       = MouseFilterEnum.Ignore;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
    }

    public override void _Draw()
    {
        if (_shape == Shapes.None) { return; }

        float  side = Side;
        // The top-left of the box. With Size 30×20, side 10, Drop 0 and centred, that gives (10,
        // 5).
        var    at   = new Vector2(Left ? 0 : (Size.X - side) / 2, (Size.Y - side) / 2 + Drop);
        // Closed points right. Open takes the last arm: like Down, but its top edge sits at 0.2 of
        // the side.
        var    tri  = _shape switch // pointing down, the default
        {
            Shapes.Up     => new[] { new Vector2(0, side * 0.85f), new Vector2(side / 2, side * 0.15f), new Vector2(side, side * 0.85f) },
            Shapes.Down   => new[] { new Vector2(0, side * 0.15f), new Vector2(side, side * 0.15f), new Vector2(side / 2, side * 0.85f) },
            Shapes.Closed => new[] { new Vector2(side * 0.2f, 0), new Vector2(side * 0.85f, side / 2f), new Vector2(side * 0.2f, side) },
            _             => new[] { new Vector2(0, side * 0.2f), new Vector2(side, side * 0.2f), new Vector2(side / 2, side * 0.85f) },
        };
        // The points are built inside the box, then shifted to where it sits.
        for (int i = 0; i < tri.Length; i++) { tri[i] += at; }
        // The side-menu marks always draw Muted, so Color reaches only Up and Down.
        DrawColoredPolygon(tri, _shape is Shapes.Closed or Shapes.Open ? Palette.Muted : Color);
    }
}
