using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Sim;

namespace BrateTor.Game.Render;
// Drawn above the land: trains on their lines, and the gates that close for them.
public partial class TrainLayer : Node2D
{
    const float MinZoom = 0.12f;
    const float FullZoom = 0.20f;
    const float RiderSpeed = 56f;
    // A loaded freighter runs slower than a passenger train.
    const float FreightSpeed = 44f;
    const float Acceleration = 24f;
    // Brakes are stronger than the motor's pull.
    const float Braking = 30f;
    // How long a passenger train rests on the platform, and a freighter at the sheds.
    const float StationDwell = 4f;
    const float DepotDwell = 8f;
    // How long a freighter stays away past the end of its line, and the longest a
    // train waits for the way ahead to clear.
    const float AwaySeconds = 10f;
    const float WaitSeconds = 12f;
    // Passengers a coach carries, and goods a wagon takes aboard.
    const int RidersPerCar = 100;
    const int ShippedPerWagon = 20;
    const int MaxRiderCars = 3;
    const int MaxWagons = 3;

    readonly List<Train> _trains = new();
    readonly Random _random = new();
    readonly List<Gate> _gates = new();
    // How far each crossing's barriers are lowered, 0 up to 1 down.
    readonly Dictionary<int, float> _lowered = new();
    readonly HashSet<int> _closed = new();
    // Train cars and gates share one ground-line order, so a gate arm crosses above
    // its tile's rolling stock, not through it.
    readonly List<(float Depth, int Train, int Item)> _order = new();
    Mirror? _mirror;
    float _clock;
    bool _settled;
    VehicleMesh? _mesh;
    float _zoom = 1f;

    public required HeightField Heights { get; init; }
    // The view transform the art follows, and whether it is drawn raised.
    public Transform2D View { get; set; } = Transform2D.Identity;
    public bool Raised { get; set; } = true;

    public void SetZoom(float zoom)
    {
        // Only a real zoom change forces a redraw.
        if (zoom != _zoom) _settled = false;
        _zoom = zoom;
    }

    // Forces a redraw on the next frame.
    public void Reset()
    {
        _settled = false;
        QueueRedraw();
    }

    // Whether the barriers are closed over this crossing.
    public bool IsClosed(int tile) => _closed.Contains(tile);

    // Takes new facts from the mirror; a fresh mirror or a full change starts the
    // trains over.
    public void Refresh(Mirror mirror, MirrorChanges changes)
    {
        // A different mirror object counts as fresh even if it reports no changes.
        bool fresh = !ReferenceEquals(_mirror, mirror) || changes.Full;
        _mirror = mirror;
        if (fresh) _trains.Clear();
        if (fresh || changes.Rail.Count > 0 || changes.Network.Count > 0)
        {
            FindGates(mirror);
            // A line that is no longer fully there cannot carry anyone.
            _trains.RemoveAll(t => t.Line.Tiles.Any(i => !Rails.IsTrack(mirror.Map, i)));
        }
        if (fresh || changes.Facts || changes.Buildings || changes.Rail.Count > 0) Match(mirror);
        _settled = false;
    }

    // Pairs the sim's runs with the trains on screen: a train without a run fades
    // out, a run without a train gets a new one.
    void Match(Mirror m)
    {
        var kept = new HashSet<Train>();
        foreach (var run in m.Facts.Trains)
        {
            // The index is checked before IsTrack, so a tile beyond the map skips the run instead
            // of being looked up.
            if (run.Rail.Any(i => i >= m.Map.TileCount || !Rails.IsTrack(m.Map, i))) continue;
            // A train keeps its place across refreshes only for a run of the same kind on the
            // identical rail. Each train matches at most one run, and a leaving train is never
            // taken back.
            var held = _trains.FirstOrDefault(t => !kept.Contains(t) && !t.Leaving &&
                t.Run.Freight == run.Freight &&
                t.Run.Rail.AsSpan().SequenceEqual(run.Rail));
            var line = Build(m, run);
            if (line.Stops.Count == 0) continue;
            // If the stops have moved, the old train is dropped at once rather than faded, since
            // its Stop index and position refer to the old stops.
            if (held != null && !held.Line.Stops.SequenceEqual(line.Stops))
            {
                _trains.Remove(held);
                held = null;
            }
            if (held == null)
            {
                held = Start(run, line);
                _trains.Add(held);
            }
            // The run is replaced even on a kept train, so a changed load shows at its next
            // departure.
            held.Run = run;
            kept.Add(held);
        }
        // Unmatched trains fade out instead of vanishing.
        foreach (var t in _trains) if (!kept.Contains(t)) t.Leaving = true;
    }

