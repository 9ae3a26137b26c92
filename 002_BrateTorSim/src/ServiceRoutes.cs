using System;
using System.Collections.Generic;

namespace BrateTor.Sim;

using static TrafficPass;

/// <summary>
/// The matching shared by every population that needs a route to a <see cref="ServiceRoute"/>.
/// What a target is comes in as a <see cref="ServiceKind{TRoute}"/>: where the targets are,
/// which are open, how much room each has, how many users a lot sends, and how far a trip may
/// go. The rest is the one algorithm.
/// </summary>
internal static class ServiceRoutes
{
  /// <summary>
  /// Match the lots to <paramref name="kind"/> and count what the routes serve. The routes
  /// come back sorted by home.
  /// </summary>
  public static (List<TRoute> Routes, ServiceCount Count) Run<TRoute>(
      Map map, LotTable lots, Network net, Search search, IReadOnlyList<TRoute> old,
      ServiceKind<TRoute> kind, Trips trips, Tuning t)
    where TRoute : ServiceRoute
  {
    // Match drains a copy of the room; kind.Room stays at full capacity so Settle rates each
    // target against all of its room, not against what was left.
    List<TRoute> mine = Match(map, lots, net, search, old, kind, new(kind.Room), t);
    mine.Sort((a, b) => a.Home.CompareTo(b.Home));
    return (mine, Settle(mine, r => kind.Users(r.Home), kind.Room, kind.CrowdedWeight, trips));
  }

  /// <summary>
  /// The match and the spillover, with no accounting. A lot keeps its old route while the
  /// route is current, its target open, no new search is needed and the target has room.
  /// The movers are matched nearest first: to a target with room, else to their old target
  /// if it is still within reach, else to any open target.
  /// </summary>
  public static List<TRoute> Match<TRoute>(
      Map map, LotTable lots, Network net, Search search, IEnumerable<TRoute> old,
      ServiceKind<TRoute> kind, Dictionary<int, int> room, Tuning t)
    where TRoute : ServiceRoute
  {
    // If old holds two routes for one home, the later one wins.
    Dictionary<ushort, TRoute> oldCourt = [];
    foreach (TRoute route in old) oldCourt[route.Home] = route;

    List<TRoute> kept = [];
    List<(Lot Lot, int Users, TRoute? Current)> movers = [];
    foreach (ushort key in net.Workers.Keys)
    {
      int users = kind.Users(key);
      // Lots sending no users get no route at all, not even their old one.
      if (users == 0) continue;
      Lot lot = lots.Get(key);
      TRoute? current = oldCourt.GetValueOrDefault(key);
      // An old route whose home or target no longer holds, or whose target has closed, is treated
      // as no route.
      if (current != null && (!kind.Current(current) || !kind.Open.Contains(current.Target)))
        current = null;
      bool moving = current == null || TrafficPass.NeedsSearch(
          map, net, lot, current, kind.TargetsAt, t);
      // A target missing from room counts as 0 room, so the lot moves rather than keep it.
      if (!moving && room.GetValueOrDefault(current!.Target) >= users)
      {
        room[current.Target] -= users;
        kept.Add(current);
        continue;
      }
      movers.Add((lot, users, current));
    }

    // Only when a switch margin is set; with nothing kept there is nobody to wake.
    if (kind.SwitchTiles is int switchTiles && kept.Count > 0)
      Wake(map, lots, net, search, kind, room, kept, movers, switchTiles);

    TRoute Place(Lot lot, TRoute? current, int target)
    {
      (int[] route, int cost) = search.Path(target);
      TRoute made = kind.Make(lot, target);
      made.Mode = net.Walker.Choose(map, net, lot, kind.TargetsAt, target,
          ref route, ref cost);
      made.Route = route;
      made.Cost = cost;
      // New placements stagger their first recheck by lot id, e.g. RerouteRecheck 4 and lot 10
      // give 2. Math.Max keeps a zero setting from dividing by zero. Rerouted lots start at 0.
      made.Waited = current == null ? lot.Id % Math.Max(1, t.RerouteRecheck) : 0;
      return made;
    }

    if (kind.Open.Count > 0)
    {
      // Costs run at 100 per tile, as the margin in Wake does; Reach 12 allows 1200.
      int reach = kind.Reach * 100;
      Dictionary<ushort, int> order = new(movers.Count);
      int[]? nearest = movers.Count > 0 ? ToNearest(map, net, kind, reach) : null;
      foreach ((Lot lot, _, _) in movers)
      {
        int best = int.MaxValue;
        int curb = TrafficPass.CurbCost(map, lot);
        foreach (int tile in TrafficPass.FrontRoads(map, lot))
        {
          // Skipping unreached roads keeps the sum below from overflowing int.MaxValue.
          if (nearest![tile] == int.MaxValue) continue;
          int cost = curb + TrafficPass.Enter(net.Cost, map, tile) + nearest[tile];
          if (cost <= reach) best = Math.Min(best, cost);
        }
        // Lots with no target in reach keep int.MaxValue and are matched last.
        order[lot.Id] = best;
      }
      // Ties go by lot id so the order, and thus who gets scarce room, is the same every run.
      movers.Sort((a, b) => order[a.Lot.Id] != order[b.Lot.Id]
          ? order[a.Lot.Id].CompareTo(order[b.Lot.Id])
          : a.Lot.Id.CompareTo(b.Lot.Id));

      foreach ((Lot lot, int users, TRoute? current) in movers)
      {
        search.Start(map, net, lot, kind.TargetsAt, reach);
        TRoute? placed = null;
        // First choice is the nearest open target with room for every user of the lot.
        if (search.Nearest(target => Serves(target, users, kind.Open, room)) is int free)
        {
          placed = Place(lot, current, free);
        }
        else
        {
          int[] path = [];
          int length = 0;
          bool listed = false;
          // Next, the old target, if the search reached it and its free-flow cost stays within
          // reach.
          if (current != null && search.Reach(current.Target))
          {
            (path, length) = search.Path(current.Target);
            listed = TrafficPass.FreeCost(map, net.Cost, path) <= reach;
          }
          if (listed)
          {
            current!.Mode = net.Walker.Choose(map, net, lot, kind.TargetsAt, current.Target,
                ref path, ref length);
            current.Route = path;
            current.Cost = length;
            current.Waited = 0;
            placed = current;
          }
          else if ((search.Nearest(target => Serves(target, 1, kind.Open, room))
                    ?? search.Nearest(target => kind.Open.Contains(target))) is int door)
          {
            placed = Place(lot, current, door);
          }
        }
        // No open target in reach: the lot goes without a route.
        if (placed == null) continue;
        room[placed.Target] -= users;
        kept.Add(placed);
      }
    }
    return kept;
  }

