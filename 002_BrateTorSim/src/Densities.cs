using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateTor.Sim;

/// <summary>
/// Every as-built read of a lot's density, one place that names (mutated 1.0's densityName,
/// buildingTopDensity, densityUnlocked, cellBuildingType pairings, landValueForSq,
/// minWidthForDensity): the growth pass gating the grows on in progress, the demand bars reading
/// slack capacity, the navigator titling it, and the map drawing the right surface for it.
/// Opinions carry the values: doc 16.
/// </summary>
public static class Densities
{
    /// Single family, the day one house zone.
    public const Density Neighborhood = Density.Single;

    /// Middens in sequence. Community is townhouses: 1.0's density 1 with its unit mix.
    public const Density Community = Density.Multi;

    /// Walk-up in sequence.
    public const Density Regional = Density.WalkUp;

    /// Housing middens: the parity catalog's names for single-family, townhouses, and walk-up,
    /// kept as readable aliases.
    public const Density Low = Density.Single;
    /// <summary>
    /// These aliases share values with Community and Regional, so Name's retail and manufacturing
    /// cases match the same densities.
    /// </summary>
    public const Density Medium = Density.Multi;
    public const Density High = Density.WalkUp;

    /// Office's in sequence: a lawn parcel, a duplex floor, a triplex floor, highest rises.
    public const Density OfficePark = Density.Single;
    public const Density OfficeWalkUp = Density.Multi;
    public const Density OfficeMidRise = Density.WalkUp;
    /// <summary>
    /// Office names sit off the enum's own: WalkUp is the office Mid-Rise, MidRise its High-Rise
    /// and HighRise its Tower.
    /// </summary>
    public const Density OfficeHighRise = Density.MidRise;
    public const Density OfficeTower = Density.HighRise;

    /// The home types a housing density builds.
    public static HomeType[] Types(Density density) => density switch
    {
        Density.Single => [HomeType.House],
        Density.Multi => [HomeType.Duplex, HomeType.Triplex, HomeType.Rowhouses],
        Density.WalkUp => [HomeType.WalkUp],
        Density.HighRise => [HomeType.HighRise],
        _ => [],
    };

    /// The per-lot rule's label: one lawn parcel building one office, no matter the size.
    public static HomeType OfficeType(Density density) => density switch
    {
        Density.Single => HomeType.OfficePark,
        Density.Multi => HomeType.OfficeWalkUp,
        _ => HomeType.None,
    };

    /// The housing density a home type belongs to; any other type has none.
    public static Density DensityOf(HomeType type) => type switch
    {
        HomeType.House => Density.Single,
        HomeType.Duplex or HomeType.Triplex or HomeType.Rowhouses => Density.Multi,
        HomeType.WalkUp => Density.WalkUp,
        HomeType.HighRise => Density.HighRise,
        _ => Density.None,
    };

    /// A type's required frontage in lot width: the fit gate, per type now that the middens mix
    /// widths on one lot.
    public static int MinWidth(HomeType type) => type switch
    {
        HomeType.Duplex or HomeType.Triplex => 2,
        HomeType.Rowhouses => 3,
        _ => 1,
    };

    /// A density's required frontage for the given zone: the housing tunings per midden, the
    /// office widths per tier. Other zones and invalid densities need 1.
    public static int MinWidth(Zone zone, Density density, Tuning t)
        => Valid(zone, density)
            ? zone == Zone.Housing
                ? Math.Max(1, t.DensityMinWidth[(int)density])
                : zone == Zone.Office ? Math.Max(1, t.OfficeMinWidth[(int)density]) : 1
            : 1;

    /// Housing's land-value margin by density (zero the others': no value margin, park or
    /// skyscraper): what a density has to clear before a spot is eligible, read by the growth
    /// pass's baker.
    public static int MinLandValue(Zone zone, Density density, Tuning t)
        => zone == Zone.Housing && Valid(zone, density) ? t.DensityMinLv[(int)density] : 0;

    /// The mixed-use add-on's floor per density, both zones wearing it (doc 20); other zones
    /// and unowned slots 0.
    public static int MinActivity(Zone zone, Density density, Tuning t)
        => zone switch
        {
            Zone.Housing => Valid(zone, density) ? t.DensityMinActivity[(int)density] : 0,
            Zone.Office => Valid(zone, density) ? t.OfficeMinActivity[(int)density] : 0,
            _ => 0,
        };

    /// The top rung (max density) per zone: office runs one to five, housing one to six (doc 21).
    public static int Top(Zone zone) => zone switch
    {
        Zone.Housing => 6,
        Zone.Retail or Zone.Manufacturing => 3,
        Zone.Office => 5,
        _ => 0
    };

    /// Whether a density exists for a zone (doc 16).
    public static bool Has(Zone zone) => Top(zone) > 0;

    /// Whether a density is a rung for the zone.
    public static bool Valid(Zone zone, Density density) => density is >= Density.Single and var d && (int)d <= Top(zone);

