using System.Linq;
using System.Text.Json.Serialization;

namespace BrateTor.Sim;

// ============================================================
// ------------------------- ZONING ---------------------------
// ============================================================

/// <summary>
/// Zone a rectangle: fills it with ⟨Zone⟩.
/// </summary>
public sealed record ZoneCmd(
    Rect Rect,
    Zone Zone,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] Density Density = Density.None,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] ZoneAim Aim = ZoneAim.Best) : Command;

/// <summary>
/// Zone a diamond area: fills it with ⟨Zone⟩.
/// </summary>
public sealed record ZoneDiamondCmd(
    Diamond Area,
    Zone Zone,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] Density Density = Density.None,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] ZoneAim Aim = ZoneAim.Best) : Command;

/// <summary>
/// Erase zoning from an area.
/// </summary>
public sealed record DezoneCmd(Rect Rect) : Command;

// ============================================================
// ------------------------ ROAD utils ------------------------
// ============================================================

public sealed record RoadCmd(Tile[] Path) : Command;
/// <summary>
/// Like RoadCmd, each path command keeps its tiles in an array. Record equality and hash codes
/// compare the array reference, so two commands built from separate arrays holding the same tiles
/// are unequal. Changing the array's elements later also changes the command.
/// </summary>
public sealed record StreetCmd(Tile[] Path) : Command;
public sealed record DirtRoadCmd(Tile[] Path) : Command;
public sealed record TrailCmd(Tile[] Path) : Command;
public sealed record WalkwayCmd(Tile[] Path) : Command;
public sealed record PowerLineCmd(Tile[] Path) : Command;
/// <summary>
/// Path has no JsonIgnore condition, so it is always serialized, even when null.
/// </summary>
public sealed record RailCmd(Tile[] Path) : Command;

// ============================================================
// ---------------------- BUILDING/NODES ----------------------
// ============================================================

/// <summary>
/// Place a building of the given kind at a tile, with a facing.
/// </summary>
/// <param name="Look">Index of the look variant to use.</param>
public sealed record PlaceCmd(
    BuildingKind Kind,
    int X,
    int Y,
    Facing Facing = Facing.South,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int Look = 0) : Command;
