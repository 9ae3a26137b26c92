/*
 * Packs one frame of city state for the view, copying from the sim's City so the view never holds
 * arrays the sim keeps writing. Capture copies the scalars and lists on every call, but a per-tile
 * layer only when the capture is full or that layer is dirty; afterwards it clears the dirty
 * flags. So each layer is shipped once per change, and a second incremental capture with nothing
 * changed leaves every layer null. MergeOlder folds an older queued snapshot into a newer one, so
 * a frame the view skipped still hands its layers on. Capture itself leaves Routes, Commutes,
 * Facts and JobReach null.
 */
using BrateTor.Sim;

namespace BrateTor.Game.Host;

/// <summary>
/// One frame of the city, handed from the sim to the view. A full snapshot ships everything;
/// incremental ones ship only the layers that changed since the last capture (null means unchanged —
/// see <see cref="Layer{T}.Dirty"/>), and a null per-id array means its ledger is unchanged.
/// </summary>
public sealed class Snapshot
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    /// <summary>
    /// Settable rather than init-only because MergeOlder ORs the older snapshot's flag into it.
    /// </summary>
    public bool Full { get; set; }
    public required int Tick { get; init; }
    /// <summary>
    /// Worked out from Tick on each read, so it can never disagree with Tick.
    /// </summary>
    public GameDate Date => GameDate.FromTick(Tick);
    public required Speed Speed { get; init; }
    public required string Name { get; init; }
    public required uint Seed { get; init; }
    public required long Funds { get; init; }
    public required Census Census { get; init; }
    public int PeakPopulation { get; init; }

    /// <summary>The milestones reached so far; empty unless the capture filled them.</summary>
    public string[] Milestones { get; init; } = [];
    public string[] MailRead { get; init; } = [];
    public int[] MilestoneTicks { get; init; } = [];

    /// <summary>The recent city news.</summary>
    public NewsLetter[] News { get; init; } = [];
    public int NegativeMonths { get; init; }
    /// <summary>
    /// Capture clones this array, so later demand updates in the sim leave the view's copy alone.
    /// </summary>
    public required double[] Demand { get; init; }
    public required SectorDemand SectorDemand { get; init; }
    public required bool Brownout { get; init; }
    public required bool WaterShortage { get; init; }
    public required bool Bankrupt { get; init; }

    /// <summary>
    /// Cloned in Capture for the same reason as Demand.
    /// </summary>
    public required int[] TaxRates { get; init; }

    public required MonthlyBudget[] BudgetHistory { get; init; }

    public MonthlyCensus[] CensusHistory { get; init; } = [];
    public MonthlyBudget LastCycle { get; init; }

    public required Development Development { get; init; }
    public required bool RebuildsCanStart { get; init; }
    public required bool OfficeRebuildsCanStart { get; init; }
    /// <summary>
    /// Computed by RebuildPass.Growing at capture time rather than copied from a City field.
    /// </summary>
    public required bool RebuildsGrowing { get; init; }
    public required Tuning Tuning { get; init; }

    /// <summary>Per-tile layers: each arrives when its layer changed, or on a full snapshot; null otherwise.</summary>
    public byte[]? Terrain { get; set; }
    public byte[]? Ground { get; set; }
    public byte[]? Resource { get; set; }
    public byte[]? Reserve { get; set; }
    public byte[]? ReserveCap { get; set; }
    public byte[]? TreeKind { get; set; }
    public byte[]? TreeCap { get; set; }
    public byte[]? Trees { get; set; }
    public byte[]? Zone { get; set; }
    public byte[]? Density { get; set; }
    public byte[]? ZoneFacing { get; set; }
    public byte[]? Network { get; set; }
    public byte[]? Rail { get; set; }
    public byte[]? Deck { get; set; }
    public byte[]? Path { get; set; }
    /// <summary>
    /// An id layer whose ledger is Buildings; Capture fills the ledger only when it copies this
    /// layer.
    /// </summary>
    public ushort[]? Building { get; set; }
    /// <summary>
    /// Paired with the Lots ledger in the same way as Building with Buildings.
    /// </summary>
    public ushort[]? Lot { get; set; }
    public byte[]? Built { get; set; }
    public byte[]? Settle { get; set; }
    public ushort[]? Activity { get; set; }
    /// <summary>
    /// Gates Households: Capture copies the households only when this layer was copied.
    /// </summary>
    public ushort[]? Residents { get; set; }
    public byte[]? Vacant { get; set; }
    public byte[]? Powered { get; set; }
    public byte[]? Watered { get; set; }

    public byte[]? RoadAccess { get; set; }
    public byte[]? Pollution { get; set; }
    public byte[]? LandValue { get; set; }
    public byte[]? Desirability { get; set; }
    public byte[]? DesirabilityMid { get; set; }
    public byte[]? RetailDesirability { get; set; }
    public byte[]? RetailDesirabilityMid { get; set; }
    public byte[]? OfficeDesirability { get; set; }
    public byte[]? Noise { get; set; }
    public byte[]? PoliceCover { get; set; }
    public byte[]? Crime { get; set; }
    public byte[]? FireCover { get; set; }
    public byte[]? Burning { get; set; }
    public byte[]? Rubble { get; set; }
    public byte[]? Traffic { get; set; }
    public ushort[]? Volume { get; set; }
    public ushort[]? Foot { get; set; }

    public byte[]? RailLoad { get; set; }
    public byte[]? Sector { get; set; }
    public ushort[]? Claim { get; set; }
    public ushort[]? SiteZone { get; set; }
    public byte[]? Elevation { get; set; }
    /// <summary>
    /// Copied on every capture, not only on full or dirty ones, so Capture never leaves it null.
    /// </summary>
    public ExportPoint[]? ExportPoints { get; set; }

    public int FreeEngines { get; set; }
    /// <summary>
    /// Only a full capture sets this; incremental ones leave it null and rely on MergeOlder or the
    /// view's earlier copy.
    /// </summary>
    public MapBorder? Border { get; set; }
    public Building[]? Buildings { get; set; }
    public Lot[]? Lots { get; set; }
    public Household[]? Households { get; set; }

    /// <summary>
    /// Engines, FreeEngines and EnginesHome are recomputed from FirePass on every capture, and
    /// MergeOlder does not touch them, so the newer snapshot's values always stand.
    /// </summary>
    public EngineView[] Engines { get; set; } = [];

    public Dictionary<ushort, int> EnginesHome { get; set; } = [];

    /// <summary>
    /// Capture leaves this and the three properties below it null; MergeOlder still carries an
    /// older value forward.
    /// </summary>
    public RouteView? Routes { get; set; }
    public Dictionary<int, LotCommute>? Commutes { get; set; }
    public TownFacts? Facts { get; set; }
    public JobReach? JobReach { get; set; }

    /// <summary>
    /// Capture the city's current state: every layer when <paramref name="full"/> is set, otherwise only
    /// the changed ones. Clears the map's dirty flags afterwards.
    /// </summary>
    public static Snapshot Capture(City city, Speed speed, bool full)
    {
        // The map whose layers and dirty flags the whole capture reads.
        var m = city.Map;
        var snapshot = new Snapshot
        {
            Width = m.Width, Height = m.Height,
            Full = full,
            Tick = city.Tick, Speed = speed, Name = city.Name, Seed = city.Seed,
            Funds = city.Funds, Census = city.Census, PeakPopulation = city.PeakPopulation,
            Milestones = [.. city.Milestones], MailRead = [.. city.MailRead],
                MilestoneTicks = [.. city.MilestoneTicks], News = city.News.ToArray(),
            NegativeMonths = city.NegativeMonths,
            Demand = (double[])city.Demand.Clone(), SectorDemand = city.SectorDemand.Clone(),
            Brownout = city.Brownout, WaterShortage = city.WaterShortage,
            Bankrupt = city.Bankrupt, TaxRates = (int[])city.TaxRates.Clone(),
            BudgetHistory = [.. city.BudgetHistory], CensusHistory = [.. city.CensusHistory],
            LastCycle = city.LastCycle,
            Development = city.Development,
            RebuildsCanStart = city.Rebuilds.CanStart, OfficeRebuildsCanStart = city.OfficeRebuilds.CanStart,
            RebuildsGrowing = RebuildPass.Growing(m, city.Lots, city.Development, city.Tuning),
            Tuning = city.Tuning,
            Terrain = Copy(m.Terrain, full), Ground = Copy(m.Ground, full), Resource = Copy(m.Resource, full), Reserve = Copy(m.Reserve, full), ReserveCap = Copy(m.ReserveCap, full), TreeKind = Copy(m.TreeKind, full), TreeCap = Copy(m.TreeCap, full), Trees = Copy(m.Trees, full), Zone = Copy(m.Zone, full), Density = Copy(m.Density, full), ZoneFacing = Copy(m.ZoneFacing, full),
            Network = Copy(m.Network, full), Rail = Copy(m.Rail, full), Deck = Copy(m.Deck, full),
            Path = Copy(m.Path, full), Building = Copy(m.Building, full), Lot = Copy(m.Lot, full),
            Built = Copy(m.Built, full), Settle = Copy(m.Settle, full), Activity = Copy(m.Activity, full), Residents = Copy(m.Residents, full), Vacant = Copy(m.Vacant, full),
            Powered = Copy(m.Powered, full), Watered = Copy(m.Watered, full), RoadAccess = Copy(m.RoadAccess, full), Pollution = Copy(m.Pollution, full), LandValue = Copy(m.LandValue, full),
            Desirability = Copy(m.Desirability, full), DesirabilityMid = Copy(m.DesirabilityMid, full),
            RetailDesirability = Copy(m.RetailDesirability, full), RetailDesirabilityMid = Copy(m.RetailDesirabilityMid, full),
            OfficeDesirability = Copy(m.OfficeDesirability, full),
            Noise = Copy(m.Noise, full), PoliceCover = Copy(m.PoliceCover, full), Crime = Copy(m.Crime, full), FireCover = Copy(m.FireCover, full), Burning = Copy(m.Burning, full), Rubble = Copy(m.Rubble, full),
            Traffic = Copy(m.Traffic, full), Volume = Copy(m.Volume, full), Foot = Copy(m.Foot, full), RailLoad = Copy(m.RailLoad, full),
            Sector = Copy(m.Sector, full), Claim = Copy(m.Claim, full), SiteZone = Copy(m.SiteZone, full), Elevation = Copy(m.Elevation, full),
            ExportPoints = m.ExportPoints.ToArray(),
            Border = full ? m.Border : null,
            Engines = FirePass.Views(m, city.Fires, city.Tuning),
            FreeEngines = FirePass.FreeEngines(m, city.Buildings, city.Commuters, city.Fires, city.Tuning),
            EnginesHome = FirePass.Home(city.Buildings, city.Commuters, city.Fires, city.Tuning),
        };

        // A ledger is attached only when its id layer was copied, that is on a full capture or
        // when that layer is dirty, so the view never gets ids without the matching entries or
        // entries without ids.
        snapshot.Buildings = snapshot.Building != null ? city.Buildings.All.ToArray() : null;
        snapshot.Lots = snapshot.Lot != null ? city.Lots.All.ToArray() : null;
        // Households follow Residents in the same way, so Capture sets both or neither.
        snapshot.Households = snapshot.Residents != null ? city.Lots.Households.ToArray() : null;
        // Must run after every Copy above: clearing first would make an incremental capture miss
        // every change. Any change made after this point shows up in the next capture.
        m.ClearDirty();
        return snapshot;
    }

    /// <summary>
    /// Complete an incremental snapshot with the older one still queued ahead of it: every array
    /// this one left null was unchanged since then, so whatever the older holds is still current
    /// (its own layers win where it wrote them).
    /// </summary>
    public void MergeOlder(Snapshot older)
    {
        // If the older snapshot was full, its layers fill every slot the newer one left null, so
        // the merged result is complete. For example, an older full frame plus a newer frame
        // holding only Zone gives the newer Zone, all the other older layers, and Full set to
        // true.
        Full |= older.Full;
        Terrain ??= older.Terrain;
        Ground ??= older.Ground;
        Resource ??= older.Resource;
        Reserve ??= older.Reserve;
        ReserveCap ??= older.ReserveCap;
        TreeKind ??= older.TreeKind;
        TreeCap ??= older.TreeCap;
        Trees ??= older.Trees;
        Zone ??= older.Zone;
        Density ??= older.Density;
        ZoneFacing ??= older.ZoneFacing;
        Network ??= older.Network;
        Rail ??= older.Rail;
        Deck ??= older.Deck;
        Path ??= older.Path;
        Built ??= older.Built;
        Settle ??= older.Settle;
        Activity ??= older.Activity;
        Residents ??= older.Residents;
        // Unlike Building and Lot this pair is merged field by field. That still keeps them
        // together, because Capture sets Residents and Households both or neither.
        Households ??= older.Households;
        Vacant ??= older.Vacant;
        Powered ??= older.Powered;
        Watered ??= older.Watered;
        RoadAccess ??= older.RoadAccess;
        Pollution ??= older.Pollution;
        LandValue ??= older.LandValue;
        Desirability ??= older.Desirability;
        DesirabilityMid ??= older.DesirabilityMid;
        RetailDesirability ??= older.RetailDesirability;
        RetailDesirabilityMid ??= older.RetailDesirabilityMid;
        OfficeDesirability ??= older.OfficeDesirability;
        Noise ??= older.Noise;
        PoliceCover ??= older.PoliceCover;
        Crime ??= older.Crime;
        FireCover ??= older.FireCover;
        Burning ??= older.Burning;
        Rubble ??= older.Rubble;
        Traffic ??= older.Traffic;
        Volume ??= older.Volume;
        Foot ??= older.Foot;
        RailLoad ??= older.RailLoad;
        Sector ??= older.Sector;
        Claim ??= older.Claim;
        SiteZone ??= older.SiteZone;
        Elevation ??= older.Elevation;
        ExportPoints ??= older.ExportPoints;
        // Recovers the border from an older full frame when the newer frame was incremental.
        Border ??= older.Border;
        Routes ??= older.Routes;
        Commutes ??= older.Commutes;
        Facts ??= older.Facts;
        JobReach ??= older.JobReach;
        // Slots travel as a set: an id layer and its ledger are taken together.
        if (Building == null) { Building = older.Building; Buildings = older.Buildings; }
        if (Lot == null) { Lot = older.Lot; Lots = older.Lots; }
    }

    /// <summary>
    /// ToArray gives the view its own array. Null is returned only when the capture is incremental
    /// and the layer is clean, and that null is what MergeOlder and the view read as unchanged.
    /// </summary>
    private static T[]? Copy<T>(Layer<T> layer, bool full) where T : unmanaged, IEquatable<T> =>
        full || layer.Dirty ? layer.Values.ToArray() : null;
}
