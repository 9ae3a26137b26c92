using BrateTor.Sim;

namespace BrateTor.Sim;

// The corridors trains TRAVEL along as runs, in place of the rail-chain polylines.
// A corridor could carry hundreds of chains each with its own polyline and many
// dots, so ten thousand trains read as one solid band; merging them into a few runs
// gives every train a long line of its own. Joined corridors don't share chains
// lengthwise, yet they're the same corridor, so nose-to-tail ones are sewn into a
// single run, through exactly as many platform tiles as the two ends need.
public static class TrainRuns
{
    // The runs, freight and passenger sharing one track. Built afresh on demand:
    // a run is a fixed list of rail cells, so any change to the network rebuilds it.
    public static List<TrainRun> Of(City city)
    {
        var map = city.Map;

        // one run per chain, sharing its cells and holding its travellers, later merged with others
        var given = new Dictionary<(int, int), (int[] cells, int travellers)>();

        // Each passenger train, wherever its line runs: it keeps its own trainset (size),
        // hauls just the passengers still riding it, and vanishes when the last of them
        // steps off.
        foreach (CommuteGroup group in city.Commuters.All)
        {
            var rail = group.Train?.Rail;
            if (rail is not {Length: > 1}) continue;
            // Either direction of one chain gives the same ends key, so it is counted once. The
            // cells kept are the first ones seen.
            var cells = rail[0] <= rail[^1] ? rail : [.. rail.Reverse()];
            var ends = (cells[0], cells[^1]);
            given[ends] = given.TryGetValue(ends, out var g)
                ? (g.cells, g.travellers + group.Size)
                : (cells, group.Size);
        }

        var runs = Merge(map, city.Buildings, given.Values.OrderBy(r => r.cells[0]).ThenBy(r => r.cells[^1]));

        // Plus the freight trains still standing in a depot waiting for their load,
        // or running out to the source for it and back (each on its own rails).
        var freightRuns = new SortedDictionary<(int depot, int end), (int[] rail, int shipped)>();
        foreach (FreightRoute route in city.Freight.All)
        {
            if (route.Depot == 0 || route.Rail is not {Length: > 1} || route.Shipped <= 0) continue;
            var key = (route.DepotAt.GetValueOrDefault(), route.Rail[^1]);
            freightRuns[key] = freightRuns.TryGetValue(key, out var g)
                ? (g.rail, g.shipped + route.Shipped)
                : (route.Rail, route.Shipped);
        }
        // Freight is added after Merge, so it is never absorbed or joined.
        foreach (var (rail, shipped) in freightRuns.Values) runs.Add(new TrainRun(rail, shipped, true));
        return runs;
    }

    // Sew given chains together where their ends meet: same platform tiles at an end,
    // facing opposite ways, no road across the rails at the join. The whole built is
    // walked afresh rather than patched, since corridors join over many turns
    // sometimes but not others, while the criteria above are all there is.
    // An island can't be reached by a track.
    public static List<TrainRun> Merge(Map map, BuildingTable buildings,
        IEnumerable<(int[] cells, int travellers)> given)
    {
        var runs = given.ToList();

        // A station strip is a track piece in its own right, the platform alongside
        // each.
        var platformOf = new Dictionary<int, Tile[]>();
        foreach (Building b in buildings.All) if (Stations.IsStation(b))
        {
            var station = Stations.Platform(b);
            // Every tile of one station points at the same array, so Joined can tell two ends
            // share a station by comparing references. A tile listed by two stations keeps the
            // later one.
            foreach (Tile tile in station) platformOf[map.Index(tile.X, tile.Y)] = station;
        }

        // ends sew together, corridors drawn into the corridor they already sit along
        // are swallowed by it, and lines of two or more rails going the same way
        // between the same two places gather into one: the bundle that never fits a
        // track is left as too many lines, not as a train drawn where it will never
        // fit. Longest sewn first, so the corridor is the run itself and the ends
        // extend it.
        bool changed = true;
        while (changed)
        {
            changed = false;
            // Sorting longest first means the i < j check only ever tests a shorter run inside a
            // longer or equal one.
            runs.Sort((p, q) => q.cells.Length.CompareTo(p.cells.Length));
            // Each pass stops after one change and starts over, because removals shift indices and
            // the sort order changes.
            for (int i = 0; i < runs.Count && !changed; i++)
            for (int j = i + 1; j < runs.Count && !changed; j++)
                if (Contains(runs[i].cells, runs[j].cells))
                {
                    runs[i] = (runs[i].cells, runs[i].travellers + runs[j].travellers);
                    runs.RemoveAt(j);
                    changed = true;
                }
            for (int i = 0; i < runs.Count && !changed; i++)
            for (int j = 0; j < runs.Count && !changed; j++)
                if (i != j && Joined(map, platformOf, runs[i].cells, runs[j].cells) is {} joined)
                {
                    var travellers = runs[i].travellers + runs[j].travellers;
                    // The higher index is removed first so the lower one still points at the right
                    // run.
                    runs.RemoveAt(System.Math.Max(i, j));
                    runs.RemoveAt(System.Math.Min(i, j));
                    runs.Add((joined, travellers));
                    changed = true;
                }
        }
        // Ordering by the smaller end makes the result the same for the same network.
        return runs.OrderBy(r => System.Math.Min(r.cells[0], r.cells[^1]))
            .Select(r => new TrainRun(r.cells, r.travellers, false)).ToList();
    }

