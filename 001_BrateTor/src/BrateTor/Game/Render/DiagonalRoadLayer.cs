using System;
using System.Collections.Generic;
using System.Numerics;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Sim;
using Vector2 = Godot.Vector2;

namespace BrateTor.Game.Render;

/// <summary>
/// The road tiles that hold diagonal links, drawn as one layer: octagons at junctions, arcs at
/// bends and pavement along the diagonal links, with crosswalks, centre lines and dirt ruts.
/// </summary>
public partial class DiagonalRoadLayer : Node2D
{
    public bool Walks { get; init; }

    // The pavement grain: a tiling noise texture, one repeat every GrainSize pixels.
    private const int GrainSize = 64;
    private const float GrainDepth = 0.3f;
    private bool[] _isDiagonal = [];
    private static ImageTexture _grain;
    private const int Reach = 2;
    private Map _map;

    // Link masks over directions 0..7: straights on the even bits, diagonals on the odd ones.
    private const int Straights = 0b0101_0101, Diagonals = 0b1010_1010;

    private readonly List<int> _diagonals = [], _drawn = [];
    private readonly HashSet<int> _skip = [];

    public override void _Ready() =>
        // The grain's texture coordinates run past 1.
        TextureRepeat = TextureRepeatEnum.Enabled;

    public void Refresh(Mirror mirror, MirrorChanges changes)
    {
        _map = mirror.Map;
        var map = mirror.Map;
        // A map of another size would misalign every index, so the flags are rebuilt.
        if (changes.Full || _isDiagonal.Length != map.TileCount)
        {
            _isDiagonal = new bool[map.TileCount];
            for (int y = 0; y < map.Height; y++)
            {
                for (int x = 0; x < map.Width; x++)
                    _isDiagonal[map.Index(x, y)] = HoldsDiagonal(
                        map, x, y);
            }
            ListDiagonals();
            QueueRedraw();
            return;
        }
        if (changes.Network.Count == 0) return;

        bool stale = false, changed = false;

        // This first pass checks against the diagonals as they were before the update. A change
        // that removes the last diagonal nearby still redraws.
        foreach (int i in changes.Network)
            stale |= NearDiagonal(map, i);

        foreach (int i in changes.Network)
        {
            // Tile index is row-major. With Width 10, tile 23 is (3, 2).
            int cx = i % map.Width, cy = i / map.Width;
            // A change alters links only to the eight neighbours, so only this 3 by 3 block can
            // flip its diagonal flag.
            for (int y = cy - 1; y <= cy + 1; y++)
                for (int x = cx - 1; x <= cx + 1; x++)
                {
                    if (!map.InBounds(x, y)) continue;
                    int n = map.Index(x, y);
                    var holds = HoldsDiagonal(map, x, y);
                    changed |= holds != _isDiagonal[n];
                    _isDiagonal[n] = holds;
                }
        }

        if (changed)
        {
            ListDiagonals();
            // This second pass checks against the updated diagonals, so one that has just appeared
            // near a change also redraws.
            foreach (var i in changes.Network) stale |= NearDiagonal(map, i);
        }

        if (stale) QueueRedraw();
    }

    /// <summary>True when the tile has at least one diagonal link.</summary>
    public static bool HoldsDiagonal(Map map, int x, int y) =>
        (Roads.Links(map, x, y) & Diagonals) != 0;

    private void ListDiagonals()
    {
        _diagonals.Clear();
        for (int i = 0; i < _isDiagonal.Length; i++)
            if (_isDiagonal[i]) _diagonals.Add(i);
        ListDrawn();
    }

    /// <summary>The diagonal tiles that are drawn: all of them but the skipped ones.</summary>
    private void ListDrawn()
    {
        _drawn.Clear();
        foreach (int i in _diagonals)
            if (!_skip.Contains(i)) _drawn.Add(i);
    }

    /// <summary>
    /// Tiles left undrawn. The skip is changed and the drawn list made again at once, so the
    /// change shows on the next frame.
    /// </summary>
    public void SetSkip(IReadOnlyCollection<int> skip)
    {
        // Both sets empty means no change and no redraw. Any other call redraws, even with the
        // same set.
        if (skip.Count == 0 && _skip.Count == 0) return;
        _skip.Clear();
        _skip.UnionWith(skip);
        ListDrawn();
        QueueRedraw();
    }

