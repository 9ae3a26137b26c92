using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>
/// Lots, buildings and what stands on the land between them (trees, site edges, spoil, rubble, bridge
/// decks), drawn in chunks that are laid out back to front so that what stands in front draws over what
/// stands behind. <see cref="Pick"/> hits the opaque pixels of what has been drawn, so clicking a roof
/// finds it and clicking the grass past it does not.
/// </summary>
public partial class StructureLayer : Node2D
{
    /// <summary>The zoom from which sprites are drawn with nearest filtering rather than mipmapped.</summary>
    private const float SharpZoom = 1f;

    /// <summary>
    /// How far a site's edge is drawn out from its tile's middle, and how far above the deepest point of
    /// a sprite its mark sits.
    /// </summary>
    private const float EdgeOut = 15f, RoofLift = 4f;

    /// <summary>
    /// Spoil is drawn on one in this many tiles at the rim of a pit, picked by the tile's hash, from this
    /// many sprites.
    /// </summary>
    private const int SpoilEvery = 5, SpoilSprites = 3;

    /// <summary>
    /// Tiles to a chunk side, each chunk drawn to its own canvas item so that one change repaints only
    /// the chunks around it. A change marks the chunks within <c>Reach</c> tiles of it, since a graphic
    /// reaches past its own tile.
    /// </summary>
    private const int ChunkSize = 16, Reach = 2;

    /// <summary>
    /// Where the sprites go, one child canvas item per chunk so that marking one repaints only its own
    /// region rather than the whole draw list.
    /// </summary>
    private Node2D _chunkRoot;
    private Chunk[] _chunks = [];

    /// <summary>The town last refreshed from, drawn on the next redraw.</summary>
    private Mirror _mirror;

    /// <summary>
    /// Which chunk carries each tile, and whether that layout must be redone: the layout is recomputed
    /// on a turn or when lots or buildings are added or removed, and kept otherwise.
    /// </summary>
    private int[] _slotOf = [];

    private bool _layoutStale = true;

    /// <summary>What was last found standing, to be told apart from the same lot being repainted.</summary>
    private readonly Dictionary<ushort, (Zone, HomeType, byte, LotPlacement)> _lotLooks = [];

    private readonly Dictionary<ushort, Building> _buildingLooks = [];

    /// <summary>How many engines each fire station had home when it was last drawn.</summary>
    private readonly Dictionary<ushort, int> _bays = [];

    private Chunk _drawing = new();

    /// <summary>How the flat map is projected at the current turn.</summary>
    private Iso _iso = Iso.Turns[0];

    /// <summary>
    /// The rustle: the tree canvas items sway here on the vertex stage, so a lean or a flutter is
    /// drawn for every tree without a node or a transform being spent on any of them.
    /// </summary>
    private ShaderMaterial _rustle;

    /// <summary>
    /// These match the uniforms the rustle is given in _Ready.
    /// </summary>
    private const float Lean = 0.03f, Flutter = 0.008f, LeafGlint = 0.08f, HeightScale = 128f;

    /// <summary>
    /// Trees are told apart by a vertex alpha below 0.75, with how high the vertex stands above the foot
    /// in red and the tree's phase in green: they lean with passing gusts, flutter a little at all
    /// times, and their leaves catch the light as a gust crosses them.
    /// </summary>
    private const string RustleCode = """
        shader_type canvas_item;

        uniform vec2 wind = vec2(1.0, 0.0);
        uniform float lean = 0.03;
        uniform float flutter = 0.008;
        uniform float glint = 0.08;
        uniform float height_scale = 128.0;
        uniform float gust_speed = 22.0;
        uniform float wave = 40.0;

        varying float tree;
        varying float phase;
        varying vec2 at;

        float noise(ivec2 p, uint seed) {
            uint h = uint(p.x) * 374761393u + uint(p.y) * 668265263u + seed * 2147483647u;
            h = (h ^ (h >> 13u)) * 1274126177u;
            return float((h ^ (h >> 16u)) & 65535u) / 65535.0;
        }

        // Gusts drifting with the wind, made of slow waves along and across it, 0 to 1.
        float gust(vec2 p) {
            float along = dot(p, wind), across = dot(p, vec2(-wind.y, wind.x));
            float g = 0.5 + 0.5 * sin((along - TIME * gust_speed * 0.6) / 60.0 + sin(across / 90.0) * 1.5)
                * (0.7 + 0.3 * sin(across / 140.0 + TIME * 0.2));
            return smoothstep(0.45, 0.85, g);
        }

        // Within a gust, waves running with the wind, 0 to 1.
        float bend(vec2 p) {
            float along = dot(p, wind) + sin(dot(p, vec2(-wind.y, wind.x)) / 37.0) * wave * 0.4;
            return gust(p) * (0.5 + 0.5 * sin((along - TIME * gust_speed) / wave * 6.2832));
        }

        void vertex() {
            tree = 0.0;
            if (COLOR.a < 0.75) {
                tree = 1.0;
                phase = COLOR.g;
                float h = COLOR.r * height_scale;
                vec2 foot = VERTEX + vec2(0.0, h);
                float b = bend(foot);
                float still = sin(TIME * 1.7 + phase * 6.2832) * flutter;
                VERTEX.x += h * (b * lean * sign(wind.x) + still);
                COLOR = vec4(1.0);
            }
            at = VERTEX;
        }

        void fragment() {
            if (tree > 0.5) {
                vec4 c = texture(TEXTURE, UV);
                // Leaves, not trunks or the shadow: solid and green over red.
                if (c.a > 0.95 && c.g > c.r && c.g > c.b * 0.9) {
                    ivec2 texel = ivec2(floor(UV / TEXTURE_PIXEL_SIZE));
                    float leaf = noise(texel / 2 + ivec2(int(phase * 997.0), 0), 870u);
                    float caught = smoothstep(leaf, leaf + 0.05, bend(at) * 0.35);
                    c.rgb *= 1.0 + caught * glint;
                }
                COLOR = c;
            }
        }
        """;

    private Task _drawingArt;

    /// <summary>The flames over burning lots.</summary>
    public FlameLayer Flames { get; private set; }

