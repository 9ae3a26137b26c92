/*
 * Tests the monthly work of City.Step and the rules under it. Town lays a highway at the west
 * border, then applies four player commands: a road, a coal plant, housing zoning and retail
 * zoning. It asserts each one is accepted and sums its cost under the line BudgetLines.CapitalOf
 * gives, so the first closed month can be checked against those sums. Later tests work on the
 * pieces directly: Census.Take on lots planted by hand, Budget.Compute for single cycles summed
 * into months by MonthOf, DemandBars and GrowthPass formulas, and RoadAccessPass on small maps
 * after RunStaleChecks.
 */
using Xunit;

namespace BrateTor.Sim.Tests;

/// <summary>Growth, census, budget, demand and road access as City.Step runs them month by
/// month, then the rules those rest on: a town laid out by commands along a road from the
/// west border, with a coal plant at its east end.</summary>
public class StepTests2
{
    /// <summary>
    /// Ticks per month. The month-close test shows that Month steps leave the first month open, and
    /// one more step closes it with the row stamped at tick Month.
    /// </summary>
    const int Month = Schedule.CycleTicks * Schedule.CyclesPerMonth;

    /// <summary>The commands a player gives: a road in from the border, a plant facing it,
    /// housing and retail beside it. Returns the accepted costs by their ledger line.</summary>
    static City Town(out Dictionary<BudgetLine, long> spent, uint seed = 3)
    {
        var city = new City("test", 40, 24, seed);
        MapGen.Lay(city.Map, new ExportPoint(ExportKind.Highway, 0, 10, Facing.West, 1));
        spent = [];
        foreach (Command command in new Command[]
        {
            new RoadCmd(Enumerable.Range(0, 40).Select(x => new Tile(x, 10)).ToArray()),
            new PlaceCmd(BuildingKind.CoalPlant, 34, 6, Facing.South),
            new ZoneCmd(new Rect(2, 11, 28, 3), Zone.Housing),
            new ZoneCmd(new Rect(2, 7, 12, 3), Zone.Retail),
        })
        {
            // A refused command fails the test here rather than leaving a different town.
            var accepted = Assert.IsType<CommandAccepted>(city.Apply(command));
            // Every command in this list builds something, so CapitalOf is not null; .Value would
            // throw if it were.
            var line = BudgetLines.CapitalOf(command)!.Value;
            // Costs that fall on the same line add up.
            spent[line] = spent.GetValueOrDefault(line) + accepted.Cost;
        }
        return city;
    }

    static City Town() => Town(out _);

    static void Steps(City city, int ticks)
    {
        for (int k = 0; k < ticks; k++) city.Step();
    }

    /// <summary>A lot planted by hand, its tiles zoned and powered as growth would leave them.</summary>
    static Lot Plant(City city, Zone zone, int x, int y, int w, int h, Facing facing, HomeType type = HomeType.None)
    {
        // Plant only records the lot; the loop then sets the zone, density, facing and power
        // layers that growth would have set, so passes reading the map see a built lot.
        var lot = city.Lots.Plant(city.Map, zone, new LotPlacement(x, y, w, h, facing), 0, Density.Single, type);
        foreach (var t in lot.Tiles())
        {
            int i = city.Map.Index(t.X, t.Y);
            city.Map.Zone[i] = (byte)zone;
            city.Map.Density[i] = (byte)Density.Single;
            city.Map.ZoneFacing[i] = (byte)facing;
            city.Map.Powered[i] = 1;
        }
        return lot;
    }

    /// <summary>
    /// The RoadAccess layer holds one byte per tile, read back as the enum.
    /// </summary>
    static RoadAccess AccessAt(City city, int x, int y) => (RoadAccess)city.Map.RoadAccess[city.Map.Index(x, y)];

    /// <summary>Eight cycles of a month added up from a fresh row, as the open statement does.</summary>
    static MonthlyBudget MonthOf(Func<int, MonthlyBudget> cycle) =>
        Enumerable.Range(1, Schedule.CyclesPerMonth)
            .Aggregate(MonthlyBudget.Opening(0, 0), (row, k) => row.Plus(cycle(k * Schedule.CycleTicks)));