    /// <summary>
    /// Draws the given tiles of the given map in place of the layer's own, as a preview; a null
    /// map draws none until the next Refresh. The list is copied.
    /// </summary>
    public void ShowGhost(Map map, IReadOnlyList<int> tiles)
    {
        // Clearing a ghost when nothing is drawn needs no redraw.
        if (map == null && _drawn.Count == 0) return;
        _map = map;
        _diagonals.Clear();
        // The ghost tiles replace the diagonal list, and skipped tiles stay hidden.
        if (map != null) _diagonals.AddRange(tiles);
        ListDrawn();
        QueueRedraw();
    }

    /// <summary>
    /// The window is 5 by 5 because drawing a diagonal tile reads its neighbours' Bend, and Bend
    /// reads their neighbours' look. A change two tiles away can alter the drawing.
    /// </summary>
    private bool NearDiagonal(Map map, int i)
    {
        int cx = i % map.Width, cy = i / map.Width;
        for (int y = cy - 2; y <= cy + 2; y++)
            for (int x = cx - 2; x <= cx + 2; x++)
                if (map.InBounds(x, y) && _isDiagonal[map.Index(x, y)])
                    return true;
        return false;
    }

    // How a road tile is drawn.
    private enum Look : byte
    {
        /// <summary>
        /// Order matters: Later takes the greater value and the junction corners the lesser, so
        /// Road must stay first and Dirt last.
        /// </summary>
        Road, // a road
        Street, // a street, narrower
        Dirt, // dirt, narrower, with ruts
    }

    // The later of two looks wins: dirt over street over road.
    private static Look Later(Look a, Look b) => a > b ? a : b;

    /// <summary>How much narrower a street or dirt lane is than a road on each side, in pixels.</summary>
    private const float StreetNarrowing = 3f;

    /// <summary>The crosswalk's nearer edge's distance from the centre, in pixels.</summary>
    private const float CrosswalkFrom = 9f;

    /// <summary>Half a road's width, in pixels.</summary>
    private const float RoadHalf = 8f;

    private static bool Narrow(Map map, int x, int y) => LookOf(map, x, y) != Look.Road;

    /// <summary>The look of the road on a tile: dirt, else street, else road.</summary>
    private static Look LookOf(Map map, int x, int y) =>
        Roads.IsDirt(map, x, y) ? Look.Dirt
        : Roads.IsStreet(map, x, y) ? Look.Street
        : Look.Road;

    /// <summary>
    /// The pavement of one look, half wide: each drawn tile's bend arc or junction, and the
    /// diagonal links it leaves in directions 3 and 5, which covers every diagonal link once.
    /// </summary>
    private void DrawLinks(Map map, Look look, float half, Color color, bool grain)
    {
        var texture = grain ? Grain() : null;
        // Each diagonal link is drawn once, from the tile it leaves in 3 or 5. Its other end is
        // the neighbour's 7 or 1, since (3 + 4) % 8 = 7 and (5 + 4) % 8 = 1.
        ReadOnlySpan<int> ends = [3, 5];
        foreach (int i in _drawn)
        {
            int x = i % map.Width, y = i / map.Width;
            int links = Roads.Links(map, x, y);
            var center = Center(x, y);
            if (Bend(map, x, y, out int straight, out _))
            {
                // A bend's arc belongs to its own tile's look only. The links leaving it are
                // handled below.
                if (LookOf(map, x, y) == look)
                    Arc(center, straight, links & Diagonals, half, color, texture);
            }
            else
                DrawJunction(map, x, y, look, half, color, texture);

            foreach (int dir in ends)
            {
                if ((links & 1 << dir) == 0) continue;
                int nx = x + Roads.Dx[dir], ny = y + Roads.Dy[dir];
                // A link between two looks takes the later one, so a road meeting dirt is paved as
                // dirt.
                if (Later(LookOf(map, x, y), LookOf(map, nx, ny)) == look)
                    Polygon(Strip(LinkEnd(map, x, y, dir), LinkEnd(map, nx, ny, (dir + 4) % 8), half),
                        color, texture);
            }
        }
    }

