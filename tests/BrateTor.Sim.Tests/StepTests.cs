using Xunit;

namespace BrateTor.Sim.Tests;

/// <summary>Happiness and moving, clinics and civic staffing, as City.Step runs them cycle by
/// cycle: a row of homes on a road from the west border, and a coal plant at its east end.</summary>
public class StepTests
{
    /// <summary>No newcomers and no seekers, so only the households placed here live in town.</summary>
    static readonly Tuning Quiet = Tuning.Default with { ArrivalsPerTick = 0, HomePace = 0, HomePaceGrowth = 0 };

    static City Town(Tuning t, bool plant = true, int homes = 6)
    {
        var city = new City("test", 40, 24, 7, t);
        MapGen.Lay(city.Map, new ExportPoint(ExportKind.Highway, 0, 10, Facing.West, 1));
        city.Apply(new RoadCmd(Enumerable.Range(0, 40).Select(x => new Tile(x, 10)).ToArray()));
        if (plant) city.Apply(new PlaceCmd(BuildingKind.CoalPlant, 34, 6, Facing.South));
        for (int x = 2; x < 2 + homes; x++)
            city.Lots.MoveIn(city.Map, Home(city, x), 3, 1, t.HappinessStart);
        return city;
    }

    static Lot Home(City city, int x)
    {
        var lot = city.Lots.Plant(city.Map, Zone.Housing, new LotPlacement(x, 11, 1, 1, Facing.North), 0, Density.Single, HomeType.House);
        int i = city.Map.Index(x, 11);
        city.Map.Zone[i] = (byte)Zone.Housing;
        city.Map.Density[i] = (byte)Density.Single;
        return lot;
    }

    static Building Clinic(City city, int x)
    {
        var b = city.Buildings.Add(BuildingKind.Clinic, x, 7, 3, 3, Facing.South);
        for (int y = b.Y; y < b.Y + b.H; y++)
            for (int bx = b.X; bx < b.X + b.W; bx++)
                city.Map.Building[city.Map.Index(bx, y)] = b.Id;
        b.Jobs = city.Tuning.ClinicStartJobs;
        return b;
    }

    /// <summary>Steps through the next n cycle passes, which run on every CycleTicks-th tick from
    /// tick 0.</summary>
    static void Cycles(City city, int n)
    {
        while (n > 0)
        {
            if (city.Tick % Schedule.CycleTicks == 0) n--;
            city.Step();
        }
    }

    static IEnumerable<Household> Households(City city) => city.Lots.Households;

    [Fact]
    public void WorkingHouseholdsSettleNearTheirMood()
    {
        var city = Town(Quiet);
        Cycles(city, 3);

        Assert.Equal(6, Households(city).Count());
        var moods = HappinessPass.Moods(city.Map, city.Lots, city.Commuters, city.ShopRoutes,
            new(city.Census.Population), city.Tuning, city.SchoolRoutes, city.ClinicRoutes).ToList();
        // Each worker holds a plant job, and happiness has eased to within a point or two of the
        // mood's target.
        Assert.All(moods, m => Assert.Equal(0, m.Mood.Jobless));
        Assert.All(moods, m => Assert.InRange(m.Household.Happiness, m.Mood.Target - 2, m.Mood.Target + 2));
        Assert.Equal(default(Flow), city.FlowTotal);
    }

    [Fact]
    public void JoblessHouseholdsGrowUnhappyAndLeaveTown()
    {
        var city = Town(Quiet, plant: false, homes: 2);
        var lots = city.Lots.All.ToList();
        Cycles(city, 2);
        Assert.All(Households(city), h => Assert.True(h.Happiness < city.Tuning.UnhappyBelow));
        Assert.All(Households(city), h => Assert.True(h.JoblessCycles > 0));

        Cycles(city, city.Tuning.UnhappyCycles);
        Assert.Empty(Households(city));
        Assert.Equal(2, city.FlowTotal.Departures);
        Assert.All(lots, l => Assert.Equal(Vacated.NoJob, l.Vacated));
    }

