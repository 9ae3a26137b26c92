using System.Text.Json.Serialization;

namespace BrateTor.Sim;

// --- Site placement and zoning ---------------------------------------------

public sealed record PlaceSiteCmd(
    SiteKind Kind, int X, int Y, Facing Facing = Facing.South) : Command;
/// <summary>
/// Join is left out of the serialized JSON when null, and a missing Join reads back as null through
/// the parameter default.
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
public sealed record DevSendMailCmd(string Id) : DevCommand;
/// <summary>
/// Record equality compares the Values array by reference, so two commands holding identical
/// numbers are not equal.
/// </summary>
public sealed record DevSendNewsCmd(NewsKind Kind, long[] Values) : DevCommand;
public sealed record DevStartFireCmd(int X, int Y) : DevCommand;
public sealed record DevStopFiresCmd : DevCommand;
