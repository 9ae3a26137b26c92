using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Sim;
using static BrateTor.Sim.Roads;
// Fire engines rolling the town.

namespace BrateTor.Game.Render;

public partial class EngineLayer : Node2D
{
	// LOD: engines show from `MinZoom`; the crew and the water return at street level.
	const float MinZoom = 0.12f, FullZoom = 0.20f, FadeSeconds = 0.4f;
	// Ticks behind the newest snapshot, extrapolated beyond by at most `MaxAheadTicks`.
	const double LagTicks = 1.5, MaxAheadTicks = 0.5;
	const double StartDrift = 0.002;
	// Clock steering: seconds of slew per second of tick error,
	// capped at `MaxSteer` per snapshot, kept for the newest few snapshots.
	const double Steer = 2.0, MaxSteer = 0.15;
	const int Kept = 4;

	// Dense markers: a dot with rippling rings below this zoom, for all engines.
	const float MarkerZoom = 0.40f, MarkerFull = 0.25f, DotRadius = 3.2f;
	const float RippleReach = 22, RippleSeconds = 0.9f, FlashSeconds = 0.25f;

	const float RoadLane = 4.25f, StreetLane = 2.5f, Length = 15, Width = 5.6f;
	const float CrewSeconds = 0.35f, WaterSeconds = 0.2f;

	const float CrewZoom = 0.45f, CrewFull = 0.7f;
	const float HoseOut = 11, PumpOut = 4.6f, NozzleReach = 2.4f, NozzleHeight = 3.4f;
	const float SweepAngle = 0.4f, SweepAcross = 13, SweepAlong = 5;
	const float JetBow = 0.08f, JetSpread = 2.6f;
	const int Streaks = 24, SplashDrops = 10;
	const float StreakRate = 3;

	// Colours: the engine's paint, glass, ladder, bumper and lights; the crew's
	// coat, stripe, boots, helmet and face; the hose, the nozzle and the water.
	static readonly Color Paint     = new(0.80f, 0.12f, 0.10f, 1), Glass     = new(0.16f, 0.20f, 0.26f, 1);
	static readonly Color Ladder    = new(0.78f, 0.78f, 0.76f, 1), Bumper    = new(0.90f, 0.90f, 0.88f, 1);
	static readonly Color LightRed  = new(1.00f, 0.22f, 0.15f, 1), LightOff  = new(0.45f, 0.12f, 0.10f, 1);
	static readonly Color Shadow    = new(0, 0, 0, 0.30f), Coat     = new(0.74f, 0.60f, 0.32f, 1);
	static readonly Color Stripe    = new(0.95f, 0.88f, 0.25f, 1), Boots    = new(0.16f, 0.16f, 0.17f, 1);
	static readonly Color Helmet    = new(0.92f, 0.78f, 0.16f, 1), Face     = new(0.90f, 0.72f, 0.56f, 1);
	static readonly Color Hose      = new(0.86f, 0.82f, 0.70f, 1), Nozzle   = new(0.30f, 0.30f, 0.32f, 1);
	static readonly Color Jet       = new(0.78f, 0.88f, 1, 0.35f), Core     = new(0.95f, 0.98f, 1, 0.9f);
	static readonly Color Mist      = new(0.92f, 0.96f, 1, 0.5f), Steam     = new(0.88f, 0.88f, 0.90f, 0.4f);

	public required HeightField Heights { get; init; }

	/// <summary>
	/// The front node on which the water jets are drawn (see <see cref="DrawSpray"/>).
	/// </summary>
	public Node2D Front { get; } = new EngineFront { Name = "FireEnginesFront" };

	/// <summary>
	/// The flame at the lot being worked, for the nozzle to aim at (04 Buildings:
	/// the draw-time looks). Null when there is no fire left to show.
	/// </summary>
	public System.Func<int, Vector2?> FlameAt { get; set; } = _ => null;

	// The view transform and whether the town is drawn raised, passed to the mesh.
	public Transform2D View { get; set; } = Transform2D.Identity;
	public bool Raised { get; set; } = true;

	readonly Dictionary<int, Engine> _engines = new();
	readonly List<(float Y, Engine E, Vector2 At, Vector2 Ahead)> _order = new();
	Mirror _mirror;
	int _tick = -1;
	float _zoom = 1, _clock;
	VehicleMesh _mesh;
	double _shownTick, _start;
	int _rate;

