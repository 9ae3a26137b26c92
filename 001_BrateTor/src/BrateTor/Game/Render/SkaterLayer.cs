using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>
/// Skaters riding a park's half-pipe, bowl and street line for a spell of fifty seconds, with
/// groups of people close by chatting, sitting on the benches, watching the pipe or strolling
/// along the edge. Whether a park is busy, and who is there, changes from spell to spell.
/// The layer fades in with zoom and its clock only runs while the game does.
///
/// The figures are hidden behind the park's covers and clipped against the ground in front of
/// them. Everything is drawn straight to the screen through one mesh, not through the scene tree.
/// </summary>
public partial class SkaterLayer : Node2D
{
    /// <summary>Below this zoom nothing is drawn.</summary>
    private const float MinZoom = 1f;
    /// <summary>From here on it's all there.</summary>
    private const float FullZoom = 1.5f;

    /// <summary>How long a spell lasts, busy or quiet.</summary>
    private const float SpellSeconds = 50;
    /// <summary>Share of spells in which a park is busy.</summary>
    private const float BusyChance = .35f;
    /// <summary>Skaters on a park at once, at most.</summary>
    private const int MostSkaters = 3;
    /// <summary>Seconds between one skater dropping in and the next, rather than all at once.</summary>
    private const float Stagger = 3;
    /// <summary>How long a figure takes to fade in or out.</summary>
    private const float FadeSeconds = .8f;

    /// <summary>One swing of the half-pipe, wall to wall and back.</summary>
    private const float PipeSeconds = 3.2f;
    /// <summary>How far across the pipe a skater reaches, of its half-width.</summary>
    private const float PipeSwing = .92f;
    /// <summary>One lap around the bowl.</summary>
    private const float BowlLap = 3.6f;
    /// <summary>How often a bowl skater carves out wide and back in.</summary>
    private const float BowlCarve = 1.8f;

    /// <summary>Metres per second along the street line.</summary>
    private const float StreetSpeed = 11f;

    /// <summary>Fewest people in a chatting group.</summary>
    private const int FewestGroups = 2;
    /// <summary>Most groups at a park in an ordinary spell.</summary>
    private const int MostGroups = 4;
    /// <summary>Groups at a park in a spell that was started on purpose.</summary>
    private const int StartedGroups = 5;

    /// <summary>How long one person in a chat talks before the next one does.</summary>
    private const float TalkSeconds = 2.5f;
    /// <summary>How often a watcher cheers.</summary>
    private const float CheerEvery = 7;
    /// <summary>
    /// How long each cheer lasts.
    /// </summary>
    private const float CheerSeconds = 1;

    /// <summary>A stroller's pace.</summary>
    private const float StrollSpeed = 2.5f;
    /// <summary>Steps per second while strolling.</summary>
    private const float Strides = 1.6f;

    /// <summary>A skater from the ground to the top of their head, board included — the one height every surface is measured in.</summary>
    private const float SkaterHeight = 4.35f;

    /// <summary>How much the line of sight rises per metre toward the viewer.</summary>
    private const float Sight = 1.125f;
    /// <summary>How far toward the viewer the ground is searched for what hides a figure.</summary>
    private const float SightReach = 16f;

    /// <summary>The height field the figures' mesh is drawn over — set before Show.</summary>
    public required HeightField Heights { get; init; }

    /// <summary>The view's zoom this frame — drives the whole layer's fade in and out.</summary>
    private float _zoom = MinZoom;

    public void SetZoom(float zoom) => _zoom = zoom;

    private VehicleMesh? _mesh;

    public void Show(IReadOnlyList<Park> parks, Mirror mirror, Iso iso)
    {
        // A copy, so later changes to the caller's list don't reach the layer.
        _parks = parks.ToArray();
        _mirror = mirror;
        // Made once and reused across Show calls.
        _mesh ??= new VehicleMesh { Heights = Heights };
        _mesh.View = iso.Ground;
        // Nothing to animate without parks.
        SetProcess(_parks.Length > 0);
        QueueRedraw();
    }

    private Park[] _parks = [];
    private Mirror? _mirror;
    /// <summary>Game time only — a paused game freezes the park.</summary>
    private double _clock;
    /// <summary>
    /// Refilled on every draw.
    /// </summary>
    private readonly List<Figure> _figures = [];
    /// <summary>Parks with a spell started on purpose, and when it started.</summary>
    private readonly Dictionary<int, double> _started = new();

