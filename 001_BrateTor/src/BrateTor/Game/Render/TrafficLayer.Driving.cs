using System;
using System.Collections.Generic;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>
/// Vehicles on the roads in view. How many a road carries follows its simulated
/// volume against its capacity. A car keeps its lane, queues behind the car
/// ahead, yields at busy junctions, and fades out when its trip ends, it is
/// stuck too long or it runs off the map.
/// </summary>
public partial class TrafficLayer : Node2D
{
    // The layer fades in between these two zooms.
    const float MinZoom = 0.20f;
    const float FullZoom = 0.30f;

    const int MaxCars = 2500;
    /// <summary>
    /// Together with the doubling in Wanted, a tile at 3.2 or more tiles' worth of this ratio holds
    /// at most 6.4 cars.
    /// </summary>
    const float CarsAtCapacity = 0.8f * 2f;
    const float MinCars = 0.03f;

    // Traffic at which a junction makes crossing cars yield.
    const int YieldTraffic = 64;

    const float RespawnSeconds = 2.0f;

    const float RoadSpeed = 40f;
    const float StreetSpeed = 30f;
    const float DirtSpeed = 22f;
    const float JamSlowing = 1.5f;
    const float Acceleration = 3.0f;
    const float FadeSeconds = 0.4f;
    const float StuckSeconds = 8.0f;

    // How long a car yields at a junction before it goes anyway.
    const float YieldSeconds = 0.8f;
    const int MinTrip = 6;
    const int MaxTrip = 30;

    // Tiles kept around the visible ones.
    const int ViewMargin = 4;

    const float RoadLane = 4.25f;
    const float StreetLane = 2.5f;
    const float Gap = 3f;
    /// <summary>
    /// Map units per tile. The view bounds are divided by it to get tile coordinates.
    /// </summary>
    const float Tile = 32f;
    const int TruckEvery = 10;

    // The tiles cars live on; a car outside them is dropped.
    Rect2I _viewTiles;
    Mirror? _mirror;
    public Transform2D View { get; set; } = Transform2D.Identity;
    public bool Raised { get; set; } = true;

    /// <summary>
    /// Whether a tile is closed: no car spawns on it, and cars heading onto it
    /// stop short of it.
    /// </summary>
    public Func<int, bool> Closed { get; set; } = _ => false;

    public required HeightField Heights { get; init; }
    readonly List<Car> _cars = [];
    readonly Random _random = new();

    // Cars by tile, as indices into _cars, and the road tiles in view.
    readonly Dictionary<int, List<int>> _onTile = [];
    readonly List<int> _roadsInView = [];
    bool _roadsStale = true;
    float _zoom = 1f;

    /// <summary>
    /// In and Out are directions 0 to 7, with -1 for none. T is progress from 0 to 1 along the
    /// tile's segment. Left counts the tiles left in the trip.
    /// </summary>
    struct Car
    {
        public int Tile;
        public int In;
        public int Out;
        public float T;
        public float Speed;
        public float Pace;
        public int Left;
        public float Fade;
        public bool Leaving;
        public float Stuck;
        public float Yield;
        public int Seed;
    }

    public void SetZoom(float zoom) => _zoom = zoom;

    /// <summary>
    /// A new mirror or a full change drops every car; a change to the network
    /// drops the cars whose road is gone.
    /// </summary>
    public void Refresh(Mirror mirror, MirrorChanges changes)
    {
        // Any other mirror, or a full change, drops every car, since its indices may not match the
        // new map.
        bool resync = !ReferenceEquals(_mirror, mirror) || changes.Full;
        _mirror = mirror;
        if (resync)
        {
            Reset();
            return;
        }
        if (changes.Network.Count == 0) return;
        _roadsStale = true;
        // The loop runs backwards so RemoveAt never skips a car. Indices shift, so the buckets are
        // rebuilt in _Process before they are read.
        for (int i = _cars.Count - 1; i >= 0; i--)
            if (!StillOnRoad(mirror.Map, _cars[i]))
                _cars.RemoveAt(i);
    }

    static bool StillOnRoad(Map map, Car c) => RoadPath.StillOnRoad(map, c.Tile, c.In, c.Out);

