using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateTor.Sim;

public static class TurnoverPass
{
	/// <summary>Each occupied shop, factory and office lot that isn't
	/// burning changes hands with its kind's chance per cycle; returns
	/// how many of each kind were vacated.</summary>
	public static (int Shops, int Factories, int Offices) Run(
		Map map, LotTable lots, Rng rng, Tuning t, Development development)
	{
		// With arrivals off, no lot changes hands and all three counts stay zero.
		if (!development.Arrivals) return (0, 0, 0);
		// A cycles setting of zero or less turns that kind's turnover off; 50 cycles gives a
		// chance of 0.02 per cycle.
		double shop = t.ShopTurnoverCycles > 0 ? 1.0 / t.ShopTurnoverCycles : 0;
		double factory = t.FactoryTurnoverCycles > 0 ? 1.0 / t.FactoryTurnoverCycles : 0;
		double office = t.OfficeTurnoverCycles > 0 ? 1.0 / t.OfficeTurnoverCycles : 0;
		int shops = 0, factories = 0, offices = 0;
		foreach (var lot in lots.All)
		{
			if (lot.Zone is not (Zone.Retail or Zone.Manufacturing or Zone.Office)) continue;
			if (LotTable.IsVacant(map, lot) || Fire.IsBurning(map, lot)) continue;
			double chance = lot.Zone == Zone.Retail ? shop : lot.Zone == Zone.Office ? office : factory;
			// With the chance at zero the check stops before the random draw, so no draw is taken
			// for a kind that is turned off.
			if (chance <= 0 || !rng.Chance(chance)) continue;
			// A new owner, a new tenant; whatever the old one did at the
			// end doesn't describe the new one.
			lot.Idle = 0;
			lot.Short = 0;
			lots.Vacate(map, lot, Vacated.ChangedHands);
			if (lot.Zone == Zone.Retail) shops++;
			else if (lot.Zone == Zone.Office) offices++;
			else factories++;
		}
		return (shops, factories, offices);
	}
}

public static class WaterPass
{
	/// <summary>What <see cref="Run"/> supplied.</summary>
	/// <param name="Capacity">What all the towers hold together.</param>
	/// <param name="Used">What the served lots drew from it.</param>
	/// <param name="Unserved">Lots with a draw that went dry.</param>
	public readonly record struct Result(int Capacity, long Used, int Unserved);

	public static bool IsTower(Building b) => b.Kind == BuildingKind.WaterTower;

	/// <summary>
	/// A breadth-first walk out of the towers' tiles. Each lot it
	/// reaches draws from one shared tank in the order reached; once a
	/// lot can't be served, every lot reached after it is dry too.
	/// </summary>
	public static Result Run(Map map, BuildingTable buildings, LotTable lots, Tuning t)
	{
		int cells = map.TileCount;
		if (!t.WaterRules)
		{
			// With water rules off, every tile counts as watered and the result is all zeros.
			for (int i = 0; i < cells; i++) map.Watered[i] = 1;
			return default;
		}
		var visited = new bool[cells];
		var watered = new bool[cells];
		// Every tile is marked visited as it is queued, so each enters the queue at most once and
		// the queue never needs more than the tile count.
		var queue = new int[cells];
		int head = 0, tail = 0, towers = 0;
		foreach (var b in buildings.All)
		{
			if (!IsTower(b)) continue;
			towers++;
			for (int y = b.Y; y < b.Y + b.H; y++)
				for (int x = b.X; x < b.X + b.W; x++)
				{
					int i = map.Index(x, y);
					// Tower tiles are watered outright and seed the walk; they draw nothing from
					// the tank.
					visited[i] = watered[i] = true;
					queue[tail++] = i;
				}
		}
		// Computed as long so many towers can't overflow int; 3 towers of 1000 hold 3000.
		long capacity = (long)towers * t.WaterTowerCapacity;
		long tank = capacity;
		bool cut = false;
		int unserved = 0;
		var flagged = new HashSet<ushort>();
		while (head < tail)
		{
			int i = queue[head++];
			int cx = i % map.Width, cy = i / map.Width;
			for (int d = 0; d < 4; d++)
			{
				int nx = cx + DistanceField.Dx[d], ny = cy + DistanceField.Dy[d];
				if (!map.InBounds(nx, ny)) continue;
				int n = map.Index(nx, ny);
				if (visited[n]) continue;
				visited[n] = true;
				queue[tail++] = n;
				// A tile with no lot is watered for free and the walk carries on through it.
				if (map.Lot[n] == 0) watered[n] = true;
				else
				{
					// A lot covering several tiles draws once, at the first tile reached; its
					// other tiles are still queued and walked through.
					if (!flagged.Add(map.Lot[n])) continue;
					var lot = lots.Get(map.Lot[n]);
					long need = Draw(map, lots, lot, t);
					// A zero draw is served until the cut, and never
					// counts as unserved.
					bool take = need == 0 ? !cut : !cut && need <= tank;
					if (take) tank -= need;
					else
					{
						cut = true;
						if (need != 0) unserved++;
					}
					// Every tile of the lot takes the lot's outcome, not only the tile the walk
					// reached.
					foreach (var c in lot.Tiles()) watered[map.Index(c.X, c.Y)] = take;
				}
			}
		}
		for (int i = 0; i < cells; i++) map.Watered[i] = watered[i] ? (byte)1 : (byte)0;
		// Capacity is capped to fit in int; Used is what the tank lost.
		return new Result((int)Math.Min(int.MaxValue, capacity), capacity - tank, unserved);
	}