    /// <summary>A busy spell now at each of these parks. Each begins fresh, even somewhere already in one.</summary>
    public void Start(IEnumerable<int> ids)
    {
        // Overwrites any start time, so a park already in a started spell starts over.
        foreach (int id in ids) _started[id] = _clock;
        QueueRedraw();
    }

    /// <summary>Ends every started spell at once and returns how many there were.</summary>
    public int Stop()
    {
        int n = _started.Count;
        _started.Clear();
        QueueRedraw();
        return n;
    }

    public override void _Process(double delta)
    {
        if (_mirror is not { } m) return;
        // A long frame counts as a tenth of a second at most, so a hitch doesn't jump the park
        // forward. The faster speeds run the park at the same rate as normal; any other speed
        // leaves it still.
        if (m.Speed is Speed.X1 or Speed.X2 or Speed.X3) _clock += Math.Min(delta, 0.1);
        // At zoom 1.25 this is .5.
        float alpha = Mathf.Clamp((_zoom - MinZoom) / (FullZoom - MinZoom), 0, 1);
        Modulate = new Color(1, 1, 1, alpha);
        // Hidden, so the redraw is skipped.
        if (IsVisibleInTree()) QueueRedraw();
    }

    public override void _Draw()
    {
        // Fully faded means nothing to draw.
        if (_mesh is not { } mesh || _parks.Length == 0 || Modulate.A <= 0) return;

        // The visible rect in canvas coordinates, grown by 80 so that a park whose centre is just
        // off-screen still draws the figures reaching onto it.
        Rect2 screen = (GetCanvasTransform().AffineInverse() * GetViewportRect()).Grow(80);
        _figures.Clear();
        foreach (var p in _parks)
            if (screen.HasPoint(mesh.OnGround(p.Center))) AddFigures(mesh, p);
        if (_figures.Count == 0) return;

        // Back to front: a smaller screen Y is farther away, so nearer figures paint over farther
        // ones.
        _figures.Sort((p, q) => p.Depth.CompareTo(q.Depth));
        mesh.Clear();
        foreach (var f in _figures)
            if (f.Pose == Pose.Skate) DrawSkater(mesh, f.At, f.Ahead, f.Z, f.Clip, f.Alpha, f.Seed);
            else DrawPerson(mesh, f);
        mesh.Flush(GetCanvasItem());
    }

    private void AddFigures(VehicleMesh mesh, Park park)
    {
        int id = park.Id;
        float angle = (int)park.Facing * Mathf.Pi / 2;
        float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);

        // Each park's spells are shifted by its own share of a spell, so parks don't all change at
        // once. With a draw of .4 the shift is 20 s: at a clock of 35 the beginning is 55, so this
        // is spell 1, 5 s in.
        double beginning = _clock + Hash(id, 0, 1) * SpellSeconds;
        long spell = (long)Math.Floor(beginning / SpellSeconds);
        float into = (float)(beginning - spell * SpellSeconds);

        bool busy = Hash(id, spell, 2) < BusyChance;
        // One to three skaters, and two to four groups below: a draw under 1, times 3, floors to
        // 0, 1 or 2.
        int skaters = 1 + (int)(Hash(id, spell, 3) * 3);
        int groups = 2 + (int)(Hash(id, spell, 5) * 3);

        if (_started.TryGetValue(id, out double since))
        {
            // A started spell runs one spell's length; after that the park goes back to its timed
            // spells.
            if (_clock - since < SpellSeconds)
            {
                into = (float)(_clock - since);
                // Ordinary spell numbers are never negative, so a started spell draws its cast
                // from numbers of its own. The start time counts in tenths: a park started at
                // 12.34 s is spell -124, and a restart a tenth or more later gets a new cast.
                spell       = -1 - (long)(since * 10);
                busy        = true;
                skaters     = MostSkaters;
                groups = 5;
            }
            else _started.Remove(id);
        }

        if (!busy) return;

        int line = (int)(Hash(id, spell, 4) * 3);