	public override void _Ready() => ((EngineFront)Front).Layer = this;
	public void SetZoom(float zoom) => _zoom = zoom;
	public void Reset() => QueueRedraw();

	/// <summary>
	/// Follows the shown snapshot, keeping the tick clock and recording each
	/// engine's place along its route for the newest snapshots.
	/// </summary>
	public void Refresh(Mirror mirror, MirrorChanges changes)
	{
		bool fresh = !ReferenceEquals(_mirror, mirror) || changes.Full;
		_mirror = mirror;
		if (fresh) _engines.Clear();

		// Clock steering: the clock restarts `LagTicks` behind the newest snapshot,
		// is re-based when the speed changes, and otherwise drifts toward the
		// newest tick by at most `StartDrift` per tick.
		int rate = SimHost.TicksPerSecond(mirror.Speed);
		double now = Now();
		if (fresh) _shownTick = mirror.Tick - LagTicks;
		if (fresh || rate != _rate)
		{
			_rate = rate;
			// With rate > 0 only, which also avoids dividing by zero. This sets the clock so that
			// (now - _start) * rate equals _shownTick + LagTicks. For example, at tick 100 and 20
			// ticks per second, _start is now - 5 s.
			if (rate > 0) _start = now - (_shownTick + LagTicks) / rate;
		}
		// A repeat of the same tick would add a duplicate place and a zero-length segment, so it
		// stops here unless the state was just reset.
		if (mirror.Tick == _tick && !fresh) return;
		// Counts the ticks since the last snapshot, at least 1.
		int pasted = Mathf.Max(1, mirror.Tick - _tick);
		_tick = mirror.Tick;
		// This only ever pushes _start later, by at most StartDrift per elapsed tick (3 ticks give
		// 0.006 s). It never goes past the moment the clock reads exactly the newest tick.
		if (rate > 0 && !fresh)
			_start = Mathf.Min(now - (double)mirror.Tick / rate, _start + StartDrift * pasted);

		var arrivals = new HashSet<int>();
		foreach (EngineView d in mirror.Engines)
		{
			arrivals.Add(d.Id);
			if (!_engines.TryGetValue(d.Id, out Engine e) || e.Gone)
				_engines[d.Id] = e = new Engine { View = d, Along = d.Along, Fade = fresh ? 1 : 0 };
			e.View = d;
			e.Places.Add((mirror.Tick, d.Along));
			// Dropping from the front keeps the list oldest first and at most Kept long.
			if (e.Places.Count > Kept) e.Places.RemoveAt(0);
		}
		foreach (Engine e in _engines.Values)
			if (!arrivals.Contains(e.View.Id)) e.Gone = true;
	}

	/// <summary>
	/// Runs the layer's clock each frame: the shown tick follows the steered clock, every engine
	/// moves to its place at that tick, fades in on arrival and out once gone, and its crew and
	/// then its water come on while it stands working at the end of its route.
	/// </summary>
	public override void _Process(double delta)
	{
		Mirror m = _mirror;
		if (m is null) return;
		float dt = (float)Math.Min(delta, 0.1);
		_clock += dt;
		if (_rate > 0) _shownTick = (Now() - _start) * _rate - LagTicks;
		var ended = new List<int>();
		foreach (Engine e in _engines.Values)
		{
			e.Along = At(e, _shownTick);
			e.Fade = Mathf.MoveToward(e.Fade, e.Gone ? 0 : 1, dt / FadeSeconds);
			if (e.Gone && e.Fade <= 0) { ended.Add(e.View.Id); continue; }
			e.Lot = e.View.Lot;
			bool working = !e.Gone && e.View.State == EngineState.Working;
			if (working && Place(m, e) is { } place) { e.WorkAt = place.At; e.WorkAhead = place.Ahead; }
			e.Crew = Mathf.MoveToward(e.Crew, working ? 1 : 0, dt / CrewSeconds);
			e.Water = Mathf.MoveToward(e.Water, working && e.Crew >= 1 ? 1 : 0, dt / WaterSeconds);
		}
		foreach (int id in ended) _engines.Remove(id);
		if (_engines.Count > 0 || ended.Count > 0)
		{
			QueueRedraw();
			Front.QueueRedraw();
		}
	}

	/// <summary>The wall clock in seconds.</summary>
	static double Now() => Time.GetTicksUsec() / 1e6;

