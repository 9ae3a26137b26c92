/*
 * Fills in every balance value of Tuning in its parameterless constructor and keeps one instance
 * built that way as Default. C# runs the property initializers in the record's other declarations
 * before this constructor body, so each assignment here replaces them for any Tuning made with
 * new(); for example, HighwayEntriesMax starts at 3 and ends at 4. The per-row tables are jagged
 * arrays whose rows hold 7, 4, 4 and 6 entries in every table, so one row and index reaches the
 * matching cell everywhere. A copy made with `with` goes through the record's copy constructor
 * instead of this one, so it keeps the source's array references rather than getting fresh arrays.
 */
namespace BrateTor.Sim;

/// <summary>
/// Every balance number in one sitting, so tuning is a single edit rather than a grep through the rules.
/// Initialised in place rather than named arguments, purely so the row-per-start tables stay tabular.
/// </summary>
public sealed partial record Tuning
{
    /// <summary>
    /// Every call allocates its own arrays, so two separately constructed instances never share a
    /// table.
    /// </summary>
    public Tuning()
    {
        // The first row's explicit type fixes the element type of the whole jagged array, which
        // lets the later rows be plain collection expressions; integer literals there widen to
        // double.
        Occupants = new[] { new double[7], [0, 2, 0, 0], [0, 4, 0, 0], [0, 4, 12, 0, 0, 0] };
        // Its rows have 7, 4, 4 and 6 entries, the same lengths as Occupants, so any row and index
        // that is valid in one table is valid in the other.
        PowerKw = new int[][] { new int[7], [0, 2, 0, 0], [0, 4, 0, 0], [0, 2, 6, 0, 0, 0] };
        // An all-zero row is written as new int[n] so it keeps the same length as its counterparts
        // in the other tables. The only non-zero entry here is row 2, index 1.
        ZonePollution = new int[][] { new int[7], new int[4], [0, 240, 0, 0], new int[6] };
        // Rows mix 0, -1 and one positive value, so zero and -1 are distinct settings here and not
        // interchangeable.
        DensityUnlock = new[] { new[] { 0, 0, 0, 3000, -1, -1, -1 }, [0, 0, -1, -1], [0, 0, -1, -1], [0, -1, -1, -1, -1, -1] };
        // Elements are long, like the other one-off prices. The first three rows climb by 5 per
        // index from 0, while the fourth jumps to 10 first, so index 2 costs 10 in rows 0 to 2 and
        // 15 in row 3.
        DensityZoneCost = new long[][] { [0, 5, 10, 15, 20, 25, 30], [0, 5, 10, 15], [0, 5, 10, 15], [0, 10, 15, 20, 25, 30] };
        // These three rows hold seven entries each, the same count as the first row of the tables
        // above.
        DensityMinLv = [0, 0, 0, 112, 116, 120, 124];
        // Read together with DensityMinLv at the same index. Index 3 pairs width 1 with 112, and
        // index 2 is the only one that asks for width 2.
        DensityMinWidth = [0, 1, 2, 1, 1, 1, 1];
        // new int[7] gives seven zeros, so no index of this row starts above zero.
        // OfficeMinActivity differs, with 300 at index 2.
        DensityMinActivity = new int[7];
        // Six entries, like the fourth row of the tables above.
        OfficeMinWidth = [0, 2, 2, 2, 2, 2];
        OfficeMidShare = 0.7;
        OfficeUnlockMid = 50;
        OfficeLead = 0.1;
        OfficeNeedsWorkers = true;
        OfficeMinActivity = [0, 0, 300, 0, 0, 0];
        OfficeDesirabilityWeight = 0.5;
        OfficePollution = 300;
        OfficeActivity = 40;
        OfficeActivityFull = 1500;
        OfficeShops = 30;
        OfficeShopsFull = 20;
        // Ascending as written: 100, 450, 750, 950, 3000.
        MilestonePop = [100, 450, 750, 950, 3000];
        ActivityRadius = 16;
        RebuildVacancyMax = 0.05;
        // The minimum stays below the maximum here (60 against 240). MineLifeMin and MineLifeMax
        // (15, 24) and HighwayEntriesMin and HighwayEntriesMax (2, 4) further down keep the same
        // order.
        RezoneSettleMin = 60;
        RezoneSettleMax = 240;
        HouseHomes = 1;
        DuplexHomes = 2;
        TriplexHomes = 3;
        RowHomesPerFront = 3;
        WalkUpHomesPerTile = 10;
        HighRiseHomesPerTile = 86;
        // Symmetric about its middle: 5, 15, 30 and back down.
        HouseholdSizes = [5, 15, 30, 30, 15, 5];
        HomeWatts = 1250;
        // Four rows of LotShape. The last row has only the 2-by-2, 2-by-3 and 3-by-3 entries, so
        // it has no 1-wide shape.
        LotShapes = [
            [new LotShape(1, 1, 5000), new LotShape(1, 2, 6000), new LotShape(1, 3, 9000),
             new LotShape(2, 2, 4000), new LotShape(2, 3, 6000), new LotShape(3, 2, 6000), new LotShape(3, 3, 6000)],
            [new LotShape(1, 1, 1000), new LotShape(1, 2, 2500), new LotShape(1, 3, 4000),
             new LotShape(2, 2, 5000), new LotShape(2, 3, 9000), new LotShape(3, 3, 15000)],
            [new LotShape(1, 1, 12000), new LotShape(1, 2, 9000), new LotShape(1, 3, 8000),
             new LotShape(2, 2, 4000), new LotShape(2, 3, 5000), new LotShape(3, 3, 6000)],
            [new LotShape(2, 2, 4000), new LotShape(2, 3, 5000), new LotShape(3, 3, 6000)],
        ];
        LotVariants = 12;
        ShopVariants = 20;
        SiteSize = 2;
        ZoneTiles = 96;
        // SiteJobs, SiteDraw, SiteDrawMonths, SiteKw, SitePollution and TreeDensityCap each hold three
        // entries. SiteDrawMonths is an ordering of 0, 1 and 2.
        SiteJobs = [1.04, 0.42, 0.84];
        SiteDraw = [1, 0, 4];
        SiteDrawMonths = [2, 0, 1];
        MineLifeMin = 15;
        MineLifeMax = 24;
        MineWindDown = 3;
        ForestRegrow = 1;
        SiteKw = [2, 1, 1];
        SitePollution = [112, 0, 20];
        TreeGrow = 0.04;
        TreeDensityCap = [100, 180, 255];
        TreeCost = 2L;
        TreePineLevel = 6;
        TreeWaterRange = 2;
        TreeBirchCap = 150;
        TreeRange = 2;
        LvTrees = 15;
        DesirabilityTrees = 15;
        TreeAbsorb = 0.15;
        SectorPollutionWeight = [0d, 1d, 0.1];
        Market = 315d;
        MarketGrowth = 0.1;
        MarketSettled = 0.05;
        PlaceMin = 0.25;
        PlantRules = true;
        PlantKwPerWorker = 20;
        PlantStartJobs = 60;
        PlantJobsRise = 1.1;
        PlantJobsFall = 1.15;
        PlantMinOutput = 200;
        PlantOvertime = 0.25;
        PlantOvertimeWarn = 0.8;
        PlantOvertimeMonths = 1;
        WaterRules = true;
        WaterTowerCapacity = 600000;
        HomeWater = 200;
        JobTileWater = [0, 300, 300, 300];
        PollutionPasses = 4;
        LvBase = 100;
        LvWater = 40;
        LvWaterRange = 4;
        LvPark = 50;
        LvCenter = 30;
        LvPollution = 120;
        CustomersPerJob = 1.5;
        ShopRoomWanted = 1.25;
        ShopReach = 60;
        ShopTripWeight = 0.25;
        FreightTripWeight = 0.5;
        ShopMinCustomers = 0.15;
        ShopCloseCycles = 16;
        ShopCrowdedWeight = 0.5;
        HelpWantedCycles = 4;
        ProductionCloseCycles = 16;
        IndustryPerResident = 0.08;
        DemandFloor = 50d;
        TaxNeutral = 9;
        TaxSensitivity = 0.06;
        DemandSmoothing = 0.3;
        GrowthSamples = 64;
        LvWeight = 0.5;
        // Four entries, one more than SectorPollutionWeight. The bare 0 converts to double because
        // the collection expression takes its element type from the property, so the d suffixes
        // are optional.
        PollutionWeight = [1d, 0.4, 0, 0.6];
        UnpoweredPenalty = 0.5;
        GrowThreshold = 0.05;
        GrowChance = 0.25;
        ZoneSettleTicks = 30;
        DecayThreshold = -0.2;
        DecayChance = 0.15;
        ReclaimChance = 1d;
        VacantDemolishCycles = 24;
        VacancyWeight = 0.25;
        ArrivalsPerTick = 1;
        ArrivalShare = 0.5;
        ArrivalHappinessMin = 30d;
        ArrivalHappinessFull = 40d;
        BuildTicks = 10;
        SearchTries = 4;
        SearchCandidates = 24;
        SearchPicks = 5;
        SearchBase = 0.75;
        SearchBuildCost = 0.05;
        CommuteWeight = 0.5;
        RebuildMinAge = 4800;
        RebuildShare = 0.0025;
        RebuildBudgetCycles = 8;
        RebuildTicks = 30;
        MergeMaxWidth = 4;
        DesirabilityWeight = 1.5;
        DesirabilityNoShop = 40d;
        ShopEstimateRadius = 8;
        // The start value is below the full value here (200 against 800). The school, clinic,
        // police and fire pairs further down keep start below full: 600 and 1500, 900 and 2000,
        // 1200 and 2500, 1000 and 2500.
        ShopGraceStart = 200;
        ShopGraceFull = 800;
        DesirabilityLow = 64;
        DesirabilityLowChance = 0.2;
        HappinessStart = 60;
        HappinessBase = 70d;
        HappinessDesirability = 90d;
        HappinessCommute = 35d;
        HappinessCommuteNeutral = 0.5;
        HappinessNoShop = 30d;
        HappinessShopDown = 10d;
        HappinessJobless = 50d;
        HappinessJoblessRise = 5d;
        HappinessNoPower = 50d;
        HappinessNoWater = 20d;
        HappinessSecondJobless = 20d;
        SecondWorkerChance = 0.8;
        HappinessRate = 0.5;
        UnhappyBelow = 35;
        UnhappyCycles = 8;
        HomeBetter = 5d;
        MoveSettleCycles = 48;
        CommuteMoves = 8;
        CommuteMoveWait = 4;
        TurnoverCycles = 960;
        TurnoverLeave = 0.5;
        ShopTurnoverCycles = 960;
        FactoryTurnoverCycles = 960;
        OfficeTurnoverCycles = 960;
        MoveCapShare = 0.0006;
        MoveCapMin = 0.25;
        SeekerShare = 0.05;
        SeekerUnemployment = 0.05;
        SeekerHappiness = 55;
        SeekersNeedWork = true;
        SeekersPerCycle = 0.25;
        SupplyLed = true;
        HomePace = 4;
        HomePaceGrowth = 0.01;
        HomePaceJoblessSpan = 0.05;
        HomeBarMonths = 6;
        JobLead = 0.05;
        GoodsMidShare = 0.1;
        RetailMidShare = 0.2;
        MidPlaceMin = 140;
        MidEmptyOutput = 0.5;
        MidDesirability = 2;
        // NoiseStrength and NoiseRange both hold four entries, one per position.
        NoiseStrength = [150d, 50d, 60d, 30d];
        NoiseRange = [10, 5, 6, 4];
        NoiseMid = 1.5;
        DesirabilityPark = 30d;
        ParkMid = 1.5;
        // Seven entries, the same count as the seven-entry rows of the density tables, with 0 in
        // the first slot.
        HomeTraffic = [0d, 40d, 25d, 10d, 10d, 10d, 10d];
        HomeVolumeLoud = 100d;
        RetailDesirabilityWeight = 0.5;
        RetailPollution = 200d;
        RetailNoise = [0.1, 0.5];
        RetailPassing = 50d;
        RetailVolumeFull = 200d;
        RetailJam = 40d;
        RetailCustomers = 40d;
        RetailCustomersFull = 40d;
        RetailCatchment = 8;
        RetailMidLowShare = 0.25;
        RetailPlaza = 30d;
        // One positive entry followed by two negative ones, so a sign change inside the table is
        // intended, not a slip.
        RetailFrontage = [10d, -30d, -50d];
        SchoolJobs = 20;
        SchoolStartJobs = 4;
        StudentsPerJob = 50d;
        // The L suffix matches the long upkeep property. ClinicJobUpkeep, PoliceJobUpkeep and
        // FireJobUpkeep below use the same 12L.
        SchoolJobUpkeep = 12L;
        SchoolReach = 80;
        SchoolTripWeight = 0.1;
        SchoolCrowdedWeight = 0.5;
        SchoolSwitchTiles = 3;
        SchoolGraceStart = 600;
        SchoolGraceFull = 1500;
        DesirabilityNoSchool = 20d;
        HappinessNoSchool = 10d;
        HappinessNoSchoolMid = 40d;
        EducationFull = 384;
        SchoolMidShare = 0.5;
        MoveUpSearches = 64;
        ClinicJobs = 10;
        ClinicStartJobs = 2;
        PatientsPerJob = 200d;
        ClinicJobUpkeep = 12L;
        CivicJobsRise = 1.1;
        CivicJobsFall = 1.15;
        ClinicReach = 80;
        ClinicTripWeight = 0.02;
        ClinicCrowdedWeight = 0.5;
        ClinicSwitchTiles = 3;
        ClinicGraceStart = 900;
        ClinicGraceFull = 2000;
        DesirabilityNoClinic = 15d;
        HappinessNoClinic = 8d;
        HappinessNoClinicMid = 40d;
        PoliceJobs = 10;
        PoliceStartJobs = 2;
        PoliceJobUpkeep = 12L;
        PolicePerJob = 400d;
        PoliceReach = 96;
        CrimeVacant = 120d;
        CrimeVacantRange = 4;
        CrimeJobless = 160d;
        CrimeRetail = 30d;
        PoliceSuppress = 0.8;
        PoliceGraceStart = 1200;
        PoliceGraceFull = 2500;
        DesirabilityCrime = 40d;
        CrimeMid = 1.5;
        HappinessCrime = 20d;
        FireJobs = 8;
        FireStartJobs = 2;
        FireJobUpkeep = 12L;
        FirePerJob = 250d;
        FireReach = 96;
        // 1/240 written out to double precision.
        FireOutbreak = 0.004166666666666667;
        FireWeightR = 1.69;
        FireWeightM = 10.14;
        FireDensity = 1.3;
        FireSpread = 0.003;
        FireSpreadMax = 6;
        FireSpreadAfter = 30;
        FireBurnTicks = 120;
        FireEngineCrew = 2;
        FireEngineSpeed = 1.5;
        FireEngineWork = 10;
        RubbleCycles = 20;
        FireGraceStart = 1000;
        FireGraceFull = 2500;
        // Capacities fall from road to street to dirt (1500, 400, 150), while the route costs for
        // street and dirt that follow rise (1.2, 1.5).
        RoadCapacity = 1500;
        StreetCapacity = 400;
        DirtCapacity = 150;
        StreetRouteCost = 1.2;
        DirtRouteCost = 1.5;
        WalkCost = 4d;
        WalkDirtCost = 6d;
        WalkTrailCost = 6d;
        TrailPull = 0.3;
        TrailRange = 4;
        TrailheadTrailPull = 0.6;
        TrailheadTrailRange = 6;
        TrailheadHikers = 12d;
        WalkMax = 10;
        CrossingDelay = 2d;
        RailBendGap = 2;
        RailRampGap = 1;
        RailRouteCost = 0.25;
        BoardCost = 10d;
        DriveFixed = 30d;
        DriveShareMiddle = 0.5;
        StationCapacity = 200;
        StationCrowding = 20d;
        TrackCapacity = 400;
        ParkCost = 20d;
        StationParking = 40;
        RematchGain = 0.75;
        RematchMin = 10d;
        DepotHaul = 10d;
        RailHaul = 0.25;
        CongestionDelay = 1d;
        CongestionPower = 4d;
        CommuteMax = 120;
        TrafficSmoothing = 0.5;
        GroupSize = 20;
        RerouteThreshold = 1.25;
        RerouteWait = 6;
        RerouteRecheck = 12;
        GenWaterShare = 0.05;
        GenMinLake = 12;
        GenRiverWidth = 2;
        GenForestShare = 0.18;
        GenFertileShare = 0.1;
        GenFertilePatch = 40;
        GenFertileLowland = 0.3;
        GenDepositsMin = 2;
        GenDepositsMax = 4;
        GenDepositsRadius = 5;
        GenMeadowShare = 0.2;
        GenDryGrassShare = 0.2;
        // The other declaration initialises this to 34, but that initializer runs first, so a new
        // Tuning ends up with 60. RegionSize and CitySize below are also replaced, from 38 each to
        // 4 and 256.
        GenWorthTiles = 60;
        HighwayEntriesMin = 2;
        HighwayEntriesMax = 4;
        EntrySpacing = 32;
        BorderBand = 4;
        CrossingGap = 2;
        RegionSize = 4;
        CitySize = 256;
        GenRiverCatchment = 0.25;
        GenLakeFlow = 40;
        GenRiverWander = 0.1;
        GenRiverWiden = 4d;
        GenRiverWidthMax = 5;
        GenBeachShare = 0.5;
        GenBeachWidth = 4;
        GenBeachPatch = 24;
        GenRockShoreShare = 0.15;
        GenRockShoreWidth = 2;
        GenDesertChance = 0.5;
        GenDesertShare = 0.3;
        GenDesertScrub = 0.08;
        GenDesertTreeGap = 12;
        GenOasesPerTown = 1d;
        GenOasisRadius = 5;
        GenOasisSpacing = 48;
        GenRiverStripWidth = 5;
        GenRiverStripFringe = 2;
        GenRegionLakeShare = 0.06;
        GenCoastSidesMin = 0;
        GenCoastSidesMax = 2;
        GenCoastReach = 0.6;
        GenSeaFishRange = 10;
        CityMinLand = 0.15;
        CityMinFlat = 0.4;
        // These replace the initializers 64 and 50 with 20 and 2. The terrace settings are
        // replaced too, for example GenTerraces goes from 5 to 4 and GenTerraceStep from 15 to 3.
        HeightMax = 20;
        HeightMaxStep = 2;
        GenHillShare = 0.18;
        GenTerraces = 4;
        GenTerraceStep = 3;
        GenRockLevel = 10;
        // The initializer is -16, so the constructor also flips this value's sign to 1.
        GenShoreDrop = 1;
        GenSwellLevels = 1;
        GenSwellScale = 64d;
        GenSwellShore = 6;
        GenHillGentle = 0.45;
        GenHillSteep = 0.2;
        // Replaces the initializer of 2000. Price values in this constructor can differ from their
        // initializers by orders of magnitude in either direction.
        TerraformCost = 5L;
        CrossingHaul = 40;
        // Building a Tuning reads Catalog.Default, so creating Tuning.Default runs Catalog's
        // static initialisation first.
        Catalog = BrateTor.Sim.Catalog.Default;
        // Replaces the 500 initializer. The ribbon prices that follow replace theirs too, for
        // example StreetCost goes from 125 to 5 and RoadCost from 40 to 10.
        StartFunds = 25000;
        RoadCost = 10;
        StreetCost = 5;
        DirtCost = 2;
        TrailCost = 1;
        WalkwayCost = 4L;
        LineCost = 5;
        RailCost = 30;
        SiteCost = 250;
        ClaimCost = 5;
        // BankruptMonths goes from 3 to 12 and BudgetHistoryMonths from 24 to 120, so by default
        // the budget history spans as many months as the census window.
        BankruptMonths = 12;
        BudgetHistoryMonths = 120;
        CensusHistoryMonths = 120;
        // Each construction gives TaxYield a fresh four-entry double[], so the null left by its
        // missing initializer never shows on a Tuning built through this constructor. TaxWealth
        // below likewise gets its own two entries.
        TaxYield = new[] { 0.2, 0.09, 0.12, 0.1 };
        ExportTaxShare = 0.25;
        TaxWealth = new[] { 1.0, 1.5 };
        RoadUpkeep = 0.5;
        StreetUpkeep = 0.2;
        DirtUpkeep = 0.05;
        TrailUpkeep = 0.05;
        WalkwayUpkeep = 0.1;
        LineUpkeep = 0.2;
        RailUpkeep = 1;
        BridgeMax = 16;
        // BridgeMax goes from 4 to 16 and BridgeCost from 5 to 50, with BridgeUpkeep rising from
        // 0.2 to 1.
        BridgeCost = 50L;
        BridgeUpkeep = 1d;
    }

    /// <summary>
    /// The un-modded build. Treat it as read-only: copy it with <c>with</c> rather than writing in place.
    /// </summary>
    public static Tuning Default { get; } = new();
}
