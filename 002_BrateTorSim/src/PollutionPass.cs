/*
 * Builds a per-tile pollution map. Each tile is seeded from its zone and built level, or from its
 * claimed sector, and polluting buildings add their value over their footprints. The field is then
 * box-blurred a set number of times, with water zeroed and tree tiles damped after each pass, and
 * is stored in map.Pollution clamped to 0–255.
 */
namespace BrateTor.Sim;

public static class PollutionPass
{
    public static void Run(Map map, BuildingTable buildings, Tuning tuning)
    {
        var n = map.TileCount;
        var field = new int[n];
        for (var i = 0; i < n; i++)
        {
            var zone = (Zone)map.Zone[i];
            if (map.Claim[i] != 0 && map.Sector[i] != 0)
            {
                field[i] = tuning.SitePollution[Sectors.Index((Sector)map.Sector[i])];
            }
            // A zoned, occupied tile overwrites any sector value set just above, while None, Site
            // and vacant tiles keep that value or zero.
            if (zone is Zone.None or Zone.Site || map.Vacant[i] != 0) continue;
            field[i] = tuning.ZonePollution[zone.Index()][map.Built[i]];
        }
        foreach (var b in buildings.All)
        {
            var spec = tuning.SpecFor(b.Kind);
            if (spec is not { Pollution: > 0 }) continue;
            for (var y = b.Y; y < b.Y + b.H; y++)
                for (var x = b.X; x < b.X + b.W; x++)
                    field[map.Index(x, y)] += spec.Pollution;
        }
        // Water is zeroed before the first blur so it never feeds pollution into its neighbours.
        AbsorbWater(map, field);
        var spread = new int[n];
        for (var pass = 0; pass < tuning.PollutionPasses; pass++)
        {
            Blur(map, field, spread);
            (field, spread) = (spread, field);
            AbsorbWater(map, field);
            AbsorbTrees(map, field, tuning.TreeAbsorb);
        }
        for (var i = 0; i < n; i++) map.Pollution[i] = (byte)Math.Clamp(field[i], 0, 255);
    }
    private static void Blur(Map map, int[] src, int[] dst)
    {
        for (var y = 0; y < map.Height; y++)
            for (var x = 0; x < map.Width; x++)
            {
                var sum = 0;
                var count = 0;
                for (var dy = -1; dy <= 1; dy++)
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var nx = x + dx;
                        var ny = y + dy;
                        if (!map.InBounds(nx, ny)) continue;
                        sum += src[map.Index(nx, ny)];
                        count++;
                    }
                // Tiles at the edge average fewer cells: 4 at a corner, 6 on a side and 9 inside.
                // A lone interior 90 gives each of its nine cells 90 / 9 = 10, truncated.
                dst[map.Index(x, y)] = sum / count;
            }
    }
    private static void AbsorbTrees(Map map, int[] field, double absorb)
    {
        if (absorb <= 0) return;
        for (var i = 0; i < field.Length; i++)
            if (map.Trees[i] != 0 && field[i] > 0)
                field[i] = (int)(field[i] * (1 - Math.Min(1, absorb) * map.Trees[i] / 255.0));
    }
    private static void AbsorbWater(Map map, int[] field)
    {
        for (var i = 0; i < field.Length; i++)
            if (map.Terrain[i] == (byte)Terrain.Water) field[i] = 0;
    }
}
