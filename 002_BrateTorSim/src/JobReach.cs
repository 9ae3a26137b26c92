/*
 * Builds per-tile job maps for low and mid wealth: open job counts on job tiles and road distance
 * in tiles to the nearest open job. Of discounts low jobs by the share jobless residents would
 * take, marks job tiles, then runs one Search per level from the jobs' road tiles plus train
 * seeds; Spread turns the x100 costs into whole tiles.
 */
namespace BrateTor.Sim;

public sealed class JobReach
{
	/// Two rows, one per worker wealth: open job counts on job tiles, and travel
	/// distance in tiles from the nearest open job along the roads.
	public const ushort Far = ushort.MaxValue;

	readonly ushort[][] _open;
	readonly ushort[][] _near;

	JobReach(ushort[] lowOpen, ushort[] midOpen,
		ushort[] lowNear, ushort[] midNear)
	{
		_open = [lowOpen, midOpen];
		_near = [lowNear, midNear];
	}

	public ushort[] Open(Wealth level) => _open[level == Wealth.Mid ? 1 : 0];
	public ushort[] Near(Wealth level) => _near[level == Wealth.Mid ? 1 : 0];

	public static bool Shows(Map map, int i) => Roads.IsRoad(map, i);

	public static JobReach Of(City city)
		=> Of(city.Map, city.Lots, city.Buildings, city.Commuters, city.Arrivals, city.Tuning,
			city.Development.Arrivals);

	public static readonly JobReach None = new([], [], [], []);

	public static JobReach Of(Map map, LotTable lots, BuildingTable buildings, CommuterTable commuters,
		List<Arrival> arrivals, Tuning t, bool arrive = true)
	{
		int n = map.TileCount;
		var jobs = TrafficPass.OpenJobs(map, lots, commuters, arrivals, t, buildings);
		int low = 0, mid = 0;
		foreach (var (key, beds) in jobs)
			if (beds > 0) { if (JobSlot.Level(key) == Wealth.Mid) mid += beds; else low += beds; }
		// Share of low jobs left after jobless residents: 10 jobs and 4 jobless give 0.6, and more
		// jobless than jobs clamps to 0; mid jobs are not discounted.
		double lowTrue = low == 0 ? 0 : Math.Clamp((double)(low - ArrivalPass.Jobless(lots, commuters)) / low, 0, 1);
		double midTrue = mid == 0 ? 0 : 1;

		var far = new JobReach(new ushort[n], new ushort[n], Fill(n), Fill(n));
		// Without arrivals every open count stays 0 and every distance stays Far.
		if (!arrive) return far;
		var costs = TrafficPass.CostTable(t);
		var rail = TrafficPass.RidesOf(map, lots, buildings, t);
		var seeds = new List<TrafficPass.Trains.Seed>();
		foreach (var level in new[] {Wealth.Low, Wealth.Mid})
		{
			double competitors = level == Wealth.Mid ? midTrue : lowTrue;
			var target = far.Open(level);
			var key = new List<int>();
			seeds.Clear();
			foreach (var (jobKey, beds) in jobs.OrderBy(j => j.Key))
			{
				// The epsilon keeps float error from rounding up: 5 beds at 0.6 give 3 open jobs.
				int open = (int)Math.Ceiling(beds * competitors - 1e-9);
				if (beds <= 0 || JobSlot.Level(jobKey) != level || open <= 0) continue;
				int slot = JobSlot.Key(jobKey);
				// Counts add across jobs sharing a tile and saturate at Far.
				foreach (int tile in JobTiles(map, lots, buildings, slot)) target[tile] = (ushort)Math.Min(Far, target[tile] + open);
				key.AddRange(TrafficPass.JobRoads(map, lots, buildings, slot));
				int limit = t.CommuteMax * 100;
				rail?.SeedsFor(slot, level, limit, costs, seeds);
			}
			// A level with no job roads keeps every distance at Far.
			if (key.Count == 0) continue;
			var dist = Search(map, key, seeds, costs, t.CommuteMax * 100);
			Spread(map, dist, far.Near(level));
		}
		return far;
	}

	/// Dijkstra from every start tile at once, with train seeds entering at their own cost.
	/// Each tile has a driven half below `n` and a walked half above it.
	internal static int[] Search(Map map, IEnumerable<int> starts,
		List<TrafficPass.Trains.Seed> seeds, int[] costs, int limit)
	{
		int n = map.TileCount;
		// State v < n is a tile reached by car and n + v the same tile reached on foot from a
		// train seed; walked states come only from seeds and are never expanded.
		var dist = new int[2 * n];
		var counted = new int[2 * n];
		Array.Fill(dist, int.MaxValue);
		var done = new bool[2 * n];
		var queue = new PriorityQueue<int, long>();

		void Push(int v, int key, int cost)
		{
			if (cost > limit || done[v] || key >= dist[v]) return;
			dist[v] = key;
			// dist is the priority key, counted the cost checked against limit and returned; they
			// differ only when a seed's Key and Counted differ.
			counted[v] = cost;
			// Packing key and index into one long breaks ties by lower state index.
			queue.Enqueue(v, (long)key * (2 * n) + v);
		}

		foreach (int start in starts)
		{
			int car = TrafficPass.Enter(costs, map, start);
			Push(start, car, car);
		}
		foreach (var s in seeds)
			Push(s.Walked ? n + s.Tile : s.Tile, s.Key, s.Counted);

		while (queue.TryDequeue(out int v, out long key))
		{
			if (done[v]) continue;
			done[v] = true;
			if (v >= n) continue;
			int x = v % map.Width, y = v / map.Width;
			for (int d = 0; d < 8; d++)
			{
				if (!Roads.Linked(map, x, y, d)) continue;
				int w = map.Index(x + Roads.Dx[d], y + Roads.Dy[d]);
				int turn = TrafficPass.Enter(costs, map, w);
				int step = Roads.IsDiagonal(d) ? TrafficPass.DiagonalCost(turn) : turn;
				Push(w, dist[v] + step, counted[v] + step);
			}
		}
		var result = new int[n];
		for (int v = 0; v < n; v++)
			result[v] = dist[v] == int.MaxValue && dist[n + v] == int.MaxValue
				? int.MaxValue
				: dist[n + v] < dist[v] ? counted[n + v] : counted[v];
		return result;
	}

	static void Spread(Map map, int[] dist, ushort[] near)
	{
		int n = map.TileCount;
		for (int v = 0; v < n; v++)
			if (Shows(map, v) && dist[v] != int.MaxValue)
				near[v] = (ushort)Math.Min(Far - 1, (dist[v] + 50) / 100);
	}

	static IEnumerable<int> JobTiles(Map map, LotTable lots, BuildingTable buildings, int key)
	{
		if (JobSlot.IsPlant(key))
		{
			// Plant keys carry the building id offset by 65536; the footprint is clipped to the
			// map.
			var b = buildings.Get((ushort)(key - 65536));
			for (int y = b.Y; y < b.Y + b.H; y++)
				for (int x = b.X; x < b.X + b.W; x++)
					if (map.InBounds(x, y)) yield return map.Index(x, y);
		}
		else
		{
			foreach (var tile in lots.Get((ushort)key).Tiles()) yield return map.Index(tile.X, tile.Y);
		}
	}

	static ushort[] Fill(int n)
	{
		var a = new ushort[n];
		Array.Fill(a, Far);
		return a;
	}
}
