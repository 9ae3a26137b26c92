using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Godot;
using BrateTor.Sim;
using Vector2 = System.Numerics.Vector2;

namespace BrateTor.Game.Render;

/// <summary>Each house's drawing, kept once it has been drawn.</summary>
public sealed class LotArt
{
	/// <summary>Shared by every screen: the first to need a house draws it, the rest reuse it.</summary>
	public static readonly LotArt Shared = new();

	private readonly ConcurrentDictionary<Key, StructureSprite> _sprites = new();
	private readonly ConcurrentDictionary<Key, byte> _pending = new();

	private LotArt() { }

	/// <summary>The house's sprite, drawn now — for tools and anything that must wait. The game
	/// itself asks <see cref="GetSoon"/>.</summary>
	public StructureSprite Get(Lot lot, LotState state, Ground ground, SiteKind site, int roadCorners, int turn)
	{
		var key = KeyOf(lot, state, ground, site, roadCorners, turn);
		// Both parts are drawn before GetOrAdd runs; if another thread stored this key first, its
		// sprite wins and this drawing is discarded.
		return _sprites.TryGetValue(key, out var sprite)
			? sprite
			: _sprites.GetOrAdd(key, ToSprite(Draw(key, ModelPart.Standing), Draw(key, ModelPart.Ground)));
	}

	/// <summary>The house's sprite if it is ready, otherwise null — drawing has moved to a
	/// worker, and <paramref name="ready"/> is said afterwards, on Godot's thread.</summary>
	public StructureSprite? GetSoon(Lot lot, LotState state, Ground ground, SiteKind site, int roadCorners, int turn, Action ready)
	{
		var key = KeyOf(lot, state, ground, site, roadCorners, turn);
		if (_sprites.TryGetValue(key, out var sprite)) return sprite;
		// Only the first caller for a key starts a worker; later callers get null while that
		// drawing is still running.
		if (!_pending.TryAdd(key, 0)) return null;
		Task.Run(() =>
		{
			try
			{
				_sprites.TryAdd(key, ToSprite(Draw(key, ModelPart.Standing), Draw(key, ModelPart.Ground)));
			}
			finally
			{
				// This runs even if drawing threw, so the key is freed to be tried again, and
				// ready is still deferred onto Godot's thread.
				_pending.TryRemove(key, out _);
				Callable.From(ready).CallDeferred();
			}
		});
		return null;
	}

	/// <summary>Whether any of these houses is still to be drawn.</summary>
	public bool Missing(IEnumerable<(Lot Lot, LotState State, Ground Ground, SiteKind Site, int RoadCorners)> lots, int turn)
		=> lots.Any(l => !_sprites.ContainsKey(KeyOf(l.Lot, l.State, l.Ground, l.Site, l.RoadCorners, turn)));

	/// <summary>Draws the given houses across every core and keeps them.</summary>
	public void Prepare(IEnumerable<(Lot Lot, LotState State, Ground Ground, SiteKind Site, int RoadCorners)> lots, int turn)
	{
		// The set merges lots that share a key, so each distinct drawing is made once.
		var outstanding = new HashSet<Key>();
		foreach (var (lot, state, ground, site, roadCorners) in lots)
		{
			var key = KeyOf(lot, state, ground, site, roadCorners, turn);
			if (!_sprites.ContainsKey(key)) outstanding.Add(key);
		}
		if (outstanding.Count == 0) return;
		var keys = outstanding.ToArray();
		var drawn = new (ModelRenderer.Result Standing, ModelRenderer.Result Ground)[keys.Length];
		Parallel.For(0, keys.Length, k => drawn[k] = (Draw(keys[k], ModelPart.Standing), Draw(keys[k], ModelPart.Ground)));
		// Sprites are built one after another on the calling thread, only after every parallel
		// draw has finished.
		for (var k = 0; k < keys.Length; k++) _sprites.TryAdd(keys[k], ToSprite(drawn[k].Standing, drawn[k].Ground));
	}