    /// <summary>
    /// Wraps Budget.Compute with one tax rate for all four zones, zero sector figures, a zero
    /// manufacturing slot, and the given employed, mid, retail and office counts; a null census
    /// becomes an empty one.
    /// </summary>
    static MonthlyBudget Books(Map map, BuildingTable buildings, Tuning t, int tick, Census? census = null,
        int employed = 0, int mid = 0, int retail = 0, int office = 0, int rate = 9) =>
        Budget.Compute(tick, map, buildings, census ?? new Census(), [rate, rate, rate, rate], t,
            [0, 0, 0], employed, 0, mid, retail, office);

    // ---- the jobs, one each ----

    [Fact]
    public void A_town_with_a_road_to_the_border_zones_and_power_grows()
    {
        var city = Town();
        Steps(city, 3 * Month);

        Assert.True(city.Development.Arrivals);
        var homes = city.Lots.All.Where(l => l.Zone == Zone.Housing).ToList();
        Assert.NotEmpty(homes);
        Assert.True(city.Census.Population > 0);
        // Population is exactly the residents of the households in lots.
        Assert.Equal(city.Lots.Households.Sum(h => h.Residents), city.Census.Population);
        Assert.All(homes, l => Assert.True(RoadAccessPass.HasAccess(city.Map, l)));
        Assert.True(city.Census.Employed > 0);
    }

    [Fact]
    public void Each_closed_month_keeps_a_census_and_a_ledger_row_and_moves_funds_by_its_net()
    {
        var city = Town(out var spent);
        Steps(city, Month);                 // ticks 0..239: the month is still open
        Assert.Empty(city.BudgetHistory);
        Assert.NotNull(city.OpenStatement);
        long before = city.Funds;
        city.Step();                        // tick 240 closes it

        var row = Assert.Single(city.BudgetHistory);
        var census = Assert.Single(city.CensusHistory);
        // Both the ledger row and the census are stamped with the closing tick.
        Assert.Equal(Month, row.Tick);
        Assert.Equal(Month, census.Tick);
        // The history keeps the city's own Census object, not a separate one.
        Assert.Same(city.Census, census.Census);
        Assert.Null(city.OpenStatement);
        Assert.Equal(row.Income - row.Expense, row.Net);
        Assert.Equal(before + row.Net, city.Funds);
        // The commands were booked as capital before the first cycle opened the row.
        Assert.Equal(city.Tuning.StartFunds, row.StartFunds);
        foreach (var (line, cost) in spent) Assert.Equal(cost, row.CapitalOf(line));
        Assert.Equal(spent.Values.Sum(), row.CapitalOutlay);
        // StartFunds is the balance before the commands were paid, and FundsChange is Net less
        // capital, so this view ends at the same funds as before + Net.
        Assert.Equal(city.Funds, row.StartFunds + row.FundsChange);
    }

    [Fact]
    public void A_month_pays_the_upkeep_of_its_roads_and_plant()
    {
        var city = Town();
        // 2 × Month + 1 steps close the second month, the first full month with everything already
        // built.
        Steps(city, 2 * Month + 1);
        var row = city.BudgetHistory[^1];
        // 39 road tiles of the town's own at 0.5 (the export stub is not the town's), and the
        // plant's catalog upkeep.
        Assert.Equal((long)Math.Round(39 * city.Tuning.RoadUpkeep, MidpointRounding.AwayFromZero), row.RoadUpkeep);
        long plant = city.Tuning.SpecFor(BuildingKind.CoalPlant).Upkeep;
        Assert.Equal(plant, row.ExpenseOf(BudgetLine.PowerPlants));
        Assert.Equal(plant, row.BuildingUpkeep);
        Assert.Equal(row.RoadUpkeep + plant, row.Expense);
        // Low housing tax is paid per employed worker who isn't mid (see the wealth-rate test), so
        // it is positive only once residents hold jobs.
        Assert.True(row.HousingTaxLow > 0);
    }

