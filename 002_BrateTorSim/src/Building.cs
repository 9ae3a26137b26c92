/*
 * Defines placed buildings as records that carry mutable counters, a table that assigns their ids,
 * and a static catalog of per-kind specs giving size, cost, upkeep, power, pollution, range and
 * pull. BuildingTable.Add hands a factory to the base IdTable, which supplies the id.
 * Catalog.Faces answers a per-kind question by scanning the catalog rows.
 */
namespace BrateTor.Sim;

/// <summary>
/// The positional members are init-only, while the settable properties below hold changing state;
/// record equality and with-copies include those property values as well.
/// </summary>
public sealed record Building(ushort Id, BuildingKind Kind, int X, int Y, int W, int H, Facing Facing = Facing.South, int Look = 0) : IHasId
{
    /// <summary>
    /// Footprint is rebuilt from X, Y, W and H on every access, and JsonIgnore keeps it out of
    /// serialized output, so only the stored coordinates are written.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Rect Footprint => new(X, Y, W, H);
    public int Jobs { get; set; }       // workers
    public int Spare { get; set; }
    public int OvertimeKw { get; set; }
    public double Overtime { get; set; }
    public int OvertimeCycles { get; set; }
    public int Riders { get; set; }
    public int Parked { get; set; }
    public int Covered { get; set; }
    public const int ParkLooks = 4;
}

public sealed class BuildingTable : IdTable<Building>
{
    protected override string Noun => "building";
    /// <summary>
    /// The lambda receives the id chosen by the base table and builds the record around it, so
    /// callers never choose ids; facing and look default to the same values as the record's own
    /// defaults.
    /// </summary>
    public Building Add(BuildingKind kind, int x, int y, int w, int h, Facing facing = Facing.South, int look = 0)
        => Add(id => new Building(id, kind, x, y, w, h, facing, look));
}

/// <summary>
/// Range, Pull, ShopPull and Faces default to zero or false, so a row that omits them, such as the
/// coal plant, has no range, no pull and no facing.
/// </summary>
public sealed record BuildingSpec(BuildingKind Kind, string Name, int W, int H, long Cost, long Upkeep,
    int PowerKw, int Pollution, int Range = 0, double Pull = 0, double ShopPull = 0, bool Faces = false);

public static class Catalog
{
    public static bool Faces(BuildingKind kind)
    {
        // This is a linear scan that returns the first row matching the kind, and a kind with no
        // row yields false.
        foreach (var b in Default) if (b.Kind == kind) { return b.Faces; }
        return false;
    }
    /// <summary>
    /// Built once and exposed as a read-only list. After the name, the columns are W, H, Cost,
    /// Upkeep, PowerKw and Pollution. For example, the train station row is 3 wide by 1 high, costs
    /// 500 and has an upkeep of 10. Only the coal plant has nonzero power and pollution. Only the
    /// plaza has a ShopPull instead of a Pull.
    /// </summary>
    public static IReadOnlyList<BuildingSpec> Default { get; } = new[]
    {
        new BuildingSpec(BuildingKind.CoalPlant,      "Coal power plant", 4, 4, 3000, 60, 10000, 450, Faces: true),
        new BuildingSpec(BuildingKind.Park,           "Park",             1, 1,   50, 2,       0,   0, Range: 6, Pull: 1.0),
        new BuildingSpec(BuildingKind.BrateTor,       "Bratetor",        3, 3, 1000, 20,       0,   0),
        new BuildingSpec(BuildingKind.School,         "School",           3, 3, 2500, 30,       0,   0, Faces: true),
        new BuildingSpec(BuildingKind.Clinic,         "Clinic",           3, 3, 2000, 20,       0,   0, Faces: true),
        new BuildingSpec(BuildingKind.Station,        "Train station",    3, 1,  500, 10,       0,   0, Faces: true),
        new BuildingSpec(BuildingKind.Depot,          "Freight depot",    3, 1,  500, 10,       0,   0, Faces: true),
        new BuildingSpec(BuildingKind.Police,         "Police station",   3, 3, 2000, 20,       0,   0, Faces: true),
        new BuildingSpec(BuildingKind.Fire,           "Fire station",     3, 3, 2000, 20,       0,   0, Faces: true),
        new BuildingSpec(BuildingKind.WaterTower,     "Water tower",      2, 2, 2000, 25,       0,   0),
        new BuildingSpec(BuildingKind.BasketballCourt,"Basketball court", 1, 1,   80,  3,       0,   0, Range: 7, Pull: 1.0),
        new BuildingSpec(BuildingKind.TennisCourts,   "Tennis courts",    2, 2,  250,  8,       0,   0, Range: 8, Pull: 1.0),
        new BuildingSpec(BuildingKind.BaseballField,  "Baseball field",   3, 3,  600, 15,       0,   0, Range: 10, Pull: 1.0),
        new BuildingSpec(BuildingKind.Plaza,          "Plaza",            2, 2,  300,  6,       0,   0, Range: 6, Pull: 0.0, ShopPull: 1.0),
        new BuildingSpec(BuildingKind.SoccerPitch,    "Soccer pitch",     3, 3,  500, 12,       0,   0, Range: 9, Pull: 1.0),
        new BuildingSpec(BuildingKind.FootballField,  "Football field",   3, 3,  800, 18,       0,   0, Range: 10, Pull: 1.0),
        new BuildingSpec(BuildingKind.Skatepark,      "Skatepark",        2, 2,  200,  5,       0,   0, Range: 7, Pull: 1.0),
        new BuildingSpec(BuildingKind.IceRink,        "Ice rink",         3, 3, 1500, 35,       0,   0, Range: 9, Pull: 1.0),
        new BuildingSpec(BuildingKind.Gym,            "Gym",              2, 2,  900, 20,       0,   0, Range: 7, Pull: 1.0),
        new BuildingSpec(BuildingKind.CommunityPool,  "Community pool",   2, 2,  700, 20,       0,   0, Range: 8, Pull: 1.0),
        new BuildingSpec(BuildingKind.SplashPad,      "Splash pad",       1, 1,  120,  4,       0,   0, Range: 6, Pull: 1.0),
        new BuildingSpec(BuildingKind.ParkMedium,     "Medium park",      2, 2,  200,  5,       0,   0, Range: 8, Pull: 1.0),
        new BuildingSpec(BuildingKind.ParkLarge,      "Large park",       3, 3,  500, 12,       0,   0, Range: 10, Pull: 1.0),
        new BuildingSpec(BuildingKind.MayorsHouse,    "Mayor's house",    2, 3,  800, 10,       0,   0, Range: 8, Pull: 1.0),
        new BuildingSpec(BuildingKind.TrailHead,      "Trail head",       1, 2,  150,  3,       0,   0, Range: 5, Pull: 1.0, Faces: true),
    };
}