    Train Start(TrainRun run, Line line)
    {
        var t = new Train { Run = run, Line = line, Seed = _random.Next() };
        // Cars counts only the middle cars; a locomotive and a brake van always come on top. A
        // freight load of 45 gives (45 + 19) / 20 = 3 wagons, and a load of 0 still gives one. 250
        // riders give 3 − 1 = 2 coaches, and 100 or fewer riders give none.
        t.Cars = CarsFor(run);
        // The sim reports no train positions, so a new train starts at a random stop,
        // heading away from the line's end.
        int stops = run.Freight ? 1 : line.Stops.Count;
        // Freighters always start at stop 0, their depot, because their only other stop is the far
        // end of the line.
        t.Stop = _random.Next(stops);
        t.At = line.Stops[t.Stop];
        // An end stop always faces inward, and a middle stop picks −1 or 1 at random.
        t.Dir = t.Stop == line.Stops.Count - 1 ? -1 : t.Stop == 0 ? 1 : _random.Next(2) * 2 - 1;
        // It starts part way through its dwell there.
        t.Dwell = _random.NextSingle() * (run.Freight ? DepotDwell : StationDwell);
        return t;
    }

    // A wagon per load of goods, a coach per hundred riders beyond the first hundred.
    static int CarsFor(TrainRun run) => run.Freight
        ? Math.Clamp((run.Load + ShippedPerWagon - 1) / ShippedPerWagon, 1, MaxWagons)
        : Math.Clamp((run.Load + RidersPerCar - 1) / RidersPerCar - 1, 0, MaxRiderCars);