    [Fact]
    public void Demand_for_homes_follows_the_open_jobs()
    {
        var city = Town();
        // One cycle and a tick let the first cycle pass take a census and set demand.
        Steps(city, Schedule.CycleTicks + 1);
        // The plant's posts outnumber the town's workers, so homes are wanted.
        Assert.True(city.Census.Jobs > city.Census.Workers);
        Assert.True(city.Demand[Zone.Housing.Index()] > 0);
    }

    [Fact]
    public void Road_access_reaches_what_faces_a_road_out_and_marks_the_rest_cut_off()
    {
        var city = new City("test", 40, 24, 5);
        MapGen.Lay(city.Map, new ExportPoint(ExportKind.Highway, 0, 10, Facing.West, 1));
        // The first road joins the border highway and ends at x 19; the second, on row 20 from x
        // 25 to 34, touches nothing that leads out.
        city.Apply(new RoadCmd(Enumerable.Range(0, 20).Select(x => new Tile(x, 10)).ToArray()));
        city.Apply(new RoadCmd(Enumerable.Range(25, 10).Select(x => new Tile(x, 20)).ToArray()));
        var reached = Plant(city, Zone.Housing, 3, 11, 1, 1, Facing.North, HomeType.House);
        var cut = Plant(city, Zone.Housing, 27, 21, 1, 1, Facing.North, HomeType.House);
        var none = Plant(city, Zone.Housing, 10, 15, 1, 1, Facing.North, HomeType.House);
        // Zoned tiles without a lot are marked too: (6, 12) is not next to the road yet is
        // expected Reached.
        city.Apply(new ZoneCmd(new Rect(5, 11, 2, 2), Zone.Housing));
        // Access is read only after RunStaleChecks has worked it out.
        city.RunStaleChecks();

        Assert.Equal(RoadAccess.Reached, AccessAt(city, reached.X, reached.Y));
        Assert.Equal(RoadAccess.CutOff, AccessAt(city, cut.X, cut.Y));
        Assert.Equal(RoadAccess.None, AccessAt(city, none.X, none.Y));
        Assert.Equal(RoadAccess.Reached, AccessAt(city, 6, 12));
        Assert.Equal(RoadAccess.None, AccessAt(city, 20, 5));
        // LeadingOut marks road tiles joined to the border: (19, 10) on the west road is in, the
        // detached road is not, and (20, 10) lies past the road's end.
        var outward = RoadAccessPass.LeadingOut(city.Map);
        Assert.True(outward[city.Map.Index(19, 10)]);
        Assert.False(outward[city.Map.Index(30, 20)]);
        Assert.False(outward[city.Map.Index(20, 10)]);
    }

    // ---- census ----

    [Fact]
    public void The_census_counts_homes_jobs_and_who_holds_them()
    {
        var city = new City("test", 20, 12, 1);
        var t = city.Tuning;
        var house = Plant(city, Zone.Housing, 1, 1, 1, 1, Facing.North, HomeType.House);
        var duplex = Plant(city, Zone.Housing, 3, 1, 2, 1, Facing.North, HomeType.Duplex);
        var empty = Plant(city, Zone.Housing, 6, 1, 1, 1, Facing.North, HomeType.House);
        city.Lots.Vacate(city.Map, empty, Vacated.NoRoad);
        var shop = Plant(city, Zone.Retail, 8, 1, 2, 1, Facing.North);
        // The house gets 3 residents and 2 workers, as the census asserts below.
        var held = city.Lots.MoveIn(city.Map, house, 3, 2, level: Wealth.Mid);
        held.Job1 = JobSlot.Of(shop.Id, Wealth.Low);
        held.Education = t.EducationFull;
        var arrivals = new List<Arrival>
        {
            new(duplex.Id, city.Map.Index(duplex.X, duplex.Y), shop.Id, false, city.Map.Index(shop.X, shop.Y), 2, 1, 0),
            new(duplex.Id, 0, 0, false, 0, 1, 1, 0, Seeker: true),
        };

        // Arrivals add no population or households, but the seeker adds a worker and both fill the
        // duplex's homes.
        var c = Census.Take(city.Map, city.Lots, t, city.Buildings, arrivals);

        Assert.Equal((3, 1, 1), (c.Population, c.Households, c.MidHouseholds));
        Assert.Equal(3, c.Workers);          // the household's two and the seeker's one
        Assert.Equal((2, 3, 1), (c.Skilled, c.Educated, c.Employed));
        // The duplex's two homes both have someone moving in; the vacated house counts none.
        Assert.Equal(0, c.VacantHomes);
        int jobs = Sectors.LotJobs(city.Map, shop, t);
        Assert.True(jobs > 2);
        Assert.Equal((jobs, jobs), (c.RetailJobs, c.Jobs));
        Assert.Equal(jobs - 2, c.VacantRetailJobs);
        // Two of the shop's posts count as filled, and the rest are vacant.
        Assert.Equal((2, jobs - 2), (c[Zone.Retail], c.Vacancy(Zone.Retail)));
        Assert.Equal((1, 0), (c[Zone.Housing], c.Vacancy(Zone.Housing)));
    }

