/*
 * Keeps one RGBA8 texel per map tile and hands it, with three shared noise textures, to a canvas
 * shader that paints ground, water and crops. In each texel, red holds the tile's kind (a
 * bare-ground kind, or the Water, Crop or NotBare code), green its look, water depth or crop, and
 * blue its ore thickness. Callers record tiles with Set and then call Flush, which uploads the
 * buffer only when a byte changed or the map size changed. For each pixel, the shader reads its
 * own tile's texel and chooses crop sway, water shimmer, or the bare-ground path: a warped
 * neighbor lookup, a tint wash, an ore stain and decals. It then applies height shading and
 * contour lines.
 */
using Godot;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>
/// Bare ground's soft edges and variation: it
/// knows each tile's bare ground, water and crop, and the shader blends
/// each pixel toward a neighbor with the same noise the mask edge used
/// (a wandering boundary instead of a checkerboard step), tints by
/// lightness and hue over many tiles so flat ground never reads as a
/// grid, and covers the ground with small decals: dirt patches, grass
/// clumps, stones, flowers, scrub and outcrops over deposits. Water
/// shimmers and crops sway in the wind.
/// </summary>
public sealed class GroundBlend
{
	/// <summary>
	/// These codes sit above every bare-ground kind, and the shader's kind_at folds all three to
	/// 255, so a neighbor's soft edge never borrows water, crops or other ground from such a tile.
	/// </summary>
	const byte NotBare = 255;
	/// <summary>
	/// The fragment shader sends a tile with this red byte down the water path, and depth_at reads
	/// its green byte as the depth.
	/// </summary>
	const byte Water = 254;
	/// <summary>
	/// Crop tiles skip the bare-ground path and only brighten the incoming color in crop_sway, with
	/// the crop number read back from green.
	/// </summary>
	const byte Crop = 253;
	/// <summary>
	/// This is the range of flat pixels per screen pixel, taken from the derivatives of flat_pos,
	/// over which decals and water glints fade. They show in full below 2.4 and are gone above 3.6.
	/// </summary>
	static readonly Vector2 DecalFade = new(2.4f, 3.6f);

	// Crops in the wind: broad gusts drift across
	// the fields with the wind and bend the stalks by a pixel. A stiff
	// crop barely moves, a wispy one moves most.
	const float Sway = 0.012f;
	/// <summary>
	/// When a stalk is caught by a passing wave it brightens by up to 7%, times its crop's give, on
	/// top of the sway of bend times 0.012.
	/// </summary>
	const float StalkGlint = 0.07f;
	/// <summary>
	/// GustSpeed is in flat pixels per second: the gust noise drifts at 0.6 times this speed, and
	/// the wave crests travel at the full speed, with Wave as their wavelength in pixels.
	/// </summary>
	internal const float GustSpeed = 22f, Wave = 40f;

	// Water in the wind too: slow swells, ripples crossing the level
	// lines and sparse glints ride the lake by TIME, two layers of the
	// edge noise drifting different ways.
	const float Swell = 0.07f, Ripple = 0.12f, Drift = 5f;
	/// <summary>
	/// A 4 by 4 pixel cell gets a glint when its hash's low ten bits over 1023 fall under 0.05, so
	/// about one cell in twenty. The flash lasts while the beat is within 1/12 of mid-cycle, so it
	/// is lit for a sixth of the 4-second period.
	/// </summary>
	const float Glints = 0.05f, GlintPeriod = 4f;

	// Soft edges: the boundary wanders by a coarse noise scaled by the
	// reach, with a fine grain of ragged noise on top.
	const float EdgeReach = 56f, EdgeGrain = 3f;

	// Tint: over many tiles, brighter and
	// darker, and for grass drier and lusher.
	const float Tint = 0.12f;

	/// <summary>
	/// Each noise texel spans this many flat pixels, so the edge noise repeats every 512 × 4 = 2048
	/// px and the tint wash every 256 × 32 = 8192 px. Both sizes must divide evenly by the Smooth
	/// cell sizes they use.
	/// </summary>
	const int EdgeSize = 512, EdgeTexel = 4;
	const int TintSize = 256, TintTexel = 32;
	/// <summary>
	/// Blob noise is sampled at one texel per flat pixel (blob_span 128), so a decal's wobble
	/// repeats every 128 px, offset per decal by its seed.
	/// </summary>
	const int BlobSize = 128;
	/// <summary>
	/// This is the largest mix toward rust, reached where ore_stain_at is 1, at the richest
	/// deposits.
	/// </summary>
	const float OreStain = 0.4f;

	/// <summary>
	/// These are static and filled with ??= in the constructor, so every GroundBlend shares one
	/// copy of each, built on the first construction.
	/// </summary>
	static ImageTexture s_edgeNoise, s_tintNoise, s_blobNoise;