    /// <summary>The smoke rising from the vents of lots and buildings.</summary>
    public SmokeLayer Smoke { get; private set; }

    /// <summary>The skaters at the skateparks.</summary>
    public SkaterLayer Skaters { get; private set; }

    /// <summary>The marks shown over lots, buildings and land.</summary>
    public ZotLayer Marks { get; private set; }

    public required HeightField Heights { get; init; }
    public required YardLayer Yards { get; init; }

    /// <summary>The mark on each tile, by tile index, 0 where there is none.</summary>
    public Zot[] Field { get; set; } = [];

    /// <summary>The tiles whose marks are shown on the ground at the tile rather than over a sprite.</summary>
    public IReadOnlyList<int> LandPins { get; set; } = [];

    /// <summary>
    /// When set, lot art that has not been made yet is made in the background and the chunks are drawn
    /// once it is ready, rather than holding up the frame.
    /// </summary>
    public bool DrawArtAhead { get; set; }

    /// <summary>Whether lot art is being made in the background.</summary>
    public bool DrawingArt => _drawingArt != null;

    private readonly List<(Vector2, Zot)> _marks = [];
    private readonly List<(Texture2D, Vector2)> _yards = [];
    private readonly List<(Vector2, float, int)> _flames = [];
    private readonly List<SmokeLayer.Stack> _stacks = [];
    private readonly List<TreeModels.Standing> _trees = new(7);

    /// <summary>The trees last drawn on each tile, one array per turn, and what they were drawn for.</summary>
    private readonly TreeTile[][] _treeTiles = new TreeTile[Iso.Turns.Length][];

    /// <summary>
    /// Reused for every tree, so a tree's quad needs no new arrays.
    /// </summary>
    private readonly Vector2[] _corners = new Vector2[4];
    private readonly Vector2[] _uvs = new Vector2[4];
    private readonly Color[] _cornerColors = new Color[4];

    /// <summary>Where the mark goes over each sprite, worked out once per sprite.</summary>
    private static readonly Dictionary<StructureSprite, Vector2?> RoofOf = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Side masks per turn, with bits as in DrawEdges.
    /// </summary>
    private static readonly int[] BackSides = [0b1001, 0b1100, 0b0110, 0b0011];
    private static readonly Color Scorched = new(0.55f, 0.42f, 0.36f, 1f);
    private static readonly Color Charred = new(0.42f, 0.38f, 0.36f, 1f);

    public override void _Ready()
    {
        _rustle = new ShaderMaterial { Shader = new Shader { Code = RustleCode } };
        _rustle.SetShaderParameter("lean", Lean);
        _rustle.SetShaderParameter("flutter", Flutter);
        _rustle.SetShaderParameter("glint", LeafGlint);
        _rustle.SetShaderParameter("height_scale", HeightScale);
        _rustle.SetShaderParameter("gust_speed", 22f);
        _rustle.SetShaderParameter("wave", 40f);
        Material = _rustle;
        SetWind();

        // The chunk root takes this node's material, and each chunk takes the root's, so every
        // chunk runs the rustle.
        _chunkRoot = new Node2D { Name = "Chunks", UseParentMaterial = true };
        AddChild(_chunkRoot);

        // First of the effect layers, so that smoke, flames and marks draw over the skaters.
        Skaters = new SkaterLayer { Name = "Skaters", Heights = Heights };
        AddChild(Skaters);

        Smoke = new SmokeLayer { Name = "Smoke" };
        AddChild(Smoke);

        Flames = new FlameLayer { Name = "Flames" };
        AddChild(Flames);

        Marks = new ZotLayer { Name = "Zots" };
        AddChild(Marks);

        // Called after the skaters exist, since SetZoom tells them the zoom.
        SetZoom(1f);
    }

    public override void _ExitTree()
    {
        // Child canvas items belong to the canvas, not to this node: unlink them from the world.
        foreach (var chunk in _chunks)
            RenderingServer.FreeRid(chunk.Item);
        _chunks = [];
        _slotOf = [];
        // With no chunks left, the next layout counts as resized and makes a fresh set.
        _layoutStale = true;
    }

    public override void _Notification(int what)
    {
        // A redraw while hidden returns early and leaves the chunks dirty, so showing the layer
        // draws them.
        if (what == NotificationVisibilityChanged && IsVisibleInTree())
            QueueRedraw();
    }

    /// <summary>
    /// The marks changed without the sprites changing: only the layer showing them repaints.
    /// </summary>
    public void ZotsChanged()
    {
        ShowMarks();
    }

    /// <summary>
    /// Takes in a new state of the town and marks the chunks whose drawing the changes could have
    /// altered, so that only those are drawn again; a full change or a town of another size has every
    /// chunk drawn again.
    /// </summary>
    public void Refresh(Mirror mirror, MirrorChanges changes)
    {
        // A town whose land is not the size the layout was made for was replaced rather than edited.
        bool sized = _mirror == null || _slotOf.Length != mirror.TileCount;
        _mirror = mirror;

        if (changes.Full || sized)
        {
            // Kept trees are for the old land at every turn, so all are dropped.
            Array.Clear(_treeTiles);
            _layoutStale = true;
            foreach (var chunk in _chunks)
                chunk.Dirty = true;
            RememberLooks(mirror);
            QueueRedraw();
            return;
        }

        int dirty = DirtyCount();
        foreach (int corner in changes.Elevation)
        {
            // Elevation changes are corner indices on a grid one wider than the tiles, so the far
            // edge and row of corners are clamped onto the last tile. With a width of 64, corner
            // 259 is x 64, y 3, and goes to tile (63, 3).
            int x = Math.Min(corner % (mirror.Width + 1), mirror.Width - 1);
            int y = Math.Min(corner / (mirror.Width + 1), mirror.Height - 1);
            ForgetTrees(mirror, x, y);
            // A corner holds up the four tiles around it, so one more tile of reach is marked than
            // for a change to a single tile.
            MarkAround(mirror, mirror.Index(x, y), Reach + 1);
        }
        if (changes.Lot.Count > 0 || changes.Building.Count > 0)
            _layoutStale = true;
        foreach (var house in new[] { changes.Lot, changes.Building, changes.Built, changes.Vacant,
                     changes.Terrain, changes.Ground, changes.Resource, changes.Reserve,
                     changes.TreeKind, changes.TreeCap, changes.Trees, changes.Network, changes.Rail,
                     changes.Deck, changes.Path, changes.Powered, changes.Claim, changes.Sector,
                     changes.Burning, changes.Rubble })
            foreach (int i in house)
                MarkAround(mirror, i, Reach);

        // A lot or a building changing its looks can leave its place in the draw lists alone, so the two
        // lists are walked here to find the ones that did: only those tiles go back.
        if (changes.Lots || changes.Buildings)
            DiffLooks(mirror);

        // How many engines a fire station has home is in no change list, so it is compared here.
        DiffBays(mirror);

        // Chunks already dirty have a redraw pending, so one is queued only for newly dirty chunks
        // or a stale layout.
        if (DirtyCount() > dirty || _layoutStale)
            QueueRedraw();
    }

