using Godot;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

// A trip's own shape, baked from the tile route by the game rather than carried by the
// sim: the curve between the two edge midpoints is tangent to both, a straight run is the
// same geometry written out linearly, and a trip with no entry road is just its tile
// centre. Shared between the sprites and their shadows so the two are one curve at every t.
public static class RoadPath
{
    const float Tile = 32f;

    // Start, control and end, world pixels. Entry stops at the edge rather than the centre
    // so two links through one tile are one curve with no straight leg between. A missing
    // direction puts that end at the centre, and the curve becomes a straight line.
    public static (Vector2 Start, Vector2 Bend, Vector2 End) Curve(
        int tile, int width, int inDir, int outDir)
    {
        var centre = MapView.TileCenter(tile, width);
        // Half a step back from the centre lands on the edge the trip entered by, e.g. 16 px west
        // of centre when heading east.
        var start = inDir >= 0 ? centre - Step(inDir) / 2f : centre;
        var end = outDir >= 0 ? centre + Step(outDir) / 2f : centre;
        // The control point sits at the centre; on a straight run start, centre and end are
        // collinear, so the curve is a straight line.
        var bend = centre;
        if (outDir < 0 || inDir < 0)
            bend = (start + end) / 2f; // a straight line
        return (start, bend, end);
    }

    // The step one tile across in a direction, in pixels, from the sim's own step table.
    public static Vector2 Step(int dir) =>
        new Vector2(Roads.Dx[dir], Roads.Dy[dir]) * Tile;

    // Arc length, approximate by construction — chord plus the two leg chords, halved —
    // and never below one pixel.
    public static float Length(int tile, int width, int inDir, int outDir)
    {
        var (start, bend, end) = Curve(tile, width, inDir, outDir);
        // Straight through: (16 + 16 + 32) / 2 = 32 px. Right-angle turn: (16 + 16 + 22.6) / 2 ≈
        // 27.3 px.
        return Mathf.Max(
            1 /* nothing should be 0 long */,
            (start.DistanceTo(bend) + bend.DistanceTo(end) + start.DistanceTo(end)) / 2);
    }

    // Position and heading at fraction t of the curve, shifted sideways by an offset that
    // runs from startOffset to endOffset along it.
    public static (Vector2 At, Vector2 Heading) Place(
        int tile, int width, int inDir, int outDir, float t, float startOffset, float endOffset)
    {
        var (start, bend, end) = Curve(tile, width, inDir, outDir);
        float u = 1 - t;
        // Quadratic Bézier position; 264 below is its derivative, used only for direction.
        var at = u * u * start + 2 * u * t * bend + t * t * end;
        var tangent = 2 * u * (bend - start) + 2 * t * (end - bend);
        // Where the velocity vanishes, the heading falls back to the chord.
        if (tangent.LengthSquared() < 1e-6f)
            tangent = end - start;
        if (tangent.LengthSquared() < 1e-6f) // no bend and no exit: the entry step, else right
            tangent = inDir >= 0 ? Step(inDir) : Vector2.Right;
        tangent = tangent.Normalized();
        // Rotating the tangent a quarter turn makes a positive offset push to the right of the
        // heading on screen, where y points down.
        var perpendicular = new Vector2(-tangent.Y, tangent.X);
        var lateral = Mathf.Lerp(startOffset, endOffset, t);
        return (at + perpendicular * lateral, tangent);
    }

    // The offset at the edge a link crosses: the smaller of this tile's and the
    // neighbour's, or this tile's alone when there is no direction or the neighbour is
    // off the map or neither road nor path.
    public static float AtEdge(Host.Mirror m, int i, int dir,
        System.Func<Host.Mirror, int, float> offset)
    {
        float near = offset(m, i);
        if (dir < 0)
            return near;
        int x = i % m.Width + Roads.Dx[dir];
        int y = i / m.Width + Roads.Dy[dir];
        bool beyondEdge = !m.InBounds(x, y)
            || (!Roads.IsRoad(m.Map, m.Index(x, y)) && !Paths.IsPath(m.Map, m.Index(x, y)));
        if (beyondEdge)
            return near;
        // Taking the smaller offset makes both tiles agree on the shared edge, so adjacent
        // segments meet.
        return Mathf.Min(near, offset(m, m.Index(x, y)));
    }

    // Still a road in this tile, still linked the way the trip came in and the way it
    // goes out.
    public static bool StillOnRoad(Map map, int tile, int inDir, int outDir)
    {
        // An index past the end of the map counts as no road.
        if (tile >= map.TileCount || !Roads.IsRoad(map, tile))
            return false;
        int x = tile % map.Width, y = tile / map.Width;
        // The trip enters against its heading, so the tile must link in the opposite direction;
        // with 8 directions, inDir 2 checks 6.
        if (inDir >= 0 && !Roads.Linked(map, x, y, (inDir + 4) % 8))
            return false;
        return outDir < 0 || Roads.Linked(map, x, y, outDir);
    }
}