        Vector2 toViewer = mesh.View.AffineInverse().BasisXform(new Vector2(0, 1)).Normalized();
        // Screen-down traced back onto the ground points toward the viewer. Turning it back by the
        // park's facing puts it in the park's own frame, which is where Clip measures the surface.
        toViewer = new Vector2(cos * toViewer.X + sin * toViewer.Y, -sin * toViewer.X + cos * toViewer.Y);

        // A point on the park ('x' along it, 'y' out from it), turned the way the park faces and placed at its centre.
        Vector2 Ground(Vector2 p) => park.Center + new Vector2(cos * p.X - sin * p.Y, sin * p.X + cos * p.Y);

        // How far a figure is into arriving or leaving, from 0 (gone) to 1 (fully there).
        float Breath(float arrive, float leave) => Mathf.Clamp(Mathf.Min(into - arrive, leave - into) / FadeSeconds, 0, 1);

        // Places a figure on the park, drops it if a cover hides its middle or the ground in front hides all of it, and otherwise adds it clipped to what can be seen.
        void Add(Vector2 at, Vector2 ahead, float z, float alpha, int seed, Pose pose = Pose.Skate, float time = 0)
        {
            Vector2 middle = Ground(at), axle = Ground(at + ahead) - middle;
            // The test point is 2.5 up from the surface, about the middle of a figure.
            if (Covered(park, mesh.Up(middle, z + 2.5f))) return;
            float clip = Clip(at, z, toViewer);
            // A figure clipped at or above its head has nothing left to draw. Depth is the foot
            // point's screen Y less the height, and it is the key the figures are sorted by.
            if (clip < z + SkaterHeight) _figures.Add(new Figure(mesh.OnGround(middle).Y - z, middle, axle, z, clip, alpha, seed, pose, time));
        }

        for (int i = 0; i < skaters; i++)
        {
            // Skaters arrive 3 s apart and leave 2.1 s apart: the third arrives at 6 s and leaves
            // at 45.8 s.
            float into0 = i * Stagger, leave = SpellSeconds - i * Stagger * .7f;
            float alpha = Breath(into0, leave);
            if (alpha <= 0) continue;

            int seed0 = (int)(Hash(id, spell, 10 + i) * 10_000);
            // Each skater takes the next line round from the drawn one, so three skaters cover all
            // three lines. Time counts from the skater's own arrival and is never negative here,
            // because alpha is above zero only after it.
            var (at, ahead) = Ride((Line)((line + i) % 3), into - into0, seed0);
            Add(at, ahead, LotModels.SkateSurface(at.X, at.Y), alpha, seed0);
        }

