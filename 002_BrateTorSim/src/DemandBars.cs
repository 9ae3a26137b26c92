using System;
using System.Linq;

namespace BrateTor.Sim;

/// <summary>
/// The demand panel's four growth needs, as 1.0's demandShares.mjs: each need is its gap to the
/// housing / retail / production / office it wants, over total jobs floored at demandFloor, and
/// the red segment bands span -growThreshold..+growThreshold of that same base so a shortfall
/// (toward the center) and a surplus (away from it) of one fraction of a need render as equally
/// wide bands. The model owns the growth logic; this is the panel's arithmetic only.
/// </summary>
public static class DemandBars
{
    public const int Count = 4;

    public static double[] Shares(SectorDemand sectors, Census census, Tuning t)
    {
        // The floor keeps a small town's bars from swinging: 10 workers under a floor of 100 turn
        // a gap of 20 into 0.2, not 2.
        double baseline = Math.Max(census.Workers, t.DemandFloor);
        return [
            Housing(census, t) / baseline,
            Retail(census, t) / baseline,
            Production(sectors, census, t) / baseline,
            Office(census, t) / baseline
        ];
    }

    /// Office jobs still wanted. Retail bounds at demand (retailWanted) where Housing doesn't:
    /// an office is day work for customers, so beyond demand the bar has nothing to say and Office
    /// passes through unclamped.
    public static double Office(Census census, Tuning t)
    {
        double wanted = DemandModel.OfficeWanted(census, t);
        // A surplus or a zero passes through as is; only a positive need is cut by the office land
        // on its way, and never below zero.
        if (wanted <= 0)
            return wanted;
        return t.SupplyLed ? Math.Max(0, wanted - census.OfficeLandJobs) : wanted;
    }

    /// Housing demand is the workersNeedHousing table parity-test's growth replay reads. Under
    /// the growth flag it swaps the parity table for the supply-led one, which bounds demand at
    /// the homes on their way: one birth cycle's born-year of vacant homes is registered demand,
    /// so a home reads once, as jobs. Tuning.SupplyLed off keeps the parity cases unchanged.
    public static double Housing(Census census, Tuning t) => HousingLow(census, t) + HousingMid(census);

    /// The low-wealth half: the jobs-over-the-low-pool gap, capped by NoRoomForHomes to the void
    /// the growth pass cannot fill (the low-class Medium retail fix). Supply-led, homes a
    /// month's jobs away weigh in as low households times the band's workers per household.
    public static double HousingLow(Census census, Tuning t)
    {
        // Open mid rooms count as filled jobs here: 120 jobs, 90 workers and 10 open mid rooms
        // leave a gap of 20.
        double gap = census.Jobs - census.Workers - census.MidOpen;

        // These are the homes due over the bar's months beyond the room already there, counted in
        // workers: a pace of 5 over 4 months is 20, less a room of 8 is 12, times 1.5 earners is
        // 18.
        double toCome = t.SupplyLed ? Math.Max(0, Coming(census, t) - census.HomeRoom) * Earners(census) : 0;
        // A positive gap counts only while NoRoomForHomes holds.
        double cappedGap = (gap >= 0 && census.NoRoomForHomes) ? gap : 0;
        double demand = cappedGap + toCome;
        if (demand > 0)
            return demand;

        // A non-negative gap with nothing to add reads zero, never negative.
        if (gap >= 0)
            return 0;

        // Seeking work displaces empty homes (un-registering one worker per seeker): the
        // layout-drift case the gap alone lets average vacant home rooms absorb.
        double seekers = t.SeekerUnemployment * census.Workers;
        // Seekers soften a surplus but cannot turn it positive: a gap of -30 with 20 seekers gives
        // -10, and 40 seekers give 0.
        return Math.Min(0, gap + seekers);
    }