    /// <summary>
    /// A junction in one look: the octagon at the centre, the straight arms out to the tile's
    /// edge, and a rounded fill in each corner between neighbouring arms less than half a turn apart.
    /// </summary>
    private void DrawJunction(Map map, int x, int y, Look look, float half, Color color, Texture2D texture)
    {
        var center = Center(x, y);
        var arms = Arms(map, x, y);
        // For a narrow look the given half is narrowed, so adding StreetNarrowing back gives the
        // road-width half. grow is 0 for a road at 8 px and negative for any half above RoadHalf.
        float wideHalf = look != Look.Road ? half + StreetNarrowing : half;
        if (LookOf(map, x, y) == look)
            Polygon(Octagon(center, half), color, texture);
        foreach (var arm in arms)
            if (!Roads.IsDiagonal(arm.Dir) && arm.Look == look)
                Polygon(Strip(center, center + Unit(arm.Dir) * 32f / 2f, half), color, texture);

        float grow = RoadHalf - wideHalf;
        for (int a = 0; a < arms.Count; a++)
        {
            var arm = arms[a];
            var next = arms[(a + 1) % arms.Count];
            // Arms come in ascending direction order, and the last pairs with the first through
            // the +8 wrap. A lone arm pairs with itself, giving a gap of 0. Gaps of half a turn or
            // more leave no corner to round.
            if (arms.Count < 2 || (next.Dir - arm.Dir + 8) % 8 is 0 or > 3)
                continue;
            // Road < Street < Dirt, so the lesser look is the wider arm. A corner between a road
            // arm and a street arm is filled in the road pass.
            if ((arm.Look < next.Look ? arm.Look : next.Look) != look) continue;
            if (Corner(map, x, y, arms, arm, next) is not (var bevel, var radius)) continue;
            var u1 = Unit(arm.Dir);
            var u2 = Unit(next.Dir);
            // The normals are turned opposite ways, so both face into the corner between the two
            // arms.
            var n1 = new Vector2(-u1.Y, u1.X);
            var n2 = new Vector2(u2.Y, -u2.X);
            var offset = radius + grow;
            // A radius this small leaves nothing visible, so the fan is skipped.
            if (offset <= 0.25f)
                continue;
            // Callers only pair arms one to three eighths apart, so the two directions are never
            // parallel and Meet's denominator is never zero.
            var meet = Meet(center, u1, n1, ArmHalf(arm, wideHalf), u2, n2, ArmHalf(next, wideHalf));
            var from = (-n1).Angle();
            var span = Mathf.AngleDifference(from, (-n2).Angle());
            for (int s = 0; s < BendSegments; s++)
                Primitive(
                    [
                        meet,
                        bevel + Vector2.FromAngle(from + span * s / BendReach) * offset,
                        bevel + Vector2.FromAngle(from + span * (s + 1) / BendReach) * offset,
                    ],
                    color,
                    texture
                );
        }
    }

    /// <summary>One of a junction's links: its direction and the later look of its two tiles.</summary>
    private readonly record struct Arm(int Dir, Look Look)
    {
        public bool Narrow => Look != Look.Road;
    }

    private static List<Arm> Arms(Map map, int x, int y)
    {
        var look = LookOf(map, x, y);
        var arms = new List<Arm>();
        // Arms are collected in ascending direction order, which the junction corner pairing
        // relies on.
        for (int dir = 0; dir < 8; dir++)
            if (Roads.Linked(map, x, y, dir))
                arms.Add(new Arm(dir, Later(look,
                    LookOf(map, x + Roads.Dx[dir], y + Roads.Dy[dir]))));
        return arms;
    }

    /// <summary>
    /// The half-width of an arm's pavement: narrower by StreetNarrowing on a narrow arm, the
    /// road's own everywhere else.
    /// </summary>
    private static float ArmHalf(Arm arm, float roadHalf) =>
        roadHalf - (arm.Narrow ? StreetNarrowing : 0);

