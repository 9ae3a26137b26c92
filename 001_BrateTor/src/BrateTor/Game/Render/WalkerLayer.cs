using System;
using System.Collections.Generic;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>Small people on the streets, drawn by the same vehicle path so
/// they tilt over a raised hull. They appear above the minimum zoom and
/// settle in by the full zoom.</summary>
public partial class WalkerLayer : Node2D
{
    const float MinZoom = 1.0f, FullZoom = 1.5f;
    // At most this many out at once.
    const int MaxWalkers = 1500;
    const float WalkersPerFoot = 0.25f;
    const float MostWalkers = 5.0f, MinWalkers = 0.1f;
    const float RespawnSeconds = 3f;
    const float WalkSpeed = 5f;
    const float FadeSeconds = 0.5f;
    // Errands, not laps: long enough to read as going somewhere.
    const int MinWalk = 3, MaxWalk = 12;

    // One beyond the painted glass, for tiles flying up off its edge.
    const int ViewMargin = 2;

    // How far in from the centreline walkers keep, by the kind of way.
    const float RoadWalk = 10f, StreetWalk = 7f, DirtWalk = 5.5f, WalkwayWalk = 4f, TrailWalk = 1f;
    // Cycles a leg makes per metre walked.
    const float Strides = 1.6f;

    const float Tile = 32f;

    readonly List<Walker> _walkers = new List<Walker>();
    readonly Random _random = new Random();
    readonly List<int> _walkedInView = new List<int>();
    Rect2I _viewTiles;
    bool _roadsStale = true;

    public required HeightField Heights { get; init; }

    /// <summary>The part drawn above the vehicles' roofs.</summary>
    public Node2D Front { get; } = new WalkerFront { Name = "WalkersFront" };

    public Transform2D View { get; set; } = Transform2D.Identity;

    public bool Raised { get; set; } = true;

    public Func<int, bool> Closed { get; set; } = _ => false;

    public override void _Ready()
    {
        ((WalkerFront)Front).Layer = this;
    }

    float _zoom = MinZoom;

    public void SetZoom(float zoom) => _zoom = zoom;

    /// <summary>The maps changed: start again, from nothing.</summary>
    public void Reset()
    {
        _walkers.Clear();
        _roadsStale = true;
        QueueRedraw();
        Front.QueueRedraw();
    }

    public void Refresh(Mirror mirror, MirrorChanges changes)
    {
        // First view, or the mirror has started over: nobody carried across.
        bool fresh = !ReferenceEquals(_mirror, mirror) || changes.Full;
        _mirror = mirror;
        if (fresh)
        {
            Reset();
            return;
        }
        // Foot changes only alter spawn weights. Network or path changes also drop walkers whose
        // links are gone.
        if (changes.Foot.Count > 0)
            _roadsStale = true;
        if (changes.Network.Count + changes.Path.Count == 0)
            return;
        _roadsStale = true;
        for (int i = _walkers.Count - 1; i >= 0; i--)
            if (!StillWalkable(mirror.Map, _walkers[i].Tile, _walkers[i].In, _walkers[i].Out))
                _walkers.RemoveAt(i);
    }

    Mirror? _mirror;

    public override void _Process(double delta)
    {
        var m = _mirror;
        if (m is null) return;
        // Fade strength runs from 0 at MinZoom to 1 at FullZoom. At zoom 1.25 it is 0.5.
        float strength = Mathf.Clamp((_zoom - MinZoom) / (FullZoom - MinZoom), 0f, 1f);
        // Below MinZoom everyone is dropped, so zooming back in is a cold start with a solid fill.
        if (strength <= 0f) { if (_walkers.Count > 0) { _walkers.Clear(); QueueRedraw(); Front.QueueRedraw(); } return; }
        // The step is clamped to 0.1 s so a hitch cannot throw walkers several tiles or finish a
        // fade in one frame.
        float dt = (float)Math.Min(delta, 0.1);
        UpdateView(m);
        // Paused keeps whoever is out: one step is long enough to look away in.
        if (m.Speed is Speed.X1 or Speed.X2 or Speed.X3)
            Walk(m, dt);
        Fade(dt);
        Spawn(m, dt);
        // Both halves take the zoom strength as their alpha, on top of each walker's own fade.
        Front.Modulate = Modulate = new Color(1, 1, 1, strength);
        Build(m);
        QueueRedraw();
        Front.QueueRedraw();
    }

