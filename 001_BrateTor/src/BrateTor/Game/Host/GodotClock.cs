/*
 * Keeps the game thread's copy of the simulation and updates it from each Snapshot through Apply.
 * A full snapshot builds a new Map at the snapshot's size, copies every plane into it, replaces
 * the export points, border, buildings, lots and households, and returns at once. Any other
 * snapshot overwrites the scalar figures and rosters, and replaces the optional views and export
 * points only when it carries them. It then diffs each plane it carries into the existing layers
 * cell by cell, and the MirrorChanges it returns lists the changed indices per plane. Lookups such
 * as BuildingAt, LotAt, EngineFor and GroundUnder read these planes and rosters, and the file also
 * declares the host's own event records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrateTor.Sim;

namespace BrateTor.Game.Host;

/// <summary>The game thread's copy of the sim's state, kept in step by the
/// snapshots the engine sends: the field planes, the rosters and the town's
/// figures, which the View reads.</summary>
public sealed class Mirror
{
    /// <summary>
    /// Starts as a one-by-one map, so Width, Height and TileCount are all 1 until the first full
    /// snapshot replaces it.
    /// </summary>
    public Map Map { get; private set; } = new Map(1, 1);
    public int Width => Map.Width;
    public int Height => Map.Height;
    public int TileCount => Map.TileCount;
    /// <summary>
    /// Overwritten by every snapshot; Date is worked out from it again on each read rather than
    /// stored.
    /// </summary>
    public int Tick { get; private set; }
    /// <summary>The game date of the current tick.</summary>
    public GameDate Date => GameDate.FromTick(Tick);
    public Speed Speed { get; private set; }
    public string Name { get; private set; } = "";
    /// <summary>The world seed.</summary>
    public uint Seed { get; private set; }
    public long Funds { get; private set; }
    public Census Census { get; private set; }
    public int PeakPopulation { get; private set; }
    public string[] Milestones { get; private set; } = Array.Empty<string>();
    public string[] MailRead { get; private set; } = Array.Empty<string>();
    /// <summary>The tick each <see cref="Milestones"/> line was earned, in the same order.</summary>
    public int[] MilestoneTicks { get; private set; } = Array.Empty<int>();
    public NewsLetter[] News { get; private set; } = Array.Empty<NewsLetter>();
    public int NegativeMonths { get; private set; }
    /// <summary>
    /// Four zeroed entries until the first snapshot, which replaces the array reference with the
    /// snapshot's own array.
    /// </summary>
    public double[] Demand { get; private set; } = new double[4];
    public SectorDemand SectorDemand { get; private set; } = new SectorDemand();
    public bool Brownout { get; private set; }
    public bool WaterShortage { get; private set; }
    public bool Bankrupt { get; private set; }
    /// <summary>
    /// Like Demand, four zeroes until a snapshot assigns its own array here.
    /// </summary>
    public int[] TaxRates { get; private set; } = new int[4];
    /// <summary>
    /// Empty until the first snapshot; after that it is whatever list the snapshot carried,
    /// assigned by reference.
    /// </summary>
    public IReadOnlyList<MonthlyBudget> BudgetHistory { get; private set; } = Array.Empty<MonthlyBudget>();
    public IReadOnlyList<MonthlyCensus> CensusHistory { get; private set; } = Array.Empty<MonthlyCensus>();
    public MonthlyBudget LastCycle { get; private set; }
    /// <summary>
    /// Tuning.Default until a snapshot supplies the sim's values.
    /// </summary>
    public Tuning Tuning { get; private set; } = Tuning.Default;
    public IReadOnlyList<Building> Buildings { get; private set; } = Array.Empty<Building>();
    /// <summary>
    /// Get-only and never swapped for a new table: Apply refills this one instance through Restore,
    /// so a reference taken to it stays current.
    /// </summary>
    public LotTable Lots { get; } = new LotTable();

    /// <summary>
    /// Apply compares the old and new value before assigning, which is how
    /// MirrorChanges.Development is set.
    /// </summary>
    public Development Development { get; private set; }
    public bool RebuildsCanStart { get; private set; }
    public bool OfficeRebuildsCanStart { get; private set; }
    public bool RebuildsGrowing { get; private set; }

    /// <summary>
    /// Delegates to the current Map, so after a full snapshot the index follows the new width.
    /// </summary>
    public int Index(int x, int y) => Map.Index(x, y);
    public bool InBounds(int x, int y) => Map.InBounds(x, y);

    // --- Read-only planes, for the renderer. ---
    public Layer<byte> Terrain => Map.Terrain;
    /// <summary>
    /// Each plane is read through Map on every access, so these follow the new map a full snapshot
    /// installs. The Sector, Claim and SiteZone planes are kept in Map as well, but they are
    /// reached only through Map itself.
    /// </summary>
    public Layer<byte> Ground => Map.Ground;
    public Layer<byte> Resource => Map.Resource;
    public Layer<byte> Reserve => Map.Reserve;
    public Layer<byte> ReserveCap => Map.ReserveCap;
    public Layer<byte> TreeKind => Map.TreeKind;
    public Layer<byte> TreeCap => Map.TreeCap;
    public Layer<byte> Trees => Map.Trees;
    public Layer<byte> Zone => Map.Zone;
    public Layer<byte> Density => Map.Density;
    public Layer<byte> ZoneFacing => Map.ZoneFacing;
    public Layer<byte> Network => Map.Network;
    public Layer<byte> Rail => Map.Rail;
    public Layer<byte> Deck => Map.Deck;
    public Layer<byte> Path => Map.Path;
    public Layer<ushort> Building => Map.Building;
    public Layer<ushort> Lot => Map.Lot;
    public Layer<byte> Built => Map.Built;
    public Layer<byte> Settle => Map.Settle;
    public Layer<ushort> Activity => Map.Activity;
    public Layer<ushort> Residents => Map.Residents;
    public Layer<byte> Vacant => Map.Vacant;
    public Layer<byte> Powered => Map.Powered;
    public Layer<byte> Watered => Map.Watered;
    public Layer<byte> RoadAccess => Map.RoadAccess;
    public Layer<byte> Pollution => Map.Pollution;
    public Layer<byte> LandValue => Map.LandValue;
    public Layer<byte> Desirability => Map.Desirability;
    public Layer<byte> DesirabilityMid => Map.DesirabilityMid;
    public Layer<byte> RetailDesirability => Map.RetailDesirability;
    public Layer<byte> RetailDesirabilityMid => Map.RetailDesirabilityMid;
    public Layer<byte> OfficeDesirability => Map.OfficeDesirability;
    public Layer<byte> Noise => Map.Noise;
    public Layer<byte> PoliceCover => Map.PoliceCover;
    public Layer<byte> Crime => Map.Crime;
    public Layer<byte> FireCover => Map.FireCover;
    public Layer<byte> Burning => Map.Burning;
    public Layer<byte> Rubble => Map.Rubble;
    public Layer<byte> Traffic => Map.Traffic;
    public Layer<ushort> Volume => Map.Volume;
    public Layer<ushort> Foot => Map.Foot;
    public Layer<byte> RailLoad => Map.RailLoad;
    public Layer<byte> Elevation => Map.Elevation;

    /// <summary>
    /// Assigned from every snapshot, full or not, together with FreeEngines and EnginesHome.
    /// </summary>
    public IReadOnlyList<EngineView> Engines { get; private set; } = Array.Empty<EngineView>();
    public IReadOnlyDictionary<ushort, int> EnginesHome { get; private set; } = new Dictionary<ushort, int>();
    public int FreeEngines { get; private set; }

    /// <summary>The engine belonging to the given depot lot, skipping retired ones; null when none.</summary>
    public EngineView? EngineFor(ushort lot)
    {
        // Linear scan in roster order; the first view for the lot whose state is not Back wins.
        // With views for lot 7 in states Back and then another state, the second one is returned.
        foreach (var view in Engines)
            if (view.Lot == lot && view.State != EngineState.Back) return view;
        return null;
    }

    /// <summary>
    /// RouteView.None until a snapshot carries routes; a snapshot without them leaves the last
    /// routes in place.
    /// </summary>
    public RouteView Routes { get; private set; } = RouteView.None;

    /// <summary>The per-lot commute figures, keyed by lot id.</summary>
    public IReadOnlyDictionary<int, LotCommute> Commutes { get; private set; }
        = new Dictionary<int, LotCommute>();

    /// <summary>
    /// Like Routes, this keeps its last value whenever a snapshot carries no facts.
    /// </summary>
    public TownFacts Facts { get; private set; } = TownFacts.None;
    public JobReach JobReach { get; private set; } = JobReach.None;
    /// <summary>
    /// Scans the whole roster on each call; nothing is cached.
    /// </summary>
    public bool HasBrateTor => Buildings.Any(b => b.Kind == BuildingKind.BrateTor);
    public bool HasMayorsHouse => Buildings.Any(b => b.Kind == BuildingKind.MayorsHouse);

    /// <summary>The building owning a tile index (null when none), from the roster.</summary>
    public Building? BuildingAt(int i)
    {
        // Zero in the Building plane means no building covers the tile.
        var id = Building[i];
        if (id == 0) return null;
        // Matches the plane's id against the roster by linear search, so an id with no roster
        // entry also yields null.
        foreach (var b in Buildings) if (b.Id == id) return b;
        return null;
    }

    /// <summary>The lot owning a tile index; null when none.</summary>
    public Lot? LotAt(int i)
    {
        // Zero means no lot; an id that the table cannot resolve also gives null.
        var id = Lot[i];
        return id != 0 && Lots.TryGet(id, out var lot) ? lot : null;
    }

    /// <summary>What the lot's tiles cover: the most common ground type under
    /// its footprint, the lowest type on a tie.</summary>
    public Ground GroundUnder(Lot lot) => (Ground)lot.Tiles().GroupBy(t => Ground[Index(t.X, t.Y)])
        .OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;

    /// <summary>Adopts a snapshot and reports what it changed.</summary>
    public MirrorChanges Apply(Snapshot s)
    {
        // Full is recorded first because the full path returns before any per-plane lists are
        // filled.
        var changed = new MirrorChanges { Full = s.Full };
        // Every field from here to EnginesHome is overwritten unconditionally, in full and partial
        // snapshots alike.
        Tick = s.Tick;
        Speed = s.Speed;
        Name = s.Name;
        Seed = s.Seed;
        Funds = s.Funds;
        Census = s.Census;
        PeakPopulation = s.PeakPopulation;
        Milestones = s.Milestones;
        MailRead = s.MailRead;
        MilestoneTicks = s.MilestoneTicks;
        News = s.News;
        NegativeMonths = s.NegativeMonths;
        Demand = s.Demand;
        SectorDemand = s.SectorDemand;
        Brownout = s.Brownout;
        WaterShortage = s.WaterShortage;
        Bankrupt = s.Bankrupt;
        TaxRates = s.TaxRates;
        BudgetHistory = s.BudgetHistory;
        CensusHistory = s.CensusHistory;
        LastCycle = s.LastCycle;
        // The comparison must come before the assignment on the next line; swapped, the flag would
        // always be false.
        changed.Development = Development != s.Development;
        Development = s.Development;
        RebuildsCanStart = s.RebuildsCanStart;
        OfficeRebuildsCanStart = s.OfficeRebuildsCanStart;
        RebuildsGrowing = s.RebuildsGrowing;
        Tuning = s.Tuning;
        Engines = s.Engines;
        FreeEngines = s.FreeEngines;
        EnginesHome = s.EnginesHome;
        // A null view means "unchanged": the previous value is kept and its flag stays false.
        if (s.Routes is not null) { Routes = s.Routes; changed.Routes = true; }
        if (s.Commutes is not null) { Commutes = s.Commutes; changed.Commutes = true; }
        if (s.Facts is not null) { Facts = s.Facts; changed.Facts = true; }
        if (s.JobReach is not null) { JobReach = s.JobReach; changed.JobReach = true; }
        if (s.Full)
        {
            // A full snapshot replaces the map whole.
            Map = new Map(s.Width, s.Height);
            // Each plane is copied into the new map's raw storage, so the mirror does not hold the
            // snapshot's plane arrays.
            s.Terrain.CopyTo(Map.Terrain.Raw);
            s.Ground.CopyTo(Map.Ground.Raw);
            s.Resource.CopyTo(Map.Resource.Raw);
            s.Reserve.CopyTo(Map.Reserve.Raw);
            s.ReserveCap.CopyTo(Map.ReserveCap.Raw);
            s.TreeKind.CopyTo(Map.TreeKind.Raw);
            s.TreeCap.CopyTo(Map.TreeCap.Raw);
            s.Trees.CopyTo(Map.Trees.Raw);
            s.Zone.CopyTo(Map.Zone.Raw);
            s.Density.CopyTo(Map.Density.Raw);
            s.ZoneFacing.CopyTo(Map.ZoneFacing.Raw);
            s.Network.CopyTo(Map.Network.Raw);
            s.Rail.CopyTo(Map.Rail.Raw);
            s.Deck.CopyTo(Map.Deck.Raw);
            s.Path.CopyTo(Map.Path.Raw);
            s.Building.CopyTo(Map.Building.Raw);
            s.Lot.CopyTo(Map.Lot.Raw);
            s.Built.CopyTo(Map.Built.Raw);
            s.Settle.CopyTo(Map.Settle.Raw);
            s.Activity.CopyTo(Map.Activity.Raw);
            s.Residents.CopyTo(Map.Residents.Raw);
            s.Vacant.CopyTo(Map.Vacant.Raw);
            s.Powered.CopyTo(Map.Powered.Raw);
            s.Watered.CopyTo(Map.Watered.Raw);
            s.RoadAccess.CopyTo(Map.RoadAccess.Raw);
            s.Pollution.CopyTo(Map.Pollution.Raw);
            s.LandValue.CopyTo(Map.LandValue.Raw);
            s.Desirability.CopyTo(Map.Desirability.Raw);
            s.DesirabilityMid.CopyTo(Map.DesirabilityMid.Raw);
            s.RetailDesirability.CopyTo(Map.RetailDesirability.Raw);
            s.RetailDesirabilityMid.CopyTo(Map.RetailDesirabilityMid.Raw);
            s.OfficeDesirability.CopyTo(Map.OfficeDesirability.Raw);
            s.Noise.CopyTo(Map.Noise.Raw);
            s.PoliceCover.CopyTo(Map.PoliceCover.Raw);
            s.Crime.CopyTo(Map.Crime.Raw);
            s.FireCover.CopyTo(Map.FireCover.Raw);
            s.Burning.CopyTo(Map.Burning.Raw);
            s.Rubble.CopyTo(Map.Rubble.Raw);
            s.Traffic.CopyTo(Map.Traffic.Raw);
            s.Volume.CopyTo(Map.Volume.Raw);
            s.Foot.CopyTo(Map.Foot.Raw);
            s.RailLoad.CopyTo(Map.RailLoad.Raw);
            s.Sector.CopyTo(Map.Sector.Raw);
            s.Claim.CopyTo(Map.Claim.Raw);
            s.SiteZone.CopyTo(Map.SiteZone.Raw);
            s.Elevation.CopyTo(Map.Elevation.Raw);
            // The map was just created, so the points are added without the Clear the partial path
            // performs.
            Map.ExportPoints.AddRange(s.ExportPoints);
            Map.Border = s.Border;
            Buildings = s.Buildings;
            Lots.Restore(s.Lots);
            Lots.RestoreHouseholds(s.Households, 1);
            // The per-plane index lists stay empty on this path, so Full is the only sign that
            // every plane changed.
            changed.Buildings = changed.Lots = true;
            // Returning here skips the diff pass and the optional roster handling below.
            return changed;
        }
        // A null list leaves the current export points alone; a non-null list replaces them whole,
        // including with an empty one.
        if (s.ExportPoints is not null)
        {
            Map.ExportPoints.Clear();
            Map.ExportPoints.AddRange(s.ExportPoints);
        }
        // Otherwise each plane is updated in place, cell by cell.
        Diff(Map.Terrain, s.Terrain, changed.Terrain);
        Diff(Map.Resource, s.Resource, changed.Resource);
        Diff(Map.Reserve, s.Reserve, changed.Reserve);
        Diff(Map.ReserveCap, s.ReserveCap, changed.ReserveCap);
        Diff(Map.TreeKind, s.TreeKind, changed.TreeKind);
        Diff(Map.TreeCap, s.TreeCap, changed.TreeCap);
        Diff(Map.Trees, s.Trees, changed.Trees);
        Diff(Map.Zone, s.Zone, changed.Zone);
        Diff(Map.Density, s.Density, changed.Density);
        Diff(Map.ZoneFacing, s.ZoneFacing, changed.ZoneFacing);
        Diff(Map.Network, s.Network, changed.Network);
        Diff(Map.Rail, s.Rail, changed.Rail);
        Diff(Map.Deck, s.Deck, changed.Deck);
        Diff(Map.Path, s.Path, changed.Path);
        Diff(Map.Building, s.Building, changed.Building);
        Diff(Map.Lot, s.Lot, changed.Lot);
        Diff(Map.Built, s.Built, changed.Built);
        Diff(Map.Settle, s.Settle, changed.Settle);
        Diff(Map.Activity, s.Activity, changed.Activity);
        Diff(Map.Residents, s.Residents, changed.Residents);
        Diff(Map.Vacant, s.Vacant, changed.Vacant);
        Diff(Map.Powered, s.Powered, changed.Powered);
        Diff(Map.Watered, s.Watered, changed.Watered);
        Diff(Map.RoadAccess, s.RoadAccess, changed.RoadAccess);
        Diff(Map.Pollution, s.Pollution, changed.Pollution);
        Diff(Map.LandValue, s.LandValue, changed.LandValue);
        Diff(Map.Desirability, s.Desirability, changed.Desirability);
        Diff(Map.DesirabilityMid, s.DesirabilityMid, changed.DesirabilityMid);
        Diff(Map.RetailDesirability, s.RetailDesirability, changed.RetailDesirability);
        Diff(Map.RetailDesirabilityMid, s.RetailDesirabilityMid, changed.RetailDesirabilityMid);
        Diff(Map.OfficeDesirability, s.OfficeDesirability, changed.OfficeDesirability);
        Diff(Map.Noise, s.Noise, changed.Noise);
        Diff(Map.PoliceCover, s.PoliceCover, changed.PoliceCover);
        Diff(Map.Crime, s.Crime, changed.Crime);
        Diff(Map.FireCover, s.FireCover, changed.FireCover);
        Diff(Map.Burning, s.Burning, changed.Burning);
        Diff(Map.Rubble, s.Rubble, changed.Rubble);
        Diff(Map.Traffic, s.Traffic, changed.Traffic);
        Diff(Map.Volume, s.Volume, changed.Volume);
        Diff(Map.Foot, s.Foot, changed.Foot);
        Diff(Map.RailLoad, s.RailLoad, changed.RailLoad);
        Diff(Map.Elevation, s.Elevation, changed.Elevation);
        Diff(Map.Sector, s.Sector, changed.Sector);
        Diff(Map.Claim, s.Claim, changed.Claim);
        Diff(Map.SiteZone, s.SiteZone, changed.SiteZone);
        Diff(Map.Ground, s.Ground, changed.Ground);
        // In a partial snapshot the building roster and lot table are optional, and each is
        // replaced only when present.
        if (s.Buildings is not null) { Buildings = s.Buildings; changed.Buildings = true; }
        if (s.Lots is not null) { Lots.Restore(s.Lots); changed.Lots = true; }
        // Households are restored whenever present, even when no lot table came with them, and no
        // change flag is set for them.
        if (s.Households is not null) Lots.RestoreHouseholds(s.Households, 1);
        return changed;
    }

    /// <summary>Copies the changed cells of one plane into the current layer and
    /// records their indices; a plane the snapshot did not carry is skipped.</summary>
    private static void Diff<T>(Layer<T> current, T[]? next, List<int> changed) where T : unmanaged, IEquatable<T>
    {
        // A missing plane means nothing in it changed.
        if (next is null) return;
        // Writes go straight into the layer's raw array, so the Layer object and any reference to
        // it stay the same.
        var cur = current.Raw;
        // The loop runs over next, so next must be no longer than the current layer. Example:
        // current [3,5,7] and next [3,6,7] set cell 1 to 6 and add index 1 to changed.
        for (var i = 0; i < next.Length; i++)
            if (!cur[i].Equals(next[i]))
            {
                cur[i] = next[i];
                changed.Add(i);
            }
    }
}

/// <summary>What the host reports that is not a change to the sim.</summary>
public sealed record TownSaved : SimEvent;
/// <summary>
/// Pairs a HostFailure kind with a free-text detail; as a SimEvent subtype it can go wherever sim
/// events are carried.
/// </summary>
public sealed record HostError(HostFailure What, string Detail) : SimEvent;

/// <summary>The autosave's outcomes: a save has begun, and it has been written.</summary>
public sealed record AutosaveStarted : SimEvent;
/// <summary>
/// Neither autosave record carries data, so the record type alone is the message.
/// </summary>
public sealed record TownAutoSaved : SimEvent;
