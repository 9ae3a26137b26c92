using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateTor.Sim;

using static TrafficPass;

/// <summary>
/// The walking bookkeeping for storefronts. Households are matched to open shops through
/// <see cref="ServiceRoutes"/>: low households to low shops, mid households to mid shops and,
/// where none took them, to low shops. A shop's room comes from its staff.
/// </summary>
public static class ShoppingPass
{
  /// <summary>One worked pass: rebuilds who shops where from the current world and
  /// replaces the table's routes and totals.</summary>
  internal static void Run(Map map, LotTable lots, Network net, Search search,
      IReadOnlyList<CommuteGroup> groups, ShopRouteTable table, Trips trips, Tuning t)
  {
    // Every shop gets a room entry, closed ones too, so only staff at shops are counted below.
    Dictionary<int, int> rooms = [];
    // Indexed by the shop level's byte value: targets[0] holds low shops, targets[1] mid shops.
    HashSet<int>[] targets = [[], []];
    foreach (int i in net.Shops)
    {
      rooms[i] = 0;
      Lot shop = lots.Get((ushort)i);
      if (IsOpen(map, shop)) targets[(byte)shop.Level].Add(i);
    }
    foreach (CommuteGroup group in groups)
      if (!group.AtPlant && rooms.ContainsKey(group.Job))
        rooms[group.Job] += group.Size;

    int homes = 0, people = 0;
    Dictionary<ushort, (int Low, int Mid)> counts = [];
    foreach (Lot lot in lots.All)
    {
      if (lot.Zone != Zone.Housing || lots.HouseholdsOn(lot.Id) is not { Count: > 0 } on)
        continue;
      homes++;
      people += on.Count;
      int mid = on.Count(h => h.Level == Wealth.Mid);
      // Every household that is not Mid counts as low.
      counts[lot.Id] = (on.Count - mid, mid);
    }

    Dictionary<int, int> full = rooms.ToDictionary(
        s => s.Key, s => Room(s.Value, t));
    // One room shared by all three matches: low households fill low shops first, and mid
    // households spilling down get what is left.
    Dictionary<int, int> room = new(full);

    int UsersAt(ushort home, Wealth level) =>
        counts.TryGetValue(home, out (int Low, int Mid) c) ? level == Wealth.Mid ? c.Mid : c.Low : 0;

    List<ShopRoute> MatchLevel(Wealth level, HashSet<int> open, Func<ushort, int> users)
    {
      ServiceKind<ShopRoute> kind = new()
      {
        TargetsAt = net.ShopsAt,
        Open = open,
        Room = full,
        Users = users,
        Reach = t.ShopReach,
        CrowdedWeight = t.ShopCrowdedWeight,
        Current = route => Current(map, lots, route),
        Make = (lot, shop) => new ShopRoute
        {
          Home = lot.Id,
          HomeAt = map.Index(lot.X, lot.Y),
          Shop = (ushort)shop,
          ShopAt = TrafficPass.TopLeft(map, lots, (ushort)shop),
          Level = level,
        },
      };
      // Every match is offered the table's routes of its level, so mid routes kept at low shops
      // come back through the spillover match.
      return ServiceRoutes.Match(map, lots, net, search,
          table.All.Where(r => r.Level == level), kind, room, t);
    }

    List<ShopRoute> routes = [];
    routes.AddRange(MatchLevel(Wealth.Low, targets[0], home => UsersAt(home, Wealth.Low)));
    List<ShopRoute> midUp = MatchLevel(Wealth.Mid, targets[1], home => UsersAt(home, Wealth.Mid));
    routes.AddRange(midUp);
    HashSet<ushort> shopsUp = midUp.Select(r => r.Home).ToHashSet();
    // Mid homes already placed at a mid shop send no users here, so they are skipped.
    List<ShopRoute> midDown = MatchLevel(Wealth.Mid, targets[0],
        home => shopsUp.Contains(home) ? 0 : UsersAt(home, Wealth.Mid));
    routes.AddRange(midDown);
    // A home can hold a low route and a mid route; level breaks the tie.
    routes.Sort((a, b) => a.Home != b.Home ? a.Home.CompareTo(b.Home) : a.Level.CompareTo(b.Level));

    ServiceCount settled = ServiceRoutes.Settle(
        routes, r => UsersAt(r.Home, r.Level), full, t.ShopCrowdedWeight, trips);
    // Homes with any route count once.
    int served = routes.Select(r => r.Home).Distinct().Count();
    int midDownUsers = midDown.Sum(r => UsersAt(r.Home, Wealth.Mid));
    table.Replace(routes, new ShoppingTotals(homes, served, people,
        settled.Served, settled.CostSum, settled.Crowded, midDownUsers));
  }

