using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateTor.Sim;

/// <summary>
/// The zots: the one problem each place shows as a pin on the map, worked out from the town's
/// state. A lot's zot sits on its anchor tile, a plant's on <see cref="PlantTile"/>, and a site
/// zone that nobody has claimed pins one of its own tiles. Where a place has several problems,
/// the first in <see cref="Zot"/> order is shown.
/// </summary>
public static class Zots
{
    /// <summary>
    /// Fills <paramref name="into"/>, one zot a tile, for the whole map: None everywhere first,
    /// then each built lot's, each plant's and each unclaimed site zone's.
    /// </summary>
    public static void Fill(Zot[] into, Map map, LotTable lots, IReadOnlyList<Building> buildings,
        IReadOnlyDictionary<int, LotCommute> commutes, Development development, Tuning t,
        Trade trade, IReadOnlyDictionary<int, HomeFacts> homes, IReadOnlyDictionary<int, ShopFacts> shops)
    {
        Array.Clear(into);
        // Each claiming lot's claimed tiles and how much is left in them.
        var claimed = new Dictionary<ushort, (int Tiles, int Reserve)>();
        for (int i = 0; i < map.TileCount; i++)
            if (map.Claim[i] != 0)
            {
                claimed.TryGetValue(map.Claim[i], out var c);
                claimed[map.Claim[i]] = (c.Tiles + 1, c.Reserve + map.Reserve[i]);
            }
        bool unsold = trade.Unsold.Any(u => u > 0);

        foreach (var lot in lots.All)
        {
            int i = map.Index(lot.X, lot.Y);
            if (map.Built[i] < 1) continue;
            into[i] = OfLot(map, lot, i, commutes, development, t, unsold, homes, shops, claimed);
        }
        foreach (var b in buildings)
        {
            if (!HasPin(b, t)) continue;
            into[PlantTile(map, b)] = !Plants.SideRoads(map, b).Any() ? Zot.NoRoad
                : !development.RoadOut ? Zot.NoWayOut : Zot.None;
        }
        // A site zone with no claim in it at all pins its first free tile.
        var zonesClaimed = new HashSet<ushort>();
        for (int i = 0; i < map.TileCount; i++)
            if (map.SiteZone[i] != 0 && map.Claim[i] != 0) zonesClaimed.Add(map.SiteZone[i]);
        var pinned = new HashSet<ushort>();
        for (int i = 0; i < map.TileCount; i++)
        {
            ushort zone = map.SiteZone[i];
            if (zone == 0 || zonesClaimed.Contains(zone) || map.Lot[i] != 0 || map.Building[i] != 0) continue;
            if (pinned.Add(zone)) into[i] = Zot.NoClaim;
        }
    }

    static Zot OfLot(Map map, Lot lot, int i, IReadOnlyDictionary<int, LotCommute> commutes,
        Development development, Tuning t, bool unsold, IReadOnlyDictionary<int, HomeFacts> homes,
        IReadOnlyDictionary<int, ShopFacts> shops, Dictionary<ushort, (int Tiles, int Reserve)> claimed)
    {
        if (lot.Zone == Zone.Site)
        {
            // A site works its claim: none yet, or nothing left to take from it.
            if (!claimed.TryGetValue(lot.Id, out var claim)) return Zot.NoClaim;
            return claim.Reserve == 0 ? Zot.Exhausted : Zot.None;
        }
        if (map.Powered[i] == 0) return Zot.NoPower;
        if (map.RoadAccess[i] == 0) return Zot.NoRoad;
        switch (lot.Zone)
        {
            case Zone.Housing:
                // Nobody comes while there is no plant to work at or no road to reach it.
                if (map.Residents[i] == 0 && !development.Arrivals) return Zot.NoArrivals;
                if (!development.RoadOut) return Zot.NoWayOut;
                if (commutes.TryGetValue(i, out var commute) && commute.Workers > 0 && commute.Routed == 0)
                    return Zot.OutOfWork;
                return homes.TryGetValue(i, out var home) && home.Households.Length > 0
                    ? MoodZot(home, t) ?? Zot.None : Zot.None;
            case Zone.Manufacturing:
                // What is made and finds no buyer: the works has no way out to the market.
                return unsold || !development.RoadOut ? Zot.NoWayOut : Zot.None;
            default:
                if (!development.RoadOut) return Zot.NoWayOut;
                return shops.TryGetValue(i, out var shop) && shop.Short > 0 ? Zot.HelpWanted : Zot.None;
        }
    }

    /// <summary>The tiles that pin a zot of their own: those with one, under no lot or building.</summary>
    public static List<int> LandPins(Map map, Zot[] zots)
    {
        var pins = new List<int>();
        for (int i = 0; i < zots.Length && i < map.TileCount; i++)
            if (zots[i] != Zot.None && map.Lot[i] == 0 && map.Building[i] == 0)
                pins.Add(i);
        return pins;
    }

    /// <summary>The tile a building's pin stands on: its anchor.</summary>
    public static int PlantTile(Map map, Building b) => map.Index(b.X, b.Y);

    /// <summary>Whether a building can show a pin: a power plant, while the plant rules are on.</summary>
    public static bool HasPin(Building b, Tuning t) => t.PlantRules && t.SpecFor(b.Kind) is { PowerKw: > 0 };

    /// <summary>
    /// The service a home misses most, by the households' mean mood: the worst grief among
    /// water, shops, school, clinic, crime and commute — null when none of them grieves it.
    /// </summary>
    public static Zot? MoodZot(HomeFacts home, Tuning t)
    {
        if (home.Households.Length == 0) return null;
        var mood = home.MeanMood;
        var griefs = new (Zot Zot, double Effect)[]
        {
            (Zot.NoWater, mood.NoWater), (Zot.NoShop, mood.NoShop + mood.ShopDown), (Zot.NoSchool, mood.NoSchool),
            (Zot.NoClinic, mood.NoClinic), (Zot.Crime, mood.Crime),
            (Zot.LongCommute, home.FarFromWork ? mood.Commute : 0),
        };
        var worst = griefs.MinBy(g => g.Effect);
        return worst.Effect < 0 ? worst.Zot : null;
    }
}