    public void Reset()
    {
        _cars.Clear();
        _roadsStale = true;
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        var mirror = _mirror;
        if (mirror is null) return;
        // Zoom 0.25 gives half opacity; at or below 0.20 every car is cleared.
        float fade = Mathf.Clamp((_zoom - MinZoom) / (FullZoom - MinZoom), 0, 1);
        if (fade <= 0)
        {
            if (_cars.Count > 0)
            {
                _cars.Clear();
                QueueRedraw();
            }
            return;
        }

        // A long frame is capped at 0.1 s so a car cannot jump many tiles or straight through the
        // car ahead.
        float dt = (float)Math.Min(delta, 0.1);
        UpdateView(mirror);
        // When the speed is none of these, cars hold still, but fading and spawning go on.
        bool run = mirror.Speed is Speed.X1 or Speed.X2 or Speed.X3;

        // Bucket before Drive reads the buckets, and again before Spawn, since
        // Fade removes cars and shifts their indices.
        Bucket();

        if (run) Drive(mirror, dt);
        Fade(dt);
        Bucket();
        Spawn(mirror, dt);

        Modulate = new Color(1, 1, 1, fade);
        QueueRedraw();
    }

    void UpdateView(Mirror m)
    {
        var screen = GetGlobalTransformWithCanvas().AffineInverse();
        var rect = GetViewportRect();
        var toMap = View.AffineInverse();
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        foreach (var corner in new[]
        {
            rect.Position, rect.Position + new Vector2(rect.Size.X, 0),
            rect.End, rect.Position + new Vector2(0, rect.Size.Y),
        })
        {
            // The four screen corners are taken into map space and boxed, so a rotated or skewed
            // View still gets covered.
            var p = toMap * (screen * corner);
            minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
        }
        // Raised ground is drawn up the screen from its tile, so tiles past the
        // bottom and right of the view can still show.
        int rise = Raised ? 8 : 0;
        int x0 = Math.Max(0, (int)(minX / Tile) - ViewMargin);
        int y0 = Math.Max(0, (int)(minY / Tile) - ViewMargin);
        int x1 = Math.Min(m.Width - 1, (int)(maxX / Tile) + ViewMargin + rise);
        int y1 = Math.Min(m.Height - 1, (int)(maxY / Tile) + ViewMargin + rise);
        // Width and height never go below 0 when the view lies off the map.
        var tiles = new Rect2I(x0, y0, Math.Max(0, x1 - x0 + 1), Math.Max(0, y1 - y0 + 1));
        // The road list is only rebuilt when the tile rectangle or the network changes.
        if (tiles == _viewTiles && !_roadsStale) return;
        _viewTiles = tiles;
        _roadsStale = false;

        _roadsInView.Clear();
        for (int y = tiles.Position.Y; y < tiles.End.Y; y++)
            for (int x = tiles.Position.X; x < tiles.End.X; x++)
            {
                int i = m.Index(x, y);
                if (Roads.IsRoad(m.Map, i)) _roadsInView.Add(i);
            }

        for (int i = _cars.Count - 1; i >= 0; i--)
            if (!_viewTiles.HasPoint(new Vector2I(_cars[i].Tile % m.Width, _cars[i].Tile / m.Width)))
                _cars.RemoveAt(i);
    }

    // Which cars are on each tile. The lists are emptied rather than dropped,
    // so they are reused.
    void Bucket()
    {
        foreach (var onTile in _onTile.Values) onTile.Clear();
        for (int i = 0; i < _cars.Count; i++)
        {
            if (!_onTile.TryGetValue(_cars[i].Tile, out var onThis)) _onTile[_cars[i].Tile] = onThis = [];
            onThis.Add(i);
        }
    }

    // How many cars a road tile should hold, from its volume against its capacity.
    static float Wanted(Mirror m, int i)
    {
        int jam = m.Map.Volume[i];
        if (jam == 0) return 0;
        float jammed = (float)jam / Capacity(m, i);
        // Volume 50 against capacity 100 gives 1.6 × 0.5 × 2 = 1.6 cars. Any nonzero volume asks
        // for at least 0.03.
        return Math.Max(MinCars, 2 * Math.Min(CarsAtCapacity * jammed, 3.2f));
    }