    // One corridor lying inside another in order, backwards allowed: reversed or cut
    // back, it's still the same lines, and a rider on it is shorter than the ride down
    // the length of the corridor his line is on.
    static bool Contains(int[] along, int[] part)
    {
        // Only the first place where part's first cell appears is tried. For along [5,6,7,8] and
        // part [7,6], the start is 2 and the backward step matches.
        int start = Array.IndexOf(along, part[0]);
        return start >= 0
            && (Matches(step: 1) || Matches(step: -1));
        bool Matches(int step)
        {
            for (int i = 0; i < part.Length; i++)
            {
                int k = start + step * i;
                if (k < 0 || k >= along.Length || along[k] != part[i]) return false;
            }
            return true;
        }
    }

    // Two corridors sewn end to end into one, through whatever platform tiles the join
    // needs, or null when they don't join at all.
    static int[] Joined(Map map, Dictionary<int, Tile[]> platformOf, int[] p, int[] q)
    {
        foreach (var a in new[] {p, p.Reverse().ToArray()})
            foreach (var b in new[] {q, q.Reverse().ToArray()})
            {
                // same station, end to end, or through platform tiles between the two
                if (platformOf.TryGetValue(a[^1], out var stationOfA) && platformOf.TryGetValue(b[0], out var stationOfB) && stationOfB == stationOfA)
                {
                    var station = Array.ConvertAll(stationOfA, t => map.Index(t.X, t.Y));
                    int from = Array.IndexOf(station, a[^1]), to = Array.IndexOf(station, b[0]);
                    var between = new List<int>();
                    // Collects the platform tiles strictly between the two ends, stepping either
                    // way. For example, from 1 to 4 adds station[2] and station[3].
                    for (int i = from; i != to; i += System.Math.Sign(to - from))
                        if (i != from) between.Add(station[i]);
                    // When both ends sit on the same tile, b drops its first cell so that tile
                    // appears once.
                    var sewn = a.Concat(between).Concat(from == to ? b[1..] : b).ToArray();
                    if (Passable(map, sewn)) return sewn;
                    continue;
                }
            }
        return null;
    }

    // Sewing is an artefact of how many chains a corridor is made of: cut an
    // island off between the two ends and the doubling back remains, though no
    // train can go around it.
    static bool Passable(Map map, int[] path)
    {
        if (path.Distinct().Count() != path.Length) return false; // doubling back
        int heading = -1;
        for (int i = 1; i < path.Length; i++)
        {
            int x = path[i - 1] % map.Width, y = path[i - 1] / map.Width;
            int dx = path[i] % map.Width - x, dy = path[i] / map.Width - y;
            // Steps must reach one of the eight neighbours. A row wrap such as x = Width-1 to x =
            // 0 gives |dx| > 1 and fails here.
            if (System.Math.Abs(dx) > 1 || System.Math.Abs(dy) > 1 || dx == 0 && dy == 0) return false;
            int step = Roads.Direction(dx, dy);
            if (!Rails.Linked(map, x, y, step)) return false;
            // The opposite of the last heading is the side the train entered from, so Passes
            // judges the turn from entry to exit. The -1 start skips this check on the first step.
            if (heading >= 0 && !Rails.Passes((heading + 4) % 8, step)) return false;
            heading = step;
        }
        return true;
    }
}