    // The curve a train runs along, its stops, and its crossings.
    static Line Build(Mirror m, TrainRun run)
    {
        var map = m.Map;
        var tiles = new List<int>(run.Rail);
        void Extend(bool atEnd)
        {
            // Each pass adds one tile in the direction of the last two tiles. It stops at the
            // first tile that is off the map, is not a platform, or is not linked by rail, and it
            // needs at least two tiles to have a direction.
            while (tiles.Count >= 2)
            {
                int tip = atEnd ? tiles[^1] : tiles[0];
                int back = atEnd ? tiles[^2] : tiles[1];
                if (!Stations.IsPlatform(map, tip)) return;
                int dx = tip % map.Width - back % map.Width;
                int dy = tip / map.Width - back / map.Width;
                int x = tip % map.Width + dx, y = tip / map.Width + dy;
                if (!map.InBounds(x, y) || !Stations.IsPlatform(map, map.Index(x, y))) return;
                if (!Rails.Linked(map, tip % map.Width, tip / map.Width, Roads.Direction(dx, dy)))
                    return;
                if (atEnd) tiles.Add(map.Index(x, y));
                else tiles.Insert(0, map.Index(x, y));
            }
        }
        Extend(false);
        // The line runs on through the platform at its start, and for riders at its
        // end too.
        if (!run.Freight) Extend(true);
        var points = new List<Vector2>();
        // This holds one more entry than there are tiles. Tile i spans start[i] to start[i + 1],
        // and the last entry is the track's full length.
        var start = new float[tiles.Count + 1];
        var along = new List<float>();
        var length = 0f;
        void Add(Vector2 p)
        {
            if (points.Count > 0) length += points[^1].DistanceTo(p);
            points.Add(p);
            along.Add(length);
        }
        for (int i = 0; i < tiles.Count; i++)
        {
            var pivot = MapView.TileCenter(tiles[i], map.Width);
            var next = i + 1 < tiles.Count ? MapView.TileCenter(tiles[i + 1], map.Width) - pivot : Vector2.Zero;
            // At either end the missing neighbour mirrors the present one, so the curve runs
            // straight through the end tile.
            var prev = i > 0 ? MapView.TileCenter(tiles[i - 1], map.Width) - pivot : -next;
            if (i + 1 == tiles.Count) next = -prev;
            var toPrev = pivot + prev / 2;
            var toNext = pivot + next / 2;
            start[i] = length;
            // Each tile is a curve from the middle of one edge to the next, through
            // its center.
            for (int j = i == 0 ? 0 : 1; j <= 6; j++)
            {
                float t = j / 6f, u = 1f - t;
                Add(u * u * toPrev + 2 * u * t * pivot + t * t * toNext);
            }
        }
        start[tiles.Count] = length;
        // A freighter's line runs on seven tiles past its last tile; Edge marks where
        // the track ends.
        var edge = -1f;
        if (run.Freight)
        {
            edge = length;
            var tip = points[^1];
            var heading = (tip - points[^2]).Normalized();
            // 7 tiles is 224 px, laid as four points 56 px apart.
            float away = Tile * 7;
            for (int k = 1; k <= 4; k++) Add(tip + heading * away * k / 4);
        }
        var line = new Line
        {
            Tiles = tiles.ToArray(),
            TileStart = start,
            Points = points.ToArray(),
            Along = along.ToArray(),
            Stops = new List<float>(),
            Crossings = new List<(int Tile, float Along)>(),
            Edge = edge,
        };
        var at = new Dictionary<int, int>();
        for (int i = 0; i < tiles.Count; i++) at[tiles[i]] = i;
        foreach (var b in m.Buildings)
        {
            // A passenger train calls at station platforms; a freighter unloads
            // into depot sheds. Neither serves the other's kind of building.
            if (run.Freight ? !Stations.IsDepot(b) : !Stations.IsStation(b)) continue;
            var platform = Stations.Platform(b);
            var middle = platform[platform.Length / 2];
            // A building whose middle platform tile is not on this line adds no stop.
            if (map.InBounds(middle.X, middle.Y) && at.TryGetValue(map.Index(middle.X, middle.Y), out int i))
                line.Stops.Add((start[i] + start[i + 1]) / 2);
        }
        // Sorting makes stop indices follow the line, so Dir 1 means growing distance.
        line.Stops.Sort();
        // A freighter keeps only its first stop, and turns at the end of its line,
        // past the track.
        if (run.Freight && line.Stops.Count > 0)
        {
            // What remains is the depot and the line's far end, in that order.
            line.Stops.RemoveRange(1, line.Stops.Count - 1);
            line.Stops.Add(line.Length);
        }
        for (int i = 0; i < tiles.Count; i++)
            if (Rails.IsCrossing(map, tiles[i]))
                line.Crossings.Add((tiles[i], (start[i] + start[i + 1]) / 2));
        return line;
    }

    void FindGates(Mirror m)
    {
        _gates.Clear();
        var map = m.Map;
        for (int t = 0; t < map.TileCount; t++)
        {
            if (!Rails.IsCrossing(map, t)) continue;
            var key = RailLayer.KeyOf(map, t % map.Width, t / map.Width, false, null);
            var along = key.RoadAlongX ? new Vector2(0, 1) : new Vector2(1, 0);
            foreach (var p in TrackArt.GatePosts(key))
            {
                var pivot = new Vector2(p.X, p.Y);
                var lowered = key.RoadAlongX
                    ? new Vector2(-Math.Sign(pivot.X), 0)
                    : new Vector2(0, -Math.Sign(pivot.Y));
                // This points along the axis back toward the tile center, whichever side the post
                // stands on.
                var onRoad = -along * Math.Sign(pivot.Dot(along));
                _gates.Add(new Gate(t, pivot + lowered * 1.4f, onRoad,
                    pivot - along * 1.6f, pivot + along * 1.6f));
            }
        }
        // Iterating over a copied key list lets entries be removed during the loop.
        foreach (var stale in _lowered.Keys.ToList())
            if (!Rails.IsCrossing(map, stale)) _lowered.Remove(stale);
    }

