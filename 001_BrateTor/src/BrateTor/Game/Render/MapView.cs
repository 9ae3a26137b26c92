using System;
using System.Collections.Generic;
using Godot;
using BrateTor.Game.Host;
using System.Linq;
using BrateTor.Sim;


namespace BrateTor.Game.Render;

/// <summary>
/// Draws the world from a <see cref="Mirror"/>: the whole of it when one arrives whole,
/// and afterwards only the tiles it reports as changed.
/// </summary>
public partial class MapView : Node2D
{
    const double BlinkPeriod = 0.5;

    const int QuadrantSize = 64;

    /// <summary>Draw each tile's zot over the world.</summary>
    public bool ZotsShown { get; init; } = true;

    /// <summary>Height above the ground at every pixel: the ground, the roads laid on it — power lines too — and the buildings on that.</summary>
    readonly HeightField _heights = new();
    GroundBlend _blend;
    SkirtLayer _skirt;
    Node2D _ground;
    YardLayer _yards;
    Node2D _networks;
    Node2D _above;
    ZoneEdges _zoneEdges;
    StructureLayer _structures;
    GhostLayer _ghost;
    TrafficLayer _traffic;
    TrainLayer _trains;
    EngineLayer _fireEngines;
    WalkerLayer _walkers;
    TileMapLayer _terrain, _zones, _zoneArrows;
    LotLayer _lots;
    TileMapLayer _roads;
    DeckLayer _decks;
    DiagonalRoadLayer _diagonalWalks;
    /// <summary>A diagonal road, drawn its own width.</summary>
    DiagonalRoadLayer _diagonalRoads;
    PathLayer _paths;
    PathLayer _crosswalks;
    RailLayer _rails;
    StubEnds _stubEnds;
    TileMapLayer _powerLines;
    DragGhost _dragGhost;
    Node2D _buildings, _parks;
    readonly Dictionary<ushort, (Building Building, Control Node)> _buildingNodes = [];
    /// <summary>The zots shown over the flat view. Visible only when <see cref="Mode"/> is <see cref="MapViewMode.TopDown"/>.</summary>
    ZotLayer _flatZots;
    RoadOutLines _roadOut;
    Mirror _mirror;
    /// <summary>One code per tile; recomputed only when something it reads changed.</summary>
    Zot[] _zots = [];
    List<int> _landPins = [];

    public GridLayer Grid { get; private set; }

    public OverlayLayer Overlay { get; private set; }

    public RouteLayer Routes { get; private set; }

    public ToolPreview ToolPreview { get; private set; }

    /// <summary>Where each border road's travellers appear, quiet unless its overlay is showing.</summary>
    public BorderSpots BorderSpots { get; private set; }

    /// <summary>Where each site truck waits, quiet unless its overlay is showing.</summary>
    public SiteFronts SiteFronts { get; private set; }

    /// <summary>How the map is displayed.</summary>
    public MapViewMode Mode { get; private set; }

    /// <summary>The compass direction showing at the bottom of the screen — an index into <see cref="Iso.Turns"/>.</summary>
    public int Turn { get; private set; }

    /// <summary>The whole map's bounds in flat pixels; empty before a mirror arrives.</summary>
    public Rect2 FlatBounds =>
        _mirror is { } m ? new Rect2(Vector2.Zero, new Vector2(m.Width, m.Height) * 32f) : default;

    /// <summary>A flat point as this node draws it, turned with the ground.</summary>
    public Vector2 ToView(Vector2 flat) => _ground.Transform * flat;

    /// <summary>A flat point on the screen, raised by the ground's height there.</summary>
    public Vector2 ToScreen(Vector2 flat) =>
        GetGlobalTransformWithCanvas() * (ToView(flat) - new Vector2(0f, _heights.Lift(flat)));

    /// <summary>A view point back on the unturned ground.</summary>
    public Vector2 ToFlat(Vector2 view) => _ground.Transform.AffineInverse() * view;

    public Vector2 GroundAt(Vector2 view) => _heights.GroundAt(view);