    /// The mid half: standing demand - the registered pool, open standing jobs between
    /// populations, and vacant mid rooms - only while the mid classes are short of jobs, or
    /// NoRoomForHomes holds a red as a signal rather than a payment box. On a surplus vacancy
    /// lookahead cancels the bar (the old model's shape), preferring a stranded pool's red.
    public static double HousingMid(Census census) =>
        census.MidShort > 0 || census.NoRoomForHomes ? census.MidOpen : 0;

    /// Retail's retailWanted (low jobs vs households / customersPerJob under shopRoomWanted), with
    /// the under side swapped for the same month's supply when SupplyLed: the under side is the
    /// open headcount over the customers, over-side growth stops where total supply customers
    /// fill the space, so the bar and the growth stop share one vacancy number. OfficeLandJobs
    /// counts non growable offices still on their way (doc 39 encoding: SupplyLed purely
    /// additive, the parity tests pin SupplyLed-off values).
    public static double Retail(Census census, Tuning t) => RetailLow(census, t) + RetailMid(census, t);

    /// The low half: low households / customersPerJob against the low-served shops - the parity
    /// read with the retail bar's month of shops.
    public static double RetailLow(Census census, Tuning t) =>
        RetailLevel(
            census.Households - census.MidHouseholds, census.RetailJobs - census.RetailMidJobs,
            Coming(census, t), census.RetailLandJobs, t);

    /// The mid half: mid households against the mid-served shops - the low-served shops' stock
    /// counts against low households (and their coming trickle), and non growable projected jobs
    /// leave the mid count, so mid barely builds while they do: a Medium zone retrofit shows its
    /// zero (residents v2's sealed choice: the mid pool follows the rebuild). The moments the two
    /// populations swap rank is the accepted cost (liveability).
    public static double RetailMid(Census census, Tuning t)
    {
        int lowPool = census.Households - census.MidHouseholds;
        // These are the shop jobs the low pool and its coming homes want beyond the low shops,
        // floored at zero; that share of the retail land is taken off the mid half's land.
        double lowServed = Math.Max(0, (lowPool + Coming(census, t)) / t.CustomersPerJob
            - (census.RetailJobs - census.RetailMidJobs));
        return RetailLevel(
            census.MidHouseholds, census.RetailMidJobs, 0,
            Math.Max(0, census.RetailLandJobs - lowServed), t);
    }

    /// SupplyLed replaces the under side with the supply gap: the open headcount over the
    /// customers, over-side growth stops where total supply customers fill the space. Where
    /// land or already built shops exceed anything demand needs it goes silent: the over side
    /// is the ratio target and the straight bound floors only the headcount - a negative
    /// demand is only "build no more" where more could be built (oaks parity, doc 40).
    private static double RetailLevel(
        int households, int shopJobs, double coming, double landJobs, Tuning t)
    {
        double demand = households / t.CustomersPerJob;
        // Between demand and this cap the level reads zero: 300 households at 10 per job want 30
        // jobs, and a wanted room of 1.5 caps them at 45, so 20 shop jobs give 10, 40 give 0 and
        // 50 give -5.
        double cap = demand * t.ShopRoomWanted;
        if (t.SupplyLed)
        {
            // Only a positive supply gap returns early; otherwise the straight bound below still
            // decides.
            double over = (households + coming) / t.CustomersPerJob - shopJobs - landJobs;
            if (over > 0)
                return over;
        }

        return shopJobs < demand ? demand - shopJobs : shopJobs > cap ? cap - shopJobs : 0;
    }

    /// Production's productionWanted, with the under side swapped for a supply gap when SupplyLed:
    /// the month's headcount at the job lead, over the open jobs - shop staff on their way
    /// excluded, so retail demand's growth reads as households and not as the jobs it itself
    /// creates - and the lots the registered factories and the growing muscle can still
    /// squeeze. Over side (the straight bounds) unchanged.
    public static double Production(SectorDemand sectors, Tuning t)
    {
        double baseline = Math.Max(sectors.Jobs.Sum(), t.DemandFloor);
        // This is a deadband of GrowThreshold times the jobs: 200 jobs at 0.1 give 20, so a
        // shortfall of 35 reads 15, one of -25 reads -5 and one of 10 reads 0.
        double over = t.GrowThreshold * baseline;
        return sectors.Short > over ? sectors.Short - over
            : sectors.Short < -over ? sectors.Short + over
            : 0;
    }

