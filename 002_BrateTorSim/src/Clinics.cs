namespace BrateTor.Sim;

/// <param name="HomeLots">Housing lots counted.</param>
/// <param name="Routed">Of those, how many have a clinic route.</param>
/// <param name="Residents">People on them.</param>
/// <param name="Served">Of those, how many are served.</param>
/// <param name="CostSum">Sum of the served routes' tile costs.</param>
/// <param name="Crowded">Of those, how many sit over their clinic's patient room.</param>
/// <param name="Rating">The town's health: route service weighted by residents, 0 to 1.</param>
public readonly record struct ClinicTotals(int HomeLots, int Routed, int Residents, int Served, long CostSum, int Crowded = 0, double Rating = 0);

public sealed class ClinicRoute : ServiceRoute
{
    /// <summary>
    /// Aliases over the base route's Target and TargetAt.
    /// </summary>
    public required ushort Clinic { get => Target; init => Target = value; }
    public required int ClinicAt { get => TargetAt; init => TargetAt = value; }
}

public sealed class ClinicRouteTable : RouteTable<ClinicRoute>
{
    public ClinicTotals Totals { get; private set; }

    /// <summary>
    /// Routes and totals are set together so Totals always describes the stored routes.
    /// </summary>
    internal void Replace(List<ClinicRoute> routes, ClinicTotals totals)
    {
        SetRoutes(routes);
        Totals = totals;
    }

    public void Restore(IEnumerable<ClinicRoute> routes, ClinicTotals totals)
    {
        RestoreRoutes(routes);
        Totals = totals;
    }
}

public static class Clinics
{
    public static bool IsClinic(Building b)
    {
        return b.Kind == BuildingKind.Clinic;
    }

    public static bool IsClinicSlot(BuildingTable buildings, int slot)
    {
        // Plant slot keys sit 65536 above the building id, so key 65540 names building 4.
        return JobSlot.IsPlant(slot)
            && buildings.TryGet((ushort)(JobSlot.Key(slot) - 65536), out Building b)
            && IsClinic(b);
    }

    /// <summary>A clinic's patient room: its staff × PatientsPerJob.</summary>
    public static int Room(int staff, Tuning t)
    {
        // Truncates toward zero: 3 staff × 2.5 gives 7 places.
        return (int)(staff * t.PatientsPerJob);
    }

    /// <summary>Everyone living on the home counts as a patient.</summary>
    public static int ResidentsOn(LotTable lots, ushort home)
    {
        int n = 0;
        foreach (Household h in lots.HouseholdsOn(home)) n += h.Residents;
        return n;
    }

    /// <summary>Staff on each clinic: the commuters at a plant whose job is a clinic.</summary>
    public static Dictionary<ushort, int> Staff(BuildingTable buildings, CommuterTable commuters)
        => Responders.Staff(buildings, commuters, IsClinic);

    public static Dictionary<ushort, int> Patients(LotTable lots, ClinicRouteTable routes)
    {
        var patients = new Dictionary<ushort, int>();
        foreach (ClinicRoute r in routes.All)
            patients[r.Clinic] = patients.GetValueOrDefault(r.Clinic) + ResidentsOn(lots, r.Home);
        return patients;
    }

    /// <summary>Clinic jobs still needed for the residents that outrun their clinics' rooms plus the
    /// residents no clinic reaches, less the clinic jobs among the arrivals. Zero while
    /// PatientsPerJob is off.</summary>
    public static int Short(
        LotTable lots,
        BuildingTable buildings,
        CommuterTable commuters,
        ClinicRouteTable routes,
        IEnumerable<Arrival> arrivals,
        Tuning t)
    {
        // With the setting off (zero or negative), this returns early and never divides by it
        // below.
        if (t.PatientsPerJob <= 0) return 0;

        Dictionary<ushort, int> staff = Staff(buildings, commuters);

        int missing = 0;
        // Overflow is counted per clinic, so spare places at one clinic don't absorb another's
        // excess.
        foreach ((ushort id, int n) in Patients(lots, routes))
            missing += Math.Max(0, n - Room(staff.GetValueOrDefault(id), t));
        // Every resident of a housing lot with no route counts as missing.
        foreach (Lot lot in lots.All)
            if (lot.Zone == Zone.Housing && routes.For(lot.Id) == null)
                missing += ResidentsOn(lots, lot.Id);
        if (missing == 0) return 0;

        int opening = 0;
        foreach (Arrival a in arrivals)
            foreach (int job in a.JobSlots)
                if (IsClinicSlot(buildings, job)) opening++;

        // 250 missing at 100 per job rounds up to 3 jobs. Less 1 arriving clinic job, that leaves
        // 2. The result is never negative.
        return Math.Max(0, (int)Math.Ceiling(missing / t.PatientsPerJob) - opening);
    }

    /// <summary>Share of the missing-clinic penalty a town bears: none below ClinicGraceStart,
    /// all of it from ClinicGraceFull.</summary>
    public static double Grace(int population, Tuning t)
    {
        // With Start 1000, Full 3000 and population 2000, this gives 0.5. When Full is not above
        // Start, it steps from 0 to 1 at Full.
        return t.ClinicGraceFull > t.ClinicGraceStart
            ? Math.Clamp((double)(population - t.ClinicGraceStart) / (t.ClinicGraceFull - t.ClinicGraceStart), 0, 1)
            : (population < t.ClinicGraceFull ? 0 : 1);
    }

    /// <summary>What missing health care costs a household of this level in happiness.</summary>
    public static double NoClinicTerm(Wealth level, double service, double grace, Tuning t)
    {
        // A fully served household (service 1) pays nothing. Every level but Low uses the mid
        // penalty.
        return -(level == Wealth.Low ? t.HappinessNoClinic : t.HappinessNoClinicMid) * grace * (1 - service);
    }
}