  /// <summary>
  /// Sets each route's service from the users on its target against the target's room, adds
  /// the users to the trips along the route, and sums served, crowded and cost.
  /// </summary>
  public static ServiceCount Settle<TRoute>(IReadOnlyList<TRoute> routes, Func<TRoute, int> usersOf,
      Dictionary<int, int> room, double crowdedWeight, Trips trips)
    where TRoute : ServiceRoute
  {
    // Service depends on everyone using a target, so users are totalled per target before any
    // route is rated.
    Dictionary<int, int> users = [];
    foreach (TRoute route in routes)
      users[route.Target] = users.GetValueOrDefault(route.Target) + usersOf(route);

    int served = 0;
    int crowded = 0;
    long costSum = 0;
    foreach (TRoute route in routes)
    {
      int count = usersOf(route);
      // A target missing from room rates as 0 room, giving 1 - crowdedWeight.
      route.Service = Service(users[route.Target], room.GetValueOrDefault(route.Target), crowdedWeight);
      served += count;
      if (route.Service < 1) crowded += count;
      // long, since users times cost summed over many routes can pass int range.
      costSum += (long)count * route.Cost;
      int[] load = trips.For(route.Mode);
      foreach (int tile in route.Route) load[tile] += count;
    }
    return new ServiceCount(served, crowded, costSum);
  }