    [Fact]
    public void SeekerWithAJobCountsAsHired()
    {
        var city = Town(Quiet, homes: 1);
        Households(city).Single().Seeker = true;
        Cycles(city, 1);

        Assert.False(Households(city).Single().Seeker);
        Assert.Equal(1, city.FlowTotal.SeekersHired);
    }

    [Fact]
    public void RebuiltHomeTakesBackItsJoblessHousehold()
    {
        var city = Town(Quiet, plant: false, homes: 1);
        var home = city.Lots.All.Single(l => l.Zone == Zone.Housing);
        var day = ArrivalPass.NewDay(city.Map, city.Lots, city.Buildings, city.Commuters, city.Arrivals, city.Rebuilds,
            city.ShopRoutes, 0, city.Rng, city.Tuning, city.Tick, []);
        ArrivalPass.Rebuild(day, home, Density.Single);

        // The household waits for the new house, then moves back in.
        Assert.Single(city.Arrivals);
        while (city.Arrivals.Count > 0 && city.Tick < 4 * city.Tuning.RebuildTicks) city.Step();
        Assert.Equal(home.Id, Households(city).Single().Lot);
    }

    [Fact]
    public void LongCommuteMovesHouseholdCloserToWork()
    {
        // With CommuteMax 40 the neutral commute is 20 tiles; the homes at x 2-4 are some 30 tiles
        // from the plant, and empty homes stand halfway, where the plant's smoke doesn't reach.
        var t = Quiet with { CommuteMax = 40 };
        var city = Town(t, homes: 3);
        for (int x = 18; x < 24; x++) Home(city, x);
        Cycles(city, 1);

        Assert.Equal(3, city.FlowTotal.Moves);
        Assert.All(Households(city), h => Assert.True(city.Lots.Get(h.Lot).X >= 18));
        Assert.All(Households(city), h => Assert.Equal(t.MoveSettleCycles, h.Settling));
    }

    [Fact]
    public void CommuteMovesWaitCommuteMoveWaitCycles()
    {
        var t = Quiet with { CommuteMax = 40, CommuteMoves = 1 };
        var city = Town(t, homes: 3);
        for (int x = 18; x < 24; x++) Home(city, x);
        Cycles(city, t.CommuteMoveWait);
        // One move at the first cycle, none in the cycles that wait.
        Assert.Equal(1, city.FlowTotal.Moves);
        Cycles(city, 1);
        Assert.Equal(2, city.FlowTotal.Moves);
    }

    [Fact]
    public void TurnoverLeavesAtMostTheMoveCap()
    {
        var t = Quiet with { TurnoverCycles = 1, TurnoverLeave = 1, MoveCapShare = 0, MoveCapMin = 2 };
        var city = Town(t);
        Cycles(city, 1);

        Assert.Equal(2, city.FlowTotal.TurnoverLeft);
        Assert.Equal(4, Households(city).Count());
        Assert.Equal(2, city.Lots.All.Count(l => l.Vacated == Vacated.MovedOn));
    }

    [Fact]
    public void HandAtHomeGoesBackToWorkOnlyWithWorkInReach()
    {
        // SecondReach is the neutral commute: 60 tiles at CommuteMax 120, 10 at CommuteMax 20.
        foreach (var (commuteMax, back) in new[] { (120, true), (20, false) })
        {
            var city = Town(Quiet with { CommuteMax = commuteMax }, homes: 0);
            city.Lots.MoveIn(city.Map, Home(city, 3), 3, 1, 60, Wealth.Low, atHome: 1);
            Cycles(city, 1);

            var h = Households(city).Single();
            Assert.Equal(back ? (2, 0) : (1, 1), ((int)h.Workers, (int)h.AtHome));
        }
    }