    [Fact]
    public void Public_jobs_are_the_posts_of_plants_and_civic_buildings()
    {
        var city = Town();
        // A school added straight to the building table with 7 posts counts among public jobs
        // beside the plant's.
        var school = city.Buildings.Add(BuildingKind.School, 20, 4, 3, 3);
        school.Jobs = 7;
        int plant = city.Buildings.All.Where(b => b.Kind == BuildingKind.CoalPlant).Sum(b => b.Jobs);
        var c = Census.Take(city.Map, city.Lots, city.Tuning, city.Buildings, []);
        Assert.Equal(plant + 7, c.PlantJobs);
        // Town only applies commands and takes no steps, so no lots have grown and public posts
        // are all of the jobs.
        Assert.Equal(c.PlantJobs, c.Jobs);
    }

    // ---- budget ----

    [Fact]
    public void A_month_books_the_monthly_figures_whatever_their_fractions()
    {
        var t = Tuning.Default;
        var map = new Map(12, 4);
        Roads.LayRoad(map, Enumerable.Range(0, 5).Select(x => new Tile(x, 1)).ToArray());
        // Five road tiles and no buildings or census, so road upkeep is the only figure.
        var month = MonthOf(tick => Books(map, new BuildingTable(), t, tick));
        // Five tiles at 0.5 come to 2.5 a month: the cycles book 0 or 1 each, 3 in all.
        Assert.Equal(3, month.RoadUpkeep);
        Assert.Equal(0, month.StartFunds);
        // MonthOf's last cycle runs at tick CyclesPerMonth × CycleTicks, and the summed row keeps
        // that tick.
        Assert.Equal(Schedule.CyclesPerMonth * Schedule.CycleTicks, month.Tick);
        // With no income, Net is just minus the road upkeep.
        Assert.Equal(-3, month.Net);
    }

