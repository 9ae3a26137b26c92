/*
 * Builds the inspect panel's content for one map tile from a Mirror of the simulation. Of finds
 * the tile's lot, either directly or through the map's claim on the tile, and adds fire and rubble
 * status lines. It then hands off to exactly one of OfBuilding, OfLot, OfWay, OfZone or OfLand,
 * tried in that order of precedence. Each of these fills the same InspectView: Title and Setting,
 * Status lines kept free of repeats through Add, Summary facts, and Groups of rows. Small helpers
 * turn raw values into localized text through Strings, mapping byte bands to word tables and enum
 * outcomes to string keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrateTor.Game.Host;
using BrateTor.Game.Render;
using BrateTor.Sim;

namespace BrateTor.Game.UI
{
    public static partial class InspectFacts
    {
        /// <summary>
        /// Returns a fresh view for tile t. Fire and rubble lines are added before the branch, so
        /// they lead the status list whatever the tile holds, and later Add calls skip any text
        /// already present. debug is passed on to the branches that can show raw numbers instead of
        /// word bands.
        /// </summary>
        public static InspectView Of(Mirror m, Tile t, bool debug)
        {
            InspectView v = new InspectView { Tile = t };
            // i is the tile's flat index and is used for every per-tile array read below.
            int i = m.Index(t.X, t.Y);
            Zone zone = (Zone)m.Zone[i];
            // Only the three road-type bits and the power-line bit are kept, so later checks and
            // OfWay see just these four.
            NetworkFlags network = (NetworkFlags)m.Network[i]
                & (NetworkFlags.Road | NetworkFlags.Street | NetworkFlags.Dirt | NetworkFlags.PowerLine);
            // A tile that LotAt does not report can still belong to a lot through its claim. A
            // claim of 0 means no owner, and a claim id that Lots no longer holds also leaves lot
            // null.
            Lot lot = m.LotAt(i);
            if (lot == null)
            {
                ushort claim = m.Map.Claim[i];
                lot = claim != 0 && m.Lots.TryGet(claim, out Lot owner) ? owner : null;
            }
            // For a lot, fire is read at its anchor tile (X, Y) rather than at the hovered tile; a
            // tile with no lot is checked in place.
            if (m.Burning[(lot == null) ? i : m.Index(lot.X, lot.Y)] != 0)
            {
                v.Status.Add((Strings.Get("inspect.status.on_fire"), Tone.Bad));
                if (lot != null)
                {
                    // Engine status needs a lot, so a burning tile with no lot gets only the fire
                    // line.
                    v.Status.Add(EngineStatus(m, lot));
                }
            }
            if (m.Rubble[i] != 0)
            {
                // The rubble value serves both as the plural count and as the cycles argument.
                v.Status.Add((Strings.Plural("inspect.status.rubble", m.Rubble[i],
                    ("cycles", (int)m.Rubble[i])), Tone.Warn));
            }
            // Only the first matching branch runs: a building wins over a lot, a lot over a way, a
            // way over a zone, and bare land is the fallback. A zoned tile that carries a road is
            // therefore shown as a way.
            Building building = m.BuildingAt(i);
            if (building != null)
            {
                OfBuilding(v, m, building);
            }
            else if (lot != null)
            {
                OfLot(v, m, i, lot, debug);
            }
            else if (Bridges.IsDeck(m.Map, i)
                || (network & (NetworkFlags.Road | NetworkFlags.Street | NetworkFlags.Dirt)) != 0
                || Rails.IsTrack(m.Map, i) || Paths.IsPath(m.Map, i))
            {
                OfWay(v, m, t, i, network);
            }
            else if (zone != Zone.None)
            {
                OfZone(v, m, i, zone, debug);
            }
            else
            {
                OfLand(v, m, t, i, network, debug);
            }
            return v;
        }
        /// <summary>
        /// Picks the fire-response line for a burning lot. If an engine is assigned to the lot, the
        /// line is Warn and says whether that engine is working or still on its way. With no
        /// assigned engine the line is Bad: busy when engines exist but none is free, and
        /// unreachable otherwise, which also covers a town with no engines.
        /// </summary>
        private static (string, Tone) EngineStatus(Mirror m, Lot lot)
        {
            if (m.EngineFor(lot.Id) is { } engine)
            {
                return engine.State == EngineState.Working
                    ? (Strings.Get("inspect.status.engine_working"), Tone.Warn)
                    : (Strings.Get("inspect.status.engine_coming"), Tone.Warn);
            }
            return m.FreeEngines == 0 && m.Engines.Count > 0
                ? (Strings.Get("inspect.status.engines_busy"), Tone.Bad)
                : (Strings.Get("inspect.status.engine_unreachable"), Tone.Bad);
        }
        /// <summary>
        /// Any zone other than the three named ones, including manufacturing, reads as production.
        /// </summary>
        private static string ZoneName(Zone zone) => Strings.Get(zone switch
        {
            Zone.Housing => "common.zone.housing",
            Zone.Retail => "common.zone.retail",
            Zone.Office => "common.zone.office",
            _ => "common.zone.production",
        });
        private static string Title(string name) => ToolTip.TitleCase(name);
        private static string Number(long n) => TextFormat.Show(n, Strings.Culture);
        private static string Of(long have, long room) =>
            Strings.Get("inspect.value.of", ("have", have), ("room", room));
        /// <summary>
        /// Rounds to one decimal before formatting, so 3.46 tiles shows as 3.5.
        /// </summary>
        private static string Tiles(double tiles) =>
            Strings.Get("inspect.value.tiles", ("tiles", Math.Round(tiles, 1)));
        /// <summary>
        /// P0 formats a whole percent in the current culture, so 0.456 shows as 46 with the
        /// culture's percent sign.
        /// </summary>
        private static string Percent(double share) => share.ToString("P0", Strings.Culture);
        private static Fact Row(string key, string value, Tone tone = Tone.Plain) =>
            new Fact(Strings.Get(key), value, tone);
        /// <summary>
        /// The two leading spaces indent the label so the row reads as a detail of the row above
        /// it.
        /// </summary>
        private static Fact SubRow(string key, string value) =>
            new Fact("  " + Strings.Get(key), value, Tone.Plain);
        /// <summary>
        /// Each word table is indexed by a band from InspectWords, so the band function paired with
        /// a table must return an index inside it.
        /// </summary>
        private static readonly string[] LandValueWords =
        {
            "inspect.land_value.low",
            "inspect.land_value.medium",
            "inspect.land_value.high",
            "inspect.land_value.very_high",
        };
        private static readonly string[] DesirabilityWords =
        {
            "inspect.desirability.low",
            "inspect.desirability.medium",
            "inspect.desirability.high",
            "inspect.desirability.very_high",
        };
        private static readonly string[] PollutionWords =
        {
            "inspect.pollution.none",
            "inspect.pollution.low",
            "inspect.pollution.medium",
            "inspect.pollution.high",
        };
        private static readonly string[] NoiseWords =
        {
            "inspect.noise.quiet",
            "inspect.noise.some",
            "inspect.noise.noisy",
            "inspect.noise.loud",
        };
        private static readonly string[] CrimeWords =
        {
            "inspect.crime.none",
            "inspect.crime.low",
            "inspect.crime.medium",
            "inspect.crime.high",
        };
        private static readonly string[] PoliceWords =
        {
            "inspect.police.none",
            "inspect.police.thin",
            "inspect.police.fair",
            "inspect.police.good",
        };
        private static readonly string[] FireWords =
        {
            "inspect.fire.none",
            "inspect.fire.thin",
            "inspect.fire.fair",
            "inspect.fire.good",
        };
        private static readonly string[] ActivityWords =
        {
            "inspect.activity.quiet",
            "inspect.activity.some",
            "inspect.activity.busy",
            "inspect.activity.very_busy",
        };
        /// <summary>
        /// This table has five steps where the others have four, so HappinessBand must return 0 to
        /// 4.
        /// </summary>
        private static readonly string[] HappinessWords =
        {
            "inspect.happiness.miserable",
            "inspect.happiness.unhappy",
            "inspect.happiness.getting_by",
            "inspect.happiness.content",
            "inspect.happiness.happy",
        };
        /// <summary>
        /// Fills the view for a lot. Most facts are read at the lot's anchor tile (center), while
        /// the hovered tile i feeds the home outlook, the site's resource row and the area group.
        /// Status lines come first: construction or vacancy, then Problems, then home or business
        /// lines. The home or business group and the area group follow.
        /// </summary>
        private static void OfLot(InspectView v, Mirror m, int i, Lot lot, bool debug)
        {
            v.Hovers = true;
            v.Lot = lot;
            int center = m.Index(lot.X, lot.Y);
            // The lot state comes from the structure layer at the anchor tile and decides between
            // the building line and the vacancy check.
            LotState state = StructureLayer.StateAt(m, center);
            // Site lots take the site layout and skip the title, vacancy and business rows
            // below.
            if (lot.Zone == Zone.Site)
            {
                OfSite(v, m, i, lot, state);
                return;
            }
            LotOutline outline = lot.Placement.Outline();
            // The outline's half extents are scaled by 32 and passed with zone, type, variant and
            // level to choose the model name key, so the title follows the lot's footprint.
            float width = (float)outline.HalfAlong * 32f;
            float depth = (float)outline.HalfBack * 32f;
            // Built at the anchor tile is read as the lot's density for the setting line.
            Density density = (Density)m.Built[center];
            v.Title = Title(Strings.Get(LotModels.NameKey(lot.Zone, lot.Type, width, depth, lot.Variant, lot.Level)));
            v.Setting = Strings.Get("inspect.setting.lot", ("zone", ZoneName(lot.Zone)), ("density", Names.Density(lot.Zone, density)));
            if (state == LotState.Building)
            {
                v.Status.Add((Strings.Get("inspect.status.building"), Tone.Plain));
            }
            else
            {
                // Vacancy is only reported for a lot that is not under construction; a lot still
                // being built shows the building line instead.
                byte vacant = m.Vacant[center];
                if (vacant != 0)
                {
                    // Vacant is 0 for an occupied lot, and (vacant - 1) / 8 turns it into whole
                    // months. Values 1 to 8 give 0 and show the plain vacant line, while 17 gives
                    // 2 and shows vacant for 2 months.
                    int months = (vacant - 1) / 8;
                    v.Status.Add((months < 1
                        ? Strings.Get("inspect.status.vacant")
                        : Strings.Plural("inspect.status.vacant_for", months, ("months", months)), Tone.Warn));
                    // A reason line is added only when VacatedKey knows the lot's Vacated value;
                    // unknown values return null and add nothing.
                    if (VacatedKey(lot.Vacated, lot.Zone) is { } why)
                    {
                        v.Status.Add((Strings.Get(why), Tone.Plain));
                    }
                }
            }
            // Problems runs after the construction or vacancy line, so road, power and water
            // issues come after it in the status list.
            Problems(v, m, lot);
            // Commutes are keyed by anchor tile, and a lot with no entry gets default(LotCommute).
            LotCommute commute = m.Commutes.GetValueOrDefault(center);
            if (lot.Zone == Zone.Housing)
            {
                OfHome(v, m, i, lot, commute, debug);
            }
            else
            {
                OfWork(v, m, lot, commute, debug);
            }
            // Area describes the hovered tile, not the anchor, so different tiles of one lot can
            // show different area bands.
            v.Groups.Add(Area(m, i, lot.Zone, debug));
        }
        /// <summary>
        /// The home's outlook heads the status lines. Its households' happiness, wealth, schooling
        /// and the shops, school and clinic in reach show once the town has facts for them.
        /// </summary>
        private static void OfHome(InspectView v, Mirror m, int i, Lot lot, LotCommute commute, bool debug)
        {
            Tuning t = m.Tuning;
            // The housing tax rate is one of the inputs passed to HomeView.Outlook.
            int rate = m.TaxRates[ZoneExtensions.Index(Zone.Housing)];
            // The outlook is taken at the hovered tile with the lot's own commute. Add keeps a line
            // Problems already gave from showing twice.
            if (HomeStatus(HomeView.Outlook(m.Map, m.Lots, i, commute, m.Tick, rate, m.Development, t, m.Facts.HomeLand), m, lot, commute) is { } outlook)
            {
                Add(v, outlook.Item1, outlook.Item2);
            }
            // The households on the lot, looked up by its id, are counted against what
            // OccupancyPass.Homes gives for this lot under the current tuning.
            Fact households = Row("inspect.row.households", Of(m.Lots.HouseholdsOn(lot.Id).Count, OccupancyPass.Homes(m.Map, lot, t)));
            // Residents and employed are indented under households, and only the households row is
            // copied to the summary.
            List<Fact> rows = new List<Fact>
            {
                households,
                SubRow("inspect.row.residents", Number(TrafficPass.Residents(m.Map, lot))),
                SubRow("inspect.row.employed", Number(commute.Workers)),
            };
            v.Summary.Add(households);
            // Facts are kept only for homes with households, so an empty home stops here.
            if (m.Facts.Homes.TryGetValue(m.Index(lot.X, lot.Y), out HomeFacts home) && home.Households.Length > 0)
            {
                // The least happy household warns, though the row shows the average.
                Fact happiness = Row("inspect.row.happiness", debug ? Number(home.Happiness) : Happiness(home.Happiness),
                    home.Lowest < t.UnhappyBelow ? Tone.Warn : Tone.Plain);
                // Happiness is the only other home row that goes into the summary.
                rows.Add(happiness);
                v.Summary.Add(happiness);
                rows.Add(Row("inspect.row.wealth", Levels(home)));
                // Education returns null when schooling can't be measured or no household has any,
                // and the row is then left out.
                if (Education(home, t) is { } education)
                {
                    rows.Add(Row("inspect.row.education", education));
                }
                if (home.Students > 0)
                {
                    rows.Add(Row("inspect.row.students", Number(home.Students)));
                }
                string none = Strings.Get("inspect.value.none");
                // Each service row shows the distance when the service is reached, warns when it
                // is reached but crowded, and shows none in Bad tone when it is out of reach; see
                // Nearby.
                rows.Add(Nearby("inspect.row.shops", home.Served, home.ShopTiles, home.Service, none));
                rows.Add(Nearby("inspect.row.school", home.Schooled, home.SchoolTiles, home.SchoolService, none));
                rows.Add(Nearby("inspect.row.clinic", home.Treated, home.ClinicTiles, home.Health, none));
            }
            // The commute row closes the group and is skipped when the lot has no mean commute
            // distance.
            if (Commute(commute) is { } fact)
            {
                rows.Add(fact);
            }
            v.Groups.Add(new FactGroup(Strings.Get("inspect.group.home"), rows));
        }
        /// <summary>
        /// Tells a lot that is connected to the grid but unpowered apart from one with no grid
        /// connection at all. The grid is built from the map, buildings and tuning on each call.
        /// </summary>
        private static string NoPower(Mirror m, Lot lot)
        {
            bool[] grid = PowerPass.Grid(m.Map, m.Buildings, m.Tuning);
            return PowerPass.OnGrid(m.Map, grid, lot)
                ? Strings.Get("inspect.status.no_power")
                : Strings.Get("inspect.status.off_grid");
        }
        /// <summary>
        /// Adds the lot's infrastructure problems. Power is checked only when at least one tile of
        /// the lot has road access, so a lot with no road shows that line alone. Water is checked
        /// only when water rules are on, and only for housing whose Built value at the anchor is
        /// above 1. Every line goes through Add, so a line already present is not repeated.
        /// </summary>
        private static void Problems(InspectView v, Mirror m, Lot lot)
        {
            if (!lot.Tiles().Any(t => m.RoadAccess[m.Index(t.X, t.Y)] != 0))
            {
                Add(v, Strings.Get("inspect.status.no_road"), Tone.Bad);
            }
            else if (!GrowthPass.Powered(m.Map, lot))
            {
                Add(v, NoPower(m, lot), Tone.Bad);
            }
            if (m.Tuning.WaterRules && lot.Zone == Zone.Housing
                && m.Built[m.Index(lot.X, lot.Y)] > 1 && !WaterPass.Watered(m.Map, lot))
            {
                Add(v, Strings.Get("inspect.status.no_water"), Tone.Bad);
            }
        }
        /// <summary>
        /// Appends a status line unless one with the same text is already there; the tone given
        /// first for that text is kept.
        /// </summary>
        private static void Add(InspectView v, string text, Tone tone)
        {
            if (!v.Status.Any(s => s.Item1 == text))
            {
                v.Status.Add((text, tone));
            }
        }
        /// <summary>
        /// There are three outcomes. Not reached gives the none text in Bad tone. Reached with
        /// service below 1.0 gives the crowded text in Warn tone. Otherwise the distance shows in
        /// Plain tone. For example, reached at 3.46 tiles with service 0.8 shows the crowded text
        /// at 3.5 tiles.
        /// </summary>
        private static Fact Nearby(string key, bool reached, double tiles, double service, string none) =>
            Row(key, !reached ? none
                : service < 1.0 ? Strings.Get("inspect.value.tiles_crowded",
                    ("tiles", Math.Round(tiles, 1))) : Tiles(tiles),
                !reached ? Tone.Bad : service < 1.0 ? Tone.Warn : Tone.Plain);
        /// <summary>
        /// Builds the business group for every lot that is neither housing nor a site. Retail lots
        /// with shop facts lead with customers and wealth. Every business then gets its workers
        /// row, the low and mid job split when mid jobs exist, an output share for a working
        /// manufacturing lot, and its commute.
        /// </summary>
        private static void OfWork(InspectView v, Mirror m, Lot lot, LotCommute commute, bool debug)
        {
            // Room is the figure that workers are shown against, and it is also the total that the
            // low and mid job rows split.
            int room = TrafficPass.Room(m.Map, lot, m.Tuning);
            Fact workers = Row("inspect.row.workers", Of(commute.Workers, room));
            List<Fact> rows = new List<Fact>();
            // ShopIn returns null for a lot that is not retail, is vacant or has no shop facts, so
            // only an open shop with facts gets these rows.
            if (ShopIn(m, lot) is { } shop)
            {
                Fact customers = Row("inspect.row.customers", Of(shop.Customers, shop.Room));
                rows.Add(customers);
                v.Summary.Add(customers);
                Fact wealth = Row("inspect.row.wealth", Strings.Get(lot.Level == Wealth.Mid
                    ? "inspect.value.shop_mid" : "inspect.value.shop_low"));
                rows.Add(wealth);
                v.Summary.Add(wealth);
                // Staff shortage takes precedence: a shop that is both short of help and idle
                // shows only help wanted.
                if (shop.Short > 0)
                {
                    Add(v, Strings.Get("inspect.status.help_wanted"), Tone.Warn);
                }
                else if (shop.Idle > 0)
                {
                    Add(v, Strings.Get("inspect.status.short_of_customers"), Tone.Warn);
                }
            }
            rows.Add(workers);
            v.Summary.Add(workers);
            // When MidJobs returns more than 0, room is split into room - wanted low jobs and
            // wanted mid jobs. With room 20 and wanted 5, low is shown against 15 and mid against
            // 5.
            int wanted = WealthLevels.MidJobs(lot, room, m.Tuning);
            if (wanted > 0)
            {
                rows.Add(SubRow("inspect.row.low_jobs", Of(commute.Low, room - wanted)));
                rows.Add(SubRow("inspect.row.mid_jobs", Of(commute.Mid, wanted)));
            }
            // Output appears only for a manufacturing lot that is occupied and has at least one
            // worker, and only when OutputShare has a share large enough to print.
            if (lot.Zone == Zone.Manufacturing && !LotTable.IsVacant(m.Map, lot) && commute.Workers > 0)
            {
                if (OutputShare(m.Facts.Trade, Sectors.DemandOf(m.Map, lot)) is { } share)
                {
                    Fact output = Row("inspect.row.output", share);
                    rows.Add(output);
                    v.Summary.Add(output);
                }
            }
            if (Commute(commute) is { } fact)
            {
                rows.Add(fact);
            }
            v.Groups.Add(new FactGroup(Strings.Get("inspect.group.business"), rows));
            // Finished offices report zoning changes. Downzoning wins over upzoning, and the
            // reason an upzoned office is waiting is worked out only when the office is occupied.
            if (lot.Zone == Zone.Office && !LotTable.IsUnderConstruction(m.Map, lot))
            {
                if (RebuildPass.Downzoned(m.Map, lot))
                {
                    Add(v, Strings.Get("inspect.status.office_downzoned"), Tone.Warn);
                }
                else if (RebuildPass.Upzoned(m.Map, lot) && !LotTable.IsVacant(m.Map, lot))
                {
                    Add(v, OfficeUpzoned(m, lot, commute), Tone.Plain);
                }
            }
        }
        /// <summary>
        /// Fills the view for a resource site lot. The site's sector picks the title and setting
        /// keys, and any sector other than farming or forestry reads as mining. Rows cover workers,
        /// claimed and worked tiles, tiles and years left, output and commute. A land group with
        /// the hovered tile's resource follows when that tile has one, and no area group is added.
        /// </summary>
        private static void OfSite(InspectView v, Mirror m, int i, Lot lot, LotState state)
        {
            (string nameKey, string settingKey) = Sites.SectorOf(m.Map, lot) switch
            {
                Sector.Farming => ("inspect.site.farming.name", "inspect.site.farming.setting"),
                Sector.Forestry => ("inspect.site.forestry.name", "inspect.site.forestry.setting"),
                _ => ("inspect.site.mining.name", "inspect.site.mining.setting"),
            };
            v.Title = Title(Strings.Get(nameKey));
            v.Setting = Strings.Get(settingKey);
            // A site under construction gets the building line, but sites have no vacancy check.
            if (state == LotState.Building)
            {
                v.Status.Add((Strings.Get("inspect.status.building"), Tone.Plain));
            }
            Problems(v, m, lot);
            int center = m.Index(lot.X, lot.Y);
            LotCommute commute = m.Commutes.GetValueOrDefault(center);
            int staff = TrafficPass.Room(m.Map, lot, m.Tuning);
            Fact workers = Row("inspect.row.workers", Of(commute.Workers, staff));
            // Claimed compares the number of tiles ClaimOf returns with Sites.Cap; at this point
            // only the workers row goes to the summary.
            List<Fact> rows = new List<Fact>
            {
                workers,
                Row("inspect.row.claimed", Strings.Get("inspect.value.of_tiles",
                    ("have", Sites.ClaimOf(m.Map, lot, m.Tuning).Count), ("room", Sites.Cap(m.Tuning)))),
                Row("inspect.row.worked", Tiles(Sites.Worked(m.Map, lot, m.Tuning))),
            };
            v.Summary.Add(workers);
            // Tiles left are shown only when the tuning's SiteDraw for this sector is above 0.
            // Years left are added only for a sector that is not renewable and still has tiles
            // left.
            if (m.Tuning.SiteDraw[Sectors.Index(Sites.SectorOf(m.Map, lot))] > 0)
            {
                Fact left = Row("inspect.row.tiles_left", Number(Sites.TilesLeft(m.Map, lot, m.Tuning)));
                rows.Add(left);
                v.Summary.Add(left);
                if (!Sites.Renewable(Sites.SectorOf(m.Map, lot))
                    && Sites.TilesLeft(m.Map, lot, m.Tuning) > 0)
                {
                    rows.Add(Row("inspect.row.years_left",
                        YearsLeft(Sites.MineMonthsLeft(m.Map, lot, m.Seed, m.Tuning))));
                }
            }
            // A site needs only one worker, with no vacancy check, before its output share is
            // shown.
            if (commute.Workers > 0)
            {
                if (OutputShare(m.Facts.Trade, Sectors.DemandOf(m.Map, lot)) is { } share)
                {
                    rows.Add(Row("inspect.row.output", share));
                }
            }
            if (Commute(commute) is { } fact)
            {
                rows.Add(fact);
            }
            v.Groups.Add(new FactGroup(Strings.Get("inspect.group.site"), rows));
            // Resource is read at the hovered tile, so the land group appears only when that tile
            // holds a resource.
            if (m.Resource[i] != 0)
            {
                v.Groups.Add(new FactGroup(Strings.Get("inspect.group.land"), new List<Fact> { Resource(m, i) }));
            }
        }
        /// <summary>
        /// Rounds months to whole years using Math.Round's default rounding to even. 17 months
        /// gives 1.42 and about 1 year, 18 gives 1.5 and 2 years, and 6 gives 0.5, which rounds to
        /// 0 and shows under a year.
        /// </summary>
        private static string YearsLeft(double months)
        {
            int years = (int)Math.Round(months / 12.0);
            return years >= 1 ? Strings.Plural("inspect.value.about_years", years, ("years", years))
                : Strings.Get("inspect.value.under_a_year");
        }
        /// <summary>
        /// Switches to the stretched text and warns when coverage exceeds room; equal counts read
        /// as plain.
        /// </summary>
        private static Fact Covers(int covered, int room) =>
            Row("inspect.row.covers", Strings.Get(covered > room ? "inspect.value.covers_stretched"
                : "inspect.value.covers", ("covered", covered), ("room", room)),
                covered > room ? Tone.Warn : Tone.Plain);
        /// <summary>
        /// Adds the staff ceiling row. When the facility is over room and its staff has reached
        /// that ceiling, it also adds a full warning using the given key. Callers add this row
        /// after copying their rows into the summary.
        /// </summary>
        private static void MaxStaff(InspectView v, List<Fact> facts,
            int staff, int most, bool crowded, string full)
        {
            facts.Add(Row("inspect.row.max_staff", Number(most)));
            if (crowded && staff >= most)
            {
                Add(v, Strings.Get(full), Tone.Warn);
            }
        }
        /// <summary>
        /// Fills the view for a placed building. Each section below covers one kind of facility and
        /// is chosen by tuning rules, by the building itself, or by facts stored at the building's
        /// anchor tile. All sections append to the same rows list and set group, so the group takes
        /// the title of the last section that applies, and it is added only when some row exists.
        /// </summary>
        private static void OfBuilding(InspectView v, Mirror m, Building b)
        {
            v.Hovers = true;
            v.Building = b;
            Tuning t = m.Tuning;
            // spec is checked for null before the plant section uses it.
            BuildingSpec spec = t.SpecFor(b.Kind);
            // Every park size shares the generic park title; the size and look go into the setting
            // line instead.
            v.Title = Title(Tools.BuildingName(Tools.ParkSizeOf(b.Kind) != null ? BuildingKind.Park : b.Kind));
            if (Tools.ParkSizeOf(b.Kind) is { } size)
            {
                v.Setting = Tools.ParkLookName(Tools.ParkSetting(size, b.Look));
            }
            int center = m.Index(b.X, b.Y);
            List<Fact> rows = new List<Fact>();
            string group = "";
            // Buildings for which Zots.HasPin is true warn when Plants.SideRoads finds no road
            // beside them.
            if (Zots.HasPin(b, t) && !Plants.SideRoads(m.Map, b).Any())
            {
                Add(v, Strings.Get("inspect.status.no_road"), Tone.Bad);
            }
            // Power plants report only when plant rules are on and the spec has a power rating
            // above 0.
            if (t.PlantRules && spec != null && spec.PowerKw > 0)
            {
                group = Strings.Get("inspect.group.plant");
                LotCommute commute = m.Commutes.GetValueOrDefault(center);
                // Output is Plants.Output for the current workers plus the building's overtime
                // kilowatts, shown against spec.PowerKw.
                rows.Add(Row("inspect.row.output", Strings.Get("inspect.value.kw",
                    ("output", Plants.Output(spec, commute.Workers, t) + b.OvertimeKw),
                    ("capacity", spec.PowerKw))));
                rows.Add(Row("inspect.row.workers", Of(commute.Workers, b.Jobs)));
                // Help wanted takes precedence over the overtime line.
                if (Plants.HelpWanted(b, t))
                {
                    Add(v, Strings.Get("inspect.status.plant_help_wanted"), Tone.Warn);
                }
                else if (b.Overtime > 0)
                {
                    Add(v, Strings.Get("inspect.status.overtime"), Tone.Plain);
                }
                // AddRange copies the rows that exist now, so the commute row added next stays out
                // of the summary.
                v.Summary.AddRange(rows);
                if (Commute(commute) is { } fact)
                {
                    rows.Add(fact);
                }
                // This reads the town-wide RoadOut flag of the development state, not a fact about
                // this plant.
                if (!m.Development.RoadOut)
                {
                    Add(v, Strings.Get("inspect.status.no_road_out"), Tone.Bad);
                }
            }
            if (WaterPass.IsTower(b) && t.WaterRules)
            {
                group = Strings.Get("inspect.group.water");
                (_, long used) = WaterPass.Load(m.Map, m.Lots, t);
                // Capacity shows one tower's tuning figure, while town use compares the town's use
                // with WaterPass.Capacity taken over all buildings.
                rows.Add(Row("inspect.row.capacity",
                    Strings.Get("inspect.value.gallons", ("gallons", t.WaterTowerCapacity))));
                rows.Add(Row("inspect.row.town_use", Strings.Get("inspect.value.of_gallons",
                    ("used", used), ("capacity", WaterPass.Capacity(m.Buildings, t)))));
                // Only the town-use row, the last one added, joins the summary.
                v.Summary.Add(rows[rows.Count - 1]);
                if (m.WaterShortage)
                {
                    Add(v, Strings.Get("inspect.status.water_short"), Tone.Bad);
                }
            }
            // School, clinic, police, fire and depot facts are all keyed by the building's anchor
            // tile.
            if (m.Facts.Schools.TryGetValue(center, out SchoolFacts school))
            {
                group = Strings.Get("inspect.group.school");
                // Students over room warn here. MaxStaff then warns that the school is full only
                // if staff has also reached t.SchoolJobs.
                rows.Add(Row("inspect.row.students", Of(school.Students, school.Room),
                    school.Students > school.Room ? Tone.Warn : Tone.Plain));
                rows.Add(Row("inspect.row.staff", Of(school.Staff, school.Jobs)));
                v.Summary.AddRange(rows);
                MaxStaff(v, rows, school.Staff, t.SchoolJobs, school.Students > school.Room,
                    "inspect.status.full_school");
            }
            if (m.Facts.Clinics.TryGetValue(center, out ClinicFacts clinic))
            {
                group = Strings.Get("inspect.group.clinic");
                // Follows the school pattern, with patients in place of students and t.ClinicJobs
                // as the staff ceiling.
                rows.Add(Row("inspect.row.patients", Of(clinic.Patients, clinic.Room),
                    clinic.Patients > clinic.Room ? Tone.Warn : Tone.Plain));
                rows.Add(Row("inspect.row.staff", Of(clinic.Staff, clinic.Jobs)));
                v.Summary.AddRange(rows);
                MaxStaff(v, rows, clinic.Staff, t.ClinicJobs, clinic.Patients > clinic.Room,
                    "inspect.status.full_clinic");
            }
            if (m.Facts.Police.TryGetValue(center, out PoliceFacts police))
            {
                group = Strings.Get("inspect.group.coverage");
                // Police and fire share the coverage group title and the full station key.
                rows.Add(Covers(police.Covered, police.Room));
                rows.Add(Row("inspect.row.staff", Of(police.Staff, police.Jobs)));
                v.Summary.AddRange(rows);
                MaxStaff(v, rows, police.Staff, t.PoliceJobs, police.Covered > police.Room,
                    "inspect.status.full_station");
            }
            if (m.Facts.Fire.TryGetValue(center, out FireFacts fire))
            {
                group = Strings.Get("inspect.group.coverage");
                rows.Add(Covers(fire.Covered, fire.Room));
                rows.Add(Row("inspect.row.staff", Of(fire.Staff, fire.Jobs)));
                // A station with no staff houses no engines; otherwise it houses staff divided by
                // crew size, with a minimum of 1. With 7 staff and a crew of 3 that is 2 engines,
                // and with 2 staff it is still 1. Max(1, crew) keeps a crew setting of 0 from
                // dividing by zero.
                int housed = fire.Staff <= 0 ? 0
                    : Math.Max(1, fire.Staff / Math.Max(1, t.FireEngineCrew));
                // Engines whose Station matches this building's id count as out, and home is
                // housed minus out, never below 0. For example, 2 housed with 3 out shows 0 at
                // home.
                int out_ = m.Engines.Count(e => e.Station == b.Id);
                rows.Add(Row("inspect.row.engines",
                    Strings.Get("inspect.value.engines_home", ("home", Math.Max(0, housed - out_)), ("engines", housed))));
                v.Summary.AddRange(rows);
                MaxStaff(v, rows, fire.Staff, t.FireJobs, fire.Covered > fire.Room,
                    "inspect.status.full_station");
            }
            if (m.Facts.Depots.TryGetValue(center, out DepotFacts depot))
            {
                group = Strings.Get("inspect.group.freight");
                // A negative WayOut means the depot has no rail route out and is shown in Bad
                // tone; otherwise the row gives RailTiles.
                rows.Add(depot.WayOut < 0
                    ? Row("inspect.row.rail_out", Strings.Get("inspect.value.no_rail_out"), Tone.Bad)
                    : Row("inspect.row.rail_out",
                        Strings.Get("inspect.value.track", ("tiles", depot.RailTiles))));
                rows.Add(Row("inspect.row.freight", Strings.Get("inspect.value.shipping", ("jobs", depot.Shipped))));
                v.Summary.AddRange(rows);
            }
            if (Stations.IsStation(b))
            {
                group = Strings.Get("inspect.group.station");
                // Both limits count as full once they are reached, not only when they are
                // exceeded.
                bool ridersFull = b.Riders >= t.StationCapacity;
                bool parkingFull = b.Parked >= t.StationParking;
                rows.Add(Row("inspect.row.riders", Strings.Get(ridersFull ? "inspect.value.riders_full"
                    : "inspect.value.riders", ("riders", b.Riders), ("room", t.StationCapacity)), ridersFull ? Tone.Warn : Tone.Plain));
                rows.Add(Row("inspect.row.parking", Strings.Get(parkingFull ? "inspect.value.parking_full"
                    : "inspect.value.parking", ("cars", b.Parked), ("room", t.StationParking)), parkingFull ? Tone.Warn : Tone.Plain));
                v.Summary.AddRange(rows);
            }
            if (TrailHeads.IsTrailHead(b))
            {
                // The trailhead's road tile is worked out from its position, size and facing. If
                // that tile is not a road, nothing else about the trail is reported.
                Tile door = TrailHeads.Road(b.X, b.Y, b.W, b.H, b.Facing);
                int trail = TrailHeads.Served(m.Map, b).Count;
                if (!Roads.IsRoad(m.Map, door.X, door.Y))
                {
                    Add(v, Strings.Get("inspect.status.no_road"), Tone.Bad);
                }
                else if (trail == 0)
                {
                    Add(v, Strings.Get("inspect.status.no_trail"), Tone.Bad);
                }
                else
                {
                    // Trail rows appear only when there is a road at the door and at least one
                    // served trail tile; hikers show the tuning's TrailheadHikers rounded to a
                    // whole number.
                    group = Strings.Get("inspect.group.trail");
                    rows.Add(Row("inspect.row.trail", Strings.Get("inspect.value.trail_tiles", ("tiles", trail))));
                    rows.Add(Row("inspect.row.hikers", Strings.Get("inspect.value.per_cycle",
                        ("count", (int)Math.Round(t.TrailheadHikers)))));
                    v.Summary.AddRange(rows);
                }
            }
            // A building that matches no section keeps only its title, setting and status lines.
            if (rows.Count > 0)
            {
                v.Groups.Add(new FactGroup(group, rows));
            }
        }
        /// <summary>
        /// The kinds of way OfWay can name, each mapped to a title key by WayKey.
        /// </summary>
        private enum Way
        {
            Platform,
            Crossing,
            Rail,
            Street,
            Dirt,
            Road,
            Trail,
            Walkway,
            Bridge,
        }
        /// <summary>
        /// On a bridge deck, every rail kind, including platforms and crossings, shares one rail
        /// bridge title. Bridge itself is chosen for a deck with no recognised way and maps to the
        /// plain bridge key whether or not bridge is set.
        /// </summary>
        private static string WayKey(Way way, bool bridge) => way switch
        {
            Way.Platform => bridge ? "inspect.way.rail_bridge" : "inspect.way.platform",
            Way.Crossing => bridge ? "inspect.way.rail_bridge" : "inspect.way.level_crossing",
            Way.Rail => bridge ? "inspect.way.rail_bridge" : "inspect.way.rail",
            Way.Street => bridge ? "inspect.way.street_bridge" : "inspect.way.street",
            Way.Dirt => bridge ? "inspect.way.dirt_road_bridge" : "inspect.way.dirt_road",
            Way.Road => bridge ? "inspect.way.road_bridge" : "inspect.way.road",
            Way.Trail => bridge ? "inspect.way.trail_bridge" : "inspect.way.trail",
            Way.Walkway => bridge ? "inspect.way.walkway_bridge" : "inspect.way.walkway",
            _ => "inspect.way.bridge",
        };
        /// <summary>
        /// Names the way on a tile and notes bridge length, power line and export stubs in the
        /// setting line. Rail load and walker counts go to the summary, which is then copied into a
        /// single untitled group.
        /// </summary>
        private static void OfWay(InspectView v, Mirror m, Tile t, int i, NetworkFlags network)
        {
            v.Hovers = true;
            NetworkFlags road = network & (NetworkFlags.Road | NetworkFlags.Street | NetworkFlags.Dirt);
            bool rail = Rails.IsTrack(m.Map, i);
            // Rail is tried first (platform, then crossing, then plain rail), then the street,
            // dirt and road bits in that order, then paths split into trail or walkway. A tile
            // with none of these can only have reached here as a bridge deck, so it becomes
            // Bridge.
            Way way = rail
                ? (Stations.IsPlatform(m.Map, i) ? Way.Platform
                    : Rails.IsCrossing(m.Map, i) ? Way.Crossing : Way.Rail)
                : road.HasFlag(NetworkFlags.Street) ? Way.Street
                : road.HasFlag(NetworkFlags.Dirt) ? Way.Dirt
                : road.HasFlag(NetworkFlags.Road) ? Way.Road
                : Paths.IsPath(m.Map, i) ? (Paths.IsTrail(m.Map, i) ? Way.Trail : Way.Walkway)
                : Way.Bridge;
            bool bridge = Bridges.IsDeck(m.Map, i);
            List<string> bits = new List<string>();
            if (bridge)
            {
                // Length is the number of tiles in the bridge run through this tile and drives the
                // plural form.
                int length = Bridges.RunAt(m.Map, t.X, t.Y).Count;
                bits.Add(Strings.Plural("inspect.way.length", length, ("length", length)));
            }
            v.Title = Title(Strings.Get(WayKey(way, bridge)));
            if (network.HasFlag(NetworkFlags.PowerLine))
            {
                bits.Add(Strings.Get("inspect.way.power_line"));
            }
            // A stub tile is named as a rail export when it is track and as a highway export
            // otherwise.
            if (m.Map.IsStub(t.X, t.Y))
            {
                bits.Add(Strings.Get(rail ? "inspect.way.rail_export" : "inspect.way.highway_export"));
            }
            // Setting is null when there is nothing to note; otherwise the parts are joined with a
            // middle dot.
            v.Setting = bits.Count > 0 ? string.Join(" · ", bits) : null;
            if (rail)
            {
                // RailLoad is divided by 128 to give a share, so 64 shows as 50% and any value
                // above 128 shows more than 100%.
                v.Summary.Add(Row("inspect.row.load", Strings.Get("inspect.value.load",
                    ("share", Percent(m.Map.RailLoad[i] / 128.0)))));
            }
            if (Paths.IsPath(m.Map, i))
            {
                // A count of 0 shows the none text instead of a zero rate.
                v.Summary.Add(Row("inspect.row.walkers", m.Map.Foot[i] == 0 ? Strings.Get("inspect.value.none")
                    : Strings.Get("inspect.value.per_cycle", ("count", (int)m.Map.Foot[i]))));
            }
            if (v.Summary.Count > 0)
            {
                // ToList copies the summary, so the group's rows stay as they are if Summary
                // changes later.
                v.Groups.Add(new FactGroup("", v.Summary.ToList()));
            }
        }
        /// <summary>
        /// Describes a zoned tile that has no building, lot or way on it. Housing takes its status
        /// line from the home outlook, and other zones report a missing road or, for offices, too
        /// little activity. The land and area groups follow.
        /// </summary>
        private static void OfZone(InspectView v, Mirror m, int i, Zone zone, bool debug)
        {
            v.Hovers = true;
            v.Title = Title(Strings.Get(zone switch
            {
                Zone.Housing => "inspect.zone.housing",
                Zone.Retail => "inspect.zone.retail",
                Zone.Office => "inspect.zone.office",
                _ => "inspect.zone.production",
            }));
            // Only zones that Densities.Has accepts get a density setting, read from the tile's
            // Density value.
            if (Densities.Has(zone))
            {
                v.Setting = Names.Density(zone, (Density)m.Density[i]);
            }
            if (zone == Zone.Housing)
            {
                int rate = m.TaxRates[ZoneExtensions.Index(Zone.Housing)];
                // With no lot yet, the outlook is taken at the tile with a default commute and no
                // lot.
                if (HomeStatus(HomeView.Outlook(m.Map, m.Lots, i, default, m.Tick, rate, m.Development, m.Tuning, m.Facts.HomeLand), m, null, default) is { } outlook)
                {
                    Add(v, outlook.Item1, outlook.Item2);
                }
            }
            else if (m.RoadAccess[i] == 0)
            {
                // Non-housing zones report a missing road first. Office zoning with road access
                // then warns when ActivityPass.Suits rejects the tile at its density.
                Add(v, Strings.Get("inspect.status.no_road"), Tone.Bad);
            }
            else if (zone == Zone.Office && !ActivityPass.Suits(m.Map, i, zone, (Density)m.Density[i], m.Tuning))
            {
                Add(v, Strings.Get("inspect.status.too_quiet"), Tone.Warn);
            }
            FactGroup land = Land(m, i, debug);
            // The land group is added only when it has rows; it comes back empty when the tile has
            // no trees, no resource and no activity rows.
            if (land is { Facts: { Count: > 0 } })
            {
                v.Groups.Add(land);
            }
            v.Groups.Add(Area(m, i, zone, debug));
        }
        /// <summary>
        /// Describes a tile with no building, lot, way or zone: water, open land, or land under a
        /// bare power line. Water gets no slope setting and no area group.
        /// </summary>
        private static void OfLand(InspectView v, Mirror m, Tile t, int i, NetworkFlags network, bool debug)
        {
            // blocked means the tile's terrain is water.
            bool blocked = m.Terrain[i] == (byte)Terrain.Water;
            if (network.HasFlag(NetworkFlags.PowerLine))
            {
                // Only a power line makes such a tile hover. It also takes the title even over
                // water, where blocked still drops the slope and area.
                v.Hovers = true;
                v.Title = Title(Strings.Get("inspect.title.power_line"));
            }
            else
            {
                v.Title = Title(Strings.Get(blocked ? "inspect.title.water" : "inspect.title.open_land"));
            }
            if (!blocked)
            {
                v.Setting = DescribeSlope(m.Map, t.X, t.Y);
            }
            FactGroup land = Land(m, i, debug);
            if (land is { Facts: { Count: > 0 } })
            {
                v.Groups.Add(land);
            }
            if (!blocked)
            {
                v.Groups.Add(Area(m, i, Zone.None, debug));
            }
        }
        /// <summary>
        /// Shows the tile's resource with its reserve against a fixed cap of 255. Any resource
        /// value other than fertile or forest, including values not listed, reads as deposits.
        /// </summary>
        private static Fact Resource(Mirror m, int i)
        {
            string key = (BrateTor.Sim.Resource)m.Resource[i] switch
            {
                BrateTor.Sim.Resource.Fertile => "inspect.resource.fertile",
                BrateTor.Sim.Resource.Forest => "inspect.resource.forest",
                BrateTor.Sim.Resource.Deposits => "inspect.resource.deposits",
                _ => "inspect.resource.deposits",
            };
            return Row("inspect.row.resource", Strings.Get("inspect.value.resource",
                ("resource", Strings.Get(key)), ("reserve", (int)m.Reserve[i]), ("cap", 255)));
        }
        /// <summary>
        /// Builds the tree text from InspectWords.TreesAt. Species and density names come from the
        /// Tools lookup tables, matched on the values in look. Growth indexes a three-entry key
        /// array, so it must be 0, 1 or 2, and share prints as a whole percent.
        /// </summary>
        private static string Trees(Mirror m, int i)
        {
            var look = InspectWords.TreesAt(m.Map, i, m.Tuning);
            string species = Tools.TreeSpecies.FirstOrDefault(s => s.Item1 == look.Species).Item2 ?? "";
            string density = Tools.TreeDensities.FirstOrDefault(d => d.Item1 == look.Density).Item2 ?? "";
            return Strings.Get("inspect.value.trees", ("species", Strings.Lower(Strings.Get(species))),
                ("density", Strings.Lower(Strings.Get(density))),
                ("growth", Strings.Get(new[] { "inspect.trees.saplings", "inspect.trees.young", "inspect.trees.grown" }[look.Growth])),
                ("share", Percent(look.Share)));
        }
        /// <summary>
        /// Collects tree, resource and activity rows for a tile; callers drop the group when it
        /// comes back empty.
        /// </summary>
        private static FactGroup Land(Mirror m, int i, bool debug)
        {
            List<Fact> rows = new List<Fact>();
            if (m.TreeKind[i] != 0)
            {
                rows.Add(Row("inspect.row.trees", Trees(m, i)));
            }
            if (m.Resource[i] != 0)
            {
                rows.Add(Resource(m, i));
            }
            Zone zone = (Zone)m.Zone[i];
            // Activity rows apply to land tiles whose zone is Office or is ordered at or below
            // Housing in the Zone enum. Office tiles are judged as offices, and every other
            // qualifying tile is judged as housing.
            if ((zone <= Zone.Housing || zone == Zone.Office) && m.Terrain[i] == (byte)Terrain.Land)
            {
                Zone verdict = zone == Zone.Office ? Zone.Office : Zone.Housing;
                rows.Add(Row("inspect.row.activity", debug ? Number(m.Activity[i])
                    : Word(ActivityWords, InspectWords.ActivityBand(m.Activity[i]))));
                // A result of Density.None from Supports shows the nothing yet text; any other
                // density is named for the zone being judged.
                Density hold = ActivityPass.Supports(m.Map, i, m.MailRead, m.Tuning, verdict);
                rows.Add(Row("inspect.row.supports", hold == Density.None ? Strings.Get("inspect.value.nothing_yet")
                    : Names.Density(verdict, hold)));
            }
            return new FactGroup(Strings.Get("inspect.group.land"), rows);
        }
        /// <summary>
        /// Looks up the key at the band's index; a band outside the table throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static string Word(string[] words, int band) => Strings.Get(words[band]);
        private static string Happiness(int value) => Word(HappinessWords, InspectWords.HappinessBand(value));
        /// <summary>
        /// Builds the area grid for tile i. In debug mode each measure shows as its value out of
        /// 255; otherwise the byte is banded to a word. Retail and office tiles show their own
        /// desirability, while other zones show land value, and housing adds desirability plus, in
        /// debug mode only, the mid-level desirability. Pollution, noise and crime take their tone
        /// from Level, while police and fire cover rows stay plain.
        /// </summary>
        private static FactGroup Area(Mirror m, int i, Zone zone, bool debug)
        {
            string Measure(byte value, string[] words, Func<byte, int> band) =>
                debug ? Of(value, 255) : Word(words, band(value));
            List<Fact> rows = new List<Fact>();
            if (zone == Zone.Retail)
            {
                rows.Add(Row("inspect.row.desirability",
                    Measure(m.RetailDesirability[i], DesirabilityWords, InspectWords.LandValueBand)));
                rows.Add(SubRow("inspect.row.to_mid_retail",
                    Measure(m.RetailDesirabilityMid[i], DesirabilityWords, InspectWords.LandValueBand)));
            }
            else if (zone == Zone.Office)
            {
                rows.Add(Row("inspect.row.desirability",
                    Measure(m.OfficeDesirability[i], DesirabilityWords, InspectWords.LandValueBand)));
            }
            else
            {
                rows.Add(Row("inspect.row.land_value", Measure(m.LandValue[i], LandValueWords, InspectWords.LandValueBand)));
                if (zone == Zone.Housing)
                {
                    rows.Add(Row("inspect.row.desirability",
                        Measure(m.Desirability[i], DesirabilityWords, InspectWords.LandValueBand)));
                    if (debug)
                    {
                        rows.Add(SubRow("inspect.row.to_mid_housing",
                            Measure(m.DesirabilityMid[i], DesirabilityWords, InspectWords.LandValueBand)));
                    }
                }
            }
            // Noise and crime reuse PollutionBand for both the word and the tone.
            rows.Add(Row("inspect.row.pollution", Measure(m.Pollution[i], PollutionWords, InspectWords.PollutionBand),
                Level(m.Pollution[i])));
            rows.Add(Row("inspect.row.noise", Measure(m.Noise[i], NoiseWords, InspectWords.PollutionBand), Level(m.Noise[i])));
            rows.Add(Row("inspect.row.crime", Measure(m.Crime[i], CrimeWords, InspectWords.PollutionBand), Level(m.Crime[i])));
            rows.Add(Row("inspect.row.police", Measure(m.PoliceCover[i], PoliceWords, InspectWords.CoverBand)));
            rows.Add(Row("inspect.row.fire", Measure(m.FireCover[i], FireWords, InspectWords.CoverBand)));
            // Grid is set only on this group.
            return new FactGroup(Strings.Get("inspect.group.area"), rows, Grid: true);
        }
        /// <summary>
        /// Band 2 warns and band 3 is Bad; bands 0 and 1, and any other value, stay plain.
        /// </summary>
        private static Tone Level(byte value) => InspectWords.PollutionBand(value) switch
        {
            2 => Tone.Warn,
            3 => Tone.Bad,
            _ => Tone.Plain,
        };
        /// <summary>
        /// Explains why an upzoned office has not rebuilt yet. It scores the lot's growth using the
        /// census vacancy penalty and sector demand. It then passes that score to
        /// RebuildPass.OfficeWait, along with the current workers, whether office rebuilds can
        /// start, and the tick. No worker and not growing use office-specific keys, the other
        /// reasons use the general upzone keys, and any unlisted wait reads as soon.
        /// </summary>
        private static string OfficeUpzoned(Mirror m, Lot lot, LotCommute commute)
        {
            Tuning t = m.Tuning;
            GrowthScore score = GrowthPass.Score(m.Map, lot, m.Demand, t,
                GrowthPass.VacancyPenalty(m.Census, t), m.SectorDemand);
            RebuildWait wait = RebuildPass.OfficeWait(m.Map, lot, commute.Workers,
                score, m.OfficeRebuildsCanStart, m.Tick, t);
            return Strings.Get(wait switch
            {
                RebuildWait.Settling => "inspect.upzoned.settling",
                RebuildWait.Narrow => "inspect.upzoned.narrow",
                RebuildWait.LandValue => "inspect.upzoned.land_value",
                RebuildWait.Activity => "inspect.upzoned.activity",
                RebuildWait.Unpowered => "inspect.upzoned.unpowered",
                RebuildWait.NoWorker => "inspect.office_upzoned.not_staffed",
                RebuildWait.TooYoung => "inspect.upzoned.too_young",
                RebuildWait.NotGrowing => "inspect.office_upzoned.not_wanted",
                RebuildWait.NoCredit => "inspect.upzoned.no_credit",
                _ => "inspect.upzoned.soon",
            });
        }
        /// <summary>
        /// Turns a home outlook into one status line, or null for outlooks that have no line. Most
        /// outlooks map straight to a key. Unpowered asks NoPower, upzoned defers to
        /// InspectPanel.UpzonedText, and full or has-room homes go on to Mood for a line about how
        /// the households feel.
        /// </summary>
        private static (string, Tone)? HomeStatus(HomeOutlook outlook, Mirror m, Lot lot, LotCommute commute)
        {
            switch (outlook)
            {
                case HomeOutlook.NoRoad:
                    return (Strings.Get("inspect.status.no_road"), Tone.Bad);
                case HomeOutlook.NoFit:
                    return (Strings.Get("inspect.status.no_fit"), Tone.Warn);
                case HomeOutlook.NoPlant:
                    return (Strings.Get("inspect.status.no_plant"), Tone.Bad);
                case HomeOutlook.NoRoadOut:
                    return (Strings.Get("inspect.status.no_road_out"), Tone.Bad);
                case HomeOutlook.Unpowered:
                    return (NoPower(m, lot), Tone.Bad);
                case HomeOutlook.Jobless:
                    return (Strings.Get("inspect.status.out_of_work"), Tone.Bad);
                case HomeOutlook.TooPoorLand:
                    return (Strings.Get("inspect.status.too_poor_land"), Tone.Warn);
                case HomeOutlook.Settling:
                    return (Strings.Get("inspect.status.settling"), Tone.Plain);
                case HomeOutlook.TooQuiet:
                    return (Strings.Get("inspect.status.too_quiet"), Tone.Warn);
                case HomeOutlook.Downzoned:
                    return (Strings.Get("inspect.status.downzoned"), Tone.Warn);
                case HomeOutlook.TooFar:
                    return (Strings.Get("inspect.status.too_far_from_work"), Tone.Warn);
                case HomeOutlook.Upzoned:
                    return (InspectPanel.UpzonedText(m, lot, commute), Tone.Plain);
                case HomeOutlook.Full:
                case HomeOutlook.HasRoom:
                    return Mood(m, lot);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reports how a home's households are doing, or returns null when the home has no facts or
        /// no households. A zot from Zots.MoodZot comes first, provided ZotKey has a line for it.
        /// Otherwise the least happy household decides: it counts as happy when at or above
        /// UnhappyBelow, and its top centred mood term names the line in Good or Bad tone. Without
        /// a named term, the plain happy or unhappy line is used.
        /// </summary>
        private static (string, Tone)? Mood(Mirror m, Lot lot)
        {
            Tuning t = m.Tuning;
            if (m.Facts.Homes.TryGetValue(m.Index(lot.X, lot.Y), out HomeFacts home) && home.Households.Length > 0)
            {
                if (Zots.MoodZot(home, t) is { } zot)
                {
                    if (ZotKey(zot) is { } zotKey)
                    {
                        return (Strings.Get(zotKey), Tone.Bad);
                    }
                }
                // MinBy is safe to call here because Households has already been checked to be
                // non-empty.
                var worst = home.Households.MinBy(h => h.Happiness);
                bool happy = worst.Happiness >= t.UnhappyBelow;
                if (worst.Mood.Centred(t).Top(happy) is { } top && TermKey(top, happy) is { } key)
                {
                    return (Strings.Get(key), happy ? Tone.Good : Tone.Bad);
                }
                return (Strings.Get(happy ? "inspect.status.happy" : "inspect.status.unhappy"), happy ? Tone.Good : Tone.Bad);
            }
            return null;
        }

        /// <summary>
        /// Returns null for any zot without its own line, which lets Mood go on to the mood terms.
        /// </summary>
        private static string ZotKey(Zot zot) => zot switch
        {
            Zot.NoWater => "inspect.status.no_water",
            Zot.NoShop => "inspect.status.no_shop",
            Zot.NoSchool => "inspect.status.no_school",
            Zot.NoClinic => "inspect.status.no_clinic",
            Zot.Crime => "inspect.status.crime",
            Zot.LongCommute => "inspect.status.no_nearer_jobs",
            _ => null,
        };

        /// <summary>
        /// Lost power uses one key for housing and another for every other zone; unknown reasons
        /// give null and add no line.
        /// </summary>
        private static string VacatedKey(Vacated why, Zone zone) => why switch
        {
            Vacated.PoorArea => "inspect.vacated.poor_area",
            Vacated.LongCommute => "inspect.vacated.long_commute",
            Vacated.NoShop => "inspect.vacated.no_shop",
            Vacated.NoJob => "inspect.vacated.no_job",
            Vacated.NoPower => zone == Zone.Housing ? "inspect.vacated.no_power"
                : "inspect.vacated.closed_no_power",
            Vacated.NoWater => "inspect.vacated.no_water",
            Vacated.ShortOfWork => "inspect.vacated.short_of_work",
            Vacated.NoSchool => "inspect.vacated.no_school",
            Vacated.NoClinic => "inspect.vacated.no_clinic",
            Vacated.Crime => "inspect.vacated.crime",
            Vacated.Unhappy => "inspect.vacated.unhappy",
            Vacated.MovedOn => "inspect.vacated.moved_on",
            Vacated.NoOneCame => "inspect.vacated.no_one_came",
            Vacated.FewCustomers => "inspect.vacated.few_customers",
            Vacated.NoStaff => "inspect.vacated.no_staff",
            Vacated.NoRoad => "inspect.vacated.no_road",
            Vacated.Unsold => "inspect.vacated.unsold",
            Vacated.LowDemand => "inspect.vacated.low_demand",
            Vacated.ChangedHands => "inspect.vacated.changed_hands",
            Vacated.PoorLocation => "inspect.vacated.poor_location",
            _ => null,
        };

        /// <summary>
        /// Terms that can go either way pick their key by good. Job, power, water, second job and
        /// crime use a single key either way. Any other term returns null, so Mood falls back to
        /// the plain line.
        /// </summary>
        private static string TermKey(MoodTerm term, bool good) => term switch
        {
            MoodTerm.Desirability => good ? "inspect.mood.nice_area" : "inspect.mood.poor_area",
            MoodTerm.Commute => good ? "inspect.mood.short_commute" : "inspect.mood.seeking_nearer_work",
            MoodTerm.Shop => good ? "inspect.mood.shops_nearby" : "inspect.mood.short_of_shops",
            MoodTerm.Job => "inspect.mood.out_of_work",
            MoodTerm.Power => "inspect.mood.no_power",
            MoodTerm.Water => "inspect.mood.no_water",
            MoodTerm.SecondJob => "inspect.mood.short_of_work",
            MoodTerm.School => good ? "inspect.mood.good_school" : "inspect.mood.short_of_schooling",
            MoodTerm.Clinic => good ? "inspect.mood.clinic_nearby" : "inspect.mood.short_of_healthcare",
            MoodTerm.Crime => "inspect.mood.crime",
            _ => null,
        };
        /// <summary>
        /// Looks up a shop's facts at the lot's anchor tile. Returns null for a null lot, a lot
        /// that is not retail, a vacant lot, or one with no shop facts recorded.
        /// </summary>
        public static ShopFacts? ShopIn(Mirror m, Lot lot) =>
            lot != null && lot.Zone == Zone.Retail && !LotTable.IsVacant(m.Map, lot)
            && m.Facts.Shops.TryGetValue(m.Index(lot.X, lot.Y), out ShopFacts facts) ? facts : null;
        /// <summary>
        /// Builds the commute row from the mean distance, adding walker and rider counts after a
        /// middle dot when they are above 0. Returns null when there is no mean, so callers skip
        /// the row.
        /// </summary>
        private static Fact? Commute(LotCommute commute)
        {
            if (commute.MeanTiles is not { } mean)
            {
                return null;
            }
            List<string> parts = new List<string>();
            if (commute.Walking > 0) parts.Add(Strings.Get("inspect.value.on_foot", ("count", commute.Walking)));
            if (commute.Riding > 0) parts.Add(Strings.Get("inspect.value.by_train", ("count", commute.Riding)));
            return Row("inspect.row.commute", Tiles(mean) + (parts.Count > 0 ? " · " + string.Join(", ", parts) : ""));
        }
        private static string Education(HomeFacts home, Tuning t)
        {
            // Requiring EducationFull above 0 keeps the division below from dividing by zero or by
            // a negative figure; the row is also dropped when no household has any schooling.
            if (t.EducationFull <= 0 || home.Households.All(h => h.Education == 0))
            {
                return null;
            }
            // Each household's schooling is capped at 1 before averaging. With EducationFull 10
            // and households at 5 and 15, the shares are 0.5 and 1.0, and the row shows 75%.
            double mean = home.Households.Average(h => Math.Min(1.0, h.Education / (double)t.EducationFull));
            return Strings.Get("inspect.value.education", ("share", Percent(mean)));
        }
        /// <summary>
        /// Shows the low and mid household counts, leaving out whichever is zero; a home with
        /// neither uses the low-only text with 0.
        /// </summary>
        private static string Levels(HomeFacts home)
        {
            int low = home.Count(Wealth.Low), mid = home.Count(Wealth.Mid);
            return mid == 0 ? Strings.Get("inspect.value.wealth_low", ("low", low))
                : low == 0 ? Strings.Get("inspect.value.wealth_mid", ("mid", mid))
                : Strings.Get("inspect.value.wealth_both", ("low", low), ("mid", mid));
        }
        /// <summary>
        /// Formats the three shares from trade.OutputShare, each with its own key. Only shares of
        /// at least 0.005 are kept. Returns null when none is left, and callers then omit the
        /// output row.
        /// </summary>
        private static string OutputShare(Trade trade, int sector)
        {
            var (sold, exported, unsold) = trade.OutputShare(sector);
            var parts = new List<string>();
            void add(double share, string key)
            {
                if (share >= 0.005)
                {
                    parts.Add(Strings.Get(key, ("share", Percent(share))));
                }
            }
            add(sold, "inspect.value.output_town");
            add(exported, "inspect.value.output_sold");
            add(unsold, "inspect.value.output_unsold");
            return parts.Count == 0 ? null : string.Join(", ", parts);
        }
        /// <summary>
        /// Describes a land tile's shape from its four corner levels. Flat, ramp and other shapes
        /// each have a single-level key when all corners match and a range key otherwise. Ramps
        /// also say which axis they climb, and other shapes read as steep when Slopes.RoadTile
        /// rejects the tile as too steep, or uneven otherwise. Corners at 2, 2, 3 and 3, for
        /// example, pass low 2 and high 3 to a range key.
        /// </summary>
        private static string DescribeSlope(Map map, int x, int y)
        {
            (byte west, byte north, byte east, byte south) = Slopes.CornerLevels(map, x, y);
            int lowest = Math.Min(Math.Min(west, north), Math.Min(east, south));
            int highest = Math.Max(Math.Max(west, north), Math.Max(east, south));
            bool flat = lowest == highest;
            string shape = Slopes.Of(map, x, y) switch
            {
                TileSlope.Flat =>
                    flat ? "inspect.slope.flat" : "inspect.slope.flat_range",
                TileSlope.Ramp =>
                    Slopes.ClimbsNorthSouth(map, x, y)
                        ? (flat ? "inspect.slope.ramp_ns" : "inspect.slope.ramp_ns_range")
                        : (flat ? "inspect.slope.ramp_ew" : "inspect.slope.ramp_ew_range"),
                _ => Slopes.RoadTile(map, x, y) == RejectReason.TooSteep
                    ? (flat ? "inspect.slope.steep" : "inspect.slope.steep_range")
                    : (flat ? "inspect.slope.uneven" : "inspect.slope.uneven_range"),
            };
            return Strings.Get(shape, ("low", lowest), ("high", highest));
        }
    }
}