	/// <summary>
	/// The size of the current buffer, in tiles. It starts at 0, so the first Set always allocates.
	/// </summary>
	int _width, _height;
	ImageTexture _texture;
	/// <summary>
	/// _resized outlives a plain _dirty because Flush cannot Update a texture of another size and
	/// must build a new one and rebind it.
	/// </summary>
	bool _dirty, _resized;
	/// <summary>
	/// Four bytes per tile, row-major, matching Rgba8. Alpha is never written and stays 0.
	/// </summary>
	byte[] _kinds = [];

	public GroundBlend(HeightField heights)
	{
		Material = new ShaderMaterial { Shader = new Shader { Code = Code } };
		heights.BindShaded(Material, false);
		// One shared noise each: the edge warp, the tint wash and the
		// decal blob wobble.
		s_edgeNoise ??= EdgeNoise();
		s_tintNoise ??= TintNoise();
		// NoiseTexture calls the lambda with seed 800 for red and 850 for green. Red therefore
		// gets the coarse 8 px cells (16 per side) and green the 4 px cells, and the shader
		// weights them 0.9 and 0.3 in the blob outline.
		s_blobNoise ??= NoiseTexture(BlobSize,
			(x, y, seed) => Smooth(x, y, seed == 800 ? 8 : 4, BlobSize, seed), 800);
		Material.SetShaderParameter("blob_noise", s_blobNoise);
		Material.SetShaderParameter("blob_span", (float)BlobSize);
		Material.SetShaderParameter("decal_fade", DecalFade);
		Material.SetShaderParameter("outcrops", Outcrops);
		Material.SetShaderParameter("ore_stain", OreStain);
		Material.SetShaderParameter("edge_noise", s_edgeNoise);
		Material.SetShaderParameter("tint_noise", s_tintNoise);
		// 512 × 4 gives 2048, the repeat length the shader divides positions by, matching how
		// EdgeNoise was baked.
		Material.SetShaderParameter("edge_span", (float)(EdgeSize * EdgeTexel));
		Material.SetShaderParameter("tint_span", (float)(TintSize * TintTexel));
		// The shader multiplies (texel − 0.5) by this, which undoes EdgeNoise's division: the
		// coarse ±22 and fine ±6 add up to at most ±28 px of warp, before edge_grain's ±1.5 px per
		// pixel.
		Material.SetShaderParameter("edge_reach", EdgeReach);
		Material.SetShaderParameter("edge_grain", EdgeGrain);
		// wash.r − 0.5 times this gives up to ±6% brightness on grass. Other kinds use 0.85 of it,
		// and kind 7 half.
		Material.SetShaderParameter("tint", Tint);
		Material.SetShaderParameter("atlas_columns", 16f);
		// A bare tile's atlas cell is column kind × looks + look, wrapped at 16 per row from row
		// 24. For example, kind 5 with look 2 gives column 17, which is cell (1, 25).
		Material.SetShaderParameter("bare_row", 24f);
		Material.SetShaderParameter("looks", 3f);
		Material.SetShaderParameter("shallow_color", TileAtlas.ShallowColor);
		Material.SetShaderParameter("deep_color", TileAtlas.DeepColor);
		// Water color runs from shallow to deep over (d − 0.5) / 7, so a blended depth of 1 is 7%
		// of the way and depth 7.5 or more is fully deep.
		Material.SetShaderParameter("deepest", 8f);
		Material.SetShaderParameter("swell", Swell);
		Material.SetShaderParameter("ripple", Ripple);
		Material.SetShaderParameter("drift", Drift);
		Material.SetShaderParameter("glints", Glints);
		Material.SetShaderParameter("glint_period", GlintPeriod);
		// Crops take the same wind vector, so their gusts drift along it and their wave fronts run
		// across it.
		Material.SetShaderParameter("wind", SmokeLayer.Wind);
		Material.SetShaderParameter("sway", Sway);
		Material.SetShaderParameter("stalk_glint", StalkGlint);
		Material.SetShaderParameter("gust_speed", GustSpeed);
		Material.SetShaderParameter("wave", Wave);
		// In plain mode, crops and every kind below 254 take this one color, and only water keeps
		// its depth shading.
		Material.SetShaderParameter("plain_color", OverlayLayer.PlainGround);
	}

	/// <summary>
	/// The plain map: land one flat color and water shaded only by its
	/// depth, no blend, tints, decals or shimmer.
	/// </summary>
	public void SetPlain(bool on) => Material.SetShaderParameter("plain", on);

	public ShaderMaterial Material { get; }

