/*
 * Maps the four painted zones to positions 0 to 3, in the same order as Painted, for arrays sized
 * by Count.
 */
using System;

namespace BrateTor.Sim;

public static class ZoneExtensions
{
    public const int Count = 4;
    public const int TaxCount = 4;

    public static readonly Zone[] Painted = [Zone.Housing, Zone.Retail, Zone.Manufacturing, Zone.Office];

    public static bool IsPainted(this Zone zone) =>
        zone is Zone.Housing or Zone.Retail or Zone.Manufacturing or Zone.Office;

    /// <summary>
    /// Any zone that is not painted throws instead of getting an index.
    /// </summary>
    public static int Index(this Zone zone) => zone switch
    {
        Zone.Housing => 0,
        Zone.Retail => 1,
        Zone.Manufacturing => 2,
        Zone.Office => 3,
        _ => throw new ArgumentOutOfRangeException(nameof(zone), zone, null),
    };
}