    [Fact]
    public void Streets_dirt_paths_lines_rail_and_bridges_pay_their_own_rates_and_stubs_pay_none()
    {
        // Each monthly rate is a multiple of 8 and a month has eight cycles, so one cycle books 1
        // per road tile, 2 street, 3 dirt, 4 trail, 5 walkway, 6 line, 7 rail and 8 per bridge
        // deck, with no fractions.
        var t = Tuning.Default with
        {
            RoadUpkeep = 8, StreetUpkeep = 16, DirtUpkeep = 24, TrailUpkeep = 32, WalkwayUpkeep = 40,
            LineUpkeep = 48, RailUpkeep = 56, BridgeUpkeep = 64,
        };
        var map = new Map(12, 12);
        Roads.LayRoad(map, [new Tile(1, 1), new Tile(2, 1)]);
        Roads.LayLesser(map, [new Tile(1, 3)], NetworkFlags.Street);
        Roads.LayLesser(map, [new Tile(1, 5)], NetworkFlags.Dirt);
        Roads.LayPowerLine(map, [new Tile(5, 5), new Tile(5, 6)]);
        map.Rail[map.Index(7, 7)] = 1;
        map.Path[map.Index(9, 9)] = (byte)PathFlags.Trail;
        map.Path[map.Index(9, 10)] = (byte)PathFlags.Walkway;
        // The deck on (2, 1) is charged the bridge rate on top of that tile's road rate.
        map.Deck[map.Index(2, 1)] = 1;
        // The highway stub laid at the east edge adds nothing to any total below.
        MapGen.Lay(map, new ExportPoint(ExportKind.Highway, 11, 3, Facing.East, 1));
        var cycle = Books(map, new BuildingTable(), t, Schedule.CycleTicks);

        Assert.Equal(1 + 1 + 2 + 3 + 8, cycle.RoadUpkeep);     // two roads, street, dirt, the deck
        Assert.Equal(4 + 5, cycle.PathUpkeep);
        Assert.Equal(2 * 6, cycle.LineUpkeep);
        Assert.Equal(7, cycle.RailUpkeep);
        Assert.Equal(cycle.RoadUpkeep, cycle.ExpenseOf(BudgetLine.Roads));
        Assert.Equal(0, cycle.BuildingUpkeep);
    }

    [Fact]
    public void Civic_buildings_pay_for_each_post_on_their_own_line()
    {
        var t = Tuning.Default with { SchoolJobUpkeep = 8 };
        var buildings = new BuildingTable();
        buildings.Add(BuildingKind.School, 1, 1, 3, 3).Jobs = 5;
        buildings.Add(BuildingKind.BasketballCourt, 6, 1, 1, 1).Jobs = 5;
        var month = MonthOf(tick => Books(new Map(10, 6), buildings, t, tick));

        // The school pays its catalog upkeep plus 8 for each of its 5 posts; the court's posts
        // cost nothing beyond its catalog upkeep.
        long school = t.SpecFor(BuildingKind.School).Upkeep + 5 * 8;
        long court = t.SpecFor(BuildingKind.BasketballCourt).Upkeep;
        Assert.Equal(school, month.ExpenseOf(BudgetLine.Schools));
        Assert.Equal(court, month.ExpenseOf(BudgetLine.PlacesToPlay));
        Assert.Equal(school + court, month.BuildingUpkeep);
        // With no roads on the map, the upkeep lines sum to building upkeep alone.
        Assert.Equal(0, month.Upkeep!.Sum() - month.BuildingUpkeep);
    }

    [Fact]
    public void Mid_workers_and_mid_staffed_zones_pay_the_higher_wealth_rate()
    {
        // Yield 1 for every zone and wealth factors of 1 for low and 2 for mid make each tax a
        // plain product of count and rate.
        var t = Tuning.Default with { TaxYield = [1, 1, 1, 1], TaxWealth = [1, 2] };
        var census = new Census { RetailJobs = 10, RetailMidJobs = 5, OfficeJobs = 4 };
        var month = MonthOf(tick => Books(new Map(4, 4), new BuildingTable(), t, tick, census,
            employed: 10, mid: 4, retail: 2, office: 3, rate: 10));

        // Of 10 employed, 4 are mid: 6 × 10 on the low line and 4 × 10 × 2 on the mid line.
        Assert.Equal(6 * 10, month.HousingTaxLow);
        Assert.Equal(4 * 10 * 2, month.HousingTaxMid);
        Assert.Equal((long)(2 * 10 * 1.5), month.RetailTax);   // half the shop jobs are mid
        Assert.Equal(3 * 10, month.OfficeTax);
        Assert.Equal(month.Income, month.Net);
    }