	/// <summary>
	/// The ground and its decals sample the tile set's atlas.
	/// </summary>
	public void SetAtlas(TileSet tileSet) => Material.SetShaderParameter("atlas",
		((TileSetAtlasSource)tileSet.GetSource(0)).Texture);

	/// <summary>
	/// Remember what a tile is, and what the ground holds under it (0 to 255).
	/// </summary>
	public void Set(int x, int y, int width, int height, Vector2I tile, byte ore)
	{
		// Any change of size throws away every recorded tile. The caller has to Set each tile
		// again, or it reads as not bare.
		if (width != _width || height != _height)
		{
			_width = width; _height = height;
			// Width × height tiles at four bytes each. For example, a 100 × 80 map needs 32,000
			// bytes.
			_kinds = new byte[width * height * 4];
			// Off-map must read as nothing.
			for (var i = 0; i < _kinds.Length; i += 4) _kinds[i] = NotBare;
			// The new size makes Flush build a fresh texture even if no tile changes after this.
			_resized = true;
		}
		// Row-major, so tile (3, 2) on a 10-wide map starts at byte (2 × 10 + 3) × 4 = 92. The
		// caller must keep x and y inside the map.
		var i0 = (y * width + x) * 4;
		var bare = TileAtlas.BareGroundOf(tile);
		// A bare tile keeps its kind and look for the atlas lookup. Anything else starts as
		// NotBare with look 0, unless water or crop overrides it below.
		var kind = (byte)(bare?.kind ?? NotBare);
		var look = (byte)(bare?.look ?? 0);
		// Water is checked before crops, so a tile that could report both is stored as water.
		if (TileAtlas.WaterDepthOf(tile) is { } depth)
		{
			// Its depth rides the look byte, to shade by.
			look = (byte)depth;
			kind = Water;
		}
		else if (TileAtlas.CropOf(tile) is { } crop)
		{
			// The crop rides the look byte, to sway each kind its own way.
			look = (byte)crop;
			kind = Crop;
		}
		// Off the bare ground there's nothing to stain.
		if (bare == null)
			ore = 0;
		// The ore rides the blue byte: its thickness, 0 none to 200 heavy
		// (40 at the thinnest deposit).
		if (_kinds[i0] == kind && _kinds[i0 + 1] == look && _kinds[i0 + 2] == ore) return;
		// Rewriting a tile with its current bytes returns early above and never marks the buffer
		// dirty, so re-sending a whole unchanged map causes no upload.
		_kinds[i0] = kind; _kinds[i0 + 1] = look; _kinds[i0 + 2] = ore;
		_dirty = true;
	}

	/// <summary>
	/// Call this once after a batch of Sets, so the whole batch goes to the GPU in one upload.
	/// </summary>
	public void Flush()
	{
		// Before any Set, both flags are false and the size is 0, so no empty image is ever made.
		if (!_dirty && !_resized) return;
		// The whole buffer is copied into the image each time, even when only one tile changed.
		var image = Image.CreateFromData(_width, _height, false, Image.Format.Rgba8, _kinds);
		// Update keeps the bound texture and only replaces its data. The else branch runs on the
		// first flush and after a resize.
		if (_texture != null && !_resized) _texture.Update(image);
		else
		{
			_texture = ImageTexture.CreateFromImage(image);
			Material.SetShaderParameter("ground_kinds", _texture);
			// map_tiles bounds the shader's kind_at and clamps its other lookups, so it has to
			// change together with the texture.
			Material.SetShaderParameter("map_tiles", new Vector2(_width, _height));
		}
		_dirty = _resized = false;
	}

	// Outcrop odds out of 1000 per tile: a base chance, and more per unit of ore.
	const float OutcropsChance = 20f, OutcropsPerOre = 1.4f;
	/// <summary>
	/// Odds of an outcrop out of 1000 for a tile with ore: ore 40 gives 20 + 56 = 76 (7.6%), and
	/// ore 200 gives 20 + 280 = 300 (30%). The shader rolls them with a separate tile hash.
	/// </summary>
	static readonly Vector2 Outcrops = new(OutcropsChance, OutcropsPerOre);