	/// <summary>What a lot draws: per household at home, per tile of
	/// work by how built up it is. Lots on wells, unzoned lots, sites
	/// and vacant lots draw nothing.</summary>
	public static long Draw(Map map, LotTable lots, Lot lot, Tuning t)
	{
		int i = map.Index(lot.X, lot.Y);
		int built = map.Built[i];
		if (OnWells(map, lot) || lot.Zone is Zone.None or Zone.Site || map.Vacant[i] != 0) return 0;
		if (lot.Zone == Zone.Housing)
			return lots.HouseholdsOn(lot.Id).Count * (long)t.HomeWater;
		// Levels past the table's end use its last entry; with 4 entries, level 7 reads entry 3.
		// The table needs at least one entry, or Math.Clamp throws.
		return (long)lot.Area * t.JobTileWater[Math.Clamp(built, 0, t.JobTileWater.Length - 1)];
	}

	/// <summary>
	/// On the wells: an unbuilt lot, or housing built no further than
	/// the first level, needs no piped water.
	/// </summary>
	public static bool OnWells(Map map, Lot lot)
	{
		byte built = map.Built[map.Index(lot.X, lot.Y)];
		// && binds before ||, so a lot outside housing is on the wells only while unbuilt.
		return built == 0 || lot.Zone == Zone.Housing && built <= 1;
	}

	/// <summary>Whether the lot's anchor tile is watered.</summary>
	public static bool Watered(Map map, Lot lot) => map.Watered[map.Index(lot.X, lot.Y)] != 0;

	/// <summary>Dry for game purposes: water rules on, the lot not on
	/// the wells and not watered.</summary>
	public static bool Dry(Map map, Lot lot, Tuning t) =>
		t.WaterRules && !OnWells(map, lot) && !Watered(map, lot);

	/// <summary>
	/// What all lots draw together, and the part of it drawn by lots
	/// that are watered.
	/// </summary>
	public static (long Needed, long Covered) Load(Map map, LotTable lots, Tuning t)
	{
		long needed = 0, covered = 0;
		foreach (var lot in lots.All)
		{
			long draw = Draw(map, lots, lot, t);
			needed += draw;
			// Only the anchor tile decides whether a lot's draw counts as covered.
			if (Watered(map, lot)) covered += draw;
		}
		return (needed, covered);
	}

	/// <summary>What the towers among these buildings hold together.</summary>
	public static long Capacity(IEnumerable<Building> buildings, Tuning t) =>
		(long)buildings.Count(IsTower) * t.WaterTowerCapacity;
}
