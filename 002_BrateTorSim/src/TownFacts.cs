// The town's facts, asked once. The happiness pass hands back a ledger that
// says who is unhappy; every reader wants the same answer to the same question,
// so one place asks it. TownFacts.Of is that place.
namespace BrateTor.Sim;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>The town's books: every home, shop, school, clinic, station and
/// depot, keyed by map index, gathered in one pass.</summary>
public sealed class TownFacts
{
    /// <summary>One address's trouble. A building that is not a home is not on
    /// this map.</summary>
    public IReadOnlyDictionary<int, HomeFacts> Homes { get; private init; }
        = new Dictionary<int, HomeFacts>();

    public IReadOnlyDictionary<int, ShopFacts> Shops { get; private init; }
        = new Dictionary<int, ShopFacts>();

    public IReadOnlyDictionary<int, SchoolFacts> Schools { get; private init; }
        = new Dictionary<int, SchoolFacts>();

    public IReadOnlyDictionary<int, ClinicFacts> Clinics { get; private init; }
        = new Dictionary<int, ClinicFacts>();

    public IReadOnlyDictionary<int, PoliceFacts> Police { get; private init; }
        = new Dictionary<int, PoliceFacts>();

    public IReadOnlyDictionary<int, FireFacts> Fire { get; private init; }
        = new Dictionary<int, FireFacts>();

    public IReadOnlyDictionary<int, DepotFacts> Depots { get; private init; }
        = new Dictionary<int, DepotFacts>();

    public IReadOnlyList<TrainRun> Trains { get; private init; } = Array.Empty<TrainRun>();

    public Trade Trade { get; private init; } = Trade.None;

    public HomeLand HomeLand { get; private init; } = HomeLand.None;

    public Turnover Turnover { get; private init; }

    /// <summary>The town's health.</summary>
    public double Health { get; private init; }

    public int MidJobs { get; private init; }

    public int MidFilled { get; private init; }

    public static TownFacts Of(City city)
    {
        var map   = city.Map;
        var lots  = city.Lots;
        var tuning = city.Tuning;

        // The one pass this exists to share.
        var census = new HappinessPass.Town(city.Census.Population);
        var homes  = new Dictionary<int, HomeFacts>();

        var households = new List<HouseholdFacts>();
        Lot? current = null;
        foreach (var h in HappinessPass.Moods(map, lots, city.Commuters,
                     city.ShopRoutes, census, tuning, city.SchoolRoutes,
                     city.ClinicRoutes))
        {
            // Households of one home must arrive together. A change of home flushes the ones
            // gathered so far. A home seen again later would overwrite its earlier entry, since
            // both share one map index. The first flush sees a null home and does nothing.
            if (h.Home != current) { FinishHome(ref city, ref lots, ref homes, ref map, current, households); current = h.Home; }

            households.Add(new(h.Household.Level, h.Household.Happiness,
                h.Household.Unhappy, h.Mood, h.Household.Students,
                h.Household.Education));
        }
        // This flushes the last home. If the pass yielded nothing, current is still null and no
        // home is added.
        FinishHome(ref city, ref lots, ref homes, ref map, current, households);

        var demand = ShoppingPass.Customers(lots, city.ShopRoutes);
        var staff  = ShoppingPass.Staff(city.Commuters);
        var shops  = new Dictionary<int, ShopFacts>();
        foreach (var lot in lots.All)
        {
            if (lot.Zone != Zone.Retail) continue;
            // Shops are keyed by map index, not lot id. A lot with no customers or staff gets 0
            // for each.
            shops[map.Index(lot.X, lot.Y)] = new(
                demand.GetValueOrDefault(lot.Id),
                ShoppingPass.Room(staff.GetValueOrDefault(lot.Id), tuning),
                lot.Idle,
                lot.Short);
        }

        // The staff are on the books too: an understaffed school teaches nothing.
        var staffed = BrateTor.Sim.Schools.Staff(city.Buildings, city.Commuters);
        var students = BrateTor.Sim.Schools.Students(lots, city.SchoolRoutes);
        var schools = new Dictionary<int, SchoolFacts>();
        foreach (var sb in city.Buildings.All)
        {
            if (!BrateTor.Sim.Schools.IsSchool(sb)) continue;
            var staff2 = staffed.GetValueOrDefault(sb.Id);
            // Room comes from the staff who actually turn up, so a school with posted jobs but no
            // staff gets the room that zero staff give.
            schools[map.Index(sb.X, sb.Y)] = new(
                students.GetValueOrDefault(sb.Id),
                BrateTor.Sim.Schools.Room(staff2, tuning),
                staff2,
                sb.Jobs);
        }

        var patients = BrateTor.Sim.Clinics.Patients(lots, city.ClinicRoutes);
        var attached = BrateTor.Sim.Clinics.Staff(city.Buildings, city.Commuters);
        var clinics = new Dictionary<int, ClinicFacts>();
        foreach (var cb in city.Buildings.All)
        {
            if (!BrateTor.Sim.Clinics.IsClinic(cb)) continue;
            var staff2 = attached.GetValueOrDefault(cb.Id);
            clinics[map.Index(cb.X, cb.Y)] = new(
                patients.GetValueOrDefault(cb.Id),
                BrateTor.Sim.Clinics.Room(staff2, tuning),
                staff2,
                cb.Jobs);
        }

        var polStaff = BrateTor.Sim.Police.Staff(city.Buildings, city.Commuters);
        var police = new Dictionary<int, PoliceFacts>();
        foreach (var pb in city.Buildings.All)
        {
            if (!BrateTor.Sim.Police.IsPolice(pb)) continue;
            // Room here comes from posted jobs, not from the staff who turn up, unlike schools and
            // clinics.
            police[map.Index(pb.X, pb.Y)] = new(
                pb.Covered,
                (int)BrateTor.Sim.Police.Room(pb.Jobs, tuning),
                polStaff.GetValueOrDefault(pb.Id),
                pb.Jobs);
        }

        var fireStaff = BrateTor.Sim.Fire.Staff(city.Buildings, city.Commuters);
        var fire = new Dictionary<int, FireFacts>();
        foreach (var fb in city.Buildings.All)
        {
            if (!BrateTor.Sim.Fire.IsFire(fb)) continue;
            fire[map.Index(fb.X, fb.Y)] = new(
                fb.Covered,
                (int)BrateTor.Sim.Fire.Room(fb.Jobs, tuning),
                fireStaff.GetValueOrDefault(fb.Id),
                fb.Jobs);
        }

        // A depot's books: where its way meets the track, how long its rail
        // runs, and what it has shipped.
        var depots = new Dictionary<int, DepotFacts>();
        // Ways are worked out only when at least one depot stands.
        if (city.Buildings.All.Any(Stations.IsDepot))
        {
            // ToDictionary throws if two ways name the same depot.
            var ways = BrateTor.Sim.Depots.Ways(map, city.Buildings, tuning)
                .ToDictionary(w => w.Depot);
            foreach (var b in city.Buildings.All.Where(Stations.IsDepot))
            {
                var w     = ways.GetValueOrDefault(b.Id);
                var at    = map.Index(b.X, b.Y);
                // A shipment counts only when both its depot id and its map index match this
                // depot.
                var ships = city.Freight.All
                    .Where(r => r.Depot == b.Id && r.DepotAt == at)
                    .Sum(r => r.Shipped);
                // A depot with no way gets -1 for its meeting point and 0 for its rail. Rail
                // length counts tiles, so 5 tiles give 4 steps.
                depots[at] = w is null
                    ? new(-1, 0, ships)
                    : new(map.Index(w.Point.X, w.Point.Y), w.Rail.Length - 1, ships);
            }
        }

        var (mid, filled) = WealthLevels.MidJobTotals(map, lots, city.Commuters, tuning);

        return new()
        {
            Homes   = homes,
            Shops   = shops,
            Schools = schools,
            Clinics = clinics,
            Police  = police,
            Fire    = fire,
            Depots  = depots,
            Trains  = TrainRuns.Of(city),
            Health  = city.ClinicRoutes.Totals.Rating,
            Trade   = city.Trade,
            MidJobs = mid, MidFilled = filled,
            HomeLand = city.HomeLand,
            Turnover = Turnover.Of(city),
        };
    }