        int talker = (int)(Hash(id, spell, 6) * Groups.Length);
        // The step is 1, 3 or 5. Being odd, it shares no factor with the eight groups, so up to
        // eight picks never land on the same group twice. With a start of 2 and a step of 3, five
        // groups are 2, 5, 0, 3 and 6.
        int step = 1 + 2 * (int)(Hash(id, spell, 7) * 3);
        for (int g = 0; g < groups; g++)
        {
            var group = Groups[(talker + g * step) % Groups.Length];
            int fewest = group.Doing == Doing.Chat ? FewestGroups : 1;
            // From the fewest up to the group's Most, both included; a chat of at most three gets
            // two or three.
            int members = fewest + (int)(Hash(id, spell, 20 + g) * (group.Most - fewest + 1));
            for (int i = 0; i < members; i++)
            {
                // Group g's members arrive from 1.5 + 4g s, 0.7 s apart, and leave from 50 - 2g s,
                // 0.5 s apart.
                float into2 = FullZoom + g * 4 + i * .7f;

                float leave = SpellSeconds - g * 2 - i * .5f;
                float alpha = Breath(into2, leave);
                if (alpha <= 0) continue;

                // i never reaches 4, so each group's salts stay apart from the next group's.
                int seed = (int)(Hash(id, spell, 40 + g * 4 + i) * 10_000);
                float time = into - into2;
                var (at, ahead, pose) = Onlooker(group, i, members, time, seed);
                Add(at, ahead, LotModels.SkateSurface(at.X, at.Y), alpha, seed, pose, time);
            }
        }
    }

    /// <summary>Where someone in a group stands and what they're doing at a given time — time being `into` minus when they arrived.</summary>
    private static (Vector2 At, Vector2 Ahead, Pose Pose) Onlooker(Group group, int i, int members, float time, int seed)
    {
        switch (group.Doing)
        {
            case Doing.Chat:
            {
                Vector2 mid = group.Spots[0];
                float angle = Mathf.Tau * i / members + (seed % 7) * .3f;
                float distance = members == 2 ? 1.2f : 1.5f;
                Vector2 speaker = mid + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
                // Members arrive .7 s apart, so adding that back gives every member the same clock.
                int talking = (int)Mathf.PosMod(Mathf.Floor((time + i * .7f) / TalkSeconds), members);
                return (speaker, (mid - speaker).Normalized(), talking == i ? Pose.Talk : Pose.Stand);
            }
            case Doing.Sit:
                return (group.Spots[i % group.Spots.Length], group.Facing, Pose.Sit);
            case Doing.Watch:
            {
                Vector2 spot = group.Spots[i % group.Spots.Length];
                // A cheer lasts 1 s of every 7. The seed shifts each watcher by up to 6.37 s, so
                // they don't cheer in step.
                bool cheering = Mathf.PosMod(time + (seed % 50) * .13f, CheerEvery) < CheerSeconds;
                return (spot, group.Facing, cheering ? Pose.Cheer : Pose.Stand);
            }
            default:
            {
                var corners = group.Spots;
                float side = corners[0].DistanceTo(corners[1]);
                // The lap runs over twice the side: out along the first half, back along the
                // second. With a 48 m side, a lap of 60 is a quarter of the way back.
                float lap = Mathf.PosMod(time * StrollSpeed + (seed % 97) / 97f * side * 2, side * 2);
                bool back = lap > side;
                var position = back ? corners[1].Lerp(corners[0], lap / side - 1) : corners[0].Lerp(corners[1], lap / side);
                var heading = back ? corners[0] - corners[1] : corners[1] - corners[0];
                return (position, heading.Normalized(), Pose.Walk);
            }
        }
    }

    /// <summary>Where a skater is and which way they're heading on the line they ride, at time `time`.</summary>
    private static (Vector2 At, Vector2 Ahead) Ride(Line line, float time, int seed)
    {
        var (pipeY, pipeHalf, bowlCentre, bowlMax, bowlMin, _, _, _) = LotModels.SkateLines;
        float phase = (seed % 997) / 997f;

        switch (line)
        {
            case Line.Pipe:
            {
                // Back and forth across the pipe, facing the way the swing goes.
                float phased = Mathf.Tau * (time / PipeSeconds + phase);
                float across = pipeHalf * PipeSwing * Mathf.Sin(phased);
                var ride = new Vector2(across, pipeY);
                // This is the sign of the swing's rate of change, so the skater turns to face the
                // other wall at each end.
                var ahead = new Vector2(Mathf.Cos(phased) >= 0 ? 1 : -1, 0);
                return (ride, ahead);
            }
            case Line.Bowl:
            {
                int direct = seed % 2 == 0 ? 1 : -1;   // either way round
                float angle = direct * Mathf.Tau * (time / BowlLap + phase);
                float half2 = (bowlMax + bowlMin) / 2, swing = (bowlMax - bowlMin) * .38f;
                // The radius stays within 38% of the gap either side of the middle, inside the
                // bowl's limits: with limits of 10 and 4 it swings 7 ± 2.28.
                float radius = half2 + swing * Mathf.Sin(Mathf.Tau * time / BowlCarve);   // carving out wide and back in
                var ring = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                var ride = new Vector2(bowlCentre.X, bowlCentre.Y) + ring * radius;
                var heading = new Vector2(-ring.Y, ring.X) * direct;   // along the ring, the way riding takes it
                return (ride, heading);
            }
        }

        // The street line is a closed loop, ridden along its smoothed polyline.
        float at = Mathf.PosMod(time * StreetSpeed + phase * StreetLength, StreetLength);
        int edge = Array.BinarySearch(StreetAt, at);
        if (edge < 0) edge = Math.Max(0, ~edge - 1);   // a negated insertion point: the edge `at` is in
        int next = (edge + 1) % Street.Length;
        // The last edge closes the loop back to the first point, so it ends at StreetLength.
        float span = (edge + 1 < StreetAt.Length ? StreetAt[edge + 1] : StreetLength) - StreetAt[edge];
        // Two equal waypoints would give a zero span.
        float lift = span > 0 ? (at - StreetAt[edge]) / span : 0;
        return (Street[edge].Lerp(Street[next], lift), (Street[next] - Street[edge]).Normalized());
    }

    /// <summary>A closed loop smoothed through its own corners (Catmull-Rom) in fine straight steps, so the waypoints read as one curve.</summary>
    private static Vector2[] Loop(Vector2[] p, int steps)
    {
        int n = p.Length;
        // Each waypoint starts `steps` samples toward the next. u = 1 is left out, since it is the
        // next waypoint's u = 0. Fourteen waypoints at 24 steps give 336 points.
        var smooth = new Vector2[n * steps];
        for (int i = 0; i < n; i++)
        {
            var prev = p[(i - 1 + n) % n];
            var a = p[i];
            var b = p[(i + 1) % n];
            var after = p[(i + 2) % n];
            for (int s = 0; s < steps; s++)
            {
                float u = (float)s / steps;
                float u2 = u * u, u3 = u2 * u;
                // At u = 0 this is exactly `a`, so the curve passes through every waypoint.
                smooth[i * steps + s] = .5f * ((2 * a) + (b - prev) * u + ((2 * prev) - (5 * a) + (4 * b) - after) * u2 + ((3 * a) - prev - (3 * b) + after) * u3);
            }
        }
        return smooth;
    }

    /// <summary>How far along a closed polyline each point is, and how long the whole loop is (including the last point back to the first, the way a skater rides the closed loop).</summary>
    private static float[] Distances(Vector2[] points, out float length)
    {
        var at = new float[points.Length];
        for (int i = 1; i < points.Length; i++) at[i] = at[i - 1] + points[i].DistanceTo(points[i - 1]);
        // Needs at least one point.
        length = at[^1] + points[^1].DistanceTo(points[0]);
        return at;
    }

    /// <summary>The lowest height, in half-metre steps from `z`, from which a figure at `at` can be seen past the ground toward the viewer; `z + SkaterHeight` if none of it can.</summary>
    private static float Clip(Vector2 at, float z, Vector2 toViewer)
    {
        for (float o = z; o < z + SkaterHeight; o += .5f)
        {
            bool blocked = false;
            for (float d = .5f; d <= SightReach && !blocked; d += .5f)
            {
                Vector2 here = at + toViewer * d;
                // The sight line rises 1.125 per metre, and ground above it blocks. At height 0
                // and 2 m out, ground above 2.25 blocks.
                blocked = LotModels.SkateSurface(here.X, here.Y) > o + Sight * d;
            }
            if (!blocked) return o;
        }
        return z + SkaterHeight;
    }

    /// <summary>Whether one of the park's covers is painted over `point` — each cover is a screen rect with its painted footprint as an image.</summary>
    private static bool Covered(Park park, Vector2 point)
    {
        foreach (var (rect, image) in park.Covers)
            if (rect.HasPoint(point) && image.GetPixelv((Vector2I)(point - rect.Position)).A > 0) return true;
        return false;
    }

    private static void DrawSkater(VehicleMesh mesh, Vector2 at, Vector2 ahead, float z, float clip, float alpha, int seed)
    {
        Vector2 across = new(-ahead.Y, ahead.X);
        Color Paint(Color c) { c.A = alpha; return c; }
        // Distinct per figure, and the same every frame.
        Color shirt = Paint(WalkerLayer.Shirts[seed % WalkerLayer.Shirts.Length]);
        Color trousers = Paint(WalkerLayer.Trousers[(seed / 7) % WalkerLayer.Trousers.Length]);
        Color skin = Paint(WalkerLayer.Skins[(seed / 31) % WalkerLayer.Skins.Length]);
        Color board = Paint(Boards[(seed / 3) % Boards.Length]);
        float body = z + .45f;
        // The shadow lies on the ground, so it shows only when the feet aren't clipped.
        if (z >= clip) mesh.Quad(mesh.Corners(at, ahead, across, 2.4f, 1.2f, z), Shadow * new Color(1, 1, 1, alpha));

        void Box(Vector2 middle, float length, float width, float floor, float top, Color paint, Color? lid = null)
        {
            // Parts wholly below the clip are dropped; those crossing it start at the clip.
            if (top > clip) mesh.Box(middle, ahead, length, width, Math.Max(floor, clip), top, paint, lid);
        }

        Box(at, 2.4f, .8f, z + .1f, body, board, Grip * new Color(1, 1, 1, alpha));

        Vector2 tail = at - ahead * .6f, nose = at + ahead * .6f;
        if (mesh.OnGround(tail).Y > mesh.OnGround(nose).Y) (tail, nose) = (nose, tail);   // the nearer leg is drawn last

        Box(tail, .5f, .6f, body, body + 1.5f, trousers);
        Box(nose, .5f, .6f, body, body + 1.5f, trousers);
        Box(at, 1.3f, .8f, body + 1.4f, body + 3, shirt);
        if (body + 2.5f > clip) mesh.Bar(mesh.Up(at - ahead * 1.4f, body + 2.5f), mesh.Up(at + ahead * 1.4f, body + 2.7f), .6f, skin);
        Box(at, .8f, .8f, body + 3, body + 3.9f, skin);
    }

    /// <summary>Someone on foot by the park: sitting, standing, talking, cheering or walking.</summary>
    private static void DrawPerson(VehicleMesh mesh, Figure f)
    {
        Vector2 at = f.At, ahead = f.Ahead, across = new(-ahead.Y, ahead.X);
        float z = f.Z, clip = f.Clip;
        Color Paint(Color c) { c.A = f.Alpha; return c; }
        Color shirt = Paint(WalkerLayer.Shirts[f.Seed % WalkerLayer.Shirts.Length]);
        Color trousers = Paint(WalkerLayer.Trousers[(f.Seed / 7) % WalkerLayer.Trousers.Length]);
        Color skin = Paint(WalkerLayer.Skins[(f.Seed / 31) % WalkerLayer.Skins.Length]);

        void Box(Vector2 middle, float length, float width, float floor, float top, Color paint)
        {
            if (top > clip) mesh.Box(middle, ahead, length, width, Math.Max(floor, clip), top, paint, null);
        }

        void Arm(Vector2 from, float fromZ, Vector2 to, float toZ)
        {
            if (Math.Min(fromZ, toZ) > clip) mesh.Bar(mesh.Up(from, fromZ), mesh.Up(to, toZ), .6f, skin);
        }

        if (f.Pose == Pose.Sit)
        {
            Box(at + ahead * 1.1f, .4f, 1.2f, 0, z, trousers);
            Box(at + ahead * .6f, 1.2f, 1.2f, z - .1f, z + .4f, trousers);
            Box(at, .8f, 1.4f, z + .3f, z + 1.9f, shirt);
            Box(at, .8f, .8f, z + 1.9f, z + 2.8f, skin);
            // Sitters get no shadow and no arms.
            return;
        }

        if (z >= clip) mesh.Quad(mesh.Corners(at, ahead, across, 1.8f, 1.8f, z), Shadow * new Color(1, 1, 1, f.Alpha));
        // Legs swing opposite ways, 0.35 each side, 1.6 strides a second; other poses keep the
        // legs still.
        float stride = f.Pose == Pose.Walk ? .35f * Mathf.Sin(f.Time * Strides * Mathf.Tau) : 0;
        Vector2 left = at - across * .3f + ahead * stride, right = at + across * .3f - ahead * stride;
        // The nearer leg is drawn last.
        if (mesh.OnGround(left).Y > mesh.OnGround(right).Y) (left, right) = (right, left);
        Box(left, .6f, .5f, z, z + 1.8f, trousers);
        Box(right, .6f, .5f, z, z + 1.8f, trousers);
        Box(at, .8f, 1.4f, z + 1.7f, z + 3.4f, shirt);
        if (f.Pose == Pose.Talk)
        {
            float talking = .35f * Mathf.Sin(f.Time * 5);   // the hand bobbing while speaking
            Vector2 turned = at + across * .75f;   // one shoulder out from the middle
            Arm(turned, z + 3.1f, turned + ahead * 1.1f, z + 2.6f + talking);
        }
        else if (f.Pose == Pose.Cheer)
        {
            float wave = .25f * Mathf.Sin(f.Time * 14);
            foreach (float side in new[] { -1f, 1 })
                Arm(at + across * (.75f * side), z + 3.2f, at + across * ((1 + wave) * side), z + 4.9f);
        }
        Box(at, .8f, .8f, z + 3.4f, z + 4.3f, skin);
    }

    /// <summary>A deterministic `[0,1)` draw from a park's id, a spell's number and a salt — always the same for the same arguments.</summary>
    private static float Hash(int id, long spell, int salt)
    {
        long s = id * -7046029254386353131L ^ spell * -4417276706812531889L ^ salt * 1609587929392839161L;
        long x = (s ^ (s >>> 31)) * -4658895280553007687L;
        // Only 24 bits are kept, so the draw is at most 16777215/16777216 and never reaches 1.
        // That keeps every `Hash * 3` below 3.
        return ((ulong)((x ^ (x >>> 29)) >>> 40)) / (float)(1 << 24);
    }

    private static Group[] MakeGroups()
    {
        var (pipeY, _, _, _, _, _, deckX, benches) = LotModels.SkateLines;
        Vector2 bench = new(benches.X, benches.Y);
        // Watchers stand 4.5 either side of the pipe's line.
        float near = pipeY - 4.5f, far = pipeY + 4.5f;
        return
        [
            new(Doing.Chat, [new(-17, -19.5f)], Vector2.Zero, 3),
            new(Doing.Sit, [new(-bench.X - 1.3f, bench.Y - .1f), new(-bench.X + 1.3f, bench.Y - .1f)], new(0, -1), 2),
            new(Doing.Sit, [new(bench.X - 1.3f, bench.Y - .1f), new(bench.X + 1.3f, bench.Y - .1f)], new(0, -1), 2),
            new(Doing.Watch, [new(-deckX, near), new(-deckX, far)], new(1, 0), 2),
            new(Doing.Watch, [new(deckX, far), new(deckX, near)], new(-1, 0), 2),
            new(Doing.Chat, [new(29.8f, -2)], Vector2.Zero, 2),
            new(Doing.Chat, [new(-3, -20.5f)], Vector2.Zero, 3),
            new(Doing.Stroll, [new(-24, -25.8f), new(24, -25.8f)], Vector2.Zero, 1),
        ];
    }

    private static readonly Color Shadow = new(0, 0, 0, .25f);
    // Tints for the board only.
    private static readonly Color[] Boards = [
        new(.9f, .3f, .45f), new(.25f, .7f, .75f), new(.95f, .78f, .2f), new(.45f, .75f, .3f), new(.95f, .5f, .2f)];
    private static readonly Color Grip = new(.12f, .12f, .13f);

    private static readonly Group[] Groups = MakeGroups();

    /// <summary>The street line's waypoints, smoothed into a closed loop.</summary>
    private static readonly Vector2[] Street = Loop([
        new(-25, -14), new(-6, -14), new(-1, -8), new(-10, -5.5f), new(-18, -4), new(-19, 3), new(-13, 3),
        new(13, 3), new(18, 4.5f), new(16, 7.5f), new(0, 7.5f), new(-22, 7.5f), new(-27, 1), new(-27, -9)], 24);
    private static readonly float StreetLength;
    /// <summary>
    /// StreetLength is set through the out argument while StreetAt is initialised. Static fields
    /// initialise in textual order, so Street must stay above this line or Distances would be
    /// handed null.
    /// </summary>
    private static readonly float[] StreetAt = Distances(Street, out StreetLength);

    /// <summary>
    /// Spots by Doing: a chat's middle, the seats or standing spots, or a stroll's two ends. Most
    /// is the largest number of members.
    /// </summary>
    private readonly record struct Group(Doing Doing, Vector2[] Spots, Vector2 Facing, int Most);

    public readonly record struct Park(Vector2 Center, Facing Facing, int Id, (Rect2, Image)[] Covers);

    /// <summary>
    /// Depth orders the drawing; Time is seconds since the figure arrived.
    /// </summary>
    private readonly record struct Figure(float Depth, Vector2 At, Vector2 Ahead, float Z, float Clip, float Alpha, int Seed, Pose Pose, float Time);

    private enum Doing
    {
        Chat,
        Sit,
        Watch,
        Stroll,
    }

    private enum Line
    {
        Pipe,
        Bowl,
        Street,
    }

    private enum Pose
    {
        Skate,
        Stand,
        Talk,
        Cheer,
        Sit,
        Walk,
    }
}
