using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>
/// Footpaths: dirt trails through the open ground between lots, and pale
/// paver walkways with joints, benches and lamp posts. Walkway arms run on
/// across adjoining roads. In <see cref="Crosswalks"/> mode the layer draws
/// only the stripes where walkways meet roads.
/// </summary>
public partial class PathLayer : Node2D
{
    const float Tile = 32f;
    public static readonly Color TrailColor = TileAtlas.DirtColor;
    public static readonly Color TrailEdgeColor = new(TileAtlas.DirtRutColor, 0.6f);
    public static readonly Color PaverColor = new("c9c2ae");
    public static readonly Color JointColor = new("b4ad9a");
    public static readonly Color EdgingColor = new("8e887a");
    static readonly Color BenchColor = new("7a5534");
    static readonly Color BenchBackColor = new("5a3e26");
    static readonly Color LampColor = new("333438");
    static readonly Color LampLightColor = new("f2e6b0");

    const float TrailWander = 3.5f;
    const float TrailWobble = 2.5f;
    const int TrailSamples = 6;
    public const float TrailWidth = 3f;

    public const float WalkwayWidth = 16f;
    public const float WalkwayEdge = 18f;
    const float JointSpacing = 8f;
    const int FurnitureOdds = 4;
    const float BarWidth = 2f;
    const float BarGap = 1f;
    const float BarLength = 12f;

    readonly HashSet<int> _skip = new();
    Mirror _mirror;

    readonly List<int> _ghostTiles = new();
    Sim.Map _ghostMap;
    IReadOnlyList<Building> _ghostBuildings = Array.Empty<Building>();
    readonly Dictionary<int, int> _openings = new();

    // Roads the draft would lay.
    IReadOnlySet<int> _ghostRoads;

    /// <summary>Draw only the crosswalk stripes where walkways meet roads.</summary>
    public bool Crosswalks { get; init; }

    public void Refresh(Mirror mirror, MirrorChanges changes)
    {
        _mirror = mirror;
        // The mirror is kept even when no redraw is needed.
        if (changes.Full || changes.Path.Count > 0 || changes.Network.Count > 0 || changes.Buildings)
            QueueRedraw();
    }

    /// <summary>Tiles to omit from drawing.</summary>
    public void SetSkip(IReadOnlyCollection<int> skip)
    {
        // Going from empty to empty needs no redraw.
        if (skip.Count == 0 && _skip.Count == 0) return;
        _skip.Clear();
        _skip.UnionWith(skip);
        QueueRedraw();
    }

    /// <summary>
    /// The draft lot and the route it would open, for the placement preview.
    /// A null map clears the preview. Carries the draft's road footprint:
    /// walkway arms run on across a road only where the draft lays one.
    /// </summary>
    public void ShowGhost(Sim.Map map, IReadOnlyList<int> tiles, IReadOnlyList<Building> buildings,
        IReadOnlySet<int> roads)
    {
        // No preview shown and none given, so there is nothing to clear.
        if (map == null && _ghostMap == null) return;
        _ghostMap = map;
        _ghostBuildings = buildings;
        _ghostRoads = roads;
        _ghostTiles.Clear();
        if (map != null) _ghostTiles.AddRange(tiles);
        QueueRedraw();
    }