    /// <summary>Chunks waiting to be drawn.</summary>
    private int DirtyCount()
    {
        int n = 0;
        foreach (var chunk in _chunks)
            if (chunk.Dirty)
                n++;
        return n;
    }

    /// <summary>Marks the chunks carrying the tiles within <paramref name="reach"/> of a changed one.</summary>
    private void MarkAround(Mirror m, int i, int reach)
    {
        // Before a layout exists for a town of this size there is nothing to mark. The coming
        // layout draws every chunk anyway.
        if (_slotOf.Length != m.TileCount) return;

        int x = i % m.Width, y = i / m.Width;
        for (int dy = -reach; dy <= reach; dy++)
        for (int dx = -reach; dx <= reach; dx++)
        {
            if (!m.Map.InBounds(x + dx, y + dy)) continue;
            int chunk = _slotOf[m.Index(x + dx, y + dy)];
            if (chunk >= 0) _chunks[chunk].Dirty = true;
        }
    }

    /// <summary>
    /// Forgets the trees kept for the tiles around a changed corner, at every turn, since they stand on
    /// the ground the corner holds up.
    /// </summary>
    private void ForgetTrees(Mirror m, int x, int y)
    {
        foreach (var drawn in _treeTiles)
            if (drawn != null && drawn.Length == m.TileCount)
                for (int dy = -Reach; dy <= Reach; dy++)
                for (int dx = -Reach; dx <= Reach; dx++)
                    if (m.Map.InBounds(x + dx, y + dy))
                        drawn[m.Index(x + dx, y + dy)] = default;
    }

    /// <summary>How many engines a fire station has home, at most three; <c>null</c> for any other building.</summary>
    private static int? HomeAt(Mirror m, Building b)
    {
        if (!Fire.IsFire(b))
            return null;
        // At most three engines are shown, so counts past three leave the sprite as it is.
        return Math.Min(m.EnginesHome.GetValueOrDefault(b.Id), 3);
    }

    /// <summary>Marks the fire stations whose engines at home changed since they were drawn.</summary>
    private void DiffBays(Mirror m)
    {
        foreach (var b in m.Buildings)
        {
            if (HomeAt(m, b) is not { } home) continue;
            if (_bays.TryGetValue(b.Id, out int was) && was == home) continue;
            // A station seen for the first time is only remembered. Its own addition has already
            // marked its chunk through the change lists.
            if (_bays.ContainsKey(b.Id))
                MarkAround(m, m.Index(b.X, b.Y), 0);
            _bays[b.Id] = home;
        }
    }

    /// <summary>What a lot's sprite is chosen by.</summary>
    private static (Zone, HomeType, byte, LotPlacement) LookOf(Lot lot)
    {
        return (lot.Zone, lot.Type, lot.Variant, lot.Placement);
    }

    /// <summary>Remembers what every lot and building looks like now, to compare later changes with.</summary>
    private void RememberLooks(Mirror m)
    {
        _lotLooks.Clear();
        foreach (var lot in m.Lots.All)
            _lotLooks[lot.Id] = LookOf(lot);
        _buildingLooks.Clear();
        foreach (var b in m.Buildings)
            _buildingLooks[b.Id] = b with { };
        _bays.Clear();
        DiffBays(m);
    }

    /// <summary>
    /// Marks the lots and buildings whose looks changed since they were remembered, and forgets the
    /// ones that are gone.
    /// </summary>
    private void DiffLooks(Mirror m)
    {
        var standing = new HashSet<ushort>();
        foreach (var lot in m.Lots.All)
        {
            standing.Add(lot.Id);
            var now = LookOf(lot);
            if (!_lotLooks.TryGetValue(lot.Id, out var was) || was != now)
            {
                _lotLooks[lot.Id] = now;
                MarkAround(m, m.Index(lot.X, lot.Y), 0);
            }
        }
        // The keys are copied before removing, since a dictionary cannot be changed while its keys
        // are walked.
        foreach (ushort id in _lotLooks.Keys.Where(id => !standing.Contains(id)).ToList())
            _lotLooks.Remove(id);

        standing.Clear();
        foreach (var b in m.Buildings)
        {
            standing.Add(b.Id);
            // A building that was never remembered is marked as well as one whose looks changed.
            if (!_buildingLooks.TryGetValue(b.Id, out var was) || was != b)
            {
                _buildingLooks[b.Id] = b with { };
                MarkAround(m, m.Index(b.X, b.Y), 0);
            }
        }
        foreach (ushort id in _buildingLooks.Keys.Where(id => !standing.Contains(id)).ToList())
            _buildingLooks.Remove(id);
    }

    /// <summary>
    /// From full zoom in, the sprites are drawn with their pixels sharp; zoomed out, they are mipmapped
    /// so that they shrink without shimmering. The skaters are told the zoom as well.
    /// </summary>
    public void SetZoom(float zoom)
    {
        Skaters.SetZoom(zoom);
        // At zoom 1 and closer, sprites are drawn with nearest filtering.
        var filter = zoom >= SharpZoom ? TextureFilterEnum.Nearest : TextureFilterEnum.LinearWithMipmaps;
        Yards.TextureFilter = filter;
        TextureFilter = filter;
        foreach (var chunk in _chunks)
            SetFilter(chunk.Item);
    }

