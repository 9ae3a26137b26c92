namespace BrateTor.Sim;

/// <summary>The cycle's mood pass: every household eases toward the mood its home gives it,
/// and those that have been unhappy too long move or leave. Households far from work move
/// closer, and a few change homes or leave by plain turnover.</summary>
public static class HappinessPass
{
    /// <summary>What the town's size sets: the graces of the shop, school and clinic terms.</summary>
    public sealed record Town(int Population);

    /// <summary>What the pass changed, and who moved, left or was hired.</summary>
    public readonly record struct Result(GrowthChange Changed, Flow Flow);

    public static Result Run(Map map, LotTable lots, BuildingTable buildings, CommuterTable commuters,
        List<Arrival> arrivals, RebuildBudget rebuilds, ShopRouteTable shops, Town town, Rng rng, Tuning t,
        int tick, Development development, Dictionary<int, bool> plantable, SchoolRouteTable schools,
        ClinicRouteTable clinics)
    {
        // A snapshot, since moves change the households the moods were read from.
        List<Felt> felt = Feel(map, lots, commuters, shops, town, t, schools, clinics).ToList();
        int hired = 0;
        foreach (Felt f in felt)
        {
            Household h = f.Household;
            // With rate 0.5, happiness 60 and target 100 give 80; a half step rounds away from
            // zero, so happiness always reaches the target.
            h.Happiness = Math.Clamp((int)Math.Round(h.Happiness + (f.Mood.Target - h.Happiness) * t.HappinessRate,
                MidpointRounding.AwayFromZero), 0, 100);
            h.Unhappy = h.Happiness < t.UnhappyBelow ? h.Unhappy + 1 : 0;
            h.JoblessCycles = Jobless(h, f.First) ? h.JoblessCycles + 1 : 0;
            if (h.Settling > 0) h.Settling--;
            // A seeker holding a job has found what it came for.
            if (h.Seeker && f.First is not null) { h.Seeker = false; hired++; }
        }

        var changed = GrowthChange.None;
        int moves = 0, departures = 0, turnoverMoves = 0, turnoverLeft = 0;
        double grace = DesirabilityPass.ShopGrace(town.Population, t);
        ArrivalPass.Day? day = null;
        // The day is built only when someone moves: it indexes the town's frontage.
        ArrivalPass.Day Day() => day ??= ArrivalPass.NewDay(map, lots, buildings, commuters, arrivals, rebuilds, shops,
            grace, rng, t, tick, plantable, null, schools, clinics, town.Population);

        // Moving needs the same plant and road out that arrivals need. A move is checked against
        // the jobs the household holds now, since an earlier move on its lot may have shifted
        // them.
        GrowthChange? Move(Felt f, double floor, Vacated why)
        {
            (HeldJob? first, HeldJob? second) = ArrivalPass.JobsOf(lots, commuters, f.Home, f.Household);
            return development.Arrivals && first is not null
                ? ArrivalPass.Move(Day(), f.Home, f.Household, first, second, floor, why)
                : null;
        }

        void Leave(Felt f, Vacated why)
        {
            (HeldJob? first, HeldJob? second) = ArrivalPass.JobsOf(lots, commuters, f.Home, f.Household);
            ArrivalPass.Leave(map, lots, commuters, f.Home, f.Household, first, second, why);
            changed |= GrowthChange.Built;
        }

        // Unhappy for UnhappyCycles cycles in a row: a household moves anywhere it would be
        // content near its job, or leaves town, blaming its worst grief.
        foreach (Felt f in felt)
        {
            if (f.Household.Unhappy < Math.Max(1, t.UnhappyCycles) || !Home(lots, f)) continue;
            Vacated why = Blame(f.Mood);
            if (Move(f, double.MinValue, why) is { } moved) { changed |= moved; moves++; }
            else { Leave(f, why); departures++; }
        }

        // The commute path runs once every CommuteMoveWait cycles: the longest commutes past the
        // neutral one look first, and up to CommuteMoves of them move where the fit beats
        // their own by HomeBetter.
        if (t.CommuteMoves > 0 && tick / Schedule.CycleTicks % Math.Max(1, t.CommuteMoveWait) == 0)
        {
            int left = t.CommuteMoves;
            int neutral = (int)(t.HappinessCommuteNeutral * t.CommuteMax * 100);
            foreach (Felt f in felt.Where(f => f.First is { } job && job.Cost > neutral)
                         .OrderByDescending(f => f.First!.Cost).ThenBy(f => f.Household.Id))
            {
                if (left == 0) break;
                if (f.Household.Settling > 0 || !Home(lots, f)) continue;
                if (Move(f, Fit(map, shops, f, grace, t) + t.HomeBetter, Vacated.LongCommute) is not { } moved) continue;
                changed |= moved;
                moves++;
                left--;
            }
        }

        // Turnover: each settled household changes hands once in TurnoverCycles cycles, at most
        // MoveCapShare of the households a cycle (MoveCapMin at the least, its fraction drawn by
        // chance). TurnoverLeave of them leave town; the rest move in town if they can.
        if (development.Arrivals && t.TurnoverCycles > 0)
        {
            double cap = Math.Max(t.MoveCapMin, t.MoveCapShare * felt.Count);
            int allowed = (int)cap + (rng.Chance(cap - (int)cap) ? 1 : 0);
            foreach (Felt f in felt)
            {
                if (allowed == 0) break;
                if (f.Household.Settling > 0 || !Home(lots, f) || !rng.Chance(1.0 / t.TurnoverCycles)) continue;
                allowed--;
                if (!rng.Chance(t.TurnoverLeave) && Move(f, double.MinValue, Vacated.MovedOn) is { } moved)
                {
                    changed |= moved;
                    turnoverMoves++;
                }
                else
                {
                    Leave(f, Vacated.MovedOn);
                    turnoverLeft++;
                }
            }
        }

        return new Result(changed, new Flow
        {
            Moves = moves,
            Departures = departures,
            SeekersHired = hired,
            TurnoverMoves = turnoverMoves,
            TurnoverLeft = turnoverLeft,
        });
    }