    public override void _Process(double delta)
    {
        var m = _mirror;
        if (m is null) return;
        // A long frame advances the trains by at most 0.1 s.
        float dt = (float)Math.Min(delta, 0.1);
        _clock += dt;
        // While paused, trains hold still, but fades and barriers keep animating.
        bool moving = m.Speed is Speed.X1 or Speed.X2 or Speed.X3;
        if (moving)
            foreach (var t in _trains) Run(t, dt);
        var animating = false;
        // The loop runs backward so that RemoveAt does not skip the next train.
        for (int i = _trains.Count - 1; i >= 0; i--)
        {
            var t = _trains[i];
            float before = t.Fade;
            t.Fade = Math.Clamp(t.Fade + (t.Leaving ? -dt : dt) / FadeSeconds, 0, 1);
            animating |= t.Fade != before || (t.Moving && moving);
            if (t.Leaving && t.Fade <= 0) _trains.RemoveAt(i);
        }
        animating |= Gates(dt);
        // Redraws continue while anything moves, once more after it stops, and for as long as a
        // crossing is closed so its lamps keep flashing.
        if (animating || !_settled || _closed.Count > 0)
        {
            _settled = !animating;
            QueueRedraw();
        }
    }

    // Dwell at a stop, then run to the next one.
    void Run(Train t, float dt)
    {
        var stops = t.Line.Stops;
        if (!t.Moving)
        {
            t.Dwell -= dt;
            // A leaving train finishes its dwell and then stays where it is.
            if (t.Dwell > 0 || t.Leaving) return;
            int next = t.Stop + t.Dir;
            // Past either end of the line the train turns back.
            if (next < 0 || next >= stops.Count)
            {
                t.Dir = -t.Dir;
                next = t.Stop + t.Dir;
            }
            // A one-stop line has nowhere to go.
            if (next < 0 || next >= stops.Count) return;
            // Wait for the way to clear, but not for longer than WaitSeconds.
            if (!Clear(t, stops[next]) && t.Waited < WaitSeconds)
            {
                t.Waited += dt;
                return;
            }
            t.Waited = 0;
            t.Stop = next;
            t.Moving = true;
            // Each departure takes the run's current load.
            t.Cars = CarsFor(t.Run);
        }
        else
        {
            float target = stops[t.Stop];
            float left = Math.Abs(target - t.At);
            // A diesel does not hold full speed into a buffer: it brakes down on the
            // way in, slowly enough that the eye can see it stop.
            float top = Math.Min(t.Run.Freight ? FreightSpeed : RiderSpeed,
                MathF.Sqrt(2 * Braking * left));
            t.Speed = Math.Min(top, t.Speed + Acceleration * dt);
            // The floor of 2 px/s is needed because top falls toward zero as left does, and
            // without it the train would never quite arrive.
            float step = Math.Max(t.Speed, 2) * dt;
            // The train snaps onto the stop rather than overshooting it.
            if (step >= left)
            {
                t.At = target;
                t.Moving = false;
                t.Speed = 0;
                // A freighter's last stop is past the end of its track, where it
                // stays away longer.
                var away = t.Run.Freight && t.Stop == stops.Count - 1;
                t.Dwell = away ? AwaySeconds : t.Run.Freight ? DepotDwell : StationDwell;
            }
            else t.At += t.Dir * step;
        }
    }

