namespace BrateTor.Sim;

/// <summary>
/// Fills the land-value layer: how desirable each plot's spot is before the people on it
/// change it. Who lives somewhere - rents, crime, education - is a different map.
/// </summary>
public static class LandValuePass
{
    /// <summary>Writes <see cref="Map.LandValue"/>.</summary>
    public static void Run(Map map, BuildingTable buildings, Tuning tuning)
    {
        // May cross zones and irregular shapes: the water that counts is the bank a person stands
        // on however the plot along it is drawn.
        int[] toWater = DistanceField.Compute(map, i => map.Terrain[i] == Map.Water, tuning.LvWaterRange);
        // Parks come back already combined with trails, so trails never get a term of their own
        // below.
        double[] park = Neighborhood.Parks(map, buildings, tuning);
        double[] trees = Neighborhood.TreeCover(map, tuning.TreeRange);

        for (int y = 0; y < map.Height; y++)
        {
            for (int x = 0; x < map.Width; x++)
            {
                int i = map.Index(x, y);
                // Water tiles always read 0, whatever the other terms would give.
                if (map.Terrain[i] == Map.Water)
                {
                    map.LandValue[i] = 0;
                    continue;
                }

                // Water counts all or nothing: any tile within LvWaterRange gets the full LvWater
                // bonus, with no falloff.
                double water = toWater[i] <= tuning.LvWaterRange ? 1 : 0;
                double p = park[i];
                double value = tuning.LvBase
                    + tuning.LvWater * water
                    + tuning.LvPark * p
                    + tuning.LvTrees * trees[i]
                    + tuning.LvCenter * Centrality(map, x, y)
                    - tuning.LvPollution * map.Pollution[i] / 255.0;
                // Clamping first keeps the value non-negative, so adding 0.5 and truncating rounds
                // to nearest. For example, 127.6 becomes 128.
                map.LandValue[i] = (byte)(Math.Clamp(value, 0, 255) + 0.5);
            }
        }
    }

    /// <summary>1 at the middle of the map, falling straight to 0 at its edges.</summary>
    public static double Centrality(Map map, int x, int y)
    {
        double cx = (map.Width - 1) / 2.0;
        double cy = (map.Height - 1) / 2.0;
        // A one-tile-wide map has cx of 0, and the guard keeps that from dividing by zero.
        double dx = cx == 0 ? 0 : Math.Abs(x - cx) / cx;
        double dy = cy == 0 ? 0 : Math.Abs(y - cy) / cy;
        // The larger axis wins, so equal-value lines are squares. With width 11, cx is 5: x=5
        // gives 1, x=0 gives 0, and x=2 gives 0.4 if y is central.
        return 1 - Math.Max(dx, dy);
    }
}
