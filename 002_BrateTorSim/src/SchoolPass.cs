/*
 * Sends each housing lot's pupils to schools: it counts the commute groups working at each school,
 * turns that into room, gathers pupils per housing lot and hands both to the shared matcher, whose
 * routes and tally replace the school route table.
 */
namespace BrateTor.Sim;

/// <summary>Routes school children from their homes to the schools with room,
/// through the shared service routing (<see cref="ServiceRoutes"/>).</summary>
public static class SchoolPass
{
  internal static void Run(Map map, LotTable lots, BuildingTable buildings,
    TrafficPass.Network net, TrafficPass.Search search,
    IReadOnlyList<CommuteGroup> groups, SchoolRouteTable table,
    TrafficPass.Trips trips, Tuning t)
  {
    // Every school starts at zero, so unstaffed schools still get room; groups whose job is no
    // school are skipped.
    var fill = new Dictionary<int, int>();
    foreach (int school in net.Schools) fill[school] = 0;
    foreach (CommuteGroup g in groups)
      if (g.AtPlant && fill.ContainsKey(g.Job)) fill[g.Job] += g.Size;

    var students = new Dictionary<ushort, int>();
    int homes = 0, pupils = 0;
    foreach (Lot lot in lots.All)
    {
      if (lot.Zone != Zone.Housing) continue;
      int n = Schools.StudentsOn(lots, lot.Id);
      if (n <= 0) continue;
      students[lot.Id] = n;
      homes++;
      pupils += n;
    }

    // An old route stays current only while its home is still housing at the same tile and its
    // school still stands at the recorded tile.
    var kind = new ServiceKind<SchoolRoute>
    {
      TargetsAt = net.SchoolsAt,
      Open      = new HashSet<int>(net.Schools),
      Room      = fill.ToDictionary(s => s.Key, s => Schools.Room(s.Value, t)),
      Users     = home => students.GetValueOrDefault(home),
      Reach     = t.SchoolReach,
      CrowdedWeight = t.SchoolCrowdedWeight,
      SwitchTiles = t.SchoolSwitchTiles,
      Current   = route => TrafficPass.IsLot(map, lots, route.Home, route.HomeAt, Zone.Housing)
                          && buildings.TryGet(route.School, out Building b)
                          && Schools.IsSchool(b)
                          && map.Index(b.X, b.Y) == route.SchoolAt,
      Make      = (lot, school) =>
      {
        Building b = buildings.Get((ushort)school);
        return new SchoolRoute
        {
          Home = lot.Id, HomeAt = map.Index(lot.X, lot.Y),
          School = b.Id, SchoolAt = map.Index(b.X, b.Y)
        };
      }
    };

    var (fresh, paid) = ServiceRoutes.Run(map, lots, net, search, table.All, kind, trips, t);
    // Homes and pupils count every housing lot with students, including ones left unrouted.
    table.Replace(fresh, new SchoolTotals(homes, fresh.Count, pupils, paid.Served, paid.CostSum,
      paid.Crowded));
  }
}