    static float Lane(Mirror m, int i) =>
        !Roads.IsStreet(m.Map, i) && !Roads.IsDirt(m.Map, i) ? RoadLane : StreetLane;

    static int Capacity(Mirror m, int i) =>
        Roads.IsDirt(m.Map, i) ? m.Tuning.DirtCapacity
        : Roads.IsStreet(m.Map, i) ? m.Tuning.StreetCapacity
        : m.Tuning.RoadCapacity;

    void Spawn(Mirror m, float dt)
    {
        if (_roadsInView.Count == 0) return;

        float total = 0, busiest = 0;
        foreach (int i in _roadsInView)
        {
            float w = Wanted(m, i);
            total += w;
            busiest = Math.Max(busiest, w);
        }
        // The total is capped at MaxCars.
        int want = Math.Min(MaxCars, (int)Math.Round(total));
        int missing = want - _cars.Count;
        if (missing <= 0 || busiest <= 0) return;

        // The first frame fills the road, the rest trickle in.
        bool first = _cars.Count == 0;
        // After the first frame, about half the target arrives per second, and at least one car.
        // With want 400 at 60 fps that is ceil(3.33) = 4 per frame.
        int pace = first ? missing : Math.Min(missing, (int)Math.Ceiling(want * dt / 2f));

        // One road per try until a body lands clear, with a bound on the tries.
        for (int made = 0, rolls = 0; made < pace && rolls < pace * 20; rolls++)
        {
            int tile = _roadsInView[_random.Next(_roadsInView.Count)];
            // Rejection sampling: a tile is kept with odds Wanted / busiest, so spawns land in
            // proportion to what each tile wants.
            if (_random.NextSingle() * busiest >= Wanted(m, tile)) continue;
            if (Closed(tile)) continue;
            // The first fill appears solid instead of fading in.
            var car = NewCar(m, tile, solid: first);
            if (car is not { } c || !HasRoom(m, c)) continue;
            _cars.Add(c);
            if (!_onTile.TryGetValue(tile, out var onThis)) _onTile[tile] = onThis = [];
            // Added to its bucket at once so later tries this frame see it in HasRoom.
            onThis.Add(_cars.Count - 1);
            made++;
        }
    }

    // Whether a new car clears the cars already on its tile and lane.
    bool HasRoom(Mirror m, Car car)
    {
        if (!_onTile.TryGetValue(car.Tile, out var near)) return true;
        float longest = SegmentLength(m, car);
        foreach (int i in near)
        {
            var other = _cars[i];
            // Same lane means the same real exit or the same entry. The new car's segment length
            // stands in for both.
            if (((other.Out == car.Out && other.Out >= 0) || other.In == car.In)
                && Math.Abs(other.T - car.T) * longest < (Length(other) + Length(car)) / 2 + Gap)
                return false;
        }
        return true;
    }

    Car? NewCar(Mirror m, int i, bool solid)
    {
        int x = i % m.Width, y = i / m.Width;
        int links = Roads.Links(m.Map, x, y);
        if (links == 0) return null;

        int dir;
        // This ends because links is nonzero. The picked side is taken as where the car came from,
        // so ChooseOut bars going back through it.
        do dir = _random.Next(8); while ((links & (1 << dir)) == 0);

        var c = new Car
        {
            Tile = i,
            In = (dir + 4) % 8,
            T = _random.NextSingle(),
            Pace = 0.85f + 0.3f * _random.NextSingle(),
            Left = _random.Next(MinTrip, MaxTrip + 1),
            Fade = solid ? 1 : 0,
            Seed = _random.Next(),
        };
        c.Out = ChooseOut(m, i, c.In);
        c.Speed = FreeSpeed(m, i) * c.Pace;
        return c;
    }

