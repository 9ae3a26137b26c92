using Godot;

namespace BrateTor.Game.UI;

/// A bottom-screen row holding <b>one</b> content band and a zot. The band keeps its place at the left and is
/// sized <i>wider</i> into the room the zot leaves; the second child (the zot) is square and sits to its right.
public partial class BandRow : Container
{
    /// Clear space on each side of the zot.
    public float Margin { get; init; } = 24;
    /// Narrowest the band is laid out.
    public float BandMinWidth { get; init; } = 360;
    public float BandMaxWidth { get; init; } = float.PositiveInfinity;
    private Control Band => GetChild<Control>(0);

    public override Vector2 _GetMinimumSize()
        => GetChildCount() == 2 ? new Vector2(BandMinWidth, Band.GetCombinedMinimumSize().Y) : Vector2.Zero;

    public override void _Notification(int what)
    {
        // With any child count but two, children are left where they are.
        if (what != NotificationSortChildren || GetChildCount() != 2) return;
        // The zot is square and vertically centred; the band is free to be wider.
        float zot = Mathf.Max(0, Mathf.Min(Size.Y, Size.X - BandMinWidth) - 2 * Margin);
        float min = Mathf.Max(BandMinWidth, Band.GetCombinedMinimumSize().X);
        // The outer Max keeps the upper bound from falling below min. In the example, the band is
        // 800 − 52 − 48 = 700 wide.
        float w = Mathf.Clamp(Size.X - zot - 2 * Margin, min, Mathf.Max(min, BandMaxWidth));
        FitChildInRect(Band, new Rect2(0, 0, w, Size.Y));
        // The zot is centred in the leftover width, but never closer than Margin to the band.
        float zotLeft = w + Mathf.Max(Margin, (Size.X - w - zot) / 2);
        FitChildInRect(GetChild<Control>(1), new Rect2(zotLeft, (Size.Y - zot) / 2, zot, zot));
    }
}