    public override void _Ready()
    {
        // Children draw in the order they are added, later over earlier. The AddChild calls below
        // therefore set the draw order, and moving one moves its layer in front of or behind the
        // others.
        var set = TileAtlas.Build();

        // The cliff that tucks the lit surface back under its own footprint: added before
        // the surface so it draws wherever it pokes out from behind.
        _skirt = new SkirtLayer { Name = "Skirt", Heights = _heights };
        AddChild(_skirt);

        _ground = AddGroup("Ground");
        _terrain = AddLayer(_ground, "TerrainLayer", set);
        _blend = new GroundBlend(_heights);
        _blend.SetAtlas(set);
        _terrain.Material = _blend.Material;
        _zones = AddLayer(_ground, "ZoneLayer", set);
        _zones.Material = _heights.Terrain;
        _zoneArrows = AddLayer(_ground, "ZoneArrowLayer", set);
        _zoneArrows.Material = _heights.Terrain;

        // A level of its own between the ground and the roads that run on it: a lot's kerb
        // strip stays in front of the tiles either side, and an offset building stands over
        // its lot without standing over the road beside it. Nests under Ground so the
        // isometric turn carries it too.
        _lots = new LotLayer { Name = "Lots", Material = _heights.Ground };
        _ground.AddChild(_lots);

        // Off the tilted ground: each preset draws its scenery on itself, here.
        _yards = new YardLayer { Name = "Yards" };
        AddChild(_yards);

        // Parks and other places, off the turned ground.
        _parks = new() { Name = "Parks" };
        AddChild(_parks);

        _networks = AddGroup("Networks");

        // The deck paints first, so the diagonal that crosses it and the asphalt above it
        // both draw their own surface.
        _decks = new DeckLayer { Name = "Decks", Material = _heights.Surface };
        _networks.AddChild(_decks);

        // Shortcuts before diagonal roads, both between the deck and the asphalt: a pedestrian
        // corner cut drawn over a tile's own diagonal road would split it in two where they overlap.
        _paths = new PathLayer { Name = "Paths", Material = _heights.Surface };
        _networks.AddChild(_paths);
        _diagonalWalks = new DiagonalRoadLayer { Name = "DiagonalWalks", Material = _heights.Surface, Walks = true };
        _networks.AddChild(_diagonalWalks);

        // The road tiles: streets, dirt tracks and roads, one per cell.
        _roads = AddLayer(_networks, "NetworkLayer", set);
        _roads.Material = _heights.SurfaceShaded;

        // Diagonal roads after their walks, over the road tiles.
        _diagonalRoads = new DiagonalRoadLayer { Name = "DiagonalRoads", Material = _heights.Surface };
        _networks.AddChild(_diagonalRoads);

        // Crosswalks over the roads they cross.
        _crosswalks = new PathLayer { Name = "Crosswalks", Material = _heights.Surface, Crosswalks = true };
        _networks.AddChild(_crosswalks);

        // Rails and stub ends under the power lines.
        _rails = new RailLayer { Name = "Rails", Material = _heights.Surface };
        _networks.AddChild(_rails);
        _stubEnds = new StubEnds { Name = "StubEnds", Material = _heights.Surface };
        _networks.AddChild(_stubEnds);

        _powerLines = AddLayer(_networks, "PowerLineLayer", set);
        _powerLines.Material = _heights.Surface;

        Grid = new GridLayer { Name = "Grid" };
        _networks.AddChild(Grid);
        _heights.Bind((ShaderMaterial)Grid.Material);

        // Walkers and traffic draw before the buildings, the walkers' front half after the traffic.
        _walkers = new WalkerLayer { Name = "Walkers", Heights = _heights };
        AddChild(_walkers);

        _traffic = new TrafficLayer { Name = "Traffic", Heights = _heights };
        AddChild(_traffic);
        // The walkers' front half is added after the traffic, so it draws over the traffic while
        // the walkers' back half draws under it.
        AddChild(_walkers.Front);

        // Drawn under the buildings rather than over them.
        _trains = new TrainLayer { Name = "Trains", Heights = _heights };
        AddChild(_trains);

        // Fire engines draw before the structures; their front half draws after the buildings.
        _fireEngines = new EngineLayer { Name = "FireEngines", Heights = _heights };
        AddChild(_fireEngines);

        // Traffic and walkers use the train layer's own test, so all three agree on what counts as
        // closed.
        _traffic.Closed = _trains.IsClosed;
        _walkers.Closed = _trains.IsClosed;

        _structures = new StructureLayer { Name = "Structures", Heights = _heights, Yards = _yards };
        AddChild(_structures);

        // The top-down footprints.
        _buildings = new() { Name = "Buildings" };
        AddChild(_buildings);
        AddChild(_fireEngines.Front);
        // An engine finds a lot's fire through the structure layer.
        _fireEngines.FlameAt = lot => _structures.Flames?.At(lot);

        // Drawn after the buildings, turned with the ground.
        _above = AddGroup("Above");

        // Lifts each vertex by the height field at its flat position, so the overlay lies
        // on the ground in both views.
        var lift = new ShaderMaterial
        {
            Shader = new Shader
            {
                Code = """
                shader_type canvas_item;
                uniform sampler2D heights : filter_linear, repeat_disable;
                uniform vec2 corners = vec2(2.0);
                uniform vec2 inv_x = vec2(1.0, 0.0);    // world to flat, by column
                uniform vec2 inv_y = vec2(0.0, 1.0);
                uniform float step_px = 0.0;
                uniform float height_tile = 32.0;

                varying vec2 flat_pos;

                float height_at(vec2 p) {
                    return textureLod(heights, (p / height_tile + 0.5) / corners, 0.0).r;
                }
                uniform bool outline = false;
                uniform float outline_px = 3.0;
                uniform float outline_alpha = 0.9;

                void vertex() {
                vec2 world = (MODEL_MATRIX * vec4(VERTEX, 0.0, 1.0)).xy;
                flat_pos = inv_x * world.x + inv_y * world.y;
                VERTEX += inverse(mat2(MODEL_MATRIX[0].xy, MODEL_MATRIX[1].xy)) * vec2(0.0, -height_at(flat_pos) * step_px);
                }

                bool differs(sampler2D tex, vec3 c, ivec2 t, ivec2 size) {
                    // Past the map's edge counts as the same, so a patch there stays open.
                    if (t.x < 0 || t.y < 0 || t.x >= size.x || t.y >= size.y)
                        return false;
                    vec4 o = texelFetch(tex, t, 0);
                    return o.a == 0.0 || distance(o.rgb, c) > 0.02;
                }

                void fragment() {
                    if (outline) {
                        ivec2 size = textureSize(TEXTURE, 0);
                        vec2 tc = UV * vec2(size);
                        ivec2 t = clamp(ivec2(floor(tc)), ivec2(0), size - 1);
                        vec4 c = texelFetch(TEXTURE, t, 0);
                        if (c.a > 0.0 && c.a < 0.99) {
                            vec2 f = tc - vec2(t);
                            // A width in screen pixels, but never more than a third of the tile.
                            vec2 w = min(outline_px * fwidth(tc), vec2(0.33));
                            bool l = f.x < w.x, r = f.x > 1.0 - w.x, u = f.y < w.y, d = f.y > 1.0 - w.y;
                            bool on = (l && differs(TEXTURE, c.rgb, t + ivec2(-1, 0), size))
                                || (r && differs(TEXTURE, c.rgb, t + ivec2(1, 0), size))
                                || (u && differs(TEXTURE, c.rgb, t + ivec2(0, -1), size))
                                || (d && differs(TEXTURE, c.rgb, t + ivec2(0, 1), size))
                                || (l && u && differs(TEXTURE, c.rgb, t + ivec2(-1, -1), size))
                                || (r && u && differs(TEXTURE, c.rgb, t + ivec2(1, -1), size))
                                || (l && d && differs(TEXTURE, c.rgb, t + ivec2(-1, 1), size))
                                || (r && d && differs(TEXTURE, c.rgb, t + ivec2(1, 1), size));
                            COLOR = on ? vec4(c.rgb, outline_alpha) : vec4(0.0);
                        }
                    }
                }
                """
            }
        };
        _heights.Bind(lift);

        // With outline off, the shader leaves each pixel's colour as it was drawn. With outline
        // on, only texels whose alpha is above 0 and below 0.99 are drawn, as a band at most a
        // third of a texel wide. The band appears only along sides where the neighbouring texel is
        // empty or its colour is more than 0.02 away.
        Overlay = new()
        {
            Name = "Overlay",
            Material = lift,
        };
        _above.AddChild(Overlay);

        // Each land use's edge, a stripe pushed up so it separates two of them that
        // sit at the same height — above the grid it would hide under, below the selection
        // that replaces both.
        _zoneEdges = new() { Name = "ZoneEdges", Material = _heights.Surface };
        _above.AddChild(_zoneEdges);

        // Hidden until the road access overlay shows it.
        _roadOut = new()
        {
            Name = "RoadOut",
            Material = _heights.Surface,
            Visible = false,
        };
        _above.AddChild(_roadOut);

        // The topography overlay wants the plain ground, and road access its outlines.
        Overlay.ModeChanged = mode =>
        {
            _blend.SetPlain(mode == Render.Overlay.Topography);
            _roadOut.Show(mode == Render.Overlay.RoadAccess);
        };

        Routes = new()
        {
            Name = "Routes",
            Material = _heights.Surface,
        };
        _above.AddChild(Routes);

        BorderSpots = new()
        {
            Name = "BorderSpots",
            Material = _heights.Surface,
            Visible = false,
        };
        _above.AddChild(BorderSpots);

        SiteFronts = new()
        {
            Name = "SiteFronts",
            Material = _heights.Surface,
            Visible = false,
        };
        _above.AddChild(SiteFronts);

        _ghost = new GhostLayer { Name = "Ghost", Heights = _heights };
        _dragGhost = new()
        {
            Name = "DragGhost",
            Heights = _heights,
            TileSet = set,
            RealTiles = _roads,
            RealWalks = _diagonalWalks,
            RealAsphalt = _diagonalRoads,
            RealRails = _rails,
            RealPaths = _paths,
            RealCrosswalks = _crosswalks,
            Restore = SetNetwork,
        };
        ToolPreview = new()
        {
            Name = "ToolPreview",
            Material = _heights.Surface,
            Heights = _heights,
            Ghost = _ghost,
            DragGhost = _dragGhost,
        };
        _above.AddChild(ToolPreview);
        _above.AddChild(_dragGhost);
        _flatZots = new ZotLayer { Name = "FlatZots" };
        _above.AddChild(_flatZots);

        // Stays in world space above all of it, so the turned ground never carries the ghost with it — see GhostLayer.
        AddChild(_ghost);

        // Runs after every layer exists, because ApplyMode sets properties on nearly all of them.
        ApplyMode();
    }

