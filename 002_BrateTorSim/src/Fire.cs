using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateTor.Sim;

/// <summary>
/// Fire: the trouble that no amount of chirps can improve around, and the
/// other crew on call, the sibling of police. They
/// answer together: a crisis recalls every crew, fire first, and stays until
/// the last blaze is out or the last lot has burned. Pure rules the systems
/// apply: one place to read how the two differ, and the tests read those.
/// </summary>
public static class Fire
{
    public static bool IsFire(Building b) => b.Kind == BuildingKind.Fire;

    /// <summary>
    /// How many calls the station can field with jobs men on duty. No
    /// capability reads six: how many men sleep in the back and where the
    /// truck backs up are the player's.
    /// </summary>
    public static double Room(int jobs, Tuning t) => jobs * t.FirePerJob;

    /// <summary>The men of the call: who works each station, since that is who can answer one.</summary>
    public static Dictionary<ushort, int> Staff(BuildingTable buildings, CommuterTable commuters) =>
        Responders.Staff(buildings, commuters, IsFire);

    /// <summary>
    /// How much of the time someone notices. A hamlet's cottage burning is
    /// not a press story; twenty thousand people up the hill are.
    /// Linear in between.
    /// </summary>
    public static double Grace(int population, Tuning t)
    {
        // Linear from FireGraceStart to FireGraceFull and clamped to 0..1. With Start 1000 and
        // Full 5000, a population of 3000 gives 0.5. When Full is not above Start the division is
        // never made, and the result is a plain step at FireGraceFull.
        double between = t.FireGraceFull > t.FireGraceStart
            ? Math.Clamp(
                (population - t.FireGraceStart) / (double)(t.FireGraceFull - t.FireGraceStart),
                0,
                1
            )
            : population < t.FireGraceFull ? 0 : 1;
        return between;
    }

    /// <summary>The police lever, the same shape: a blaze nearer the station gets there in time.</summary>
    public static double Reach(int tiles, int reach) => Police.Reach(tiles, reach);

    /// <summary>Only an occupied lot has anything to lose: bare ground stays as it is.</summary>
    public static bool Burns(Zone zone) => zone is Zone.Housing or Zone.Manufacturing or Zone.Retail or Zone.Office;

    /// <summary>
    /// A lot's fire is read from the Burning cell under its X, Y tile, and any nonzero value counts
    /// as alight.
    /// </summary>
    public static bool IsBurning(Map map, Lot lot) => map.Burning[map.Index(lot.X, lot.Y)] != 0;

    /// <summary>
    /// How thick the trouble falls on the lots that are there to burn: one
    /// blaze is as likely as another, and more buildings put more down the
    /// way more of them put down chirps. By kind, because a block of
    /// warehouses and fuel stands alight quicker than the same block of shops,
    /// and an office tower hardly at all: its frame and its glass are not
    /// what goes up.
    /// </summary>
    public static double Weight(Zone zone, int built, Tuning t)
    {
        double kind = zone switch
        {
            Zone.Manufacturing => t.FireWeightM,
            Zone.Retail or Zone.Office => t.FireWeightR,
            _ => 1,
        };
        // The first building weighs the kind's factor alone, and each further one multiplies it by
        // FireDensity. With a density of 1.5 and three built, the weight is kind times 2.25. Zero
        // or one built both give the kind's factor.
        return kind * Math.Pow(t.FireDensity, Math.Max(0, built - 1));
    }
}
