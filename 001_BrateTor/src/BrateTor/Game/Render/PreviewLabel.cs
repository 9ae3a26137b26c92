using Godot;

namespace BrateTor.Game.Render;

/// <summary>
/// The build tool's caption next to the ghost, white when the placement under
/// the cursor is legal, red when it is not.  It is lifted by the terrain
/// height under the cursor and drawn at a constant screen size regardless of
/// the canvas zoom.
/// </summary>
public partial class PreviewLabel : Node2D
{
    public required HeightField Heights { get; init; }

    /// <summary>Caption text; nothing is drawn while it is null.</summary>
    public string? Text { get; set; }

    public bool Ok { get; set; }

    /// <summary>Position of the cursor – the caption is drawn beside it.</summary>
    public Vector2 Cursor { get; set; }

    private const int FontSize = 14;
    private static readonly Color LabelBack = new(0.08f, 0.08f, 0.08f, 0.8f);
    private static readonly Color LabelOk = new(1, 1, 1, 1);
    private static readonly Color LabelBad = new(1, 0.45f, 0.4f, 1);

    public override void _Draw()
    {
        if (Text is null) return;
        float scale = GetCanvasTransform().Scale.X;
        Transform2D iGlobal = GetGlobalTransform().AffineInverse();
        // The lift goes through the inverse basis so it points straight up on screen even if this
        // node is rotated or scaled.
        Vector2 o = Cursor + iGlobal.BasisXform(new(0, -Heights.Lift(Cursor, true)));
        // Drops this node's transform and divides out the canvas zoom (X scale only), so the
        // offsets below are screen pixels from o.
        DrawSetTransformMatrix(new(iGlobal.X / scale, iGlobal.Y / scale, o));
        Font font = ThemeDB.FallbackFont;
        Vector2 size = font.GetStringSize(Text, HorizontalAlignment.Left, -1, FontSize);
        Vector2 start = new(16, 20);
        // start is the text baseline: size (60, 20) gives a backing at (12, 2) sized (68, 24).
        DrawRect(new(start - new Vector2(4, size.Y - 2), size + new Vector2(8, 4)), LabelBack);
        DrawString(font, start, Text, HorizontalAlignment.Left, -1, FontSize, Ok ? LabelOk : LabelBad);
        DrawSetTransformMatrix(Transform2D.Identity);
    }
}