    /// <summary>The tiles under the viewport. Walking covers only those, and the
    /// figure they are walking along the same; the car covered the whole town,
    /// and a glance at the corner of the screen read as a procession.</summary>
    void UpdateView(Mirror m)
    {
        Transform2D win = GetGlobalTransformWithCanvas().AffineInverse();
        Rect2 screen = GetViewportRect();
        Transform2D ground = View.AffineInverse();
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        foreach (Vector2 corner in new[] { screen.Position, screen.Position + new Vector2(screen.Size.X, 0), screen.End, screen.Position + new Vector2(0, screen.Size.Y) })
        {
            Vector2 p = ground * (win * corner);
            minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
        }
        // Raised ground shows further up the screen than its tile, so reach a
        // few tiles further on the far side.
        int pad = Raised ? 8 : 0;
        // The cast truncates toward zero, so slightly negative ground still lands on tile 0 before
        // the clamp.
        int x0 = Math.Max(0, (int)(minX / Tile) - ViewMargin);
        int y0 = Math.Max(0, (int)(minY / Tile) - ViewMargin);
        int x1 = Math.Min(m.Width - 1, (int)(maxX / Tile) + ViewMargin + pad);
        int y1 = Math.Min(m.Height - 1, (int)(maxY / Tile) + ViewMargin + pad);
        // When the view lies wholly off the map, the width or height is clamped to 0 and nothing
        // is scanned.
        var view = new Rect2I(x0, y0, Math.Max(0, x1 - x0 + 1), Math.Max(0, y1 - y0 + 1));
        // The scan is skipped unless the view moved or the roads changed.
        if (view == _viewTiles && !_roadsStale) return;
        _viewTiles = view;
        _roadsStale = false;
        // The walked tiles are all the spawner can reach, and the set is small
        // next to the town; hold that rather than rescanning sixty thousand
        // tiles a dozen times a second.
        _walkedInView.Clear();
        for (int y = view.Position.Y; y < view.End.Y; y++)
            for (int x = view.Position.X; x < view.End.X; x++)
            {
                int i = m.Index(x, y);
                if (m.Map.Foot[i] > 0 && (Roads.IsRoad(m.Map, i) || Paths.IsPath(m.Map, i)))
                    _walkedInView.Add(i);
            }
        // Out of sight is out of mind: pruning here also keeps the off-screen
        // tiles out of the spawn target.
        for (int i = _walkers.Count - 1; i >= 0; i--)
            if (!_viewTiles.HasPoint(new Vector2I(_walkers[i].Tile % m.Width, _walkers[i].Tile / m.Width)))
                _walkers.RemoveAt(i);
    }

    /// <summary>What this tile should hold. A little under the vehicle rate so
    /// traffic stays the more conspicuous thing; most bands offer no walk and
    /// get none.</summary>
    static float Wanted(Mirror m, int i)
    {
        int feet = m.Map.Foot[i];
        // Feet 1 wants 0.25 and feet 40 is clamped to 5. Only tiles with no foot traffic want
        // nobody.
        return feet == 0 ? 0f : Math.Clamp(WalkersPerFoot * feet, MinWalkers, MostWalkers);
    }

    void Spawn(Mirror m, float dt)
    {
        if (_walkedInView.Count == 0) return;
        // Only what is here gets filled, and only up to what is here: walking
        // further out must not draw anyone in to make up for it.
        float total = 0, peak = 0;
        foreach (int i in _walkedInView) { float w = Wanted(m, i); total += w; peak = Math.Max(peak, w); }
        // The rounded total is the cap. Tiles wanting 0.25 each need two of them before even one
        // walker is due.
        int cap = Math.Min(MaxWalkers, (int)Math.Round(total));
        int target = cap - _walkers.Count;
        if (target <= 0 || peak <= 0) return;
        // A thousand at once on a cold start is a loading screen; fill that
        // gently too, while still ramping quickly enough to feel like waking.
        bool first = _walkers.Count == 0;
        // The first fill places the whole target in one frame, fully visible. After that about cap
        // per RespawnSeconds are added, fading in: cap 600 at dt 0.016 gives ceil(3.2) = 4 a
        // frame.
        int batch = first ? target : Math.Min(target, (int)Math.Ceiling(cap * dt / RespawnSeconds));
        // Tries are capped at twenty per wanted walker, so the loop ends even when most picks are
        // rejected, closed or have no links.
        for (int tries = 0, added = 0; added < batch && tries < batch * 20; tries++)
        {
            int i = _walkedInView[_random.Next(_walkedInView.Count)];
            // Rejection sampling: a tile is kept with chance Wanted/peak, so picks follow each
            // tile's share. With peak 5, a tile wanting 0.25 is kept one time in twenty.
            if (_random.NextSingle() * peak >= Wanted(m, i)) continue;
            // Nobody appears on shut ground.
            if (Closed(i)) continue;
            if (NewWalker(m, i, first) is Walker w) { _walkers.Add(w); added++; }
        }
    }