    [Fact]
    public void ClinicRoutesHomesAndStaffsToItsLoad()
    {
        // The clinic is the only work in town. 18 residents at 4 patients a job want 4.5 posts, 5
        // with CivicJobsRise; the clinic opens with ClinicStartJobs 2, so its 8 places are crowded
        // until it hires.
        var t = Quiet with { PatientsPerJob = 4 };
        var city = Town(t, plant: false);
        var clinic = Clinic(city, 20);
        Cycles(city, 1);

        var totals = city.ClinicRoutes.Totals;
        Assert.Equal((6, 6, 18, 18), (totals.HomeLots, totals.Routed, totals.Residents, totals.Crowded));
        Assert.InRange(totals.Rating, 0.1, 0.9);
        Assert.Equal(5, clinic.Jobs);
        Assert.Equal(city.ClinicRoutes.Totals.Rating, TownFacts.Of(city).Health);

        // The next traffic pass seats the new posts, and the clinic has room for everyone.
        Cycles(city, 2);
        Assert.Equal(0, city.ClinicRoutes.Totals.Crowded);
        Assert.Equal(1.0, city.ClinicRoutes.Totals.Rating);
    }

    [Fact]
    public void HomeWithoutClinicLosesMoodPastTheGrace()
    {
        var t = Quiet;
        var city = Town(t, homes: 1);
        Cycles(city, 1);
        double NoClinic(int population) => HappinessPass.Moods(city.Map, city.Lots, city.Commuters, city.ShopRoutes,
            new(population), t, city.SchoolRoutes, city.ClinicRoutes).Single().Mood.NoClinic;

        Assert.Equal(0, NoClinic(t.ClinicGraceStart));
        Assert.Equal(-t.HappinessNoClinic / 2, NoClinic((t.ClinicGraceStart + t.ClinicGraceFull) / 2), 6);
        Assert.Equal(-t.HappinessNoClinic, NoClinic(t.ClinicGraceFull));
        // Mid households mind it more.
        Assert.Equal(-t.HappinessNoClinicMid, Clinics.NoClinicTerm(Wealth.Mid, 0, 1, t));
    }

    [Fact]
    public void CivicPostsHoldBetweenRiseAndFall()
    {
        // 100 patients at 10 a job: 10 wanted, hired up to 11 (×1.1), kept up to 12 (×1.15).
        var t = Quiet with { PatientsPerJob = 10, ClinicJobs = 20 };
        var city = Town(t, homes: 0);
        var clinic = Clinic(city, 20);
        var home = Home(city, 21);
        for (int k = 0; k < 20; k++) city.Lots.MoveIn(city.Map, home, 5, 1);
        var routes = new ClinicRouteTable();
        routes.Restore([new ClinicRoute { Home = home.Id, HomeAt = city.Map.Index(21, 11), Clinic = clinic.Id, ClinicAt = city.Map.Index(20, 7) }], default);

        foreach (var (before, after) in new[] { (2, 11), (11, 11), (12, 12), (15, 12) })
        {
            clinic.Jobs = before;
            CivicServices.Staff(city.Lots, city.Buildings, city.SchoolRoutes, routes, t);
            Assert.Equal(after, clinic.Jobs);
        }
        // With nobody to treat, the clinic falls back to its start jobs.
        CivicServices.Staff(city.Lots, city.Buildings, city.SchoolRoutes, new ClinicRouteTable(), t);
        Assert.Equal(t.ClinicStartJobs, clinic.Jobs);
    }

    [Fact]
    public void NeutralCommuteCentresAtZero()
    {
        var t = Tuning.Default;
        int neutral = (int)(t.HappinessCommuteNeutral * t.CommuteMax * 100);
        var mood = new Mood(t.HappinessBase, 0, HappinessPass.CommuteTerm(neutral, t), 0, 0, 0);

        Assert.Equal(0, mood.Centred(t).Terms.Single(x => x.Item1 == MoodTerm.Commute).Item2, 9);
        Assert.Equal(HappinessPass.SecondReach(t) * 100, neutral, 9);
        // Past CommuteMax every commute costs the full HappinessCommute.
        Assert.Equal(-t.HappinessCommute, HappinessPass.CommuteTerm(t.CommuteMax * 300, t));
    }
}