	/// <summary>Where the engine was drawn at a tick on its recorded places.</summary>
	static float At(Engine e, double tick)
	{
		List<(int Tick, float Along)> recent = e.Places;
		// With no places yet, the engine stays at the position from its first snapshot.
		if (recent.Count == 0) return e.Along;
		if (tick <= recent[0].Tick) return recent[0].Along;
		for (int i = 1; i < recent.Count; i++)
			if (tick <= recent[i].Tick)
				return Mathf.Lerp(recent[i - 1].Along, recent[i].Along,
					(float)((tick - recent[i - 1].Tick) / (recent[i].Tick - recent[i - 1].Tick)));
		var last = recent[^1];
		// A single place gives no speed to extrapolate with.
		if (recent.Count < 2) return last.Along;
		var prev = recent[^2];
		// This is the speed over the newest segment. With places (10, 3.0) and (12, 4.0) it is 0.5
		// per tick, so tick 13 gives 4.0 + 0.5 * 0.5 = 4.25, clamped to the route.
		float step = (last.Along - prev.Along) / (last.Tick - prev.Tick);
		return Mathf.Clamp(last.Along + step * (float)System.Math.Min(tick - last.Tick, MaxAheadTicks), 0,
			System.Math.Max(0, e.View.Route.Length - 1));
	}

	public override void _Draw()
	{
		Mirror m = _mirror;
		if (m is null || _engines.Count == 0) return;
		// Created on first draw, once the required Heights has been set.
		_mesh ??= new VehicleMesh { Heights = Heights };
		_mesh.View = View;
		_mesh.Raised = Raised;
		_mesh.Clear();

		// Sorted back to front by where each engine stands on the ground, solids
		// and crews interleaved below the flats (08 The 3D upgrade).
		_order.Clear();
		foreach (Engine e in _engines.Values)
			if (Place(m, e) is { } place)
				_order.Add((_mesh.OnGround(place.At).Y, e, place.At, place.Ahead));
		// Smaller ground Y first, so the farther engines are covered by the nearer ones.
		_order.Sort((p, q) => p.Y.CompareTo(q.Y));

		// Ramps from 0 at MinZoom 0.12 to 1 at FullZoom 0.20. Zoom 0.16 gives 0.5.
		float shown = Mathf.Clamp((_zoom - MinZoom) / 0.08f, 0, 1);
		// Ramps from 0 at CrewZoom 0.45 to 1 at 0.70. Zoom 0.5 gives 0.2.
		float full = Mathf.Clamp((_zoom - CrewZoom) / 0.25f, 0, 1);
		if (shown > 0)
			foreach ((float y, Engine e, Vector2 at, Vector2 ahead) in _order)
			{
				// A crew working behind the engine is drawn before it, one in
				// front of it after it.
				if (full > 0 && e.Crew > 0 && _mesh.OnGround(Lot(m, e)).Y < y)
					DrawCrew(m, e, full);
				DrawEngine(e, at, ahead, shown);
				if (full > 0 && e.Crew > 0 && _mesh.OnGround(Lot(m, e)).Y >= y)
					DrawCrew(m, e, full);
			}
		_mesh.Flush(GetCanvasItem());

		// Markers fade in as the engines fade out.
		float mark = Mathf.Clamp((MarkerZoom - _zoom) / 0.15f, 0, 1);
		if (mark > 0)
			foreach ((_, Engine e, Vector2 at, _) in _order)
				DrawMarker(e, at, mark);
	}

