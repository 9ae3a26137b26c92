namespace BrateTor.Sim;

using System;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Written out by name. None is no building; the places a household visits run from Olive to
/// DogPark, so a new place goes inside that run.
/// </summary>
public enum BuildingKind
{
    None = 0,
    BrateTor, MayorsHouse,
    CoalPlant, WaterTower,
    School, Clinic, Police, Fire,
    Station, Depot,
    Park,
    Olive, Museum, Garden,
    BasketballCourt, TennisCourts, BaseballField, SoccerPitch, FootballField,
    Skatepark, IceRink, Gym, CommunityPool, SplashPad,
    ParkMedium, ParkLarge, Plaza, Triangle, DogPark,
    TrailHead,
}

/// <summary>
/// Stored raw in the Density and Built layers and used as a tuning row index, so the rungs keep
/// their numbers: housing climbs to Tower (6), office to HighRise (5), retail and manufacturing
/// to WalkUp (3).
/// </summary>
public enum Density : byte
{
    None = 0,
    Single = 1,
    Multi = 2,
    WalkUp = 3,
    MidRise = 4,
    HighRise = 5,
    Tower = 6,
}

/// <summary>
/// A fire engine's leg. Out is 0, so an engine just sent is on its way to the blaze.
/// </summary>
public enum EngineState : byte
{
    Out = 0,
    Working = 1,
    Back = 2,
}

/// <summary>
/// How a border point leads out of the map. HighwayToDistant is 0: the generated highway
/// entries are the points of kind 0.
/// </summary>
public enum ExportKind : byte
{
    HighwayToDistant = 0,
    Highway = 1,
    Crossing = 2,
}

/// <summary>
/// Road is 0, so a point read without a mode is a road point.
/// </summary>
public enum ExportMode : byte
{
    Road = 0,
    Rail = 1,
}

/// <summary>
/// Stored raw in the ZoneFacing layer. The cardinals are 0 to 3, clockwise from North, so they
/// index a footprint's sides top, right, bottom, left; the diagonals are 4 to 7.
/// </summary>
public enum Facing : byte
{
    North = 0,
    East = 1,
    South = 2,
    West = 3,
    NorthEast = 4,
    SouthEast = 5,
    SouthWest = 6,
    NorthWest = 7,
}

/// <summary>What a working forest site shows on a tile.</summary>
public enum ForestLook : byte
{
    None = 0,
    Cleared, Felled, Thinned, Saplings, Young, Full,
}

/// <summary>The kind of way a zone's front runs along.</summary>
public enum FrontKind : byte
{
    Road, Street, Dirt, Walkway,
}

/// <summary>
/// Stored raw in the Ground layer. Plain is 0, the ground of fresh land, and every water tile
/// keeps it.
/// </summary>
public enum Ground : byte
{
    Plain = 0,
    Meadow = 1,
    DryGrass = 2,
    Sand = 3,
    Rock = 4,
    Mesa = 5,
    Desert = 6,
}

/// <summary>
/// What a pass changed, as bits, so passes combine with |. Built | Lots is 3.
/// </summary>
[Flags]
public enum GrowthChange
{
    None = 0,
    Built = 1,
    Lots = 2,
}

/// <summary>Why a home lot is, or is not, about to grow, as the inspector words it.</summary>
public enum HomeOutlook : byte
{
    OpenLand, Vacant, TooFar, NoRoad, Settling, TooPoorLand, TooQuiet, NoFit,
    Building, Downzoned, Upzoned, Full, HasRoom,
    Jobless, NoPlant, NoRoadOut, TooPoor, Unpowered,
}

/// <summary>
/// The building on a lot: the housing types by density, then the office ones. None is an
/// empty lot or one of another zone.
/// </summary>
public enum HomeType : byte
{
    None = 0,
    House, Duplex, Triplex, Rowhouses, WalkUp, HighRise,
    OfficePark, OfficeWalkUp,
}

/// <summary>What stops reshaping a tile's ground.</summary>
public enum LandBlock : byte
{
    Water, Pier, Span, Street, Track, Walkway, Building, Lot, Zone, Extension,
}

/// <summary>A terraform stroke.</summary>
public enum LandOp : byte
{
    Raise, Lower, Flatten,
}

/// <summary>
/// Why mid-wealth arrivals hold off. None is 0, so any value above it is a shortfall.
/// </summary>
public enum MidShort : byte
{
    None = 0,
    Low = 1,
    NoClinic = 2,
}

/// <summary>
/// Byte-backed and stored raw in the Network layer: all eight bits are taken. PowerLine is bit 1,
/// and the four link bits with it make 0b0011_1110.
/// </summary>
[Flags]
public enum NetworkFlags : byte
{
    None = 0,
    Road = 1 << 0,
    PowerLine = 1 << 1,
    RoadEast = 1 << 2,
    RoadSouth = 1 << 3,
    RoadSouthEast = 1 << 4,
    RoadSouthWest = 1 << 5,
    Street = 1 << 6,
    Dirt = 1 << 7,
}

/// <summary>The kind of a letter in the mail; written out by name.</summary>
public enum NewsKind : byte
{
    Water, Debt, Fires, Crossings, Disaster,
}

/// <summary>
/// Indexes the noise tuning rows, 0 to 3 in this order.
/// </summary>
public enum NoiseSource : byte
{
    Plant = 0,
    Factory = 1,
    Mine = 2,
    Forestry = 3,
}

