/*
 * Connects each complete depot to its cheapest rail export point. Ways gathers the platform tiles
 * of whole depots and runs one reused Search outward from each rail export point. For each depot
 * it keeps the lowest cost found. Seeds then gives every road tile beside a depot the cheapest of
 * those ways.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateTor.Sim;

/// <summary>Rail depots: every whole depot is joined to its cheapest rail export point by a search over the track from
/// each export inward. The cost is the crossing haul for crossings, plus the depot haul, plus the rail haul for the
/// track distance covered. Sorted by building id.</summary>
public static class Depots
{
    /// <summary>
    /// A search state is a tile times eight heading slots, and it counts as unvisited until it is
    /// stamped with the current generation.
    /// </summary>
    sealed class Search(Map map)
    {
        private const int Slots = 8;

        private readonly int[] _dist = new int[map.TileCount * Slots];
        private readonly int[] _pred = new int[map.TileCount * Slots];
        private readonly int[] _stamp = new int[map.TileCount * Slots];
        private readonly bool[] _done = new bool[map.TileCount * Slots];
        private readonly PriorityQueue<int, long> _queue = new();
        private int _gen;

        private int[] Path(int s)
        {
            // Path walks predecessors back to the start and drops the repeated tile that a
            // platform turn leaves, so the path runs from the depot out to the export.
            List<int> way = [];
            for (int p = s; p >= 0; p = _pred[p])
                if (way.Count == 0 || way[^1] != p / Slots) way.Add(p / Slots);
            return [.. way];
        }

        private static int Heading(Facing into) => into switch
        {
            Facing.North => 0, Facing.East => 2, Facing.South => 4, _ => 6,
        };

        public IEnumerable<(int depotTile, int tiles, int[] path)> From(ExportPoint point, Func<int, bool> wanted)
        {
            // Raising the generation resets every state left by the previous search without
            // clearing the arrays.
            _gen++;
            _queue.Clear();
            HashSet<int> found = [];
            int n = map.TileCount * Slots;
            int start = map.Index(point.X, point.Y);
            // The start state has distance zero and predecessor -1, and that -1 is where Path
            // stops.
            Relax(start * Slots + Heading(point.In), 0, -1);
            while (_queue.TryDequeue(out int s, out _))
            {
                // A state may be queued several times at falling distances, and only its first,
                // cheapest pop is expanded.
                if (_done[s]) continue;
                _done[s] = true;
                int t = s / Slots, slot = s % Slots;
                // Each depot tile is yielded once, at its smallest distance.
                if (wanted(t) && found.Add(t)) yield return (t, _dist[s], Path(s));
                // On a platform the train may turn back, so the reversed slot on the same tile is
                // offered at no extra cost.
                if (Stations.IsPlatform(map, t)) Relax(t * Slots + (slot + 4) % Slots, _dist[s], s);
                int x = t % map.Width, y = t / map.Width, incoming = (slot + 4) % Slots;
                for (int h = 0; h < Slots; h++)
                {
                    if (!Rails.Linked(map, x, y, h) || !Rails.Passes(incoming, h)) continue;
                    int u = map.Index(x + Roads.Dx[h], y + Roads.Dy[h]);
                    // A straight step costs 100, so distances are tile counts in hundredths.
                    int cost = Roads.IsDiagonal(h) ? TrafficPass.DiagonalCost(100) : 100;
                    Relax(u * Slots + h, _dist[s] + cost, s);
                }
            }

            void Relax(int s, int d, int from)
            {
                if (_stamp[s] != _gen) { _stamp[s] = _gen; _done[s] = false; }
                else if (_done[s] || d >= _dist[s]) return;
                _dist[s] = d; _pred[s] = from;
                // With n states the priority d*n+s is unique, so for n 800, distance 200 at state
                // 13 gives 160013.
                _queue.Enqueue(s, (long)d * n + s);   // smaller index first on ties
            }
        }
    }

    public static List<DepotWay> Ways(Map map, BuildingTable? buildings, Tuning t)
    {
        List<DepotWay> found = [];
        List<ExportPoint> points = [.. map.ExportPoints.Where(p => p.IsRail)];
        if (buildings == null || points.Count == 0) return found;
        Dictionary<int, Building> wanted = [];
        foreach (var b in buildings.All)
            if (Stations.IsDepot(b) && Stations.Whole(map, b))
                foreach (var tile in Stations.Platform(b)) wanted[map.Index(tile.X, tile.Y)] = b;
        if (wanted.Count == 0) return found;
        SortedDictionary<ushort, DepotWay> best = [];
        Search search = new(map);
        foreach (var point in points)
        {
            long stub = point.Kind == ExportKind.Crossing ? t.CrossingHaul * 100L : 0;
            foreach (var (tile, tiles, way) in search.From(point, wanted.ContainsKey))
            {
                Building b = wanted[tile];
                // For example, DepotHaul 2.5 adds 250, and RailHaul 0.5 over distance 300 adds
                // 150, each rounded half up.
                long cost = stub + (long)(t.DepotHaul * 100.0 + 0.5) + (long)(t.RailHaul * tiles + 0.5);
                // On equal cost the earlier export point is kept, and keying by id keeps the
                // result sorted.
                if (!best.TryGetValue(b.Id, out DepotWay have) || cost < have.Cost)
                    best[b.Id] = new DepotWay(b.Id, map.Index(b.X, b.Y), point, way, cost);
            }
        }
        found.AddRange(best.Values);
        return found;
    }

    /// <summary>The cheapest way out for each road tile beside some depot.</summary>
    public static Dictionary<int, DepotWay> Seeds(Map map, BuildingTable? buildings, IEnumerable<DepotWay> ways)
    {
        Dictionary<int, DepotWay> seeds = [];
        if (buildings == null) return seeds;
        foreach (DepotWay w in ways)
        {
            if (!buildings.TryGet(w.Depot, out var b)) continue;
            foreach (var tile in Plants.SideRoads(map, b))
                if (!seeds.TryGetValue(tile, out DepotWay have) || w.Cost < have.Cost) seeds[tile] = w;
        }
        return seeds;
    }
}
