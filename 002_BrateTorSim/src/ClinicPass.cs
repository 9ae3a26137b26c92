/*
 * Rebuilds each housing lot's clinic route and the clinic totals. Clinic capacity comes from the
 * staff the commute groups send to each clinic, and demand comes from the residents of each
 * occupied housing lot. Both are wrapped in a ServiceKind, which ServiceRoutes.Run uses to rebuild
 * routes from the table's existing ones. The resulting routes and counts then replace the table's
 * contents.
 */
namespace BrateTor.Sim;

// ===========================================================================
// The pass that rebuilds health access. Who lives where comes straight from
// the households pass, and each clinic's room comes from the staff the
// commute pass sends to it.
// ===========================================================================
public static class ClinicPass
{
    internal static void Run(Map map, LotTable lots, BuildingTable buildings, TrafficPass.Network net,
        TrafficPass.Search search, IReadOnlyList<CommuteGroup> groups, ClinicRouteTable table,
        TrafficPass.Trips trips, Tuning t)
    {
        // who works at each standing clinic, straight off the commute pass
        var staffBy = new Dictionary<int, int>();
        // Seeding every clinic at zero means unstaffed clinics still get a Room entry, and the
        // ContainsKey check drops groups whose job is not a standing clinic.
        foreach (var c in net.Clinics) staffBy[c] = 0;
        foreach (var group in groups)
            if (group.AtPlant && staffBy.ContainsKey(group.Job))
                staffBy[group.Job] += group.Size;

        var residents = new Dictionary<ushort, int>();
        int homes = 0, population = 0;
        foreach (var lot in lots.All)
        {
            if (lot.Zone != Zone.Housing) continue;
            int here = Clinics.ResidentsOn(lots, lot.Id);
            // Empty housing lots never enter residents, so Users reports zero for them through
            // GetValueOrDefault.
            if (here <= 0) continue;
            residents[lot.Id] = here;
            homes++;
            population += here;
        }

        var kind = new ServiceKind<ClinicRoute>
        {
            TargetsAt = net.ClinicsAt,
            Open = new HashSet<int>(net.Clinics),
            Room = staffBy.ToDictionary(s => s.Key, s => Clinics.Room(s.Value, t)),
            Users = home => residents.GetValueOrDefault(home),
            Reach = t.ClinicReach,
            CrowdedWeight = t.ClinicCrowdedWeight,
            SwitchTiles = t.ClinicSwitchTiles,
            Current = route => TrafficPass.IsLot(map, lots, route.Home, route.HomeAt, Zone.Housing)
                               && buildings.TryGet(route.Clinic, out var clinic) && Clinics.IsClinic(clinic)
                               && map.Index(clinic.X, clinic.Y) == route.ClinicAt,
            Make = (lot, clinic) =>
            {
                var building = buildings.Get((ushort)clinic);
                return new ClinicRoute
                {
                    Home = lot.Id, HomeAt = map.Index(lot.X, lot.Y),
                    Clinic = building.Id, ClinicAt = map.Index(building.X, building.Y),
                };
            },
        };

        var (routes, served) = ServiceRoutes.Run(map, lots, net, search, table.All, kind, trips, t);

        double weighted = 0.0;
        foreach (var route in routes) weighted += route.Service * residents[route.Home];
        // The mean is weighted by residents. For example, homes of 3 and 1 residents with service
        // 1.0 and 0.5 give 3.5 / 4 = 0.875. With no population, the mean is 0 rather than a
        // division by zero.
        double mean = population == 0 ? 0.0 : weighted / population;

        table.Replace(routes, new ClinicTotals(homes, routes.Count, population, served.Served, served.CostSum,
            served.Crowded, mean));
    }
}