    public override void _Draw()
    {
        Sim.Map map;
        IEnumerable<int> points;
        // The preview takes precedence. Only the draft tiles are drawn, and the skip set is not
        // applied.
        if (_ghostMap != null)
        {
            map = _ghostMap;
            // Openings are rebuilt on every draw from the buildings of whichever map is drawn.
            FindOpenings(map, _ghostBuildings);
            points = _ghostTiles;
        }
        else if (_mirror is { } mirror)
        {
            map = mirror.Map;
            FindOpenings(map, mirror.Buildings);
            points = Enumerable.Range(0, map.TileCount).Where(i => !_skip.Contains(i));
        }
        else return;

        // Sort the tiles into trails and walkways.
        var trails = new List<int>();
        var walks = new List<int>();
        foreach (int i in points)
        {
            // A tile passing IsTrail never goes to walks, even if it would also count as a
            // walkway.
            if (Paths.IsTrail(map, i)) trails.Add(i);
            else if (Paths.IsWalkway(map, i)) walks.Add(i);
        }

        if (Crosswalks)
        {
            foreach (int i in walks) DrawCrosswalks(map, i);
            return;
        }

        // Trail edges, then trail fill, then walkway edging and pavers on top.
        foreach (int i in trails) DrawTrail(map, i, TrailEdgeColor, 4);
        foreach (int i in walks) DrawTrailArms(map, i, TrailEdgeColor, 4);
        // Fill at width 3 over edge at width 4 leaves a half-pixel dark border each side.
        foreach (int i in trails) DrawTrail(map, i, TrailColor, TrailWidth);
        foreach (int i in walks) DrawTrailArms(map, i, TrailColor, TrailWidth);
        foreach (int i in walks) DrawWalkway(map, i, WalkwayEdge, EdgingColor);
        // Pavers at 16 over edging at 18 leave a 1 px rim each side.
        foreach (int i in walks) DrawWalkway(map, i, WalkwayWidth, PaverColor);
        foreach (int i in walks) DrawJoints(map, i);
        foreach (int i in walks) DrawFurniture(map, i);
    }

    void FindOpenings(Sim.Map map, IReadOnlyList<Building> buildings)
    {
        _openings.Clear();
        foreach (Building b in buildings)
        {
            // Trail spots beside the trail head open toward it.
            if (b.Kind == BuildingKind.Skatepark)
            {
                (_, Tile head) = TrailHeads.Tiles(b.X, b.Y, b.W, b.H, b.Facing);
                foreach (Tile t in TrailHeads.TrailSpots(b.X, b.Y, b.W, b.H, b.Facing))
                {
                    if (!map.InBounds(t.X, t.Y) || !Paths.IsTrail(map, map.Index(t.X, t.Y)))
                        continue;
                    // Sets only the bit pointing from the spot straight at the head tile.
                    for (int dir = 0; dir < 8; dir++)
                        if (t.X + Roads.Dx[dir] == head.X && t.Y + Roads.Dy[dir] == head.Y)
                            _openings[map.Index(t.X, t.Y)] = _openings.GetValueOrDefault(map.Index(t.X, t.Y)) | 1 << dir;
                }
                continue;
            }

            // Other lots open through the sides their model declares.
            int look = LotModels.ParkOpenings(b.Kind, b.Look);
            for (int mask = 1; mask <= 8; mask <<= 1)
            {
                if ((look & mask) == 0) continue;

                (int x, int y, int dir) = mask switch
                {
                    1 => (b.X + LotModels.OpeningTile(b.W, mask), b.Y - 1, 4),
                    2 => (b.X + b.W, b.Y + LotModels.OpeningTile(b.H, mask), 6),
                    4 => (b.X + LotModels.OpeningTile(b.W, mask), b.Y + b.H, 0),
                    _ => (b.X - 1, b.Y + LotModels.OpeningTile(b.H, mask), 2),
                };
                // An opening is recorded only where the outside tile is a path.
                if (!Paths.IsPath(map, x, y)) continue;
                // OR so that openings from several lots or sides on one tile combine.
                _openings[map.Index(x, y)] = _openings.GetValueOrDefault(map.Index(x, y)) | 1 << dir;
            }
        }
    }

    /// <summary>A tile's links: its own, plus any outward opening from the
    /// lot it is orthogonally against.</summary>
    int Links(Sim.Map map, int x, int y)
        => Paths.Links(map, x, y) | _openings.GetValueOrDefault(map.Index(x, y));

    /// <summary>
    /// Tile (2, 3) centers at (80, 112).
    /// </summary>
    static Vector2 Center(int x, int y) => (new Vector2(x, y) + new Vector2(0.5f, 0.5f)) * Tile;
    static Vector2 Step(int dir) => new Vector2(Roads.Dx[dir], Roads.Dy[dir]) * Tile;