    Walker? NewWalker(Mirror m, int i, bool solid)
    {
        int x = i % m.Width, y = i / m.Width;
        int links = WalkLinks(m.Map, x, y);
        if (links == 0) return null;
        // Whence: any direction it could have walked in from.
        int dir;
        do { dir = _random.Next(8); } while ((links & (1 << dir)) == 0);
        // In holds the heading on entry, not the side entered from. Arriving from direction dir
        // means travelling toward (dir + 4) % 8, which is what Walk stores in In after a step.
        int arrived = (dir + 4) % 8;  // out over there: back the way they came
        var w = new Walker
        {
            Tile = i, In = arrived, T = _random.NextSingle(),
            Side = _random.Next(2) == 0 ? 1 : -1,
            Pace = 0.8f + 0.4f * _random.NextSingle(),
            Stride = _random.NextSingle(),
            Left = _random.Next(MinWalk, MaxWalk + 1),
            Fade = solid ? 1f : 0f,
            Seed = _random.Next(),
        };
        w.Out = ChooseOut(m, i, arrived);
        return w;
    }

    /// <summary>Where they are going next: on from the road or path they came
    /// in on, most likely ahead, never straight back.</summary>
    int ChooseOut(Mirror m, int i, int dir)
    {
        int x = i % m.Width, y = i / m.Width;
        int links = WalkLinks(m.Map, x, y);
        Span<float> weight = stackalloc float[8];
        float sum = 0;
        for (int d = 0; d < 8; d++)
        {
            if ((links & (1 << d)) == 0) continue;
            // Straight back is never offered. A dead end with only the way back gives sum 0 and
            // -1, and Walk then fades the walker out.
            if (dir >= 0 && d == (dir + 4) % 8) continue;
            int nx = x + Roads.Dx[d], ny = y + Roads.Dy[d];
            // The 0.2 base keeps quiet links possible. Foot is capped at 40, so a link weighs at
            // most 10.2 before the turn factors.
            float busy = 0.2f;
            // Off-map neighbours get only the base weight. Stepping toward one ends the walk at
            // the edge.
            if (m.InBounds(nx, ny)) busy += Math.Min((int)m.Map.Foot[m.Index(nx, ny)], 40) / 4f;
            // Ahead carries it; a slight swerve off it is rare.
            if (d == dir) busy *= 2f;
            else if (dir >= 0 && Math.Abs((d - dir + 12) % 8 - 4) == 1) busy *= 0.1f;
            weight[d] = busy;
            sum += busy;
        }
        if (sum <= 0f) return -1;
        float pick = _random.NextSingle() * sum;
        for (int d = 0; d < 8; d++)
        {
            pick -= weight[d];
            // Zero-weight links are skipped so pick cannot land on them at exactly 0.
            if (weight[d] > 0 && pick <= 0) return d;
        }
        return -1;
    }

    void Walk(Mirror m, float dt)
    {
        for (int w = 0; w < _walkers.Count; w++)
        {
            var p = _walkers[w];
            float length = RoadPath.Length(p.Tile, m.Width, p.In, p.Out);
            float budget = WalkSpeed * p.Pace * dt;
            // At a closure he stops short of the gate rather than walk on
            // through it.
            if (GatedAhead(m, p)) budget = Math.Min(budget, Math.Max(0, (0.9f - p.T) * length));
            if (budget > 0f) p.Stride += Strides * p.Pace * dt;
            while (budget > 0f)
            {
                float step = Math.Min(budget, (1f - p.T) * length);
                p.T += step / length;
                budget -= step;
                // One frame may cross several tiles. The 0.9999 threshold treats float leftovers
                // as arrival rather than spinning on a sliver.
                if (p.T < 0.9999f) break;
                int x = p.Tile % m.Width, y = p.Tile / m.Width;
                int nx = p.Out < 0 ? -1 : x + Roads.Dx[p.Out], ny = p.Out < 0 ? -1 : y + Roads.Dy[p.Out];
                // At the map edge or with no exit, the walker parks at the far edge and fades out
                // in place.
                if (p.Out < 0 || !m.InBounds(nx, ny)) { p.T = 1f; p.Leaving = true; break; }
                p.Tile = m.Index(nx, ny);
                p.In = p.Out;
                p.Out = ChooseOut(m, p.Tile, p.In);
                p.T = 0f;
                length = RoadPath.Length(p.Tile, m.Width, p.In, p.Out);
                // Left counts tiles entered. At zero they begin fading but keep walking while they
                // do.
                if (--p.Left <= 0) p.Leaving = true;
            }
            if (p.Out < 0) p.Leaving = true;  // nowhere ahead
            _walkers[w] = p;
        }
    }