    /// <summary>True when this arm carries centre lines and no crosswalk: it is not narrow, and
    /// the tile has two arms at most or its only two wide arms run straight through.</summary>
    private static bool Painted(List<Arm> arms, Arm arm)
    {
        if (arm.Narrow) return false;
        if (arms.Count <= 2) return true;
        var lanes = arms.FindAll(a => !a.Narrow);
        // The only two wide arms must be 4 eighths apart, running straight through the tile.
        return lanes.Count == 2 && (lanes[1].Dir - lanes[0].Dir + 8) % 8 == 4;
    }

    /// <summary>A crosswalk lies on an arm of a wide tile with three arms or more that is not
    /// dirt and not painted.</summary>
    private static bool Crosswalked(Map map, int x, int y, List<Arm> arms, Arm arm) =>
        !Narrow(map, x, y) && arm.Look != Look.Dirt && arms.Count >= 3 && !Painted(arms, arm);

    /// <summary>
    /// The corner between two neighbouring arms: the centre the rounded corner turns about, and
    /// its radius, at most CornerRadius and no more than lets the rounding reach past either arm's
    /// end (its crosswalk, else BendReach). Null when no radius is left.
    /// </summary>
    private static (Vector2, float)? Corner(Map map, int x, int y, List<Arm> arms, Arm a, Arm b)
    {
        // This is how far out along an arm the rounding may reach before it meets the crosswalk or
        // the link pavement.
        float Reaches(Arm arm) => Crosswalked(map, x, y, arms, arm) ? CrosswalkFrom : BendReach;

        Vector2 center = Center(x, y),
            u1 = Unit(a.Dir),
            u2 = Unit(b.Dir);
        float h1 = ArmHalf(a, RoadHalf),
            h2 = ArmHalf(b,
                RoadHalf);
        var n1 = new Vector2(-u1.Y, u1.X);
        var n2 = new Vector2(u2.Y, -u2.X);
        var bevel = Meet(center, u1, n1, h1, u2, n2, h2);
        // Pushing both edges out by 1 px shows how far the bevel point slides along each arm per
        // pixel of radius. For two square arms 8 px half wide, along is 8 and thick is 1. With
        // BendReach 16 the radius is held to 8; with a crosswalk at 9 it is held to 1.
        var outer = Meet(center, u1, n1, h1 + 1, u2, n2, h2 + 1);
        float radius = CornerRadius;
        (Arm, Vector2)[] arms_ = [(a, u1), (b, u2)];

        foreach ((Arm arm, Vector2 unit) in arms_)
        {
            float along = (bevel - center).Dot(unit),
                thick = (outer - center).Dot(unit) - along;
            if (thick > 0)
                radius = Mathf.Min(radius, (Reaches(arm) - along) / thick);
        }

        // The centre is the meeting point of the edges moved inward by radius, so a circle of that
        // radius touches both edges. A bevel already at or past the reach leaves no radius, and
        // null.
        return radius > 0 ? (Meet(center, u1, n1, h1 + radius, u2, n2, h2 + radius), radius) : null;
    }

    /// <summary>
    /// The point two offset sidelines meet at, each given by its direction, its normal and its
    /// distance from the centre.
    /// </summary>
    private static Vector2 Meet(Vector2 center, Vector2 ua, Vector2 na, float ha, Vector2 ub,
        Vector2 nb, float hb) =>
        center
        + ha * na
        + (hb * nb - ha * na).Cross(-ub) / ua.Cross(-ub) * ua;

    /// <summary>The bars of each crosswalk on the drawn junctions.</summary>
    private void DrawCrosswalks(Map map)
    {
        foreach (int i in _drawn)
        {
            int x = i % map.Width, y = i / map.Width;
            if (Bend(map, x, y, out _, out _)) continue;
            var arms = Arms(map, x, y);
            var center = Center(x, y);
            foreach (var arm in arms)
            {
                if (!Crosswalked(map, x, y, arms, arm)) continue;
                var along = Unit(arm.Dir);
                var across = along.Orthogonal();
                float half = ArmHalf(arm, RoadHalf);
                var color = arm.Narrow ? TileAtlas.CrosswalkStreet : TileAtlas.CrosswalkRoad;
                // Bars are 2 px wide every 3 px. At half 8, t runs -7, -4, -1, 2, 5: five bars,
                // each 4 px long, from 9 to 13 px out.
                for (float t = -half + 1; t < half - 1; t += 3)
                {
                    var near = center + along * CrosswalkFrom;
                    var far = near + along * 4;
                    Primitive(
                        [near + across * t, far + across * t, far + across * (t + 2), near + across * (t + 2)],
                        color,
                        null
                    );
                }
            }
        }
    }

