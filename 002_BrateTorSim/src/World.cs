namespace BrateTor.Sim;

using System;
using System.Diagnostics.CodeAnalysis;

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