    public static double Production(SectorDemand sectors, Census census, Tuning t)
    {
        double demand = Production(sectors, t);
        if (!t.SupplyLed)
            return demand;

        double coming = Coming(census, t);
        double headcount = coming * Earners(census) * (1 + t.JobLead) - coming / t.CustomersPerJob;
        // With nothing coming, the supply side adds nothing and the plain bound stands.
        if (coming <= 0)
            return demand;

        double openJobs = Math.Max(0, census.Jobs - census.Workers);
        double over = Math.Max(0, demand) + headcount - openJobs - census.FactoryLandJobs;
        // Taking the max with demand lets the supply gap raise the bar but never lower it.
        return over > 0 ? Math.Max(demand, over) : demand;
    }

    private static double Coming(Census census, Tuning t) => census.HomePace * t.HomeBarMonths;

    /// The layout's workers per household (scoredata v3), floored at one: the supply-led formulas'
    /// per-home conversion, named where the land-value basis came in (1.0's resBenchmark split).
    private static double Earners(Census census) =>
        census.Households == 0 ? 1 : Math.Max(1.0, (double)census.Workers / census.Households);

    /// Fold the layout's per-square and per-home jobs into the bars' workplace figures via each
    /// zone's own lot count: the township's built occupant rates (1.0's biasWorkplaceJobs). With
    /// homes, housing works on its lots (1.0's buildingsHousing): homes as drawn plus the
    /// home land's tiles at the housing rate. With nothing built (a fresh load), the rates
    /// fall back to the tuning's defaults.
    public static Census WithLand(Census census, Map map, double pace, Tuning t, HomeLand homes = null)
    {
        // Each land[k] is read as (total, unbuilt) squares; index 0 goes with households, 1 with
        // retail, 2 with manufacturing and 3 with office.
        var land = ZoneLand.Count(map);
        double housePerLot = Rate(0, census.Households, t.HouseHomes / 2.0);
        double retailPerSq = Rate(1, census.RetailJobs, t.Occupants[Zone.Retail.Index()][1]);
        double mfgPerSq = Rate(2, census.ManufacturingJobs, t.Occupants[Zone.Manufacturing.Index()][1]);
        double officePerSq = Rate(3, census.OfficeJobs, t.Occupants[Zone.Office.Index()][1]);
        census.HomePace = pace;
        // A null or all-covering HomeLand falls back to vacant homes over the mean household plus
        // the unbuilt housing squares.
        census.HomeRoom = homes == null || homes.All
            // Slack before zoning: VacantHomes over the mean household, plus the unbuilt squares at the rate.
            ? census.VacantHomes / t.MeanHousehold + Pot(0, housePerLot)
            : homes.Homes + homes.Tiles * housePerLot;
        census.RetailLandJobs = Pot(1, retailPerSq);
        census.FactoryLandJobs = Pot(2, mfgPerSq);
        census.OfficeLandJobs = Pot(3, officePerSq);
        return census;

        // Potential of a zone's unbuilt squares at a rate.
        double Pot(int k, double perSq) => land[k].Item2 * perSq;

        // Units drawn per built square: the township's averages (1.0's homesPerSquare), the
        // fallback while none stand.
        double Rate(int k, double built, double first)
        {
            var (total, unbuilt) = land[k];
            int count = total - unbuilt;
            // Built squares are total less unbuilt: 40 retail jobs on 8 built squares give 5 per
            // square, so 6 unbuilt squares hold 30. The fallback applies when no square is built
            // or no units stand.
            return count > 0 && built > 0 ? built / count : first;
        }
    }
}