	static (Vector2 At, Vector2 Ahead)? Place(Mirror m, Engine e)
	{
		int[] route = e.View.Route;
		int n = route.Length;
		if (n == 0) return null;
		// Going back, the drawn route reverses, so the engine faces and lanes the
		// way it drives (02 Streets and street generation).
		bool back = e.View.State == EngineState.Back;
		int Tile(int i) => route[back ? n - 1 - i : i];
		// The added 0.5 makes each tile span from half a step before its index to half a step
		// after it. Along 2.0 therefore lands in the middle of tile 2, with t = 0.5.
		float along = Mathf.Clamp((back ? n - 1 - e.Along : e.Along) + 0.5f, 0, n);
		int i0 = Mathf.Min(n - 1, (int)along);
		float t = Mathf.Clamp(along - i0, 0, 1);
		int cur = Tile(i0);
		// A tile outside the map leaves the engine undrawn for this frame.
		if (cur < 0 || cur >= m.TileCount) return null;
		// -1 when there is no neighbour, or when the neighbour isn't adjacent (see Dir).
		int prev = i0 > 0 ? Dir(m.Width, Tile(i0 - 1), cur) : -1;
		int next = i0 < n - 1 ? Dir(m.Width, cur, Tile(i0 + 1)) : -1;
		// On the first tile the engine rides out from the middle of the tile.
		if (prev < 0) t = Mathf.Clamp(2 * t - 1, 0, 1);
		// The back end of the route: ride to the middle of the tile and stop there.
		if (next < 0) t = Mathf.Clamp(2 * t, 0, 1);
		return RoadPath.Place(cur, m.Width, prev, next, t,
			RoadPath.AtEdge(m, cur, prev >= 0 ? (prev + 4) % 8 : -1, Lane),
			RoadPath.AtEdge(m, cur, next, Lane));
	}

	/// <summary>The direction index for stepping between two adjacent tiles.</summary>
	static int Dir(int width, int from, int to)
	{
		// A step that wraps from one map row to the next gives a column difference of width - 1 in
		// size, matches no direction, and yields -1.
		int dx = to % width - from % width, dy = to / width - from / width;
		for (int d = 0; d < 8; d++) if (Dx[d] == dx && Dy[d] == dy) return d;
		return -1;
	}

	/// <summary>The lane offset on a tile: narrower on streets and dirt tracks.</summary>
	static float Lane(Mirror m, int i) => Roads.IsStreet(m.Map, i) || Roads.IsDirt(m.Map, i) ? StreetLane : RoadLane;

	/// <summary>
	/// Dense marker for one engine: a white disc with a red dot on it, and two
	/// red rings rippling out from it.
	/// </summary>
	void DrawMarker(Engine e, Vector2 at, float mark)
	{
		// World units per screen pixel, so the marker keeps its size on screen. At zoom 0.25,
		// DotRadius becomes 12.8 units.
		float world = 1 / _zoom;
		Vector2 centre = _mesh.Up(at, CrewSeconds * 10);
		float alpha = e.Fade * mark;
		DrawCircle(centre, 4.5f * world, new Color(1, 1, 1, alpha));
		DrawCircle(centre, DotRadius * world, LightRed with { A = alpha });
		// An engine on its way back shows only the dot; otherwise the rings widen and fade.
		if (e.View.State == EngineState.Back) return;
		for (int phase = 0; phase < 2; phase++)
		{
			// The second ring runs a quarter cycle behind the first. Each ring grows from
			// DotRadius + 3 to 22 units wider over 0.9 s.
			float f = (_clock / RippleSeconds + phase * FlashSeconds) % 1;
			DrawArc(centre, (DotRadius + 3 + RippleReach * f) * world, 0, Mathf.Tau, 32,
				LightRed with { A = alpha * (1 - f) }, StreetLane * world);
		}
	}

	/// <summary>
	/// The engine in road-local coordinates: its shadow, the red body, the glazed
	/// cab, the bumper, the ladder on the roof and the two red lights flashing in
	/// anti-phase.
	/// </summary>
	void DrawEngine(Engine e, Vector2 at, Vector2 ahead, float shown)
	{
		float alpha = e.Fade * shown;
		Vector2 side = new(-ahead.Y, ahead.X);
		Color Faded(Color c) => c with { A = c.A * alpha };

		_mesh.Quad(_mesh.Corners(at, ahead, side, 16, Width + 1), Faded(Shadow));
		Vector2 body = at - ahead * 1.6f;
		_mesh.Box(body, ahead, 11.8f, Width, 0.5f, 5, Faded(Paint));
		// The cab: glass, topped in the body paint.
		Vector2 cab = at + ahead * 5.7f;
		_mesh.Box(cab, ahead, 3.6f, Width, 0.5f, 4.4f, Faded(Glass), Faded(Paint));
		// The bumper and the ladder on the roof.
		_mesh.Box(at + ahead * 7.3f, ahead, 0.6f, Width, 0.4f, 1.4f, Faded(Bumper));
		_mesh.Quad(_mesh.Corners(body, ahead, side, 10.5f, 2.2f, 5.3f), Faded(Ladder));
		// The red lights alternate every quarter second, and stay dark on the way back.
		bool lit = e.View.State != EngineState.Back;
		// Toggles every FlashSeconds. The two lights below always take opposite states.
		bool flash = (int)(_clock / FlashSeconds) % 2 == 0;
		Vector2 crown = cab + ahead * 0.2f;
		_mesh.Box(crown + side * 1.3f, ahead, 1.2f, 2.2f, 4.4f, 5.2f, Faded(lit && flash ? LightRed : LightOff));
		_mesh.Box(crown - side * 1.3f, ahead, 1.2f, 2.2f, 4.4f, 5.2f, Faded(lit && !flash ? LightRed : LightOff));
	}

