namespace BrateTor.Sim;

/// <summary>A square in (u,v) space, with u = x + y and v = x − y: how a turned zone is
/// laid out.</summary>
public readonly record struct Diamond(int U0, int U1, int V0, int V1)
{
    /// <summary>
    /// Corners (2,1) and (4,5) give u from 3 to 9 and v from -1 to 1.
    /// </summary>
    public static Diamond FromCorners(Tile a, Tile b) => new(
        Math.Min(a.X + a.Y, b.X + b.Y), Math.Max(a.X + a.Y, b.X + b.Y),
        Math.Min(a.X - a.Y, b.X - b.Y), Math.Max(a.X - a.Y, b.X - b.Y));

    /// <summary>
    /// Shifting by (dx,dy) moves u by dx+dy and v by dx−dy.
    /// </summary>
    public Diamond Moved(int dx, int dy) => new(U0 + dx + dy, U1 + dx + dy, V0 + dx - dy, V1 + dx - dy);

    /// <summary>The tiles it holds, clipped to the map.</summary>
    public IEnumerable<Tile> Tiles(Map map)
    {
        // The clip keeps u within 0..W+H−2 and v within 1−H..W−1, the span in-bounds tiles cover.
        int u0 = Math.Max(U0, 0), u1 = Math.Min(U1, map.Width + map.Height - 2);
        int v0 = Math.Max(V0, 1 - map.Height), v1 = Math.Min(V1, map.Width - 1);
        for (int u = u0; u <= u1; u++)
        for (int v = v0; v <= v1; v++)
            if (((u + v) & 1) == 0 && map.InBounds((u + v) / 2, (u - v) / 2))
                yield return new Tile((u + v) / 2, (u - v) / 2);
    }
}