    // Roulette over the exits, weighted toward the busier tiles beyond. Going
    // straight is favoured, a slight bend is rare and a U-turn is barred.
    // -1 when there is no exit, which makes the car leave.
    int ChooseOut(Mirror m, int i, int dir)
    {
        int x = i % m.Width, y = i / m.Width;
        int links = Roads.Links(m.Map, x, y);

        var weight = new float[8];
        float total = 0;
        for (int d = 0; d < 8; d++)
        {
            if ((links & (1 << d)) == 0) continue;
            if (dir >= 0 && d == (dir + 4) % 8) continue;
            int nx = x + Roads.Dx[d], ny = y + Roads.Dy[d];
            float fullness = 1;
            if (m.InBounds(nx, ny))
            {
                int congestion = m.Map.Volume[m.Index(nx, ny)];
                // Volume 50 on capacity 100 gives 1 + 32 = 33; an off-map exit stays at 1.
                fullness += congestion * 64f / Capacity(m, m.Index(nx, ny));
            }
            if (d == dir) fullness *= 2f;
            else if (dir >= 0 && Math.Abs((d - dir + 12) % 8 - 4) == 1) fullness *= 0.1f;
            weight[d] = fullness;
            total += fullness;
        }
        // This happens when the only link is the U-turn, or there are none.
        if (total <= 0) return -1;

        float roll = _random.NextSingle() * total;
        for (int d = 0; d < 8; d++)
        {
            roll -= weight[d];
            // Zero weights are skipped. If float rounding leaves roll above 0, the result is -1.
            if (weight[d] > 0 && roll <= 0) return d;
        }
        return -1;
    }

    static float FreeSpeed(Mirror m, int i) =>
        Roads.IsDirt(m.Map, i) ? DirtSpeed
        : Roads.IsStreet(m.Map, i) ? StreetSpeed
        : RoadSpeed;

    void Drive(Mirror m, float dt)
    {
        for (int i = 0; i < _cars.Count; i++)
        {
            var c = _cars[i];
            float piled = m.Map.Traffic[c.Tile] / 128f;
            // Traffic 128 divides speed by 2.5, so a road's 40 drops to 16 at pace 1.
            float wanted = FreeSpeed(m, c.Tile) * c.Pace / (1 + JamSlowing * piled * piled);
            float ahead = RoomAhead(m, i, c, out bool yielding);

            c.Yield = yielding ? c.Yield + dt : c.Yield >= YieldSeconds ? c.Yield : 0;

            // A closed exit stops the car a body short of the tile's end.
            bool gated = GatedAhead(m, c);
            if (gated)
                ahead = Math.Min(ahead, (1 - c.T) * SegmentLength(m, c) + Length(c) / 2 + Gap - 1);

            // It stops a body clear of the one ahead, and slows over the body
            // after: close, but neither overlapping it nor coasting into it.
            float clear = Length(c) + Gap;
            if (ahead < clear) wanted = 0;
            else if (ahead < 2 * clear) wanted *= (ahead - clear) / clear;

            // Min(1, ...) keeps a large dt from overshooting the target speed.
            c.Speed += (wanted - c.Speed) * Math.Min(1, Acceleration * dt);
            // A wanted stop takes effect this frame rather than easing in.
            if (wanted == 0) c.Speed = Math.Min(c.Speed, Math.Max(0, ahead - clear) / Math.Max(dt, 0.001f));

            // Waiting at a closed tile is never counted as stuck, so it does not send the car
            // away.
            c.Stuck = c.Speed < 1 && !gated ? c.Stuck + dt : 0;
            if (c.Stuck > StuckSeconds) c.Leaving = true;

            float moved = c.Speed * dt;
            // Distance left over carries onto the next tile. The 0.9999 bound absorbs float error
            // at the segment end.
            while (moved > 0)
            {
                float longest = SegmentLength(m, c);
                float step = Math.Min(moved, (1 - c.T) * longest);
                c.T += step / longest;
                moved -= step;
                if (c.T < 0.9999f) break;

                // At the end of the segment the car moves onto the next tile,
                // or leaves where there is none.
                int x = c.Tile % m.Width, y = c.Tile / m.Width;
                int nx = c.Out < 0 ? -1 : x + Roads.Dx[c.Out];
                int ny = c.Out < 0 ? -1 : y + Roads.Dy[c.Out];
                if (c.Out < 0 || !m.InBounds(nx, ny))
                {
                    c.T = 1;
                    c.Leaving = true;
                    break;
                }
                c.Tile = m.Index(nx, ny);
                c.In = c.Out;
                c.Out = ChooseOut(m, c.Tile, c.In);
                c.T = 0;
                c.Yield = 0;
                // The trip ends after Left tiles.
                if (--c.Left <= 0) c.Leaving = true;
            }
            if (c.Out < 0) c.Leaving = true;

            // Car is a struct, so the edited copy must be written back.
            _cars[i] = c;
        }
    }

