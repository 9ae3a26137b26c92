using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrateTor.Sim;

/// <summary>
/// Every setting of a region: its size and the factors it lays over the map
/// generator's tuning. The defaults leave that tuning as it is.
///
/// <para><c>Water</c> 0 takes away lake, sea and coast at once, whatever
/// <c>Coasts</c> says.</para>
/// </summary>
public sealed record RegionSettings(
    int Size = 4,
    double Water = 1.0,
    int Coasts = RegionSettings.RandomCoasts,
    double Rivers = 1.0,
    double Forest = 1.0,
    double Deposits = 1.0,
    double Hills = 1.0,
    double Desert = 1.0)
{
   /// <summary>
   /// <c>Coasts</c> value that keeps the tuning's own range of coast sides.
   /// </summary>
   public const int RandomCoasts = -1;

   /// <summary>
   /// The given tuning (or the default one) with this region's settings
   /// applied.
   /// </summary>
   public Tuning Apply(Tuning? tuning = null)
   {
      // With no tuning given, the settings are laid over Tuning.Default.
      var t = tuning ?? Tuning.Default;
      // A fixed Coasts value pins both ends of the range, so Coasts 2 gives exactly two coast
      // sides. RandomCoasts keeps the tuning's own min and max.
      var (a, b) = Coasts != RandomCoasts
         ? (Coasts, Coasts)
         : (t.GenCoastSidesMin, t.GenCoastSidesMax);

      // Deposit counts are rounded to even at halves, so a minimum of 3 with Deposits 1.5 (4.5)
      // becomes 4, not 5. Rivers 2 halves the catchment, e.g. 100 to 50.
      return t with
      {
         RegionSize = Size,

         // Water scales lake and coast; zero means no lake, no sea and no
         // coast at all, whatever the coast sides would have said.
         GenRegionLakeShare = t.GenRegionLakeShare * Water,
         GenCoastReach = t.GenCoastReach * Water,
         GenCoastSidesMin = Water > 0 ? a : 0,
         GenCoastSidesMax = Water > 0 ? b : 0,

         // More rivers means a smaller catchment; zero rivers sets it to 0.
         // A desert factor above 1 makes desert certain.
         GenRiverCatchment = Rivers > 0 ? t.GenRiverCatchment / Rivers : 0.0,
         GenForestShare = t.GenForestShare * Forest,
         GenDepositsMin = (int)Math.Round(t.GenDepositsMin * Deposits),
         GenDepositsMax = (int)Math.Round(t.GenDepositsMax * Deposits),
         GenHillShare = t.GenHillShare * Hills,
         GenDesertShare = t.GenDesertShare * Desert,
         GenDesertChance = Desert > 1 ? 1.0 : t.GenDesertChance,
      };
   }
}

/// <summary>A border crossing of a region.</summary>
public sealed record BorderCrossing(int X, int Y, int Edge, int At)
{
   /// <summary>Whether a rail line crosses here; left out of the file when false.</summary>
   [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
   public bool Rail { get; init; }
}

/// <summary>
/// A region file: the numbers a region is drawn from.
/// </summary>
/// <param name="Format">The file's own version.</param>
/// <param name="Version">The version the region was drawn with.</param>
public sealed record RegionFile(int Format, string Version, string Name, uint Seed, int CitySize, RegionSettings Settings)
{
   /// <summary>
   /// Size only mirrors Settings.Size. Keeping it out of the JSON stores the size once, inside
   /// Settings.
   /// </summary>
   [JsonIgnore]
   public int Size => Settings.Size;
}