    public override void _Process(double delta)
    {
        // Whole half-seconds since start decide the blink. At 1250 ms, 1250 / 500 = 2 (even), so
        // the marks are shown; at 1600 ms it is 3, so they are hidden.
        bool show = ZotsShown && (long)(Time.GetTicksMsec() / (BlinkPeriod * 1000)) % 2 == 0;
        _flatZots.Visible = show && Mode == MapViewMode.TopDown;
        _structures.Marks.Visible = show;
    }

    /// <summary>Built plants' meshes, shaders' first compiles and the art's source reads — all of which would otherwise happen on the frame the saved map lands.</summary>
    public void Warm(Mirror m)
    {
        _structures.Warm(m);
        _rails.Warm(m);
    }

    public SkaterLayer Skaters => _structures.Skaters;

    public bool DrawArtAhead
    {
        set => _structures.DrawArtAhead = value;
    }

    /// <summary>Whether the structure layer is drawing its art this tick.</summary>
    public bool DrawingArt => _structures.DrawingArt;

    public void HideZot(Zot zot) => _flatZots.HiddenZot = _structures.Marks.HiddenZot = zot;

    /// <summary>Which cell a flat (unturned) point lies over.</summary>
    public Vector2I TileAt(Vector2 flat) => _terrain.LocalToMap(flat);

    /// <summary>Which cell a press on model pixels is of — a cell's plant's mesh where one stands under the cursor, its own cell otherwise.</summary>
    public Vector2I PickAt(Vector2 flat)
    {
        // The index the structure layer returns is split by the map width; i = 205 on a width of
        // 100 gives cell (5, 2). The point passed in is the view point raised by the height there,
        // as ToScreen does before the canvas transform.
        if (Mode == MapViewMode.Isometric && _mirror is { } m && _structures.Pick(ToView(flat) - new Vector2(0f, _heights.Lift(flat))) is int i)
            return new Vector2I(i % m.Width, i / m.Width);
        return TileAt(flat);
    }

    public void SetMode(MapViewMode mode)
    {
        Mode = mode;
        ApplyMode();

        if (_mirror is { } m)
        {
            // Cells are redrawn because the terrain tile depends on the mode. SyncBuildings also
            // only makes footprints in a top-down view, so the buildings have to be rebuilt for
            // the new mode.
            RedrawAll();
            _blend.Flush();
        }

        // Does nothing unless the view is top-down and the zots match the map's size.
        ShowFlatZots();
    }

    public void SetTurn(int turn)
    {
        // PosMod keeps the turn inside Iso.Turns even for negative input. With four turns, -1
        // gives 3 and 4 gives 0.
        Turn = Mathf.PosMod(turn, Iso.Turns.Length);
        ApplyMode();
        _structures.SetTurn(Turn);
        _skirt.SetTurn(Turn);

        // The buildings are rebuilt for the new turn.
        if (_mirror is not null) RebuildBuildings();
    }