    // Whether moving to a stop leaves every other train's reservation untouched. A set
    // waiting at a stop holds its claim, and a set already running holds the rails to
    // its next stop, so two sets on a shared line cannot slip past each other.
    bool Clear(Train t, float to)
    {
        // The claim spans the whole trip plus half the set at each end.
        var mine = Claim(t.Line, Math.Min(t.At, to) - t.Length / 2, Math.Max(t.At, to) + t.Length / 2);
        foreach (var other in _trains)
        {
            if (other == t || other.Leaving) continue;
            // A standing set claims its own footprint; a moving one also claims the way to its
            // target.
            float a = other.At, b = other.Moving ? other.Line.Stops[other.Stop] : other.At;
            var theirs = Claim(other.Line, Math.Min(a, b) - other.Length / 2,
                Math.Max(a, b) + other.Length / 2);
            // Tiles are compared by index, so sets on different lines still meet on tiles they
            // share.
            if (theirs.Overlaps(mine)) return false;
        }
        return true;
    }

    static HashSet<int> Claim(Line line, float from, float to)
    {
        var set = new HashSet<int>();
        for (int i = 0; i < line.Tiles.Length; i++)
            // Only where the set would be: brushing a tile end-on is not occupying it.
            if (line.TileStart[i + 1] > from && line.TileStart[i] < to) set.Add(line.Tiles[i]);
        return set;
    }

    // Where each train is right now, and therefore which crossings it holds closed:
    // either it is on one, or it is close enough that it would reach it before the
    // barriers are back up. Returns whether any barrier is still moving.
    bool Gates(float dt)
    {
        _closed.Clear();
        foreach (var t in _trains)
        {
            // Fully faded sets, including new ones before their first fade step, close nothing.
            if (t.Fade <= 0) continue;
            // A rider set with 2 coaches is 4 · 17 + 3 · 1.5 = 72.5 long. A freighter with 3
            // wagons is 32 + 48 + 6 = 86, its two 16-long ends making up the Tile term.
            float half = t.Length / 2;
            foreach (var (tile, onTrack) in t.Line.Crossings)
            {
                // Anywhere along the set counts as being on the crossing.
                if (Math.Abs(onTrack - t.At) < half + Tile / 2)
                {
                    _closed.Add(tile);
                    continue;
                }
                // Heading at one, and close enough that it would arrive before the
                // barriers could come back up.
                float ahead = (onTrack - t.At) * t.Dir - half;
                if (t.Moving && ahead >= 0 && ahead < GateWarning) _closed.Add(tile);
            }
        }
        var animating = false;
        // Each crossing's barriers move once per frame, however many posts it has.
        var stepped = new HashSet<int>();
        foreach (var g in _gates)
        {
            if (!stepped.Add(g.Tile)) continue;
            float up = _lowered.GetValueOrDefault(g.Tile);
            // A barrier takes GateSeconds, 1.2 s, to travel fully down or up.
            float to = Math.Clamp(up + (_closed.Contains(g.Tile) ? dt : -dt) / GateSeconds, 0, 1);
            if (to != up)
            {
                _lowered[g.Tile] = to;
                animating = true;
            }
        }
        return animating;
    }

    // A point on the line at a distance along it; beyond either end the line carries
    // on straight.
    static Vector2 Point(Line line, float s)
    {
        var p = line.Points;
        if (s <= 0) return p[0] + (p[0] - p[1]).Normalized() * -s;
        if (s >= line.Length) return p[^1] + (p[^1] - p[^2]).Normalized() * (s - line.Length);
        // A negative result's complement is the first entry larger than s. Since s > 0 = Along[0],
        // that index is at least 1.
        int j = Array.BinarySearch(line.Along, s);
        if (j >= 0) return p[j];
        j = ~j;
        float t = (s - line.Along[j - 1]) / Math.Max(0.0001f, line.Along[j] - line.Along[j - 1]);
        return p[j - 1].Lerp(p[j], t);
    }