    /// <summary>Every household on a housing lot with its mood for the day, the households of one
    /// home one after another.</summary>
    public static IEnumerable<HouseholdMood> Moods(Map map, LotTable lots, CommuterTable commuters,
        ShopRouteTable shops, Town town, Tuning t, SchoolRouteTable schools, ClinicRouteTable clinics)
        => Feel(map, lots, commuters, shops, town, t, schools, clinics).Select(f => new HouseholdMood(f.Home, f.Household, f.Mood));

    /// <summary>A commute's grief: its share of CommuteMax, squared, times HappinessCommute. The
    /// cost is in hundredths of a tile; past CommuteMax every commute counts the same.</summary>
    public static double CommuteTerm(int cost, Tuning t)
    {
        // With CommuteMax 120 and cost 6000, far is 0.5 and the term is a quarter of
        // HappinessCommute.
        double far = Math.Min(1, cost / 100.0 / Math.Max(1, t.CommuteMax));
        return -t.HappinessCommute * far * far;
    }

    /// <summary>How well a place suits a household moving there: the home's fit, weighted by
    /// MidDesirability for Mid households, with the commute from the job.</summary>
    public static double MoveFit(byte desirability, int cost, Wealth level, Tuning t)
        => (level == Wealth.Mid ? t.MidDesirability : 1) * HomeFit(desirability, 0, t) + CommuteTerm(cost, t);

    /// <summary>The no-shop grief: HappinessNoShop scaled by the grace and by the share of shop
    /// trips that fail.</summary>
    public static double NoShopTerm(double service, double grace, Tuning t)
        => -t.HappinessNoShop * grace * (1 - service);

    /// <summary>What a home's desirability does for its household, centred on the middle: 0-255
    /// maps to ±½ HappinessDesirability. The commute cost in hundredths adds its own term.</summary>
    public static double HomeFit(byte desirability, int cost, Tuning t)
        => t.HappinessDesirability * (desirability / 255.0 - 0.5) + CommuteTerm(cost, t);

    /// <summary>A Mid household that can only shop down at a Low shop: HappinessShopDown at the
    /// shop grace.</summary>
    public static double ShopDownTerm(bool down, double grace, Tuning t)
        => down ? -t.HappinessShopDown * grace : 0;

    /// <summary>How far a second worker goes for work, in tiles: the neutral commute.</summary>
    public static double SecondReach(Tuning t) => t.HappinessCommuteNeutral * t.CommuteMax;

    /// <summary>One household's mood with the jobs it holds.</summary>
    private readonly record struct Felt(Lot Home, Household Household, HeldJob? First, HeldJob? Second, Mood Mood);