	static Vector2 Lot(Mirror m, Engine e)
		=> m.Lots.TryGet((ushort)e.Lot, out Lot l)
			? new Vector2((float)l.Placement.Outline().CenterX, (float)l.Placement.Outline().CenterY) * 32
			: e.WorkAt;

	/// <summary>One parked engine's stations: hose coupling, muzzle, gantry foot, aim and side.</summary>
	(Vector2 Coupling, Vector2 Muzzle, Vector2 Gantry, Vector2 Aim, Vector2 Aside) Stations(Mirror m, Engine e)
	{
		Vector2 ahead = e.WorkAhead, side = new(-ahead.Y, ahead.X);
		Vector2 target = Lot(m, e);
		// The crew works on the side facing the lot. A lot straight ahead or behind counts as the
		// positive side.
		Vector2 aside = (target - e.WorkAt).Dot(side) >= 0 ? side : -side;
		Vector2 coupling = e.WorkAt + aside * HoseOut + ahead * StreetLane;
		Vector2 aim = target - coupling;
		// Within 1 unit of the target there is no usable direction, so the crew aims sideways.
		aim = aim.LengthSquared() > 1 ? aim.Normalized() : aside;
		// Sweep stays within -1..1, so the aim turns at most 0.4 radians either way.
		aim = aim.Rotated(SweepAngle * Sweep(e));
		Vector2 muzzle = coupling - aim * JetSpread + aim.Orthogonal() * 0.6f;
		Vector2 gantry = e.WorkAt + aside * PumpOut - ahead * 3.5f;
		return (coupling, muzzle, gantry, aim, aside);
	}

	/// <summary>
	/// The crew and the coupled hose: three firefighters beside the parked engine, and the hose laid
	/// from the pump to the nozzle.
	/// </summary>
	void DrawCrew(Mirror m, Engine e, float shown)
	{
		VehicleMesh mesh = _mesh;
		float alpha = e.Crew * e.Fade * shown;
		if (alpha <= 0) return;
		Color Faded(Color c) => c with { A = c.A * alpha };
		var (coupling, muzzle, gantry, aim, aside) = Stations(m, e);

		// --- The hose: from the pump past a bend to the second firefighter ------
		Vector2 pump = e.WorkAt + aside * 2.9f - e.WorkAhead * 3.5f;
		Vector2 surge = (pump + muzzle) / 2 + e.WorkAhead * 1.5f;
		mesh.Bar(mesh.Up(pump, 1.2f), mesh.Up(surge, 0.15f), CrewFull, Faded(Hose));
		mesh.Bar(mesh.Up(surge, 0.15f), mesh.Up(muzzle, 0.15f), CrewFull, Faded(Hose));
		// Up to the nozzle held at the coupling, then the nozzle itself.
		mesh.Bar(mesh.Up(muzzle, 3.1f), mesh.Up(coupling + aim * 1.7f, NozzleHeight), RippleSeconds, Faded(Hose));
		mesh.Bar(mesh.Up(coupling + aim * 1.6f, NozzleHeight), mesh.Up(coupling + aim * NozzleReach, NozzleHeight), 1.1f,
			Faded(Nozzle));

		// --- The crew: two facing the flame, the third at the pump, swaying ---
		var figs = new[] {
			(Anchor: coupling, Ahead: aim, Sway: 0f),
			(Anchor: muzzle, Ahead: aim, Sway: 0f),
			(Anchor: gantry, Ahead: -aside, Sway: 0.12f * Mathf.Sin(_clock * 2.3f + e.View.Id)),
		};
		// Back to front by ground Y, like the engines.
		System.Array.Sort(figs, (p, q) => mesh.OnGround(p.Anchor).Y.CompareTo(mesh.OnGround(q.Anchor).Y));
		foreach (var (anchor, ahead, sway) in figs)
			DrawFirefighter(mesh, anchor + ahead.Orthogonal() * sway, ahead, Faded);
	}

