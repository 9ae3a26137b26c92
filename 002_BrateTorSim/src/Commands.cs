/*
 * Defines the commands a player or the dev panel can issue, as immutable records under one
 * abstract Command base. System.Text.Json serializes them polymorphically: each concrete record is
 * registered on Command with a discriminator string, so a replay reads each command back as its
 * own type. A new command needs its own JsonDerivedType entry on Command. DevCommand only groups
 * the dev-panel records and has no discriminator of its own.
 */
using System.Text.Json.Serialization;

namespace BrateTor.Sim;

/// <summary>
/// One change the player asks of the town. Replays store commands by their concrete type: the
/// "$type" name is written first, and a reader needs it first.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(ZoneCmd), "zone")]
[JsonDerivedType(typeof(ZoneDiamondCmd), "zoneDiamond")]
[JsonDerivedType(typeof(DezoneCmd), "dezone")]
[JsonDerivedType(typeof(RoadCmd), "road")]
[JsonDerivedType(typeof(StreetCmd), "street")]
[JsonDerivedType(typeof(DirtRoadCmd), "dirtRoad")]
[JsonDerivedType(typeof(TrailCmd), "trail")]
[JsonDerivedType(typeof(WalkwayCmd), "walkway")]
[JsonDerivedType(typeof(PowerLineCmd), "powerLine")]
[JsonDerivedType(typeof(RailCmd), "rail")]
[JsonDerivedType(typeof(PlaceCmd), "place")]
[JsonDerivedType(typeof(PlaceSiteCmd), "placeSite")]
[JsonDerivedType(typeof(SiteZoneCmd), "siteZone")]
[JsonDerivedType(typeof(BulldozeCmd), "bulldoze")]
[JsonDerivedType(typeof(SetTaxRateCmd), "setTaxRate")]
[JsonDerivedType(typeof(NameCityCmd), "nameCity")]
[JsonDerivedType(typeof(ReadMailCmd), "readMail")]
[JsonDerivedType(typeof(TutorialMailCmd), "tutorialMail")]
[JsonDerivedType(typeof(DevSendMailCmd), "devSendMail")]
[JsonDerivedType(typeof(DevSendNewsCmd), "devSendNews")]
[JsonDerivedType(typeof(DevStartFireCmd), "devStartFire")]
[JsonDerivedType(typeof(DevStopFiresCmd), "devStopFires")]
[JsonDerivedType(typeof(OpenCrossingCmd), "openCrossing")]
[JsonDerivedType(typeof(CloseCrossingCmd), "closeCrossing")]
[JsonDerivedType(typeof(TerraformCmd), "terraform")]
[JsonDerivedType(typeof(PlantTreesCmd), "plantTrees")]
[JsonDerivedType(typeof(ClearTreesCmd), "clearTrees")]
public abstract record Command;

// --- Site placement and zoning ---------------------------------------------

public sealed record PlaceSiteCmd(
    SiteKind Kind, int X, int Y, Facing Facing = Facing.South) : Command;
/// <summary>
/// Join is left out of the JSON when it is null, so a replay entry with no "Join" property reads
/// back with the null default.
/// </summary>
public sealed record SiteZoneCmd(
    Rect Rect, Tile Start, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Tile? Join = null) : Command;

// --- Player tools ------------------------------------------------------------

public sealed record BulldozeCmd(Rect Rect) : Command;

// --- Budget UI (tax rates) -----------------------------------------------------
public sealed record SetTaxRateCmd(Zone Zone, int Rate) : Command;

public sealed record NameCityCmd(string Name) : Command;
public sealed record ReadMailCmd(string Id) : Command;
public sealed record TutorialMailCmd(string Id) : Command;

// --- Dev panel -----------------------------------------------------------------
public abstract record DevCommand : Command;
/// <summary>
/// Carries the same single Id as ReadMailCmd, so only its discriminator tells the two apart in a
/// replay.
/// </summary>
public sealed record DevSendMailCmd(string Id) : DevCommand;
/// <summary>
/// Record equality compares Values by array reference, so two commands holding equal numbers in
/// separate arrays are not equal.
/// </summary>
public sealed record DevSendNewsCmd(NewsKind Kind, long[] Values) : DevCommand;
public sealed record DevStartFireCmd(int X, int Y) : DevCommand;
/// <summary>
/// With no parameters, this serializes as just its discriminator, {"$type":"devStopFires"}.
/// </summary>
public sealed record DevStopFiresCmd : DevCommand;