    [Fact]
    public void Sector_taxes_add_up_to_the_extraction_tax()
    {
        // One cycle books an eighth of each monthly figure: 8, 16, 24 and the manufacturing 32
        // come to 1, 2, 3 and 4. Extraction tax sums the first three, 6, and income adds
        // manufacturing for 10.
        var row = Budget.Compute(Schedule.CycleTicks, new Map(4, 4), new BuildingTable(), new Census(), [9, 9, 9, 9],
            Tuning.Default, [8, 16, 24], 0, 32, 0, 0, 0);
        Assert.Equal((1, 2, 3, 4), (row.MiningTax, row.FarmingTax, row.ForestryTax, row.ManufacturingTax));
        Assert.Equal(6, row.ExtractionTax);
        Assert.Equal(10, row.Income);
    }

    [Fact]
    public void Capital_is_booked_by_line_and_a_missing_row_counts_as_zeros()
    {
        // A row with no Capital array reads as zero on every line.
        var old = new MonthlyBudget { Tick = 5, Net = 7, BuildingUpkeep = 3 };
        Assert.Equal(0, old.CapitalOutlay);
        Assert.Equal(0, old.ExpenseOf(BudgetLine.Parks));
        // WithCapital returns a new row with the amount added to the line, 40 + 2 = 42, and leaves
        // old untouched.
        var booked = old.WithCapital(BudgetLine.Trees, 40).WithCapital(BudgetLine.Trees, 2);
        Assert.Null(old.Capital);
        Assert.Equal(42, booked.CapitalOf(BudgetLine.Trees));
        // FundsChange is Net less capital: 7 − 42 = −35.
        Assert.Equal(7 - 42, booked.FundsChange);

        var open = MonthlyBudget.Opening(30, 1000).WithCapital(BudgetLine.Roads, 10);
        var sum = open.Plus(booked);
        // Plus keeps the left row's StartFunds and takes the right row's Tick, while Net and
        // capital add: 10 + 42 = 52.
        Assert.Equal((5, 1000L, 7L, 52L), (sum.Tick, sum.StartFunds, sum.Net, sum.CapitalOutlay));
        // Adding two rows that lack Upkeep still leaves Upkeep null.
        Assert.Null(old.Plus(old).Upkeep);
    }

    [Theory]
    [InlineData(BuildingKind.School, BudgetLine.Schools)]
    [InlineData(BuildingKind.Station, BudgetLine.Stations)]
    [InlineData(BuildingKind.Depot, BudgetLine.Stations)]
    [InlineData(BuildingKind.Plaza, BudgetLine.Parks)]
    [InlineData(BuildingKind.Museum, BudgetLine.Parks)]
    [InlineData(BuildingKind.SplashPad, BudgetLine.PlacesToPlay)]
    [InlineData(BuildingKind.TrailHead, BudgetLine.TrailHeads)]
    [InlineData(BuildingKind.BrateTor, BudgetLine.BrateTor)]
    public void A_placed_building_is_booked_to_its_kinds_line(BuildingKind kind, BudgetLine line) =>
        Assert.Equal(line, BudgetLines.CapitalOf(new PlaceCmd(kind, 0, 0)));

    [Fact]
    public void Commands_that_build_nothing_book_no_capital()
    {
        // The line follows the command's kind, so an empty walkway still books to Paths and any
        // terraform to Grading.
        Assert.Null(BudgetLines.CapitalOf(new SetTaxRateCmd(Zone.Housing, 9)));
        Assert.Null(BudgetLines.CapitalOf(new BulldozeCmd(new Rect(0, 0, 1, 1))));
        Assert.Equal(BudgetLine.Paths, BudgetLines.CapitalOf(new WalkwayCmd([])));
        Assert.Equal(BudgetLine.Grading, BudgetLines.CapitalOf(new TerraformCmd(LandOp.Raise, new Rect(0, 0, 1, 1))));
    }

    [Fact]
    public void Trimming_keeps_the_newest_rows()
    {
        var rows = Enumerable.Range(1, 5).ToList();
        // Trim drops rows from the front until at most 3 are left; a limit of 0 empties the list.
        Budget.Trim(rows, 3);
        Assert.Equal([3, 4, 5], rows);
        Budget.Trim(rows, 0);
        Assert.Empty(rows);
    }