    /// <summary>The ground plane's rotation for this view and turn, and what that demands of everything drawn over it.</summary>
    void ApplyMode()
    {
        bool iso = Mode == MapViewMode.Isometric;

        // All three groups take the same transform, the identity in a top-down view.
        _ground.Transform = _networks.Transform = _above.Transform
            = iso ? Iso.Turns[Turn].Ground : Transform2D.Identity;

        _lots.BuildingsShown = !iso;
        _rails.Gates = !iso;
        _structures.Visible = iso;
        _ghost.SetView(iso, Turn);
        _yards.Visible = iso;
        _skirt.Visible = iso;
        _heights.SetView(_ground.Transform, iso);

        _traffic.View = _ground.Transform;
        _traffic.Raised = iso;
        // Each moving layer is reset after its view changes, so it can't keep positions worked out
        // under the old transform.
        _traffic.Reset();
        _trains.View = _ground.Transform;
        _trains.Raised = iso;
        _trains.Reset();
        _fireEngines.View = _ground.Transform;
        _fireEngines.Raised = iso;
        _fireEngines.Reset();
        _walkers.View = _ground.Transform;
        _walkers.Raised = iso;
        _walkers.Reset();
    }

    /// <summary>Feeds the structure layer and the moving layers the camera's zoom — see <see cref="StructureLayer.SetZoom"/>.</summary>
    public void SetZoom(float zoom)
    {
        _structures.SetZoom(zoom);
        _ghost.SetZoom(zoom);
        _traffic.SetZoom(zoom);
        _trains.SetZoom(zoom);
        _fireEngines.SetZoom(zoom);
        _walkers.SetZoom(zoom);
    }


    /// <summary>Applies a new mirror: every layer refreshes, then the tiles it reports as changed are redrawn.</summary>
    public void Refresh(Mirror mirror, MirrorChanges changes)
    {
        // Set first, because the helpers called below read _mirror.
        _mirror = mirror;
        _ghost.SetMirror(mirror);
        _heights.Refresh(mirror, changes);
        _skirt.Refresh(mirror, changes);
        Grid.Refresh(mirror, changes);
        Overlay.Refresh(mirror, changes);
        _roadOut.Refresh(mirror, changes);
        _lots.Refresh(mirror, changes);
        _zoneEdges.Refresh(mirror, changes);
        RefreshZots(mirror, changes);
        _structures.Refresh(mirror, changes);
        _trains.Refresh(mirror, changes);
        _fireEngines.Refresh(mirror, changes);
        _traffic.Refresh(mirror, changes);
        _walkers.Refresh(mirror, changes);
        _diagonalWalks.Refresh(mirror, changes);
        _diagonalRoads.Refresh(mirror, changes);
        _paths.Refresh(mirror, changes);
        _crosswalks.Refresh(mirror, changes);
        _rails.Refresh(mirror, changes);
        _decks.Refresh(mirror, changes);
        _stubEnds.Refresh(mirror, changes);
        Routes.Refresh(mirror, changes);

        // A full or terrain change redraws every cell and rebuilds the buildings, then returns.
        // None of the per-tile passes below run, and SyncBuildings isn't needed because
        // RebuildBuildings already ran.
        if (changes.Full || changes.Terrain.Count > 0)
        {
            RedrawAll();
            _blend.Flush();
            _dragGhost.Follow(mirror);
            return;
        }

        foreach (var i in changes.Resource) SetTerrain(i);
        foreach (var i in changes.Reserve) SetTerrain(i);
        foreach (var i in changes.TreeKind) SetTerrain(i);
        foreach (var i in changes.TreeCap) SetTerrain(i);
        foreach (var i in changes.Trees) SetTerrain(i);
        foreach (var i in changes.Ground) SetTerrain(i);
        // Retiling runs before the flush so that the claim changes reach the blend in this same
        // flush.
        RetileClaims(changes);
        _blend.Flush();
        foreach (var i in changes.Zone) SetZone(i);
        foreach (var i in changes.Density) SetZone(i);
        foreach (var i in changes.ZoneFacing) SetZone(i);
        foreach (var i in changes.Built) SetZone(i);
        // A network change reshapes the tile's neighbours too.
        foreach (var t in changes.Network)
        {
            // A cell's neighbours are redrawn too, because their tiles depend on its links.
            // SetNetwork skips cells off the map, so a border cell's missing neighbours need no
            // check here.
            int x = t % mirror.Width, y = t / mirror.Width;
            SetNetwork(x, y);
            for (int d = 0; d < 8; d++)
                SetNetwork(x + Sim.Roads.Dx[d], y + Sim.Roads.Dy[d]);
        }
        if (changes.Network.Count + changes.Rail.Count + changes.Path.Count + changes.Deck.Count > 0)
            _dragGhost.Follow(mirror);
        if (changes.Buildings) SyncBuildings();
    }

    /// <summary>
    /// The flat play view's answers, woven only where something they read changed.
    /// </summary>
    void RefreshZots(Mirror m, MirrorChanges c)
    {
        if (!ZotsShown) return;
        // Zots are refilled only when something that feeds them changed. While ZotsShown is false
        // they are never filled and stay empty.
        bool changed = c.Full
            || c.Buildings || c.Lots || c.Commutes || c.Development || c.Facts
            || c.Zone.Count + c.Built.Count + c.Lot.Count + c.Vacant.Count + c.Residents.Count > 0
            || c.Powered.Count + c.RoadAccess.Count + c.Network.Count + c.Reserve.Count + c.Trees.Count + c.Claim.Count > 0;
        if (!changed) return;

        // The array is reallocated only when the tile count differs, such as when a map of another
        // size arrives.
        if (_zots.Length != m.TileCount) _zots = new Zot[m.TileCount];
        Zots.Fill(_zots, m.Map, m.Lots, m.Buildings, m.Commutes, m.Development, m.Tuning,
            m.Facts.Trade, m.Facts.Homes, m.Facts.Shops);
        _landPins = Zots.LandPins(m.Map, _zots);
        _structures.Field = _zots;
        _structures.LandPins = _landPins;
        _structures.ZotsChanged();
        ShowFlatZots();
    }