    /// A density's display name within its zone.
    public static string Name(Zone zone, Density density) => zone switch
    {
        Zone.Retail => density switch
        {
            Neighborhood => "Neighborhood",
            Community => "Community",
            Regional => "Regional",
            _ => "None",
        },
        Zone.Manufacturing => density switch
        {
            Low => "Low",
            Medium => "Medium",
            High => "High",
            _ => "None",
        },
        Zone.Office => density switch
        {
            OfficePark => "Office Park",
            OfficeWalkUp => "Walk-up",
            OfficeMidRise => "Mid-Rise",
            OfficeHighRise => "High-Rise",
            OfficeTower => "Tower",
            _ => "None",
        },
        Zone.Housing => density switch
        {
            Density.WalkUp => "Walk-up",
            Density.MidRise => "Mid-Rise",
            Density.HighRise => "High-Rise",
            _ => density.ToString(),
        },
        _ => "None",
    };

    /// Whether a density is open to zone: its milestone opener read, or else its population
    /// rung reached (zero is open from the start, negative never).
    public static bool Unlocked(Zone zone, Density density, IReadOnlyCollection<string> read, Tuning t)
    {
        // An invalid density stays locked even when it has an opener.
        if (!Valid(zone, density))
            return false;

        string opener = Milestones.DensityOpener(zone, density);
        // With an opener, only that milestone counts and the population rung is not consulted; a
        // null read list keeps it locked.
        if (opener != null)
            return read != null && read.Contains(opener);

        // The table is indexed by zone index, then by the density's rung number.
        int opens = t.DensityUnlock[zone.Index()][(int)density];
        // Zero opens from the start and a negative value never does; a positive one needs a read
        // milestone whose population equals it exactly, not one above it.
        return opens == 0 || opens > 0 && read != null && read.Any(id => Milestones.Population(id, t) == opens);
    }

    /// The cost of zoning one square at a density; zero for an invalid one.
    public static long ZoneCost(Zone zone, Density density, Tuning t)
        => Valid(zone, density) ? t.DensityZoneCost[zone.Index()][(int)density] : 0;

    /// The common as-built reads, answered on the grid.

    /// A lot's as-built density, read from any of its tiles (the block is homogeneous).
    public static Density Built(Map map, Lot lot)
        => (Density)map.Built[map.Index(lot.X, lot.Y)];

    /// A lot's mean land value over its tiles, the rule good-part tests against (1.0's
    /// landValueForLot).
    public static double LandValue(Map map, Lot lot)
    {
        double sum = 0;
        foreach (var t in lot.Tiles())
            sum += map.LandValue[map.Index(t.X, t.Y)];
        return sum / lot.Area;
    }

    /// The households the built housing lots could hold in total (1.0's resPop): a household per
    /// worker, parity's homeWorkerPopulation formula on the simulated units declared at build
    /// (residents v2: occupancy happens at birth). The wait in the condition panel's count.
    public static int TownHomes(Map map, LotTable lots, Tuning t)
    {
        int pop = 0;
        foreach (var lot in lots.All)
        {
            // Only housing lots hold homes; other zones add nothing.
            if (lot.Zone != Zone.Housing)
                continue;
            pop += OccupancyPass.Homes(map, lot, t);
        }
        return pop;
    }

    /// TownHomes by built density: index 0 unused, then one entry per housing rung.
    public static int[] HomesByDensity(Map map, LotTable lots, Tuning t)
    {
        // The array is sized Top+1 so the rung number indexes it directly: housing's top of 6
        // gives seven slots, with slot 0 unused. Built reads only the lot's first tile.
        var homes = new int[Top(Zone.Housing) + 1];
        foreach (var lot in lots.All)
            if (lot.Zone == Zone.Housing)
                homes[(int)Built(map, lot)] += OccupancyPass.Homes(map, lot, t);
        return homes;
    }

    /// <summary>
    /// Only the width is checked against the frontage rule; the shape's depth never gates a fit.
    /// </summary>
    public static bool ShapeFits(LotShape shape, Zone zone, Density density, Tuning t)
        => shape.W >= MinWidth(zone, density, t);

    /// The shapes a density's builds may draw: the zone's catalog (doc 17) filtered to the
    /// frontage the density needs, so a 1x2 sliver never rolls a townhouse (1.0's lots.length
    /// swept the full catalog). Read once per density by the bakers, never per frame.
    public static LotShape[] Shapes(Zone zone, Density density, Tuning t)
    {
        var shapes = t.LotShapes[zone.Index()];
        int min = MinWidth(zone, density, t);
        // At a minimum of 1 the tuning's own array is returned, not a copy, so callers must not
        // write into it.
        return min <= 1 ? shapes : shapes.Where(s => s.W >= min).ToArray();
    }

    /// Which of a zone's types a frontage holds: the filter the midden builds wear, so an odd
    /// lone cell builds a width-one house (doc 37; MinWidth's per type rule).
    public static HomeType[] TypesFitting(Density density, int frontage)
        => Types(density).Where(type => MinWidth(type) <= frontage).ToArray();
}