	/// <summary>
	/// A firefighter: a shadow, the boots when raised, the coat, its stripe when
	/// raised, the face and the helmet.
	/// </summary>
	static void DrawFirefighter(VehicleMesh mesh, Vector2 at, Vector2 ahead, System.Func<Color, Color> a)
	{
		Vector2 side = new(-ahead.Y, ahead.X);
		mesh.Quad(mesh.Corners(at, ahead, side, 2, 2), a(Shadow));
		// The two boots, the one further back drawn first.
		if (mesh.Raised)
		{
			Vector2 left = at - side * 0.35f - ahead * 0.2f, right = at + side * 0.35f + ahead * 0.2f;
			// The boot with the larger ground Y is drawn second.
			if (mesh.OnGround(left).Y > mesh.OnGround(right).Y) (left, right) = (right, left);
			mesh.Box(left, ahead, CrewFull, 0.55f, 0, 1.8f, a(Boots));
			mesh.Box(right, ahead, CrewFull, 0.55f, 0, 1.8f, a(Boots));
		}
		mesh.Box(at, ahead, 1, 1.6f, 1.6f, 3.5f, a(Coat));
		if (mesh.Raised) mesh.Box(at, ahead, 1.05f, 1.65f, 2.2f, StreetLane, a(Stripe));
		mesh.Box(at, ahead, 0.8f, 0.8f, 3.5f, 4.2f, a(Face));
		mesh.Box(at - ahead * 0.1f, ahead, 1.2f, 1.1f, 4.1f, PumpOut, a(Helmet));
	}

	/// <summary>
	/// The water jets from the nozzles to the flames, drawn on the front layer, each in a transform at
	/// its nozzle.
	/// </summary>
	internal void DrawSpray(Node2D front)
	{
		Mirror m = _mirror;
		// Nothing has been drawn yet, so there is no mesh to project with.
		if (m is null || _mesh is null) return;
		float shown = Mathf.Clamp((_zoom - CrewZoom) / 0.25f, 0, 1);
		if (shown <= 0) return;
		foreach (Engine e in _engines.Values)
		{
			float alpha = e.Water * e.Crew * e.Fade * shown;
			if (alpha <= 0) continue;
			var (coupling, _, _, aim, _) = Stations(m, e);
			Vector2 nozzle = _mesh.Up(coupling + aim * NozzleReach, NozzleHeight);
			// When raised, aim at the drawn flame, and keep aiming there once it is gone.
			if (Raised && FlameAt(e.Lot) is Vector2 flame) e.Aim = flame;
			// Unraised, or before any flame was seen, the jet aims at the lot centre on the
			// ground.
			Vector2 plume = (Raised ? e.Aim : null) ?? _mesh.Up(Lot(m, e), 0);
			var stream = (plume - nozzle).Normalized();
			// The stream sweeps across, and a slow drift runs along it.
			plume -= stream.Orthogonal() * SweepAcross * Sweep(e) - stream * SweepAlong * Mathf.Sin(_clock * 0.53f + e.View.Id * 1.7f);
			// Everything in DrawJet is relative to the nozzle.
			front.DrawSetTransform(nozzle);
			DrawJet(front, plume - nozzle, alpha, e.View.Id);
		}
		// Back to the untransformed canvas.
		front.DrawSetTransform(Vector2.Zero);
	}

	/// <summary>How far the jet has swept right (-1..1) at the given moment.</summary>
	float Sweep(Engine e)
		=> 0.8f * Mathf.Sin(_clock * 0.75f + e.View.Id) + 0.2f * Mathf.Sin(_clock * 2.1f + e.View.Id * 2.3f);