    private static IEnumerable<Felt> Feel(Map map, LotTable lots, CommuterTable commuters,
        ShopRouteTable shops, Town town, Tuning t, SchoolRouteTable schools, ClinicRouteTable clinics)
    {
        double shopGrace = DesirabilityPass.ShopGrace(town.Population, t);
        double schoolGrace = Schools.Grace(town.Population, t);
        double clinicGrace = Clinics.Grace(town.Population, t);
        ILookup<ushort, CommuteGroup> groups = commuters.All.ToLookup(g => g.Home);
        foreach (Lot lot in lots.All)
        {
            if (lot.Zone != Zone.Housing) continue;
            IReadOnlyList<Household> here = lots.HouseholdsOn(lot.Id);
            if (here.Count == 0) continue;
            (HeldJob? First, HeldJob? Second)[] jobs = ArrivalPass.ShareJobs(here, groups[lot.Id]);
            int i = map.Index(lot.X, lot.Y);
            for (int k = 0; k < here.Count; k++)
            {
                Household h = here[k];
                (HeldJob? first, HeldJob? second) = jobs[k];
                double commute = (first is null ? 0 : CommuteTerm(first.Cost, t)) + (second is null ? 0 : CommuteTerm(second.Cost, t));
                // A Mid household whose shop route ends at a Low shop is shopping down.
                bool down = h.Level == Wealth.Mid
                    && (shops.For(lot.Id, Wealth.Mid) ?? shops.For(lot.Id, Wealth.Low)) is { } route
                    && lots.TryGet(route.Shop, out Lot shop) && shop.Level == Wealth.Low;
                bool pupils = h.Students > 0;
                var mood = new Mood(
                    t.HappinessBase,
                    HomeFit(DesirabilityPass.At(map, lot, h.Level), 0, t),
                    commute,
                    NoShopTerm(shops.ServiceOf(lot.Id), shopGrace, t),
                    Jobless(h, first) ? -(t.HappinessJobless + t.HappinessJoblessRise * h.JoblessCycles) : 0,
                    GrowthPass.Powered(map, lot) ? 0 : -t.HappinessNoPower,
                    h.Workers >= 2 && first is not null && second is null ? -t.HappinessSecondJobless : 0,
                    pupils ? Schools.NoSchoolTerm(h.Level, schools.ServiceOf(lot.Id), schoolGrace, t) : 0,
                    Clinics.NoClinicTerm(h.Level, clinics.ServiceOf(lot.Id), clinicGrace, t),
                    // The spans are each term's whole reach, from no service to full service.
                    t.HappinessNoShop * shopGrace,
                    pupils ? -Schools.NoSchoolTerm(h.Level, 0, schoolGrace, t) : 0,
                    -Clinics.NoClinicTerm(h.Level, 0, clinicGrace, t),
                    Police.CrimeTerm(h.Level, map.Crime[i], t),
                    WaterPass.Dry(map, lot, t) ? -t.HappinessNoWater : 0,
                    ShopDownTerm(down, shopGrace, t),
                    second is not null);
                yield return new Felt(lot, h, first, second, mood);
            }
        }
    }

    private static bool Jobless(Household h, HeldJob? first) => h.Workers > 0 && first is null;

    /// <summary>Whether the household still lives where its mood was read.</summary>
    private static bool Home(LotTable lots, Felt f) => lots.HouseholdsOn(f.Home.Id).Contains(f.Household);

    /// <summary>The household's own fit where it lives, as <see cref="ArrivalPass.Move"/> scores a
    /// place: the move fit plus the shop term.</summary>
    private static double Fit(Map map, ShopRouteTable shops, Felt f, double grace, Tuning t)
        => MoveFit(DesirabilityPass.At(map, f.Home, f.Household.Level), f.First!.Cost, f.Household.Level, t)
           + NoShopTerm(shops.ServiceOf(f.Home.Id), grace, t);

    /// <summary>The reason a household gives for leaving: its worst grief, or plain unhappiness.</summary>
    private static Vacated Blame(Mood mood) => mood.Reasons().Select(r => r.Key).FirstOrDefault() switch
    {
        "no job" => Vacated.NoJob,
        "no power" => Vacated.NoPower,
        "no water" => Vacated.NoWater,
        "short of work" => Vacated.ShortOfWork,
        "no shop" or "shopping down" => Vacated.NoShop,
        "no school" => Vacated.NoSchool,
        "no clinic" => Vacated.NoClinic,
        "crime" => Vacated.Crime,
        "long commute" => Vacated.LongCommute,
        "poor home" => Vacated.PoorArea,
        _ => Vacated.Unhappy,
    };
}