    // Whether the tile the car leaves onto is closed.
    bool GatedAhead(Mirror m, Car c)
    {
        if (c.Out < 0) return false;
        int nx = c.Tile % m.Width + Roads.Dx[c.Out];
        int ny = c.Tile / m.Width + Roads.Dy[c.Out];
        return m.InBounds(nx, ny) && Closed(m.Index(nx, ny));
    }

    // Every tenth seed is a truck, longer than a car. Keyed off the spawn seed
    // rather than stored.
    static float Length(Car c) => c.Seed % TruckEvery == 0 ? 13 : 9;

    static float SegmentLength(Mirror m, Car c) => RoadPath.Length(c.Tile, m.Width, c.In, c.Out);

    // Distance to whatever the car must stop for: a car ahead on its lane on
    // this tile or the next, or, at a busy junction, a car already entering it
    // from another side. Sets yielding when it is the junction that stops it.
    float RoomAhead(Mirror m, int self, Car c, out bool yielding)
    {
        yielding = false;
        float ahead = float.MaxValue;
        float tileLength = SegmentLength(m, c);

        if (_onTile.TryGetValue(c.Tile, out var onThis))
            foreach (int i in onThis)
            {
                if (i == self) continue;
                var o = _cars[i];
                bool same = (o.Out == c.Out && o.Out >= 0) || (o.In == c.In && o.In >= 0);
                if (!same || o.T < c.T) continue;
                // When two cars share a T, only the lower index stops for the other, so the two
                // never both wait.
                if (o.T == c.T && i < self) continue;

                float space = (o.T - c.T) * tileLength;
                // This is zero when both are the same kind.
                space += (Length(c) - Length(o)) / 2;
                ahead = Math.Min(ahead, space);
            }

        // And at the next tile's entrance, which is where its own queue forms.
        if (c.Out >= 0)
        {
            int nx = c.Tile % m.Width + Roads.Dx[c.Out];
            int ny = c.Tile / m.Width + Roads.Dy[c.Out];
            if (m.InBounds(nx, ny) && _onTile.TryGetValue(m.Index(nx, ny), out var next))
            {
                // A junction asks cars to yield only when it has at least three links and traffic
                // of at least YieldTraffic.
                bool junction = System.Numerics.BitOperations.PopCount((uint)Roads.Links(m.Map, nx, ny)) >= 3
                    && m.Map.Traffic[m.Index(nx, ny)] >= YieldTraffic;
                foreach (int i in next)
                {
                    var o = _cars[i];
                    // A body arriving by the same road sits on this car's lane.
                    if (o.In == c.Out)
                    {
                        ahead = Math.Min(ahead,
                            (1 - c.T) * tileLength
                            + o.T * SegmentLength(m, o)
                            + (Length(c) - Length(o)) / 2);
                        continue;
                    }

                    // Yield to a car just entering the junction from another
                    // side, but not for longer than YieldSeconds.
                    if (!junction || o.In == (c.Out + 4) % 8 || o.T >= 0.5f || c.Yield >= YieldSeconds)
                        continue;
                    float stop = (1 - c.T) * tileLength + Length(c) / 2 + Gap - 1;
                    if (stop < ahead) { ahead = stop; yielding = true; }
                }
            }
        }
        return ahead;
    }

    void Fade(float dt)
    {
        for (int i = _cars.Count - 1; i >= 0; i--)
        {
            var c = _cars[i];
            // A car fades fully in or out over FadeSeconds.
            c.Fade = Math.Clamp(c.Fade + (c.Leaving ? -dt : dt) / FadeSeconds, 0, 1);
            if (c.Leaving && c.Fade <= 0) _cars.RemoveAt(i);
            else _cars[i] = c;
        }
    }
}
