/*
 * Decides whether a tile can take new residents and, if not, why. Outlook sends a tile with a lot
 * to OfLot and bare land to OfLand, and each returns the first failing check in a fixed order. Any
 * path that could admit arrivals ends in Arrivals, where Appeal's score, turned into a commute
 * distance by Reach, decides between the hopeful outlook and TooPoor.
 */
using static BrateTor.Sim.DesirabilityPass;

namespace BrateTor.Sim;

/// <summary>
/// Far tests a tile against the far set, while FarHome is true for every lot once All is set; None
/// sets All and has empty sets, so its Far is false everywhere.
/// </summary>
public sealed class HomeLand
{
	readonly HashSet<int> _far;

	readonly HashSet<ushort> _farHomes;

	internal HomeLand(int homes, int tiles, int farTiles, int otherTiles, int? farCommute, HashSet<int> far,
		HashSet<ushort> farHomes, int secondJobless, int secondPastReach, bool all = false)
	{
		_farHomes = farHomes;
		OtherTiles = otherTiles;
		Homes = homes;
		Tiles = tiles;
		FarTiles = farTiles;
		FarCommute = farCommute;
		_far = far;
		SecondJobless = secondJobless;
		SecondPastReach = secondPastReach;
		All = all;
	}

	public bool All { get; }
	public int Homes { get; }
	public int Tiles { get; }
	public int FarTiles { get; }
	public int OtherTiles { get; }
	public int? FarCommute { get; }
	public int SecondJobless { get; }
	public int SecondPastReach { get; }
	public bool Far(int i) => _far.Contains(i);
	public bool FarHome(ushort lot) => All || _farHomes.Contains(lot);
	public static readonly HomeLand None = new(0, 0, 0, 0, null, [], [], 0, 0, true);
}

/// What attracting an arrival to this tile amounts to.
/// Cost is `BuildCost`, flat.
public readonly record struct HomeAppeal(double Base, double Desirability, double Tax, double Cost)
{
	public double Total => Base + Desirability - Tax - Cost;

	/// Tiles a job seeker will travel from here, `CommuteMax` at the top.
	public int? Reach(Tuning t)
	{
		// At or below GrowThreshold there is no reach; above it reach grows with the square root
		// of the excess and is truncated, so with CommuteWeight 1 and CommuteMax 20 an excess of
		// 0.25 gives 10 tiles, and any excess of 1 or more gives 20.
		double excess = Total - t.GrowThreshold;
		if (excess <= 0) return null;
		return t.CommuteWeight <= 0
			? t.CommuteMax
			: (int)Math.Min(t.CommuteMax, Math.Sqrt(excess / t.CommuteWeight) * t.CommuteMax);
	}
}

/// Why a tile can or cannot take new residents.
public static class HomeView
{
	public static HomeAppeal Appeal(Map map, LotTable lots, int i, HomeOutlook outlook, int taxRate, Tuning t, Wealth level = Wealth.Low)
	{
		// Only bare land carries SearchBuildCost; a tile with a lot adds no cost, and a tax rate
		// below TaxNeutral makes Tax negative, raising Total.
		double built = map.Lot[i] == 0 ? t.SearchBuildCost : 0;
		double desirability = level == Wealth.Mid ? t.MidDesirability : 1;
		return new HomeAppeal(t.SearchBase,
			desirability * Term(At(map, i, level), t),
			t.TaxSensitivity * (taxRate - t.TaxNeutral),
			built);
	}

	public static bool Jobless(IReadOnlyList<Household> households, LotCommute commute)
	{
		var (low, mid) = ArrivalPass.WithoutWork(households, commute.Low, commute.Mid);return low + mid > 0;
	}

	public static bool LongJobless(IReadOnlyList<Household> households, LotCommute commute, Tuning t)
	{
		var jobless = ArrivalPass.Unemployed(households, commute.Low, commute.Mid);
		for (int n = 0; n < households.Count; n++)
			if (jobless[n] && households[n].Unhappy * 2 >= t.UnhappyCycles) return true;
		return false;
	}

	public static HomeOutlook Outlook(Map map, LotTable lots, int i, LotCommute commute, int tick,
		int taxRate, Development development, Tuning t, HomeLand? homes = null)
	{
		HomeOutlook o;
		ushort l = map.Lot[i];
		o = l != 0 ? OfLot(map, lots, lots.Get(l), i, commute, tick, taxRate, development, t) : OfLand(map, lots, i, taxRate, development, t);
		// Only OpenLand and Vacant become TooFar, and only when a HomeLand is passed that marks
		// the tile far; HasRoom and every failure pass through.
		return o is HomeOutlook.OpenLand or HomeOutlook.Vacant && homes != null && homes.Far(i)
			? HomeOutlook.TooFar : o;
	}

	static HomeOutlook OfLand(Map map, LotTable lots, int i, int taxRate, Development development, Tuning t)
	{
		if (map.RoadAccess[i] == 0) return HomeOutlook.NoRoad;
		if (map.Settle[i] != 0) return HomeOutlook.Settling;
		if (!GrowthPass.LandSuits(map, i, t)) return HomeOutlook.TooPoorLand;
		if (!GrowthPass.ActivitySuits(map, i, t)) return HomeOutlook.TooQuiet;
		if (!GrowthPass.CanPlant(map, i, t)) return HomeOutlook.NoFit;
		return Arrivals(map, lots, i, HomeOutlook.OpenLand, taxRate, development, t);
	}

	static HomeOutlook OfLot(Map map, LotTable lots, Lot lot, int i,LotCommute commute, int tick,int taxRate, Development development, Tuning t)
	{
		/// A lot still being built is neither vacant nor occupied.
		if (LotTable.IsUnderConstruction(map, lot)) return HomeOutlook.Building;
		// The first failing check wins, so a vacant lot reports Vacant without a power check and a
		// jobless household hides an upzone; Score gets a scratch array of three and only its
		// RoadAccess flag is read.
		if (!GrowthPass.Score(map, lot, new double[3], t).RoadAccess) return HomeOutlook.NoRoad;
		if (RebuildPass.Downzoned(map, lot)) return HomeOutlook.Downzoned;
		if (LotTable.IsVacant(map, lot)) return Arrivals(map, lots, i, HomeOutlook.Vacant, taxRate, development, t);
		if (!GrowthPass.Powered(map, lot)) return HomeOutlook.Unpowered;
		var households = lots.HouseholdsOn(lot.Id);

		int n = households.Count;
		if (Jobless(households, commute)) return HomeOutlook.Jobless;
		if (RebuildPass.Upzoned(map, lot)) return HomeOutlook.Upzoned;
		if (n < OccupancyPass.Homes(map, lot, t)) return Arrivals(map, lots, i, HomeOutlook.HasRoom, taxRate, development, t);
		return HomeOutlook.Full;
	}

	static HomeOutlook Arrivals(Map map, LotTable lots, int i, HomeOutlook outlook, int taxRate, Development development, Tuning t)
	{
		if (!development.HasPlant) return HomeOutlook.NoPlant;
		if (!development.RoadOut) return HomeOutlook.NoRoadOut;
		// TooPoor needs both wealth levels to lack any reach; one positive reach keeps the
		// incoming outlook.
		return Appeal(map, lots, i, outlook, taxRate, t).Reach(t) == null
			&& Appeal(map, lots, i, outlook, taxRate, t, Wealth.Mid).Reach(t) == null
			? HomeOutlook.TooPoor : outlook;
	}
}
