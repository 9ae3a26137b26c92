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
        Speed = new[] { new double[7], [0, 2, 0, 0], [0, 4, 0, 0], [0, 4, 12, 0, 0, 0] };
        StaffNeed = new int[][] { new int[7], [0, 2, 0, 0], [0, 4, 0, 0], [0, 2, 6, 0, 0, 0] };
        // An all-zero row is written as new int[n] so it keeps the same length as its counterparts
        // in the other tables. The only non-zero entry here is row 2, index 1.
        StockNeed = new int[][] { new int[7], new int[4], [0, 240, 0, 0], new int[6] };
        // Rows mix 0, -1 and one positive value, so zero and -1 are distinct settings here and not
        // interchangeable.
        RepeatRate = new[] { new[] { 0, 0, 0, 3000, -1, -1, -1 }, [0, 0, -1, -1], [0, 0, -1, -1], [0, -1, -1, -1, -1, -1] };
        MarketRate = new long[][] { [0, 5, 10, 15, 20, 25, 30], [0, 5, 10, 15], [0, 5, 10, 15], [0, 10, 15, 20, 25, 30] };
        // These three rows hold seven entries each, the same count as the first row of the tables
        // above.
        BlueprintRate = [0, 0, 0, 112, 116, 120, 124];
        Blueprints = [0, 1, 2, 1, 1, 1, 1];
        Wood = new int[7];
        // Six entries, like the fourth row of the tables above.
        WoodRate = [0, 2, 2, 2, 2, 2];
        SupplySpeed = 0.7;
        SupplyAmount = 50;
        AmenitiesReorder = 0.1;
        Repeats = true;
        Materials = [0, 0, 300, 0, 0, 0];
        MarketCap = 0.5;
        DepositCap = 300;
        Eligible = 40;
        Wage = 1500;
        WagePer100 = 30;
        WagePerYear = 20;
        // Ascending as written: 100, 450, 750, 950, 3000.
        Tiers = [100, 450, 750, 950, 3000];
        TierLevels = 16;
        TierIncrement = 0.05;
        Angel = 60;
        AngelFloor = 240;
        PensionContribution = 1;
        PensionProfit = 2;
        Unemployment = 3;
        Graduation = 3;
        Rung = 10;
        NapkinLoan = 86;
        // Symmetric about its middle: 5, 15, 30 and back down.
        RiskRadius = [5, 15, 30, 30, 15, 5];
        Fee = 1250;
        // Four rows of LotShape. The last row has only the 2-by-2, 2-by-3 and 3-by-3 entries, so
        // it has no 1-wide shape.
        Shapes = [
            [new LotShape(1, 1, 5000), new LotShape(1, 2, 6000), new LotShape(1, 3, 9000),
             new LotShape(2, 2, 4000), new LotShape(2, 3, 6000), new LotShape(3, 2, 6000), new LotShape(3, 3, 6000)],
            [new LotShape(1, 1, 1000), new LotShape(1, 2, 2500), new LotShape(1, 3, 4000),
             new LotShape(2, 2, 5000), new LotShape(2, 3, 9000), new LotShape(3, 3, 15000)],
            [new LotShape(1, 1, 12000), new LotShape(1, 2, 9000), new LotShape(1, 3, 8000),
             new LotShape(2, 2, 4000), new LotShape(2, 3, 5000), new LotShape(3, 3, 6000)],
            [new LotShape(2, 2, 4000), new LotShape(2, 3, 5000), new LotShape(3, 3, 6000)],
        ];
        PeakBonus = 12;
        PeakMin = 20;
        PeakSpread = 2;
        TimelyHours = 96;
        // TownMotives, RuleWeights, Persona, Fixture, FixtureRate and Tail each hold three
        // entries. Persona is an ordering of 0, 1 and 2.
        TownMotives = [1.04, 0.42, 0.84];
        RuleWeights = [1, 0, 4];
        Persona = [2, 0, 1];
        IdleThreshold = 15;
        Inertia = 24;
        InertiaGap = 3;
        IdleTarget = 1;
        Fixture = [2, 1, 1];
        FixtureRate = [112, 0, 20];
        ReclaimRate = 0.04;
        Tail = [100, 180, 255];
        Egress = 2L;
        Queue = 6;
        ContentFrom = 2;
        EnrolHour = 150;
        Haiku = 2;
        RunSpeed = 15;
        WalkSpeed = 15;
        Handoff = 0.15;
        RideShares = [0d, 1d, 0.1];
        RideRange = 315d;
        RideFare = 0.1;
        RideDetour = 0.05;
        RideWait = 0.25;
        SharedTaxi = true;
        TaxiFleet = 20;
        TaxiShift = 60;
        TaxiSurge = 1.1;
        TaxiPeakSurge = 1.15;
        TaxiRange = 200;
        TaxiIdle = 0.25;
        SharedTaxiRate = 0.8;
        BadEta = 1;
        LeaseRenewal = true;
        LeaseLimit = 600000;
        RentCeiling = 200;
        ShopStaff = [0, 300, 300, 300];
        WorkAssumed = 4;
        SkillGain = 100;
        JobAffinityGain = 40;
        JobAffinityWork = 4;
        JobAffinityDecay = 50;
        SkillDecay = 30;
        AffinityDecay = 120;
        MentorDivisor = 1.5;
        MentorBoost = 1.25;
        MentorHours = 60;
        MentorShare = 0.25;
        ApprenticeShare = 0.5;
        ApprenticeGain = 0.15;
        ApprenticeCap = 16;
        TrainingShare = 0.5;
        TrainingHours = 4;
        ClassSize = 16;
        TuitionRate = 0.08;
        SchoolRange = 50d;
        SchoolYears = 9;
        DropoutRate = 0.06;
        ScholarShare = 0.3;
        SchoolCap = 64;
        GradeCurve = 0.5;
        DayWeather = [1d, 0.4, 0, 0.6];
        SmartSlackWeather = 0.5;
        BadWeatherGap = 0.05;
        ShowerAccess = 0.25;
        ChildHome = 30;
        Kitchen = -0.2;
        Laundry = 0.15;
        OwnBath = 1d;
        WaterHour = 24;
        Park = 0.25;
        ListSmallness = 1;
        Horticulture = 0.5;
        GardenRange = 30d;
        GardenReach = 40d;
        GardenPlots = 10;
        GardenCrew = 4;
        GardenHours = 24;
        GardenYield = 5;
        GardenShare = 0.75;
        GardenDecay = 0.05;
        GardenMood = 0.5;
        Orchard = 4800;
        ParkDecay = 0.0025;
        Visitor = 8;
        FireRadius = 30;
        FireCrew = 4;
        TrafficFine = 1.5;
        TrafficRadius = 40d;
        Deindustrialise = 8;
        Commodity = 200;
        CommodityStock = 800;
        CommodityLots = 64;
        CommodityTax = 0.2;
        CrimeRange = 60;
        CrimeThreshold = 70d;
        CrimeCeiling = 90d;
        CrimeFloor = 35d;
        CrimeShare = 0.5;
        PatrolRange = 30d;
        PatrolGain = 10d;
        PatrolCap = 50d;
        PatrolDecay = 5d;
        HealthFloor = 50d;
        HealthGain = 20d;
        HealthLoss = 20d;
        HealthShare = 0.8;
        ClinicShare = 0.5;
        ClinicRange = 35;
        ClinicStaff = 8;
        ClinicGain = 5d;
        ClinicHours = 48;
        ClinicBeds = 8;
        ClinicDoctors = 4;
        PlagueInterval = 960;
        CommodityWage = 0.5;
        DroughtInterval = 960;
        FloodInterval = 960;
        StormInterval = 960;
        DisasterRate = 0.0006;
        DisasterShare = 0.25;
        CommodityMargin = 0.05;
        MakeToStock = 0.05;
        MeanderMotive = 55;
        Intake = true;
        Compound = 0.25;
        NewCouple = true;
        Courtship = 4;
        Baby = 0.01;
        Widow = 0.05;
        NewcomerDrag = 6;
        AdvanceRepaid = 0.05;
        LifeArc = 0.1;
        SpecialistGate = 0.2;
        Haven = 140;
        Frontage = 0.5;
        Expect = 2;
        // NeedWeights and NeedSlots both hold four entries, one per position.
        NeedWeights = [150d, 50d, 60d, 30d];
        NeedSlots = [10, 5, 6, 4];
        NeedScale = 1.5;
        NeedHours = 30d;
        NeedPush = 1.5;
        AgeWeights = [0d, 40d, 25d, 10d, 10d, 10d, 10d];
        HungerCap = 100d;
        HungerShare = 0.5;
        FoodStock = 200d;
        FoodSpoil = [0.1, 0.5];
        FoodBuy = 50d;
        FoodCap = 200d;
        MealSize = 40d;
        SnackSize = 40d;
        DrinkSize = 40d;
        MealsPerDay = 8;
        MealShare = 0.25;
        RestCap = 30d;
        MoodSteps = [10d, -30d, -50d];
        MoodWindow = 20;
        MoodFloor = 4;
        MoodCap = 50d;
        GroceryPrice = 12L;
        GroceryStock = 80;
        GroceryMargin = 0.1;
        GroceryShare = 0.5;
        GroceryStaff = 3;
        GroceryRent = 600;
        GroceryBuild = 1500;
        GroceryReach = 20d;
        GroceryQueue = 10d;
        GroceryRange = 40d;
        GroceryShelf = 384;
        GroceryRestock = 0.5;
        GroceryLots = 64;
        GroceryOpen = 10;
        GroceryShifts = 2;
        GroceryCash = 200d;
        DinerPrice = 12L;
        DinerMarkup = 1.1;
        DinerPeakMarkup = 1.15;
        DinerStock = 80;
        DinerMargin = 0.02;
        DinerShare = 0.5;
        DinerStaff = 3;
        DinerRent = 900;
        DinerBuild = 2000;
        DinerReach = 15d;
        DinerQueue = 8d;
        DinerRange = 40d;
        DinerOpen = 10;
        DinerShifts = 2;
        FactoryPrice = 12L;
        FactoryCash = 400d;
        FactoryBatch = 96;
        FactoryOutput = 120d;
        FactoryShifts = 4;
        FactoryStock = 160d;
        FactoryReach = 30d;
        FactoryShare = 0.8;
        FactoryRent = 1200;
        FactoryBuild = 2500;
        FactoryRange = 40d;
        FactoryMarkup = 1.5;
        FactoryQueue = 20d;
        FactoryOpen = 8;
        FactoryCrews = 2;
        OfficePrice = 12L;
        OfficeCash = 250d;
        OfficeBatch = 96;
        // 1/240 written out to double precision.
        TickFraction = 0.004166666666666667;
        GrowthCurve = 1.69;
        GrowthScale = 10.14;
        GrowthBoost = 1.3;
        GrowthRate = 0.003;
        GrowthSteps = 6;
        GrowthDays = 30;
        GrowthHours = 120;
        GrowthLevels = 2;
        LandValueScale = 1.5;
        LandValueMin = 10;
        LandValueStep = 20;
        PlotPrice = 1000;
        BlockPrice = 2500;
        CornerPrice = 1500;
        RoadPrice = 400;
        PathPrice = 150;
        RoadMarkup = 1.2;
        BridgeMarkup = 1.5;
        RoadSpeed = 4d;
        AvenueSpeed = 6d;
        HighwaySpeed = 6d;
        CongestionRate = 0.3;
        CongestionCap = 4;
        CongestionShare = 0.6;
        LaneCap = 6;
        TripHours = 12d;
        TripCap = 10;
        TripWait = 2d;
        TripRetries = 2;
        TripDelay = 1;
        TripShare = 0.25;
        CommuteReach = 10d;
        CommuteCap = 30d;
        CommuteShare = 0.5;
        CommuteBudget = 200;
        ErrandReach = 20d;
        ErrandBudget = 400;
        ErrandCap = 20d;
        ErrandHours = 40;
        ErrandShare = 0.75;
        LeisureReach = 10d;
        LeisureCap = 10d;
        LeisureShare = 0.25;
        LeisureGain = 1d;
        LeisureHours = 4d;
        LeisureBudget = 120;
        SocialShare = 0.5;
        SocialReach = 20;
        SocialBoost = 1.25;
        SocialHours = 6;
        SocialCap = 12;
        SocialDecay = 0.05;
        FriendCap = 12;
        FriendMin = 2;
        FriendGain = 0.18;
        FriendDecay = 0.1;
        RivalryCap = 40;
        RivalryGain = 0.3;
        RivalryMin = 2;
        FamilyCap = 4;
        FamilyReach = 5;
        FamilyGain = 0.2;
        FamilyDecay = 0.2;
        HouseholdCap = 60;
        HouseholdMin = 2;
        HouseholdMax = 4;
        HouseholdLots = 32;
        RoomCap = 4;
        RoomMin = 2;
        RoomMax = 4;
        RoomLots = 256;
        VacancyShare = 0.25;
        VacancyCap = 40;
        VacancyRate = 0.1;
        VacancyHours = 4d;
        MoveCap = 5;
        MoveShare = 0.5;
        MoveMin = 4;
        MoveHours = 24;
        MoveRate = 0.15;
        MigrationMin = 2;
        MigrationShare = 0.5;
        MigrationRate = 0.3;
        EmigrationRate = 0.08;
        ArrivalCap = 12;
        ArrivalGain = 1d;
        ArrivalMin = 5;
        ArrivalHours = 48;
        DepartureMin = 5;
        DepartureCap = 2;
        DepartureRate = 0.06;
        DepartureDelay = 0;
        StrikeMin = 2;
        StrikeShare = 0.6;
        StrikeHours = 10;
        StrikeRate = 0.15;
        ProtestShare = 0.4;
        ProtestCap = 20;
        ProtestMin = 2;
        ProtestRate = 0.18;
        PetitionMin = 4;
        PetitionCap = 3;
        PetitionHours = 10;
        PetitionCost = 1;
        CouncilMin = 1;
        CouncilRange = 64d;
        CouncilSeats = 6;
        CouncilQuorum = 0.45;
        CouncilShare = 0.2;
        CouncilTerm = 5L;
        CouncilHours = 40;
        // Building a Tuning reads Catalog.Default, so creating Tuning.Default runs Catalog's
        // static initialisation first.
        Notional = BrateTor.Sim.Catalog.Default;
        CapitalStake = 25000;
        MeetLoad = 10;
        MarketTick = 5;
        MarketGate = 2;
        ReturnShift = 1;
        Pulse = 4L;
        Heartbeat = 5;
        RoundRobin = 30;
        Room = 250;
        Repair = 5;
        Assign = 12;
        Regulator = 120;
        Checkup = 120;
        DutyMotive = new[] { 0.2, 0.09, 0.12, 0.1 };
        Respect = 0.25;
        DutyBeat = new[] { 1.0, 1.5 };
        Acute = 0.5;
        Recover = 0.2;
        Encounter = 0.05;
        ParkReort = 0.05;
        Witness = 0.1;
        Liked = 0.2;
        Vote = 1;
        FixtureCap = 16;
        VoteCap = 50L;
        VoteWeight = 1d;
    }

    /// <summary>
    /// The un-modded build. Treat it as read-only: copy it with <c>with</c> rather than writing in place.
    /// </summary>
    public static Tuning Default { get; } = new();
}