    /// <summary>The middle of the zoned tiles, in pixels — where a camera trained on a place should sit. Null while none is zoned.</summary>
    public static Vector2? ZonedCenter(Mirror m)
    {
        long sx = 0, sy = 0, n = 0;
        for (int y = 0; y < m.Height; y++)
            for (int x = 0; x < m.Width; x++)
                if (m.Zone[y * m.Width + x] != 0) { sx += x; sy += y; n++; }
        // Columns and rows are summed in long, so a large map can't overflow. The mean is then
        // moved to the tile centre in pixels. Zoned tiles at (0,0) and (3,0) average to (1.5, 0),
        // giving (2, 0.5) × 32 = (64, 16).
        return n == 0 ? null : (new Vector2(sx, sy) / n + new Vector2(0.5f, 0.5f)) * 32f;
    }

    /// <summary>Every painted tile's bounds, in pixels, so a camera can frame them whole. Null while none is.</summary>
    public static Rect2? ZonedBox(Mirror m)
    {
        // x1 stays -1 unless a zoned tile was found, which is the test for "none". Tiles from
        // (2,3) to (4,3) give a box at (64, 96) with size (96, 32).
        int x0 = int.MaxValue, y0 = int.MaxValue, x1 = -1, y1 = -1;
        for (int y = 0; y < m.Height; y++)
            for (int x = 0; x < m.Width; x++)
                if (m.Zone[y * m.Width + x] != 0)
                {
                    x0 = Math.Min(x0, x); y0 = Math.Min(y0, y);
                    x1 = Math.Max(x1, x); y1 = Math.Max(y1, y);
                }
        return x1 < 0 ? null : new Rect2(new Vector2(x0, y0) * 32f,
            new Vector2(x1 - x0 + 1, y1 - y0 + 1) * 32f);
    }

    /// <summary>
    /// A tile index becomes its centre pixel. With i = 205 and width 100 the tile is (5, 2), and
    /// its centre is (176, 80).
    /// </summary>
    public static Vector2 TileCenter(int i, int width) =>
        (new Vector2(i % width, i / width) + new Vector2(0.5f, 0.5f)) * 32f;

    /// <summary>
    /// The flat view's pins: each lot's, each plant's and each bare tile's zot, at its centre.
    /// </summary>
    void ShowFlatZots()
    {
        // The size check skips pins while the zots are still sized for an earlier map or were
        // never filled.
        if (Mode != MapViewMode.TopDown || _mirror is not { } m || _zots.Length != m.TileCount) return;
        var pins = new List<(Vector2 Centre, Zot Code)>();
        foreach (var l in m.Lots.All)
        {
            var code = _zots[m.Index(l.X, l.Y)];
            if (code == Zot.None) continue;
            var o = l.Placement.Outline();
            // The lot outline's centre is in tiles, so it is scaled by 32 to pixels.
            pins.Add(((new Vector2((float)o.CenterX, (float)o.CenterY)) * 32f, code));
        }
        // A plant pins its own tile's centre.
        foreach (var b in m.Buildings)
            if (_zots[Zots.PlantTile(m.Map, b)] is var code && code != Zot.None && Zots.HasPin(b, m.Tuning))
                pins.Add((TileCenter(Zots.PlantTile(m.Map, b), m.Width), code));
        // Land without a lot pins itself.
        foreach (var i in _landPins)
            pins.Add((TileCenter(i, m.Width), _zots[i]));
        _flatZots.Show(pins);
    }

    Node2D AddGroup(string name)
    {
        var g = new Node2D { Name = name };
        AddChild(g);
        return g;
    }

    TileMapLayer AddLayer(Node2D parent, string name, TileSet tileSet)
    {
        var layer = new TileMapLayer
        {
            Name = name,
            TileSet = tileSet,
            RenderingQuadrantSize = QuadrantSize
        };

        // Lit like the terrain it sits on.
        layer.Material = _heights.Ground;

        parent.AddChild(layer);
        return layer;
    }

    /// <summary>Used on load and at scene start; everything after arrives through <see cref="Refresh"/>.</summary>
    void RedrawAll()
    {
        var m = _mirror!;
        // Every layer is cleared first, so cells from an earlier, larger map don't linger past the
        // new map's edge.
        _terrain.Clear();
        _zones.Clear();
        _zoneArrows.Clear();
        _roads.Clear();
        _powerLines.Clear();
        for (int y = 0; y < m.Height; y++)
            for (int x = 0; x < m.Width; x++)
            {
                int i = m.Index(x, y);
                SetTerrain(i);
                SetZone(i);
                SetNetwork(x, y);
            }

        RebuildBuildings();
    }

    void RebuildBuildings()
    {
        // QueueFree frees each node at the end of the frame. Clearing the dictionary now lets
        // SyncBuildings make fresh nodes for every building.
        foreach (var (_, node) in _buildingNodes.Values) node.QueueFree();
        _buildingNodes.Clear();
        SyncBuildings();
    }

    Vector2I Coords(int i) => new(i % _mirror!.Width, i / _mirror.Width);

    /// <summary>The tile's visible terrain: its kind plus what stands on it (forest) or has been put into it (a field mid-groom).</summary>
    void SetTerrain(int i) => PutTerrain(Coords(i), TerrainTile(i));

