/*
 * Turns a whole city into a gzipped JSON save and back. Capture copies the city's state into a
 * SaveFile. Write serialises that through gzip, and WriteFile writes it to a side file that then
 * replaces the target. Read decompresses the stream, reads it through SaveMigration and hands it
 * to Restore. Restore refuses formats outside 41 to 103 and brings saves below format 67 forward.
 * It then rebuilds the city in a fixed order: the map, then lots, then households and routes, then
 * ledgers. Each stage is validated by Check methods before the next stage uses it, and any failure
 * throws InvalidDataException through Require.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrateTor.Sim;

/// <summary>
/// Save files: the whole simulation (<see cref="City"/>) as JSON, gzipped.
/// </summary>
public static partial class Save
{
    /// <summary>What a current save holds. Old saves read through a migration;
    /// newer ones are refused.</summary>
    public const int Format = 103;

    /// <summary>The oldest format still read; everything older is refused with
    /// a message.</summary>
    public const int OldestFormat = 41;

    /// <summary>The version the file was written with.</summary>
    public const string Version = "Alpha 2";

    /// <summary>Freezes a city into a save file.</summary>
    public static SaveFile Capture(City city) => new(
        Format,
        Version,
        city.Name,
        city.Seed,
        city.Rng.GetState(),
        city.Tick,
        city.Map.Width,
        city.Map.Height,
        city.Funds,
        [.. city.TaxRates],
        [.. city.Demand],
        city.Census,
        city.Brownout,
        city.NegativeMonths,
        city.BudgetHistory.ToArray(),
        [.. city.Buildings.All],
        [.. city.Lots.All],
        [.. city.Lots.Households],
        city.Lots.NextHouseholdId,
        city.Commute,
        [.. city.Commuters.All],
        city.Commuters.NextId,
        city.Map.ExportPoints.ToArray(),
        city.Map.Layers.ToDictionary(l => l.Name, l => l.ToBytes()),
        [.. city.SectorDemand.Value],
        city.Founded,
        city.Arrivals.ToArray(),
        city.OpenStatement,
        city.Rebuilds.Credit,
        city.Rebuilds.Started,
        [.. city.ShopRoutes.All],
        city.ShopRoutes.Totals,
        city.FlowTotal,
        city.Map.Border,
        [.. city.Freight.All],
        city.Freight.Totals,
        [.. city.SchoolRoutes.All],
        city.SchoolRoutes.Totals,
        [.. city.ClinicRoutes.All],
        city.ClinicRoutes.Totals,
        [.. city.SectorDemand.Jobs],
        [.. city.SectorDemand.Room],
        city.SectorDemand.Short,
        city.Market,
        city.Fires.Totals,
        new Dictionary<int, int>(city.Fires.Reached),
        city.WaterShortage,
        city.ShopRises.Credit,
        city.ShopRises.Started,
        city.PeakPopulation,
        city.FlowMarks.ToArray(),
        city.Milestones.ToArray(),
        city.MailRead.ToArray(),
        city.MilestoneTicks.ToArray(),
        city.DevTouched,
        city.News.ToArray(),
        city.OfficeRebuilds.Credit,
        city.OfficeRebuilds.Started,
        [.. city.Fires.Engines.Select(e => new FireEngine
        {
            Id = e.Id, Station = e.Station, Lot = e.Lot, State = e.State,
            Route = [.. e.Route], At = e.At, Progress = e.Progress, Worked = e.Worked,
        })],
        city.CensusHistory.ToArray()
    );

    /// <summary>
    /// The first format that keeps densities rather than stages (replays rename their densities
    /// below it too); older saves also still carry extraction zones and reserves counted down from
    /// their capacity.
    /// </summary>
    private const int DensityFormat = 67;

    /// <summary>
    /// Thaws a save file into a city: Capture's inverse. Older formats are brought forward and
    /// every table is checked against the map; a save that fails a check throws
    /// InvalidDataException, one of a format this version can't read SaveFormatException.
    /// </summary>
    public static City Restore(SaveFile file, Tuning? tuning = null)
    {
        // The format window is enforced before anything is built. Together with the next line,
        // only formats 41 through 103 get past; 104 and 40 are both refused. ReadSummary enforces
        // the same window.
        if (file.Format > Format) throw new SaveFormatException(
            $"this save is format {file.Format}; this version reads up to format {Format}");
        if (file.Format < OldestFormat) throw new SaveFormatException(TooOld(file.Format));
        // Staged saves are those below format 67. For example, format 60 is staged and format 67
        // is not. This one flag switches on every migration step below: the reserve refill, the
        // extraction clearing, the lot filter and FromStages.
        bool staged = file.Format < DensityFormat;

        // The city is created at the saved size and seed, so its map already holds every layer
        // this version knows, each still empty. Tuning is passed straight through, null included.
        var city = new City(file.Name, file.Width, file.Height, file.Seed, tuning);
        Map map = city.Map;
        // The generator state is put back after construction. The random sequence then carries on
        // from the captured point instead of restarting from the seed.
        city.RestoreRng(file.RngState);
        city.Tick = file.Tick;

        // The map first: a layer the save lacks is one added since, and stays empty.
        foreach (ILayer layer in map.Layers)
            if (file.Layers.TryGetValue(layer.Name, out byte[]? bytes)) layer.LoadBytes(bytes);
        // Layers are loaded by walking the map's own list, so a layer name in the file that this
        // version doesn't know is skipped without error. Export points and the border are set
        // here, before CheckExportPoints reads them.
        map.ExportPoints.AddRange(file.ExportPoints);
        map.Border = file.Border;
        // Both migrations must run before the checks. CheckLots refuses any Extraction lot and
        // requires the Lot layer to agree with the restored lots.
        if (staged)
        {
            FillReserves(map);
            ClearExtraction(map);
        }
        // Each check throws at its first failure through Require, so a save that breaks any rule
        // never produces a city.
        CheckLinks(map);
        CheckResources(map);
        CheckTrees(map);
        CheckGround(map);
        CheckElevation(map);
        CheckExportPoints(map);

        // Then what stands on it. Extraction lots went with their zones.
        city.Buildings.Restore(file.Buildings);
        // In a staged save every Extraction lot is dropped here. This matches ClearExtraction,
        // which has already zeroed those lots' tiles in the Lot layer. Keeping the lots would fail
        // CheckLots both on their zone and on the Lot layer.
        city.Lots.Restore(staged ? file.Lots.Where(l => l.Zone != Zone.Extraction) : file.Lots);
        // FromStages must follow Lots.Restore because it rewrites each lot's type and built level.
        // It runs before CheckLots so the checks see densities rather than stages.
        if (staged) FromStages(city);
        CheckPlatforms(city);
        CheckLots(city);
        CheckZones(city);
        // CheckFires does more than check. For saves below format 95 it rescales the Burning
        // layer, and once everything passes it hands the fire totals, reach and engines to
        // city.Fires.
        CheckFires(city, file);

        // The people, and the trips they make.
        city.Lots.RestoreHouseholds(file.Households, file.NextHouseholdId);
        CheckHouseholds(city);
        // A missing Arrivals list reads as empty. Each route list below gets the same fallback, so
        // saves from before these lists load with none.
        Arrival[] arrivals = file.Arrivals ?? [];
        // Movers are checked only after the settled households are restored, since a moving
        // household may not reuse a settled household's id.
        CheckMovers(city, arrivals);
        city.Arrivals.AddRange(arrivals);
        city.Commuters.Restore(file.Groups, file.NextGroupId);
        ShopRoute[] shops = file.ShopRoutes ?? [];
        CheckShopRoutes(city, shops);
        // Each route list is validated before it is handed to its table along with its saved
        // totals. A bad route therefore stops the load before that table's state is set.
        city.ShopRoutes.Restore(shops, file.Shopping);
        SchoolRoute[] schools = file.SchoolRoutes ?? [];
        CheckSchoolRoutes(city, schools);
        city.SchoolRoutes.Restore(schools, file.Schooling);
        ClinicRoute[] clinics = file.ClinicRoutes ?? [];
        CheckClinicRoutes(city, clinics);
        city.ClinicRoutes.Restore(clinics, file.Health);
        FreightRoute[] freight = file.FreightRoutes ?? [];
        CheckFreightRoutes(city, freight);
        city.Freight.Restore(freight, file.FreightTotals);

        // Last the ledgers, the counters and the mail.
        city.Funds = file.Funds;
        // CopyTo writes into the city's existing arrays rather than replacing them. A saved array
        // longer than the city's throws. A shorter one leaves the remaining entries as the new
        // city set them.
        file.TaxRates.CopyTo(city.TaxRates, 0);
        file.Demand.CopyTo(city.Demand, 0);
        file.SectorDemand.CopyTo(city.SectorDemand.Value, 0);
        // The jobs and room arrays are optional; a save without them leaves the city's own values
        // in place.
        file.SectorJobs?.CopyTo(city.SectorDemand.Jobs, 0);
        file.SectorRoom?.CopyTo(city.SectorDemand.Room, 0);
        city.SectorDemand.Short = file.IndustryShort;
        // Market is replaced only when the save has one; otherwise the new city's market stays.
        if (file.Market is { } market) city.Market = market;
        city.Census = file.Census;
        city.Commute = file.Commute;
        city.Brownout = file.Brownout;
        city.WaterShortage = file.WaterShortage;
        city.NegativeMonths = file.NegativeMonths;
        city.BudgetHistory.AddRange(file.BudgetHistory);
        city.OpenStatement = file.OpenStatement;
        // A missing census history adds nothing, leaving the list as the new city built it.
        city.CensusHistory.AddRange(file.CensusHistory ?? []);
        city.Founded = file.Founded;
        city.DevTouched = file.DevTouched;
        city.Rebuilds.Credit = file.RebuildCredit;
        city.Rebuilds.Started = file.RebuildsStarted;
        city.ShopRises.Credit = file.ShopRiseCredit;
        city.ShopRises.Started = file.ShopRisesStarted;
        city.OfficeRebuilds.Credit = file.OfficeRebuildCredit;
        city.OfficeRebuilds.Started = file.OfficeRebuildsStarted;
        city.FlowTotal = file.Flow;
        city.FlowMarks.AddRange(file.FlowMarks ?? []);
        // A save from before the peak was kept starts it at the population it holds.
        city.PeakPopulation = file.PeakPopulation ?? file.Census.Population;
        // A save without letters keeps the welcome a new city starts with; one without their
        // ticks dates each letter at tick 0, so the two lists keep one length.
        if (file.Milestones is { } letters)
        {
            // Clearing first makes the saved letters replace the new city's letters rather than
            // being appended after them.
            city.Milestones.Clear();
            city.Milestones.AddRange(letters);
            city.MilestoneTicks.Clear();
            // For example, three letters with no tick list get ticks 0, 0 and 0. Index n in both
            // lists then still refers to the same letter.
            city.MilestoneTicks.AddRange(file.MilestoneTicks ?? new int[letters.Length]);
        }
        // Read marks and news are appended to whatever the new city starts with; a missing list
        // adds nothing.
        city.MailRead.AddRange(file.MailRead ?? []);
        city.News.AddRange(file.News ?? []);
        return city;
    }

    // Reserves are set as a fraction of their full capacity, less what a
    // deposit tile had already been dug down by.
    private static void FillReserves(Map map)
    {
        // Every tile with a resource and some reserve left is moved onto a full scale of 255. A
        // tile whose reserve is 0 is skipped and stays exhausted.
        for (int i = 0; i < map.TileCount; i++)
        {
            Resource resource = (Resource)map.Resource[i];
            if (resource == Resource.None || map.Reserve[i] == 0) continue;
            // Only Deposits carry over what was already dug, measured as cap minus reserve. A
            // reserve above its cap counts as nothing dug. For example, cap 200 and reserve 150
            // give dug 50 and a new reserve of 205, while any other resource with reserve left
            // gets 255.
            int dug = resource == Resource.Deposits ? Math.Max(0, map.ReserveCap[i] - map.Reserve[i]) : 0;
            // The floor of 1 keeps a tile that still had reserve from reading as exhausted.
            map.Reserve[i] = (byte)Math.Max(1, 255 - dug);
        }
    }

    // Resource sites stop being zones: the lots they held are gone, and the
    // zone they marked with them.
    private static void ClearExtraction(Map map)
    {
        for (int i = 0; i < map.TileCount; i++)
        {
            // Every Extraction tile is reset layer by layer to an unzoned, unbuilt tile, Lot entry
            // included. Without this, the lots dropped in Restore would leave tiles still pointing
            // at them.
            if (map.Zone[i] != (byte)Zone.Extraction) continue;
            map.Zone[i] = (byte)Zone.None;
            map.Lot[i] = 0;
            map.Built[i] = (byte)Density.None;
            map.Density[i] = 0;
            map.Vacant[i] = 0;
            map.Sector[i] = 0;
            map.ZoneFacing[i] = 0;
            map.Settle[i] = 0;
        }
    }

    // Stages become densities: every zoned tile gets a density from the stage
    // it was at, and each lot's building is chosen from it — houses by type,
    // offices and sites a single building.
    private static void FromStages(City city)
    {
        Map map = city.Map;
        // The old stage values are copied out because the grid pass overwrites Density, and the
        // lot pass still needs each lot's head-tile stage. In the grid pass, a housing tile at
        // stage 3 becomes HighRise and one at stage 0 or 1 becomes Single. A tile in any other
        // zone that Densities.Has accepts becomes Single, and every other tile becomes None.
        byte[] was = map.Density.Raw.ToArray();

        // The grid first: every housing tile gets its level.
        for (int i = 0; i < map.TileCount; i++)
            map.Density[i] = map.Zone[i] switch
            {
                (byte)Zone.Housing => was[i] switch { 2 => (byte)Density.WalkUp, 3 => (byte)Density.HighRise, _ => (byte)Density.Single },
                var zone when Densities.Has((Zone)zone) => (byte)Density.Single,
                _ => (byte)Density.None,
            };

        // Then the lots that no longer fit what they built.
        foreach (Lot lot in city.Lots.All)
        {
            // The head tile's built level is read before SetBuilt changes it, because for stages
            // other than 2 and 3 it decides the home type.
            int head = map.Index(lot.X, lot.Y);
            int built = map.Built[head];

            // For example, a housing lot at stage 1 built at 2 becomes a Duplex with frontage 1
            // and a Triplex otherwise. Built at 3 or more it becomes Rowhouses, and stage 2 gives
            // WalkUp whatever was built. Other lots take Single, the only built level CheckLots
            // accepts for a Site.
            if (lot.Zone == Zone.Housing)
            {
                // The old stage picks the type, and below it what was built.
                lot.Type = was[head] switch
                {
                    2 => HomeType.WalkUp,
                    3 => HomeType.HighRise,
                    _ when built >= 3 => HomeType.Rowhouses,
                    _ when built == 2 => lot.Placement.Frontage == 1 ? HomeType.Duplex : HomeType.Triplex,
                    _ => HomeType.House,
                };
                // The chosen type sets both the built level and every lot tile's density. This
                // overwrites the grid pass's per-tile level so that all of a lot's tiles agree, as
                // CheckLots requires.
                var level = Densities.DensityOf(lot.Type);
                LotTable.SetBuilt(map, lot, level);

                foreach (Tile tile in lot.Tiles())
                    map.Density[map.Index(tile.X, tile.Y)] = (byte)level;
            }
            else
            {
                // Offices and sites get a single building.
                LotTable.SetBuilt(map, lot, Density.Single);
            }
        }
    }

    // State that holds a tile index must point at a tile on the map.
    private static void CheckLinks(Map map)
    {
        // Every tile is visited once, and roads, rail, decks and paths are checked together. Each
        // message names the first tile that breaks its rule.
        for (int y = 0; y < map.Height; y++)
        {
            for (int x = 0; x < map.Width; x++)
            {
                // A street must be a road, and a dirt road must be a road that is not a street, so
                // the street and dirt flags can't both hold on one tile.
                Require(!Roads.IsStreet(map, x, y) || Roads.IsRoad(map, x, y),
                    $"street at ({x}, {y}) isn't a road tile");
                Require(!Roads.IsDirt(map, x, y) || Roads.IsRoad(map, x, y) && !Roads.IsStreet(map, x, y),
                    $"dirt road at ({x}, {y}) isn't a road tile, or is a street too");

                // In each of the 8 directions, a set road link must join this road tile to a road
                // neighbour and must not cross another link. Dx and Dy give the neighbour's
                // offset.
                for (int dir = 0; dir < 8; dir++)
                {
                    if (!Roads.Linked(map, x, y, dir)) continue;
                    Require(Roads.IsRoad(map, x, y) && Roads.IsRoad(map, x + Roads.Dx[dir], y + Roads.Dy[dir]),
                        $"road link at ({x}, {y}) doesn't join two road tiles");
                    Require(!Roads.Crosses(map, x, y, dir), $"road links cross at ({x}, {y})");
                }

                int tile = map.Index(x, y);
                // Any nonzero Rail value means track links, so one is allowed only where IsTrack
                // holds.
                Require(map.Rail[tile] == 0 || Rails.IsTrack(map, tile),
                    $"track links at ({x}, {y}) on a tile with no track");
                // A deck carries road or track, not both, and no walkway or
                // platform; road or track off land needs a deck.
                Require(map.Deck[tile] == 0
                        ? map.Terrain[tile] == 0 || (map.Network[tile] == 0 && map.Rail[tile] == 0)
                        : (Roads.IsRoad(map, tile) != Rails.IsTrack(map, tile)
                            && (map.Network[tile] & 2) == 0 && !Stations.IsPlatform(map, tile)),
                    $"a bridge deck at ({x}, {y}) carries neither road nor track, or both, or road or track on water has no deck");

                // A track link is checked only at its far end, because the Rail check above
                // already requires a tile that has links to be track.
                for (int dir = 0; dir < 8; dir++)
                {
                    if (!Rails.Linked(map, x, y, dir)) continue;
                    Require(Rails.IsTrack(map, x + Roads.Dx[dir], y + Roads.Dy[dir]),
                        $"track link at ({x}, {y}) doesn't join two track tiles");
                }

                // Trail and walkway exclude each other, and any path must lie on land with no
                // road, track or deck.
                Require(!Paths.IsTrail(map, tile) || !Paths.IsWalkway(map, tile),
                    $"trail and walkway both at ({x}, {y})");
                Require(!Paths.IsPath(map, tile)
                        || (map.Terrain[tile] == 0 && !Roads.IsRoad(map, tile) && map.Rail[tile] == 0 && map.Deck[tile] == 0),
                    $"a path at ({x}, {y}) is off land, or on a road, track, or deck");

                for (int dir = 0; dir < 8; dir++)
                {
                    if (!Paths.Linked(map, x, y, dir)) continue;
                    int nx = x + Roads.Dx[dir], ny = y + Roads.Dy[dir];
                    // A path link may end on a road, since Walkable accepts both, but at least one
                    // end must be a path.
                    Require(Paths.Walkable(map, x, y) && Paths.Walkable(map, nx, ny)
                            && (Paths.IsPath(map, x, y) || Paths.IsPath(map, nx, ny)),
                        $"path link at ({x}, {y}) doesn't join a path to a path or road");
                    Require(!Rails.Crosses(map, x, y, dir), $"a path link crosses another at ({x}, {y})");
                }
            }
        }
    }

    /// <summary>
    /// A platform and the station behind it check against each other: a
    /// platform with no station is a halt waiting to be missed, and a
    /// station missing part of its platform is one that can never load.
    /// </summary>
    private static void CheckPlatforms(City city)
    {
        Map map = city.Map;
        // Collects every tile a station claims as platform, so the second pass can find platform
        // tiles that no station owns.
        var walked = new HashSet<int>();

        foreach (Building station in city.Buildings.All.Where(Stations.HasPlatform))
        {
            foreach (Tile tile in Stations.Platform(station))
            {
                // InBounds is tested before Index, so a platform that reaches off the map fails
                // the check instead of indexing outside the layers.
                Require(map.InBounds(tile.X, tile.Y)
                        && Stations.IsPlatform(map, map.Index(tile.X, tile.Y)),
                    $"station {station.Id} is missing part of its platform");
                walked.Add(map.Index(tile.X, tile.Y));
            }
        }

        for (int i = 0; i < map.TileCount; i++)
            Require(!Stations.IsPlatform(map, i) || walked.Contains(i),
                $"platform at tile {i} has no station");
    }

    private static void CheckResources(Map map)
    {
        for (int i = 0; i < map.TileCount; i++)
        {
            Resource resource = (Resource)map.Resource[i];
            // Values outside the enum are refused, and so is Forest as a resource value.
            Require(Enum.IsDefined(resource) && resource != Resource.Forest,
                $"tile {i} has an unknown resource {map.Resource[i]}");

            // A tile with no resource must have neither reserve nor cap. Any other resource must
            // match the terrain: Fish exactly on water, everything else exactly off it.
            if (resource == Resource.None)
                Require(map.Reserve[i] == 0 && map.ReserveCap[i] == 0,
                    $"tile {i} has a reserve but no resource");
            else
                Require(resource == Resource.Fish == (map.Terrain[i] == (byte)Terrain.Water),
                    $"tile {i} has {resource.ToString().ToLowerInvariant()} on the wrong terrain");
        }
    }

    private static void CheckTrees(Map map)
    {
        for (int i = 0; i < map.TileCount; i++)
        {
            Species species = (Species)map.TreeKind[i];
            Require(Enum.IsDefined(species), $"tile {i} has an unknown tree {map.TreeKind[i]}");

            if (species == Species.None)
                Require(map.TreeCap[i] == 0 && map.Trees[i] == 0, $"tile {i} has trees but no species");
            else
                Require(map.Terrain[i] == (byte)Terrain.Land, $"tile {i} has trees on water");

            // Trees never exceed their cap. This also holds on tiles without a species, where both
            // must be 0.
            Require(map.Trees[i] <= map.TreeCap[i], $"tile {i} has more trees than its cap");
        }
    }

    private static void CheckGround(Map map)
    {
        for (int i = 0; i < map.TileCount; i++)
        {
            Ground ground = (Ground)map.Ground[i];
            Require(Enum.IsDefined(ground), $"tile {i} has an unknown ground {map.Ground[i]}");
            // Only Plain ground may lie on water; every other ground needs land.
            Require(ground == Ground.Plain || map.Terrain[i] == (byte)Terrain.Land,
                $"tile {i} has {ground} on water");
        }
    }

    private static void CheckElevation(Map map)
    {
        for (int y = 0; y < map.Height; y++)
        {
            for (int x = 0; x < map.Width; x++)
            {
                if (map.Terrain[map.Index(x, y)] != (byte)Terrain.Water) continue;
                // Only water tiles are tested. All four corner levels must be 0, so water can't
                // sit on a slope.
                var (nw, ne, se, sw) = Slopes.CornerLevels(map, x, y);
                Require(nw == 0 && ne == 0 && se == 0 && sw == 0, $"water at ({x}, {y}) isn't at level 0");
            }
        }
    }

    private static void CheckExportPoints(Map map)
    {
        foreach (ExportPoint point in map.ExportPoints)
        {
            // The kind and mode must be defined enum values, In cast to byte must be at most 3,
            // and Length must be positive.
            Require(Enum.IsDefined(point.Kind) && Enum.IsDefined(point.Mode) && (byte)point.In <= 3 && point.Length > 0,
                $"export point at ({point.X}, {point.Y}) is invalid");
            // The point must lie on an edge: column 0 or Width - 1, or row 0 or Height - 1. For
            // example, on a 64 by 64 map (0, 10) and (30, 63) pass but (30, 30) fails.
            Require(!(point.X != 0 && point.Y != 0 && point.X != map.Width - 1) || point.Y == map.Height - 1,
                $"export point at ({point.X}, {point.Y}) isn't on the map edge");
            foreach (Tile tile in point.Stub())
            {
                // Every stub tile must carry the point's network: track for rail points, road
                // otherwise.
                bool linked = point.IsRail ? Rails.IsTrack(map, tile.X, tile.Y) : Roads.IsRoad(map, tile.X, tile.Y);
                Require(linked, $"export point at ({point.X}, {point.Y}) has a stub with no {(point.IsRail ? "track" : "road")}");
            }
        }
    }

    private static void CheckLots(City city)
    {
        Map map = city.Map;
        // seen records which lot took each tile. A tile inside two lots therefore fails on the
        // second lot, and the later pass can compare the Lot layer with it.
        ushort[] seen = new ushort[map.TileCount];

        foreach (Lot lot in city.Lots.All)
        {
            Require(lot.Zone != Zone.None && Enum.IsDefined(lot.Zone), $"lot {lot.Id} has no zone");
            Require(Enum.IsDefined(lot.Facing), $"lot {lot.Id} has an unknown facing");
            Require(lot.Idle >= 0, $"lot {lot.Id} has a negative idle count");
            Require(lot.Short >= 0, $"lot {lot.Id} has a negative help-wanted count");
            Require(Enum.IsDefined(lot.Vacated), $"lot {lot.Id} has an unknown reason it went vacant");
            Require(lot.W > 0 && lot.H > 0 && lot.Tiles().All(t => map.InBounds(t.X, t.Y)),
                $"lot {lot.Id} is off the map");

            // The head tile sets the density, built level, vacancy and sector that every tile of
            // the lot must share.
            int head = map.Index(lot.X, lot.Y);
            int built = map.Built[head];
            byte density = map.Density[head];
            byte vacant = map.Vacant[head];
            byte sector = map.Sector[head];
            // Only Site lots may carry a sector other than General, and Extraction lots are
            // refused outright.
            Require(Enum.IsDefined((Sector)sector)
                    && lot.Zone != Zone.Extraction
                    && (lot.Zone == Zone.Site) == (sector != (byte)Sector.General),
                $"lot {lot.Id} has sector {sector} for its zone");
            // A Site must be built Single; any other zone must be built at a density its zone
            // allows.
            Require(lot.Zone == Zone.Site
                    ? built == (byte)Density.Single
                    : Densities.Valid(lot.Zone, (Density)built),
                $"lot {lot.Id} is built at density {built}");
            // The home type follows the zone. Housing types must match the built level, an
            // office's type must be the one OfficeType gives for its built level, and every other
            // zone keeps None.
            Require(lot.Zone == Zone.Housing
                    ? Enum.IsDefined(lot.Type) && lot.Type != HomeType.None && (byte)Densities.DensityOf(lot.Type) == built
                    : lot.Zone == Zone.Office
                        ? lot.Type == Densities.OfficeType((Density)built) && lot.Type != HomeType.None
                        : lot.Type == HomeType.None,
                $"lot {lot.Id} has type {lot.Type} for its zone and density");
            // A vacancy reason may be kept only while the head tile's Vacant value is neither 0
            // nor 255.
            Require(lot.Vacated == Vacated.None || vacant is not (0 or 255),
                $"lot {lot.Id} has a reason it went vacant but isn't vacant");
            // Households that could not stay are counted by reason, or not at all.
            Require(lot.Left is null
                    || (lot.Zone == Zone.Housing && vacant == 0
                        && lot.Left.Length == LotTable.ReasonCount
                        && lot.Left.All(n => n >= 0)),
                $"lot {lot.Id} has a bad count of households that left it");

            foreach (Tile tile in lot.Tiles())
            {
                int i = map.Index(tile.X, tile.Y);
                // Each lot tile must name this lot in the Lot layer and must not already be taken
                // by an earlier lot.
                Require(map.Lot[i] == lot.Id && seen[i] == 0, $"lot {lot.Id} doesn't hold tile ({tile.X}, {tile.Y})");
                Require(map.Zone[i] == (byte)lot.Zone && map.Density[i] == density
                        && map.Built[i] == built && map.Vacant[i] == vacant
                        && map.Sector[i] == sector && map.ZoneFacing[i] == (byte)lot.Facing,
                    $"lot {lot.Id} tile ({tile.X}, {tile.Y}) has another zone, density, building, vacancy, sector, or facing");
                seen[i] = lot.Id;
            }
        }

        // Comparing the Lot layer with seen catches ids of lots that don't exist or don't cover
        // the tile. Tiles outside any lot may have no building and no vacancy, and may have a
        // sector only where a claim stands.
        for (int i = 0; i < map.TileCount; i++)
        {
            ushort id = map.Lot[i];
            Require(id == seen[i], $"Lot layer refers to missing lot {id}, or one that doesn't cover tile {i}");
            Require(id != 0 || map.Built[i] == 0, $"tile {i} is built on but not in a lot");
            Require(id != 0 || map.Vacant[i] == 0, $"tile {i} is vacant but not in a lot");
            Require(id != 0 || map.Sector[i] == 0 || map.Claim[i] != 0,
                $"tile {i} has a sector but not a lot or claim");
            CheckClaim(city, i);
            // ZoneFacing runs from 0 to 7 and must be 0 on unzoned tiles. Density must be valid
            // for zones that have densities and 0 for all others.
            Require(map.ZoneFacing[i] <= 7 && (map.Zone[i] != 0 || map.ZoneFacing[i] == 0),
                $"tile {i} has facing {map.ZoneFacing[i]} for its zone");
            Zone z = (Zone)map.Zone[i];
            Require(Densities.Has(z)
                    ? Densities.Valid(z, (Density)map.Density[i])
                    : map.Density[i] == 0,
                $"tile {i} has density {map.Density[i]} for its zone");
        }
    }

    /// <summary>
    /// A claimed tile points at a site; the site must still be there, and
    /// the tile must be empty and outside it.
    /// </summary>
    private static void CheckClaim(City city, int i)
    {
        Map map = city.Map;
        ushort claimant = map.Claim[i];
        if (claimant == 0) return;
        // The claimant id is looked up among the lots and must belong to a Site.
        Require(city.Lots.TryGet(claimant, out Lot site) && site.Zone == Zone.Site,
            $"tile {i} is claimed by missing site {claimant}");
        Sector sector = Sites.SectorOf(map, site);
        // The claimed tile is either unworked, with sector 0, or worked for its own site's sector.
        Require(map.Sector[i] == 0 || map.Sector[i] == (byte)sector,
            $"tile {i} is worked for another sector than its site");
        Require(map.Lot[i] == 0 && map.Zone[i] == 0 && map.Network[i] == 0
                && map.Rail[i] == 0 && map.Building[i] == 0, $"claimed tile {i} isn't empty");
        Require(map.Lot[i] != site.Id, $"claimed tile {i} is under its site");
    }

    private static void CheckZones(City city)
    {
        Map map = city.Map;
        // marked counts tiles per SiteZone id and claimed counts tiles per Claim id, both filled
        // in a single pass over the map.
        var marked = new Dictionary<ushort, int>();
        var claimed = new Dictionary<ushort, int>();
        for (int i = 0; i < map.TileCount; i++)
        {
            if (map.Claim[i] != 0) claimed[map.Claim[i]] = claimed.GetValueOrDefault(map.Claim[i]) + 1;
            if (map.SiteZone[i] == 0) continue;
            marked[map.SiteZone[i]] = marked.GetValueOrDefault(map.SiteZone[i]) + 1;
            // A tile marked in SiteZone must be empty land with no claim and no sector, and InBand
            // must be false for it.
            Require(map.Claim[i] == 0 && map.Sector[i] == 0
                    && Validation.IsEmptyLand(map, i) && !map.InBand(i),
                $"zoned resource tile {i} isn't open land");
        }
        // Both tallies are capped by the same Tuning.ZoneTiles. An id found in both dictionaries
        // is checked once for each count, not against their sum.
        foreach (var (zone, count) in marked.Concat(claimed))
            Require(count <= city.Tuning.ZoneTiles, $"zone or claim {zone} holds {count} tiles, over ZONE_TILES");
    }

    private static void CheckFires(City city, SaveFile file)
    {
        // An example of the rescale below: an old value of 1 stays 1, 3 becomes 61, and 10 would
        // give 271 but is capped at 254. A value of 0 means not burning and is left alone.
        Map map = city.Map;
        // Before format 95 a tile's fire count ran on a scale thirty times
        // coarser; stretching each count onto the new scale keeps its
        // remaining time.
        if (file.Format < 95)
            for (int i = 0; i < map.TileCount; i++)
                if (map.Burning[i] != 0) map.Burning[i] = (byte)Math.Min(254, (map.Burning[i] - 1) * 30 + 1);
        // Every fire total must be non-negative. Started bounds the keys of FireReach and Sent
        // bounds the engine ids below.
        Require(file.Fires.Started >= 0 && file.Fires.PutOut >= 0 && file.Fires.BurnedDown >= 0
                && file.Fires.HouseholdsLost >= 0 && file.Fires.Spread >= 0 && file.Fires.Sent >= 0,
            "fire totals must not be negative");
        // A missing FireReach counts as empty. Each entry must key a fire number from 1 to Started
        // and hold a positive value.
        Require((file.FireReach ?? new()).All(p => p.Key > 0 && p.Key <= file.Fires.Started && p.Value > 0),
            "a fire's reach is invalid");
        foreach (Lot lot in city.Lots.All)
        {
            byte burning = map.Burning[map.Index(lot.X, lot.Y)];
            // A lot's Fire count and its head tile's Burning value are zero together. A burning
            // lot must be in a zone that Fire.Burns allows and not be vacant, and every tile of it
            // must share the head's Burning value and have no rubble.
            Require(lot.Fire >= 0 && (burning != 0) == (lot.Fire != 0)
                    && (burning == 0 || (Fire.Burns(lot.Zone) && !LotTable.IsVacant(map, lot)))
                    && lot.Tiles().All(t => map.Burning[map.Index(t.X, t.Y)] == burning
                        && map.Rubble[map.Index(t.X, t.Y)] == 0),
                $"lot {lot.Id} has a bad fire");
        }
        // No tile may burn outside a lot.
        for (int i = 0; i < map.TileCount; i++)
            Require(map.Burning[i] == 0 || map.Lot[i] != 0, $"tile {i} is burning with no lot");

        // A save from before fire engines carries none.
        var engines = file.FireEngines ?? [];
        foreach (FireEngine e in engines)
            Require(e is not null && e.Id > 0 && e.Id <= file.Fires.Sent
                && Enum.IsDefined(e.State) && city.Buildings.TryGet(e.Station, out Building station) && Fire.IsFire(station)
                && e.Route is { Length: > 0 } route && route.All(r => r >= 0 && r < map.TileCount)
                && e.At >= 0 && e.At < e.Route.Length && e.Progress >= 0 && e.Worked >= 0
                && (e.State == EngineState.Back ? e.Lot == 0 : city.Lots.TryGet(e.Lot, out Lot g) && map.Burning[map.Index(g.X, g.Y)] != 0),
            "a fire engine is invalid");
        // Distinct ids are checked only after every engine passed on its own, so a duplicate gets
        // its own message.
        Require(engines.Select(e => e.Id).Distinct().Count() == engines.Length,
            "two fire engines share a number");

        // Only after all of these checks pass is the fire state handed over, with FireReach passed
        // as saved, null included.
        city.Fires.Restore(file.Fires, file.FireReach, engines);
    }

    private static void CheckHouseholds(City city)
    {
        Map map = city.Map;

        foreach (Household household in city.Lots.Households)
            Require(household.Id < city.Lots.NextHouseholdId && household.Residents > 0 && household.Workers > 0
                    && household.Happiness is >= 0 and <= 100 && household.Unhappy >= 0 && household.Settling >= 0
                    && household.JoblessCycles >= 0
                    && Enum.IsDefined(household.Level) && !(household.Seeker && household.Level == Wealth.Mid)
                    && Enum.IsDefined(household.Ceiling) && household.Education >= 0 && city.Lots.TryGet(household.Lot, out Lot at)
                    && at.Zone == Zone.Housing,
                $"household {household.Id} is invalid");

        // On each housing lot, the households may not outnumber the homes OccupancyPass counts and
        // may not live on a vacant lot. Their residents must also add up to TrafficPass's count;
        // for example, households of 3 and 2 need a lot counted at 5.
        foreach (Lot lot in city.Lots.All.Where(l => l.Zone == Zone.Housing))
        {
            IReadOnlyList<Household> residents = city.Lots.HouseholdsOn(lot.Id);
            Require(residents.Count <= OccupancyPass.Homes(map, lot, city.Tuning)
                    && (residents.Count == 0 || !LotTable.IsVacant(map, lot)),
                $"lot {lot.Id} has too many households");
            Require(residents.Sum(h => h.Residents) == TrafficPass.Residents(map, lot),
                $"lot {lot.Id} has residents that aren't in a household");
        }
    }

    private static void CheckMovers(City city, Arrival[] arrivals)
    {
        // homes starts with every settled household id, so Add fails for a mover that shares an id
        // with a settled household or with an earlier mover.
        var homes = city.Lots.Households.Select(h => h.Id).ToHashSet();
        // Only arrivals whose mover is a Household are checked. Such an arrival passes only when
        // it is marked Moving and its resident and worker counts match the household. A failure
        // throws directly instead of going through Require.
        foreach (Arrival arrival in arrivals)
            if (arrival.Mover is Household h && arrival.Moving &&
                h.Id < city.Lots.NextHouseholdId && homes.Add(h.Id) &&
                h.Residents == arrival.Residents && h.Workers == arrival.Workers &&
                h.Happiness is >= 0 and <= 100 && h.Unhappy >= 0 && h.Settling >= 0
                && h.JoblessCycles >= 0)
                continue;
            else if (arrival.Mover is Household)
                throw new InvalidDataException($"household {arrival.Mover.Id} on its way is invalid");
    }

    private static ShopRoute CopyAs(ShopRoute r, Wealth level) => new()
    {
        Home = r.Home, HomeAt = r.HomeAt, Shop = r.Shop, ShopAt = r.ShopAt,
        Level = level, Route = r.Route, Cost = r.Cost,
        Mode = r.Mode, Waited = r.Waited, Service = r.Service,
    };

    private static void CheckShopRoutes(City city, ShopRoute[] routes)
    {
        // A home may keep one shopping route per wealth level, so the home and level pair is what
        // must be unique. A second route from the same lot at the same level fails.
        var seen = new HashSet<(ushort, Wealth)>();
        foreach (ShopRoute r in routes)
            Require(Enum.IsDefined(r.Level) && seen.Add((r.Home, r.Level)) && r.Waited >= 0 && r.Cost >= 0
                    && r.Service is >= 0 and <= 1
                    && r.Route is { Length: > 0 } && r.Route.All(t => t >= 0 && t < city.Map.TileCount)
                    && r.HomeAt >= 0 && r.HomeAt < city.Map.TileCount && r.ShopAt >= 0 && r.ShopAt < city.Map.TileCount,
                $"shopping route of lot {r.Home} is invalid");
    }

    private static void CheckSchoolRoutes(City city, SchoolRoute[] routes)
    {
        // School, clinic and freight routes allow one route per lot, keyed by the lot id alone.
        var seen = new HashSet<ushort>();
        foreach (SchoolRoute r in routes)
            Require(seen.Add(r.Home) && r.Waited >= 0 && r.Cost >= 0
                    && r.Service is >= 0 and <= 1
                    && r.Route is { Length: > 0 } && r.Route.All(t => t >= 0 && t < city.Map.TileCount)
                    && r.HomeAt >= 0 && r.HomeAt < city.Map.TileCount
                    && r.SchoolAt >= 0 && r.SchoolAt < city.Map.TileCount,
                $"school route of lot {r.Home} is invalid");
    }

    private static void CheckClinicRoutes(City city, ClinicRoute[] routes)
    {
        var seen = new HashSet<ushort>();
        foreach (ClinicRoute r in routes)
            Require(seen.Add(r.Home) && r.Waited >= 0 && r.Cost >= 0
                    && r.Service is >= 0 and <= 1
                    && r.Route is { Length: > 0 } && r.Route.All(t => t >= 0 && t < city.Map.TileCount)
                    && r.HomeAt >= 0 && r.HomeAt < city.Map.TileCount
                    && r.ClinicAt >= 0 && r.ClinicAt < city.Map.TileCount,
                $"clinic route of lot {r.Home} is invalid");
    }

    private static void CheckFreightRoutes(City city, FreightRoute[] routes)
    {
        var seen = new HashSet<ushort>();
        foreach (FreightRoute r in routes)
            Require(seen.Add(r.Lot) && r.Waited >= 0 && r.Cost >= 0 && r.Shipped >= 0
                    && r.Route is { Length: > 0 } && r.Route.All(t => t >= 0 && t < city.Map.TileCount)
                    && r.LotAt >= 0 && r.LotAt < city.Map.TileCount
                    && (r.Depot == 0) == !r.DepotAt.HasValue && (r.Depot == 0) == (r.Rail is null)
                    && (r.Rail ?? []).All(t => t >= 0 && t < city.Map.TileCount),
                $"freight route of lot {r.Lot} is invalid");
    }

    /// <summary>
    /// The reason a save older than <see cref="OldestFormat"/> is refused.
    /// </summary>
    internal static string TooOld(int format) =>
        $"this save is format {format}, from before resource sites; this version only reads " +
        $"format {OldestFormat} and later";

    /// <summary>Writes a city as a gzipped JSON save.</summary>
    public static void Write(City city, Stream stream)
    {
        // leaveOpen keeps the caller's stream usable. Disposing the gzip stream when the method
        // ends flushes its last block, so the stream holds a complete save only after Write
        // returns.
        using var gzip = new GZipStream(stream, CompressionLevel.Optimal, leaveOpen: true);
        JsonSerializer.Serialize(gzip, Capture(city), SimJson.Options);
    }

    /// <summary>
    /// Reads a gzipped JSON save back into a city. <paramref name="tuning"/>
    /// re-attaches this version's gameplay constants; leave it null when the
    /// constants the file was written with are what you want — replays do.
    /// </summary>
    public static City Read(Stream stream, Tuning? tuning = null)
    {
        using var gzip = new GZipStream(stream, CompressionMode.Decompress, leaveOpen: true);
        // The stream is read through SaveMigration into a SaveFile, which Restore then checks and
        // rebuilds with the given tuning.
        return Restore(SaveMigration.ReadSave<SaveFile>(gzip), tuning);
    }

    /// <summary>Writes a save to a file, replacing it atomically.</summary>
    public static void WriteFile(City city, string path)
    {
        // The city is written to a side file first, and the using block closes it before the move.
        // If the write throws, the move is never reached and the file at path is left as it was.
        string temp = path + ".tmp";
        using (var stream = File.Create(temp)) Write(city, stream);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Reads just a save's summary, for lists of saves, without decoding the
    /// city. Saves from a newer or too old format are refused.
    /// </summary>
    public static SaveSummary ReadSummary(string path)
    {
        using var stream = File.OpenRead(path);
        // The gzip stream here is not left open, so disposing it also closes the file. The format
        // window matches the one in Restore.
        using var gzip = new GZipStream(stream, CompressionMode.Decompress);
        SaveSummary file = SaveMigration.ReadSave<SaveSummary>(gzip);
        if (file.Format > Format) throw new SaveFormatException(
            $"this save is format {file.Format}; this version reads up to format {Format}");
        if (file.Format < OldestFormat) throw new SaveFormatException(TooOld(file.Format));
        return file;
    }

    /// <summary>The path of the autosave that goes with a save file.</summary>
    public static string OldAutosavePath(string path) =>
        Path.ChangeExtension(path, ".autosave.city");

    /// <summary>Reads a save file back into a city.</summary>
    public static City ReadFile(string path, Tuning? tuning = null)
    {
        using var stream = File.OpenRead(path);
        // The tuning is passed through unchanged to Read and from there to Restore.
        return Read(stream, tuning);
    }

    private static void Require(bool condition, string message)
    {
        // Every check goes through here, so all validation failures surface as
        // InvalidDataException, while format problems use SaveFormatException.
        if (!condition) throw new InvalidDataException(message);
    }
}