	/// <summary>Where a lot's corners meet a linked road, in the lot's own frame. Each corner carries
	/// two bits: 1 where a street or dirt road lies beside it, 2 otherwise. The corner's slot is chosen
	/// by which side of the lot's back it lies on. A diagonal lot has none.</summary>
	public static int RoadCorners(Map map, Lot lot)
	{
		if (lot.Placement.IsDiagonal) return 0;
		var o = lot.Placement.Outline();
		var backX = o.BackY;
		var backY = -o.BackX;
		var corners = 0;
		foreach (var ori in new[] { -1, 1 })
		foreach (var sign in new[] { -1, 1 })
		{
			var cx = ori < 0 ? lot.X : lot.X + lot.W - 1;
			var cy = sign < 0 ? lot.Y : lot.Y + lot.H - 1;
			var nx = cx + ori;
			var ny = cy + sign;
			if (!Roads.Linked(map, nx, cy, Roads.Direction(-ori, sign))) continue;
			var roadBeside = Roads.IsStreet(map, nx, cy) || Roads.IsStreet(map, cx, ny)
				|| Roads.IsDirt(map, nx, cy) || Roads.IsDirt(map, cx, ny);
			var before = ori * backX + sign * backY > 0 ? 1 : 0;
			var after = ori * o.BackX + sign * o.BackY > 0 ? 2 : 0;
			// Each slot takes two bits at 2*(before+after): before 1 and after 2 give slot 3, bits
			// 6-7.
			corners |= (roadBeside ? 1 : 2) << (2 * (before + after));
		}
		return corners;
	}

	private static Key KeyOf(Lot lot, LotState state, Ground ground, SiteKind site, int roadCorners, int turn)
	{
		var o = lot.Placement.Outline();
		var angle = Mathf.RoundToInt(Mathf.RadToDeg(Math.Atan2(-o.BackX, o.BackY)));
		// This wraps the sum into 0..359: turn 0 with angle -90 gives 270.
		var orientation = ((turn * 90 + angle) % 360 + 360) % 360;
		// Sizes are kept in thousandths, so 2.3456 becomes 2346, and fields that do not apply to
		// the zone are zeroed so they never split the cache.
		return new Key(lot.Zone, lot.Type,
			(int)Math.Round(o.HalfAlong * 1000), (int)Math.Round(o.HalfBack * 1000),
			lot.Variant, state, ground, orientation,
			lot.Zone == Zone.Housing ? lot.Placement.Frontage : 0,
			lot.Zone == Zone.Site ? site : default, roadCorners,
			lot.Zone is Zone.Housing or Zone.Retail ? lot.Level : default);
	}

	private static ModelRenderer.Result Draw(Key key, ModelPart part)
	{
		const float pxPerUnit = 0.032f;
		// Sizes in the key are thousandths: 1500 * 0.032 = 48 px.
		var a = key.HalfAlong * pxPerUnit;
		var b = key.HalfBack * pxPerUnit;
		var model = key.Zone == Zone.Site
			? LotModels.SiteBuilding(key.Site, a, b, key.Ground)
			: LotModels.Build(key.Zone, key.Type, a, b, key.Variant, key.State, key.Ground, key.Frontage, key.Level);
		for (var i = 0; i < 4; i++)
		{
			// These are the two-bit slots from RoadCorners. Kind 1 cuts 8 and anything else cuts
			// 11, aimed inward from corner (sx*a, sy*b).
			var kind = (key.RoadCorners >> (2 * i)) & 3;
			if (kind == 0) continue;
			var sx = (i & 1) != 0 ? 1f : -1f;
			var sy = (i & 2) != 0 ? 1f : -1f;
			const float cut = 22f / 2;
			const float cutSide = 16f / 2;
			model.RoadCorners.Add((new Vector2(sx * a, sy * b), Vector2.Normalize(new Vector2(-sx, -sy)), kind == 1 ? cutSide : cut));
		}
		return ModelRenderer.Render(model, 22.5f + key.Angle, part);
	}

	private static StructureSprite ToSprite(ModelRenderer.Result standing, ModelRenderer.Result yard) =>
		ToSprite(standing) with { Yard = ToSprite(yard) };

	private static StructureSprite ToSprite(ModelRenderer.Result r)
		=> StructureSprite.From(r);

	private readonly record struct Key(Zone Zone, HomeType Type, int HalfAlong, int HalfBack, int Variant, LotState State,
		Ground Ground, int Angle, int Frontage, SiteKind Site, int RoadCorners, Wealth Level);
}