    void PutTerrain(Vector2I coords, Vector2I tile)
    {
        _terrain.SetCell(coords, 0, tile);
        var m = _mirror!;
        int i = coords.Y * m.Width + coords.X;

        // A deposit's ore thickness goes to the blend with the tile while any reserve remains; a
        // dug tile shows as a pit, which the blend leaves unstained.
        byte reserved = m.Resource[i] == (byte)Sim.Resource.Deposits && m.Reserve[i] > 0 ? m.ReserveCap[i] : (byte)0;
        _blend.Set(coords.X, coords.Y, m.Width, m.Height, tile, reserved);
    }

    Vector2I TerrainTile(int i)
    {
        var m = _mirror!;
        // Water is checked first, so a claim or lot on a water tile never changes how it looks.
        if (m.Terrain[i] == (byte)Sim.Terrain.Water)
            return TileAtlas.Water(_heights.Depths[i]);

        // A worked site wears its own ground instead of the kind it had.
        if (ClaimedLandTile(i) is var face && face is not null)
            return face.Value;

        bool treasure = m.Reserve[i] > 0 && m.Resource[i] == (byte)Sim.Resource.Fertile;
        // A tile under a lot is always drawn flat, with fertile soil only while a fertile reserve
        // remains.
        if (m.Lot[i] != 0)
            return treasure ? TileAtlas.FlatFertile : TileAtlas.FlatGround((Sim.Ground)m.Ground[i]);

        uint n = TileAtlas.Hash(i % m.Width, i / m.Width);

        // Grown and young stands show as forest only in the top-down view. Isometric
        // tiles fall through to the plain ground.
        if (Mode == MapViewMode.TopDown && Sim.SiteLooks.Forest(m.Map, i) is Sim.ForestLook.Full or Sim.ForestLook.Young)
            return TileAtlas.Forest((Sim.Species)m.Map.TreeKind[i], Sim.SiteLooks.Forest(m.Map, i) == Sim.ForestLook.Young);

        // Otherwise the plain ground, or fertile soil where a reserve of it remains.
        return m.Reserve[i] == 0 ? TileAtlas.GroundTile((Sim.Ground)m.Ground[i], n)
            : m.Resource[i] == (byte)Sim.Resource.Fertile ? TileAtlas.Fertile(n) : TileAtlas.GroundTile((Sim.Ground)m.Ground[i], n);
    }

    /// <summary>What a claimed tile wears: a camp's cut, a pit or a field — null where no site shows on it.</summary>
    Vector2I? ClaimedLandTile(int i)
    {
        var m = _mirror!;
        int x = i % m.Width, y = i / m.Width;
        uint n = TileAtlas.Hash(x, y);

        if (Sim.SiteLooks.Forest(m.Map, i) is Sim.ForestLook.Felled or Sim.ForestLook.Cleared or Sim.ForestLook.Thinned)
            return TileAtlas.CampCut(n);
        if (Sim.SiteLooks.Forest(m.Map, i) == Sim.ForestLook.Saplings && m.Map.Claim[i] != 0)
            return TileAtlas.CampRegrow(n);

        // A dug tile stays a pit after the work ends.
        if (Sim.SiteLooks.Dug(m.Map, i))
            return TileAtlas.Pit(Sim.SiteLooks.PitDepth(m.Map, x, y), Sim.SiteLooks.PitEdges(m.Map, x, y));

        if (m.Map.Claim[i] == 0 || !m.Lots.TryGet(m.Map.Claim[i], out var l)) return null;
        bool crew = Sim.SiteLooks.Worked(m.Map, i);
        switch (Sim.Sites.SectorOf(m.Map, l))
        {
            case Sim.Sector.Mining:
                return crew ? TileAtlas.Pit(Sim.SiteLooks.PitDepth(m.Map, x, y), Sim.SiteLooks.PitEdges(m.Map, x, y)) : TileAtlas.MineFallow(n);
            case Sim.Sector.Farming:
                // The Id / 4 % 2 test flips every four lot ids: ids 0–3 give true, and ids 4–7
                // give false.
                return crew ? TileAtlas.Crop(Sim.SiteLooks.Crop(l.Id), l.Id / 4 % 2 == 0, n) : TileAtlas.FarmFallow(n);
        }
        return null;
    }

    /// <summary>
    /// Redraws the terrain within three tiles of every claim or sector change, wherever
    /// the tile it shows has changed.
    /// </summary>
    void RetileClaims(MirrorChanges changes)
    {
        if (changes.Claim.Count + changes.Sector.Count == 0) return;
        var m = _mirror!;
        var fellClaims = new HashSet<int>();
        // A tile counts while it is claimed, or when its claim just changed.
        foreach (var list in new[] { changes.Claim, changes.Sector })
            foreach (int i in list)
                if (m.Map.Claim[i] != 0 || changes.Claim.Contains(i))
                    fellClaims.Add(i);

        const int R = 3;
        var dirty = new HashSet<int>();
        foreach (int c in fellClaims)
        {
            int x = c % m.Width, y = c / m.Width;
            // The square is clamped to the map. With R = 3 it is at most 7×7 = 49 tiles per claim,
            // and the set drops tiles that several claims share.
            for (int dy = Math.Max(0, y - R); dy <= Math.Min(m.Height - 1, y + R); dy++)
                for (int dx = Math.Max(0, x - R); dx <= Math.Min(m.Width - 1, x + R); dx++)
                    dirty.Add(m.Index(dx, dy));
        }

        foreach (int i in dirty)
        {
            var coords = Coords(i);
            var tile = TerrainTile(i);

            // Only tiles whose atlas tile actually changed are set again, so unchanged tiles don't
            // go back into the blend.
            if (_terrain.GetCellAtlasCoords(coords) != tile) PutTerrain(coords, tile);
        }
    }