    /// <summary>
    /// These are empty books: every map and list empty, and the counts and health zero.
    /// </summary>
    public static readonly TownFacts None = new();

    private static void FinishHome(
        ref City city, ref LotTable lots,
        ref Dictionary<int, HomeFacts> homes, ref Map map,
        Lot? current, List<HouseholdFacts> households)
    {
        if (current is null) return;

        // Whose road the shoppers buy on, and whether any of theirs are short.
        // The low households come first on purpose: a low household only ever
        // asks for the low road and a mid one only for the mid road.
        var low      = households.Any(h => h.Level == Wealth.Low);
        var mid      = households.Any(h => h.Level == Wealth.Mid);
        var lowRoute = city.ShopRoutes.For(current.Id, Wealth.Low);
        var midRoute = city.ShopRoutes.For(current.Id, Wealth.Mid);
        // Any low household makes the low route the one reported. The mid route is used only when
        // no low household lives here.
        var purse    = low ? lowRoute : midRoute;
        // This is true when each wealth level present has its route. A home with neither low nor
        // mid households also gets true.
        var served   = (!low || lowRoute is not null) && (!mid || midRoute is not null);

        // The mid road's books, for the home that does not spend them: what a
        // mid household here is paying for its shopping, and what it is getting.
        MidShopFacts? midShop = midRoute is null ? null : new MidShopFacts(
            midRoute.Cost / 100.0,
            midRoute.Service,
            ShoppingPass.ShopsDown(lots, midRoute),
            midRoute.Shop);
        var school = city.SchoolRoutes.For(current.Id);
        var clinic = city.ClinicRoutes.For(current.Id);
        // Route costs are kept in hundredths, so 250 becomes 2.5. With no route, cost and service
        // are 0 and the shop is 0.
        homes[map.Index(current.X, current.Y)] = new(
            households.ToArray(),
            served,
            purse is null ? 0 : purse.Cost / 100.0,
            purse?.Service ?? 0,
            school is not null,
            school is null ? 0 : school.Cost / 100.0,
            school?.Service ?? 0,
            clinic is not null,
            clinic is null ? 0 : clinic.Cost / 100.0,
            clinic?.Service ?? 0,
            midShop,
            purse?.Shop ?? 0,
            city.HomeLand.FarHome(current.Id));
        // The list is reused for the next home, so it is cleared only after ToArray has copied it.
        households.Clear();
    }
}