    [Fact]
    public void Twelve_closes_in_debt_make_the_town_bankrupt_once_and_a_close_in_credit_clears_it()
    {
        var city = new City("test", 40, 24, 3);
        Assert.IsType<CommandAccepted>(city.Apply(new PlaceCmd(BuildingKind.CoalPlant, 34, 6, Facing.South)));
        city.Funds = 10;                    // the plant's upkeep takes it below zero at the first close
        // 11 × Month + 1 steps close 11 months in debt: one FundsNegative notice, and the town is
        // not yet bankrupt.
        Steps(city, 11 * Month + 1);
        var events = city.DrainEvents();
        Assert.Single(events.OfType<FundsNegative>());
        Assert.Empty(events.OfType<WentBankrupt>());
        Assert.False(city.Bankrupt);
        // The twelfth close in debt makes the town bankrupt.
        Steps(city, Month);
        Assert.Single(city.DrainEvents().OfType<WentBankrupt>());
        Assert.True(city.Bankrupt);
        Steps(city, Month);                 // still in debt: no second notice
        Assert.Empty(city.DrainEvents().OfType<WentBankrupt>());
        // Funds high enough for the next close to land in credit clear Bankrupt and reset
        // NegativeMonths.
        city.Funds = 10_000;
        Steps(city, Month);
        Assert.False(city.Bankrupt);
        Assert.Equal(0, city.NegativeMonths);
    }

    // ---- demand ----

    [Fact]
    public void Housing_demand_is_the_job_gap_only_while_homes_have_no_room()
    {
        var t = Tuning.Default;
        var census = new Census { Jobs = 120, Workers = 90, MidOpen = 10 };
        // The bar stays 0 until NoRoomForHomes is set, and then shows 20 with these figures.
        Assert.Equal(0, DemandBars.HousingLow(census, t));
        census.NoRoomForHomes = true;
        Assert.Equal(20, DemandBars.HousingLow(census, t));
        // A surplus of workers is softened by the seekers, never turned positive.
        var idle = new Census { Jobs = 60, Workers = 90 };
        // 60 jobs for 90 workers gives −30, raised by SeekerUnemployment × 90; when that raise
        // would pass zero, as with SeekerUnemployment 1, the bar is held at 0.
        Assert.Equal(-30 + t.SeekerUnemployment * 90, DemandBars.HousingLow(idle, t), 6);
        Assert.Equal(0, DemandBars.HousingLow(new Census { Jobs = 10, Workers = 200 }, t with { SeekerUnemployment = 1 }));
    }

    [Fact]
    public void The_vacancy_penalty_weighs_the_empty_share_of_each_kind()
    {
        var t = Tuning.Default;
        var census = new Census { Households = 30, VacantHomes = 10, RetailJobs = 8, VacantRetailJobs = 8 };
        var penalty = GrowthPass.VacancyPenalty(census, t);
        // Housing's empty share is 10 vacant homes out of 30 + 10 = 40. All 8 retail jobs are
        // vacant, which gives the full weight, and office with no jobs gets none.
        Assert.Equal(t.VacancyWeight * 10 / 40, penalty[Zone.Housing.Index()], 9);
        Assert.Equal(t.VacancyWeight, penalty[Zone.Retail.Index()], 9);
        Assert.Equal(0, penalty[Zone.Office.Index()]);
    }

    // ---- road access ----