    void SetZone(int i)
    {
        var zone = (Zone)_mirror!.Zone[i];
        // An unzoned tile is erased, but its arrows and its neighbours' arrows are still redone
        // below.
        if (zone == Zone.None) _zones.EraseCell(Coords(i));
        else
        {
            var density = (Density)_mirror.Density[i];
            var lot = _mirror.Built[i] != 0 ? _mirror.LotAt(i) : null;
            int tier = lot is null ? 0 : LotLayer.Tier(lot);
            _zones.SetCell(Coords(i), 0, TileAtlas.ZoneTile(zone, tier, density));
        }

        // A zone change can move the front, so the neighbours' arrows are redone too.
        int x = i % _mirror.Width, y = i / _mirror.Width;
        SetArrow(i);
        // Each neighbour is bounds-checked. Without the check, i - 1 at x = 0 would land on the
        // previous row's last tile.
        if (x > 0) SetArrow(i - 1);
        if (x + 1 < _mirror.Width) SetArrow(i + 1);
        if (y > 0) SetArrow(i - _mirror.Width);
        if (y + 1 < _mirror.Height) SetArrow(i + _mirror.Width);
    }

    void SetArrow(int i)
    {
        var m = _mirror!;
        // Arrows appear only on zoned, unbuilt tiles at the zone's front. Every other tile has its
        // arrow erased, including one whose zone was just removed.
        if (m.Zone[i] != (byte)Zone.None && m.Built[i] == 0 && Zoning.AtFront(m.Map, i))
            _zoneArrows.SetCell(Coords(i), 0, TileAtlas.ZoneArrow((Facing)m.ZoneFacing[i]));
        else
            _zoneArrows.EraseCell(Coords(i));
    }

    void SetNetwork(int x, int y)
    {
        var m = _mirror!;
        // The bounds check lets callers pass neighbours that lie off the map.
        if (!m.InBounds(x, y)) return;

        var at = new Vector2I(x, y);

        var flags = (NetworkFlags)m.Network[m.Index(x, y)];

        var cell = RoadCell(m.Map, x, y);
        if (cell is { } c) _roads.SetCell(at, 0, c);
        else _roads.EraseCell(at);

        if (flags.HasFlag(NetworkFlags.PowerLine))
            _powerLines.SetCell(at, 0, TileAtlas.PowerLine(Mask(x, y, NetworkFlags.PowerLine)));
        else _powerLines.EraseCell(at);
    }

    /// <summary>
    /// Which tile draws one cell's roadway — none where the cell has no road, or where its
    /// road runs diagonally, which the diagonal layer draws instead.
    /// </summary>
    public static Vector2I? RoadCell(Map map, int x, int y)
    {
        var flags = (NetworkFlags)map.Network[map.Index(x, y)];

        // Street is checked before dirt, so a cell flagged both draws as a street. A cell with
        // any diagonal link gets no tile here.
        return flags.HasFlag(NetworkFlags.Road) && !HasDiagonal(map, x, y)
            ? flags.HasFlag(NetworkFlags.Street) ? StreetTile(map, x, y)
                : flags.HasFlag(NetworkFlags.Dirt) ? DirtTile(map, x, y)
                : RoadTile(map, x, y)
            : null;
    }

    /// <summary>A square's street: a curved piece where the atlas has one for its links, a straight set otherwise.</summary>
    static Vector2I StreetTile(Map map, int x, int y)
    {
        int mask = LinkMask(map, x, y);
        return TileAtlas.CurvedStreet(mask) is { } corner ? corner : TileAtlas.Street(mask);
    }

    /// <summary>Dirt the same way.</summary>
    static Vector2I DirtTile(Map map, int x, int y)
    {
        int mask = LinkMask(map, x, y);
        return TileAtlas.CurvedDirt(mask) is { } corner ? corner : TileAtlas.Dirt(mask);
    }

    static int LinkMask(Map map, int x, int y)
    {
        int mask = 0;
        // Only the even directions 0, 2, 4 and 6 are tested, as bits 1, 2, 4 and 8; the diagonals
        // never enter the street or dirt mask.
        if (Sim.Roads.Linked(map, x, y, 0)) mask |= 1;
        if (Sim.Roads.Linked(map, x, y, 2)) mask |= 2;
        if (Sim.Roads.Linked(map, x, y, 4)) mask |= 4;
        if (Sim.Roads.Linked(map, x, y, 6)) mask |= 8;
        return mask;
    }

    /// <summary>
    /// Which tile draws a road cell, from which compass directions it connects to — one
    /// base-three digit per direction, a street or dirt neighbour counting apart from a
    /// road, and a road running off the map's edge counting as linked, so it reads as
    /// leaving rather than dying at the border.
    /// </summary>
    static Vector2I RoadTile(Map map, int x, int y)
    {
        // Each of the four straight directions is one base-three digit: 0 for no link, 1 for a
        // road link or a road running off the map, and 2 for a link to a street or dirt cell.
        // Direction 0 is worth 1, direction 2 is worth 3, direction 4 is worth 9 and direction 6
        // is worth 27. A road linked one way to a road and the other way to a street gives 1 + 2×9
        // = 19. The highest value is 80.
        int mask = 0, twos = 1;
        for (int d = 0; d < 4; d++, twos *= 3)
        {
            // An off-map direction counts as a plain road link, worth 1 in its digit.
            if (d * 2 == Sim.Borders.OffMap(map, x, y, ExportMode.Road)) mask += twos;
            else if (Sim.Roads.Linked(map, x, y, d * 2))
                mask += twos * (Sim.Roads.IsStreet(map, x + Sim.Roads.Dx[d * 2], y + Sim.Roads.Dy[d * 2])
                     || Sim.Roads.IsDirt(map, x + Sim.Roads.Dx[d * 2], y + Sim.Roads.Dy[d * 2]) ? 2 : 1);
        }

        // A third of straight plain roads take the patched variants instead — the tile's
        // hash picks which, so the same tile keeps it across redraws.
        if (mask is 10 or 30 && TileAtlas.Hash(x, y) % 9 is var v && v < 3)
            return TileAtlas.PatchedRoad(mask == 30, (int)v);

        return TileAtlas.CurvedRoad(mask) is { } c ? c : TileAtlas.Road(mask);
    }

