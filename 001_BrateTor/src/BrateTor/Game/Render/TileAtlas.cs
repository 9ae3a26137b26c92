/*
 * Draws the whole terrain atlas in code, as 32-pixel tiles on a 16 by 28 grid, and maps game state
 * to atlas coordinates: ground, water depth, zones, roads, streets, dirt tracks, power lines,
 * crops, pits and forests. The first call to Picture or Build runs Draw once and caches the image
 * and the list of drawn tile coordinates in _drawn. Build turns that cache into a Godot TileSet,
 * and Picture lays one tile over another. Paved and dirt tiles are built in a PaveCell, a per-tile
 * buffer of colour and surface kind, either by stacking rectangles widest first or by
 * supersampling a shape function, then committed with hashed grain. The coordinate helpers and the
 * drawing code must agree on where each tile sits, and Pit also relies on the table that
 * DrawClaimedLand fills while drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>The renderer&apos;s tile bitmaps, drawn in code since the game doesn&apos;t ship its own art.</summary>
public static partial class TileAtlas
{
	public const int TileSize = 32;

	/// <summary>The pixels a map cell spans in the flat frame the layers draw in: one tile.</summary>
	public const int PixelsPerCell = TileSize;

	/// <summary>The terrain atlas every tile comes from.</summary>
	public const int SourceId = 0;
	/// <summary>
	/// Atlas grid in tiles; the image Draw creates is Columns × TileSize by Rows × TileSize, which
	/// is 512 by 896 pixels.
	/// </summary>
	public const int Columns = 16;
	public const int Rows = 28;

	private const int CropRow = 16;

	private const int ClaimGroundRow = 17;
	private const int PitRow = 18;

	/// <summary>
	/// Bare ground starts here and runs into the next row: kind indices 0 to FertileIndex, with
	/// GroundVariants looks each, fill 24 consecutive slots, columns 0–15 of row 24 and 0–7 of row
	/// 25.
	/// </summary>
	public const int BareGroundRow = 24;
	private const int FertileIndex = 7;

	private const int CropVariants = 2;

	/// <summary>
	/// Side bits of a connection mask; bit n is side n in Kinds and Turned, so the sides run North
	/// 0, East 1, South 2, West 3.
	/// </summary>
	public const int GroundVariants = 3;
	public const int North = 1;
	public const int East = 2;
	public const int South = 4;
	public const int West = 8;

	/// <summary>
	/// Distances from the tile centre along the facing direction: the arrow's base sits
	/// ZoneArrowBack out with half-width ZoneArrowHalf, and it narrows to a point at ZoneArrowTip,
	/// near the edge it faces.
	/// </summary>
	public const float ZoneArrowBack = 9.5f;

	public const float ZoneArrowTip = 14f;
	public const float ZoneArrowHalf = 4f;

	private const int DensityDot = 4;
	private const int DensityDotGap = 3;

	/// <summary>
	/// Full widths in pixels of each centred layer; wider layers are laid first and narrower ones
	/// overwrite them, so a 16-pixel road with an 18 curb and a 22 walk shows 1 pixel of curb and 2
	/// of sidewalk on each side.
	/// </summary>
	public const int RoadWidth = 16;
	public const int RoadCurbWidth = 18;
	public const int RoadWalkWidth = 22;
	public const int StreetWidth = 10;
	public const int StreetCurbWidth = 12;
	public const int StreetWalkWidth = 16;
	public const int DirtWidth = 10;
	public const int DirtEdgeWidth = 12;
	public const float RutOffset = 2.5f;
	public const int CrosswalkLength = 4;
	public const int RoadPatches = 3;

	/// <summary>
	/// In a road curve, this is the share of the quarter arc at each end over which a street arm
	/// eases out to road width; Sample takes CurveSamples × CurveSamples points per pixel.
	/// </summary>
	private const float CurveStreetShare = 1f / 3f;
	private const int CurveSamples = 4;

	/// <summary>
	/// Largest brightness jitter, in 255ths, that Commit adds for each surface; JointDarken is
	/// subtracted along sidewalk joints every JointSpacing pixels.
	/// </summary>
	private const int RoadGrain = 9;
	private const int StreetGrain = 2;
	private const int DirtGrain = 10;
	private const int WalkGrain = 3;
	private const int PaintGrain = 2;
	private const int JointDarken = 20;
	private const int JointSpacing = 8;

	private const int LineWidth = 3;
	private const int ForestRow = 27;
	private const int WaterRow = 15;

	/// <summary>
	/// Base-3 road codes of the two straight roads: 10 has the digits 1,0,1,0 (road arms north and
	/// south), and 30 has 0,1,0,1 (east and west).
	/// </summary>
	public const int NorthSouthCode = 10;
	public const int EastWestCode = 30;

	/// <summary>
	/// The drawn atlas image and every tile coordinate written into it; null until first use.
	/// </summary>
	private static (Image, List<Vector2I>)? _drawn;

	/// <summary>
	/// Maps (pit depth 1 or 2, simplified edge mask) to its tile; only DrawClaimedLand fills it,
	/// during Draw.
	/// </summary>
	private static readonly Dictionary<(int, int), Vector2I> PitTiles = new();

	public static readonly Color LandColor = new Color(0.4f, 0.58f, 0.3f);

	/// <summary>
	/// Colours of the flat tiles in index order; the entry at FertileIndex is the fertile one.
	/// </summary>
	private static readonly Color[] FlatColors =
	[
		LandColor, new Color(0.86f, 0.78f, 0.56f), new Color(0.35f, 0.59f, 0.27f),
		new Color(0.57f, 0.56f, 0.35f), new Color(0.53f, 0.51f, 0.47f),
		new Color(0.8f, 0.66f, 0.44f), new Color(0.66f, 0.38f, 0.25f), new Color(0.5f, 0.6f, 0.28f),
	];

	public static readonly Color ShallowColor = new Color(0.27f, 0.5f, 0.8f);
	public static readonly Color DeepColor = new Color(0.12f, 0.28f, 0.6f);
	private static readonly Color BedColor = new Color(0.08f, 0.16f, 0.34f);

	public static readonly Color RoadAsphalt = Color.Color8(50, 50, 52);
	public static readonly Color StreetAsphalt = Color.Color8(115, 115, 117);
	public static readonly Color DirtColor = Color.Color8(154, 124, 86);
	public static readonly Color DirtRutColor = Color.Color8(139, 111, 76);
	public static readonly Color DirtEdgeColor = new Color(DirtColor, 0.5f);
	public static readonly Color PatchColor = Color.Color8(60, 60, 62);
	public static readonly Color SidewalkColor = Color.Color8(170, 165, 151);
	public static readonly Color CurbColor = Color.Color8(133, 130, 122);
	public static readonly Color CenterLineColor = RoadAsphalt.Lerp(Color.Color8(201, 170, 62), 0.72f);

	public static readonly Color CrosswalkRoad = RoadAsphalt.Lerp(Color.Color8(217, 214, 201), 0.72f);

	public static readonly Color CrosswalkStreet = StreetAsphalt.Lerp(Color.Color8(217, 214, 201), 0.72f);
	public static readonly Color LineColor = new Color(0.95f, 0.85f, 0.35f);
	private static readonly Color ZoneArrowColor = new Color(1f, 1f, 1f, 0.8f);

	public static readonly Color[] ZoneColors =
	[
		new Color(0.3f, 0.95f, 0.35f), new Color(0.3f, 0.55f, 1f),
		new Color(1f, 0.85f, 0.2f), new Color(0.69f, 0.5f, 1f),
	];

	public static readonly Color SiteColor = new Color(0.85f, 0.45f, 0.25f);

	/// <summary>
	/// Fill alpha for zone stages 1 to 3, indexed by stage minus one.
	/// </summary>
	private static readonly float[] TierAlpha = [0.35f, 0.6f, 0.85f];

	/// <summary>
	/// The one tile for every pit of depth 3 or more, placed after MineFallow's columns in the
	/// claim-ground row.
	/// </summary>
	private static readonly Vector2I PitFloor = new(12, 17);

	public static Color ColorOf(Zone zone) => zone == Zone.Site ? SiteColor : ZoneColors[zone.Index()];

	/// <summary>
	/// Each species gets two columns, clamped to 0–11: young stands use the even column and mature
	/// stands the odd one. For example, species value 3, mature, gives (3 − 1) × 2 + 1 = column 5.
	/// </summary>
	public static Vector2I Forest(Species species, bool young) =>
		new(Math.Clamp((int)species - 1, 0, 5) * 2 + (young ? 0 : 1), ForestRow);

	/// <summary>
	/// Flat tiles sit in row 0 with column 3 skipped: indices 0–2 map to columns 0–2 and indices
	/// 3–7 to columns 4–8.
	/// </summary>
	private static Vector2I Flat(int index) => new(index < 3 ? index : index + 1, 0);

	public static Vector2I FlatGround(Ground ground) => Flat((int)ground);
	public static Vector2I FlatFertile => Flat(FertileIndex);

	public static Vector2I GroundTile(Ground ground, uint hash) => BareGround((int)ground, hash);

	public static Vector2I Fertile(uint hash) => BareGround(FertileIndex, hash);

	/// <summary>
	/// Inverse of BareGround: tile (2, 25) is slot 16 + 2 = 18, so kind 6, look 0. Rows above
	/// BareGroundRow and slots from 24 on give null.
	/// </summary>
	public static (int kind, int look)? BareGroundOf(Vector2I tile)
	{
		if (tile.Y < BareGroundRow) return null;
		var index = (tile.Y - BareGroundRow) * Columns + tile.X;
		if (index >= (FertileIndex + 1) * GroundVariants) return null;
		return (index / GroundVariants, index % GroundVariants);
	}

	/// <summary>
	/// The slot is kind × GroundVariants + hash mod GroundVariants, laid row-major from
	/// BareGroundRow; kind 5 with hash 7 gives slot 16, which is tile (0, 25).
	/// </summary>
	private static Vector2I BareGround(int index, uint hash)
	{
		var tile = index * GroundVariants + (int)(hash % GroundVariants);
		return new Vector2I(tile % Columns, BareGroundRow + tile / Columns);
	}

	/// <summary>
	/// Depths 1 to 8 map to columns 0 to 7 of WaterRow, and WaterDepthOf undoes this for any tile
	/// in that row.
	/// </summary>
	public static Vector2I Water(int depth) => new(depth - 1, WaterRow);

	public static int? WaterDepthOf(Vector2I tile) => tile.Y == WaterRow ? tile.X + 1 : null;

	/// <summary>
	/// The water's surface colour at a depth, as the ground shader shades it: shallow at depth
	/// 0.5 and below, deep at 7.5 and beyond.
	/// </summary>
	public static Color WaterShade(int depth) =>
		ShallowColor.Lerp(DeepColor, Mathf.Clamp((depth - 0.5f) / 7f, 0f, 1f));

	/// <summary>
	/// Pulls the surface shade further toward BedColor as depth grows: depth 4 is halfway there and
	/// depth 8 is pure BedColor.
	/// </summary>
	public static Color WaterBed(int depth) =>
		WaterShade(depth).Lerp(BedColor, depth / 8f);

	/// <summary>
	/// Site tiers go in row 5, columns 0–3. Housing at tier 0 with a density uses row 4 at column
	/// density − 1. Every other zone and tier uses row 1 at zone.Index() × 4 + tier.
	/// </summary>
	public static Vector2I ZoneTile(Zone zone, int tier, Density density) =>
		zone == Zone.Site
			? new Vector2I(tier, 5)
			: zone != Zone.Housing || tier != 0 || density == Density.None
				? new Vector2I(zone.Index() * 4 + tier, 1)
				: new Vector2I((int)density - 1, 4);

	/// <summary>
	/// Facings fill columns 8–15 of row 5, beside the site tiles.
	/// </summary>
	public static Vector2I ZoneArrow(Facing facing) => new(8 + (int)facing, 5);

	public static Vector2I Street(int mask) => new(mask, 2);

	public static Vector2I Dirt(int mask) => new(mask, 26);

	/// <summary>
	/// Codes 0–80 are laid row-major across 16 columns from row 6, so code 40 (road arms on all
	/// four sides) is tile (8, 8).
	/// </summary>
	public static Vector2I Road(int code) => new(code % 16, 6 + code / 16);

	/// <summary>
	/// Patched straight roads share row 12: north-south patches use columns 0–2 and east-west
	/// patches columns 3–5.
	/// </summary>
	public static Vector2I PatchedRoad(bool eastWest, int patch) =>
		new((eastWest ? RoadPatches : 0) + patch, 12);

	/// <summary>
	/// Re-encodes the bitmask as a base-3 code with digit 1 for each present side, then accepts
	/// only masks of exactly two adjacent sides. Mask 3 (north and east) gives turn 0, mask 9 (west
	/// and north) gives turn 3, and mask 5 (north and south) gives null.
	/// </summary>
	public static Vector2I? CurvedStreet(int mask)
	{
		int code = 0, place = 1;
		for (var side = 0; side < 4; side++)
		{
			if ((mask & 1 << side) != 0) code += place;
			place *= 3;
		}

		var turn = Turn(Kinds(code));
		return turn < 0 ? null : new Vector2I(turn, 13);
	}

	public static Vector2I? CurvedDirt(int mask)
	{
		// Dirt curves use the same turns, shifted to columns 4–7.
		if (CurvedStreet(mask) is { } shape) return new Vector2I(4 + shape.X, 13);
		return null;
	}

	public static Vector2I? CurvedRoad(int code)
	{
		var kinds = Kinds(code);
		var turn = Turn(kinds);
		// The column packs the turn and the kinds of its two arms as turn × 4 + (first − 1) × 2 +
		// (second − 1). Code 5 (street north, road east) is kinds 2,1,0,0, so turn 0 and column 2.
		return turn < 0 ? null : new Vector2I(turn * 4 + (kinds[turn] - 1) * 2 + kinds[(turn + 1) % 4] - 1, 14);
	}

	/// <summary>
	/// Splits a road code into four base-3 digits, least significant first, so kinds[side] is 0, 1
	/// or 2 for sides 0–3.
	/// </summary>
	private static int[] Kinds(int code)
	{
		var kinds = new int[4];
		for (var side = 0; side < 4; side++, code /= 3) kinds[side] = code % 3;
		return kinds;
	}

	/// <summary>
	/// Returns the first side that has an arm, together with the next side clockwise, while the
	/// other two sides have none; returns −1 when the arms are not exactly such an adjacent pair.
	/// </summary>
	private static int Turn(int[] kinds)
	{
		for (var start = 0; start < 4; start++)
			if (kinds[start] != 0 && kinds[(start + 1) % 4] != 0 && kinds[(start + 2) % 4] == 0 && kinds[(start + 3) % 4] == 0)
				return start;
		return -1;
	}

	public static Vector2I PowerLine(int mask) => new(mask, 3);

	/// <summary>
	/// Each crop takes four columns: two per direction, with hash mod 2 picking the look. Crop 2
	/// along X with hash 7 is column 2 × 4 + 2 + 1 = 11, and CropOf gives back 11 / 4 = 2.
	/// </summary>
	public static Vector2I Crop(int crop, bool alongX, uint hash) => new(crop * CropVariants * CropVariants + (alongX ? CropVariants : 0) + (int)(hash % CropVariants), CropRow);

	public static int? CropOf(Vector2I tile) => tile.Y == CropRow ? tile.X / (CropVariants * CropVariants) : null;
	/// <summary>
	/// Each claim-ground kind takes three looks side by side: FarmFallow 0–2, CampCut 3–5,
	/// CampRegrow 6–8, MineFallow 9–11.
	/// </summary>
	public static Vector2I FarmFallow(uint hash) => new((int)(hash % 3), ClaimGroundRow);
	public static Vector2I CampCut(uint hash) => new(3 + (int)(hash % 3), ClaimGroundRow);
	public static Vector2I CampRegrow(uint hash) => new(6 + (int)(hash % 3), ClaimGroundRow);
	public static Vector2I MineFallow(uint hash) => new(9 + (int)(hash % 3), ClaimGroundRow);

	/// <summary>
	/// Depths from 3 up share PitFloor. Lower depths read PitTiles, which holds only depths 1 and 2
	/// with masks from SiteLooks.Simplified, and stays empty until the atlas is drawn through
	/// Picture or Build.
	/// </summary>
	public static Vector2I Pit(int depth, int edges) => depth < 3 ? PitTiles[(depth, edges)] : PitFloor;

	/// <summary>
	/// Runs Draw on first access and returns the cached pair after that.
	/// </summary>
	private static (Image, List<Vector2I>) Drawn => _drawn ??= Draw();

	/// <summary>
	/// Copies the under tile out of the sheet as a new image, then alpha-blends the over tile onto
	/// it.
	/// </summary>
	public static Image Picture(Vector2I under, Vector2I over)
	{
		var (sheet, _) = Drawn;
		var picture = sheet.GetRegion(new Rect2I(under * TileSize, TileSize, TileSize));
		picture.BlendRect(sheet, new Rect2I(over * TileSize, TileSize, TileSize), Vector2I.Zero);
		return picture;
	}

	/// <summary>
	/// Registers one atlas tile per coordinate that Draw recorded, so the TileSet exposes only
	/// drawn tiles, under SourceId.
	/// </summary>
	public static TileSet Build()
	{
		var (image, tiles) = Drawn;
		var source = new TileSetAtlasSource
		{
			Texture = ImageTexture.CreateFromImage(image),
			TextureRegionSize = new Vector2I(TileSize, TileSize),
		};
		foreach (var tile in tiles) source.CreateTile(tile);

		var rules = new TileSet { TileSize = new Vector2I(TileSize, TileSize) };
		rules.AddSource(source, SourceId);
		return rules;
	}

	private static (Image, List<Vector2I>) Draw()
	{
		// Tiles that are never drawn, and the clear parts of drawn tiles, keep this image's
		// initial pixels.
		var image = Image.CreateEmpty(Columns * TileSize, Rows * TileSize, false, Image.Format.Rgba8);
		var tiles = new List<Vector2I>();

		for (var depth = 1; depth <= 8; depth++)
			Fill(image, Water(depth), new Rect2I(0, 0, TileSize, TileSize), WaterShade(depth), tiles);

		DrawForest(image, tiles);
		DrawBareGround(image, tiles);
		for (var index = 0; index < FlatColors.Length; index++)
			Fill(image, Flat(index), new Rect2I(0, 0, TileSize, TileSize), FlatColors[index], tiles);

		// Stage 0 draws an outline and stages 1–3 draw fills. The housing tier-0 tile with
		// Density.None lands in row 1, while DrawEmptyHousing adds the density variants in row 4.
		foreach (var zone in new[] { Zone.Housing, Zone.Retail, Zone.Manufacturing, Zone.Office, Zone.Site })
			for (var stage = 0; stage <= 3; stage++)
				DrawZone(image, ZoneTile(zone, stage, Density.None), zone, stage, tiles);

		for (var density = Density.Single; density <= Density.Tower; density++)
			DrawEmptyHousing(image, density, tiles);

		for (var facing = Facing.North; (int)facing < 8; facing++)
			DrawZoneArrow(image, facing, tiles);

		// Every 4-bit connection mask, including 0 (a lone hub), gets a street tile, a dirt tile
		// and a power-line tile.
		for (var mask = 0; mask < 16; mask++)
		{
			DrawStreet(image, mask, tiles);
			DrawDirt(image, mask, tiles);
			DrawNetwork(image, PowerLine(mask), mask, LineWidth, LineColor, tiles);
		}

		// All 81 base-3 road codes are drawn; patch −1 means no patch.
		for (var code = 0; code < 81; code++)
			DrawRoad(image, Road(code), code, -1, tiles);

		for (var patch = 0; patch < RoadPatches; patch++)
		{
			DrawRoad(image, PatchedRoad(false, patch), NorthSouthCode, patch, tiles);
			DrawRoad(image, PatchedRoad(true, patch), EastWestCode, patch, tiles);
		}

		{
			// For each turn: one street curve, one dirt curve, and a road curve for each
			// road/street combination of its two arms, in the columns that CurvedStreet,
			// CurvedDirt and CurvedRoad return.
			for (var turn = 0; turn < 4; turn++)
			{
				DrawCurve(image, new Vector2I(turn, 13), turn, 2, 2, true, tiles);
				DrawDirtCurve(image, new Vector2I(4 + turn, 13), turn, tiles);
				foreach (var first in new[] { 1, 2 })
					foreach (var second in new[] { 1, 2 })
						DrawCurve(image, new Vector2I(turn * 4 + (first - 1) * 2 + second - 1, 14), turn, first, second, false, tiles);
			}

			// Claimed land also fills PitTiles, which Pit reads.
			DrawClaimedLand(image, tiles);
			return (image, tiles);
		}
	}

	private static void DrawClaimedLand(Image image, List<Vector2I> tiles)
	{
		for (var crop = 0; crop < 4; crop++)
			foreach (var alongX in new[] { false, true })
				for (var look = 0; look < CropVariants; look++)
				{
					var c = crop;
					var l = look;
					Paint(image, Crop(c, alongX, (uint)l), (x, y) => SiteGround.Crop(c, alongX, l, x, y), tiles);
				}

		for (var look = 0; look < 3; look++)
		{
			var l = look;
			Paint(image, FarmFallow((uint)l), (x, y) => SiteGround.FarmFallow(l, x, y), tiles);
			Paint(image, CampCut((uint)l), (x, y) => SiteGround.CampCut(l, x, y), tiles);
			Paint(image, CampRegrow((uint)l), (x, y) => SiteGround.CampRegrow(l, x, y), tiles);
			Paint(image, MineFallow((uint)l), (x, y) => SiteGround.MineFallow(l, x, y), tiles);
		}

		Paint(image, PitFloor, (x, y) => SiteGround.Pit(3, 0, x, y), tiles);

		// Each value 0–255 is passed through SiteLooks.Simplified and duplicates are removed. Each
		// distinct mask gets one tile per depth 1 and 2, numbered from column 0 of PitRow and
		// wrapping every 16.
		var masks = Enumerable.Range(0, 256).Select(SiteLooks.Simplified).Distinct().ToArray();
		var number = 0;
		// Cleared before numbering, so the table matches the tiles painted in this pass.
		PitTiles.Clear();
		for (var depth = 1; depth < 3; depth++)
			foreach (var mask in masks)
			{
				var tile = new Vector2I(number % 16, PitRow + number / 16);
				number++;
				PitTiles[(depth, mask)] = tile;
				var d = depth;
				Paint(image, tile, (x, y) => SiteGround.Pit(d, mask, x, y), tiles);
			}
	}

	/// <summary>
	/// Writes one opaque pixel for each local coordinate from the byte-valued Rgb the callback
	/// returns, then records the tile; unlike Fill, it doesn't check for a duplicate entry.
	/// </summary>
	private static void Paint(Image image, Vector2I tile, Func<int, int, Rgb> at, List<Vector2I> tiles)
	{
		var origin = tile * TileSize;
		for (var y = 0; y < TileSize; y++)
			for (var x = 0; x < TileSize; x++)
			{
				var c = at(x, y);
				image.SetPixel(origin.X + x, origin.Y + y, new Color(c.R / 255f, c.G / 255f, c.B / 255f, 1f));
			}

		tiles.Add(tile);
	}

	private static void DrawForest(Image image, List<Vector2I> tiles)
	{
		var leaf = new[]
		{
			TreeModels.PineLeaf, TreeModels.OakLeaf, TreeModels.BirchLeaf,
			TreeModels.PoplarLeaf, TreeModels.PalmLeaf,
		};

		// Four canopy circles per tile, as (centre x, centre y, radius) in tile pixels; young
		// stands shrink each radius by 2.
		var bump = new[] { (8, 9, 7), (23, 6, 6), (11, 24, 6), (25, 22, 7) };
		for (var species = Species.Pine; species <= Species.Mixed; species++)
			foreach (var young in new[] { true, false })
			{
				var tile = Forest(species, young);
				Paint(image, tile, (x, y) => GroundArt.Grass(0, x, y), tiles);
				var origin = tile * TileSize;
				for (var bi = 0; bi < bump.Length; bi++)
				{
					// A mixed stand takes a different leaf colour per bump; other species use one.
					var color = species == Species.Mixed ? leaf[bi] : leaf[(int)species - 1];
					// Young canopies are mixed 35% toward a light green.
					if (young) color = color.Mix(Rgb.Hex(0x8cc25a), 0.35f);
					var tint = new Color(color.R / 255f, color.G / 255f, color.B / 255f);
					var (bx, by, br) = bump[bi];
					if (young) br -= 2;
					for (var dy = -br; dy <= br; dy++)
						for (var dx = -br; dx <= br; dx++)
						{
							if (dx * dx + dy * dy > br * br) continue;
							// Pixels in the upper-left part of a circle, where dx + dy is below
							// −r/2, are lightened as a highlight.
							image.SetPixel(origin.X + bx + dx, origin.Y + by + dy, dx + dy < -br / 2 ? tint.Lightened(0.12f) : tint);
						}
				}
			}
	}

	private static void DrawBareGround(Image image, List<Vector2I> tiles)
	{
		for (var look = 0; look < GroundVariants; look++)
		{
			var l = (uint)look;
			foreach (var ground in Enum.GetValues<Ground>())
				Paint(image, GroundTile(ground, l), (x, y) => GroundArt.At(ground, look, x, y), tiles);
			Paint(image, Fertile(l), (x, y) => GroundArt.Fertile(look, x, y), tiles);
		}
	}

	/// <summary>Fills one rect of a tile, and marks that tile as drawn whether or not the rect covers it all.</summary>
	private static void Fill(Image image, Vector2I tile, Rect2I local, Color color, List<Vector2I> tiles)
	{
		image.FillRect(new Rect2I(tile * TileSize + local.Position, local.Size), color);
		// Several fills land on the same tile, so Contains keeps each tile in the list only once.
		if (!tiles.Contains(tile)) tiles.Add(tile);
	}

	/// <summary>
	/// Each stage darkens the zone colour by a further 15% and takes that stage's alpha; stage must
	/// be 1 to 3.
	/// </summary>
	private static Color ZoneFill(Zone zone, int stage)
	{
		var color = ColorOf(zone).Darkened(0.15f * stage);
		color.A = TierAlpha[stage - 1];
		return color;
	}

	/// <summary>
	/// Flattens the translucent fill over LandColor. For example, stage 2 is darkened 30% and mixed
	/// 60% over 40% land colour.
	/// </summary>
	public static Color OpaqueZoneFill(Zone zone, int stage)
	{
		var tint = ZoneFill(zone, stage);
		return LandColor.Lerp(tint with { A = 1f }, tint.A);
	}

	private static void DrawZone(Image image, Vector2I tile, Zone zone, int stage, List<Vector2I> tiles)
	{
		var color = ColorOf(zone);
		if (stage == 0)
		{
			DrawOutline(image, tile, color, tiles);
			return;
		}

		Fill(image, tile, new Rect2I(0, 0, TileSize, TileSize), ZoneFill(zone, stage), tiles);
	}

	/// <summary>
	/// Four 2-pixel bars inset by one pixel, at 60% alpha; the corners are covered twice with the
	/// same colour.
	/// </summary>
	private static void DrawOutline(Image image, Vector2I tile, Color tint, List<Vector2I> tiles)
	{
		var border = tint with { A = 0.6f };
		Fill(image, tile, new Rect2I(1, 1, TileSize - 2, 2), border, tiles);
		Fill(image, tile, new Rect2I(1, TileSize - 3, TileSize - 2, 2), border, tiles);
		Fill(image, tile, new Rect2I(1, 1, 2, TileSize - 2), border, tiles);
		Fill(image, tile, new Rect2I(TileSize - 3, 1, 2, TileSize - 2), border, tiles);
	}

	private static void DrawEmptyHousing(Image image, Density density, List<Vector2I> tiles)
	{
		var tile = ZoneTile(Zone.Housing, 0, density);
		var color = ZoneColors[Zone.Housing.Index()];
		DrawOutline(image, tile, color, tiles);
		foreach (var dot in DensityDots(density))
			Fill(image, tile, dot, color with { A = 0.8f }, tiles);
	}

	/// <summary>
	/// Lays (int)density dots in rows of up to three, with each row and the whole block centred.
	/// Density value 5 gives a row at y 10 (x 7, 14, 21) and a row at y 17 (x 10, 17).
	/// </summary>
	public static IEnumerable<Rect2I> DensityDots(Density density)
	{
		var n = (int)density;
		var rows = (n + 2) / 3;
		var top = (TileSize - (rows * DensityDot + (rows - 1) * DensityDotGap)) / 2;
		for (var row = 0; row < rows; row++)
		{
			var inRow = Math.Min(3, n - 3 * row);
			var width = inRow * DensityDot + (inRow - 1) * DensityDotGap;
			for (int x = (TileSize - width) / 2, y = top + row * (DensityDot + DensityDotGap), k = 0; k < inRow; k++, x += DensityDot + DensityDotGap)
				yield return new Rect2I(x, y, DensityDot, DensityDot);
		}
	}

	/// <summary>
	/// Tests each pixel centre against a triangle in a frame turned to Zoning.Step's direction: r
	/// is the distance along it from the tile centre and s the distance across. The allowed
	/// half-width falls linearly from ZoneArrowHalf at ZoneArrowBack to 0 at ZoneArrowTip, and
	/// normalizing the step keeps diagonal arrows the same size.
	/// </summary>
	private static void DrawZoneArrow(Image image, Facing facing, List<Vector2I> tiles)
	{
		var tile = ZoneArrow(facing);
		var (dx, dy) = Zoning.Step(facing);
		var along = new Vector2(dx, dy).Normalized();
		var across = new Vector2(-along.Y, along.X);
		var Tunnel = new Vector2(TileSize, TileSize) / 2f;
		for (var pixel = 0; pixel < TileSize; pixel++)
			for (var x = 0; x < TileSize; x++)
			{
				var p = new Vector2(x + 0.5f, pixel + 0.5f) - Tunnel;
				var r = p.Dot(along);
				var s = Mathf.Abs(p.Dot(across));
				if (r < ZoneArrowBack || r > ZoneArrowTip || s > ZoneArrowHalf * (ZoneArrowTip - r) / (ZoneArrowTip - ZoneArrowBack)) continue;
				Fill(image, tile, new Rect2I(x, pixel, 1, 1), ZoneArrowColor, tiles);
			}
	}

	/// <summary>
	/// Draws a centre square plus one bar per connected side. For width 3 the square spans pixels
	/// 14–16, and each bar runs from the tile edge through the square; north, for example, covers y
	/// 0–16.
	/// </summary>
	private static void DrawNetwork(Image image, Vector2I tile, int mask, int width, Color color, List<Vector2I> tiles)
	{
		var Tunnel = (TileSize - width) / 2;
		var end = Tunnel + width;
		Fill(image, tile, new Rect2I(Tunnel, Tunnel, width, width), color, tiles);
		if ((mask & North) != 0) Fill(image, tile, new Rect2I(Tunnel, 0, width, end), color, tiles);
		if ((mask & South) != 0) Fill(image, tile, new Rect2I(Tunnel, Tunnel, width, TileSize - Tunnel), color, tiles);
		if ((mask & West) != 0) Fill(image, tile, new Rect2I(0, Tunnel, end, width), color, tiles);
		if ((mask & East) != 0) Fill(image, tile, new Rect2I(Tunnel, Tunnel, TileSize - Tunnel, width), color, tiles);
	}

	/// <summary>The side-North rect turned into place for another side.</summary>
	private static Rect2I Turned(Rect2I rect, int side) => side switch
	{
		0 => rect,
		1 => new Rect2I(TileSize - rect.End.Y, rect.Position.X, rect.Size.Y, rect.Size.X),
		2 => new Rect2I(TileSize - rect.End.X, TileSize - rect.End.Y, rect.Size.X, rect.Size.Y),
		_ => new Rect2I(rect.Position.Y, TileSize - rect.End.X, rect.Size.Y, rect.Size.X),
	};

	/// <summary>
	/// Integer hash of a pixel position, using wrapping multiplies and unsigned shifts. Commit
	/// passes absolute atlas coordinates, so each tile gets its own grain pattern.
	/// </summary>
	public static uint Hash(int x, int y)
	{
		var t = x * 374761393 + y * 668265263;
		var r = (t ^ (t >>> 13)) * 1274126177;
		return (uint)(r ^ (r >>> 16));
	}

	/// <summary>
	/// Lays sidewalk, then curb, then asphalt, each as a hub square plus arms that reach the hub,
	/// so narrower layers overwrite the middle of wider ones. Mask 0 leaves only the stacked hub.
	/// </summary>
	private static void DrawStreet(Image image, int mask, List<Vector2I> tiles)
	{
		var cell = new PaveCell();

		foreach (var (width, color, surface) in new[]
		{
			(StreetWalkWidth, SidewalkColor, Surface.Walk),
			(StreetCurbWidth, CurbColor, Surface.Curb),
			(StreetWidth, StreetAsphalt, Surface.Street),
		})
		{
			cell.Hub(width, color, surface);
			for (var side = 0; side < 4; side++)
				if ((mask & 1 << side) != 0)
					cell.Arm(side, width, width, color, surface);
		}

		cell.Commit(image, Street(mask), tiles);
	}

	private static void DrawDirt(Image image, int mask, List<Vector2I> tiles)
	{
		var cell = new PaveCell();

		// Rut columns in the north arm, inside the 10-pixel dirt band that spans x 11–20; Turned
		// swings them to the other sides, and they run from each connected edge to the tile
		// centre.
		var inner = 13;
		var outer = 18;
		foreach (var (width, color) in (stackalloc (int, Color)[] { (DirtEdgeWidth, DirtEdgeColor), (DirtWidth, DirtColor) }))
		{
			cell.Hub(width, color, Surface.Dirt);
			for (var side = 0; side < 4; side++)
				if ((mask & 1 << side) != 0)
					cell.Arm(side, width, width, color, Surface.Dirt);
		}

		foreach (var lane in new[] { inner, outer })
			for (var side = 0; side < 4; side++)
				if ((mask & 1 << side) != 0)
					cell.Fill(Turned(new Rect2I(lane, 0, 1, TileSize / 2), side), DirtRutColor, Surface.Dirt);
		cell.Commit(image, Dirt(mask), tiles);
	}

	private static void DrawDirtCurve(Image image, Vector2I tile, int turn, List<Vector2I> tiles)
	{
		// The turn picks the corner the arc bends around: turn 0 is top-right (north and east), 1
		// bottom-right, 2 bottom-left, 3 top-left. The arc has radius TileSize/2, so it meets each
		// connected edge at its midpoint. gap is the distance from the arc, drawn as edge, then
		// dirt, with a rut about RutOffset out on both sides.
		var cx = turn is 0 or 1 ? TileSize : 0;
		var cy = turn is 1 or 2 ? TileSize : 0;
		var cell = new PaveCell();
		cell.Sample((x, y) =>
		{
			var dx = x - cx;
			var dy = y - cy;
			var gap = Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - TileSize / 2f);
			if (gap > DirtEdgeWidth / 2f) return ((Color)default, Surface.Clear);
			if (gap > DirtWidth / 2f) return (DirtEdgeColor, Surface.Dirt);
			return Mathf.Abs(gap - RutOffset) <= 0.5f ? (DirtRutColor, Surface.Dirt) : (DirtColor, Surface.Dirt);
		});
		cell.Commit(image, tile, tiles);
	}

	/// <summary>Kind index is 0 for no arm, 1 for a road arm and 2 for a street arm.</summary>
	private static void DrawRoad(Image image, Vector2I tile, int code, int patch, List<Vector2I> tiles)
	{
		var kinds = Kinds(code);
		var cell = new PaveCell();

		// Road arms use the road width. Street arms are narrower but still end at the hub, which
		// is always drawn at road width.
		void Layer(int roadWidth, int streetWidth, Color roadColor, Color streetColor, Surface road, Surface street)
		{
			cell.Hub(roadWidth, roadColor, road);
			for (var side = 0; side < 4; side++)
				switch (kinds[side])
				{
					case 1:
						cell.Arm(side, roadWidth, roadWidth, roadColor, road);
						break;
					case 2:
						cell.Arm(side, streetWidth, roadWidth, streetColor, street);
						break;
				}
		}

		Layer(RoadWalkWidth, StreetWalkWidth, SidewalkColor, SidewalkColor, Surface.Walk, Surface.Walk);
		Layer(RoadCurbWidth, StreetCurbWidth, CurbColor, CurbColor, Surface.Curb, Surface.Curb);
		Layer(RoadWidth, StreetWidth, RoadAsphalt, StreetAsphalt, Surface.Road, Surface.Street);
		// Draws one of three worn patches, turned a quarter when the code is the east-west
		// straight.
		if (patch >= 0)
		{
			var ruts = new Rect2I[] { new Rect2I(9, 11, 13, 5), new Rect2I(9, 16, 12, 6), new Rect2I(9, 8, 11, 4) };
			cell.Fill(Turned(ruts[patch], code == EastWestCode ? 1 : 0), PatchColor, Surface.Road);
		}

		var arms = kinds.Count(k => k == 1);
		var ways = kinds.Count(k => k != 0);
		// A tile is marked when its only road arms are two opposite ones, a straight road through;
		// it keeps its centre lines even when street arms join it.
		var marked = arms == 2 && (kinds[0] == 1 && kinds[2] == 1 || kinds[1] == 1 && kinds[3] == 1);

		for (var side = 0; side < 4; side++)
		{
			if (kinds[side] == 0) continue;
			// Road arms get double centre lines on tiles with at most two arms, or on marked
			// tiles; otherwise, at three- and four-way junctions, each arm gets a crosswalk. Kinds
			// 1,2,1,0 (road north and south, street east) is marked, so north and south get lines
			// and east gets a crosswalk. On tiles with two or fewer arms, street arms get neither.
			if (kinds[side] == 1 && (ways <= 2 | marked))
			{
				cell.Fill(Turned(new Rect2I(14, 0, 1, TileSize / 2), side), CenterLineColor, Surface.Paint);
				cell.Fill(Turned(new Rect2I(17, 0, 1, TileSize / 2), side), CenterLineColor, Surface.Paint);
			}
			else if (ways >= 3)
			{
				DrawCrosswalk(cell, side, kinds[side] == 2);
			}
		}

		cell.Commit(image, tile, tiles);
	}

	private static void DrawCurve(Image image, Vector2I tile, int turn, int first, int second, bool street, List<Vector2I> tiles)
	{
		float cx = turn is 0 or 1 ? TileSize : 0;
		float cy = turn is 1 or 2 ? TileSize : 0;
		var cell = new PaveCell();
		// Samples a quarter ring around the turn's corner, as DrawDirtCurve does, with r as the
		// distance from the arc. q is the angle around the corner scaled to 0–1, flipped on odd
		// turns so that q near 0 is the arm named by first and q near 1 the arm named by second.
		cell.Sample((x, y) =>
		{
			var dx = Mathf.Abs(x - cx);
			var dy = Mathf.Abs(y - cy);
			var r = Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - TileSize / 2f);
			var q = Mathf.Atan2(dy, dx) / (Mathf.Tau / 4);
			if (turn % 2 == 1) q = 1 - q;

			var across = Mathf.Min(q, 1 - q);
			var Built = q < 0.5f;

			// In a road curve, the stretch within CurveStreetShare of a street arm's end is
			// street, and its widths ease by SmoothStep from street widths at the edge to road
			// widths. A street curve keeps flare 0 throughout.
			var onStreet = street || across < CurveStreetShare && (Built ? first : second) == 2;
			var flare = street ? 0 : onStreet ? Mathf.SmoothStep(0, 1, across / CurveStreetShare) : 1;

			float Width(int streetWidth, int roadWidth) => Mathf.Lerp(streetWidth, roadWidth, flare) / 2;

			if (r > Width(StreetWalkWidth, RoadWalkWidth)) return ((Color)default, Surface.Clear);
			if (r > Width(StreetCurbWidth, RoadCurbWidth)) return (SidewalkColor, Surface.Walk);
			if (r > Width(StreetWidth, RoadWidth)) return (CurbColor, Surface.Curb);

			if (onStreet) return (StreetAsphalt, Surface.Street);
			// Road stretches get a double centre line, the band 1 to 2 pixels either side of the
			// arc, when either arm is a road.
			if (r >= 1 && r <= 2 && (first == 1 || second == 1))
				return (CenterLineColor, Surface.Paint);
			return (RoadAsphalt, Surface.Road);
		});
		cell.Commit(image, tile, tiles);
	}

	/// <summary>
	/// Stripes are 2 pixels wide every 3 pixels across the asphalt, CrosswalkLength long and 3
	/// pixels in from the edge. A road gets stripes at x 9, 12, 15, 18 and 21; a street at 12, 15
	/// and 18.
	/// </summary>
	private static void DrawCrosswalk(PaveCell cell, int side, bool street)
	{
		var width = street ? StreetWidth : RoadWidth;
		var color = street ? CrosswalkStreet : CrosswalkRoad;
		var inset = 3;

		for (var pixel = (TileSize - width) / 2 + 1; pixel < (TileSize + width) / 2 - 1; pixel += 3)
			cell.Fill(Turned(new Rect2I(pixel, inset, 2, CrosswalkLength), side), color, Surface.Paint);
	}

	/// <summary>
	/// Surface kind of each PaveCell pixel: Commit skips Clear pixels, and the other kinds choose
	/// the grain strength. The values also index Sample's counters, which have one slot per member.
	/// </summary>
	private enum Surface : byte
	{
		Clear,
		Walk,
		Curb,
		Road,
		Street,
		Dirt,
		Paint,
	}

	/// <summary>
	/// One tile's colours and surfaces, indexed y × TileSize + x; drawing writes into it, and
	/// Commit copies it into the atlas.
	/// </summary>
	private sealed class PaveCell
	{
		public readonly Color[] Colors = new Color[TileSize * TileSize];
		public readonly Surface[] Surfaces = new Surface[TileSize * TileSize];

		/// <summary>
		/// Later fills overwrite earlier ones, and rects must lie inside the tile.
		/// </summary>
		public void Fill(Rect2I r, Color color, Surface surface)
		{
			for (var y = r.Position.Y; y < r.End.Y; y++)
				for (var x = r.Position.X; x < r.End.X; x++)
				{
					Colors[y * TileSize + x] = color;
					Surfaces[y * TileSize + x] = surface;
				}
		}

		public void Hub(int width, Color color, Surface surface) =>
			Fill(new Rect2I((TileSize - width) / 2, (TileSize - width) / 2, width, width), color, surface);

		/// <summary>
		/// Bar of the given width from the side's edge to where a hub of width hub begins; width 16
		/// against a 16 hub runs y 0–7 on the north side.
		/// </summary>
		public void Arm(int side, int width, int hub, Color color, Surface surface) =>
			Fill(TileAtlas.Turned(new Rect2I((TileSize - width) / 2, 0, width, (TileSize - hub) / 2), side), color, surface);

		/// <summary>
		/// Adds a brightness offset from −grain to +grain out of 255, picked by Hash, to each
		/// non-clear pixel: road grain 9 gives hash mod 19 minus 9. Curb and Paint both take
		/// PaintGrain. Sidewalk pixels on every eighth row or column are darkened a further
		/// JointDarken for joints.
		/// </summary>
		public void Commit(Image image, Vector2I tile, List<Vector2I> tiles)
		{
			var origin = tile * TileSize;
			for (var pixel = 0; pixel < TileSize; pixel++)
				for (var x = 0;x < TileSize; x++)
				{
					var at = pixel * TileSize + x;
					if (Surfaces[at] == Surface.Clear) continue;

					var wide = Surfaces[at] switch { Surface.Road => RoadGrain, Surface.Street => StreetGrain, Surface.Dirt => DirtGrain, Surface.Walk => WalkGrain, _ => PaintGrain };
					var dye = (int)(Hash(origin.X + x, origin.Y + pixel) % (uint)(wide * 2 + 1)) - wide;
					if (Surfaces[at] == Surface.Walk && (x % JointSpacing == 0 || pixel % JointSpacing == 0)) dye -= JointDarken;
					var color = Colors[at];
					var Shade = dye / 255f;
					image.SetPixel(origin.X + x, origin.Y + pixel, new Color(color.R + Shade, color.G + Shade, color.B + Shade, color.A));
				}

			if (!tiles.Contains(tile)) tiles.Add(tile);
		}

		/// <summary>
		/// Supersamples a shape function at 4 × 4 points per pixel. Colour is averaged over the
		/// non-clear samples only, but alpha is divided by all 16, so partly covered pixels fade at
		/// the edges. The surface becomes the most common non-clear one, with ties going to the
		/// lower enum value; pixels with no covered sample are left untouched.
		/// </summary>
		public void Sample(Func<float, float, (Color, Surface)> at)
		{
			Span<int> count = stackalloc int[7];
			for (var pixel = 0; pixel < TileSize; pixel++)
				for (var x = 0; x < TileSize; x++)
				{
					count.Clear();
					float red = 0, alpha = 0, blue = 0, transparency = 0;
					for (var ty = 0; ty < CurveSamples; ty++)
						for (var tx = 0; tx < CurveSamples; tx++)
						{
							var (c, surface) = at(x + (tx + 0.5f) / CurveSamples, pixel + (ty + 0.5f) / CurveSamples);
							count[(int)surface]++;
							if (surface == Surface.Clear) continue;
							red += c.R;
							alpha += c.G;
							blue += c.B;
							transparency += c.A;
						}

					var stop = CurveSamples * CurveSamples - count[(int)Surface.Clear];
					if (stop == 0) continue;
					var dominant = Surface.Walk;
					for (var missile = Surface.Walk; missile <= Surface.Paint; missile++)
						if (count[(int)missile] > count[(int)dominant])
							dominant = missile;
					var at2 = pixel * TileSize + x;
					Colors[at2] = new Color(red / stop, alpha / stop, blue / stop, transparency / (CurveSamples * CurveSamples));
					Surfaces[at2] = dominant;
				}
		}
	}
}
