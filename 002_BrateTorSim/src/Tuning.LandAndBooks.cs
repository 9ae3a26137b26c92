using System.Collections.Generic;
using static BrateTor.Sim.TownCore;

namespace BrateTor.Sim;

/// <summary>
/// The one place the game's balancing numbers live: the land around the town — how big it
/// is, how rough, where the rivers/lakes/sea are — and the BrateTor's books: the building
/// list (with prices, upkeep, and the buildings' income), the BrateTor's tax rates, the
/// barge haul, the line/rail prices, the running-costs window
/// (<see cref="CensusHistoryMonths"/>), and the terraforming and bridge prices. Everything
/// tunes through THIS record — the sim takes what it needs as parameters, so there are no
/// globals to keep in sync. These are InitOnly — read at worldgen and sim/run start, never
/// changed mid-run. Tests use those properties (plus <see cref="Catalog"/> /
/// <see cref="SpecFor"/>) rather than naming numbers.
/// </summary>
public sealed partial record Tuning
{
    // Size this many tiles across per generation "worth".
    public int GenWorthTiles { get; init; } = 34;
    public int HighwayEntriesMin { get; init; } = 2;
    public int HighwayEntriesMax { get; init; } = 3;
    public int EntrySpacing { get; init; } = 40;   // a tile every this many steps along a side
    public int BorderBand { get; init; } = 5;      // no tiles within this of a neighbouring region's edge
    public int CrossingGap { get; init; } = 5;     // the other side gets nothing opposite an exit
    public int RegionSize { get; init; } = 38;
    public int CitySize { get; init; } = 38;
    public double GenRiverCatchment { get; init; } = 0.55;
    public int GenLakeFlow { get; init; } = 50;
    public double GenRiverWander { get; init; } = 0.05;
    public double GenRiverWiden { get; init; } = 0.35;
    public int GenRiverWidthMax { get; init; } = 3;
    // A share of land banks up to the water as sand (a patch of width along each
    // waterway, the band that wobbles into wavy bays) — bigger where it's flat,
    // smaller in the hills.
    public double GenBeachShare { get; init; } = 0.25; public int GenBeachWidth { get; init; } = 3;
    public int GenBeachPatch { get; init; } = 20;
    public double GenRockShoreShare { get; init; } = 0.20;
    public int GenRockShoreWidth { get; init; } = 2;
    public double GenDesertChance { get; init; } = 0.10;
    public double GenDesertShare { get; init; } = 0.30;
    public double GenDesertScrub { get; init; } = 0.08;
    public int GenDesertTreeGap { get; init; } = 7;
    public double GenOasesPerTown { get; init; } = 3.0;
    public int GenOasisRadius { get; init; } = 4;
    public int GenOasisSpacing { get; init; } = 12;
    // The narrow margin of dry land following each waterway's edge (the width beyond the
    // channel): trees with a chance to gap some into short grass, so a river wears a wooded
    // verge cut with breaks. Also how far a grove's drink reaches.
    public int GenRiverStripWidth { get; init; } = 2;
    // The margin is used only at this possibility OFF its full value — so a rim tile
    // with one full-margin neighbour still thins (its edge reads ragged), while an
    // isolated one mostly keeps its trees.
    public int GenRiverStripFringe { get; init; } = 3;
    // The chance a region (every region, every town) holds a small lake of its own.
    public double GenRegionLakeShare { get; init; } = 0.6;
    public int GenCoastSidesMin { get; init; } = 0;
    public int GenCoastSidesMax { get; init; } = 2;
    // How deep the sea's edge runs: the coast band is this many regions wide.
    public double GenCoastReach { get; init; } = 1.5;
    // The sea's lot of fish around a sea town: up to this many tiles out (walkable,
    // unclaimed water tiles of the town's own water component) feed its fishers.
    public int GenSeaFishRange { get; init; } = 8;
    /// <summary>
    /// With no initializer here, the constructor sets them to 0.15 and 0.4.
    /// </summary>
    public double CityMinLand { get; init; }
    public double CityMinFlat { get; init; }
    // The steepest a town gets: the tallest the mountain reach's blend ever takes a corner,
    // and the ceiling on both the plain uphill ring's staircase and the terraced tier's
    // plateaus. TownState's `HighestWorld+1 ≤ MaxHeight` assertion fails if HighestWorld
    // gets close to this.
    public int HeightMax { get; init; } = 64;
    public int HeightMaxStep { get; init; } = 50;  // a tile is this many units above another
    public double GenHillShare { get; init; } = 0.25;
    public int GenTerraces { get; init; } = 5;
    public int GenTerraceStep { get; init; } = 15;
    // Land this many tiles or more from any water is "the rock" — the next height up,
    // above the style's plateaus.
    public int GenRockLevel { get; init; } = 3;
    public int GenShoreDrop { get; init; } = -16;  // urban straight: drop to the sea's edge
    // Coastal "swells": the natural banks along the shore — a few levels high, rolling in
    // and out, smeared to soft-edged banks.
    public int GenSwellLevels { get; init; } = 1;
    public double GenSwellScale { get; init; } = 0.9;
    public int GenSwellShore { get; init; } = 0;  // the shore band's level (the blend's 0.6/0.4 weights are fixed in sim code)
    public double GenHillGentle { get; init; } = .15; public double GenHillSteep { get; init; } = .2;
    // The green Terraform dial's tunable price — one step, anywhere it's carried.
    public long TerraformCost { get; init; } = 2000;
    public int CrossingHaul { get; init; } = 10;  // the long barge's price per flatbed delivery

