using Godot;

namespace BrateTor.Game.Render;

/// <summary>Triangle batches for the vehicles. Raised rigs stand lifted off the terrain by their
/// height; otherwise everything sits at ground level — <see cref="Up"/> is the only place that
/// tells the two apart.</summary>
public sealed class VehicleMesh
{
    /// <summary>
    /// The three lists grow together: each point has its color at the same index, and indices come
    /// in triples pointing into both.
    /// </summary>
    private readonly List<Vector2> _points = [];
    private readonly List<Color> _colors = [];
    private readonly List<int> _indices = [];
    /// <summary>The sim-to-screen world transform; the layer's content transform composes on top.</summary>
    public Transform2D View { get; set; } = Transform2D.Identity;
    public required HeightField Heights { get; init; }
    /// <summary>Lift boxes off the terrain by their height and draw their walls.</summary>
    public bool Raised { get; set; } = true;

    public void Clear()
    {
        _points.Clear();
        _colors.Clear();
        _indices.Clear();
    }

    /// <summary>
    /// Flushing copies the batch without emptying it; call Clear before building the next one or
    /// old triangles carry over.
    /// </summary>
    public void Flush(Rid canvasItem)
    {
        // An empty batch sends nothing.
        if (_indices.Count > 0)
            RenderingServer.CanvasItemAddTriangleArray(canvasItem, _indices.ToArray(),
                _points.ToArray(), _colors.ToArray());
    }

    /// <summary>Flat map point, seated on the terrain.</summary>
    public Vector2 OnGround(Vector2 flat) => View * flat
        - new Vector2(0, Heights.Lift(flat, true));

    /// <summary>Up off the terrain at `height` for a raised rig, at terrain level otherwise.</summary>
    public Vector2 Up(Vector2 flat, float height)
        => OnGround(flat) - new Vector2(0, Raised ? height : 0);

    /// <summary>
    /// Only the color channels scale; alpha is kept.
    /// </summary>
    public static Color Shade(Color c, float by) => new(c.R * by, c.G * by, c.B * by, c.A);

    /// <summary>Corners of an ahead x right box at `height`: front-right, front-left, back-left,
    /// back-right.</summary>
    public Vector2[] Corners(Vector2 middle, Vector2 ahead, Vector2 right,
        float length, float width, float height = 0f)
    {
        // Halved, so length and width are full sizes.
        var along = ahead * length / 2;
        var across = right * width / 2;
        return [Up(middle + along + across, height), Up(middle + along - across, height),
            Up(middle - along - across, height), Up(middle - along + across, height)];
    }

    /// <summary>Solid box: the roof, plus for raised rigs the walls under it.</summary>
    public void Box(Vector2 middle, Vector2 ahead, float length, float width,
        float floor, float top, Color paint, Color? lid = null)
    {
        // side is ahead turned 90 degrees.
        var side = new Vector2(-ahead.Y, ahead.X);
        var roof = Corners(middle, ahead, side, length, width, top);
        // Walls: the outline between floor and roof, painted darker than the roof.
        if (Raised)
            Hull(Corners(middle, ahead, side, length, width, floor), roof, Shade(paint, 0.72f));
        // The roof is added after the walls so it draws over them.
        Quad(roof, lid ?? paint);
    }

    /// <summary>One quad in corner order, geometry already on the terrain.</summary>
    public void Quad(Vector2[] corners, Color color)
    {
        // Split into triangles 0-1-2 and 0-2-3, so the corners must go around the quad in order.
        int start = _points.Count;
        foreach (var pt in corners)
        {
            _points.Add(pt);
            _colors.Add(color);
        }
        _indices.AddRange([start, start + 1, start + 2, start, start + 2, start + 3]);
    }

    /// <summary>Flat bar of `width` between two screen points.</summary>
    public void Bar(Vector2 a, Vector2 b, float width, Color color)
    {
        var d = b - a;
        // A zero-length bar has no direction to normalize, so nothing is drawn.
        if (d.LengthSquared() < 1e-6f) return;
        var across = new Vector2(-d.Y, d.X).Normalized() * (width / 2);
        Quad([a + across, b + across, b - across, a - across], color);
    }

    /// <summary>The convex outline around a box's floor corners and top corners (monotone
    /// chain), filled as one fan.</summary>
    public void Hull(Vector2[] floor, Vector2[] top, Color color)
    {
        var pts = new Vector2[8];
        for (int i = 0; i < 4; i++)
        {
            pts[i] = floor[i];
            pts[i + 4] = top[i];
        }
        // The chain needs points sorted by x, then by y.
        Array.Sort(pts, (p, q) => p.X != q.X ? p.X.CompareTo(q.X) : p.Y.CompareTo(q.Y));
        // Two passes of at most eight points each fit in 16.
        var hull = new Vector2[16];
        int count = 0;
        // Pass 0 builds one chain left to right, pass 1 the other right to left.
        for (int pass = 0; pass < 2; pass++)
        {
            int start = count;
            for (int i = 0; i < pts.Length; i++)
            {
                var p = pass == 0 ? pts[i] : pts[pts.Length - 1 - i];
                // Drop every non-left turn so the outline stays convex.
                while (count >= start + 2 && Cross(hull[count - 2], hull[count - 1], p) <= 0)
                    count--;
                hull[count++] = p;
            }
            // The last point of each pass starts the next, so it is dropped once.
            count--;
        }
        // Under three points the box has collapsed to a line on screen and there is nothing to
        // fill.
        if (count < 3) return;
        int first = _points.Count;
        for (int i = 0; i < count; i++)
        {
            _points.Add(hull[i]);
            _colors.Add(color);
        }
        // A fan from the first point covers the outline because it is convex.
        for (int i = 1; i < count - 1; i++)
            _indices.AddRange([first, first + i, first + i + 1]);
    }

    /// <summary>
    /// Twice the signed area of o, a, b: its sign gives the turn direction, zero when collinear.
    /// </summary>
    private static float Cross(Vector2 o, Vector2 a, Vector2 b)
        => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
}
