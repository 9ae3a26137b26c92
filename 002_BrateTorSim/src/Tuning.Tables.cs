/*
 * Holds a simulation's tuning values as init-only properties of a sealed partial record, so each
 * value is set when a Tuning is created and only read after that. A with-expression makes a
 * changed copy, and the arrays in that copy are the same array objects as in the source. Most
 * properties are plain numbers, flags or arrays for other code to read. Only a few members compute
 * something: MeanHousehold averages the household-size weights, VariantsFor chooses between two
 * variant counts, and the two ShapesFor overloads look up lot shapes.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrateTor.Sim;

public sealed partial record Tuning
{
  /// <summary>
  /// None of these properties has an initializer. A value left unset when the record is built stays
  /// null for arrays and zero or false for numbers and flags. MeanHousehold and the one-argument
  /// ShapesFor then throw on a null HouseholdSizes or LotShapes.
  /// </summary>
  public double[][] Occupants { get; init; }
  public int[][] PowerKw { get; init; }
  public int[][] ZonePollution { get; init; }
  public int[][] DensityUnlock { get; init; }
  public long[][] DensityZoneCost { get; init; }
  /// <summary>
  /// This record never checks that these arrays and DensityUnlock have matching lengths. Code that
  /// reads them by one shared index depends on the lengths given at creation.
  /// </summary>
  public int[] DensityMinLv { get; init; }
  public int[] DensityMinWidth { get; init; }
  public int[] DensityMinActivity { get; init; }

  public int[] OfficeMinWidth { get; init; }
  public double OfficeMidShare { get; init; }
  public int OfficeUnlockMid { get; init; }
  public double OfficeLead { get; init; }
  public bool OfficeNeedsWorkers { get; init; }
  public int[] OfficeMinActivity { get; init; }
  public double OfficeDesirabilityWeight { get; init; }
  public double OfficePollution { get; init; }
  public double OfficeActivity { get; init; }
  public double OfficeActivityFull { get; init; }
  public double OfficeShops { get; init; }
  public double OfficeShopsFull { get; init; }

  public int[] MilestonePop { get; init; }
  public int ActivityRadius { get; init; }
  public double RebuildVacancyMax { get; init; }
  public int RezoneSettleMin { get; init; }
  public int RezoneSettleMax { get; init; }

  public int HouseHomes { get; init; }
  public int DuplexHomes { get; init; }
  public int TriplexHomes { get; init; }
  public int RowHomesPerFront { get; init; }
  public int WalkUpHomesPerTile { get; init; }
  public int HighRiseHomesPerTile { get; init; }
  /// <summary>
  /// For example, weights {2, 1, 1} give MeanHousehold (2·1 + 1·2 + 1·3) / (2 + 1 + 1) = 7 / 4 =
  /// 1.75. The weights do not need to sum to 1, because the mean divides by their total. An empty
  /// array or all-zero weights make that division 0.0 / 0.0, so the mean is NaN rather than an
  /// exception.
  /// </summary>
  public double[] HouseholdSizes { get; init; }
  public int HomeWatts { get; init; }

  /// <summary>The mean number of people per household, from the
  /// weights of the household sizes (index k is k + 1 people).</summary>
  public double MeanHousehold =>
    HouseholdSizes.Select((weight, k) => weight * (k + 1)).Sum()
      / HouseholdSizes.Sum();

  /// <summary>
  /// The outer array is indexed by ZoneExtensions.Index of a zone. The one-argument ShapesFor
  /// returns the inner array for that index as it stands.
  /// </summary>
  public LotShape[][] LotShapes { get; init; }
  public int LotVariants { get; init; }
  public int ShopVariants { get; init; }

  /// <summary>
  /// Only Zone.Retail takes ShopVariants. Every other zone value, including any zone added later,
  /// falls through to LotVariants.
  /// </summary>
  public int VariantsFor(Zone zone) => zone == Zone.Retail ? ShopVariants : LotVariants;

  public int SiteSize { get; init; }
  public int ZoneTiles { get; init; }
  public double[] SiteJobs { get; init; }
  public int[] SiteDraw { get; init; }
  public int[] SiteDrawMonths { get; init; }
  public double MineLifeMin { get; init; }
  public double MineLifeMax { get; init; }
  public double MineWindDown { get; init; }
  public int ForestRegrow { get; init; }
  public int[] SiteKw { get; init; }
  public int[] SitePollution { get; init; }

  public double TreeGrow { get; init; }
  public int[] TreeDensityCap { get; init; }
  public long TreeCost { get; init; }
  public int TreePineLevel { get; init; }
  public int TreeWaterRange { get; init; }
  public int TreeBirchCap { get; init; }
  public int TreeRange { get; init; }
  public double LvTrees { get; init; }
  public double DesirabilityTrees { get; init; }
  public double TreeAbsorb { get; init; }
  public double[] SectorPollutionWeight { get; init; }

  public double Market { get; init; }
  public double MarketGrowth { get; init; }
  public double MarketSettled { get; init; }
  public double PlaceMin { get; init; }

  /// <summary>
  /// This overload does no bounds check of its own. A zone whose index is at or past
  /// LotShapes.Length throws IndexOutOfRangeException. The array comes back typed as a read-only
  /// list, but it is the stored array itself, not a copy.
  /// </summary>
  public IReadOnlyList<LotShape> ShapesFor(Zone zone) => LotShapes[ZoneExtensions.Index(zone)];

  /// <summary>
  /// Unlike the one-argument overload, this one does not read LotShapes here. It passes the whole
  /// record to Densities.Shapes, which chooses shapes for the zone and density from whatever tuning
  /// values it needs.
  /// </summary>
  public IReadOnlyList<LotShape> ShapesFor(Zone zone, Density density) => Densities.Shapes(zone, density, this);

  public bool PlantRules { get; init; }
  public int PlantKwPerWorker { get; init; }
  public int PlantStartJobs { get; init; }
  public double PlantJobsRise { get; init; }
  public double PlantJobsFall { get; init; }
  public int PlantMinOutput { get; init; }
  public double PlantOvertime { get; init; }
  public double PlantOvertimeWarn { get; init; }
  public double PlantOvertimeMonths { get; init; }

  public bool WaterRules { get; init; }
  public int WaterTowerCapacity { get; init; }
  public int HomeWater { get; init; }
  /// <summary>
  /// Like every array in this record, it can still be changed element by element after creation.
  /// The init accessor only stops the property from being pointed at a different array. Any copy
  /// made with a with-expression sees those element changes too.
  /// </summary>
  public int[] JobTileWater { get; init; }

  public int PollutionPasses { get; init; }
  public double LvBase { get; init; }
  public double LvWater { get; init; }
  public int LvWaterRange { get; init; }
  public double LvPark { get; init; }
  public double LvCenter { get; init; }
  public double LvPollution { get; init; }

  public double CustomersPerJob { get; init; }
  public double ShopRoomWanted { get; init; }
  public int ShopReach { get; init; }
  public double ShopTripWeight { get; init; }
  public double FreightTripWeight { get; init; }
  public double ShopMinCustomers { get; init; }
  public int ShopCloseCycles { get; init; }
  public double ShopCrowdedWeight { get; init; }
  public int HelpWantedCycles { get; init; }
  public int ProductionCloseCycles { get; init; }
  public double IndustryPerResident { get; init; }

  public double DemandFloor { get; init; }
  public int TaxNeutral { get; init; }
  public double TaxSensitivity { get; init; }
  public double DemandSmoothing { get; init; }

  public int GrowthSamples { get; init; }
  public double LvWeight { get; init; }
  public double[] PollutionWeight { get; init; }
  public double UnpoweredPenalty { get; init; }
  public double GrowThreshold { get; init; }
  public double GrowChance { get; init; }
  public int ZoneSettleTicks { get; init; }
  public double DecayThreshold { get; init; }
  public double DecayChance { get; init; }
  public double ReclaimChance { get; init; }
  public int VacantDemolishCycles { get; init; }
  public double VacancyWeight { get; init; }

  public int ArrivalsPerTick { get; init; }
  public double ArrivalShare { get; init; }
  public double ArrivalHappinessMin { get; init; }
  public double ArrivalHappinessFull { get; init; }

  public int BuildTicks { get; init; }
  public int SearchTries { get; init; }
  public int SearchCandidates { get; init; }
  public int SearchPicks { get; init; }
  public double SearchBase { get; init; }
  public double SearchBuildCost { get; init; }
  public double CommuteWeight { get; init; }

  public int RebuildMinAge { get; init; }
  public double RebuildShare { get; init; }
  public int RebuildBudgetCycles { get; init; }
  public int RebuildTicks { get; init; }
  public int MergeMaxWidth { get; init; }

  public double DesirabilityWeight { get; init; }
  public double DesirabilityNoShop { get; init; }
  public int ShopEstimateRadius { get; init; }
  public int ShopGraceStart { get; init; }
  public int ShopGraceFull { get; init; }
  public int DesirabilityLow { get; init; }
  public double DesirabilityLowChance { get; init; }

  public int HappinessStart { get; init; }
  public double HappinessBase { get; init; }
  public double HappinessDesirability { get; init; }
  public double HappinessCommute { get; init; }
  public double HappinessCommuteNeutral { get; init; }
  public double HappinessNoShop { get; init; }
  public double HappinessShopDown { get; init; }
  public double HappinessJobless { get; init; }
  public double HappinessJoblessRise { get; init; }
  public double HappinessNoPower { get; init; }
  public double HappinessNoWater { get; init; }
  public double HappinessSecondJobless { get; init; }
  public double SecondWorkerChance { get; init; }
  public double HappinessRate { get; init; }
  public int UnhappyBelow { get; init; }
  public int UnhappyCycles { get; init; }

  public double HomeBetter { get; init; }
  public int MoveSettleCycles { get; init; }
  public int CommuteMoves { get; init; }
  public int CommuteMoveWait { get; init; }
}