  /// <summary>
  /// Sends kept lots back to matching when an open target with room can be reached from
  /// their front roads for less than their current cost by more than
  /// <paramref name="switchTiles"/> tiles.
  /// </summary>
  private static void Wake<TRoute>(Map map, LotTable lots, Network net, Search search,
      ServiceKind<TRoute> kind, Dictionary<int, int> room, List<TRoute> routes,
      List<(Lot Lot, int Users, TRoute? Current)> looking, int switchTiles)
    where TRoute : ServiceRoute
  {
    // Sorted so targets are tried, and lots woken, in the same order every run.
    SortedDictionary<int, List<int>> tilesOf = new();
    for (int tile = 0; tile < kind.TargetsAt.Length; tile++)
    {
      List<int>? here = kind.TargetsAt[tile];
      if (here == null) continue;
      foreach (int target in here)
      {
        // Only open targets with room left can draw a lot away.
        if (!kind.Open.Contains(target) || room.GetValueOrDefault(target) <= 0) continue;
        if (!tilesOf.TryGetValue(target, out List<int>? tiles)) tilesOf[target] = tiles = [];
        tiles.Add(tile);
      }
    }
    if (tilesOf.Count == 0) return;

    int reach = kind.Reach * 100;
    int margin = switchTiles * 100;
    HashSet<ushort> woken = [];
    foreach ((int target, List<int> tiles) in tilesOf)
    {
      // The search runs outward from the target's tiles, so the cost at a front road is the trip
      // from that road to the target.
      search.Start(map, net, tiles, kind.TargetsAt, reach, net.Cost, 0);
      while (search.Step(reach))
      {
      }
      foreach (TRoute route in routes)
      {
        // room[target] holds a key here, since only targets with room were listed. Room is not
        // spent while waking, so several lots may be woken toward one target.
        if (route.Target == target || woken.Contains(route.Home)
            || kind.Users(route.Home) > room[target])
          continue;
        Lot lot = lots.Get(route.Home);
        int entry = int.MaxValue;
        foreach (int front in TrafficPass.FrontRoads(map, lot))
          if (search.IsSettled(front)) entry = Math.Min(entry, search.CostAt(front));
        // The new trip must win by more than the margin, e.g. margin 300: entry 900 + curb 100 +
        // 300 = 1300 < 1500 wakes a route costing 1500.
        if (entry != int.MaxValue && entry + TrafficPass.CurbCost(map, lot) + margin < route.Cost)
          woken.Add(route.Home);
      }
    }
    if (woken.Count == 0) return;

    // A woken lot returns its room and joins the movers with its old route, so it can still fall
    // back to it.
    routes.RemoveAll(r =>
    {
      if (!woken.Contains(r.Home)) return false;
      int users = kind.Users(r.Home);
      room[r.Target] += users;
      looking.Add((lots.Get(r.Home), users, r));
      return true;
    });
  }

  /// <summary>Cost from every tile to the nearest tile with an open target, up to
  /// <paramref name="reach"/>; <see cref="int.MaxValue"/> beyond it.</summary>
  private static int[] ToNearest<TRoute>(Map map, Network net, ServiceKind<TRoute> kind, int reach)
    where TRoute : ServiceRoute
  {
    int[] cost = new int[map.TileCount];
    Array.Fill(cost, int.MaxValue);
    PriorityQueue<int, int> queue = new();
    for (int tile = 0; tile < kind.TargetsAt.Length; tile++)
    {
      List<int>? here = kind.TargetsAt[tile];
      if (here != null && here.Exists(kind.Open.Contains))
      {
        cost[tile] = 0;
        queue.Enqueue(tile, 0);
      }
    }

    while (queue.TryDequeue(out int tile, out int at))
    {
      // Stale queue entries whose cost has since dropped are skipped.
      if (at > cost[tile]) continue;
      int enter = TrafficPass.Enter(net.Cost, map, tile);
      int x = tile % map.Width;
      int y = tile / map.Width;
      for (int dir = 0; dir < 8; dir++)
      {
        if (!TrafficPass.Steps(map, x, y, dir, false)) continue;
        int next = map.Index(x + Roads.Dx[dir], y + Roads.Dy[dir]);
        int step = at + (Roads.IsDiagonal(dir) ? TrafficPass.DiagonalCost(enter) : enter);
        // Tiles beyond reach stay at int.MaxValue.
        if (step < cost[next] && step <= reach)
        {
          cost[next] = step;
          queue.Enqueue(next, step);
        }
      }
    }
    return cost;
  }

  /// <summary>1 while the users fit the room, less by the crowded share beyond it.</summary>
  public static double Service(int users, int room, double crowdedWeight) =>
      users <= room ? 1 : 1 - crowdedWeight * (users - room) / users;

  private static bool Serves(int target, int users, HashSet<int> open, Dictionary<int, int> room) =>
      open.Contains(target) && room.GetValueOrDefault(target) >= users;
}