    [Fact]
    public void Zoning_drops_the_tiles_too_deep_for_any_lot_to_front_the_road()
    {
        var city = new City("test", 30, 24, 5);
        city.Apply(new RoadCmd(Enumerable.Range(0, 20).Select(x => new Tile(x, 10)).ToArray()));
        // deepest is the tallest housing lot shape, the farthest a lot can reach back from the
        // road.
        int deepest = city.Tuning.ShapesFor(Zone.Housing, Density.Single).Max(s => s.H);
        // The zone starts on row 11, next to the road on row 10, and runs deepest + 2 rows back.
        Assert.IsType<CommandAccepted>(city.Apply(new ZoneCmd(new Rect(4, 11, 2, deepest + 2), Zone.Housing)));

        // Row 10 + deepest, the last row a lot can reach, keeps its zone, and the row after it is
        // cleared.
        Assert.Equal((byte)Zone.Housing, city.Map.Zone[city.Map.Index(4, 10 + deepest)]);
        Assert.Equal(0, city.Map.Zone[city.Map.Index(4, 11 + deepest)]);
        // With no road at all, nothing is trimmed, and the tiles have no access.
        city.Apply(new ZoneCmd(new Rect(10, 16, 2, 2), Zone.Housing));
        city.RunStaleChecks();
        Assert.Equal((byte)Zone.Housing, city.Map.Zone[city.Map.Index(11, 17)]);
        Assert.Equal(RoadAccess.None, AccessAt(city, 11, 17));
        // (4, 11) faces the road, but no highway is laid, so the road doesn't lead out and the
        // tile is CutOff.
        Assert.Equal(RoadAccess.CutOff, AccessAt(city, 4, 11));
    }

    [Fact]
    public void A_shallow_lot_strands_the_zoned_tile_behind_it()
    {
        var city = new City("test", 12, 8, 5);
        Roads.LayRoad(city.Map, Enumerable.Range(0, 12).Select(x => new Tile(x, 1)).ToArray());
        for (int y = 2; y <= 3; y++)
        {
            int i = city.Map.Index(5, y);
            city.Map.Zone[i] = (byte)Zone.Housing;
            city.Map.Density[i] = (byte)Density.Single;
            city.Map.ZoneFacing[i] = (byte)Facing.North;
        }
        LotShape[] shapes = [new(1, 1, 1), new(1, 2, 1)];
        var shallow = new LotPlacement(5, 2, 1, 1, Facing.North);
        var deep = new LotPlacement(5, 2, 1, 2, Facing.North);

        Assert.True(RoadAccessPass.FacesRoad(city.Map, shallow));
        // The 1 × 1 lot fronts the road but leaves (5, 3) zoned with nothing that could reach the
        // road, while a depth-2 shape exists that would have covered it.
        Assert.True(RoadAccessPass.Strands(city.Map, Zone.Housing, Density.Single, shapes, shallow));
        // The 1 × 2 lot covers both tiles, so no tile is stranded.
        Assert.False(RoadAccessPass.Strands(city.Map, Zone.Housing, Density.Single, shapes, deep));
        // Without a shape deep enough to reach it, the tile behind had nothing to lose.
        Assert.False(RoadAccessPass.Strands(city.Map, Zone.Housing, Density.Single, [new(1, 1, 1)], shallow));
        // (5, 3) cannot front the road itself, which is why the shallow lot strands it.
        Assert.False(RoadAccessPass.FacesRoad(city.Map, new LotPlacement(5, 3, 1, 1, Facing.North)));
    }

    [Fact]
    public void A_lot_planted_by_growth_takes_its_access_and_a_new_road_out_reaches_it()
    {
        var city = new City("test", 30, 20, 5);
        city.Apply(new RoadCmd(Enumerable.Range(2, 20).Select(x => new Tile(x, 10)).ToArray()));
        var lot = Plant(city, Zone.Housing, 4, 11, 1, 1, Facing.North, HomeType.House);
        city.RunStaleChecks();
        Assert.Equal(RoadAccess.CutOff, AccessAt(city, lot.X, lot.Y));
        // HasAccess asks only whether the lot faces a road; the Reached or CutOff mark asks
        // whether that road leads out.
        Assert.True(RoadAccessPass.HasAccess(city.Map, lot));

        MapGen.Lay(city.Map, new ExportPoint(ExportKind.Highway, 0, 10, Facing.West, 1));
        // The highway at x 0 is joined to the road by tiles (1, 10) and (2, 10), after which the
        // same lot is Reached.
        city.Apply(new RoadCmd([new Tile(1, 10), new Tile(2, 10)]));
        city.RunStaleChecks();
        Assert.Equal(RoadAccess.Reached, AccessAt(city, lot.X, lot.Y));
    }
}