    /// <summary>Gives a chunk's canvas item the filter this node has.</summary>
    private void SetFilter(Rid item)
    {
        RenderingServer.CanvasItemSetDefaultTextureFilter(item, TextureFilter == TextureFilterEnum.Nearest
            ? RenderingServer.CanvasItemTextureFilter.Nearest
            : RenderingServer.CanvasItemTextureFilter.LinearWithMipmaps);
    }

    /// <summary>Turns the view: the wind, the layout and every chunk are done again for the new turn.</summary>
    public void SetTurn(int turn)
    {
        _iso = Iso.Turns[turn];
        SetWind();
        _layoutStale = true;
        foreach (var chunk in _chunks)
            chunk.Dirty = true;
        QueueRedraw();
    }

    /// <summary>
    /// Lays the tiles out over the chunks, back to front, so that drawing the chunks in order keeps the
    /// depth order. A lot or a building goes whole into one chunk, listed under the tile it is met at.
    /// </summary>
    private void Layout(Mirror m)
    {
        _layoutStale = false;
        int width = m.Width, height = m.Height;

        // Chunks ranked by the screen depth of their middles, back to front.
        int columns = (width + ChunkSize - 1) / ChunkSize, rows = (height + ChunkSize - 1) / ChunkSize;
        int count = columns * rows;
        bool resized = count != _chunks.Length;
        if (resized) MakeChunks(count);

        var middles = new Vector2[count];
        for (int i = 0; i < count; i++)
            middles[i] = _iso.Project(new Vector2(
                (i % columns + 0.5f) * ChunkSize, (i / columns + 0.5f) * ChunkSize));
        // This maps each chunk of the grid to its rank in the draw order, and so to its canvas
        // item.
        int[] slotOf = new int[count];
        int k = 0;
        // Chunks are ranked by screen Y of their middles, then by X for ties.
        foreach (int i in Enumerable.Range(0, count).OrderBy(i => middles[i].Y).ThenBy(i => middles[i].X))
            slotOf[i] = k++;

        // A tile goes into no earlier chunk than its neighbours behind it along either axis, whichever
        // way the map is turned.
        int across = _iso.Turn is 0 or 1 ? -1 : 1;
        int up = _iso.Turn is 0 or 3 ? -1 : 1;
        int[] layout = new int[m.TileCount];
        Array.Fill(layout, -1);
        foreach (var chunk in _chunks)
            chunk.Nodes.Clear();

        var span = new List<int>();
        var order = DepthOrder.BackToFront(m.Map, m.Lots, m.Buildings, _iso.Turn);
        var lots = m.Map.Lot.Raw;
        var buildings = m.Map.Building.Raw;
        foreach (int start in order)
        {
            if (lots[start] == 0 && buildings[start] == 0)
            {
                int x = start % width, y = start / width;
                int node = slotOf[y / ChunkSize * columns + x / ChunkSize];
                // The tile behind along each axis must already have its chunk, which the
                // back-to-front order gives. A tile can then never land in a chunk drawn before
                // one behind it, even across a chunk border. Where the neighbour is still -1, Max
                // leaves the tile's own chunk.
                if (y + up >= 0 && y + up < height) node = Math.Max(node, layout[start + up * width]);
                if (x + across >= 0 && x + across < width) node = Math.Max(node, layout[start + across]);
                layout[start] = node;
                _chunks[node].Nodes.Add(start);
                continue;
            }

            span.Clear();
            var home = m.LotAt(start);
            if (home != null)
                foreach (var t in home.Tiles())
                    span.Add(m.Index(t.X, t.Y));
            else
            {
                var building = m.BuildingAt(start);
                if (building != null)
                    for (int y = building.Y; y < building.Y + building.H; y++)
                    for (int x = building.X; x < building.X + building.W; x++)
                        span.Add(m.Index(x, y));
                else span.Add(start);
            }

            // The whole footprint takes the latest chunk any of its tiles calls for.
            int place = 0;
            foreach (int at in span)
            {
                int x = at % width, y = at / width;
                place = Math.Max(place, slotOf[y / ChunkSize * columns + x / ChunkSize]);
                if (m.Map.InBounds(x, y + up)) place = Math.Max(place, layout[m.Index(x, y + up)]);
                if (m.Map.InBounds(x + across, y)) place = Math.Max(place, layout[m.Index(x + across, y)]);
            }
            // A footprint never straddles chunks, and it is drawn once, from the tile it is first
            // met at.
            foreach (int at in span) layout[at] = place;
            _chunks[place].Nodes.Add(start);
        }

        // Chunks that gained or lost tiles are drawn again; a new set of chunks is drawn whole.
        if (!resized && _slotOf.Length == layout.Length)
        {
            for (int i = 0; i < layout.Length; i++)
                if (layout[i] != _slotOf[i])
                    _chunks[layout[i]].Dirty = _chunks[_slotOf[i]].Dirty = true;
        }
        else
            foreach (var chunk in _chunks)
                chunk.Dirty = true;
        _slotOf = layout;
    }

    /// <summary>
    /// One canvas item per chunk, parented to the chunk root and using its material, the rustle.
    /// </summary>
    private void MakeChunks(int count)
    {
        foreach (var chunk in _chunks)
            RenderingServer.FreeRid(chunk.Item);
        _chunks = new Chunk[count];

        var parent = _chunkRoot.GetCanvasItem();
        for (int i = 0; i < count; i++)
        {
            var item = RenderingServer.CanvasItemCreate();
            RenderingServer.CanvasItemSetParent(item, parent);
            // Chunks are laid out in depth order, so each one draws over the ones before it.
            RenderingServer.CanvasItemSetDrawIndex(item, i);
            RenderingServer.CanvasItemSetUseParentMaterial(item, true);
            SetFilter(item);
            _chunks[i] = new Chunk { Item = item };
        }
    }