    /// <summary>Does this walker's next tile lie across a closed gate?</summary>
    bool GatedAhead(Mirror m, Walker w)
    {
        if (w.Out < 0) return false;
        int x = w.Tile % m.Width + Roads.Dx[w.Out], y = w.Tile / m.Width + Roads.Dy[w.Out];
        return m.InBounds(x, y) && Closed(m.Index(x, y));
    }

    void Fade(float dt)
    {
        for (int i = _walkers.Count - 1; i >= 0; i--)
        {
            var w = _walkers[i];
            // Fading in or out takes FadeSeconds, half a second, either way.
            w.Fade = Math.Clamp(w.Fade + (w.Leaving ? -dt : dt) / FadeSeconds, 0f, 1f);
            if (w.Leaving && w.Fade <= 0f) _walkers.RemoveAt(i);
            else _walkers[i] = w;
        }
    }

    /// <summary>How far a walker sits in from the centreline: near the middle
    /// of a trail, further out on a walkway, dirt road or street, and furthest
    /// on a full road.</summary>
    static float Sidewalk(Mirror m, int i)
    {
        if (Paths.IsTrail(m.Map, i)) return TrailWalk;
        if (Paths.IsWalkway(m.Map, i)) return WalkwayWalk;
        if (Roads.IsDirt(m.Map, i)) return DirtWalk;
        return Roads.IsStreet(m.Map, i) ? StreetWalk : RoadWalk;
    }

    /// <summary>Every way a person may go from here: roads out their doors and
    /// the network's sideways walkways alike.</summary>
    static int WalkLinks(Map map, int x, int y)
    {
        return (Roads.IsRoad(map, x, y) ? Roads.Links(map, x, y) : 0) | Paths.Links(map, x, y);
    }

    static bool StillWalkable(Map map, int tile, int inDir, int outDir)
    {
        // A map that shrank can leave a walker's tile index past the end.
        if (tile >= map.TileCount || (!Roads.IsRoad(map, tile) && !Paths.IsPath(map, tile))) return false;
        int x = tile % map.Width, y = tile / map.Width;
        int links = WalkLinks(map, x, y);
        // The link back toward the previous tile must still exist, or the figure would hang off a
        // cut edge.
        if (inDir >= 0 && (links & (1 << ((inDir + 4) % 8))) == 0) return false;
        return outDir < 0 || (links & (1 << outDir)) != 0;
    }

    /// <summary>Where this walker stands and which way it faces: its position
    /// between the two edge midpoints, carried sideways by its pace-holding
    /// offset. Shared by drawing and depth-sorting, so they agree.</summary>
    static (Vector2 At, Vector2 Ahead) Place(Mirror m, Walker w)
    {
        return RoadPath.Place(w.Tile, m.Width, w.In, w.Out, w.T,
            w.Side * RoadPath.AtEdge(m, w.Tile, w.In >= 0 ? (w.In + 4) % 8 : -1, Sidewalk),
            w.Side * RoadPath.AtEdge(m, w.Tile, w.Out, Sidewalk));
    }

    VehicleMesh? _back, _front;

    void Build(Mirror m)
    {
        _back ??= new VehicleMesh { Heights = Heights };
        _front ??= new VehicleMesh { Heights = Heights };
        foreach (var vm in new[] { _back, _front }) { vm.View = View; vm.Raised = Raised; vm.Clear(); }
        _order.Clear();
        if (_walkers.Count == 0) return;
        var placed = new (Vector2 At, Vector2 Ahead)[_walkers.Count];
        for (int w = 0; w < _walkers.Count; w++)
        {
            var p = _walkers[w];
            placed[w] = Place(m, p);
            // At the edge of a wide tile they can turn nearly sideways to the
            // view, which would draw them edge-on and flickering between the
            // two halves of the dispatch; answer to whichever way they face.
            var across = new Vector2(-placed[w].Ahead.Y, placed[w].Ahead.X) * p.Side;
            // Front or back follows which way the walker's side faces on screen. This keeps a
            // walker on one mesh instead of flipping between the two.
            bool front = View.BasisXform(across).Y > 0;
            _order.Add((_back.OnGround(placed[w].At).Y, w, front));
        }
        // Far away first, so nearer ones draw over them where they cross in the
        // same way a vehicle's roof does.
        _order.Sort((p, q) => p.Depth.CompareTo(q.Depth));
        foreach (var (depth, w, front) in _order)
        {
            var p = _walkers[w];
            DrawWalker(front ? _front : _back, p, placed[w].At, placed[w].Ahead);
        }
    }