/// <summary>
/// Each phase is its own bit so phases combine with |, and a new phase needs an unused bit. Power |
/// Growth is 5.
/// </summary>
[Flags]
public enum Pass
{
    None = 0,
    Power = 1,
    RoadAccess = 2,
    Growth = 4,
    Pollution = 8,
    LandValue = 16,
    Cycle = 32,
    Traffic = 64,
    Desirability = 256,
}

/// <summary>
/// Byte-backed, so only bits 0 to 7 fit and bits 6 and 7 are free. Trail | PathEast is 5.
/// </summary>
[Flags]
public enum PathFlags : byte
{
    None = 0,
    Trail = 1 << 0,
    Walkway = 1 << 1,
    PathEast = 1 << 2,
    PathSouth = 1 << 3,
    PathSouthEast = 1 << 4,
    PathSouthWest = 1 << 5,
}

/// <summary>
/// Byte-backed as well, with bits 6 and 7 free. Track | RailSouth is 5.
/// </summary>
[Flags]
public enum RailFlags : byte
{
    None = 0,
    Track = 1 << 0,
    RailEast = 1 << 1,
    RailSouth = 1 << 2,
    RailSouthEast = 1 << 3,
    RailSouthWest = 1 << 4,
    Platform = 1 << 5,
}

public enum RebuildWait
{
    None, Settling, Narrow, Neighbors, LandValue, Activity,
    NotFull, TooYoung, NoWorker, Unpowered, NoWater, NotGrowing, NoCredit,
}

/// <summary>
/// Values are written out, so inserting a name keeps existing numbers unchanged.
/// </summary>
public enum RejectReason : byte
{
    OutOfBounds = 0,
    Blocked = 1,
    NotAdjacent = 2,
    Insufficient = 3,
    Invalid = 4,
    NoBrateTor = 5,
    TooSteep = 6,
    Banked = 7,
    TooSharp = 8,
    NotASpot = 9,
    RoadsOnly = 10,
    Bent = 11,
    TooLong = 12,
    NoRoad = 13,
    Unread = 14,
    Water = 15,
    BridgeMalformed = 16,
    Slope = 17,
    Elevation = 18,
    Grade = 19,
    Occupied = 20,
    DevNoFireLot = 21,
    Hillside = 22,
    Sloped = 23,
}

public enum Resource : byte
{
    None = 0,
    Deposits = 1,
    Fertile = 2,
    Forest = 3,
    Fish = 4,
}

public enum RoadKind
{
    None = 0, Road = 1, Street = 2, Dirt = 3,
}

public enum RouteFocus
{
    None, Home, Job, Road, Station, Track, Depot,
}

public enum RouteKind : byte
{
    Commute, Shopping, Freight,
}

public enum RouteMode : byte
{
    Walk, Car, Train, Truck, FreightTrain,
}

public enum Sector : byte
{
    General = 0, Mining = 1, Farming = 2, Forestry = 3,
}

public enum SiteKind : byte { Farmhouse, LumberCamp, MineHead }

public enum Species : byte
{
    None = 0,
    Pine = 1, Oak = 2, Birch = 3, Poplar = 4, Palm = 5, Mixed = 6,
}

public enum Terrain : byte
{
    Land = 0,
    Water = 1,
}

public enum TileCheck : byte
{
    Ok,
    Skip,
    Blocked,
}

public enum TileSlope : byte
{
    Flat = 0,
    Ramp = 1,
    Rough = 2,
}

public enum TreeDensity : byte
{
    Sparse = 0,
    Medium = 1,
    Dense = 2,
}

/// <summary>
/// Car comes first, so default(TripMode) is Car, whereas default(RouteMode) is Walk.
/// </summary>
public enum TripMode : byte
{
    Car, Walk, Train
}

public enum TutorialStep : byte
{
    Plant,
    PlantRoad,
    RoadOut,
    Housing,
    Retail,
    Production,
}

/// <summary>
/// Members after None are numbered by position, so PoorArea is 1 and PoorLocation is 20. Inserting
/// or reordering shifts every later value.
/// </summary>
public enum Vacated : byte
{
    None = 0,
    PoorArea, LongCommute, NoShop, NoJob, NoPower, NoWater,
    ShortOfWork, NoSchool, NoClinic, Crime,
    Unhappy, MovedOn,
    NoOneCame, FewCustomers, NoStaff,
    NoRoad, Unsold, LowDemand,
    ChangedHands, PoorLocation,
}

public enum Wealth : byte { Low, Mid }

public enum Zone : byte
{
    None = 0,
    Housing,
    Retail,
    Manufacturing,
    Extraction,
    Site,
    Office,
}

/// <summary>
/// Best is 0 and so the default. NorthWest comes out as 12.
/// </summary>
public enum ZoneAim : byte
{
    Best = 0,
    NorthSouth, EastWest,
    NorthEastSouthWest, SouthEastNorthWest,
    North, East, South, West,
    NorthEast, SouthEast, SouthWest, NorthWest,
}

public enum Zot : byte
{
    None = 0,
    NoPower, NoRoad,
    NoArrivals, NoWayOut, OutOfWork,
    NoClaim, Exhausted,
    NoShop, HelpWanted, NoSchool, NoClinic, Crime,
    NoWater, LongCommute
}
