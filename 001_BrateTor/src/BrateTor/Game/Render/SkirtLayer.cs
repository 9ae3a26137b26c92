using System;
using Godot;
using BrateTor.Game.Host;

namespace BrateTor.Game.Render;

/// <summary>
/// The walls around the map. Every exposed edge shows a cross-section of the ground along it.
/// Dry tiles get a soil foot, and submerged tiles show the water column down to the sea floor.
/// Below that comes earth down to a fixed depth, then a constant height of rock to the bottom of
/// the world.
///
/// It is its own layer node above the water, and it redraws whenever elevation or terrain changes.
/// </summary>
public partial class SkirtLayer : Node2D
{
	/// <summary>
	/// Screen pixels below the projected edge where the rock fades out at the bottom of the world.
	/// </summary>
	private const float Thickness = 512;

	// Worldmap depth at which the supporting earth gives way to rock.
	private const float EarthDepth = 72;

	private const float SoilPixels = 6;
	private const float BedPixels = 8;
	private const float FaceShade = 0.2f;
	private static readonly Color SoilColor = new(0.24f, 0.19f, 0.12f, 1);
	private static readonly Color EarthColor = new(0.42f, 0.33f, 0.22f, 1);
	private static readonly Color RockColor = new(0.27f, 0.24f, 0.21f, 1);

	private Mirror? _mirror;
	private Iso _iso = Iso.Turns[0];

	public required HeightField Heights { get; init; }

	public void Refresh(Mirror mirror, MirrorChanges changes)
	{
		_mirror = mirror;
		// The mirror is always taken, but a redraw is queued only on a full refresh or a change to
		// elevation or terrain.
		if (changes.Full || changes.Elevation.Count > 0 || changes.Terrain.Count > 0) QueueRedraw();
	}

	/// <summary>
	/// The walls are drawn for the camera turn in use.
	/// </summary>
	public void SetTurn(int turn)
	{
		_iso = Iso.Turns[turn];
		QueueRedraw();
	}

	public override void _Draw()
	{
		if (_mirror is not { } m) return;
		// Start is a corner on the edge. The tile offset moves the sampled tile inside the map on
		// the far edges, so row Height-1 and column Width-1 are read.
		Wall(m, new(0, 0), new(1, 0), default, m.Width, new(0, -1));
		Wall(m, new(0, m.Height), new(1, 0), new(0, -1), m.Width, new(0, 1));
		Wall(m, new(0, 0), new(0, 1), default, m.Height, new(-1, 0));
		Wall(m, new(m.Width, 0), new(0, 1), new(-1, 0), m.Height, new(1, 0));
	}

	/// <summary>
	/// One straight wall cell by cell along the edge, water included.
	/// </summary>
	private void Wall(Mirror m, Vector2I start, Vector2I along, Vector2I tile, int count, Vector2 outward)
	{
		// Out-of-range cells count as infinitely deep, so Bed at either end falls back to the one
		// real neighbour.
		int Depth(int r) => r >= 0 && r < count ? Heights.Depths[m.Index(start.X + along.X * r + tile.X, start.Y + along.Y * r + tile.Y)] : int.MaxValue;
		// A corner takes the shallower of its two cells, so adjacent water columns meet at the
		// same depth.
		int Bed(int s) => Math.Min(Depth(s - 1), Depth(s));

		// A wall whose outward side faces away from the camera is not drawn.
		var normal = _iso.Ground.BasisXform(outward).Normalized();
		if (normal.Y <= 0) return;
		// The normal is unit length, so face runs from 0.8 to 1.2. For example, normal.X = 0.5
		// gives 0.9.
		float face = 1 - FaceShade * normal.X;

		for (int r = 0; r < count; r++)
		{
			var at = start + along * r;
			var to = at + along;
			// Each tile is 32 units before projection.
			var p = _iso.Project(new Vector2(at.X, at.Y) * 32);
			var q = _iso.Project(new Vector2(to.X, to.Y) * 32);
			// Each elevation step lifts a corner 12 pixels, and screen y grows downward.
			float a = -m.Elevation[m.Map.CornerIndex(at.X, at.Y)] * 12, b = -m.Elevation[m.Map.CornerIndex(to.X, to.Y)] * 12;
			var earth = Shaded(EarthColor, face);
			// Earth goes first, so the soil band or water column drawn later covers its top.
			Quad(p, q, a, b, EarthDepth, EarthDepth, earth, earth);
			Quad(p, q, EarthDepth, EarthDepth, Thickness, Thickness, earth, Shaded(RockColor, face));
			if (Depth(r) == 0)
			{
				var soil = Shaded(SoilColor, face);
				Quad(p, q, a, b, a + SoilPixels, b + SoilPixels, soil, soil);
				continue;
			}
			// The water column hangs from the unlifted corner, with 8 pixels per depth step, and
			// shades from surface to bed colour.
			int da = Bed(r), db = Bed(r + 1);
			DrawPrimitive(
				[p, q, q + new Vector2(0, db * BedPixels), p + new Vector2(0, da * BedPixels)],
				[Shaded(TileAtlas.WaterShade(da), face), Shaded(TileAtlas.WaterShade(db), face), Shaded(TileAtlas.WaterBed(db), face), Shaded(TileAtlas.WaterBed(da), face)], []);
		}
	}

	private void Quad(Vector2 from, Vector2 to, float topA, float topB, float bottomA, float bottomB, Color top, Color bottom) =>
		DrawPrimitive([from + new Vector2(0, topA), to + new Vector2(0, topB), to + new Vector2(0, bottomB), from + new Vector2(0, bottomA)], [top, top, bottom, bottom], []);

	private static Color Shaded(Color c, float face) => new(c.R * face, c.G * face, c.B * face, 1);
}
