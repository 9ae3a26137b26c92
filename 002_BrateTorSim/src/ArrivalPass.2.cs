namespace BrateTor.Sim;

public static partial class ArrivalPass
{
    /// <summary>Takes one seat of the level if one is left.</summary>
    private static bool Take(Wealth level, ref (int Mid, int Low) seats)
    {
        if (level == Wealth.Mid)
        {
            if (seats.Mid <= 0) return false;
            seats.Mid--;
            return true;
        }
        if (seats.Low <= 0) return false;
        seats.Low--;
        return true;
    }

    /// <summary>
    /// A second hand that stayed home because no work was in reach (see StaysHome) rejoins the
    /// labour force once open work is within <see cref="HappinessPass.SecondReach"/> of its home.
    /// The next traffic pass finds it a job.
    /// </summary>
    public static void BackToWork(Map map, LotTable lots, BuildingTable buildings, CommuterTable commuters,
        List<Arrival> arrivals, ShopRouteTable routes, Rng rng, Tuning t, int tick)
    {
        Day? day = null;
        foreach (var lot in lots.All)
        {
            if (lot.Zone != Zone.Housing) continue;
            // A copy, since a returning hand replaces its household on the lot.
            foreach (var h in lots.HouseholdsOn(lot.Id).Where(h => h.AtHome > 0).ToList())
            {
                // The work field is built once, on the first household that could go back.
                day ??= NewDay(map, lots, buildings, commuters, arrivals, new RebuildBudget(), routes, 0, rng, t, tick, []);
                if (!TrafficPass.FrontRoads(map, lot).Any(r => SecondCost(day, r).HasValue)) continue;
                // Workers and AtHome are fixed at moving in, so the household moves in again as
                // itself with one hand more at work.
                lots.MoveOut(map, lot, h);
                lots.MoveIn(map, lot, h with { Workers = (byte)(h.Workers + 1), AtHome = (byte)(h.AtHome - 1) });
            }
        }
    }
}