    /// <summary>A polygon in one colour, its texture coordinates one repeat every GrainSize pixels.</summary>
    private void Primitive(Vector2[] points, Color color, Texture2D texture)
    {
        var uvs = new Vector2[points.Length];
        var colors = new Color[points.Length];
        for (int i = 0; i < points.Length; i++)
        {
            // Texture coordinates come from layer position, so the grain lines up across tiles.
            // This needs the repeat set in _Ready.
            uvs[i] = points[i] / GrainSize;
            colors[i] = color;
        }
        DrawPrimitive(points, colors, uvs, texture);
    }

    /// <summary>
    /// The double centre lines: along the diagonal links between wide tiles, along the painted
    /// straight arms of wide junctions, and around wide bends.
    /// </summary>
    private void DrawCenterLines(Map map)
    {
        ReadOnlySpan<int> ends = [3, 5];
        foreach (int i in _drawn)
        {
            foreach (int dir in ends)
            {
                int x = i % map.Width, y = i / map.Width;
                // Centre lines run only between two wide tiles.
                if (!Roads.Linked(map, x, y, dir) || Narrow(map, x, y)) continue;
                int nx = x + Roads.Dx[dir], ny = y + Roads.Dy[dir];
                if (Narrow(map, nx, ny)) continue;
                var from = PaintEnd(map, x, y, dir);
                var to = PaintEnd(map, nx, ny, (dir + 4) % 8);
                var side = (to - from).Normalized().Orthogonal() * 1.5f;
                DrawColoredPolygon(Strip(from + side, to + side, 0.5f), TileAtlas.CenterLineColor);
                DrawColoredPolygon(Strip(from - side, to - side, 0.5f), TileAtlas.CenterLineColor);
            }
        }

        foreach (int i in _drawn)
        {
            int x = i % map.Width, y = i / map.Width;
            // Bends are skipped here because their lines come from the arcs below.
            if (Narrow(map, x, y) || Bend(map, x, y, out _, out _)) continue;
            var arms = Arms(map, x, y);
            foreach (var arm in arms)
            {
                if (Roads.IsDiagonal(arm.Dir) || !Painted(arms, arm)) continue;
                var from = Center(x, y);
                var to = from + Unit(arm.Dir) * 32f / 2f;
                var side = Unit(arm.Dir).Orthogonal() * 1.5f;
                Primitive(Strip(from + side, to + side, 0.5f), TileAtlas.CenterLineColor, null);
                Primitive(Strip(from - side, to - side, 0.5f), TileAtlas.CenterLineColor, null);
            }
        }

        // There are two 1 px lines, 3 px apart.
        ReadOnlySpan<float> offsets = [-1.5f, 1.5f];
        foreach (int i in _drawn)
        {
            int x = i % map.Width, y = i / map.Width;
            if (Narrow(map, x, y) || !Bend(map, x, y, out int straight, out int diagonal)) continue;
            foreach (float offset in offsets)
                Arc(Center(x, y), straight, 1 << diagonal, 0.5f, TileAtlas.CenterLineColor, null, offset);
        }
    }