    /// <summary>Which way the wind blows on the screen at the current turn.</summary>
    private void SetWind()
    {
        // The difference of two projected points gives the wind's direction on the screen at this
        // turn. The shader leans trees by the sign of its x.
        _rustle.SetShaderParameter("wind", (_iso.Project(SmokeLayer.Wind) - _iso.Project(Vector2.Zero)).Normalized());
    }

    /// <summary>
    /// Draws a tree as a quad whose colours tell the rustle it is a tree: red is how high above the foot
    /// its top corners stand, green its phase, taken from where it is drawn.
    /// </summary>
    private void DrawTree(DrawnTree tree)
    {
        var size = tree.Atlas.GetSize();
        // A tree taller than HeightScale sways as though it were HeightScale high.
        float height = Mathf.Clamp(tree.Base / HeightScale, 0f, 1f);
        // Ten bits of the position hash give a phase from 0 to 1, so neighbouring trees flutter
        // out of step.
        float phase = (TileAtlas.Hash((int)tree.To.Position.X, (int)tree.To.Position.Y) & 1023u) / 1023f;
        _corners[0] = tree.To.Position;
        _corners[1] = tree.To.Position + new Vector2(tree.To.Size.X, 0f);
        _corners[2] = tree.To.End;
        _corners[3] = tree.To.Position + new Vector2(0f, tree.To.Size.Y);
        _uvs[0] = tree.From.Position / size;
        _uvs[1] = (tree.From.Position + new Vector2(tree.From.Size.X, 0f)) / size;
        _uvs[2] = tree.From.End / size;
        _uvs[3] = (tree.From.Position + new Vector2(0f, tree.From.Size.Y)) / size;
        // A vertex alpha of 0.5 is what tells the rustle this is a tree. Red on the top corners is
        // the height above the foot as a share of HeightScale. The bottom corners carry 0, so the
        // foot never moves. A Base of 64 gives red 0.5, which the shader scales back to 64 pixels
        // of lean.
        _cornerColors[0] = _cornerColors[1] = new Color(height, phase, 1f, 0.5f);
        _cornerColors[2] = _cornerColors[3] = new Color(0f, phase, 1f, 0.5f);
        RenderingServer.CanvasItemAddPrimitive(_drawing.Item, _corners, _cornerColors, _uvs, tree.Atlas.GetRid());
    }

    private StructureArt Art()
    {
        return StructureArt.For(_iso.Turn);
    }

    /// <summary>Makes the art for every lot, tree and building of the town ahead of the first draw.</summary>
    public void Warm(Mirror m)
    {
        var art = Art();
        // The art for lots, trees and buildings is made on separate threads at once.
        Parallel.Invoke(
            () => LotArt.Shared.Prepare(CoveredLots(m), _iso.Turn),
            art.DrawTrees,
            () =>
            {
                foreach (var b in m.Buildings)
                    art.Building(b, m.Map, HomeAt(m, b));
            });
    }

    public override void _Draw()
    {
        var m = _mirror;
        if (m == null)
        {
            // With no town, every effect layer is emptied.
            Smoke.Show([], null, _iso);
            Skaters.Show([], null, _iso);
            Flames.Show([]);
            Marks.Show([]);
            Yards.Show([]);
            return;
        }
        // A hidden layer keeps its dirty chunks for when it is shown.
        if (!IsVisibleInTree())
            return;
        if (_layoutStale)
            Layout(m);

        // Only dirty chunks are drawn again. The others keep what their canvas items already hold.
        var dirty = _chunks.Where(c => c.Dirty).ToList();
        if (dirty.Count == 0)
            return;

        var lots = CoveredLots(m, dirty).ToList();
        // With art drawn ahead, missing art defers the draw rather than being made on this frame.
        if (DrawArtAhead && !ArtDrawn(lots))
            return;

        var art = Art();
        LotArt.Shared.Prepare(lots, _iso.Turn);
        foreach (var chunk in dirty)
            DrawChunk(m, art, chunk);

        _yards.Clear();
        _flames.Clear();
        _stacks.Clear();
        // Effects are gathered from every chunk, since clean chunks keep the lists from their last
        // draw.
        foreach (var chunk in _chunks)
        {
            _yards.AddRange(chunk.Yards);
            _flames.AddRange(chunk.Flames);
            _stacks.AddRange(chunk.Stacks);
        }
        Smoke.Show(_stacks, m, _iso);
        Skaters.Show(Skateparks(m), m, _iso);
        Flames.Show(_flames);
        Yards.Show([.. _yards]);
        ShowMarks();
    }

    /// <summary>
    /// Whether the art for these lots is ready; if not, it is made in the background and the layer
    /// redraws once it is done.
    /// </summary>
    private bool ArtDrawn(List<(Lot, LotState, Ground, SiteKind, int)> lots)
    {
        // A background pass still running holds the draw back, and its continuation queues the
        // redraw.
        if (_drawingArt is { IsCompleted: false })
            return false;
        // Clearing the task makes DrawingArt false again once it has finished.
        _drawingArt = null;

        int turn = _iso.Turn;
        if (!LotArt.Shared.Missing(lots, turn))
            return true;

        // The turn and the lot list are captured now, so a turn during the pass does not change
        // what it makes.
        _drawingArt = Task.Run(() => LotArt.Shared.Prepare(lots, turn));
        // The continuation runs off the main thread, so the redraw is deferred onto it.
        // IsInstanceValid covers the layer being freed while the art was made.
        _drawingArt.ContinueWith(_ => Callable.From(() =>
        {
            if (IsInstanceValid(this))
                QueueRedraw();
        }).CallDeferred());
        return false;
    }