    readonly List<(float Depth, int Index, bool Front)> _order = new List<(float, int, bool)>();

    /// <summary>The colours a person can have, picked by their seed.</summary>
    internal static readonly Color[] Shirts =
    {
        new Color(0.78f, 0.22f, 0.20f), new Color(0.22f, 0.38f, 0.66f), new Color(0.92f, 0.92f, 0.88f),
        new Color(0.30f, 0.55f, 0.32f), new Color(0.92f, 0.76f, 0.28f), new Color(0.55f, 0.32f, 0.58f),
        new Color(0.20f, 0.20f, 0.22f), new Color(0.86f, 0.48f, 0.26f), new Color(0.40f, 0.68f, 0.74f),
        new Color(0.66f, 0.66f, 0.62f),
    };

    internal static readonly Color[] Trousers =
    {
        new Color(0.18f, 0.22f, 0.34f), new Color(0.24f, 0.24f, 0.26f), new Color(0.58f, 0.50f, 0.36f),
        new Color(0.36f, 0.30f, 0.26f),
    };

    internal static readonly Color[] Skins =
    {
        new Color(0.96f, 0.80f, 0.66f), new Color(0.86f, 0.66f, 0.50f), new Color(0.66f, 0.46f, 0.32f),
        new Color(0.44f, 0.30f, 0.20f),
    };

    static readonly Color Shadow = new Color(0, 0, 0, 0.25f);

    /// <summary>One person's shadow, legs, torso and head. On raised ground the
    /// legs swing with the stride, the farther one drawn first.</summary>
    static void DrawWalker(VehicleMesh mesh, Walker w, Vector2 at, Vector2 ahead)
    {
        var across = new Vector2(-ahead.Y, ahead.X);
        float a = w.Fade;
        // Seed is non-negative, so its digits split into independent picks: Seed 123 gives shirt
        // 3, trousers 12 % 4 = 0, skin 123 / 40 % 4 = 3.
        var shirt = Shirts[w.Seed % Shirts.Length]; shirt.A = a;
        var trousers = Trousers[w.Seed / Shirts.Length % Trousers.Length]; trousers.A = a;
        var skin = Skins[w.Seed / (Shirts.Length * Trousers.Length) % Skins.Length]; skin.A = a;
        mesh.Quad(mesh.Corners(at, ahead, across, 1.8f, 1.8f), Shadow with { A = Shadow.A * a });
        if (mesh.Raised)
        {
            float swing = 0.35f * Mathf.Sin(w.Stride * Mathf.Tau);
            var aheadLeg = at - across * 0.3f + ahead * swing;
            var downhillLeg = at + across * 0.3f - ahead * swing;
            // The leg higher on screen is farther away, so it is drawn first and the nearer one
            // covers it.
            if (mesh.OnGround(aheadLeg).Y > mesh.OnGround(downhillLeg).Y) (aheadLeg, downhillLeg) = (downhillLeg, aheadLeg);
            mesh.Box(aheadLeg, ahead, 0.6f, 0.5f, 0f, 1.8f, trousers);
            mesh.Box(downhillLeg, ahead, 0.6f, 0.5f, 0f, 1.8f, trousers);
        }
        mesh.Box(at, ahead, 0.8f, 1.4f, 1.7f, 3.4f, shirt);
        mesh.Box(at, ahead, 0.8f, 0.8f, 3.4f, 4.3f, skin);
    }

    struct Walker
    {
        public int Tile, In, Out;
        public float T;   // 0 at the In edge, 1 where it turns for Out
        public int Side;
        public float Pace;   // their own pace, falling in with nobody in particular
        public float Stride; // cycles taken, which is where their legs are in them
        public int Left;  // tiles still to walk before there
        public float Fade;  // 0 invisible, 1 fully drawn
        public bool Leaving; // fading out; gone when the fade ends
        public int Seed;  // what they wear
    }

    public override void _Draw() => _back?.Flush(GetCanvasItem());

    /// <summary>Draws the part above the vehicles' roofs.</summary>
    internal void DrawFront(Node2D front) => _front?.Flush(front.GetCanvasItem());
}