    // Each car's center, length and kind, from the front of the train back.
    static IEnumerable<(float At, float Length, int Kind)> Cars(Train t)
    {
        // s starts at the front end of the set in its running direction.
        var s = t.At + t.Dir * t.Length / 2;
        int count = t.Cars + 2;
        for (int k = 0; k < count; k++)
        {
            // The end car in the run direction is the locomotive, the other end the
            // brake van.
            bool hauling = k != 0 && k != count - 1;
            float length = t.Run.Freight && hauling ? WagonLength
                : t.Run.Freight ? LocoLength : CarLength;
            // The front car is kind 0, the rear car kind 1, and middle car k is kind 2 + k.
            int kind = k == 0 ? 0 : k == count - 1 ? 1 : 2 + k;
            yield return (s - t.Dir * length / 2, length, kind);
            s -= t.Dir * (length + Coupling);
        }
    }

    public override void _Draw()
    {
        var m = _mirror;
        if (m is null) return;
        if (_mesh is null) _mesh = new VehicleMesh { Heights = Heights };
        _mesh.View = View;
        _mesh.Raised = Raised;
        _mesh.Clear();
        _order.Clear();
        // Cars fade in between the two zoom levels.
        float scale = Mathf.Clamp((_zoom - MinZoom) / (FullZoom - MinZoom), 0, 1);
        var cars = new List<(Vector2 Center, Vector2 Dir, float Sit, int Kind, float Alpha)>();
        if (scale > 0)
        {
            for (int i = 0; i < _trains.Count; i++)
            {
                var t = _trains[i];
                // The car at the running end comes first.
                foreach (var (at, length, kind) in Cars(t))
                {
                    // Sampling 35% of the car length either side lets each car turn with the
                    // curve.
                    var a = Point(t.Line, at + t.Dir * length * 0.35f);
                    var b = Point(t.Line, at - t.Dir * length * 0.35f);
                    float alpha = scale * t.Fade;
                    // Past the end of a freighter's track, its cars fade out.
                    if (t.Line.Edge >= 0 && at > t.Line.Edge)
                        alpha *= 1 - Math.Clamp((at - t.Line.Edge) / (Tile * 3), 0, 1);
                    if (alpha <= 0.01f) continue;
                    var at2 = (a + b) / 2;
                    var dir = (a - b).Normalized();
                    cars.Add((at2, dir, length, kind, alpha));
                    // Depth is the ground point's screen Y; a train index, or −1 for a gate, says
                    // what to draw.
                    _order.Add((_mesh.OnGround(at2).Y, i, cars.Count - 1));
                }
            }
        }
        for (int i = 0; i < _gates.Count; i++)
        {
            var center = MapView.TileCenter(_gates[i].Tile, m.Width);
            _order.Add((_mesh.OnGround(center + _gates[i].Pivot).Y, -1, i));
        }
        // Cars and gates are drawn back to front.
        _order.Sort((p, q) => p.Depth.CompareTo(q.Depth));
        foreach (var (_, type, item) in _order)
        {
            if (type < 0) DrawGate(m, _gates[item]);
            else
            {
                var (at, dir, sit, kind, alpha) = cars[item];
                DrawCar(_trains[type], at, dir, sit, kind, alpha);
            }
        }
        _mesh.Flush(GetCanvasItem());
    }