    /// <summary>
    /// Draws a chunk's tiles in their order: a built lot's sprite, a building's sprite, or the land.
    /// </summary>
    private void DrawChunk(Mirror m, StructureArt art, Chunk chunk)
    {
        // A chunk's item and lists are rebuilt whole on every draw of it.
        chunk.Dirty = false;
        chunk.Pickable.Clear();
        chunk.Spots.Clear();
        chunk.Yards.Clear();
        chunk.Flames.Clear();
        chunk.Stacks.Clear();
        RenderingServer.CanvasItemClear(chunk.Item);

        // The helpers below draw into whichever chunk is set here.
        _drawing = chunk;
        foreach (int i in chunk.Nodes)
        {
            var lot = m.LotAt(i);
            if (lot != null)
            {
                int home = m.Index(lot.X, lot.Y);
                // Lots with Built below 1 draw nothing.
                if (m.Built[home] >= 1)
                {
                    var outline = lot.Placement.Outline();
                    // Tiles are 32 pixels on the flat map.
                    var flat = new Vector2((float)outline.CenterX, (float)outline.CenterY) * 32f;
                    var sprite = art.Lot(lot, StateAt(m, home), m.GroundUnder(lot), SiteAt(m, lot), LotArt.RoadCorners(m.Map, lot));
                    // A burning lot is tinted and gets flames over its roof instead of smoke from its vents.
                    bool onFire = m.Burning[home] != 0;
                    Place(sprite, flat, i, onFire ? Scorched : Colors.White);
                    if (onFire)
                        chunk.Flames.Add((OnGround(flat) + (Roof(sprite) ?? Vector2.Zero), Mathf.Sqrt(lot.Area) * 5f + 4f, lot.Id));
                    else if (sprite.Vents.Length > 0)
                        AddStacks(sprite, flat, home, TrafficPass.Room(m.Map, lot, m.Tuning), lot.Id);
                    AddMark(home, flat, sprite);
                }
            }
            else
            {
                var building = m.BuildingAt(i);
                if (building != null)
                {
                    var flat = (new Vector2(building.X, building.Y) + new Vector2(building.W, building.H) / 2f) * 32f;
                    var sprite = art.Building(building, m.Map, HomeAt(m, building));
                    Place(sprite, flat, i);
                    if (Zots.HasPin(building, m.Tuning))
                        AddMark(Zots.PlantTile(m.Map, building), flat, sprite);
                    if (sprite.Vents.Length > 0)
                        AddStacks(sprite, flat, m.Index(building.X, building.Y), building.Jobs, building.Id);
                }
                else
                    DrawLand(m, art, i);
            }
        }
    }

    /// <summary>
    /// The skateparks drawn, each with what is drawn over it, so that its skaters pass behind that.
    /// </summary>
    private List<SkaterLayer.Park> Skateparks(Mirror m)
    {
        var parks = new List<SkaterLayer.Park>();
        // Sprites come in draw order, so any listed after a park draw over it.
        var drawn = _chunks.SelectMany(c => c.Pickable).ToList();
        for (int k = 0; k < drawn.Count; k++)
        {
            var (rect, _, tile) = drawn[k];
            var park = m.BuildingAt(tile);
            if (park == null || park.Kind != BuildingKind.Skatepark)
                continue;
            // Only later sprites whose rectangles overlap the park are passed, for skaters to go
            // behind.
            var over = drawn.Skip(k + 1)
                .Where(d => d.Item1.Intersects(rect))
                .Select(d => (d.Item1, d.Item2.Image))
                .ToArray();
            var at = (new Vector2(park.X, park.Y) + new Vector2(park.W, park.H) / 2f) * 32f;
            parks.Add(new SkaterLayer.Park(at, park.Facing, park.Id, over));
        }
        return parks;
    }

    /// <summary>Shows the marks at the spots drawn for them and at the land pins.</summary>
    private void ShowMarks()
    {
        _marks.Clear();
        var m = _mirror;
        if (m != null)
        {
            foreach (var chunk in _chunks)
                foreach (var (tile, at) in chunk.Spots)
                    if (tile < Field.Length && Field[tile] != 0)
                        _marks.Add((at, Field[tile]));
            foreach (int pin in LandPins)
                _marks.Add((OnGround(MapView.TileCenter(pin, m.Width)), Field[pin]));
        }
        Marks.Show(_marks);
    }

    /// <summary>Smoke from each of a sprite's vents.</summary>
    private void AddStacks(StructureSprite sprite, Vector2 anchor, int commuteAt, int jobs, int seed)
    {
        var ground = OnGround(anchor);
        var stacks = _drawing.Stacks;
        foreach (var vent in sprite.Vents)
            stacks.Add(new SmokeLayer.Stack(ground + vent.At, vent.Radius, commuteAt, jobs, seed * 7 + stacks.Count));
    }

    /// <summary>
    /// A tile with nothing built on it: a bridge deck, or the edges of the site claiming it, cut timber,
    /// trees, spoil at the rim of a pit, rubble and a rail crossing's gates.
    /// </summary>
    private void DrawLand(Mirror m, StructureArt art, int i)
    {
        int x = i % m.Width, y = i / m.Width;
        var center = (new Vector2(x, y) + new Vector2(0.5f, 0.5f)) * 32f;
        if (Bridges.IsDeck(m.Map, i))
        {
            DrawDeck(m, art, i, center);
            return;
        }

        ushort claim = m.Map.Claim[i];
        var site = claim != 0 && m.Lots.TryGet(claim, out var owner) ? owner : null;
        var kind = site != null ? SiteAt(m, site) : default;
        int edges = site == null ? 0 : SiteLooks.Edges(m.Map, i);
        // BackSides holds one mask per turn of the sides lying behind a tile.
        int back = BackSides[_iso.Turn];

        // The edges behind what stands on the tile first, the ones in front of it last.
        DrawEdges(art, kind, center, edges & back);
        var forest = SiteLooks.Forest(m.Map, i);
        var cut = art.CutTimber(x, y, forest);
        if (cut != null)
            DrawOn(cut, center);
        if (forest is not ForestLook.None)
            foreach (var tree in TreesOn(m, art, i, forest))
                DrawTree(tree);
        // Spoil goes only on the rim, depth 1, and on one rim tile in SpoilEvery by hash.
        if (SiteLooks.PitDepth(m.Map, x, y) == 1 && TileAtlas.Hash(x, y) % SpoilEvery == 0)
            DrawOn(art.Spoil((x + y) % SpoilSprites), center);
        if (m.Map.Rubble[i] != 0)
            DrawOn(art.Spoil((int)(TileAtlas.Hash(x, y) % SpoilSprites)), center, Charred);
        DrawEdges(art, kind, center, edges & ~back);
        if (Rails.IsCrossing(m.Map, i))
            DrawOn(art.Gates(RailLayer.KeyOf(m.Map, x, y, false, null)), center);
    }