    /// <summary>
    /// Takes one byte of the hash at the given shift and maps it onto −1..1. Byte 0 gives −1 and
    /// byte 255 gives 1.
    /// </summary>
    static float Signed(uint hash, int shift)
        => ((hash >> shift & 255) / 127.5f) - 1f;

    /// <summary>
    /// A dirt trail: a knot jittered off the tile center, with a gently bowed
    /// curve out to the edge along each link, running on across a road where
    /// the link joins one. An unlinked tile gets a short dash.
    /// </summary>
    void DrawTrail(Sim.Map map, int i, Godot.Color color, float width)
    {
        int x = i % map.Width, y = i / map.Width;
        uint hash = TileAtlas.Hash(x, y);
        var c = Center(x, y);
        // Knot lands within ±3.5 px of the tile center on each axis.
        var knot = c + new Vector2(Signed(hash, 0), Signed(hash, 8)) * TrailWander;
        int links = Links(map, x, y);
        DrawCircle(knot, width / 2, color);
        if (links == 0)
        {
            // A 6 px dash, slightly tilted.
            DrawLine(knot - new Vector2(3, 1), knot + new Vector2(3, 1), color, width, true);
            return;
        }

        var curve = new Vector2[TrailSamples + 1];
        for (int dir = 0; dir < 8; dir++)
        {
            if ((links & 1 << dir) == 0) continue;
            var edge = c + Step(dir) / 2;
            var along = (edge - knot).Normalized();
            // The bow runs perpendicular to the arm. It is hashed per direction, so each arm of
            // the same tile bends on its own.
            var bow = new Vector2(-along.Y, along.X) * Signed(TileAtlas.Hash(x * 8 + dir, y), 4) * TrailWobble;
            var control = knot.Lerp(edge, 0.5f) + bow;
            for (int s = 0; s <= TrailSamples; s++)
            {
                float t = s / (float)TrailSamples;
                float u = 1 - t;
                // Quadratic Bézier from knot to edge. The bow moves only the middle of the curve,
                // so each arm still ends exactly on the shared tile edge, where the neighbour's
                // arm meets it.
                curve[s] = u * u * knot + 2 * u * t * control + t * t * edge;
            }
            DrawPolyline(curve, color, width, true);
            // Continues to the road tile's center, so arms from both sides meet there.
            if (RunsOn(map, x, y, dir)) DrawLine(edge, c + Step(dir), color, width, true);
        }
    }

    /// <summary>
    /// Trail arms from a walkway tile along its unpaved links, from the
    /// center to the tile edge; the walkway pad drawn later covers the center.
    /// </summary>
    void DrawTrailArms(Sim.Map map, int i, Godot.Color color, float width)
    {
        int x = i % map.Width, y = i / map.Width;
        var c = Center(x, y);
        // Links onto trail tiles. They are drawn under the pad so the trail appears to leave the
        // pavement.
        int bare = Links(map, x, y) & ~PavedLinks(map, x, y);
        for (int dir = 0; dir < 8; dir++)
            if ((bare & 1 << dir) != 0)
                DrawLine(c, c + Step(dir) / 2, color, width, true);
    }

    /// <summary>A tile's links, less those leading onto trails.</summary>
    int PavedLinks(Sim.Map map, int x, int y)
    {
        int links = Links(map, x, y);
        for (int dir = 0; dir < 8; dir++)
        {
            int nx = x + Roads.Dx[dir], ny = y + Roads.Dy[dir];
            if ((links & 1 << dir) != 0 && map.InBounds(nx, ny) && Paths.IsTrail(map, map.Index(nx, ny)))
                links &= ~(1 << dir);
        }
        return links;
    }

    /// <summary>Whether the neighbour in <paramref name="dir"/> is a road.</summary>
    static bool IsJoin(Sim.Map map, int x, int y, int dir)
        => Roads.IsRoad(map, x + Roads.Dx[dir], y + Roads.Dy[dir]);