  /// <summary>
  /// Whether the route's shop is now below the route's level.
  /// </summary>
  public static bool ShopsDown(LotTable lots, ShopRoute route) =>
      lots.TryGet(route.Shop, out Lot shop) && (byte)shop.Level < (byte)route.Level;

  /// <summary>
  /// Households of the route's level on the route's home lot.
  /// </summary>
  public static int Users(LotTable lots, ShopRoute route)
  {
    int mid = 0;
    if (lots.HouseholdsOn(route.Home) is { } on)
      foreach (Household house in on)
        if (house.Level == route.Level) mid++;
    return mid;
  }

  /// <summary>
  /// Demand over capacity, with the shops' crowded weight.
  /// </summary>
  public static double Service(int customers, int room, Tuning t) =>
      ServiceRoutes.Service(customers, room, t.ShopCrowdedWeight);

  /// <summary>
  /// Built and not vacant at the shop's tile.
  /// </summary>
  public static bool IsOpen(Map map, Lot shop)
  {
    int index = map.Index(shop.X, shop.Y);
    return map.Built[index] >= 1 && map.Vacant[index] == 0;
  }

  /// <summary>
  /// Counts short and idle cycles for every retail lot and vacates the shops that stayed
  /// idle for <c>ShopCloseCycles</c>: no road, no staff, or too few customers. Returns how
  /// many closed.
  /// </summary>
  public static int CloseIdle(Map map, LotTable lots, CommuterTable commuters,
      ShopRouteTable table, Tuning t)
  {
    Dictionary<ushort, int> backlog = Customers(lots, table);
    Dictionary<ushort, int> staff = Staff(commuters);
    int down = 0;
    foreach (Lot lot in lots.All)
    {
      if (lot.Zone != Zone.Retail) continue;
      if (LotTable.IsVacant(map, lot))
      {
        // A vacant lot starts over from zero if it reopens.
        lot.Idle = 0;
        lot.Short = 0;
        continue;
      }

      bool road = map.RoadAccess[map.Index(lot.X, lot.Y)] != 0;
      int hired = staff.GetValueOrDefault(lot.Id);
      int room = Room(hired, t);
      int customers = backlog.GetValueOrDefault(lot.Id);

      // Short counts consecutive cycles with more customers than room while the shop still has
      // unfilled jobs.
      lot.Short = customers > room && hired < Sectors.LotJobs(map, lot, t) ? lot.Short + 1 : 0;
      // Without staff and customers a shop is idle; customers with no staff still count as busy.
      bool busy = road && customers >= room * t.ShopMinCustomers && (room != 0 || customers != 0);
      lot.Idle = busy ? 0 : lot.Idle + 1;
      if (lot.Idle < t.ShopCloseCycles) continue;

      // The reason goes in order: no road first, then no staff, else too few customers.
      lot.Idle = 0;
      lots.Vacate(map, lot,
          !road ? Vacated.NoRoad : hired == 0 ? Vacated.NoStaff : Vacated.FewCustomers);
      down++;
    }
    return down;
  }

