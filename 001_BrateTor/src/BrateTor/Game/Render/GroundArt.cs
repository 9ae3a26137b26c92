using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>
/// The ground language: a 32x32 tile made of a handful of periodic
/// low-frequency noise fields, sampled at each pixel. No hand-drawn pixels,
/// just math - so the tile loops and stays near-flat.
/// 
/// Low, wide forms are shared across ALL variants; lattice points off the
/// shared lines and the fine grain are per-variant, so tiles differ.
/// </summary>
public static class GroundArt
{
   const int Size = 32;

   /// <summary>
   /// Seed blocks step 10 per variant inside 30 per ground. A fourth variant would therefore reuse
   /// the next ground's seeds.
   /// </summary>
   public const int Variants = 3;

   // How strongly tone changes, grain and specks apply: 1.0 is full
   // strength, 0.0 is flat colour.
   const float Detail = 0.5f;

   // Lattice points on a shared lattice line (x%cells == 0 or
   // y%cells == 0) keep the SHARED seed, everything else the per-variant one.
   static int PointSeed(bool shared, int seed, int variant) =>
      shared ? seed : seed + 1000 * (variant + 1);

   // Fine texture energy: tone is in [1-a/2, 1+a/2].
   static float Grain(int x, int y, int seed, float amount) =>
      1f - amount / 2f + Materials.Noise(x, y, seed) * amount;

   // Periodic value noise of a point: random per-cell corner values,
   // smoothly interpolated, so the field repeats every `cells` cells and
   // has cell-sized features.
   static float Patches(int x, int y, int cells, int seed, int variant)
   {
      float Corner(int cx, int cy)
      {
         // Wrapping the corner index makes the corner at index `cells` reuse corner 0, so the
         // field repeats exactly at the tile edge. Any corner on row or column 0 takes the shared
         // seed, so neighbouring tiles of different variants still meet seamlessly.
         int gx = cx % cells;
         int gy = cy % cells;
         return Materials.Noise(gx, gy, PointSeed(gx == 0 || gy == 0, seed, variant));
      }
      // With cells = 4 a cell is 8 px, so x = 20 gives fx = 2.5. Size should divide evenly by
      // cells, or the last cell is cut short and the tile no longer loops.
      float cell = Size / (float)cells;
      float fx = x / cell, fy = y / cell;
      int x0 = (int)fx, y0 = (int)fy;
      float tx = fx - x0, ty = fy - y0;
      // Smoothstep (3t² - 2t³) has zero slope at the cell edges, so no creases show along the cell
      // borders.
      tx = tx * tx * (3 - 2 * tx);
      ty = ty * ty * (3 - 2 * ty);
      float top = Corner(x0, y0) + (Corner(x0 + 1, y0) - Corner(x0, y0)) * tx;
      float bot = Corner(x0, y0 + 1) + (Corner(x0 + 1, y0 + 1) - Corner(x0, y0 + 1)) * tx;
      return top + (bot - top) * ty;
   }

   // Feature lines along the 0.5 isoline of the patch-noise field: a pixel's
   // distance to the isoline is estimated as |field - iso| / gradient and
   // scaled by `width` in px. Below 1 means on the line.
   static float Crack(int x, int y, int cells, int seed, int variant, float width)
   {
      // Neighbours wrap around, so at x = 0 the left sample is read from x = 31 and the gradient
      // stays seamless across the edge. Adding Size first keeps -1 from producing a negative
      // modulo.
      float N(int px, int py) => Patches((px + Size) % Size, (py + Size) % Size, cells, seed, variant);
      float gx = (N(x + 1, y) - N(x - 1, y)) / 2;
      float gy = (N(x, y + 1) - N(x, y - 1)) / 2;
      // A flat field would otherwise divide by zero.
      float g = System.MathF.Max(System.MathF.Sqrt(gx * gx + gy * gy), 0.0001f);
      // For example, a field of 0.6, a gradient of 0.05 and a width of 0.9 give 0.1 / 0.05 / 0.9 ≈
      // 2.2, which clamps to 1 and so is off the line. The result is always in [0, 1].
      return System.Math.Min(1f, System.MathF.Abs(N(x, y) - 0.5f) / g / width);
   }

