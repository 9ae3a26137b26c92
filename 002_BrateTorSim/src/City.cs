/*
 * Holds the whole town's state and is the one place where commands change it. Apply checks a
 * command against validation and town rules, then edits tiles, lots, buildings, claims and border
 * stubs, charges the cost and posts an accepted or rejected event. Edits do not rerun passes
 * themselves. They raise the stale flags ZonesStale, RoadAccessStale, PowerStale and RoadOutStale,
 * which Step and RunStaleChecks consume. Step applies queued commands, relearns Development, runs
 * the passes scheduled for the tick (power and road access only when stale) and advances the tick
 * last. Events wait in a queue until DrainEvents hands them out.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateTor.Sim;

/// <summary>
/// The whole town: its tables, map, clock, funds, mail and event log.
/// </summary>
public sealed class City
{
    /// <summary>
    /// Funds start at StartFunds, every tax rate at TaxNeutral and Market at the tuning's value.
    /// The welcome letter is seeded at tick 0, so Milestones and MilestoneTicks start the same
    /// length. Tuning is assigned before Funds and TaxRates because both read from it.
    /// </summary>
    public City(string name, int width, int height, uint seed, Tuning? tuning = null)
    {
        Name = name;
        Seed = seed;
        Tuning = tuning ?? Sim.Tuning.Default;
        Map = new Map(width, height);
        Rng = new Rng(seed);
        Funds = Tuning.StartFunds;
        Array.Fill(TaxRates, Tuning.TaxNeutral);
        Market = Tuning.Market;
        Milestones.Add("welcome");
        MilestoneTicks.Add(0);
    }

    // Identity.
    public string Name { get; set; }
    /// <summary>
    /// Kept beside Rng because the site reserve pass in Step is handed the seed itself, not the
    /// generator's state.
    /// </summary>
    public uint Seed { get; }
    /// <summary>
    /// Fixed for the city's life; every command check and nearly every pass reads it.
    /// </summary>
    public Tuning Tuning { get; }

    // The world.
    public Map Map { get; }
    /// <summary>
    /// Ids from the building and lot tables are written into map tiles, so each tile can name the
    /// building or lot that stands on it.
    /// </summary>
    public BuildingTable Buildings { get; } = new();
    public LotTable Lots { get; } = new();
    public CommuterTable Commuters { get; } = new();

    /// <summary>
    /// These route tables are handed to the traffic, desirability, happiness, arrival, seeker and
    /// staffing passes, which share them within one Step.
    /// </summary>
    public ShopRouteTable ShopRoutes { get; } = new();
    public SchoolRouteTable SchoolRoutes { get; } = new();
    public ClinicRouteTable ClinicRoutes { get; } = new();

    /// <summary>Every fire burning right now.</summary>
    public FireBook Fires { get; } = new();

    /// <summary>Truck visits still in flight.</summary>
    public FreightTable Freight { get; } = new();
    /// <summary>
    /// One rate per taxed zone. The constructor fills all four with TaxNeutral and SetTaxRateCmd
    /// overwrites one entry. Step reads the housing and manufacturing entries.
    /// </summary>
    public int[] TaxRates { get; } = new int[4]; // indexed by Zone.Index()
    /// <summary>Demand per zone, indexed by Zone.Index().</summary>
    public double[] Demand { get; } = new double[5];
    /// <summary>
    /// Carries manufacturing demand state between cycles: Sectors.UpdateDemand updates it, and
    /// growth, office rebuilds and market growth read it.
    /// </summary>
    public SectorDemand SectorDemand { get; } = new();
    /// <summary>
    /// Three rebuild budgets, for housing, retail and office lots in that order. Each cycle tops
    /// each one up from the count of lots in its zone.
    /// </summary>
    public RebuildBudget Rebuilds { get; } = new();
    public RebuildBudget ShopRises { get; } = new();
    public RebuildBudget OfficeRebuilds { get; } = new();
    /// <summary>The zone snapshot the growth pass reads; rebuilt when
    /// <see cref="ZonesStale"/> is set.</summary>
    private readonly ZonedTiles _zoned = new();
    /// <summary>Letters received, in order.</summary>
    public List<string> Milestones { get; } = new();
    /// <summary>The letters read so far.</summary>
    public List<string> MailRead { get; } = new();
    /// <summary>Game tick each letter was sent.</summary>
    public List<int> MilestoneTicks { get; } = new();
    /// <summary>News from the neighboring towns.</summary>
    public List<NewsLetter> News { get; } = new();
    /// <summary>Monthly ledgers, capped to trailing windows.</summary>
    public List<MonthlyBudget> BudgetHistory { get; } = new();
    /// <summary>
    /// One entry per closed month, trimmed to CensusHistoryMonths.
    /// </summary>
    public List<MonthlyCensus> CensusHistory { get; } = new();
    /// <summary>
    /// Recomputed each cycle after tick 0 from sector supply, town need and road access; its tax
    /// helpers feed the budget.
    /// </summary>
    public Trade Trade { get; private set; } = Trade.None;
    /// <summary>What the last home survey found.</summary>
    public HomeLand HomeLand { get; private set; } = HomeLand.None;
    /// <summary>The running total of every cycle's flow.</summary>
    public Flow FlowTotal { get; internal set; }
    /// <summary>What the last cycle moved.</summary>
    public Flow CycleFlow { get; private set; }
    /// <summary>The flow since the oldest kept month mark.</summary>
    public Flow FlowYear => FlowTotal - (FlowMarks.Count > 0 ? FlowMarks[0] : default);
    /// <summary>The running total as of each month's close, oldest first, capped to twelve.</summary>
    public List<Flow> FlowMarks { get; } = new();
    /// <summary>
    /// Only ever raised in Step. Population letters are keyed on this peak, so a shrinking town
    /// neither loses them nor gets them again.
    /// </summary>
    public int PeakPopulation { get; set; }
    /// <summary>Set once any dev command has been applied.</summary>
    public bool DevTouched { get; set;  }

    /// <summary>Set once a command that changes the town has been applied.</summary>
    public bool Founded { get; set; }
    /// <summary>Which kinds of building already stand.</summary>
    public bool HasBrateTor =>
        Buildings.All.Any(predicate: b => b.Kind == BuildingKind.BrateTor);
    public bool HasMayorsHouse =>
        Buildings.All.Any(predicate: b => b.Kind == BuildingKind.MayorsHouse);

    /// <summary>The mayor's house letter has been read.</summary>
    public bool MayorsHouseOpen => MailRead.Contains("mayors_house");

    /// <summary>The civic buildings and the mayor's house need a BrateTor on the map.</summary>
    public static bool NeedsBrateTor(BuildingKind kind) => kind is BuildingKind.School
        or BuildingKind.Clinic or BuildingKind.Police or BuildingKind.Fire
        or BuildingKind.MayorsHouse;

    private bool _readsOwnMail;

    /// <summary>When set, every letter counts as read as soon as it arrives.</summary>
    public bool ReadsOwnMail
    {
        get => _readsOwnMail;
        set
        {
            _readsOwnMail = value;
            // Turning it on marks every letter already received as read, skipping those already in
            // MailRead so none is listed twice. Turning it off leaves MailRead as it is.
            if (value) MailRead.AddRange(Milestones.Where(id => !MailRead.Contains(id)).ToList());
        }
    }

    /// <summary>Set when zoning changed; the growth pass then rebuilds the zone snapshot.</summary>
    public bool ZonesStale { get; set; } = true;
    /// <summary>Load only.</summary>
    internal void RestoreRng(ReadOnlySpan<uint> state) => Rng = new Rng(state);
    /// <summary>
    /// The one random source shared by all passes and commands. Draws are taken in Step's fixed
    /// order, so reordering passes changes which draws each pass gets.
    /// </summary>
    public Rng Rng { get; private set; }

    /// <summary>The fires tallied for the current cycle.</summary>
    public FireTotals CycleFires { get; private set; }
    /// <summary>
    /// Advanced only at the very end of Step, so every pass within one Step sees the same tick.
    /// </summary>
    public int Tick { get; internal set; }
    /// <summary>
    /// Derived from Tick on each read; it is not stored.
    /// </summary>
    public GameDate Date => GameDate.FromTick(Tick);
    /// <summary>
    /// Command costs come off at once in Apply. Cycle budgets change Funds only when a month
    /// closes, by the row's net.
    /// </summary>
    public long Funds { get; set; }
    public double Market { get; set; }

    /// <summary>
    /// Pending events in posting order, kept until DrainEvents empties them.
    /// </summary>
    private readonly List<SimEvent> _events = [];

    /// <summary>
    /// Replaced once per cycle. Passes that run earlier in that cycle read the previous cycle's
    /// census.
    /// </summary>
    public Census Census { get; internal set; } = new();

    /// <summary>
    /// Replaced by each traffic pass; its Employed figure feeds the census and the budget.
    /// </summary>
    public Commute Commute { get; internal set; }

    /// <summary>Whether power capacity fell short of the load, as of the last power pass.
    /// Crossing into true posts <see cref="BrownoutStarted"/>.</summary>
    public bool Brownout { get; internal set; }

    /// <summary>Whether water capacity fell short of the load, as of the last water pass.</summary>
    public bool WaterShortage { get; internal set; }

    /// <summary>Set when roads, rails or depots change; <see cref="CheckRoadOut"/> then
    /// relearns <see cref="Development"/>.</summary>
    public bool RoadOutStale { get; set; } = true;
    /// <summary>
    /// Recomputed by CheckRoadOut from plants, buildings and the map. Its RoadOut and Arrivals
    /// values steer trade, demand, growth and arrival passes.
    /// </summary>
    public Development Development { get; private set; }
    private bool _roadAccessStale = true;

    /// <summary>
    /// Whether the road access pass must re-run. Setting it also marks power stale.
    /// </summary>
    public bool RoadAccessStale
    {
        get => _roadAccessStale;
        set
        {
            _roadAccessStale = value;
            // Setting it true also raises PowerStale. Clearing it leaves PowerStale untouched, so
            // a finished road access run does not cancel a pending power run.
            if (value) PowerStale = true;
        }
    }

    /// <summary>Whether the power and water passes must re-run.</summary>
    public bool PowerStale { get; set; } = true;
    /// <summary>Households waiting to move in.</summary>
    public List<Arrival> Arrivals { get; } = new();

    /// <summary>
    /// Cache shared with the arrival, happiness, seeker and survey passes. It is cleared after land
    /// value runs, on every road access run, when rebuilds change lots and while zones settle.
    /// </summary>
    private readonly Dictionary<int, bool> _plantable = new();
    /// <summary>The ledger row of the month still open.</summary>
    public MonthlyBudget? OpenStatement
    {
        get; internal set;
    }
    /// <summary>What the last planning cycle computed.</summary>
    public MonthlyBudget LastCycle { get; private set; }

    /// <summary>Months in a row closed with negative funds.</summary>
    public int NegativeMonths { get; internal set; }
    /// <summary>
    /// True from the close at which NegativeMonths reaches BankruptMonths, until a month closes
    /// with funds at or above zero, which resets the count.
    /// </summary>
    public bool Bankrupt => NegativeMonths >= Tuning.BankruptMonths;

    /// <summary>Returns and clears the events posted since the last drain.</summary>
    public List<SimEvent> DrainEvents()
    {
        // Copies before clearing, so the caller owns the returned list and later posts do not
        // appear in it.
        var drained = new List<SimEvent>(_events);
        _events.Clear();
        return drained;
    }

    /// <summary>
    /// Returns the event it queued, so Apply can post and return the same instance in one
    /// expression.
    /// </summary>
    private SimEvent Post(SimEvent e)
    {
        _events.Add(e);
        return e;
    }

    /// <summary>Validates and applies one command, posting the verdict as an event.</summary>
    public SimEvent Apply(Command command)
    {
        // Checks run in a fixed order: validation against map, funds, tuning and read mail first,
        // then the town rules below. The first failure posts the only rejection, and nothing is
        // changed or charged.
        var verdict = Validation.Validate(command, Map, Funds, Tuning, MailRead);
        if (verdict.Rejected is { } rejected)
        {
            return Post(new CommandRejected(command, rejected));
        }

        // Table capacity is checked after validation. A full building or lot table is reported as
        // Occupied, the same as a taken tile.
        if (command is PlaceCmd && Buildings.IsFull)
        {
            return Post(new CommandRejected(command, RejectReason.Occupied));
        }
        if (command is PlaceSiteCmd && Lots.IsFull)
        {
            return Post(new CommandRejected(command, RejectReason.Occupied));
        }
        // The BrateTor and the mayor's house are one per town; a second one is refused as
        // Occupied.
        if (command is PlaceCmd { Kind: BuildingKind.BrateTor } && HasBrateTor)
        {
            return Post(new CommandRejected(command, RejectReason.Occupied));
        }
        if (command is PlaceCmd { Kind: BuildingKind.MayorsHouse } && HasMayorsHouse)
        {
            return Post(new CommandRejected(command, RejectReason.Occupied));
        }
        // This gate runs before the letter lock, so a School placed before any BrateTor gets
        // NoBrateTor rather than Unread.
        if (command is PlaceCmd { Kind: var gated }
            && NeedsBrateTor(gated) && !HasBrateTor)
        {
            return Post(new CommandRejected(command, RejectReason.NoBrateTor));
        }
        // Kinds still locked by the letters read so far are refused as Unread.
        if (command is PlaceCmd { Kind: var placed }
            && !Sim.Milestones.IsOpen(placed, MailRead))
        {
            return Post(new CommandRejected(command, RejectReason.Unread));
        }
        // A dev fire needs a lot under the tile that can catch fire. The same lookup runs again
        // when the command is applied, and nothing changes in between.
        if (command is DevStartFireCmd { X: var fireX, Y: var fireY }
            && FireLotAt(fireX, fireY) is null)
        {
            return Post(new CommandRejected(command, RejectReason.DevNoFireLot));
        }

        switch (command)
        {
            case ZoneCmd { Rect: var rect, Aim: var aim, Zone: var zone }:
                // A rectangle and a diamond are zoned the same way: Zoning.Plan lists tiles with
                // their facings, using the command's density and the tuning's shapes for that zone
                // and density.
                ApplyZone(Zoning.Plan(Map, rect, aim, zone,
                    Validation.DensityOf(command).Value,
                    Tuning.ShapesFor(zone, Validation.DensityOf(command).Value)),
                    zone, Validation.DensityOf(command).Value);
                break;
            case ZoneDiamondCmd { Area: var diamond, Aim: var aim, Zone: var zone }:
                ApplyZone(Zoning.Plan(Map, diamond, aim, zone,
                    Validation.DensityOf(command).Value,
                    Tuning.ShapesFor(zone, Validation.DensityOf(command).Value)),
                    zone, Validation.DensityOf(command).Value);
                break;
            case DezoneCmd { Rect: var rect }:
                ApplyDezone(rect);
                break;
            case RoadCmd { Path: var path }:
                // Only roads and rails open border stubs. Stubs are opened before the path is
                // laid, so a path that reaches a crossing gets its stub in the same command.
                Grade(path);
                OpenStubs(path, ExportMode.Road);
                ApplyRoad(path);
                break;
            case StreetCmd { Path: var path }:
                Grade(path);
                ApplyStreet(path);
                break;
            case DirtRoadCmd { Path: var path }:
                Grade(path);
                ApplyDirtRoad(path);
                break;
            case TrailCmd { Path: var path }:
                // Trails are laid with no grading. Walkways are graded only where a fault is
                // found.
                ApplyFootPath(path, walkway: false);
                break;
            case WalkwayCmd { Path: var path }:
                GradeWalkway(path);
                ApplyFootPath(path, walkway: true);
                break;
            case PowerLineCmd { Path: var path }:
                ApplyPowerLine(path);
                break;
            case RailCmd { Path: var path }:
                GradeRail(path);
                OpenStubs(path, ExportMode.Rail);
                ApplyRail(path);
                break;
            case PlaceCmd place:
                ApplyPlace(place);
                // SendLetter ignores an id it already has, so a later BrateTor placement does not
                // send the letter again.
                if (place.Kind == BuildingKind.BrateTor)
                {
                    // Placing the bratetor sends the mayor's house letter.
                    SendLetter("mayors_house");
                }
                break;
            case PlaceSiteCmd place:
                ApplyPlaceSite(place);
                break;
            case SiteZoneCmd sited:
                ApplySiteZone(sited);
                break;
            case BulldozeCmd { Rect: var rect }:
                ApplyBulldoze(rect);
                break;
            case SetTaxRateCmd { Zone: var rateZone, Rate: var rate }:
                // Zone.Index picks the entry; later demand, market and budget computations read
                // the new rate.
                TaxRates[rateZone.Index()] = rate;
                break;
            case NameCityCmd { Name: var cityName }:
                // Surrounding whitespace is trimmed before the name is stored.
                Name = cityName.Trim();
                break;
            case ReadMailCmd { Id: var mail }:
                // A letter received and not yet read is marked read. Anything else, including a
                // letter already read, is looked up as a news id. An unknown id or an index
                // outside News changes nothing.
                if (Milestones.Contains(mail) && !MailRead.Contains(mail))
                {
                    MailRead.Add(mail);
                }
                else
                {
                    var n = NewsLetter.IndexOf(mail);
                    // The record is replaced with a copy that has Read set, not edited in place.
                    if (n >= 0 && n < News.Count) News[n] = News[n] with { Read = true };
                }
                break;
            case TutorialMailCmd { Id: var letter }:
                SendLetter(letter);
                break;
            case OpenCrossingCmd { X: var x, Y: var y, Rail: var rail }:
                // The tile is turned into an edge and a position along it, and the stub opened
                // there has the mode the command asks for.
                Borders.EdgeOf(Map, x, y, out var edge, out var pos);
                OpenStub(Borders.PointAt(Map, edge, pos,
                    rail ? ExportMode.Rail : ExportMode.Road));
                break;
            case CloseCrossingCmd { X: var x, Y: var y }:
                CloseStub(Borders.ExportAt(Map, x, y)!);
                break;
            case TerraformCmd terraform:
                Terraform.Apply(Terraform.Plan(terraform, Map, Tuning), Map, Tuning);
                break;
            case PlantTreesCmd plant:
                ApplyPlantTrees(plant);
                break;
            case ClearTreesCmd { Tiles: var tiles }:
                ApplyClearTrees(tiles);
                break;
            case DevSendMailCmd { Id: var mail }:
                SendMail(mail);
                break;
            case DevSendNewsCmd { Kind: var kind, Values: var values }:
                SendNews(kind, values.ToArray());
                break;
            case DevStartFireCmd { X: var fx, Y: var fy }:
                // Dev fires go through TakeFires like cycle fires, so they count in CycleFires and
                // make fire news.
                TakeFires(FirePass.StartAt(Map, FireLotAt(fx, fy)!, Fires));
                break;
            case DevStopFiresCmd: FirePass.StopAll(Map, Lots, Fires); break;
        }
        // A nonzero cost with a capital budget line is booked into the open month's row. If no row
        // is open, one is opened with funds as they stand before this cost is taken.
        if (verdict.Cost is not 0 and { } cost && BudgetLines.CapitalOf(command) is { } capital)
        {
            OpenStatement = Opened().WithCapital(capital, cost);
        }
        Funds -= verdict.Cost;
        // Dev commands set DevTouched but never Founded. Tax, naming and mail commands set
        // neither, so they do not count as founding the town.
        if (command is DevCommand) DevTouched = true;
        else if (command is not (SetTaxRateCmd or NameCityCmd
            or ReadMailCmd or TutorialMailCmd)) Founded = true;
        return Post(new CommandAccepted(command, verdict.Cost));
    }

    /// <summary>The lot under a tile, if it can catch fire.</summary>
    private Lot? FireLotAt(int x, int y) =>
        Lots.TryGet(Map.Lot[Map.Index(x, y)], out var lot) && FirePass.CanCatch(Map, lot)
            ? lot : null;

    /// <summary>Delivers a letter once; sending the same id again does nothing.</summary>
    private void SendLetter(string id)
    {
        // Unlike SendMail, this posts no event; callers that want one post MilestoneReached
        // themselves.
        if (Milestones.Contains(id))
        {
            return;
        }
        // Milestones and MilestoneTicks grow together, so a letter's index in one list is its
        // index in the other.
        Milestones.Add(id);
        MilestoneTicks.Add(Tick);
        if (ReadsOwnMail) MailRead.Add(id);
    }

    /// <summary>Delivers a letter again as new and announces it.</summary>
    private void SendMail(string id)
    {
        // Sending again moves the letter to the end with the current tick. The old entry is
        // removed from both lists at the same index, and the letter is marked unread again unless
        // ReadsOwnMail is set.
        var at = Milestones.IndexOf(id);
        if (at >= 0)
        {
            Milestones.RemoveAt(at);
            MilestoneTicks.RemoveAt(at);
        }
        MailRead.Remove(id);
        Milestones.Add(id);
        MilestoneTicks.Add(Tick);
        if (ReadsOwnMail) MailRead.Add(id);
        Post(new MilestoneReached(id));
    }

    private void ApplyPlantTrees(PlantTreesCmd command)
    {
        // The density cap is computed once for the whole command.
        var cap = Forest.CapOf(command.Density, Tuning);
        foreach (var tile in command.Tiles)
        {
            var i = Map.Index(tile.X, tile.Y);
            // Each tile is checked again before planting.
            if (Forest.PlantTile(Map, i, command.Species, cap) == TileCheck.Ok)
            {
                Forest.Plant(Map, i, command.Species, cap);
            }
        }
    }

    private void ApplyClearTrees(Tile[] tiles)
    {
        foreach (var tile in tiles)
        {
            var i = Map.Index(tile.X, tile.Y);
            // Tiles that fail the check are skipped without error, and the rest of the command
            // still applies.
            if (Forest.ClearTile(Map, i) == TileCheck.Ok)
            {
                Forest.Clear(Map, i);
            }
        }
    }

    private void ApplyZone(List<(Tile Tile, Facing Facing)> plan,
        Zone zone, Density density)
    {
        // Settle times are stored in bytes, so the tuning values are clamped to 0..255 first.
        var settleTicks =
            (byte)Math.Clamp(Tuning.ZoneSettleTicks, 0, byte.MaxValue);
        var lo = Math.Clamp(Tuning.RezoneSettleMin, 0, byte.MaxValue);
        // hi is clamped to at least lo, so the draw range hi - lo + 1 is never below one. For
        // example, a min of -5 and a max of 300 give lo 0, hi 255 and a range of 256.
        var hi = Math.Clamp(Tuning.RezoneSettleMax, lo, byte.MaxValue);
        // ZonedBy returns the planned tiles whose zoning this command changes. grew is fixed
        // before the loop, so any such tile raises the stale flags at the end.
        var reZoned = Validation.ZonedBy(Map, plan, zone, density);
        // One settle draw per kept lot.
        var shares = new Dictionary<ushort, byte>();
        var grew = reZoned.Count > 0;
        foreach (var index in reZoned)
        {
            if (Validation.KeepsLot(Map, index, zone))
            {
                // A kept lot only changes density and settles again.
                if (!shares.TryGetValue(Map.Lot[index], out var share))
                {
                    // Keyed by lot id, so every tile of one kept lot gets the same settle value
                    // and the Rng is drawn once per lot, not once per tile.
                    shares[Map.Lot[index]] = share = (byte)(lo + Rng.NextInt(hi - lo + 1));
                }
                Map.Density[index] = (byte)density;
                Map.Settle[index] = share;
                continue;
            }
            // A tile that does not keep its lot loses the whole lot. It then takes the new zone
            // and density, has nothing built and settles for the fixed time. Its desirability is
            // seeded from land value only for the matching zone and zeroed for the others.
            RemoveLot(index);
            Map.Zone[index] = (byte)zone;
            var housing = zone == Zone.Housing ? Map.LandValue[index] : (byte)0;
            var retail = zone == Zone.Retail ? Map.LandValue[index] : (byte)0;
            Map.Desirability[index] = Map.DesirabilityMid[index] = housing;
            Map.RetailDesirability[index] = Map.RetailDesirabilityMid[index] = retail;
            Map.OfficeDesirability[index] =
                zone == Zone.Office ? Map.LandValue[index] : (byte)0;
            Map.Density[index] = (byte)density;
            Map.Built[index] = 0;
            Map.Settle[index] = settleTicks;
        }
        var reFaced = false;
        foreach (var (tile, facing) in plan)
        {
            // This second pass re-faces only tiles that already hold this zone and density and
            // have no lot. Tiles rezoned above qualify, because their zone and density were
            // written first.
            var index = Map.Index(tile.X, tile.Y);
            // Tiles with a lot keep their facing.
            if (Map.Lot[index] != 0
                || Validation.ZonePlanTile(Map, index, zone, density, facing)
                == TileCheck.Blocked)
            {
                continue;
            }
            if (Map.ZoneFacing[index] != (byte)facing
                && Map.Zone[index] == (byte)zone && Map.Density[index] == (byte)density)
            {
                Map.ZoneFacing[index] = (byte)facing;
                reFaced = true;
            }
        }
        // The chained assignment runs right to left, and RoadAccessStale's setter raises
        // PowerStale as well.
        if (grew || reFaced) ZonesStale = RoadAccessStale = PowerStale = true;
    }

    private void ApplyDezone(Rect rect)
    {
        var changed = false;
        for (var y = rect.Y; y < rect.Y + rect.H; y++)
        {
            for (var x = rect.X; x < rect.X + rect.W; x++)
            {
                var i = Map.Index(x, y);
                // Claims and reserve tags are released on every tile, unzoned and site tiles
                // included, before the zone check. The site zone itself is left for bulldozing.
                changed |= ReleaseClaim(i);
                if (Map.Zone[i] is 0 or (byte)Zone.Site)
                {
                    continue;
                }
                RemoveLot(i);
                Map.Zone[i] = 0;
                Map.ZoneFacing[i] = 0;
                Map.Density[i] = 0;
                Map.Built[i] = 0;
                Map.Settle[i] = 0;
                changed = true;
            }
        }
        if (changed) ZonesStale = RoadAccessStale = PowerStale = true;
    }

    private void Grade(Tile[] path)
    {
        // Terrain changes only when Grading.Needed asks for it, and bridges are then found on the
        // graded terrain.
        var plan = Grading.Needed(path, Map) ? Grading.Plan(path, Map, Tuning) : null;
        if (plan is not null) Terraform.Apply(plan, Map, Tuning);
        // Bridges are laid after grading.
        Bridges.Lay(Map, path, Bridges.Find(Map, path));
    }

    private void GradeRail(Tile[] path)
    {
        // Rails are graded only when the rail check reports a grade fault, and then with the rail
        // planner rather than the road one.
        var plan = Rails.GradeFault(Map, path, Tuning) is null ? null
            : RailGrading.Plan(path, Map, Tuning);
        if (plan is not null) Terraform.Apply(plan, Map, Tuning);
        // Bridges are laid after grading.
        Bridges.Lay(Map, path, Bridges.Find(Map, path));
    }

    private void ApplyRail(Tile[] path)
    {
        // Claims are released and trees cleared before laying, so the laid tiles carry neither.
        foreach (var tile in path)
        {
            var i = Map.Index(tile.X, tile.Y);
            ReleaseClaim(i);
            Forest.Clear(Map, i);
        }
        Rails.LayPath(Map, path);
        // Rails count toward road-out for Development, so both access and road-out go stale.
        RoadAccessStale = RoadOutStale = true;
    }

    private void ApplyRoad(Tile[] path)
    {
        foreach (var tile in path)
        {
            var i = Map.Index(tile.X, tile.Y);
            ReleaseClaim(i);
            Forest.Clear(Map, i);
        }
        Roads.LayRoad(Map, path);
        RoadAccessStale = RoadOutStale = true;
    }

    private void ApplyPowerLine(Tile[] path)
    {
        // Power lines release claims but leave trees in place.
        foreach (var tile in path) ReleaseClaim(Map.Index(tile.X, tile.Y));
        Roads.LayPowerLine(Map, path);
    }

    private void ApplyStreet(Tile[] path) =>
        ApplyLesserRoad(path, NetworkFlags.Street);

    private void ApplyDirtRoad(Tile[] path) =>
        ApplyLesserRoad(path, NetworkFlags.Dirt);

    /// <summary>Lays a street or dirt road; tiles it will not take keep their claims
    /// and trees.</summary>
    private void ApplyLesserRoad(Tile[] path, NetworkFlags kind)
    {
        foreach (var tile in path)
        {
            var i = Map.Index(tile.X, tile.Y);
            // Tiles that LaysLesser refuses keep their claims and trees, but LayLesser is still
            // handed the full path.
            if (!Roads.LaysLesser(Map, i, kind))
            {
                continue;
            }
            ReleaseClaim(i);
            Forest.Clear(Map, i);
        }
        Roads.LayLesser(Map, path, kind);
        RoadAccessStale = RoadOutStale = true;
    }

    /// <summary>Grades a walkway only where it has a fault.</summary>
    private void GradeWalkway(Tile[] path)
    {
        var plan = Validation.WalkwayFault(Map, path) is null ? null
            : Grading.Plan(path, Map, Tuning, 0, Paths.Built);
        if (plan is not null) Terraform.Apply(plan, Map, Tuning);
    }

    /// <summary>Lays a trail or walkway; a walkway clears trees off tiles that are not road.</summary>
    private void ApplyFootPath(Tile[] path, bool walkway)
    {
        if (walkway)
        {
            foreach (var tile in path)
            {
                var i = Map.Index(tile.X, tile.Y);
                // Tree clearing passes over road tiles; trails clear no trees at all.
                if (!Roads.IsRoad(Map, i)) Forest.Clear(Map, i);
            }
        }
        Paths.LayPath(Map, path, walkway);
        // Foot paths mark only road access stale; Development is not relearned.
        RoadAccessStale = true;
    }

    private void ApplyPlace(PlaceCmd command)
    {
        var spec = Tuning.SpecFor(command.Kind);
        // The footprint size depends on the facing as well as the spec.
        var (width, height) = Stations.Size(spec, command.Facing);
        var building = Buildings.Add(command.Kind, command.X, command.Y,
            width, height, command.Facing, command.Look);
        if (Stations.HasPlatform(building)) Stations.SetPlatform(Map, building, true);
        if (Stations.IsDepot(building)) RoadOutStale = true;
        // Plants take their starting jobs from Plants.StartJobs and civic kinds from their tuning
        // values. Other kinds keep whatever Buildings.Add gave them. A plant also marks road-out
        // stale, since Development is computed by Plants.Check.
        if (spec.PowerKw > 0)
        {
            building.Jobs = Plants.StartJobs(spec, Tuning);
            RoadOutStale = true;
        }
        else if (command.Kind == BuildingKind.School)
        {
            building.Jobs = Tuning.SchoolStartJobs;
        }
        else if (command.Kind == BuildingKind.Clinic)
        {
            building.Jobs = Tuning.ClinicStartJobs;
        }
        else if (command.Kind == BuildingKind.Police)
        {
            building.Jobs = Tuning.PoliceStartJobs;
        }
        else if (command.Kind == BuildingKind.Fire)
        {
            building.Jobs = Tuning.FireStartJobs;
        }
        // Writes the building id into every footprint tile, the same rectangle the loop below
        // clears of trees.
        SetFootprint(building, building.Id);
        for (var y = building.Y; y < building.Y + building.H; y++)
        {
            for (var x = building.X; x < building.X + building.W; x++)
            {
                Forest.Clear(Map, Map.Index(x, y));
            }
        }
        PowerStale = true;
    }

    private void ApplyPlaceSite(PlaceSiteCmd command)
    {
        // The plan names reserve tiles to release and tiles to claim for the new site.
        var plan = SiteZones.PlacePlan(
            Map, command.Kind, command.X, command.Y, Tuning);
        var rect = new LotPlacement(command.X, command.Y,
            Tuning.SiteSize, Tuning.SiteSize, command.Facing);
        foreach (var i in plan.Release) Map.SiteZone[i] = 0;
        // The site is planted as a single-density lot, SiteSize tiles on a side, in the sector
        // that matches its kind.
        var site = Lots.Plant(Map, Zone.Site, rect, 0, Density.Single,
            HomeType.None, Sites.SectorOf(command.Kind));
        site.Built = Tick;
        // Reach starts as the site's own rectangle. Sites.Extend is then called for each claimed
        // tile below.
        site.Reach = new Rect(site.X, site.Y, site.W, site.H);
        foreach (var tile in site.Tiles())
        {
            var i = Map.Index(tile.X, tile.Y);
            Map.Zone[i] = (byte)Zone.Site;
            Map.ZoneFacing[i] = (byte)command.Facing;
            Forest.Clear(Map, i);
        }
        // Claimed tiles join the site.
        foreach (var i in plan.Claim)
        {
            Map.SiteZone[i] = 0;
            Map.Claim[i] = site.Id;
            Sites.Extend(Map, site, i);
        }
        PowerStale = RoadAccessStale = true;
    }

    // Zones tiles as reserve for a site, or claims them for an existing one.
    private void ApplySiteZone(SiteZoneCmd command)
    {
        var plan = SiteZones.Plan(Map,
            command.Rect, command.Start, command.Join, Tuning);
        // A claim target joins an existing lot. Any other target tags the tiles with the target id
        // as a reserve.
        var join = plan.Target.IsClaim ? Lots.Get(plan.Target.Id) : null;
        foreach (var i in plan.Tiles)
        {
            if (join is null)
            {
                Map.SiteZone[i] = plan.Target.Id; // the reserve
                continue;
            }
            Map.Claim[i] = join.Id;
            Sites.Extend(Map, join, i);
        }
        RoadAccessStale = true;
    }

    /// <summary>
    /// Releases a tile's site claim or reserve tag, returning whether the tile had one.
    /// </summary>
    private bool ReleaseClaim(int i)
    {
        // The reserve tag is checked first. A tile with a reserve is only untagged and returns at
        // once, even if it also holds a claim.
        if (Map.SiteZone[i] != 0)
        {
            Map.SiteZone[i] = 0;
            RoadAccessStale = true;
            return true;
        }
        if (Map.Claim[i] == 0) return false;
        if (Map.Sector[i] != 0) PowerStale = true;
        // Claim and sector are cleared together, so a released tile keeps neither.
        Map.Claim[i] = 0;
        Map.Sector[i] = 0;
        RoadAccessStale = true;
        return true;
    }

    /// <summary>
    /// Demolishes a whole site: its claims are released and its zone clears.
    /// </summary>
    private void RemoveSite(ushort id)
    {
        var site = Lots.Get(id);
        // Claims are released first, while the lot still exists to report them. The tile list is
        // copied before zones are cleared, and the lot is demolished last.
        foreach (var c in Sites.ClaimOf(Map, site, Tuning)) ReleaseClaim(c);
        foreach (var tile in site.Tiles().ToList())
        {
            var i = Map.Index(tile.X, tile.Y);
            Map.Zone[i] = 0;
            Map.ZoneFacing[i] = 0;
        }
        Lots.Demolish(Map, id);
    }

    private void ApplyBulldoze(Rect rect)
    {
        // The rectangle is clipped to the map first, so every later index stays inside the map.
        var areaBounds = Validation.Clip(rect, Map);
        var area = areaBounds.Value;
        var changed = false;
        // Stubs in the area close.
        foreach (var stub in Borders.StubsIn(Map, area))
        {
            CloseStub(stub);
            changed = true;
        }
        // Stubs were closed above and stub tiles are skipped here, so a stub's road or rail is
        // cleared only by CloseStub.
        for (var j = area.Y; j < area.Y + area.H; j++)
        {
            for (var k = area.X; k < area.X + area.W; k++)
            {
                if (Map.IsStub(k, j)) continue;
                var i = Map.Index(k, j);
                // A site tile removes the whole site, and nothing else on that tile is touched.
                if (Map.Zone[i] == (byte)Zone.Site)
                {
                    RemoveSite(Map.Lot[i]);
                    changed = true;
                    continue;
                }
                changed |= ReleaseClaim(i);
                // A multitile building goes whole.
                if (Map.Building[i] is not 0 and var building)
                {
                    // On a BrateTor tile the rest of the tile's handling is skipped, so its lot,
                    // rubble, paths and network there stay as well.
                    if (Buildings.Get(building).Kind == BuildingKind.BrateTor)
                    {
                        continue;   // the bratetor cannot be bulldozed
                    }
                    // RemoveBuilding zeros the whole footprint, so the building's other tiles
                    // later read as empty and it is removed only once.
                    RemoveBuilding(Buildings.Get(building));
                    changed = true;
                }
                if (Map.Lot[i] != 0)
                {
                    RemoveLot(i);
                    changed = true;
                }
                if (Map.Rubble[i] != 0)
                {
                    Map.Rubble[i] = 0;
                    changed = true;
                }
                if (Map.Deck[i] != 0)
                {
                    // A bridge goes whole, with the roads and rails on it.
                    foreach (var tile in Bridges.RunAt(Map, k, j))
                    {
                        // Bridge run entries are flat tile indices: x is the remainder and y the
                        // quotient by map width. Index 130 on a 64-wide map is x 2, y 2.
                        Roads.Clear(Map, tile % Map.Width, tile / Map.Width);
                        Rails.Clear(Map, tile % Map.Width, tile / Map.Width);
                        Map.Network[tile] = 0;
                        Map.Deck[tile] = 0;
                    }
                    RoadOutStale = true;
                    changed = true;
                }
                changed |= Paths.Clear(Map, k, j);
                if (Map.Network[i] != 0)
                {
                    // Only a road needs Roads.Clear and a road-out rerun; any other network bits
                    // are zeroed directly.
                    if (Roads.IsRoad(Map, i))
                    {
                        Roads.Clear(Map, k, j);
                        RoadOutStale = true;
                    }
                    Map.Network[i] = 0;
                    changed = true;
                }
                if (Map.Rail[i] != 0)
                {
                    // A station goes with the rails under its platform.
                    if (Stations.IsPlatform(Map, i)
                        && Stations.At(Map, Buildings, k, j) is { } station)
                    {
                        RemoveBuilding(station);
                    }
                    Rails.Clear(Map, k, j);
                    RoadOutStale = true;
                    changed = true;
                }
            }
        }
        if (changed) ZonesStale = RoadAccessStale = PowerStale = true;
    }

    /// <summary>Removes one building everywhere it stood.</summary>
    private void RemoveBuilding(Building building)
    {
        // Platform marks are lifted before the footprint is cleared.
        if (Stations.HasPlatform(building)) Stations.SetPlatform(Map, building, false);
        SetFootprint(building, 0);
        Buildings.Remove(building.Id);
        // Development is relearned after any removal, because Plants.Check reads the building
        // table.
        RoadOutStale = true;
    }

    // Border stubs: opened where a new road or rail meets a crossing, closed on demand.

    private void OpenStubs(Tile[] path, ExportMode mode)
    {
        foreach (var point in Borders.StubsFor(Map, path, mode, Tuning))
        {
            OpenStub(point);
        }
    }

    private void OpenStub(ExportPoint point)
    {
        // MapGen.Lay builds the stub on the map, and both access and road-out go stale.
        MapGen.Lay(Map, point);
        RoadAccessStale = RoadOutStale = true;
    }

    internal void CloseStub(ExportPoint point)
    {
        // The point is dropped from the map's list first, then its stub tiles are cleared.
        Map.ExportPoints.Remove(point);
        foreach (var tile in point.Stub())
        {
            var i = Map.Index(tile.X, tile.Y);
            if (point.IsRail)
            {
                Rails.Clear(Map, tile.X, tile.Y);
                continue;
            }
            Roads.Clear(Map, tile.X, tile.Y);
            Paths.Clear(Map, tile.X, tile.Y);
            // A road stub also loses its paths, and its network byte is masked, keeping only the
            // bits the mask sets.
            Map.Network[i] &= 0b0011_1110;
        }
        RoadAccessStale = RoadOutStale = true;
    }

    /// <summary>
    /// For each edge that has a neighbor: close the stubs <paramref name="wanted"/>
    /// does not name, and open those it names where none stands.
    /// </summary>
    public void SettleCrossings(Func<int, IReadOnlySet<(int Position, ExportMode Mode)>?> wanted)
    {
        var border = Map.Border;
        // Without a border record there are no edges to settle.
        if (border is null)
        {
            return;
        }
        var closed = 0;
        var opened = 0;
        for (var edge = 0; edge < 4; edge++)
        {
            IReadOnlySet<(int, ExportMode)>? set;
            // An edge with no neighbor, or one for which wanted returns null, is left as it is. An
            // empty set closes every stub on that edge.
            if (!border.Edges[edge].Neighbor
                || (set = wanted(edge)) is not { } want)
            {
                continue;
            }
            // The stubs are listed before any closing, since closing changes the map's stubs.
            var stubs = Borders.OnEdge(Map, edge).ToList();
            foreach (var (point, position) in stubs)
            {
                // A stub stays only if both its position and its mode are wanted. A rail stub
                // where a road is wanted is closed here and reopened as road below.
                if (!want.Contains((position, point.Mode)))
                {
                    CloseStub(point);
                    closed++;
                }
            }
            // Wanted entries open in sorted order, only where the border allows one and no stub of
            // any mode stands at that position. If two modes are wanted at one position, the first
            // in order wins.
            foreach (var (position, mode) in want.Order())
            {
                if (Borders.OnEdge(Map, edge).All(s => s.Item2 != position)
                    && Borders.CanOpen(Map, edge, position, Tuning))
                {
                    OpenStub(Borders.PointAt(Map, edge, position, mode));
                    opened++;
                }
            }
        }
        // One event and one crossings letter sum up the whole call, and they are sent only when
        // something changed.
        if (opened + closed > 0)
        {
            Post(new CrossingsSettled(opened, closed));
            SendNews(NewsKind.Crossings, [opened, closed]);
        }
    }

    private void RemoveLot(int i)
    {
        var lot = Map.Lot[i];
        // A tile outside any lot is ignored; otherwise the whole lot goes, not just this tile.
        if (lot != 0) Lots.Demolish(Map, lot);
    }

    private void SetFootprint(Building b, ushort id)
    {
        for (var y = b.Y; y < b.Y + b.H; y++)
        {
            for (var x = b.X; x < b.X + b.W; x++)
            {
                Map.Building[Map.Index(x, y)] = id;
            }
        }
    }

    /// <summary>
    /// Runs one tick. Commands go first, so their stale flags count this tick, and CheckRoadOut
    /// refreshes Development before any pass reads it. Returns the passes that actually ran.
    /// </summary>
    public Pass Step(IReadOnlyList<Command>? commands = null)
    {
        if (commands != null)
        {
            foreach (var command in commands)
            {
                Apply(command);
            }
        }
        CheckRoadOut();
        var passes = Schedule.PassesFor(Tick);
        // Scheduled power and road access passes are dropped when nothing made them stale, and the
        // returned flags reflect that.
        if (!PowerStale) passes &= ~Pass.Power;
        if (!RoadAccessStale) passes &= ~Pass.RoadAccess;

        // Power runs before road access, the same order RunStaleChecks uses.
        if (passes.HasFlag(Pass.Power)) RunPower();
        if (passes.HasFlag(Pass.RoadAccess)) RunRoadAccess();
        if (passes.HasFlag(Pass.Pollution)) PollutionPass.Run(Map, Buildings, Tuning);
        if (passes.HasFlag(Pass.LandValue))
        {
            LandValuePass.Run(Map, Buildings, Tuning);
            ActivityPass.Run(Map, Lots, Buildings, Tuning);
            // The plantable cache is dropped whenever land value and activity are recomputed.
            _plantable.Clear();
        }
        if (passes.HasFlag(Pass.Desirability))
        {
            PolicePass.Run(Map, Lots, Buildings, Commuters, Census.Population, Tuning);
            FirePass.Cover(Map, Lots, Buildings, Commuters, Tuning);
            DesirabilityPass.Run(Map, Lots, ShopRoutes, Census.Population, Tuning, SchoolRoutes, ClinicRoutes, Buildings);
        }
        if (passes.HasFlag(Pass.Traffic))
        {
            // Plant output is sampled before and after the traffic pass. If commuting changed it,
            // power is marked stale for a later run.
            var power = Plants.TotalOutput(Buildings, Commuters, Tuning);
            Commute = TrafficPass.Run(Map, Lots, Commuters, Tuning, Buildings, Arrivals, ShopRoutes, Freight, SchoolRoutes, ClinicRoutes);
            if (Plants.TotalOutput(Buildings, Commuters, Tuning) != power) PowerStale = true;
        }
        if (passes.HasFlag(Pass.Cycle))
        {
            Schools.Educate(Lots, Commuters, SchoolRoutes, Rng, Tuning);
            // CycleFires resets here, so it sums this cycle's fire pass plus every fire tick and
            // dev fire until the next cycle.
            CycleFires = default;
            TakeFires(FirePass.Run(Map, Lots, Fires, Census.Population, Rng, Tuning));
            var grew = OccupancyPass.Neglect(Map, Lots, Tuning);
            if ((grew & GrowthChange.Built) != 0) PowerStale = true;
            if ((grew & GrowthChange.Lots) != 0) RoadAccessStale = true;
            var shopsClosed = ShoppingPass.CloseIdle(Map, Lots, Commuters, ShopRoutes, Tuning);
            if (shopsClosed > 0) PowerStale = true;
            var (shopTurn, factoryTurn, officeTurn) =
                TurnoverPass.Run(Map, Lots, Rng, Tuning, Development);
            if (shopTurn + factoryTurn + officeTurn > 0) PowerStale = true;
            var happiness = HappinessPass.Run(Map, Lots, Buildings, Commuters, Arrivals,
                Rebuilds, ShopRoutes, new HappinessPass.Town(Census.Population), Rng, Tuning,
                Tick, Development, _plantable, SchoolRoutes, ClinicRoutes);
            if ((happiness.Changed & GrowthChange.Built) != 0) PowerStale = true;
            if ((happiness.Changed & GrowthChange.Lots) != 0) RoadAccessStale = true;
            ArrivalPass.BackToWork(Map, Lots, Buildings, Commuters, Arrivals,
                ShopRoutes, Rng, Tuning, Tick);
            var seekers = SeekerPass.Run(Map, Lots, Buildings, Commuters, Arrivals, Rebuilds,
                ShopRoutes, Rng, Tuning, Tick, TaxRates[Zone.Housing.Index()],
                Census.Population, Development, _plantable, SchoolRoutes, ClinicRoutes);
            if ((seekers.Changed & GrowthChange.Built) != 0) PowerStale = true;
            if ((seekers.Changed & GrowthChange.Lots) != 0) RoadAccessStale = true;
            // The cycle's flow comes from the happiness pass, with the closing, seeker and
            // turnover counts filled in. It is then added to the running total.
            CycleFlow = happiness.Flow with
            {
                ShopsClosed = shopsClosed,
                SeekersArrived = seekers.Arrived,
                ShopTurnover = shopTurn,
                FactoryTurnover = factoryTurn,
                OfficeTurnover = officeTurn,
            };
            FlowTotal += CycleFlow;
            Plants.Staff(Map, Lots, Buildings, Tuning);
            Plants.CountOvertime(Buildings, Tuning);
            CivicServices.Staff(Lots, Buildings, SchoolRoutes, ClinicRoutes, Tuning);
            var midOpen = ArrivalPass.MidOpen(Map, Lots, Buildings, Commuters, Arrivals, Tuning);
            var midShort = midOpen > 0
                ? ArrivalPass.MidShortOf(Map, Lots, Buildings, Commuters, Arrivals, ShopRoutes, ClinicRoutes,
                      Census.Population, _plantable, Tuning)
                : MidShort.None;
            // The new census is built after staffing, given arrival and employment figures, and
            // only then replaces Census.
            var census = Sim.Census.Take(Map, Lots, Tuning, Buildings, Arrivals);
            census.NoRoomForHomes = ArrivalPass.NoRoomForHomes(Map, Lots, Arrivals, _plantable, Tuning);
            census.MidOpen = midOpen;
            census.MidShort = midShort;
            census.Employed = Commute.Employed;
            Census = census;
            PeakPopulation = Math.Max(PeakPopulation, Census.Population);
            // Population milestones send their letters.
            foreach (var id in Sim.Milestones.Passed(PeakPopulation, Tuning))
            {
                // Same bookkeeping as SendLetter, but each new letter also posts MilestoneReached.
                // Letters already received are skipped.
                if (!Milestones.Contains(id))
                {
                    Milestones.Add(id);
                    MilestoneTicks.Add(Tick);
                    if (ReadsOwnMail) MailRead.Add(id);
                    Post(new MilestoneReached(id));
                }
            }
            // The offices letter and its event are sent once, on the first cycle OfficesDue holds.
            if (Sim.Milestones.OfficesDue(Census, Tuning) && !Milestones.Contains("offices"))
            {
                SendLetter("offices");
                Post(new MilestoneReached("offices"));
            }
            if (Tuning.SupplyLed)
            {
                // The yearly home rate is zero when arrivals are closed. The survey then refreshes
                // HomeLand, which feeds the census's land figures.
                var yearly = Development.Arrivals ? SeekerPass.HomeRate(Lots,
                    Workforce.Of(Lots, Commuters, Arrivals), Tuning) * 8.0 : 0;
                SurveyHomes();
                Census = DemandBars.WithLand(Census, Map, yearly, Tuning, HomeLand);
            }
            var supply = Sectors.Supply(Map, Lots, Commuters, Tuning);
            // DemandModel fills every zone's entry, and the manufacturing entry is then
            // overwritten below from sector supply and need.
            DemandModel.Update(Demand, Census, TaxRates, Tuning);
            // Budgets are topped up before RunRebuilds spends them.
            Rebuilds.AddCycle(Lots.All.Count(l => l.Zone == Zone.Housing), Tuning);
            ShopRises.AddCycle(Lots.All.Count(l => l.Zone == Zone.Retail), Tuning);
            OfficeRebuilds.AddCycle(Lots.All.Count(l => l.Zone == Zone.Office), Tuning);
            RunRebuilds();
            var need = Sectors.TownNeed(Census, Tuning);
            var productionTax = TaxRates[Zone.Manufacturing.Index()];
            var manufacturingOutside = Sectors.Outside(Census, need, Market, Tuning);
            var barOutside = Sectors.BarOutside(Census, need, Market, Tuning);
            Demand[Zone.Manufacturing.Index()] = Sectors.UpdateDemand(SectorDemand,
                supply, need, productionTax, Development.RoadOut, manufacturingOutside, Tuning, barOutside);
            // Skipped on tick 0, so the very first cycle makes no trade, budget or market change.
            if (Tick > 0)
            {
                // Supply-led towns use total sector output here; otherwise the current Market
                // value is used.
                var to = Tuning.SupplyLed ? Sectors.AllOutput(supply) : Market;
                Trade = Trade.Of(supply, need, Development.RoadOut, to);
                AddCycle(productionTax);
                if (!Tuning.SupplyLed)
                    Market = MarketGrowth.Next(Market, SectorDemand, Census,
                        TaxRates, Development.RoadOut, Tuning);
                if (Sectors.CloseUnsold(Map, Lots, Trade, Tuning)) PowerStale = true;
            }
            if (SitePass.Run(Map, Lots, Tuning, Development))
            {
                PowerStale = true;
            }
            // A month index is passed only on ticks divisible by 240: tick 480 gives 2, tick 481
            // gives null.
            if (SitePass.UseReserves(Map, Lots, Sectors.Workers(Commuters),
                Tuning, Tick % 240 == 0 ? Tick / 240 : null, Seed))
            {
                PowerStale = true;
            }
        }
        if (passes.HasFlag(Pass.Growth))
        {
            // The zone snapshot is rebuilt only when zoning changed.
            if (ZonesStale)
            {
                // The flag is cleared before the snapshot is rebuilt.
                ZonesStale = false;
                _zoned.Rebuild(Map);
            }
            var vacancyPenalty = GrowthPass.VacancyPenalty(Census, Tuning);
            var changed = GrowthPass.Run(Map, Lots, _zoned, Demand, vacancyPenalty, Rng, Tuning, SectorDemand, Development, Tick);
            if ((changed & GrowthChange.Built) != 0) PowerStale = true;
            if ((changed & GrowthChange.Lots) != 0) RoadAccessStale = true;
            // While zones are still settling, the plantable cache is dropped each growth pass,
            // before settling advances.
            if (_zoned.Settling) _plantable.Clear();
            _zoned.Settle(Map);
            changed = ArrivalPass.Run(Map, Lots, Buildings, Commuters, Arrivals,
                Rebuilds, Rng, Tuning, Tick, TaxRates[Zone.Housing.Index()], Development,
                _plantable, ShopRoutes, DesirabilityPass.ShopGrace(Census.Population, Tuning),
                SchoolRoutes, ClinicRoutes, Census.Population);
            if ((changed & GrowthChange.Built) != 0) PowerStale = true;
            if ((changed & GrowthChange.Lots) != 0) RoadAccessStale = true;
        }
        // Fire ticks run on every Step, whatever the schedule.
        TakeFires(FirePass.Tick(Map, Lots, Buildings, Commuters, Fires, Rng, Tuning));
        // The tick advances only after every pass has run.
        Tick++;
        return passes;
    }

    /// <summary>Tallies a fire pass and posts its events; each burned lot makes fire news.</summary>
    private void TakeFires(FirePass.Result fires)
    {
        CycleFires += fires.Cycle;
        foreach (var ev in fires.Events)
        {
            Post(ev);
            // Burned lots are counted by kind: homes, shops, other, offices.
            if (ev is LotBurnedDown b)
            {
                // A burned office lot gives fire news values [0, 0, 0, 1]. Any zone other than
                // housing, retail or office counts in the third slot.
                var housing = b.Zone == Zone.Housing ? 1 : 0;
                var shops = b.Zone == Zone.Retail ? 1 : 0;
                var factories = b.Zone is Zone.Housing or Zone.Retail or Zone.Office ? 0 : 1;
                SendNews(NewsKind.Fires, [housing, shops, factories,
                    b.Zone == Zone.Office ? 1 : 0]);
            }
        }
        if ((fires.Changed & GrowthChange.Built) != 0) PowerStale = true;
        // Cleared rubble also marks road access stale, even when no lot changed.
        if ((fires.Changed & GrowthChange.Lots) != 0 || fires.RubbleCleared) RoadAccessStale = true;
    }

    /// <summary>Runs the rebuild pass, office rebuilds included.</summary>
    public GrowthChange RunRebuilds(Development? development = null)
    {
        // Office rebuilds read the current demand, vacancy penalty and sector demand, and draw
        // from the town Rng.
        var office = new RebuildPass.OfficeRebuilds(OfficeRebuilds, Demand,
            GrowthPass.VacancyPenalty(Census, Tuning), SectorDemand, Rng);
        // A development argument, when given, replaces the current Development for this run. The
        // callback lets the rebuild pass start a new day for arrivals with the employed count it
        // supplies.
        var changed = RebuildPass.Run(Map, Lots, Commuters, Arrivals, Rebuilds,
            development ?? Development, Tick, Tuning,
            employed => ArrivalPass.NewDay(Map, Lots, Buildings, Commuters, Arrivals,
                Rebuilds, ShopRoutes, DesirabilityPass.ShopGrace(Census.Population, Tuning), Rng, Tuning, Tick, _plantable,
                employed), office);
        if ((changed & GrowthChange.Built) != 0) PowerStale = true;
        if ((changed & GrowthChange.Lots) != 0)
        {
            RoadAccessStale = true;
            // A change to lots also drops the plantable cache.
            _plantable.Clear();
        }
        return changed;
    }

    /// <summary>
    /// Surveys land for arriving homes when supply-led growth is on and arrivals are open.
    /// </summary>
    internal void SurveyHomes() =>
        HomeLand = Tuning.SupplyLed && Development.Arrivals
            ? ArrivalPass.Survey(Map, Lots, Buildings, Commuters, Arrivals, ShopRoutes, SchoolRoutes, ClinicRoutes, Census.Population, _plantable,
                Tuning)
            : Sim.HomeLand.None;

    /// <summary>Relearns <see cref="Development"/> when the road network changed.</summary>
    public void CheckRoadOut()
    {
        // The flag is cleared before Plants.Check runs.
        if (!RoadOutStale) return;
        RoadOutStale = false;
        Development = Plants.Check(Map, Buildings, Tuning);
    }

    /// <summary>Runs the stale passes now, outside <see cref="Step"/>.</summary>
    public void RunStaleChecks()
    {
        // Same order as Step: road-out first, then power, then road access.
        CheckRoadOut();
        if (PowerStale) RunPower();
        if (RoadAccessStale) RunRoadAccess();
    }

    private void RunPower()
    {
        // The flag is cleared before the pass runs, so anything that marks power stale afterwards
        // triggers another run.
        PowerStale = false;
        var power = PowerPass.Run(Map, Buildings, Lots, Tuning, Commuters);
        var brownout = power.Unserved > 0;
        // Only the change into a shortfall posts an event, so a brownout lasting many runs posts
        // once, and its end posts nothing.
        if (brownout && !Brownout)
        {
            Post(new BrownoutStarted(power.Unserved, power.CapacityKw));
        }
        Brownout = brownout;
        var water = WaterPass.Run(Map, Buildings, Lots, Tuning);
        var short_ = water.Unserved > 0;
        // Water follows the same rule and also sends water news with the unserved amount.
        if (short_ && !WaterShortage)
        {
            Post(new WaterShortageStarted(water.Unserved, water.Capacity));
            SendNews(NewsKind.Water, [water.Unserved]);
        }
        WaterShortage = short_;
    }

    private void RunRoadAccess()
    {
        RoadAccessStale = false;
        // The plantable cache is dropped on every road access run.
        _plantable.Clear();
        RoadAccessPass.Run(Map, Lots, Tuning);
    }

    /// <summary>Adds this cycle's budget to the open month's row and closes the month
    /// on its boundary.</summary>
    private void AddCycle(int productionTax)
    {
        // The cycle's budget uses the trade's sector and manufacturing taxes at the manufacturing
        // rate, plus the employment and retail and office staff counts.
        var computed = Budget.Compute(Tick, Map, Buildings, Census, TaxRates, Tuning,
            Trade.SectorTax(productionTax, Tuning), Commute.Employed,
            Trade.ManufacturingTax(productionTax, Tuning),
            WealthLevels.MidEmployed(Lots, Commuters), ShoppingPass.StaffOf(Lots, Commuters, Zone.Retail),
            ShoppingPass.StaffOf(Lots, Commuters, Zone.Office));
        LastCycle = computed;
        // Each cycle adds into the open row; the row opens lazily with the current funds and tick.
        OpenStatement = Opened().Plus(computed);
        // A month closes on ticks divisible by 240. AddCycle runs only after tick 0, so the first
        // close comes at tick 240 at the earliest.
        if (Tick % 240 == 0) CloseMonth();
    }

    /// <summary>The row while its month is still open.</summary>
    private MonthlyBudget Opened() => OpenStatement ?? MonthlyBudget.Opening(Tick, Funds);

    /// <summary>Month end: close the ledger row, keep the census history, and track debt.</summary>
    private void CloseMonth()
    {
        // AddCycle has just set the open row, so it is not null here.
        var statement = OpenStatement!;
        OpenStatement = null;
        BudgetHistory.Add(statement);
        Budget.Trim(BudgetHistory, Tuning.BudgetHistoryMonths);
        CensusHistory.Add(new MonthlyCensus(Tick, Census));
        Budget.Trim(CensusHistory, Tuning.CensusHistoryMonths);
        FlowMarks.Add(FlowTotal);
        // FlowMarks keeps twelve marks, so FlowYear spans at most the last twelve closes.
        if (FlowMarks.Count > 12) FlowMarks.RemoveAt(0);
        // Taken before the net is added, so FundsNegative and debt news are sent only at the close
        // where funds first drop below zero.
        var already = Funds < 0;
        Funds += statement.Net;
        if (Funds >= 0)
        {
            NegativeMonths = 0;
        }
        else
        {
            NegativeMonths++;
            if (!already)
            {
                Post(new FundsNegative(Funds));
                // Debt news carries the funds and the months left before bankruptcy, floored at
                // zero. With BankruptMonths 3, the first negative close sends 2.
                SendNews(NewsKind.Debt, [Funds,
                    Math.Max(0, Tuning.BankruptMonths - NegativeMonths)]);
            }
            // The test is equality, not at-least, so WentBankrupt posts once per run of negative
            // months.
            if (NegativeMonths == Tuning.BankruptMonths) Post(new WentBankrupt());
        }
    }

    /// <summary>
    /// Posts one news letter from the neighboring towns. If the latest letter of the
    /// same kind is unread and from the same month, the two merge: for kinds that add
    /// up the values are summed, otherwise the new values replace the old.
    /// </summary>
    public void SendNews(NewsKind kind, params long[] values)
    {
        // Letters are grouped by month index, Tick divided by 240.
        var tick = Tick / 240;
        // Only the latest letter of this kind can merge; older letters are never touched.
        var merge = News.FindLastIndex(n => n.Kind == kind);
        NewsLetter? same = merge >= 0 ? News[merge] : null;
        // A letter that is already read, or from an earlier month, is kept, and a new letter is
        // added. New letters start read when ReadsOwnMail is set.
        if (same is { Read: false } && same.Tick / 240 == tick)
        {
            // Sums use Zip, so the merged list is as long as the shorter of the two value lists.
            var sum = NewsLetter.Adds(kind)
                ? same.Values.Zip(values, (a, b) => a + b).ToArray()
                : values;
            News[merge] = same with { Values = sum };
        }
        else News.Add(new NewsLetter(kind, Tick, values, ReadsOwnMail));
    }
}
