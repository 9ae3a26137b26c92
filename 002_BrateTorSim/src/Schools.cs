using System.Text.Json.Serialization;

namespace BrateTor.Sim;

/// <param name="HomeLots">Housing lots counted.</param>
/// <param name="Routed">Of those, how many have a school route.</param>
/// <param name="Students">Children on them.</param>
/// <param name="Served">Of those, how many are served.</param>
/// <param name="CostSum">Sum of the served routes' tile costs.</param>
/// <param name="Crowded">Of those, how many sit over their school's student room.</param>
public readonly record struct SchoolTotals(int HomeLots, int Routed, int Students, int Served, long CostSum, int Crowded = 0)
{
    /// <summary>Mean route length in tiles over the served homes.</summary>
    [JsonIgnore]
    public double MeanTiles => Served == 0 ? 0 : (double)CostSum / Served / 100d;
}

public sealed class SchoolRoute : ServiceRoute
{
    /// <summary>
    /// Aliases over the base route's Target and TargetAt.
    /// </summary>
    public required ushort School { get => Target; init => Target = value; }
    public required int SchoolAt { get => TargetAt; init => TargetAt = value; }
}

public sealed class SchoolRouteTable : RouteTable<SchoolRoute>
{
    public SchoolTotals Totals { get; private set; }

    /// <summary>
    /// Routes and totals are set together so Totals always describes the stored routes.
    /// </summary>
    internal void Replace(List<SchoolRoute> routes, SchoolTotals totals)
    {
        SetRoutes(routes);
        Totals = totals;
    }

    public void Restore(IEnumerable<SchoolRoute> routes, SchoolTotals totals)
    {
        RestoreRoutes(routes);
        Totals = totals;
    }
}

public static class Schools
{
    public static bool IsSchool(Building b)
    {
        return b.Kind == BuildingKind.School;
    }

    public static bool IsSchoolSlot(BuildingTable buildings, int slot)
    {
        // Plant slot keys sit 65536 above the building id, so key 65540 names building 4.
        return JobSlot.IsPlant(slot)
            && buildings.TryGet((ushort)(JobSlot.Key(slot) - 65536), out Building b)
            && IsSchool(b);
    }

    /// <summary>A school's student room: its staff × StudentsPerJob.</summary>
    public static int Room(int staff, Tuning t)
    {
        // Truncates toward zero: 7 staff × 2.5 gives 17 seats.
        return (int)(staff * t.StudentsPerJob);
    }

    public static int StudentsOn(LotTable lots, ushort home)
    {
        int n = 0;
        foreach (Household h in lots.HouseholdsOn(home)) n += h.Students;
        return n;
    }

    /// <summary>Staff on each school: the commuters at a plant whose job is a school.</summary>
    public static Dictionary<ushort, int> Staff(BuildingTable buildings, CommuterTable commuters)
    {
        var staff = new Dictionary<ushort, int>();
        foreach (CommuteGroup g in commuters.All)
            if (g.AtPlant && buildings.TryGet(g.Job, out Building b) && IsSchool(b))
                staff[g.Job] = staff.GetValueOrDefault(g.Job) + g.Size;
        return staff;
    }

    public static Dictionary<ushort, int> Students(LotTable lots, SchoolRouteTable routes)
    {
        var students = new Dictionary<ushort, int>();
        foreach (SchoolRoute r in routes.All)
            students[r.School] = students.GetValueOrDefault(r.School) + StudentsOn(lots, r.Home);
        return students;
    }

