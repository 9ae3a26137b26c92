using System;

namespace BrateTor.Sim;

/// <summary>
/// One end of a router leg: the public lot or station that serves it, and the tile
/// the trip enters or leaves at. Building marks a station.
/// </summary>
public readonly record struct LegEnd(ushort Id, int At, bool Building = false)
{
    /// <summary>
    /// Lot and Station differ only in Building. None uses id 0 and tile -1.
    /// </summary>
    public static LegEnd Lot(ushort id, int at) => new(id, at);
    public static LegEnd Station(ushort id, int at) => new(id, at, true);

    /// <summary>
    /// No lot or station, and no tile.
    /// </summary>
    public static readonly LegEnd None = new(0, -1);
}

/// <summary>
/// One leg of a journey: its kind, mode, count and tile list. From and To record where
/// the leg's endpoints are: the public lot or station that serves each end, and the tile
/// the trip enters or leaves at.
/// </summary>
public sealed record RouteLeg(RouteKind Kind,
                              RouteMode Mode,
                              int Count,
                              int[] Tiles,
                              LegEnd From,
                              LegEnd To);

/// <summary>
/// A journey's shape, keyed by its pool id. Size counts the cars on it. Train is null
/// when the trip has no train legs. OnRoad tells whether a tile lies on the trip's
/// route or among its train legs' egress tiles.
/// </summary>
public sealed record RouteGroup(int Id,
                                ushort Home,
                                int HomeAt,
                                ushort Job,
                                int JobAt,
                                bool AtPlant,
                                int Size,
                                int Cost,
                                int[] Route,
                                TripMode Mode = TripMode.Car,
                                TrainLegs? Train = null)
{
    /// <summary>
    /// Route is scanned tile by tile. When Train is null, only Route is checked.
    /// </summary>
    public bool OnRoad(int tile) => Route.Contains(tile) || (Train?.Egress.Contains(tile) ?? false);
}