	/// <summary>
	/// Value noise: Materials.Noise lattice values every cell pixels, blended between the four
	/// around (x, y). The indices wrap modulo size / cell, so the texture tiles without a seam.
	/// </summary>
	static float Smooth(int x, int y, int cell, int size, int seed)
	{
		var cells = size / cell;
		// Taking the index modulo cells makes the last column blend back into column 0. With size
		// 512 and cell 8, lattice 64 reads lattice 0.
		float N(int a, int j) => Materials.Noise(a % cells, j % cells, seed);
		// For example, x = 12 with cell 8 gives u = 1.5, so i = 1 and fu = 0.5, halfway between
		// lattice points 1 and 2.
		float u = (float)x / cell, v = (float)y / cell;
		int i = (int)u, j = (int)v;
		float fu = u - i, fv = v - j;
		// Smoothstep, 3t² − 2t³, flattens the slope at each lattice point, so the linear blend
		// shows no creases along cell lines. At fu = 0.5 the value stays 0.5.
		fu = fu * fu * (3 - 2 * fu);
		fv = fv * fv * (3 - 2 * fv);
		var top = N(i, j) + (N(i + 1, j) - N(i, j)) * fu;
		var bottom = N(i, j + 1) + (N(i + 1, j + 1) - N(i, j + 1)) * fu;
		return top + (bottom - top) * fv;
	}

	// The edge warp: a coarse noise for the boundary's broad warping and a
	// fine one for ragged edges, scaled by the reach so 0.5 is no warp.
	static ImageTexture EdgeNoise() =>
		NoiseTexture(EdgeSize, (x, y, seed) =>
			((Smooth(x, y, 8, EdgeSize, seed) - 0.5f) * 44
				+ (Smooth(x, y, 4, EdgeSize, seed + 4) - 0.5f) * 12) / EdgeReach + 0.5f, 700);

	// The tint wash, brightness and hue: three octaves of smooth noise
	// summed over a 256² texture.
	static ImageTexture TintNoise() =>
		NoiseTexture(TintSize, (x, y, seed) =>
			0.55f * Smooth(x, y, 8, TintSize, seed)
				+ 0.30f * Smooth(x, y, 4, TintSize, seed + 1)
				+ 0.15f * Smooth(x, y, 2, TintSize, seed + 2), 900);

	/// <summary>
	/// Bakes a size × size two-channel texture: red from at(x, y, seed) and green from at(x, y,
	/// seed + 50). So each caller's lambda sees two seeds, 50 apart.
	/// </summary>
	static ImageTexture NoiseTexture(int size, System.Func<int, int, int, float> at, int seed)
	{
		// Two bytes per texel for Rg8. The 512² edge noise alone takes 524,288 bytes.
		var bytes = new byte[size * size * 2];
		for (var y = 0; y < size; y++)
			for (var x = 0; x < size; x++)
			{
				var i = (y * size + x) * 2;
				// The value is scaled to 0–255 and clamped, so any value a lambda returns outside
				// 0–1 is cut at the ends. For example, 0.2 becomes 51.
				bytes[i] = (byte)System.Math.Clamp(Mathf.RoundToInt(at(x, y, seed) * 255), 0, 255);
				bytes[i + 1] = (byte)System.Math.Clamp(Mathf.RoundToInt(at(x, y, seed + 50) * 255), 0, 255);
			}
		return ImageTexture.CreateFromImage(Image.CreateFromData(size, size, false, Image.Format.Rg8, bytes));
	}