    /// <summary>
    /// One car of a set, <paramref name="sit"/> long, heading along <paramref name="dir"/>: its
    /// shadow, its frame and its body. Kind 0, the running end, is the locomotive, with its cab
    /// and yellow nose at the front; kind 1 is the brake van with its lookout; the cars between
    /// are pale riders with a blue stripe under a row of windows, or wagons in a paint picked by
    /// the set's seed.
    /// </summary>
    void DrawCar(Train train, Vector2 center, Vector2 dir, float sit, int kind, float alpha)
    {
        var mesh = _mesh!;
        var side = new Vector2(-dir.Y, dir.X);
        Color Faded(Color c) => c with { A = c.A * alpha };
        mesh.Quad(mesh.Corners(center, dir, side, sit + 1, Width + 1), Faded(Shadow));
        mesh.Box(center, dir, sit - 0.4f, Width - 0.8f, 0.2f, 1.2f, Faded(Frame));
        switch (kind)
        {
            case 0:
                mesh.Box(center - dir * 1.5f, dir, sit - 3.5f, Width, 1.2f, 5.2f, Faded(LocoPaint), Faded(Roof));
                mesh.Box(center + dir * (sit / 2 - 2.5f), dir, 3f, Width, 1.2f, 6f, Faded(Glass), Faded(LocoPaint));
                mesh.Box(center + dir * (sit / 2 - 0.5f), dir, 1f, Width, 1.2f, 3.4f, Faded(Nose));
                break;
            case 1:
                mesh.Box(center, dir, sit - 1f, Width, 1.2f, 5f, Faded(VehicleMesh.Shade(LocoPaint, 0.7f)), Faded(Roof));
                mesh.Box(center, dir, 4f, Width - 2f, 5f, 6.4f, Faded(Glass), Faded(Roof));
                break;
            default:
                if (train.Run.Freight)
                {
                    var paint = WagonPaints[(train.Seed + kind) % WagonPaints.Length];
                    mesh.Box(center, dir, sit - 0.5f, Width, 1.2f, 4.6f, Faded(paint));
                    break;
                }
                mesh.Box(center, dir, sit - 0.5f, Width, 1.2f, 5.6f, Faded(RiderPaint), Faded(Roof));
                var along = dir * (sit / 2 - 1.5f);
                if (mesh.Raised)
                {
                    // The windows and stripe go on the side facing the camera, the lower one on screen.
                    var near = mesh.OnGround(center + side).Y > mesh.OnGround(center - side).Y ? side : -side;
                    var wall = center + near * (Width / 2);
                    mesh.Bar(mesh.Up(wall - along, 4.1f), mesh.Up(wall + along, 4.1f), 1.2f, Faded(Glass));
                    mesh.Bar(mesh.Up(wall - along, 2.6f), mesh.Up(wall + along, 2.6f), 0.8f, Faded(RiderStripe));
                }
                else
                    mesh.Bar(mesh.Up(center - along, 5.6f), mesh.Up(center + along, 5.6f), 1f, Faded(RiderStripe));
                break;
        }
    }

    void DrawGate(Mirror m, Gate g)
    {
        var mesh = _mesh!;
        float up = _lowered.GetValueOrDefault(g.Tile);
        // When not drawn raised, barriers that are up are not drawn at all.
        if (!Raised && up <= 0.02f) return;
        var center = MapView.TileCenter(g.Tile, m.Width);
        // The eased lowering swings the arm from 88° (nearly upright) to 2° (nearly flat).
        float angle = Mathf.DegToRad(Mathf.Lerp(88, 2, Ease(up)));
        const int steps = 6;
        var pivot = center + g.Pivot;
        for (int i = 0; i < steps; i++)
        {
            float t0 = ArmLength * i / steps, t1 = ArmLength * (i + 1) / steps;
            var a = mesh.Up(pivot + g.Down * t0 * MathF.Cos(angle), ArmPivot + t0 * MathF.Sin(angle));
            var b = mesh.Up(pivot + g.Down * t1 * MathF.Cos(angle), ArmPivot + t1 * MathF.Sin(angle));
            mesh.Bar(a, b, 1.4f, i % 2 == 0 ? GateRed : GateWhite);
        }
        if (!Raised || !_closed.Contains(g.Tile)) return;
        // The two lamps swap every half second.
        var lamp = (int)(_clock * 2) % 2 == 0 ? g.LampA : g.LampB;
        var bulb = mesh.Up(center + lamp, 7.7f);
        mesh.Quad(new[] { bulb + new Vector2(-0.8f, -0.8f), bulb + new Vector2(0.8f, -0.8f),
            bulb + new Vector2(0.8f, 0.8f), bulb + new Vector2(-0.8f, 0.8f) }, LampOn);
    }

    /// <summary>
    /// This is smoothstep: Ease(0.25) = 0.15625, and Ease(0.5) = 0.5.
    /// </summary>
    static float Ease(float t) => t * t * (3 - 2 * t);