   public static Rgb At(Ground ground, int variant, int x, int y) => ground switch
   {
      Ground.Sand => Sand(variant, x, y),
      Ground.Meadow => Meadow(variant, x, y),
      Ground.DryGrass => DryGrass(variant, x, y),
      Ground.Rock => Rock(variant, x, y),
      Ground.Desert => Desert(variant, x, y),
      Ground.Mesa => Mesa(variant, x, y),
      _ => Grass(variant, x, y)
   };

   // Blade field: noise over 2px-tall rows, staggered by column parity,
   // repeating every 16 rows.
   static float Blade(int x, int y, int seed) =>
      Materials.Noise(x, (y + x % 2) / 2 % 16, seed);

   // A tone change relaxed toward 1.0 by the detail level.
   static float Soft(float tone) => 1f + (tone - 1f) * Detail;

   // Specks are mixed into the ground, not painted over it.
   static Rgb Speck(Rgb ground, Rgb speck) => ground.Mix(speck, Detail);

   // Soft fine grain, relaxed by the detail level.
   static float Fine(int x, int y, int seed, float amount) =>
      Grain(x, y, seed, amount * Detail);

   // ---- Green grass: plain field, sparse light and dark blades --------
   public static Rgb Grass(int variant, int x, int y)
   {
      // The base b only feeds per-pixel noise. Patches gets fixed seeds plus the variant, so the
      // shared lattice lines stay the same in every variant.
      int b = 200 + 10 * variant;
      Rgb c = Rgb.Hex(0x66944D).Tone(0.96f + 0.08f * Patches(x, y, 4, 200, variant));
      float p = Patches(x, y, 8, 201, variant);
      // The mix weight runs from 0 at p = 0.7 to 0.36 at p = 1.
      if (p > 0.7f) c = c.Mix(Rgb.Hex(0x7F9A50), (p - 0.7f) * 1.2f);
      float n = Blade(x, y, b + 2);
      float fill = n > 0.9f ? 0.84f : n < 0.06f ? 1.10f : 1f;
      return c.Tone(Soft(fill) * Fine(x, y, b + 3, 0.06f));
   }

   // ---- Fertile meadow: rare flower specks --
   public static Rgb Meadow(int variant, int x, int y)
   {
      int b = 230 + 10 * variant;
      Rgb c = Rgb.Hex(0x599645).Tone(0.95f + 0.1f * Patches(x, y, 4, 230, variant));
      // Speck pixels return early and skip the blade and grain tones.
      if (Materials.Noise(x, y, b + 4) > 0.995f)
         return Speck(c, Materials.Noise(x, y, b + 5) > 0.5f ? Rgb.Hex(0xE3CF5E) : Rgb.Hex(0xE4E2D4));
      float f = Blade(x, y, b + 2);
      float fill = f > 0.8f ? 0.82f : f < 0.12f ? 1.1f : 1f;
      return c.Tone(Soft(fill) * Fine(x, y, b + 3, 0.05f));
   }

   // ---- Dry grass: muted olive, mostly calm ----
   public static Rgb DryGrass(int variant, int x, int y)
   {
      int b = 260 + 10 * variant;
      Rgb c = Rgb.Hex(0x918F59);
      float p = Patches(x, y, 4, 260, variant);
      // The mix weight reaches its clamp of 1 at about p = 0.953.
      if (p > 0.62f) c = c.Mix(Rgb.Hex(0x8E8257), System.Math.Min(1f, (p - 0.62f) * 3f));
      float n = Materials.Noise(x, (y + x % 3) / 3 % 11, b + 1);
      float fill = n > 0.86f ? 1.10f : n < 0.1f ? 0.88f : 1f;
      return c.Tone(Soft(fill) * Fine(x, y, b + 2, 0.07f));
   }

