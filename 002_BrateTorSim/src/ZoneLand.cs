namespace BrateTor.Sim;

public static class ZoneLand
{
    /// <summary>
    /// The painted zones, in the order of <see cref="ZoneExtensions.Painted"/>.
    /// </summary>
    public static readonly Zone[] Zones = ZoneExtensions.Painted;

    /// <summary>Painted tiles per zone, and how many of them are unbuilt and front the road.</summary>
    public static (int Count, int Frontage)[] Count(Map map)
    {
        var tally = new (int, int)[Zones.Length];
        for (int i = 0; i < map.TileCount; i++)
        {
            // Zones not painted give -1 and are skipped. Tally slots follow the order of Zones.
            int z = Array.IndexOf(Zones, (Zone)map.Zone[i]);
            if (z < 0) continue;
            tally[z].Item1++;
            // Frontage counts tiles with no lot or a vacant lot that also have road access.
            if ((map.Lot[i] == 0 || map.Vacant[i] != 0) && map.RoadAccess[i] != 0)
                tally[z].Item2++;
        }
        return tally;
    }
}
