using System;
using System.Collections.Generic;
using System.Linq;
namespace BrateTor.Sim;
public static class Police
{
	/// <summary>Whether a building is a police station.</summary>
	public static bool IsPolice(Building b) => b.Kind == BuildingKind.Police;
	/// <summary>
	/// How many residents a station's staff can cover: a share per job.
	/// </summary>
	public static double Room(int jobs, Tuning t) => jobs * t.PolicePerJob;
	/// <summary>
	/// The staff at each police station, counted from the commuters who
	/// work there.
	/// </summary>
	public static Dictionary<ushort, int> Staff(BuildingTable buildings, CommuterTable commuters) => Responders.Staff(buildings, commuters, IsPolice);
	/// <summary>How much policing counts, by population: 0 up to the
	/// start mark, 1 from the full mark, linear between; with the marks
	/// out of order, a step at the full mark.</summary>
	public static double Grace(int population, Tuning t)
	{
		// Equal or reversed marks give a step: with both at 500, a population of 499 gets 0 and
		// 500 gets 1.
		if (t.PoliceGraceFull <= t.PoliceGraceStart) return population < t.PoliceGraceFull ? 0 : 1;
		// With start 1000 and full 3000, a population of 2000 gets 0.5.
		return Math.Clamp((population - t.PoliceGraceStart) / (double)(t.PoliceGraceFull - t.PoliceGraceStart), 0, 1);
	}
	/// <summary>How much crime weighs on a household of this wealth:
	/// the mid tier by its own factor, every other tier fully.</summary>
	public static double Minds(Wealth level, Tuning t) => level == Wealth.Mid ? t.CrimeMid : 1;
	/// <summary>One resident's mood term near crime of this strength
	/// (0-255): minus the tier's weight times the crime weight.</summary>
	public static double CrimeTerm(Wealth level, byte crime, Tuning t) => -Minds(level, t) * t.HappinessCrime * crime / 255;
	/// <summary>The residents of all households on a lot.</summary>
	public static int PeopleOn(LotTable lots, Lot lot)
	{
		int n = 0;
		foreach (var h in lots.HouseholdsOn(lot.Id)) n += h.Residents;
		return n;
	}
	/// <summary>How much of a station's attention reaches you, 0..1, by
	/// how far off it stands: all of it within half its reach, then
	/// falling toward nothing at reach, and none beyond.
	/// </summary>
	public static double Reach(int tiles, int reach)
	{
		if (tiles > reach) return 0;
		int full = reach / 2;
		// With reach 10, full is 5: 5 tiles give 1, 6 give about 0.83, 10 give about 0.17 and 11
		// give 0, so the value never reaches 0 within reach.
		return tiles <= full ? 1 : 1.0 - (tiles - full) / (double)(reach - full + 1);
	}
}