   // ---- Dry sand: dunes in bent 8px bands ---------
   public static Rgb Sand(int variant, int x, int y)
   {
      int b = 290 + 10 * variant;
      // The dunes: rows banded every 8px, a coarse field bending them into
      // gently rolling crests and hollows.
      float bend = 4f * Patches(x, y, 4, 290 + 3, variant);
      // The +8 and the second modulo keep band in 0..7 even if the rounded value is negative.
      // Because 32 is a multiple of 8, the bands close at the tile edge.
      int band = ((int)System.MathF.Round(y + bend) % 8 + 8) % 8;
      // Crest row light, hollow row dark.
      Rgb sand = Rgb.Hex(0xDBC78F).Tone(
         Soft(band == 1 ? 1.03f : band == 0 ? 0.95f : 1f) *
         (0.98f + 0.04f * Patches(x, y, 4, 290 + 2, variant)));
      // Specks mixed into the ground, sparse.
      if (Materials.Noise(x, y, b + 1) > 0.99f)
         return Speck(sand, Rgb.Hex(0xCCB57D));
      return sand.Tone(Fine(x, y, b, 0.05f));
   }

   // ---- Desert sand: family fill, specks mixed into it ----
   public static Rgb Desert(int variant, int x, int y)
   {
      int b = 320 + 10 * variant;
      Rgb c = Rgb.Hex(0xCCA870).Tone(0.96f + 0.08f * Patches(x, y, 4, 320, variant));
      float s = Materials.Noise(x, y, b + 1);
      if (s > 0.992f) return Speck(c, Rgb.Hex(0x9E8058));
      if (s < 0.004f) return Speck(c, Rgb.Hex(0xE0C79A));
      return c.Tone(Fine(x, y, b + 2, 0.06f));
   }

   // ---- Terrain rock: dark crack lines with a light rim, dust patches ----
   public static Rgb Rock(int variant, int x, int y)
   {
      int b = 350 + 10 * variant;
      Rgb rock = Rgb.Hex(0x87827A).Tone(0.96f + 0.08f * Patches(x, y, 4, 350, variant));
      // Scattered dust patches where the coarse field is high.
      if (Patches(x, y, 8, 353, variant) > 0.72f && Materials.Noise(x, y, b + 4) > 0.45f)
         rock = Speck(rock, rock.Mix(Rgb.Hex(0x7F8A66), 0.55f));
      float arc = Crack(x, y, 4, 351, variant, 0.9f);
      // At arc = 0 the tone is Soft(0.74) = 0.87. Rim pixels are only reached outside the dark
      // line.
      if (arc < 1f)
         rock = rock.Tone(Soft(0.74f + 0.26f * arc));
      // A light rim beside each crack.
      else if (Crack(x, y, 4, 351, variant, 2f) < 1f)
         rock = rock.Tone(Soft(1.05f));
      return rock.Tone(Fine(x, y, b + 5, 0.12f));
   }

   // ---- Mesa rock: bed banding in 4px steps, bent by a coarse field, plus
   // crack lines. The bed tones repeat through a fixed cycle. ----
   static readonly float[] Strata = { 1f, .96f, 1.03f, .98f, .95f, 1.02f, .97f, 1.04f };

   public static Rgb Mesa(int variant, int x, int y)
   {
      int b = 380 + 10 * variant;
      // The bend adds up to 6 px, so band can reach 9 and is wrapped by the modulo. 32 / 4 gives 8
      // beds, which equals Strata.Length, so the cycle closes at the tile edge.
      int band = (int)((y + 6f * Patches(x, y, 4, 380, variant)) / 4f);
      Rgb m = Rgb.Hex(0xA96141).Tone(Strata[band % Strata.Length]);
      // Dark crack lines splitting the beds.
      float arc = Crack(x, y, 4, 381, variant, 0.8f);
      if (arc < 1f)
         m = m.Tone(Soft(0.8f + 0.2f * arc));
      return m.Tone(Fine(x, y, b + 2, 0.08f));
   }

   // ---- Overlay: fertile soil by water ----
   public static Rgb Fertile(int variant, int x, int y)
   {
      int b = 410 + 10 * variant;
      // A 2px furrow every 8 rows.
      if ((y + 5) % 8 < 2)
         return Rgb.Hex(0x70853D).Tone(Fine(x, y, b, 0.1f));
      Rgb c = Rgb.Hex(0x80994D).Tone(0.97f + 0.06f * Patches(x, y, 4, 412, variant));
      if (Materials.Noise(x, y, b + 1) > 0.95f)
         return Speck(c, Rgb.Hex(0x6F9A45));
      return c.Tone(Fine(x, y, b + 3, 0.07f));
   }
}