    /// <summary>A bridge deck: what holds it up goes with the yards, its railings on the tile.</summary>
    private void DrawDeck(Mirror m, StructureArt art, int i, Vector2 center)
    {
        int x = i % m.Width, y = i / m.Width;
        var corners = Slopes.CornerLevels(m.Map, x, y);
        // The deck level times four is set against the sum of the four corner levels, which
        // compares it with their average. Level 3 over corners 2, 2, 3 and 3 gives 12 - 10 = 2.
        // Below the ground it is held at 0.
        int clearance = Bridges.Level(m.Map, i) * 4 - (corners.Item1 + corners.Item2 + corners.Item3 + corners.Item4);
        bool water = m.Map.Terrain[i] != 0;
        int axis = Bridges.Axis(m.Map, x, y);
        clearance = Math.Max(clearance, 0);
        var under = art.DeckUnder(axis, clearance, water);
        _drawing.Yards.Add((under.Texture, (OnGround(center) + under.Offset).Round()));
        DrawOn(art.DeckRailings(axis, clearance), center);
    }

    /// <summary>What a tile's trees are drawn from, so kept trees are drawn again only when it changes.</summary>
    private static int TreeKey(Mirror m, int i, ForestLook look)
    {
        // Kind, cap, count and look each take their own byte, from bit 0 upwards. Any change in
        // one of them gives a new key and has the tile's trees made again.
        return m.Map.TreeKind[i] | m.Map.TreeCap[i] << 8 | m.Map.Trees[i] << 16 | (int)look << 24;
    }

    /// <summary>The trees on a tile, back to front, kept per turn until the tile's trees change.</summary>
    private DrawnTree[] TreesOn(Mirror m, StructureArt art, int i, ForestLook look)
    {
        var kept = _treeTiles[_iso.Turn];
        // The cache for this turn is made anew when it is missing or sized for other land.
        if (kept == null || kept.Length != m.Map.Width * m.Map.Height)
            _treeTiles[_iso.Turn] = kept = new TreeTile[m.Map.Width * m.Map.Height];

        int key = TreeKey(m, i, look);
        var trees = kept[i].Trees;
        // Null trees are a tile forgotten by ForgetTrees or never drawn.
        if (trees != null && kept[i].Key == key)
            return trees;

        TreeModels.On(m.Map, i, _trees);
        var down = _iso.Project(Vector2.Down) - _iso.Project(Vector2.Zero);
        var right = _iso.Project(Vector2.Right) - _iso.Project(Vector2.Zero);
        // The trees are sorted by how far down the screen each one's offset projects, so those
        // further back draw first at every turn.
        _trees.Sort((a, b) => (a.At.X * right.Y + a.At.Y * down.Y).CompareTo(b.At.X * right.Y + b.At.Y * down.Y));

        var drawn = new DrawnTree[_trees.Count];
        for (int k = 0; k < drawn.Length; k++)
        {
            var standing = _trees[k];
            var sprite = art.Tree(standing.Species, standing.Size, standing.Variant);
            // Rounded to whole pixels so sprites stay sharp.
            var at = (OnGround(new Vector2(standing.At.X, standing.At.Y)) + sprite.Offset).Round();
            // Base is how far the sprite reaches above its foot, taken from its offset.
            drawn[k] = new DrawnTree(sprite.Atlas, new Rect2(at, sprite.Region.Size), sprite.Region, -sprite.Offset.Y);
        }
        kept[i] = new TreeTile(key, drawn);
        return drawn;
    }

    /// <summary>A site's edges on the given sides of a tile, one bit per side.</summary>
    private void DrawEdges(StructureArt art, SiteKind kind, Vector2 center, int sides)
    {
        // Bit 1 is -y, 2 is +x, 4 is +y and 8 is -x. Each edge is drawn EdgeOut pixels out from
        // the middle, just short of the tile's half width of 16.
        if ((sides & 1) != 0)
            DrawOn(art.ClaimEdge(kind, true), center + new Vector2(0f, -EdgeOut));
        if ((sides & 2) != 0)
            DrawOn(art.ClaimEdge(kind, false), center + new Vector2(EdgeOut, 0f));
        if ((sides & 4) != 0)
            DrawOn(art.ClaimEdge(kind, true), center + new Vector2(0f, EdgeOut));
        if ((sides & 8) != 0)
            DrawOn(art.ClaimEdge(kind, false), center + new Vector2(-EdgeOut, 0f));
    }

    /// <summary>A sprite drawn on the ground at a flat position, not to be picked.</summary>
    private void DrawOn(StructureSprite sprite, Vector2 flat, Color? tint = null)
    {
        Add(sprite.Texture, (OnGround(flat) + sprite.Offset).Round(), tint ?? Colors.White);
    }

    private void Add(Texture2D texture, Vector2 at, Color tint)
    {
        RenderingServer.CanvasItemAddTextureRect(_drawing.Item, new Rect2(at, texture.GetSize()), texture.GetRid(), false, tint, false);
    }

    /// <summary>Where a tile's mark is shown: over the sprite's roof.</summary>
    private void AddMark(int tile, Vector2 anchor, StructureSprite sprite)
    {
        // A sprite with nothing opaque has its mark on the ground at its anchor.
        _drawing.Spots.Add((tile, OnGround(anchor) + (Roof(sprite) ?? Vector2.Zero)));
    }