    /// <summary>
    /// Whether a link runs on across the road it joins. In the preview only
    /// roads the draft lays count.
    /// </summary>
    bool RunsOn(Sim.Map map, int x, int y, int dir)
    {
        if (!IsJoin(map, x, y, dir)) return false;
        if (_ghostMap != null)
            return _ghostRoads.Contains(map.Index(x + Roads.Dx[dir], y + Roads.Dy[dir]));
        return true;
    }

    /// <summary>
    /// A walkway tile: a center pad with a paved strip along each paved link,
    /// running on across a road where the link joins one.
    /// </summary>
    void DrawWalkway(Sim.Map map, int i, float width, Godot.Color color)
    {
        int x = i % map.Width, y = i / map.Width;
        var c = Center(x, y);
        int links = PavedLinks(map, x, y);
        float half = width / 2;

        // Diagonal links get an octagonal pad so their strips meet it cleanly.
        if ((links & 0b1010_1010) != 0)
            DrawColoredPolygon(Octagon(c, half), color);
        else
            DrawRect(new Rect2(c - new Vector2(half, half), new Vector2(width, width)), color);

        for (int dir = 0; dir < 8; dir++)
        {
            if ((links & 1 << dir) == 0) continue;
            var mid = c + Step(dir) / 2;
            Strip(c, mid, width / 2, color);
            if (RunsOn(map, x, y, dir)) Strip(mid, c + Step(dir), width / 2, color);
        }
    }

    /// <summary>One straight arm of pavement from <paramref name="from"/> to
    /// <paramref name="to"/>, <paramref name="half"/> wide each side.</summary>
    void Strip(Vector2 from, Vector2 to, float half, Godot.Color color)
    {
        var axis = (to - from).Normalized();
        var side = axis.Orthogonal() * half;
        DrawColoredPolygon([from + side, to + side, to - side, from - side], color);
    }

    /// <summary>An octagon around <paramref name="center"/>, <paramref name="half"/> to each flat side.</summary>
    static Vector2[] Octagon(Vector2 center, float half)
    {
        // 0.4142 is about √2 − 1, which makes all eight sides equal. For half = 8 the corner cuts
        // sit about 3.3 px off each axis.
        float cut = half * 0.4142f;
        return
        [
            center + new Vector2(-cut, -half), center + new Vector2(cut, -half),
            center + new Vector2(half, -cut), center + new Vector2(half, cut),
            center + new Vector2(cut, half), center + new Vector2(-cut, half),
            center + new Vector2(-half, cut), center + new Vector2(-half, -cut),
        ];
    }

    /// <summary>
    /// Grid joints in the pavement: thin lines across each link at a fixed
    /// interval, and through the center of straight-through tiles, so the
    /// segments read as individual blocks.
    /// </summary>
    void DrawJoints(Sim.Map map, int i)
    {
        int x = i % map.Width, y = i / map.Width;
        var c = Center(x, y);
        int links = PavedLinks(map, x, y);
        float half = WalkwayWidth / 2;

        for (int dir = 0; dir < 8; dir++)
        {
            if ((links & 1 << dir) == 0) continue;
            var step = Step(dir);
            float len = step.Length();
            float n = Mathf.Round(len / JointSpacing);
            float gap = len / n;
            var axis = step / len;
            var cut = axis.Orthogonal() * half;
            // The 0.01 slack lets the last joint land on the tile edge despite float error.
            // Orthogonal arms: len 32, n 4, joints at 8 and 16. Diagonal arms: len ≈ 45.25, n 6,
            // gap ≈ 7.54, joints at 7.54, 15.08 and 22.63.
            for (float d = gap; d <= len / 2 + 0.01f; d += gap)
                DrawLine(c + axis * d - cut, c + axis * d + cut, JointColor, 1f);
        }
        for (int axis = 0; axis < 4; axis++)
        {
            // Bits for a direction and its opposite. A center joint is drawn only when these are
            // the tile's only paved links.
            int pair = 1 << axis | 1 << (axis + 4);
            if (links != pair) continue;
            var cut = Step(axis).Normalized().Orthogonal() * half;
            DrawLine(c - cut, c + cut, JointColor, 1f);
        }
    }

