using System;
using System.Collections.Generic;

namespace BrateTor.Sim;

// Station cover: every building of the asked kind projects its service along roads up to the given reach, scaled by
// its staffing. The strongest reading per road tile wins, and on a tie the shorter road run wins. A lot reads the best
// reading on its front roads. Cover thins in proportion to the people a building serves against the room it has.
//
// Resets Covered of every building of the kind and sets it to the head count that building serves.
public static class StationCover
{
    /// Cover per tile, parallel to Map.Lot: lot tiles read their lot's reading, road tiles their own, and other
    /// tiles the best of themselves and their neighbouring roads.
    public static double[] Compute(Map map, LotTable lots, BuildingTable buildings,
                                   Dictionary<ushort, int> staff, Func<Building, bool> isKind, int reach,
                                   Func<int, double> strength, Func<int, double> room)
    {
        int n = map.TileCount;
        var cover = new double[n];      // value of the winning reading per tile
        var by = new ushort[n];         // the building it came from
        var dist = new int[n];          // road hops to that building
        var served = new List<Building>();

        // One road flood per staffed building, reading strength by hop count scaled by staffing.
        var dist0 = new int[n];
        // Each flood enqueues a tile at most once, so n slots always suffice.
        var queue = new int[n];

        foreach (var b in buildings.All)
        {
            if (!isKind(b)) continue;
            b.Covered = 0;
            served.Add(b);
            // Staffing is staff over jobs, capped at 1: 3 staff for 4 jobs gives 0.75, and 6 for 4
            // gives 1. A building with no jobs counts as unstaffed rather than dividing by zero.
            double staffing = b.Jobs == 0 ? 0 : Math.Min(1.0, staff.GetValueOrDefault(b.Id) / (double)b.Jobs);

            // An unstaffed building stays in served with Covered reset, so it ends with zero
            // people and a fill of 1.
            if (staffing <= 0) continue;
            // -1 marks a tile as not yet reached in this building's flood.
            Array.Fill(dist0, -1);
            int head = 0, tail = 0;

            foreach (int s in Plants.SideRoads(map, b))
                if (dist0[s] < 0) { dist0[s] = 0; queue[tail++] = s; }

            while (head < tail)
            {
                int tile = queue[head++];
                double here = strength(dist0[tile]) * staffing;

                // The stronger reading wins; on a tie the shorter road run does.
                if (here > cover[tile] || (here == cover[tile] && here > 0 && dist0[tile] < dist[tile]))
                {
                    cover[tile] = here;
                    by[tile] = b.Id;
                    dist[tile] = dist0[tile];
                }

                // Tiles at the reach limit are still scored but never expanded.
                if (dist0[tile] >= reach) continue;
                int tx = tile % map.Width, ty = tile / map.Width;

                for (int d = 0; d < 8; d++)
                {
                    if (!Roads.Linked(map, tx, ty, d)) continue;
                    int next = map.Index(tx + Roads.Dx[d], ty + Roads.Dy[d]);

                    if (dist0[next] >= 0) continue;
                    dist0[next] = dist0[tile] + 1;
                    queue[tail++] = next;
                }
            }
        }

        // Each lot takes the best reading on its front roads, ties going to the shorter run, and counts its people
        // against the building that reading came from.
        var reading = new Dictionary<ushort, (double Value, ushort SeenFrom)>();
        var people = new Dictionary<ushort, int>();

        foreach (var lot in lots.All)
        {
            var best = (Value: 0.0, SeenFrom: (ushort)0);
            int bestHops = int.MaxValue;

            foreach (int tile in TrafficPass.FrontRoads(map, lot))
                if (cover[tile] > best.Value || (cover[tile] == best.Value && cover[tile] > 0 && dist[tile] < bestHops))
                    { best = (cover[tile], by[tile]); bestHops = dist[tile]; }

            if (best.SeenFrom == 0) continue;
            reading[lot.Id] = best;
            people[best.SeenFrom] = people.GetValueOrDefault(best.SeenFrom) + Police.PeopleOn(lots, lot);
        }

        // Covered is the head count each building serves; fill scales its readings down when its room falls short.
        var fill = new Dictionary<ushort, double>();

        foreach (var b in served)
        {
            b.Covered = people.GetValueOrDefault(b.Id);
            // Fill is room over people, capped at 1: room 50 for 200 people gives 0.25. No people
            // means nothing to thin, and avoids dividing by zero.
            fill[b.Id] = b.Covered == 0 ? 1.0 : Math.Min(1.0, room(b.Jobs) / b.Covered);
        }

        var fromRoad = new double[n];
        // Only tiles some building's reading won have an entry in fill; all others stay 0.
        for (int i = 0; i < n; i++) if (by[i] != 0) fromRoad[i] = cover[i] * fill[by[i]];

        // Off-lot tiles: a road reads its own value, any other tile the best of its own and its four road neighbours'.
        var agents = new double[n];

        for (int idx = 0; idx < n; idx++)
        {
            // Lot tiles are skipped here because the lot pass below sets them.
            if (map.Lot[idx] != 0) continue;
            double b = fromRoad[idx];

            if (Roads.IsRoad(map, idx)) { agents[idx] = b; continue; }

            int x = idx % map.Width, y = idx / map.Width;
            for (int d = 0; d < 4; d++)
            {
                int ax = x + DistanceField.Dx[d], ay = y + DistanceField.Dy[d];
                if (map.InBounds(ax, ay) && Roads.IsRoad(map, map.Index(ax, ay))) b = Math.Max(b, fromRoad[map.Index(ax, ay)]);
            }
            agents[idx] = b;
        }

        // Every tile of a lot reads the lot's reading, scaled by the fill of the building it came from.
        foreach (var lot in lots.All)
        {
            // A lot with no reading on its front roads gets 0 on every tile.
            double c = reading.TryGetValue(lot.Id, out var seen) ? seen.Value * fill[seen.SeenFrom] : 0;
            foreach (var t in lot.Tiles()) agents[map.Index(t.X, t.Y)] = c;
        }
        return agents;
    }
}
