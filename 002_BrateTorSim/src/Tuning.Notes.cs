// Simulation tuning values. The blanket of turning them while playing is so
// that people can tune them easily. There are basically two things in a
// simulation game:
//
//   1. Pipeworks, lakes, the power plant, roads. Water and power you can see the
//      sim working, but not much game. Food and goods would be another
//      such: decorative until they feed growth.
//
//   2. Demand, contributable areas, goods movement. This is basic game play.
//      Has many knobs that can be turned in the game.
//
// Dollars and cents is also such quantity that can be turned easily.
//
// Others are geometry and sizes, things that look right or don't.


#if TUNING_NOTES
using System.Collections.Generic;
using System.Text.Json.Serialization;
using BrateTor.Content;

namespace BrateTor.Sim;

/// Gameplay numbers. Everything the game deals in that is not yet
/// a catalog tile: demand slopes, placement costs and values, sector
/// capacities, allocation sizes, utility rules. A catalog-side tuning
/// will carry the same shape when the catalog is what supplies them,
/// so this one is what to look at while it still does.
///
/// This is the flat form: the actual gameplay numbers, one per value,
/// which the simulation runs on. The difficulty ideas -- the guess tuning,
/// percentages and multipliers -- resolve into these plain numbers once
/// at load, by [Difficulty.Resolve].
public sealed partial record Tuning(
    // Resources --------------------------------------------------------
    int Occupants,            // people per filled zone lot

    int PowerKw,              // kw a full zone lot draws
    int ZonePollution,        // pollution a filled industrial / commercial lot makes
    bool DensityUnlock,               // needs third-level road access

    int DensityZoneCost,              // extra cost to zone high density
    long DensityMinLv,               // land value it wants, above the low-density lot's minimum
    int DensityMinWidth,              // road frontage it needs as well as third-level reach
    double DensityMinActivity,
    int OfficeMinWidth,
    double OfficeMidShare,
    int OfficeUnlockMid,
    double OfficeLead,
    bool OfficeNeedsWorkers,
    double OfficeMinActivity,

    double OfficeDesirabilityWeight, // pull on the draw a desirable place has, up or down, across the span the classifier reads

    double OfficePollution,  // step a full office lot adds

    double OfficeActivity,   // activity an office adds -- the poll and the park count alike
    double OfficeActivityFull,  // what the busiest office filters up to

    double OfficeShops,      // shops within reach
    double OfficeShopsFull,
    double MilestonePop,     // a city this size reads as active

    int ActivityRadius,               // squares out that decay counts
    double RebuildVacancyMax,
    int RezoneSettleMin,              // whole months of pollution burden a
                                      // fresh zone boundary takes
    int RezoneSettleMax,              // at most this many

    int HouseHomes,                   // homes on a single-family lot
    int DuplexHomes,                  // homes on a duplex
    int TriplexHomes,                // homes on a triplex
    int RowHomesPerFront,             // homes per frontage square of a row house (x1, x2, x4)
    int WalkUpHomesPerTile,           // apartment lots, u 2/3/4 homes per square
    int HighRiseHomesPerTile,         // apartment towers, ho 2/3/4 homes per square

    string HouseholdSizes,            // the mix, like "25 20 20 15 15 5": how many
                                      // live in 1,2,3, 4, 5, or 6+ homes; doesn't
                                      // have to sum to 100, the sim reads the
                                      // proportions
    int HomeWatts,            // what each occupant draws through the day

    double MeanHousehold,             // expected people per home with no tenant
                                      // named, the move census and the dry start
    string LotShapes,
    int LotVariants,                  // drawable houses per base, for texture (not exposed)

    int ShopVariants,                 // drawable shops per category, for texture
    int SiteSize,                     // tiles across a simulated site
    int ZoneTiles,                    // tiles across a zoned subdivision, its own so a site builds up square
    int SiteJobs,             // workers a site draws while it builds

    int SiteDraw,         // the rate it draws at
    int SiteDrawMonths,               // how long a site's load is spread

    double MineLifeMin,              // job hole life range; below job sites, past forests, well worth it
    double MineLifeMax,
    double MineWindDown,
    int ForestRegrow,                 // months of pressure to fell growth

    int SiteKw,               // what an operating site draws
    int SitePollution,        // what it makes

    double TreeGrow,                     // floor to grow
    int TreeDensityCap,       // denser than this thins out

    long TreeCost,                      // sapling, planted
    int TreePineLevel,       // taller than this means pine, below it birch

    int TreeWaterRange,             // towns next to it

    int TreeBirchCap,     // birch can't reach past this many tall

    int TreeRange,             // how far a tree reaches

    double LvTrees,                   // land value from trees near them
    double DesirabilityTrees,         // what a pleasant view is worth
    double TreeAbsorb,        // pollution each one takes up

    int SectorPollutionWeight,        // pollution counts at times its own;
    double Market,               // people a goods shop or an office serves at most
    double MarketGrowth,      // market growth per ticker while below the cap
    double MarketSettled,             // floor it shrinks toward when nobody comes
    double PlaceMin,          // desirability a place wants to rent
    bool PlantRules,         // the coal plant: on, one per city; off, a small one anywhere
    int PlantKwPerWorker,     // what a worker there makes

    int PlantStartJobs,               // jobs a fresh plant opens with; smaller than
                                      // its design, so new habitation can start it up

    double PlantJobsRise,             // step toward this month's want, per month
    double PlantJobsFall,

    int PlantMinOutput,               // of the label, whatever the city draws

    double PlantOvertime,             // stretch past crew at this price of headroom
    double PlantOvertimeWarn,         // burden to read a short plant off before it trips
    double PlantOvertimeMonths,              // so the warning resets when it stops
    bool WaterRules,          // the lakes: on, towers by lakes, system-fed places; off, built anywhere
    int WaterTowerCapacity,           // what a tower puts in the pipe
    int HomeWater,            // what an occupied home uses
    int JobTileWater,         // what a working square draws
    int PollutionPasses,              // how far filled lots' pollution spreads

    double LvBase,
    double LvWater,   // land value from being in water range
    int LvWaterRange,         // squares out that counts

    double LvPark,            // from any open ground or water
    double LvCenter,  // a plain centrality bonus, metropolitan

    double LvPollution,               // what pollution takes off land value
    double CustomersPerJob,            // mean customers one goods-sector worker serves per month at full output;
                                       // ~6x the goods Market, so ~2500 for the typical city; below supply would
                                       // be so little competition between factories: one would do the workd
    double ShopRoomWanted,     // free market a retailer is built for, split share above this gets cut >
    int ShopReach,            // how far a customer travels, in flat squares
    double ShopTripWeight,            // extra cost per square travelled; big enough that shops near people win
    double FreightTripWeight,         // the same, for goods traveling factory to shop (much costlier, a truck load)
    double ShopMinCustomers,     // a retailer keeps weeks busy for fewer than this close its doors
    int ShopCloseCycles,      // ... for this many cycles in a row
    double ShopCrowdedWeight,         // extra cost per competitor standing next to each other, so factories don't clump
    int HelpWantedCycles,             // a closed retailer's spot is offered to the next application for this long
    int ProductionCloseCycles,        // ... for this many cycles in a row
    double IndustryPerResident,       // goods output one full industrial lot is worth per resident
    double DemandFloor,               // part of each sector's floor, for money to flow before that sector's square exists
    int TaxNeutral,          // a rate earns 1.0 here, the presets bracket it
    double TaxSensitivity,            // how much demand moves with the rate
    double DemandSmoothing,           // 1.0 settles a cycle; less lingers between them

    int GrowthSamples,        // cycles of history the growth trend reads across

    double LvWeight,          // what land value is worth to demand
    double PollutionWeight,           // and what pollution takes off it

    double UnpoweredPenalty,          // what a lot costs off the grid
    double GrowThreshold,             // a lot whose demand makes this often
    double GrowChance,                // develops one step
    int ZoneSettleTicks,      // does not develop before this old

    double DecayThreshold,            // lots unserved this long fall back
    double DecayChance,
    double ReclaimChance,             // a rubble square empties one city cycle at a time
    int VacantDemolishCycles,         // empty after this many: taken wholly off their zones

    double VacancyWeight,     // a zoned square's chance to develop grows with how empty it's been,

    int ArrivalsPerTick,     // cap on households entering per ticker; the count runs the sector's demand
    double ArrivalShare,              // share of an empty home that can arrive at most per cycle
    double ArrivalHappinessMin,       // below this happiness nobody moves there
    double ArrivalHappinessFull,      // at or above it the shortfall settles fastest
    int BuildTicks,       // what a placement costs in sim time
    int SearchTries,          // squares a sector's square search samples
    int SearchCandidates,             // the sampling widens retail's search this many soft squares out
    int SearchPicks,          // top scorers taken at random, so two cities don't mirror each other
    double SearchBase,          // flat search cost, building or expanding, whether the payback is met or not
    double SearchBuildCost,           // plus this per credit the best site costs, so a retailer waits for the season's mall to pay

    double CommuteWeight,             // commute's pull on a household's choice

    int RebuildMinAge,        // months a home has stood before its owner can decide to vacate
    double RebuildShare,              // share of the workforce built at a time

    int RebuildBudgetCycles,          // whole months a city's rebuild budget spans, so the share is shares of the city, not of the thought

    int RebuildTicks,         // what the construction costs
    int MergeMaxWidth,                // the widest a finished housing grid is merged into one run
    double DesirabilityWeight,        // pull on a lot's desirability at full service
    double DesirabilityNoShop,        // at zero the same pull is negative, this big; a shop draws others to build until there's money to keep one
    int ShopEstimateRadius,           // squares a lot's shop nearness counts
    int ShopGraceStart,               // new building's grace has run out
    int ShopGraceFull,                // ... once building for this many months

    int DesirabilityLow,              // only when there's already a low square
    double DesirabilityLowChance,     // ... this much chance to pick that kind

    int HappinessStart,       // a household goes in at this; the center's pull is priced at nothing moved
    double HappinessBase,     // three quarters of what you see at first
    double HappinessDesirability,     // and the rest moves with the block around (the commute's the other half)
    double HappinessCommute,  // a worker's commute, against what people do
    double HappinessCommuteNeutral,   // ... counted against this, the mean trip
    double HappinessNoShop,   // no retailer within reach at all
    double HappinessShopDown, // a shop standing that you can't visit: the trip gone too far for what's left inside it
    double HappinessJobless,  // worked destination, none yet
    double HappinessJoblessRise,      // while one goes unhired month after month
    double HappinessNoPower,  // off the grid: a separate penalty, not a component of the blend
    double HappinessNoWater,  // out of pipes
    double HappinessSecondJobless,    // a second worker's hours, are not hedged into the same blend;
                                      // it only counts when the household asked for a second and is still short
    double SecondWorkerChance,        // chance each arrival asks for one: a city's households ask in the spread it sets

    double HappinessRate,     // per point per cycle toward the target

    int UnhappyBelow, // a level under this counts toward leaving
    int UnhappyCycles,        // that many cycles in a row and the household moves

    double HomeBetter,        // score worth moving the household off

    int MoveSettleCycles,     // days a fresh arrival has to settle before anyone can move them on,
                              // the cap on settled households's replacement rate
    int CommuteMoves,         // household moves per cycle granted to the commute-driven
                              // path, alongside MoveSettleCycles's pool
    int CommuteMoveWait,      // cycles the sort waits after the last commute move

    int TurnoverCycles,       // a job's owner earns this long to take one
    double TurnoverLeave,     // failing their whole month worth of that
    int ShopTurnoverCycles,   // a retail job's holder earns this long to take one
    int FactoryTurnoverCycles,    // a goods sector (factory) job holder earns this long
    int OfficeTurnoverCycles,     // an office sector job holder earns this long
    double MoveCapShare,              // share of the city's tenants allowed to move in a cycle
    double MoveCapMin,                // but at least this share, so the capped path draws
    double SeekerShare,               // share of the out-of-work a cycle lets themselves go
    double SeekerUnemployment,        // the risk floor a need is on
    double SeekerHappiness,           // and the happiness
    bool SeekersNeedWork,     // when off, the people without jobs answer the want directly
    double SeekersPerCycle,           // out-of-work starters a cycle turns themselves loose,
                                      // on top of SeekerShare, the floor the apparatus runs
                                      // when its open sectors materially exceed fresh jobless
                                      // and nobody uprooted matched
    bool SupplyLed,           // builds no town, nobody moves onto an unbuilt job
    double HomePace,          // homes filled per cycle while no one is out of work
    double HomePaceGrowth,    // extra per home of town jobs above homes: growth pulls people from outside
    double HomePaceJoblessSpan,       // those need a month of radius growth past the job target
    double HomeBarMonths,     // growth reads at most this many months of gap, so turnover doesn't draw new homes
    double JobLead,           // zoning up to this share of homes above jobs filled before the next arrival lets the city grow
    double GoodsMidShare,     // share of goods spending that reaches the lots that made it: the next stage hires from the cash, not the building
    double RetailMidShare,    // share of retail spending that stays in town to be spent again
    int MidPlaceMin,  // below this a place doesn't order goods
    double MidEmptyOutput,    // output an open cooperative sector job counts for in its want
    double MidDesirability,   // a place's draw counts for a fraction of a household's at a second stage, so downtown still draws everything, not the biggest meal of nothing


    // Desirability ------------------------------------------------------
    int NoiseStrength,        // how much weather moves a lot's local nature from place to place; 0 turns it off
    int NoiseRange,           // the radius over which one patch of weather reaches

    double NoiseMid,  // desirability point in a lot's nature at NoiseMid

    double DesirabilityPark,
    double ParkMid,           // a square further out of reach counts for less as a rec tile; by this distance it counts for almost none

    int HomeTraffic,          // activity squares about a house: a median two-home lot (the common one, and the
                              // model's), before line-of-sight

    double HomeVolumeLoud,    // at this: loud; zero reads quiet

    double RetailDesirabilityWeight,  // desirability a shop's local streetscape picks up or pays off, scaled by how
                                      // big the shop is: the better-off *neighborhood* a corner store sits in --
                                      // halfway (value x this x RetailCatchment), the gradient a shop's own tile
                                      // doesn't measure; and the pleasant tiles along its frontage -- walkable --
                                      // paying it raw (tile value x catchment x this / RetailFrontage)
    double RetailPollution,           // how much a shop's own tile's pollution counts against a customer arriving there, scaled by its catchment;
                                      // a polluting tile costs a lot of shops -- few arrivals off the back of it --
                                      // an empty-ish one only a little
    int RetailNoise,          // activity squares a retailer's trade is drawn down over: a noise check, not a
                              // profile of the whole of them

    int RetailPassing,        // activity squares about a retailer of passing trade
    double RetailVolumeFull,          // it reaches at this: a busy commercial strip
    int RetailJam,            // beyond this the through-trade has thinned and congestion takes over
    double RetailCustomers,           // what the busiest retailer adds
    int RetailCustomersFull,  // a square either way, where the model's lot sits: the strip centre
    int RetailCatchment,      // the radius over which a retailer's *own* tile's value (the better/worse
                              // neighborhood it sits in) counts, on top of the halfway gradient it picks up
    double RetailMidLowShare,         // share of a mid-density retailer's loyal trade that comes from square one
    double RetailPlaza,               // value it earns standing in light
    int RetailFrontage,       // road-touching squares a retailer draws its foot trade down along, so one next to a busy
                              // road has to pay for the footprint it addresses rather than only its square one

    // Schools ------------ education -----------------------------------------
    int SchoolJobs,   // student places a school starts with -- per-type override to Tiles.Model
    int SchoolStartJobs,      // ... once occupied, and what a built school keeps however far below this it goes

    int StudentsPerJob,               // students one open place counts for, so a school level reads as one figure

    long SchoolJobUpkeep,             // extra per teacher place a month on top of the model's recurring cost
    int SchoolReach,          // squares out one reaches, what the two checks below read of it

    double SchoolTripWeight,  // cost per square travelled

    double SchoolCrowdedWeight,       // cost per teacher already there, so catchments come out even
    int SchoolSwitchTiles,            // fewest tiles a school's takings must differ by before anyone
                                      // moves between half-filled ones

    int SchoolGraceStart,     // new housing gets its full children count
    int SchoolGraceFull,      // ... while older over this many months
    double DesirabilityNoSchool,       // no school in reach, at a full grace; negative
    double HappinessNoSchool,         // none in reach at all: half of it held to this, the school-age
                                      // children of a full home, which is the model's occupancy
    double HappinessNoSchoolMid,      // ... and mid-density's two, so it's one pass in five not
    double EducationFull,             // value a school at least this full, so neither
    double SchoolMidShare,    // corner store's children go to the school the full one's lack of a place
    int MoveUpSearches,       // households who go out through the rest positions a cycle

    // Clinics -------------- medical -------------------------------------------------
    int ClinicJobs,           // patient places a clinic starts with -- per-type override to Tiles.Model
    int ClinicStartJobs,              // ... once occupied, and what a built clinic keeps however far below this it goes

    int PatientsPerJob,               // the residents one open place counts for, so a clinic level reads as one figure
    long ClinicJobUpkeep,             // extra per doctor place a month on top of the model's recurring cost
    long CivicJobsRise,               // a clinic's or station's places build in over their spans, most in the first stretch and the last months bringing in what's left
    long CivicJobsFall,
    int ClinicReach,          // squares out one reaches, what the two checks below read of it

    double ClinicTripWeight,          // cost per square travelled
    double ClinicCrowdedWeight,       // cost per doctor already there, so catchments come out even
    int ClinicSwitchTiles,            // fewest tiles a clinic's takings must differ by before anyone
                                      // moves between half-filled ones

    int ClinicGraceStart,     // new housing gets its full patient count
    int ClinicGraceFull,      // ... while older over this many months
    double DesirabilityNoClinic,      // no clinic in reach, at a full grace; negative
    double HappinessNoClinic,         // none in reach at all: the full-size home's patients share,
                                      // it's the model's occupancy like school children
    double HappinessNoClinicMid,              // ... and mid-density holds two and stands for them all, so it's
                                              // one pass in five not

    // Police stations -------- crime -----------------------------------------------
    int PoliceJobs,           // officer places a station starts with -- per-type override to Tiles.Model
    int PoliceStartJobs,
    long PoliceJobUpkeep,             // extra per officer place a month on top of the model's recurring cost
    int PolicePerJob,         // the built-up population one open place can cover, so a station level
                              // reads as one figure

    int PoliceReach,          // squares out one reaches, what the two checks below read of it

    double CrimeVacant,               // each empty lot a station stands within adds this much crime behind it
    int CrimeVacantRange,             // squares out an empty lot counts against a station's case

    double CrimeJobless,              // and a lot occupied but unworked this much, out of the model's own small floor
    double CrimeRetail,               // and a pharmacy or a bar this much each, out of one shared floor -- whichever
                                      // of the three is heaviest, not all of them, so a high-street reads as itself not
                                      // as five things doing the same thing
    double PoliceSuppress,           // with enough officers a lot stays other than heaviest
    int PoliceGraceStart,     // new housing costs its full crime
    int PoliceGraceFull,      // ... while older over this many months
    double DesirabilityCrime,         // out of a full lot, negative; a corner store in reach of one
    double CrimeMid,                  // ... at a mid-density one's reduced negative, because a two-unit
                                      // lot can't have an off-hours-trade business or a vacant lot mix
                                      // in it; how much talks, pushes, shoves and being shouted into
    double HappinessCrime,
    // Fire engines -------- fire engines go out -----------------------------------------------
    int FireJobs,             // fire engines a station starts with, same place pool as a job site's workers
    int FireStartJobs,
    long FireJobUpkeep,               // extra per engine a month
    int FirePerJob,           // one engine covers up to this many lots of housing
    int FireReach,            // squares out one engine sees a spot, its own job site pays out from

    double FireOutbreak,              // chance a spot a lot down last cycle
    double FireWeightR,               // how much older housing wants engines above new: the same curve crime moves on,
    double FireWeightM,               // flipped sign, but steeper, because a fire scares the insurance companies: the
                                      // oldest stock's marginal chance is bigger than a young lot's
    double FireDensity,               // per square of contiguous run past a square
    double FireSpread,                // per percentage point a spot is older this cycle than last
    double FireSpreadMax,             // cap, a fire never runs away
    double FireSpreadAfter,           // kept this long past the last focal epoch, ruin catching fire
    int FireBurnTicks,        // ticker intervals a lot burns before it's rubble, tuned to the sim's 15-30 second
                              // ticker (Model.TickSeconds tracks the live value), same tick snapshot the
                              // game's own renders see, not the model's standalone ten-second ticker default
    int FireEngineCrew,               // crew an engine takes with it, repaid after it
    int FireEngineSpeed,      // squares an engine rolls per ticker
    int FireEngineWork,       // ticks an engine spends per lot it works

    int RubbleCycles,  // months rubble lies before it can be built on again, the spend there comes out of Funds too
    int FireGraceStart,               // ... same curve office grace moves on, rubble to full over this span,
    int FireGraceFull,                // not as slow a curve: a fire is a more definite signal of a place worth fixing

    int RoadCapacity,         // coming through within one cycle
    int StreetCapacity,       // still beyond their design, which is the congestion story's whole point; rides
                              // on equally many people; a dirt track smaller still

    int DirtCapacity,         // rides on equally many people; a dirt track smaller still
    int StreetRouteCost,              // lower cost measures a place as better held to

    int DirtRouteCost,
    int WalkCost,             // a walkway reaches as a road

    int WalkDirtCost,
    int WalkTrailCost,

    int TrailPull,            // park desirability and land value to every square that one of these tiles are passed in line with,
    int TrailRange,                   // the 'sight' out along it, wider for a tourist path
    int TrailheadTrailPull,           // then ... for a trailhead node
    int TrailheadTrailRange,          // trailhead ... wider along the path
    int TrailheadHikers,              // an empty-ranger tile, one walker basically
    int WalkMax,              // this long for a pedestrian journey

    int CrossingDelay,                // a stretch of track-to-track with no tile among them

    int RailBendGap,          // the gaps either made by a bend short of this
    int RailRampGap,          // ... or end-to-end by a route's ramp, the flyover's cost;
    int RailRouteCost,                // same measure as roads, lower is preferred
    int BoardCost,            // walking over to the line and onto it, once; and to the road from off it once
    long DriveFixed,          // driving out and back: this much, once (walk is 0, so there's no stop for them)

    double DriveShareMiddle,  // times the share of off-lines
    int StationCapacity,              // people boarding or alighting one in a month, above this it's crowded
    int StationCrowding,      // extra ticks a square costs per occupant above what it is capacity,
                              // so travelers spread between parallel stations instead of piling all into one
    int TrackCapacity,        // carried over a month: relief for the roads it parallels, no relief

    int ParkCost, // its travel thereon is carried over, no more than that

    long StationParking,      // each square of parking beside a station carries, a logistic by distance
    double RematchGain,               // both cancelled and what competes with it and so on
    int RematchMin,   // fewer fall scored below another, the two

    long DepotHaul,   // goods leaving a factory to the edge of town, takes time
    long RailHaul,            // out to a rail line instead, unloads and relabels there even if it goes no far,
                              // it's just time to the counter
    int CongestionDelay,              // extra node delay per congestion point over the threshold (roads / walk ways)
    int CongestionPower,      // raise congestion to this
    int CommuteMax,   // past this every commute counts the same->
    double TrafficSmoothing,          // cycles folding the city's count of cars in upon a square, so the counts persist
                                      // and congestion is lag as well as instantaneous reach
    int GroupSize,    // people assigned together and kept together
    int RerouteThreshold,     // a group reroutes when it's this far behind where it was assigned
    int RerouteWait,  // waited out before it does: travel not persisting is the transient, ignored
    int RerouteRecheck,               // ticks between looking again

      // Map genesis -------------- terrain generation
    // Percentages; whole numbers, most of these rolled once at a new
    // game and never again -- gm subcommands roll their own, and the
    // live world's last shape is what came out of the first roll's
    // seed (Model's NewTown). The per-building counts and the four
    // jobs stay as they are; this is the terrain and the two
    // settlements.
    //
    // What rolls each time a region is built. A town's terrain is
    // its region's: the lay of the land, its water, and what's in
    // it. A region is GenRegion squares of them, and how many towns
    // fit is the region's whole point -- so changing any of this
    // changes how much lives in the default map, which is the point
    // of it. Adding a figure adds a throw before these, which
    // changes what everything after it rolls; nothing keys off it.

    int GenWaterShare,        // water in a town's own terrain: one to two lakes and the odd creek

    int GenMinLake,           // a smaller pocket is forded, not meant to be load-bearing water
    int GenRiverWidth,        // a river's banks: water and bank that nothing is built on
    int GenForestShare,               // forest within up to this around a pond, so cabins want one
    int GenFertileShare,              // a share of a grass town's land that is farm land
    int GenFertilePatch,      // the farm land's patches, additive, so it's usable while scattered
    int GenFertileLowland,            // strength per square of valley near a pond or river
    int GenDepositsMin,               // per tile type, inclusive, over the kinds that have tiles
    int GenDepositsMax,
    int GenDepositsRadius,            // whatever's adjacent, before it thins and then grows back
    int GenMeadowShare,       // the model's figure, kept across seeds like every other catalog default
    int GenDryGrassShare,     // worth building on and clear sight, for every kind of farm tile
    int GenWorthTiles,
    int HighwayEntriesMin,            // inclusive, per side per region; an edge swept of lakes keeps
                                      // whatever it rolled, a highway not
    int HighwayEntriesMax,
    int EntrySpacing,         // offset each draw for at least this many squares between them
    int BorderBand,           // inside the leftmost and rightmost fifth of its edges' full width, so
    int CrossingGap,          // no coldreach; region-grid distance, both
    int RegionSize,           // all their spacing and clearance; set 1 and the map shape is gone again
    int CitySize,             // of ordinary town terrain, when not must-be-settleable; an edge-swept town runs
                              // wider so it's mostly land, at the family's own width once it's clear
    int GenRiverCatchment,            // cells tall when the whole side is wanted (coastal or crossing under 30 above),
                              // so it fits even wide

    int GenLakeFlow,  // the percentage of the river a pond joins is off it, or the next gap does one; the rest own the lake
    int GenRiverWander,       // across the town's middle (inclusive, horizontal -> vertical); edge towns with no inbound tangent cross the square once, as a hook the
    int GenRiverWiden,        // cells out and back at a half-toward-square-steps rate, but a hair wanderier
    int GenRiverWidthMax,     // whatever turn it's on, like every step: diagonal or orthogonal by wander's own rate,
                              // keeping the width full however it steps, a flag in the path's record gives the width built
                              // back onto the middle at draw, so the rolls land in the same ratios the lookup did

    int GenBeachShare,        // share of it milder than that's all that's wanted, and all of it but a cliff and the town
    int GenBeachWidth,        // squares wide, landing building one there
    int GenBeachPatch,        // additive there, so it's usable while scattered
    int GenRockShoreShare,            // share of what's left is rock: per square of a band against the water that came with it,
                              // two below a town's own road the rest like the band of a river
    int GenRockShoreWidth,    // ... squares wide, the band's middle can be above the town's own level the rest reads as meadow
    int GenDesertChance,              // an edge-swept ocean town's chance to take an inland edge's half a continent with the land
                              // level past the ocean's own, which reads as dry
    int GenDesertShare,       // of one once its water's done (the ocean's plains are green);
    int GenDesertScrub,               // grass there, scattered, where its two-thirds figure
    int GenDesertTreeGap,     // of the town's own, so a sandy road town doesn't read as one settled at upland density
    int GenOasesPerTown,              // eyes of green across that half; more than one
    int GenOasisRadius,       // circular, with tree belts hemming a town in the gaps between
    int GenOasisSpacing,              // soft for any wider, since what's between is sand
    int GenRiverStripWidth,           // squares out from each bank, well and meadow the rest
    int GenRiverStripFringe,  // additive; two green lines to two blue ones
    int GenRegionLakeShare,   // share of a lakes region's lake texture a plain grass town takes on top of its own
    int GenCoastSidesMin,             // off a side so small over-sea dunes guarantee a straggler there once every
    int GenCoastSidesMax,             // town's ocean tile's off; draws from the sim rng like a quirk roll
    int GenCoastReach,        // circular, so every ocean tile's off, or three extra if none were: the
                              // model's reach, kept across seeds
    int GenSeaFishRange,      // squares out the ocean holds fish for, like the lake does
    int CityMinLand,          // squares of dry land an edge-swept placement keeps away from every finished sea:
    int CityMinFlat,          // land to one plus the finished sea's base land's; shorter-curve water (a creek, a pond) is
                              // judged against dry land only, it's too small to strand a lot
    int HeightMax,            // meters; the heightmap's peaks, so terrain pipes can flow downhill (Content sizes these from the
    int HeightMaxStep,        // total terrain, never a catalog's own higher limit at its own dimensions)
    int GenHillShare,         // share of what rolled flat that rolls a few steps up, and a share of that among places already high
                              // that rolls again, though it's rare to begin with -- so taken with rock and rock shores partly above
                              // their own level, a big rolling country as well as a plain and open one
    int GenTerraces,          // up this many tall from there, each level a multiple of the step, so one line of squares is one
    int GenTerraceStep,               // contour; integer levels only (0.5 becomes 1, the 0.25 band against the 0.5 step and the shoreline
                              // folds the 0.75 band into 0.5, so every level stays whole), and none anywhere is the whole world one
    int GenRockLevel,                 // level at least this next to a rock shore or a rock river is one: a cliff's clear sheer
    int GenShoreDrop,         // water's multiple of the step lower: the bank is what changes the look
    int GenSwellLevels,               // swells, each this many squares across, a plateau least
    int GenSwellScale,        // of how much of it's grass at all, so inland stays open
    int GenSwellShore,                // meters of wider CountForest needs; zero none
    int GenHillGentle,                // ... and a steep one this high, so a grove of birch past
    int GenHillSteep,         // rock quarries cut into it (a clay node wherever that's grass), shore and river
                              // unaffected, so taken with the rock shore and rock river above the model keeps a share of its
                              // water eroding straight up into a cliff

    long TerraformCost,               // to level one square a step
    long CrossingHaul,                // off a tile with it
    IReadOnlyList<string> Catalog,            // model by catalog paths
    long StartFunds,          // credits a town starts with (dark)
    int RoadCost,             // what one square of map claim costs (wilderness, under an existing line, or without the walkway a block),
    int StreetCost,           // the model's tier ladder, kept across seeds
    int DirtCost,             // also compactly na a staff-sized figure for the demo; the ladder carries all five rungs same mechanism,
    int TrailCost,            // and the demo's own numbers price each item above what wilderness costs so it's a buy not a grant,
    int WalkwayCost,          // a wilderness trail is free again now
    int LineCost,             // party's word, so cost never re-rolls it); map genesis still draws around real terrain

    int RailCost,             // across the same way. Model rolls RegionSize even under must-be-settleable, so constraint
    int SiteCost,             // and generation still land on the same regions,
    int ClaimCost,
    int BankruptMonths,               // how long a town has to run at a deficit before it's bankrupt

    int BudgetHistoryMonths,  // the running monthly budget a town keeps as its revenue/expense history, which negotiation and
                              // taxes read as the budget themselves, often longer than BankruptMonths runs on its own counter
    int CensusHistoryMonths,  // and how long a town keeps each month's census,

    long TaxYield,             // tax a full park , plaza, site, corner shop or industry gets of each good;
    int ExportTaxShare,               // its share of the plaza's kind off the top, in percent, before the rest is taxed
                              // at the city's own rate; a store is made, not built, so taxing it by a second
                              // formula would drift from that same number
    long TaxWealth,                    // land value's worths its neighbourhoods, and county taxes flow from it

    long RoadUpkeep,            // each square, a month.
    long StreetUpkeep,        // charged for every building
    int DirtUpkeep,
    int TrailUpkeep,          // placed and every Tiles.Upkeep and Tiles.TypeUpkeep.
    int WalkwayUpkeep,
    long LineUpkeep,          // the rest move the cost from where something is built to where it's kept, nor distinguish
    long RailUpkeep,  // ..placing on water from on land, since the first is nothing built and the second is what the package's upkeep is charged by.
    int BridgeMax,            //The longest stretch one bridge item will cross: a single item, no model to conflict with

    long BridgeCost,          // more takes a passage over the model's exclusion walkway end to end, twice

    long BridgeUpkeep);       // the real diagonal clean across
#endif