    /// <summary>
    /// The opaque pixel of a sprite deepest inside its outline, lifted a little, as an offset from where
    /// the sprite is anchored; <c>null</c> for a sprite with nothing opaque.
    /// </summary>
    private static Vector2? Roof(StructureSprite sprite)
    {
        if (RoofOf.TryGetValue(sprite, out var known))
            return known;

        var image = sprite.Image;
        int width = image.GetWidth(), height = image.GetHeight();
        byte[] data = image.GetData();
        int[] depth = new int[width * height];

        // How far each opaque pixel is from the outline, from above and the left first...
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            int p = y * width + x;
            // The fourth byte of each pixel is read as its alpha, so the image data is taken as
            // four bytes a pixel.
            if (data[p * 4 + 3] == 0) continue;
            int left = x > 0 ? depth[p - 1] : 0;
            int above = y > 0 ? depth[p - width] : 0;
            // Forward pass of a two-pass distance. Each opaque pixel is one more than the nearer
            // of its left and upper neighbours, and the image border counts as 0. A solid row of
            // five reads 1,2,3,4,5 after this pass.
            depth[p] = Math.Min(left, above) + 1;
        }

        // ...then from below and the right, keeping the deepest.
        int best = -1, deepest = 0;
        for (int y = height - 1; y >= 0; y--)
        for (int x = width - 1; x >= 0; x--)
        {
            int p = y * width + x;
            if (depth[p] == 0) continue;
            int right = x < width - 1 ? depth[p + 1] : 0;
            int below = y < height - 1 ? depth[p + width] : 0;
            // The backward pass takes the lesser of the two, so the row of five becomes 1,2,3,2,1
            // and its middle pixel is deepest.
            depth[p] = Math.Min(depth[p], Math.Min(right, below) + 1);
            // With >=, a tie goes to the pixel met last in this reverse scan, that is, the one
            // nearest the top left.
            if (depth[p] >= deepest)
            {
                deepest = depth[p];
                best = p;
            }
        }

        // The offset is counted from where the sprite is anchored, as Place and DrawOn use it. It
        // is lifted RoofLift pixels so the mark sits just above the roof.
        Vector2? roof = best >= 0
            ? new Vector2(best % width, best / width) + sprite.Offset - new Vector2(0f, RoofLift)
            : null;
        RoofOf[sprite] = roof;
        return roof;
    }

    public static LotState StateAt(Mirror m, int corner)
    {
        // 0 is in use, 255 under construction, and anything else vacant.
        return m.Vacant[corner] switch
        {
            0 => LotState.InUse,
            255 => LotState.Building,
            _ => LotState.Vacant,
        };
    }

    private static SiteKind SiteAt(Mirror m, Lot lot)
    {
        if (lot.Zone != Zone.Site)
            return default;
        return Sites.KindOf(Sites.SectorOf(m.Map, lot));
    }

    /// <summary>Every built lot of the town, with what its art is made from.</summary>
    private static IEnumerable<(Lot, LotState, Ground, SiteKind, int)> CoveredLots(Mirror m)
    {
        return m.Lots.All.SelectMany(lot => Covered(m, lot));
    }

    /// <summary>The built lots in the given chunks, with what their art is made from.</summary>
    private static IEnumerable<(Lot, LotState, Ground, SiteKind, int)> CoveredLots(Mirror m, IEnumerable<Chunk> chunks)
    {
        return chunks.SelectMany(c => c.Nodes)
            .SelectMany(i => m.LotAt(i) is { } lot ? Covered(m, lot) : []);
    }

    private static IEnumerable<(Lot, LotState, Ground, SiteKind, int)> Covered(Mirror m, Lot lot)
    {
        int home = m.Index(lot.X, lot.Y);
        // The same Built test as DrawChunk, so only lots that will be drawn have art made.
        if (m.Built[home] >= 1)
            yield return (lot, StateAt(m, home), m.GroundUnder(lot), SiteAt(m, lot), LotArt.RoadCorners(m.Map, lot));
    }

    /// <summary>A sprite drawn on the ground at a flat position, pickable as the given tile, with its yard.</summary>
    private void Place(StructureSprite sprite, Vector2 flat, int tile, Color? tint = null)
    {
        var at = (OnGround(flat) + sprite.Offset).Round();
        Add(sprite.Texture, at, tint ?? Colors.White);
        // The pick rectangle is the image's size, so any point inside it is a pixel of the image.
        _drawing.Pickable.Add((new Rect2(at, sprite.Image.GetSize()), sprite, tile));
        if (sprite.Yard is { } yard)
            _drawing.Yards.Add((yard.Texture, (OnGround(flat) + yard.Offset).Round()));
    }

    private Vector2 OnGround(Vector2 flat)
    {
        // The ground lift moves the point up the screen.
        return _iso.Project(flat) - new Vector2(0f, Heights.Lift(flat, false));
    }

    /// <summary>The tile of the front-most drawn sprite with an opaque pixel under the point, or <c>null</c>.</summary>
    public int? Pick(Vector2 point)
    {
        // Chunks and their sprites are walked in reverse draw order, so the front-most hit is
        // found first.
        for (int c = _chunks.Length - 1; c >= 0; c--)
        {
            var pick = _chunks[c].Pickable;
            for (int i = pick.Count - 1; i >= 0; i--)
            {
                var (rect, sprite, at) = pick[i];
                if (!rect.HasPoint(point)) continue;
                // The point is made local to the sprite, which is in range because the rectangle
                // has the image's size.
                var pixel = (Vector2I)(point - rect.Position);
                if (sprite.Image.GetPixelv(pixel).A <= 0) continue;   // the shadow margin is not the building
                return at;
            }
        }
        return null;
    }

    private sealed class Chunk
    {
        public Rid Item;
        /// <summary>
        /// New chunks start dirty, so they are drawn on the first redraw.
        /// </summary>
        public bool Dirty = true;
        public readonly List<int> Nodes = [];
        public readonly List<(Rect2, StructureSprite, int)> Pickable = [];
        public readonly List<(int, Vector2)> Spots = [];
        public readonly List<(Texture2D, Vector2)> Yards = [];
        public readonly List<(Vector2, float, int)> Flames = [];
        public readonly List<SmokeLayer.Stack> Stacks = [];
    }

    private readonly record struct TreeTile(int Key, DrawnTree[] Trees);

    private readonly record struct DrawnTree(Texture2D Atlas, Rect2 To, Rect2 From, float Base);
}