    /// <summary>The wheel ruts of dirt: around dirt bends, along a dirt junction's straight arms,
    /// and along every diagonal link that reads as dirt.</summary>
    private void DrawRuts(Map map)
    {
        ReadOnlySpan<float> offsets = [-2.5f, 2.5f];
        ReadOnlySpan<int> ends = [3, 5];
        foreach (int i in _drawn)
        {
            int x = i % map.Width, y = i / map.Width;
            int links = Roads.Links(map, x, y);
            bool dirt = LookOf(map, x, y) == Look.Dirt;
            var center = Center(x, y);
            if (Bend(map, x, y, out int straight, out _))
            {
                if (dirt)
                    foreach (float offset in offsets)
                        Arc(center, straight, links & Diagonals, 0.5f, TileAtlas.DirtRutColor, null, offset);
            }
            else if (dirt)
            {
                foreach (var arm in Arms(map, x, y))
                    if (!Roads.IsDiagonal(arm.Dir))
                        Ruts(center, center + Unit(arm.Dir) * 32f / 2f);
            }

            foreach (int dir in ends)
            {
                if ((links & 1 << dir) == 0) continue;
                int nx = x + Roads.Dx[dir], ny = y + Roads.Dy[dir];
                if (Later(LookOf(map, x, y), LookOf(map, nx, ny)) == Look.Dirt)
                    Ruts(LinkEnd(map, x, y, dir), LinkEnd(map, nx, ny, (dir + 4) % 8));
            }
        }
    }

    /// <summary>Two ruts either side of the line from one point to another.</summary>
    private void Ruts(Vector2 from, Vector2 to)
    {
        var side = (to - from).Normalized().Orthogonal() * 2.5f;
        Primitive(Strip(from + side, to + side, 0.5f), TileAtlas.DirtRutColor, null);
        Primitive(Strip(from - side, to - side, 0.5f), TileAtlas.DirtRutColor, null);
    }

    /// <summary>True on a road tile with exactly one straight and one diagonal link, three
    /// eighths of a turn apart, when the tile is narrow or neither neighbour is; straight and
    /// diagonal are their directions.</summary>
    public static bool Bend(Map map, int x, int y, out int straight, out int diagonal)
    {
        straight = diagonal = -1;
        if (!Roads.IsRoad(map, x, y)) return false;
        int links = Roads.Links(map, x, y);
        int straights = links & Straights, diagonals = links & Diagonals;
        if (BitOperations.PopCount((uint)straights) != 1
            || BitOperations.PopCount((uint)diagonals) != 1) return false;
        straight = BitOperations.TrailingZeroCount(straights);
        diagonal = BitOperations.TrailingZeroCount(diagonals);
        // A gap of 3 or 5 eighths is a shallow 135-degree turn. A sharp 45-degree turn (1 or 7) is
        // drawn as a junction.
        int d = (diagonal - straight + 8) % 8;
        if (d is not (3 or 5)) return false;
        // && binds tighter than ||. A wide tile beside a narrow neighbour is drawn as a junction
        // rather than a bend.
        return Narrow(map, x, y)
            || !Narrow(map, x + Roads.Dx[straight], y + Roads.Dy[straight])
            && !Narrow(map, x + Roads.Dx[diagonal], y + Roads.Dy[diagonal]);
    }

    /// <summary>Where a link's pavement ends on this tile: BendReach out from a bend's centre,
    /// at the centre everywhere else.</summary>
    private static Vector2 LinkEnd(Map map, int x, int y, int dir) =>
        Bend(map, x, y, out _, out _) ? Center(x, y) + Unit(dir) * BendReach : Center(x, y);

    /// <summary>Where a tile's paint ends on one arm: past the crosswalk where there is one, at
    /// the centre where there is none, and where LinkEnd puts it on a bend or a narrow tile.</summary>
    private static Vector2 PaintEnd(Map map, int x, int y, int dir)
    {
        if (Bend(map, x, y, out _, out _) || Narrow(map, x, y))
            return LinkEnd(map, x, y, dir);
        var arms = Arms(map, x, y);
        var arm = arms.Find(a => a.Dir == dir);
        return Crosswalked(map, x, y, arms, arm)
            ? Center(x, y) + Unit(dir) * (CrosswalkFrom + 4)
            : Center(x, y);
    }

    /// <summary>Direction 0..7 as a unit vector; diagonals normalise their own delta.</summary>
    private static Vector2 Unit(int dir) =>
        new Vector2(Roads.Dx[dir], Roads.Dy[dir]).Normalized();

    private const int BendSegments = 16;
    private const float BendReach = 16f;
    private const float CornerRadius = 12f;