    static readonly Color Shadow = new(0, 0, 0, 0.3f);
    static readonly Color Glass = new(0.15f, 0.19f, 0.25f, 1);
    static readonly Color Roof = new(0.55f, 0.57f, 0.58f, 1);
    static readonly Color RiderPaint = new(0.82f, 0.81f, 0.76f, 1);
    static readonly Color RiderStripe = new(0.18f, 0.34f, 0.58f, 1);
    static readonly Color Nose = new(0.92f, 0.76f, 0.18f, 1);
    static readonly Color LocoPaint = new(0.86f, 0.46f, 0.14f, 1);
    static readonly Color Frame = new(0.22f, 0.22f, 0.23f, 1);
    // Wagon body colors.
    static readonly Color[] WagonPaints =
    {
        new(0.46f, 0.25f, 0.17f, 1), new(0.27f, 0.28f, 0.30f, 1), new(0.20f, 0.42f, 0.62f, 1),
        new(0.66f, 0.20f, 0.16f, 1), new(0.24f, 0.46f, 0.30f, 1),
    };
    static readonly Color GateRed = new(0.78f, 0.21f, 0.17f, 1);
    static readonly Color GateWhite = new(0.95f, 0.94f, 0.92f, 1);
    static readonly Color LampOn = new(1.0f, 0.30f, 0.18f, 1);

    sealed class Line
    {
        public required int[] Tiles { get; init; }
        /// <summary>
        /// Holds Tiles.Length + 1 distances along the line.
        /// </summary>
        public required float[] TileStart { get; init; }
        public required Vector2[] Points { get; init; }
        /// <summary>
        /// Distance along the line of each entry in Points, starting at 0.
        /// </summary>
        public required float[] Along { get; init; }
        /// <summary>
        /// Sorted distances along the line.
        /// </summary>
        public required List<float> Stops { get; init; }
        public required List<(int Tile, float Along)> Crossings { get; init; }
        // Where a freighter's track ends; -1 for passenger lines.
        public required float Edge { get; init; }
        public float Length => Along[^1];
    }

    sealed class Train
    {
        public required TrainRun Run;
        public required Line Line;
        /// <summary>
        /// Distance along the line of the set's middle.
        /// </summary>
        public float At;
        /// <summary>
        /// The stop it stands at while dwelling, or heads for while moving.
        /// </summary>
        public int Stop;
        public bool Moving;
        public float Speed;
        public float Dwell;
        public float Waited;
        public float Fade;
        // Fading out: the sim no longer runs it.
        public bool Leaving;
        // 1 toward later stops, -1 toward earlier ones.
        public int Dir = 1;
        /// <summary>
        /// Middle cars only.
        /// </summary>
        public int Cars;
        public int Seed;
        // The cars end to end, with couplings between them.
        public float Length => Run.Freight ? Tile + Cars * WagonLength + (Cars + 1) * Coupling
            : (Cars + 2) * CarLength + (Cars + 1) * Coupling;
    }

    readonly record struct Gate(int Tile, Vector2 Pivot, Vector2 Down, Vector2 LampA, Vector2 LampB)
    {
        public int Tile { get; init; } = Tile;
        // Where the arm pivots, off the tile center, and which way it swings down.
        public Vector2 Pivot { get; init; } = Pivot;
        public Vector2 Down { get; init; } = Down;
        // The two lamps, which flash in turn.
        public Vector2 LampA { get; init; } = LampA;
        public Vector2 LampB { get; init; } = LampB;
    }

    const float Tile = 32f;
    // A rider set is a locomotive, passenger cars, and a brake van; a loaded set is
    // a tender with full wagons behind it.
    const float CarLength = 17f;
    const float LocoLength = 16f;
    const float WagonLength = 16f;
    const float Coupling = 1.5f;
    const float Width = 6f;
    const float ArmLength = 14f;
    const float ArmPivot = 4f;
    const float GateWarning = Tile * 2.5f;
    const float GateSeconds = 1.2f;
    const float FadeSeconds = 0.6f;
}
