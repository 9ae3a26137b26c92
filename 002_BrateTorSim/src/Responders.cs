using System.Collections.Generic;
using System.Linq;

namespace BrateTor.Sim;

/// <summary>
/// The static parts of the two uniformed services:
/// the few enough that the system's pass reads plainly without them, the
/// ones two crews share. Which trouble a definition answers for is `Police.IsPolice` and
/// `Fire.IsFire`; what to do about it is the systems'.
/// </summary>
public static class Responders
{
    public static bool IsResponder(Building b) => Police.IsPolice(b) || Fire.IsFire(b);

    /// <summary>
    /// A plant's slot key is its building id plus 65536, so subtracting gives the id. Only slots
    /// whose plant is a police or fire building count.
    /// </summary>
    public static bool IsSlot(BuildingTable buildings, int slot) =>
        JobSlot.IsPlant(slot) && buildings.TryGet((ushort)(JobSlot.Key(slot) - 65536), out var b) && IsResponder(b);

    /// <summary>
    /// The men on the books, by station: those
    /// already on the road still count; the city's search is how a man
    /// arrives. `Police.Staff` and `Fire.Staff` are the two answers.
    /// </summary>
    public static Dictionary<ushort, int> Staff(
        BuildingTable buildings,
        CommuterTable commuters,
        System.Func<Building, bool> isKind
    )
    {
        var staff = new Dictionary<ushort, int>();
        foreach (var c in commuters.All)
        {
            if (!c.AtPlant)
                continue;
            if (!buildings.TryGet(c.Job, out var b) || !isKind(b))
                continue;
            // Size is added rather than one, because an entry can stand for several men.
            staff[c.Job] = staff.GetValueOrDefault(c.Job) + c.Size;
        }
        return staff;
    }

    /// <summary>
    /// The jobs the city is short, counted where the player is once a day:
    /// nothing changes while they watch, so a player who
    /// looks says a player who doesn't. Men walking the road are on the
    /// books here, not the street; the search counts arrivals against
    /// capacity itself.
    /// </summary>
    /// <param name="arrivals">Every man's Want, walking or at his post.</param>
    public static int Short(
        Map map,
        BuildingTable buildings,
        CommuterTable commuters,
        IEnumerable<Arrival> arrivals
    )
    {
        Dictionary<ushort, int>? staff = null;

        int vacant = 0;
        foreach (var b in buildings.All)
            if (IsResponder(b) && Plants.SideRoads(map, b).Any())
            {
                // Built once, and only when a road-connected responder exists, so a town without
                // one never walks the commuters. It holds police and fire staff together, keyed by
                // station id.
                staff ??= Staff(buildings, commuters, IsResponder);
                // Clamped per station, so a surplus at one cannot hide a shortage at another. Jobs
                // 4 with staff 6 and jobs 5 with staff 2 give 0 + 3 = 3.
                vacant += System.Math.Max(0, b.Jobs - staff.GetValueOrDefault(b.Id));
            }
        if (vacant == 0)
            return 0;

        int coming = 0;
        foreach (var a in arrivals)
            foreach (var s in a.JobSlots)
                if (IsSlot(buildings, s))
                    coming++;

        // More arrivals than vacancies reads as none short, never negative.
        return System.Math.Max(0, vacant - coming);
    }
}