    /// <summary>Whether any of this cell's links runs diagonally.</summary>
    static bool HasDiagonal(Map map, int x, int y) => (Sim.Roads.Links(map, x, y) & 0b10101010) != 0;

    /// <summary>Which of a tile's four neighbours carry the same kind of link, as the atlas's mask.</summary>
    int Mask(int x, int y, NetworkFlags kind)
    {
        int mask = 0;
        // North (y - 1) is 1, east is 2, south is 4 and west is 8. Has is false off the map, so
        // unlike roads, a power line at the edge reads as ending there.
        if (Has(x, y - 1, kind)) mask |= 1;
        if (Has(x + 1, y, kind)) mask |= 2;
        if (Has(x, y + 1, kind)) mask |= 4;
        if (Has(x - 1, y, kind)) mask |= 8;
        return mask;
    }

    bool Has(int x, int y, NetworkFlags kind) =>
        _mirror!.InBounds(x, y) && ((NetworkFlags)_mirror.Network[_mirror.Index(x, y)]).HasFlag(kind);

    void SyncBuildings()
    {
        var m = _mirror!;
        var wanted = new Dictionary<ushort, Building>();
        foreach (var b in m.Buildings) wanted[b.Id] = b;

        // The dictionary is copied first because entries are removed inside the loop. A building
        // that is gone, or that no longer matches the one drawn, has its node freed.
        foreach (var (id, (building, node)) in _buildingNodes.ToList())
            if (!wanted.TryGetValue(id, out var b) || b != building)
            {
                node.QueueFree();
                _buildingNodes.Remove(id);
            }

        // Isometric plants are meshes the structure layer draws.
        if (Mode == MapViewMode.Isometric) return;

        foreach (var b in wanted.Values)
            if (!_buildingNodes.ContainsKey(b.Id))
                _buildingNodes[b.Id] = (b, MakeBuilding(b));
    }

    /// <summary>The facing the plant answers from, pressed onto its footprint to show which way its door opens. Top-down only — isometric plants are meshes, not this marker.</summary>
    static ColorRect FrontStrip(Vector2 size, Facing facing)
    {
        const float w = 4;
        // South and any value not listed both get the bottom strip.
        var (at, sz) = facing switch
        {
            Facing.North => (Vector2.Zero, new Vector2(size.X, w)),
            Facing.East => (new Vector2(size.X - w, 0), new Vector2(w, size.Y)),
            Facing.West => (Vector2.Zero, new Vector2(w, size.Y)),
            _ => (new Vector2(0, size.Y - w), new Vector2(size.X, w)),
        };
        return new ColorRect
        {
            Position = at,
            Size = sz,
            Color = BuildingEdge,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
    }

    Control MakeBuilding(Building b)
    {
        int px = 32;
        var node = new Control
        {
            Position = new Vector2(b.X, b.Y) * px,
            Size = new Vector2(b.W, b.H) * px,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };

        node.AddChild(new ColorRect
        {
            Size = node.Size, Color = BuildingEdge, MouseFilter = Control.MouseFilterEnum.Ignore
        });

        // The fill is inset 2 pixels on every side, leaving an edge-coloured border. A 2×1
        // building is 64×32, with a 60×28 fill at (2, 2).
        node.AddChild(new ColorRect
        {
            Position = new(2,                  2),
            Size     = node.Size - new Vector2(4, 4),
            Color    = BuildingColor(b.Kind),
            MouseFilter = Control.MouseFilterEnum.Ignore
        });

        if (Recreation.HasFront(b.Kind)) node.AddChild(FrontStrip(node.Size, b.Facing));

        // A place reads as ground, not as a building.
        (Recreation.IsPlace(b.Kind) ? _parks : _buildings).AddChild(node);
        return node;
    }

    public static readonly Color BuildingEdge = new(0.08f, 0.08f, 0.08f);

    /// <summary>The colour one kind's footprint draws in.</summary>
    public static Color BuildingColor(BuildingKind kind) => kind switch
    {
        BuildingKind.CoalPlant => CoalPlantColor,
        BuildingKind.Depot => DepotColor,
        BuildingKind.BrateTor or BuildingKind.MayorsHouse => BrateTorColor,
        BuildingKind.School => SchoolColor,
        BuildingKind.Clinic => ClinicColor,
        BuildingKind.Station => StationColor,
        BuildingKind.Police => PoliceColor,
        BuildingKind.Fire => FireColor,
        BuildingKind.WaterTower => WaterTowerColor,
        BuildingKind.Plaza or BuildingKind.Triangle => PlazaColor,
        BuildingKind.CommunityPool or BuildingKind.SplashPad => PoolColor,
        BuildingKind.Gym or BuildingKind.IceRink => RecHallColor,
        _ => ParkColor,
    };

    static readonly Color CoalPlantColor    = new(0.35f, 0.30f, 0.28f);
    static readonly Color ParkColor         = new(0.15f, 0.45f, 0.15f);
    static readonly Color PlazaColor        = new(0.62f, 0.58f, 0.50f);
    static readonly Color PoolColor         = new(0.35f, 0.62f, 0.78f);
    static readonly Color RecHallColor      = new(0.55f, 0.52f, 0.62f);
    static readonly Color BrateTorColor     = new(0.55f, 0.30f, 0.22f);
    static readonly Color SchoolColor       = new(0.78f, 0.62f, 0.25f);
    static readonly Color ClinicColor       = new(0.85f, 0.88f, 0.90f);
    static readonly Color PoliceColor       = new(0.20f, 0.30f, 0.55f);
    static readonly Color FireColor         = new(0.72f, 0.16f, 0.14f);
    static readonly Color WaterTowerColor   = new(0.55f, 0.70f, 0.82f);
    static readonly Color StationColor      = new(0.62f, 0.36f, 0.25f);
    static readonly Color DepotColor        = new(0.54f, 0.56f, 0.59f);
}