    /// <summary>School jobs still needed for the students that outrun their schools' rooms plus the
    /// students no school reaches, less the school jobs among the arrivals. Zero while
    /// StudentsPerJob is off.</summary>
    public static int Short(
        LotTable lots,
        BuildingTable buildings,
        CommuterTable commuters,
        SchoolRouteTable routes,
        IEnumerable<Arrival> arrivals,
        Tuning t)
    {
        // With the setting off (zero or negative), this returns early and never divides by it
        // below.
        if (t.StudentsPerJob <= 0) return 0;

        Dictionary<ushort, int> staff = Staff(buildings, commuters);

        int missing = 0;
        // Overflow is counted per school, so spare seats at one school don't absorb another's
        // excess.
        foreach ((ushort id, int n) in Students(lots, routes))
            missing += Math.Max(0, n - Room(staff.GetValueOrDefault(id), t));
        // Every student on a housing lot with no route counts as missing.
        foreach (Lot lot in lots.All)
            if (lot.Zone == Zone.Housing && routes.For(lot.Id) == null)
                missing += StudentsOn(lots, lot.Id);
        if (missing == 0) return 0;

        int opening = 0;
        foreach (Arrival a in arrivals)
            foreach (int job in a.JobSlots)
                if (IsSchoolSlot(buildings, job)) opening++;

        // 25 missing at 10 per job rounds up to 3 jobs. Less 1 arriving school job, that leaves 2.
        // The result is never negative.
        return Math.Max(0, (int)Math.Ceiling(missing / t.StudentsPerJob) - opening);
    }

    /// <summary>Share of the missing-school penalty a town bears: none below SchoolGraceStart,
    /// all of it from SchoolGraceFull.</summary>
    public static double Grace(int population, Tuning t)
    {
        // With Start 1000, Full 3000 and population 2000, this gives 0.5. When Full is not above
        // Start, it steps from 0 to 1 at Full.
        return t.SchoolGraceFull > t.SchoolGraceStart
            ? Math.Clamp((double)(population - t.SchoolGraceStart) / (t.SchoolGraceFull - t.SchoolGraceStart), 0, 1)
            : (population < t.SchoolGraceFull ? 0 : 1);
    }

    /// <summary>What missing schooling costs a household of this level in happiness.</summary>
    public static double NoSchoolTerm(Wealth level, double service, double grace, Tuning t)
    {
        // A fully served household (service 1) pays nothing. Every level but Low uses the mid
        // penalty.
        return -(level == Wealth.Low ? t.HappinessNoSchool : t.HappinessNoSchoolMid) * grace * (1 - service);
    }

    /// <summary>Educate the routed, then move up the households that can whose held low-share job
    /// is a mid one.</summary>
    public static int Educate(
        LotTable lots,
        CommuterTable commuters,
        SchoolRouteTable routes,
        Rng rng,
        Tuning t)
    {
        foreach (SchoolRoute r in routes.All)
        {
            // Full service adds 2 education per call and partial service adds 1.
            int lesson = r.Service >= 1 ? 2 : r.Service > 0 ? 1 : 0;
            if (lesson == 0) continue;
            foreach (Household h in lots.HouseholdsOn(r.Home))
            {
                // Skipping households already at full means the ceiling is rolled only on the call
                // that first reaches full.
                if (h.Students == 0 || h.Education >= t.EducationFull) continue;

                h.Education = Math.Min(t.EducationFull, h.Education + lesson);
                if (h.Education >= t.EducationFull && h.Level == Wealth.Low)
                    h.Ceiling = rng.Chance(t.SchoolMidShare) ? Wealth.Mid : Wealth.Low;
            }
        }

        int promoted = 0;
        ILookup<ushort, CommuteGroup>? jobsOf = null;
        foreach (Lot lot in lots.All)
        {
            if (lot.Zone != Zone.Housing) continue;

            IReadOnlyList<Household> brood = lots.HouseholdsOn(lot.Id);
            if (!brood.Any(h => h.CanMoveUp)) continue;

            // Built at most once, and only if some housing lot has a household that can move up.
            jobsOf ??= commuters.All.ToLookup(g => g.Home);
            (HeldJob? low, HeldJob? mid)[] holds = ArrivalPass.ShareJobs(brood, jobsOf[lot.Id]);
            for (int i = 0; i < brood.Count; i++)
            {
                // holds lines up with brood by index.
                if (brood[i].CanMoveUp && holds[i].low is { Level: Wealth.Mid })
                {
                    brood[i].Level = Wealth.Mid;
                    brood[i].MovedUp = true;
                    promoted++;
                }
            }
        }
        return promoted;
    }
}
