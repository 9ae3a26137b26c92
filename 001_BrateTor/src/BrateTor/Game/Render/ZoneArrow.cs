using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>
/// A tile and the direction its arrow points.
/// </summary>
public readonly record struct ZoneArrow(Tile Tile, Facing Facing);