    /// <summary>The building list: the BrateTor's own buildings (the origin
    /// seat) plus the County's seats (which the <see cref="County"/> commission may found and
    /// the BrateTor runs then).</summary>
    public IReadOnlyList<BuildingSpec> Catalog { get; init; } = CatalogFrom(34);

    /// <summary>The spec for a kind that's in the catalog, or null if there's none.</summary>
    public BuildingSpec SpecFor(BuildingKind kind)
    {
        // A linear scan, so the first catalog entry with a matching kind wins if two share one.
        // Null comes back both for an absent kind and for an empty catalog, so callers must check
        // before using the spec.
        foreach (BuildingSpec b in Catalog) if (b.Kind == kind) return b;
        return null;
    }

    /// <summary>
    /// Funds and build prices are long, while upkeep rates are double, so monthly charges can carry
    /// fractions that one-off prices cannot.
    /// </summary>
    public long StartFunds { get; init; } = 500;
    // Ribbon prices: one per road tier, each sticking to its own town kind, plus the
    // plain walkway for neighbourhoods that runs along every town kind.
    public long RoadCost { get; init; } = 40;
    public long StreetCost { get; init; } = 125;
    public long DirtCost { get; init; } = 40;
    public long TrailCost { get; init; } = 12;
    public long WalkwayCost { get; init; } = 5;
    /// <summary>
    /// This is a one-off price per mile, unlike LineUpkeep, which recurs monthly. For example, a
    /// 3-mile line costs 15 to build and then 0.6 a month at the default upkeep.
    /// </summary>
    public long LineCost { get; init; } = 10;    // power line per mile
    public long RailCost { get; init; } = 24;    // rail per mile
    public long SiteCost { get; init; } = 3000;  // founding a branch town on a surveyed site
    public long ClaimCost { get; init; } = 500;  // claiming a surveyed non-land inholding
    // Ribbon upkeep, dinar per MILE per month.
    public double RoadUpkeep { get; init; } = 12;    // cargo road & plank road alike
    public double StreetUpkeep { get; init; } = 12; // paved-and-lit street
    public double DirtUpkeep { get; init; } = 30;    // gravel road
    public double TrailUpkeep { get; init; } = 12;   // path or city sidewalk
    public double WalkwayUpkeep { get; init; } = 8;  // the walkway kind
    public double LineUpkeep { get; init; } = 12;   // power line: just a touch above a road, so a
                                               // trunk line never happens to turn a small town
                                               // in the red
    public double RailUpkeep { get; init; } = 36;    // rail only comes with an operator
    // Bridging cost and upkeep.
    public int BridgeMax { get; init; } = 4;     // deepest gap bridged (tiles wide)
    public long BridgeCost { get; init; } = 5;
    public double BridgeUpkeep { get; init; } = 0.2;
    // A town whose months close in debt this many times in a row goes bankrupt.
    public int BankruptMonths { get; init; } = 3;
    // How much of the kept day-by-day budget history (flow, held, debt, the cost and income
    // pieces) is kept, in months.
    public int BudgetHistoryMonths { get; init; } = 24;
    /// <summary>
    /// With no initializer here, the constructor sets it to 120, so the running-costs window holds
    /// ten years by default.
    /// </summary>
    public int CensusHistoryMonths { get; init; }
    /// <summary>
    /// With no initializer this stays null unless a Tuning sets it. Init only blocks replacing the
    /// array, not writing its elements, and record equality compares the array reference rather
    /// than its contents.
    /// </summary>
    public double[] TaxYield { get; init; }
    public double ExportTaxShare { get; init; } = 0.6;
    /// <summary>
    /// Null unless set at construction, like TaxYield. The same caveats apply: its elements stay
    /// writable mid-run, and two Tunings with equal contents but separate arrays compare unequal.
    /// </summary>
    public double[] TaxWealth { get; init; }
}