    /// <summary>A band half wide along a bend's arc, from BendReach out on the straight to
    /// BendReach out on the diagonal, moved sideways by offset.</summary>
    private void Arc(
        Vector2 center,
        int straight,
        int diagonalMask,
        float half,
        Color color,
        Texture2D texture,
        float offset = 0
    )
    {
        // Callers pass a mask with exactly one diagonal bit, as Bend guarantees.
        int diagonal = BitOperations.TrailingZeroCount(diagonalMask);
        var u1 = Unit(straight);
        var u2 = Unit(diagonal);
        // 16 / tan 22.5° ≈ 38.6 px. That is the radius of the circle that touches both arms 16 px
        // out from the centre when they meet at 135 degrees.
        float corner = BendReach / Mathf.Tan(Mathf.DegToRad(22.5f));
        var apex = center + u1 * BendReach;
        // This is the part of the diagonal's direction square to the straight arm. It puts the
        // ring centre on the diagonal's side, so the arc bulges away from the turn.
        var n = (u2 - (u2.Dot(u1) * u1)).Normalized();
        var ring = apex + n * corner;
        var end = center + u2 * BendReach;
        var from = (apex - ring).Angle();
        var span = Mathf.AngleDifference(from, (end - ring).Angle());
        // The band is half wide either side of the ring radius, moved outward by a positive
        // offset.
        var outer = corner + offset + half;
        var inner = corner + offset - half;
        for (int s = 0; s < BendSegments; s++)
            Primitive(
                [
                    ring + Vector2.FromAngle(from + span * s / BendReach) * outer,
                    ring + Vector2.FromAngle(from + span * (s + 1) / BendReach) * outer,
                    ring + Vector2.FromAngle(from + span * (s + 1) / BendReach) * inner,
                    ring + Vector2.FromAngle(from + span * s / BendReach) * inner,
                ],
                color,
                texture
            );
    }

    private void Polygon(Vector2[] points, Color color, Texture2D texture)
    {
        if (texture == null)
        {
            DrawColoredPolygon(points, color);
            return;
        }

        var uvs = new Vector2[points.Length];
        for (int i = 0; i < points.Length; i++)
            uvs[i] = points[i] / GrainSize;
        DrawColoredPolygon(points, color, uvs, texture);
    }

    /// <summary>
    /// A quad along the line from one point to another, half wide on either side: what the
    /// link pavement, the centre lines and the ruts all want.
    /// </summary>
    private static Vector2[] Strip(Vector2 from, Vector2 to, float half)
    {
        var n = (to - from).Normalized().Orthogonal() * half;
        return [from + n, to + n, to - n, from - n];
    }

    /// <summary>A colour made lighter, and opaque.</summary>
    private static Color Brightened(Color c)
    {
        const float lift = 1 / 0.85f;
        return new(c.R * lift, c.G * lift, c.B * lift);
    }

    private static ImageTexture Grain()
    {
        // Built once on first use and shared by every layer.
        if (_grain != null) return _grain;
        var image = Image.CreateEmpty(GrainSize, GrainSize, false, Image.Format.Rgba8);
        for (int y = 0; y < GrainSize; y++)
            for (int x = 0; x < GrainSize; x++)
            {
                // Each texel darker by a hash of its place.
                float v = 1f - GrainDepth * (TileAtlas.Hash(x, y) % 256) / 255f;
                image.SetPixel(x, y, new Color(v, v, v));
            }

        return _grain = ImageTexture.CreateFromImage(image);
    }

    private static Vector2[] Octagon(Vector2 center, float apothem)
    {
        // This is the circumradius that puts the flat sides at apothem: 8 / cos 22.5° ≈ 8.66.
        float circum = apothem / Mathf.Cos(Mathf.DegToRad(22.5f));

        var points = new Vector2[8];

        for (int i = 0; i < 8; i++)
            points[i] = center + Vector2.FromAngle(Mathf.DegToRad(22.5f) + i * MathF.PI / 4f) * circum;

        return points;
    }

    /// <summary>
    /// Tiles are 32 px, so tile (2, 3) centres at (80, 112).
    /// </summary>
    private static Vector2 Center(int x, int y) => (new Vector2(x, y) + new Vector2(.5f, .5f)) * 32;
}