  /// <summary>
  /// Shop jobs still missing: customers beyond the shops' room plus households without a
  /// shop, turned into jobs, less the shop slots the arrivals already bring.
  /// </summary>
  public static int Short(LotTable lots, CommuterTable commuters,
      ShopRouteTable routes, IEnumerable<Arrival> arrivals, Tuning t)
  {
    // With no customers per job there is no room and no job count to derive.
    if (t.CustomersPerJob <= 0) return 0;
    int unserved = Over(lots, commuters, routes, t).Values.Sum();
    foreach (Lot lot in lots.All)
    {
      if (lot.Zone != Zone.Housing) continue;
      // Each household with no route for its own level counts as one unserved customer.
      foreach (Household house in lots.HouseholdsOn(lot.Id) ?? [])
        if (routes.For(lot.Id, house.Level) == null) unserved++;
    }
    if (unserved == 0) return 0;

    int coming = 0;
    foreach (Arrival arrival in arrivals)
      foreach (int slot in arrival.JobSlots)
        if (IsShopSlot(lots, slot)) coming++;
    // E.g. 25 unserved at 10 per job makes 3 jobs; one shop slot arriving leaves 2.
    return Math.Max(0, (int)Math.Ceiling(unserved / t.CustomersPerJob) - coming);
  }

  /// <summary>
  /// How far each shop is over its staff-derived room; shops within it are left out.
  /// </summary>
  public static Dictionary<ushort, int> Over(LotTable lots, CommuterTable commuters,
      ShopRouteTable routes, Tuning t)
  {
    Dictionary<ushort, int> staff = Staff(commuters);
    Dictionary<ushort, int> over = [];
    foreach ((ushort shop, int count) in Customers(lots, routes))
    {
      int unserved = count - Room(staff.GetValueOrDefault(shop), t);
      if (unserved > 0) over[shop] = unserved;
    }
    return over;
  }

  public static bool IsShopSlot(LotTable lots, int slot)
  {
    int lot = JobSlot.Key(slot);
    // A key above ushort range cannot name a lot.
    return lot <= ushort.MaxValue && lots.TryGet((ushort)lot, out Lot shop) && shop.Zone == Zone.Retail;
  }

  /// <summary>
  /// Truncates, e.g. 3 staff at 2.5 customers each give room 7.
  /// </summary>
  public static int Room(int staff, Tuning t) => (int)(staff * t.CustomersPerJob);

  /// <summary>Customers each shop pulls, summed over its routes.</summary>
  public static Dictionary<ushort, int> Customers(
      LotTable lots, ShopRouteTable table)
  {
    Dictionary<ushort, int> customers = [];
    foreach (ShopRoute route in table.All)
      customers[route.Shop] = customers.GetValueOrDefault(route.Shop) + Users(lots, route);
    return customers;
  }

  /// <summary>Staff per job lot, from every group not working at a plant.</summary>
  public static Dictionary<ushort, int> Staff(CommuterTable commuters)
  {
    Dictionary<ushort, int> staff = [];
    foreach (CommuteGroup group in commuters.All)
      if (!group.AtPlant)
        staff[group.Job] = staff.GetValueOrDefault(group.Job) + group.Size;
    return staff;
  }

  /// <summary>Staff working on lots of <paramref name="zone"/>.</summary>
  public static int StaffOf(LotTable lots, CommuterTable commuters, Zone zone = Zone.Retail)
  {
    int staff = 0;
    foreach (CommuteGroup group in commuters.All)
      if (!group.AtPlant && lots.TryGet(group.Job, out Lot shop) && shop.Zone == zone)
        staff += group.Size;
    return staff;
  }

  /// <summary>
  /// A route holds only while its home is still housing and its shop still retail at the tiles
  /// recorded on it.
  /// </summary>
  private static bool Current(Map map, LotTable lots, ShopRoute route) =>
      IsLot(map, lots, route.Home, route.HomeAt, Zone.Housing)
      && IsLot(map, lots, route.Shop, route.ShopAt, Zone.Retail);
}
