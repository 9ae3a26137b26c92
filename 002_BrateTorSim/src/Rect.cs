namespace BrateTor.Sim;

/// <summary>
/// A block of tiles from (X, Y), W wide and H tall, the far edges exclusive. default(Rect) is
/// the unset rect: it holds no tile.
/// </summary>
public readonly record struct Rect(int X, int Y, int W, int H)
{
    /// <summary>Corners (4,5) and (2,1) give X 2, Y 1, W 3 and H 5: both corners lie inside.</summary>
    public static Rect FromCorners(Tile a, Tile b) => new(
        Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
        Math.Abs(a.X - b.X) + 1, Math.Abs(a.Y - b.Y) + 1);

    public bool Contains(int x, int y) => x >= X && y >= Y && x < X + W && y < Y + H;
}