    /// <summary>
    /// A bench or lamp post on some walkway tiles, set to one unlinked side.
    /// Odds and orientation fixed by the tile's hash.
    /// </summary>
    void DrawFurniture(Sim.Map map, int i)
    {
        int x = i % map.Width, y = i / map.Width;
        // Offsetting x gives this roll a different hash input from the knot jitter of the same
        // tile.
        uint hash = TileAtlas.Hash(x + 7919, y);
        if (hash % FurnitureOdds != 0) return;

        int links = Links(map, x, y);
        // Bits 4 and up choose the first side to try. Bit 12 chooses bench or lamp.
        int first = (int)(hash >> 4) % 4;
        for (int off = 0; off < 4; off++)
        {
            int axis = (first + off) % 4 * 2;
            // A side is free only if neither its orthogonal link nor the two diagonals beside it
            // are set. Trail links count too, because this uses Links. If no side is free, the
            // tile gets no furniture.
            if ((links & (1 << axis | 1 << ((axis + 1) % 8) | 1 << ((axis + 7) % 8))) != 0)
                continue;
            var c = Center(x, y);
            var dir = Step(axis).Normalized();
            var perp = dir.Orthogonal();
            // 11 px from center, just outside the 9 px edging.
            var pos = c + dir * (WalkwayWidth / 2 + 3);
            if ((hash >> 12) % 2 == 0)
            {
                Strip(pos - perp * 3.5f, pos + perp * 3.5f, 1.1f, BenchColor);
                Strip(pos + dir * 1.4f - perp * 3.5f, pos + dir * 1.4f + perp * 3.5f, 0.5f, BenchBackColor);
            }
            else
            {
                DrawCircle(pos, 1.6f, LampLightColor);
                DrawCircle(pos, 0.9f, LampColor);
            }
            return;
        }
    }

    /// <summary>
    /// The crossings: striped bars across the road tile at each orthogonal
    /// walkway-road link, where the road runs straight past the walk.
    /// </summary>
    void DrawCrosswalks(Sim.Map map, int i)
    {
        int x = i % map.Width, y = i / map.Width;
        int links = Paths.Links(map, x, y);

        for (int dir = 0; dir < 8; dir += 2)
        {
            // Even directions only. Paths.Links is used rather than Links, so lot openings never
            // produce crossings.
            if ((links & 1 << dir) == 0 || !IsJoin(map, x, y, dir)) continue;
            int tx = x + Roads.Dx[dir], ty = y + Roads.Dy[dir];
            // Dirt roads get no crosswalk.
            if (Roads.IsDirt(map, tx, ty)) continue;

            // Only where the road has links, and only straight across the walk.
            int far = Roads.Links(map, tx, ty);
            // The road must have links, and only along the two directions perpendicular to the
            // walk. Any turn, fork or end skips the stripes.
            int straight = 1 << ((dir + 2) % 8) | 1 << ((dir + 6) % 8);
            if (far == 0 || (far & ~straight) != 0) continue;

            bool street = Roads.IsStreet(map, tx, ty);
            // Streets span 10 px, other roads 16 px.
            float half = (street ? 10 : 16) / 2f;
            var color = street ? TileAtlas.CrosswalkStreet : TileAtlas.CrosswalkRoad;

            var c = Center(tx, ty);
            var axis = Step(dir).Normalized();
            var cut = axis.Orthogonal();
            // Bars laid along the walk's direction with gaps between them,
            // spanning the road's width.
            for (float o = -half + 1; o + BarWidth <= half - BarGap + 0.01f; o += BarWidth + BarGap)
            {
                var mid = c + axis * (o + BarWidth / 2);
                Strip(mid - cut * BarLength / 2, mid + cut * BarLength / 2, BarWidth / 2, color);
            }
        }
    }
}