	/// <summary>
	/// For bare ground, the shader shifts each pixel's lookup by the edge warp. It takes the tile
	/// landing there only if that tile is within one step of its own and is bare, while the own
	/// tile's look keeps the atlas choice. Decals come from all 3 × 3 neighbors, each fixed per
	/// tile by tile_hash. The hash's low bits pick the type, bits 10–19 the center and bits 20–22
	/// the extra radius. For example, a clump of radius 13 + 5 centred 20 px into the tile can
	/// reach across a tile edge, which is why neighbors are drawn too.
	/// </summary>
	const string Code = """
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
		uniform vec2 light = vec2(-0.7, -0.7);  // toward the light, on the flat map
		uniform float shade = 0.0;
		uniform float level_tint = 0.0;
		uniform float contour = 0.0;
		uniform sampler2D atlas : filter_nearest, repeat_disable;
		uniform sampler2D ground_kinds : filter_nearest, repeat_disable;
		uniform sampler2D edge_noise : filter_linear, repeat_enable;
		uniform sampler2D tint_noise : filter_linear, repeat_enable;
		uniform sampler2D blob_noise : filter_linear, repeat_enable;
		uniform float blob_span = 128.0;
		uniform vec2 decal_fade = vec2(2.4, 3.6);
		uniform vec2 outcrops = vec2(20.0, 1.4);
		uniform float ore_stain = 0.4;
		uniform vec2 map_tiles = vec2(1.0);
		uniform float edge_span = 2048.0;
		uniform float tint_span = 8192.0;
		uniform float edge_reach = 56.0;
		uniform float edge_grain = 3.0;
		uniform float tint = 0.12;
		uniform float atlas_columns = 16.0;
		uniform float bare_row = 24.0;
		uniform float looks = 3.0;
		uniform vec3 shallow_color;
		uniform vec3 deep_color;
		uniform float deepest = 8.0;
		uniform float swell = 0.07;
		uniform float ripple = 0.12;
		uniform float drift = 5.0;
		uniform float glints = 0.05;
		uniform float glint_period = 4.0;
		uniform vec2 wind = vec2(0.94, -0.33);
		uniform float sway = 0.012;
		uniform float stalk_glint = 0.07;
		uniform float gust_speed = 22.0;
		uniform float wave = 40.0;
		uniform bool plain = false;
		uniform vec3 plain_color;

		// The same hash as Materials.Noise, 0 to 1.
		float noise(ivec2 p, uint seed) {
			uint h = uint(p.x) * 374761393u + uint(p.y) * 668265263u + seed * 2147483647u;
			h = (h ^ (h >> 13u)) * 1274126177u;
			return float((h ^ (h >> 16u)) & 65535u) / 65535.0;
		}

		// TileAtlas.Hash.
		uint tile_hash(ivec2 p) {
			uint h = uint(p.x) * 374761393u + uint(p.y) * 668265263u;
			h = (h ^ (h >> 13u)) * 1274126177u;
			return h ^ (h >> 16u);
		}

		// Decals: 1 dirt, 2 clump, 3 stones, 4 flowers, 5 scrub.
		// Rolls are out of 1000, by the tile's ground.
		int decal_type(int kind, uint roll) {
			int r = int(roll % 1000u);
			if (kind == 0) return r < 25 ? 1 : r < 60 ? 2 : r < 68 ? 3 : 0;
			if (kind == 1) return r < 25 ? 3 : 0;
			if (kind == 2) return r < 40 ? 2 : r < 80 ? 4 : 0;
			if (kind == 3) return r < 30 ? 1 : r < 55 ? 3 : r < 80 ? 5 : 0;
			if (kind == 4) return r < 90 ? 3 : r < 120 ? 1 : 0;
			if (kind == 5) return r < 35 ? 3 : r < 85 ? 5 : 0;
			if (kind == 6) return r < 60 ? 3 : 0;
			return 0;
		}

		vec3 decal(int type, vec2 d, float r, uint seed, ivec2 px, vec2 at, vec3 c) {
			float dist = length(d) / r;
			if (dist > 1.6) return c;
			vec2 offset = vec2(float(seed & 127u), float((seed >> 7u) & 127u));
			vec2 b = texture(blob_noise, (at + offset) / blob_span).rg - 0.5;
			float blob = dist + b.r * 0.9 + b.g * 0.3;
			if (type == 1) {
				if (blob < 1.0) {
					vec3 dirt = vec3(0.545, 0.463, 0.333) * (0.96 + 0.08 * noise(px, 810u));
					c = mix(c, dirt, 0.55 * min(1.0, (1.0 - blob) / 0.4));
				}
			} else if (type == 2) {
				if (blob < 1.0) {
					float blade = noise(ivec2(px.x, (px.y + (px.x % 2)) / 2), 820u);
					vec3 lush = mix(c, vec3(0.290, 0.510, 0.243), 0.4) * (blade > 0.75 ? 0.93 : 1.0);
					c = mix(c, lush, min(1.0, (1.0 - blob) / 0.4));
				}
			} else if (type == 4) {
				if (blob < 1.0 && noise(px, 830u) > 0.88)
					c = noise(px, 831u) > 0.4 ? vec3(0.878, 0.796, 0.361) : vec3(0.902, 0.890, 0.839);
			} else if (type == 5) {
				if (blob < 0.85)
					c = vec3(0.420, 0.455, 0.259) * (0.88 + 0.2 * noise(px, 840u));
				else if (blob < 1.0)
					c = mix(c, vec3(0.345, 0.376, 0.227), 0.6);
				else if (blob < 1.3)
					c *= 0.94;
			} else if (type == 6) {
				// An outcrop over deposits: thin, yellowed ground around a few
				// broken slate stones, some stained with rust.
				if (blob < 1.25)
					c = mix(c, vec3(0.588, 0.553, 0.408), 0.3 * min(1.0, (1.25 - blob) / 0.5));
				for (int i = 0; i < 5; i++) {
					ivec2 k = ivec2(i, int(seed) + 40);
					vec2 s = (vec2(noise(k, 870u), noise(k, 871u)) - 0.5) * r * 1.2;
					float sr = 1.2 + 2.0 * noise(k, 872u);
					vec2 e = d - s;
					// Each stone turned its own way, flattened, with a ragged
					// edge, so it reads as broken rock rather than a pebble.
					float a = noise(k, 875u) * 3.1416;
					vec2 q = vec2(e.x * cos(a) + e.y * sin(a), (e.y * cos(a) - e.x * sin(a)) * 1.5);
					float rag = texture(blob_noise, (at + vec2(float(i) * 23.0, float(seed))) / 32.0).r - 0.5;
					float sd = mix(length(q), max(abs(q.x), abs(q.y)), 0.6) / sr + rag * 0.5;
					vec3 stone = noise(k, 873u) > 0.65 ? vec3(0.522, 0.420, 0.333) : vec3(0.443, 0.443, 0.443);
					if (sd < 0.7)
						return stone * (0.94 + 0.12 * noise(px, 874u));
					if (sd < 1.0)
						return stone * 0.8;
					if (sd < 1.4 && e.y > -sr * 0.2)
						c *= 0.9;
				}
			} else if (type == 3) {
				for (int i = 0; i < 4; i++) {
					ivec2 k = ivec2(i, int(seed));
					vec2 s = (vec2(noise(k, 850u), noise(k, 851u)) - 0.5) * r * 1.2;
					float sr = 1.3 + 2.2 * noise(k, 852u);
					vec2 e = d - s;
					float sd = sqrt(e.x * e.x + e.y * e.y * 1.3) / sr;
					if (sd < 0.7)
						return vec3(0.616, 0.596, 0.549) * (0.95 + 0.1 * noise(px, 853u));
					if (sd < 1.0)
						return vec3(0.467, 0.451, 0.416);
					if (sd < 1.4)
						c *= 0.9;
				}
			}
			return c;
		}

		// A tile's bare ground, or 255 for anything else, water included.
		int kind_at(ivec2 t) {
			if (any(lessThan(t, ivec2(0))) || any(greaterThanEqual(t, ivec2(map_tiles))))
				return 255;
			int k = int(texelFetch(ground_kinds, t, 0).r * 255.0 + 0.5);
			return k >= 253 ? 255 : k;
		}

		// How deep a tile's water looks, 0 on land; off the map, the nearest tile's.
		float depth_at(ivec2 t) {
			vec4 k = texelFetch(ground_kinds, clamp(t, ivec2(0), ivec2(map_tiles) - 1), 0);
			return int(k.r * 255.0 + 0.5) == 254 ? k.g * 255.0 : 0.0;
		}

		// How strongly a tile's deposits stain the ground over them, 0 to 1:
		// over half at the thinnest deposits (40), full at the richest (200).
		float ore_at(ivec2 t) {
			float ore = texelFetch(ground_kinds, clamp(t, ivec2(0), ivec2(map_tiles) - 1), 0).b * 255.0;
			return ore > 0.0 ? 0.55 + 0.45 * clamp((ore - 40.0) / 160.0, 0.0, 1.0) : 0.0;
		}

		// The stain over deposits: the tiles'
		// strengths blended between their centers, so it fades out softly
		// past a deposit's edge rather than in squares.
		float ore_stain_at(vec2 at) {
			vec2 p = at / height_tile - 0.5;
			ivec2 i = ivec2(floor(p));
			vec2 f = smoothstep(0.0, 1.0, p - vec2(i));
			return mix(mix(ore_at(i), ore_at(i + ivec2(1, 0)), f.x),
				mix(ore_at(i + ivec2(0, 1)), ore_at(i + ivec2(1, 1)), f.x), f.y);
		}

		// Water's color by its depth: the tiles'
		// depths blended between their centers, so it shades smoothly from
		// the shore out, lightest right at the land's edge.
		vec3 water_color(vec2 at) {
			vec2 p = at / height_tile - 0.5;
			ivec2 i = ivec2(floor(p));
			vec2 f = p - vec2(i);
			float d = mix(mix(depth_at(i), depth_at(i + ivec2(1, 0)), f.x),
				mix(depth_at(i + ivec2(0, 1)), depth_at(i + ivec2(1, 1)), f.x), f.y);
			return mix(shallow_color, deep_color, clamp((d - 0.5) / (deepest - 1.0), 0.0, 1.0));
		}

		// Water's shimmer: two layers of the edge noise
		// drifting different ways make slow swells, and thin lines where they
		// cross a level are ripples catching the light. Sparse glints flash
		// and fade, gone when zoomed far out. Moves by TIME, in real time.
		vec3 shimmer(vec3 c, vec2 at, float fade) {
			vec2 p = floor(at) + 0.5;
			float a = texture(edge_noise, (p + vec2(TIME * drift, TIME * drift * 0.4)) / edge_span).r;
			float b = texture(edge_noise, (p + vec2(-TIME * drift * 0.6, TIME * drift)) / (edge_span * 0.75)).g;
			float n = a + b - 1.0;
			c *= 1.0 + n * swell * 2.0;
			// Wavelets: noise stretched four times along x, so its level lines
			// run east and west, broken up where the swells are low.
			float w = texture(edge_noise, (vec2(p.x * 0.25, p.y) + vec2(TIME * drift * 0.3, -TIME * drift * 0.8)) / (edge_span * 0.5)).r;
			float line = 1.0 - smoothstep(0.0, 0.03, abs(w - 0.5));
			line *= smoothstep(0.42, 0.58, a);
			c = mix(c, vec3(0.86, 0.93, 0.98), line * ripple);
			if (fade > 0.0) {
				ivec2 cell = ivec2(floor(at / vec2(4.0, 4.0)));
				uint h = tile_hash(cell + ivec2(911, 377));
				if (float(h & 1023u) / 1023.0 < glints) {
					float phase = float((h >> 10u) & 1023u) / 1023.0;
					float beat = fract(TIME / glint_period + phase);
					float flash = max(0.0, 1.0 - abs(beat - 0.5) * 12.0);
					// A dash 2 px long across the cell, at a spot the hash picks.
					vec2 spot = vec2(cell) * 4.0 + vec2(float((h >> 20u) % 3u), float((h >> 22u) % 4u));
					vec2 d = p - spot;
					if (d.x > 0.0 && d.x < 2.0 && d.y > 0.0 && d.y < 1.0)
						c = mix(c, vec3(0.97, 0.99, 1.0), flash * 0.8 * fade);
				}
			}
			return c;
		}

		// Crops in the wind: broad gusts drift across
		// the fields with the wind, and in them faint waves run through the
		// stalks, and single stalks catch the light as they bend. Stiffer crops
		// move less. Moves by TIME.
		vec3 crop_sway(vec3 c, vec2 at, int crop) {
			vec2 p = floor(at) + 0.5;
			ivec2 px = ivec2(floor(at));
			float along = dot(p, wind), across = dot(p, vec2(-wind.y, wind.x));
			float g = texture(edge_noise, (p - wind * TIME * gust_speed * 0.6) / (edge_span * 1.5)).r;
			float gust = smoothstep(0.42, 0.72, g);
			// Wobble the waves' fronts so they aren't straight lines.
			along += (texture(edge_noise, vec2(across, along * 0.25) / edge_span).g - 0.5) * wave * 1.5;
			float bend = gust * (0.5 + 0.5 * sin((along - TIME * gust_speed) / wave * 6.2832));
			// Wheat, a row crop, hay, a leafy crop.
			float give = crop == 0 ? 1.0 : crop == 1 ? 0.5 : crop == 2 ? 0.8 : 0.45;
			// A stalk is 1 x 2 px; it catches the light when the wave passes
			// over it, each at its own point of the wave.
			float stalk = noise(ivec2(px.x, px.y >> 1), 860u);
			float caught = smoothstep(stalk, stalk + 0.05, bend * 0.35);
			return c * (1.0 + (bend * sway + caught * stalk_glint) * give);
		}

		void vertex() {
			vec2 world = (MODEL_MATRIX * vec4(VERTEX, 0.0, 1.0)).xy;
			flat_pos = inv_x * world.x + inv_y * world.y;
			VERTEX += inverse(mat2(MODEL_MATRIX[0].xy, MODEL_MATRIX[1].xy)) * vec2(0.0, -height_at(flat_pos) * step_px);
		}

		void fragment() {
			ivec2 own = ivec2(floor(flat_pos / height_tile));
			vec4 here = texelFetch(ground_kinds, clamp(own, ivec2(0), ivec2(map_tiles) - 1), 0);
			int kind = int(here.r * 255.0 + 0.5);
			if (plain && kind < 254) {
				COLOR.rgb = plain_color;
			} else if (plain && kind == 254) {
				COLOR.rgb = water_color(flat_pos);
			} else if (kind == 253) {
				COLOR.rgb = crop_sway(COLOR.rgb, flat_pos, int(here.g * 255.0 + 0.5));
			} else if (kind == 254) {
				float scale = max(length(dFdx(flat_pos)), length(dFdy(flat_pos)));
				COLOR.rgb = shimmer(water_color(flat_pos), flat_pos,
					1.0 - smoothstep(decal_fade.x, decal_fade.y, scale));
			} else if (kind < 254) {
				// Soft edges: show the ground a little way off, if it's a neighbor's.
				ivec2 px = ivec2(floor(flat_pos));
				vec2 warp = (texture(edge_noise, flat_pos / edge_span).rg - 0.5) * edge_reach
					+ (vec2(noise(px, 702u), noise(px, 703u)) - 0.5) * edge_grain;
				ivec2 at = ivec2(floor((flat_pos + warp) / height_tile));
				if (all(lessThanEqual(abs(at - own), ivec2(1)))) {
					int other = kind_at(at);
					if (other < 255)
						kind = other;
				}
				// The look stays the tile's own, so a wandering edge leaves no seam.
				float column = float(kind) * looks + floor(here.g * 255.0 + 0.5);
				vec2 cell = vec2(mod(column, atlas_columns), bare_row + floor(column / atlas_columns));
				ivec2 local = clamp(ivec2(floor(flat_pos - vec2(own) * height_tile)), ivec2(0), ivec2(int(height_tile) - 1));
				vec3 c = texelFetch(atlas, ivec2(cell * height_tile) + local, 0).rgb;

				// Tint over many tiles: lighter and darker, and for grass, drier and lusher.
				vec2 wash = texture(tint_noise, flat_pos / tint_span).rg - 0.5;
				float bright = wash.r, hue = wash.g;
				if (kind == 0 || kind == 2) {
					c = hue > 0.0 ? mix(c, vec3(0.549, 0.604, 0.333), hue * 0.7)
						: mix(c, vec3(0.298, 0.541, 0.267), -hue * 0.6);
					c *= 1.0 + bright * tint;
				} else if (kind == 3) {
					c = hue > 0.0 ? mix(c, vec3(0.604, 0.541, 0.353), hue * 0.6)
						: mix(c, vec3(0.498, 0.561, 0.333), -hue * 0.6);
					c *= 1.0 + bright * tint * 0.85;
				} else if (kind == 7) {
					c *= 1.0 + bright * tint * 0.5;
				} else {
					c *= 1.0 + bright * tint * 0.85;
				}
				// Deposits below stain the ground a dull rust, with the edge
				// wandering as the grounds' edges do.
				float stain = ore_stain_at(flat_pos + warp * 0.5);
				if (stain > 0.0)
					c = mix(c, vec3(0.604, 0.471, 0.337) * (0.9 + 0.2 * bright), stain * ore_stain);
				// Decals from this tile and its neighbors, faded out when zoomed far out.
				float scale = max(length(dFdx(flat_pos)), length(dFdy(flat_pos)));
				float fade = 1.0 - smoothstep(decal_fade.x, decal_fade.y, scale);
				if (fade > 0.0) {
					vec3 d = c;
					for (int dy = -1; dy <= 1; dy++)
						for (int dx = -1; dx <= 1; dx++) {
							ivec2 t = own + ivec2(dx, dy);
							int k = kind_at(t);
							if (k == 255) continue;
							uint h = tile_hash(t * ivec2(7, 13) + ivec2(1, 3));
							int type = decal_type(k, h);
							// Deposits below show through as outcrops, more where they're rich.
							float ore = texelFetch(ground_kinds, t, 0).b * 255.0;
							if (ore > 0.0 && float(tile_hash(t * ivec2(5, 11) + ivec2(9, 2)) % 1000u) < outcrops.x + ore * outcrops.y)
								type = 6;
							if (type == 0) continue;
							vec2 center = vec2(t) * height_tile + vec2(float((h >> 10u) % 32u), float((h >> 15u) % 32u));
							float r = (type == 6 ? 7.0 : type == 3 ? 6.0 : type == 5 ? 3.0 : type == 4 ? 10.0 : 13.0)
								+ float((h >> 20u) % 8u);
							d = decal(type, flat_pos - center, r, h >> 24u, px, flat_pos, d);
						}
					c = mix(c, d, fade);
				}
				COLOR.rgb = c;
			}
			if (shade > 0.0) {
				// One shade per tile, from its own corners, so flat land stays
				// flat and every slope has a crisp edge.
				ivec2 t = clamp(ivec2(floor(flat_pos / height_tile)), ivec2(0), ivec2(corners) - ivec2(2));
				float nw = texelFetch(heights, t, 0).r;
				float ne = texelFetch(heights, t + ivec2(1, 0), 0).r;
				float sw = texelFetch(heights, t + ivec2(0, 1), 0).r;
				float se = texelFetch(heights, t + ivec2(1, 1), 0).r;
				float dx = ((ne + se) - (nw + sw)) * 0.5;
				float dy = ((sw + se) - (nw + ne)) * 0.5;
				float lit = clamp(-(dx * light.x + dy * light.y) * 0.5, -1.0, 1.0);
				COLOR.rgb *= 1.0 + shade * lit + level_tint * (nw + ne + sw + se) * 0.25;
			}
			if (contour > 0.0) {
				float h = height_at(flat_pos);
				if (h > 0.25 && abs(fract(h + 0.5) - 0.5) < fwidth(h))
					COLOR.rgb *= 1.0 - contour;
			}
		}
		""";
}