	/// <summary>
	/// The filled jet strip from the nozzle to the target, widening toward it,
	/// with a bright core, streaks running along it, splash drops at the target,
	/// and puffs of mist and steam.
	/// </summary>
	void DrawJet(Node2D front, Vector2 to, float alpha, int seed)
	{
		float distance = to.Length();
		// Jets shorter than 1 unit are skipped, which also keeps the division below away from
		// zero.
		if (distance < 1) return;
		var forward = to.Orthogonal() / distance;

		float Half(float t)
			=> 0.5f + JetSpread * t * t;
		// The control point sits 45% of the way to the target, lifted by 8% of the distance. At
		// 100 units that is 8 units up the screen.
		Vector2 bend = to * 0.45f + new Vector2(0, -distance * JetBow);
		// A quadratic Bézier built from nested lerps.
		Vector2 Arc(float t) => Vector2.Zero.Lerp(bend, t).Lerp(bend.Lerp(to, t), t);

		// There are 17 points per edge. One edge runs outward in slots 0..16 and the other comes
		// back in 33..17, so the outline never crosses itself.
		var strip = new Vector2[34];
		for (int i = 0; i <= 16; i++)
		{
			float t = i / 16f;
			strip[i] = Arc(t) + forward * Half(t);
			strip[33 - i] = Arc(t) - forward * Half(t);
		}
		front.DrawColoredPolygon(strip, Jet with { A = Jet.A * alpha });
		var middle = new Vector2[9];
		// The core covers only the first 70% of the arc.
		for (int i = 0; i < middle.Length; i++) middle[i] = Arc(0.7f * i / (middle.Length - 1));
		front.DrawPolyline(middle, Core with { A = Core.A * alpha }, 1.1f, true);

		// Streaks run along the jet toward the target.
		for (int i = 0; i < Streaks; i++)
		{
			// StreakRate cycles per second, with streaks spaced 1/24 of a cycle apart.
			float t = (_clock * StreakRate + i / 24f + seed * 0.37f) % 1;
			float across = Mathf.Sin(i * 12.9898f + seed) * Half(t) * 0.9f;
			// Each streak's tail trails 0.06 behind its head and is clamped at the nozzle.
			Vector2 p = Arc(t) + forward * across, q = Arc(Mathf.Max(0, t - 0.06f)) + forward * across * 0.9f;
			front.DrawLine(p, q, Core with { A = Core.A * alpha * (1 - 0.4f * t) }, 0.8f, true);
		}
		// Splash: droplets hurled off the target and falling.
		for (int i = 0; i < SplashDrops; i++)
		{
			float t = (_clock * 1.6f + i / 10f + seed * 0.13f) % 1;
			// For non-negative seeds the angle lies in 1.1π..1.82π, which points up the screen.
			// With i = 0 and seed 3 it is 1.34π.
			float angle = Mathf.Pi * (1.1f + 0.8f * ((i * 7 + seed) % SplashDrops) / 10);
			// Drops fly 2 to 10 units out while falling 7t² down the screen.
			var spot = to + Vector2.FromAngle(angle) * (2 + 8 * t) + new Vector2(0, 7 * t * t);
			front.DrawCircle(spot, 0.7f, Core with { A = Core.A * alpha * (1 - t) });
		}
		for (int i = 0; i < 3; i++)
		{
			float c = (_clock * 0.9f + i / 3f + seed * 0.21f) % 1;
			front.DrawCircle(to + new Vector2((i - 1) * 3, -2 * c), 2 + 3.5f * c, Mist with { A = Mist.A * alpha * (1 - c) });
			float s = (_clock * 0.5f + i / 3f + seed * 0.29f) % 1;
			front.DrawCircle(to + new Vector2((i - 1) * StreetLane + 3 * s, -4 - 14 * s),
				StreetLane + 4 * s, Steam with { A = Steam.A * alpha * (1 - s) });
		}
	}

	/// <summary>One engine as drawn, from the snapshots.</summary>
	sealed class Engine
	{
		public required EngineView View;
		/// <summary>
		/// Along is the route position from the first snapshot, used until places exist. Fade is a
		/// 0..1 alpha factor.
		/// </summary>
		public float Along, Fade;
		public bool Gone;
		/// <summary>The crew on the ground beside the engine, from their last snapshot.</summary>
		public float Crew;
		/// <summary>The lot the hose is coupled to, for the spray endpoint.</summary>
		public int Lot;
		/// <summary>Where the engine stands to work and which way it faces, in world pixels.</summary>
		public Vector2 WorkAt, WorkAhead;
		/// <summary>How strongly the water runs into the hose now.</summary>
		public float Water;
		/// <summary>The last flame the jet was aimed at.</summary>
		public Vector2? Aim;
		// (Tick, along the route) at the newest snapshots, oldest first.
		public readonly List<(int Tick, float Along)> Places = new();
	}
}
