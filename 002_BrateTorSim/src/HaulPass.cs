using System.Linq;

namespace BrateTor.Sim;

/// Haul distance: how far a delivery travels over the road network to reach each tile.
public static class HaulPass
{
	/// Distance in tiles for every tile, or null where no start reaches it.
	/// Costs are kept x100, the scale of `TrafficPass.CostTable`.
	public static int?[] Tiles(Map map, BuildingTable buildings, Tuning tuning)
	{
		// Costs are x100; (Dist + 50) / 100 rounds half up, so 249 gives 2 tiles and 250 gives 3.
		var t = Search(map, Starts(map, buildings, tuning), tuning);
		return Enumerable.Range(0, map.TileCount).Select(t.Tiles).ToArray();
	}

	internal readonly record struct Tree(long[] Dist, int[] Toward, Dictionary<int, DepotWay> Depots)
	{
		public bool Reaches(int i) => Dist[i] != long.MaxValue;
		public int? Tiles(int i) => Reaches(i) ? (int)((Dist[i] + 50) / 100) : null;
		public int[] RouteFrom(int i)
		{
			var r = new List<int>();
			// Start tiles keep Toward at -1 unless a cheaper route reaches them, so the walk ends
			// at the start that served the tile.
			for (int v = i; v >= 0; v = Toward[v]) r.Add(v);
			return r.ToArray();
		}
	}

	/// The starting cost per tile, the depots that keep their own start, and every tile that starts.
	internal readonly record struct Start(long[] Cost, Dictionary<int, DepotWay> Depots, HashSet<int> Ends);

	internal static Start Starts(Map map, BuildingTable buildings, Tuning tuning)
	{
		var dep = Depots.Seeds(map, buildings, Depots.Ways(map, buildings, tuning));
		var d = new long[map.TileCount];
		Array.Fill(d, long.MaxValue);
		var end = new HashSet<int>();
		foreach (var p in map.ExportPoints)
		{
			if (!p.IsRoad) continue;
			int i = map.Index(p.X, p.Y);
			// A crossing export point starts already carrying CrossingHaul tiles; other export
			// points start at 0.
			long c = p.Kind == ExportKind.Crossing ? tuning.CrossingHaul * 100L : 0;
			// Min keeps the cheaper start when several export points or a depot share a tile.
			d[i] = Math.Min(d[i], c);
			end.Add(i);
		}
		foreach (var (i, g) in dep)
		{
			d[i] = Math.Min(d[i], g.Cost);
			end.Add(i);
		}

		/// A depot whose tile already starts cheaper from an export point does not keep its own start.
		foreach (int i in dep.Keys.ToList())
			if (dep[i].Cost > d[i]) dep.Remove(i);
		return new(d, dep, end);
	}

	/// Dijkstra over road links from every starting tile at once.
	internal static Tree Search(Map map, Start starts, Tuning tuning)
	{
		var dist = new long[map.TileCount];
		var toward = new int[map.TileCount];
		Array.Fill(dist, long.MaxValue);
		Array.Fill(toward, -1);

		var q = new PriorityQueue<int, (long Key, int Tie)>();
		// Priority ties break on tile index, so equal costs pop in the same order on every run.
		foreach (int v in starts.Ends.Order())
		{
			dist[v] = starts.Cost[v];
			q.Enqueue(v, (dist[v], v));
		}

		int[] c = TrafficPass.CostTable(tuning);
		while (q.TryDequeue(out int cell, out var key))
		{
			// A tile lowered after it was queued leaves its older entry behind, and that entry is
			// skipped here.
			if (key.Key != dist[cell]) continue;
			// The step cost comes from the tile being left, so every link out of it costs the
			// same.
			int o = TrafficPass.Enter(c, map, cell);
			int x = cell % map.Width, y = cell / map.Width;
			for (int d = 0; d < 8; d++)
			{
				if (!Roads.Linked(map, x, y, d)) continue;
				int nx = map.Index(x + Roads.Dx[d], y + Roads.Dy[d]);
				long nd = key.Key + (Roads.IsDiagonal(d) ? TrafficPass.DiagonalCost(o) : o);
				if (nd >= dist[nx]) continue;
				dist[nx] = nd;
				toward[nx] = cell;
				q.Enqueue(nx, (nd, nx));
			}
		}
		return new(dist, toward, starts.Depots);
	}
}
