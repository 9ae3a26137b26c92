/*
 * Moves tree data between map arrays. Adopt turns reserve tiles into trees and picks each one's
 * species, Grow raises tree counts toward each tile's cap once per call, and the tile checks
 * report whether a plant or clear applies before Plant or Clear writes it. TreeKind 0 marks a bare
 * tile.
 */
namespace BrateTor.Sim;

/// <summary>Tree cover on the map: adopting the generator's forest reserve, growing, planting and clearing.</summary>
public static class Forest
{
    public static void Clear(Map map, int i)
    {
        if (map.TreeKind[i] == 0) return;
        map.TreeKind[i] = 0;
        map.TreeCap[i] = 0;
        map.Trees[i] = 0;
    }

    /// <summary>Turns every forest resource tile into standing trees, moving its reserve over and picking
    /// a wild species from height and nearness to water.</summary>
    public static void Adopt(Map map, Tuning t)
    {
        // Indices are collected so that species are picked only after every cap is copied, since
        // WildSpecies reads TreeCap. The distance field is then built once, and only when
        // something was adopted.
        var adopted = new List<int>();
        for (int i = 0; i < map.TileCount; i++)
        {
            if (map.Resource[i] != 3) continue;
            adopted.Add(i);
            map.TreeCap[i] = map.ReserveCap[i];
            map.Trees[i] = map.Reserve[i];
            map.Resource[i] = map.Reserve[i] = map.ReserveCap[i] = 0;
        }
        if (adopted.Count == 0) return;

        // A negative range is clamped to zero. Tiles the field leaves at int.MaxValue count as not
        // near water.
        int[] water = DistanceField.Compute(map, i => map.Terrain[i] == 1, Math.Max(0, t.TreeWaterRange));
        foreach (int i in adopted)
            map.TreeKind[i] = (byte)WildSpecies(map, i, water[i] != int.MaxValue, t);
    }

    public static Species WildSpecies(Map map, int i, bool nearWater, Tuning t)
    {
        var (a, b, c, d) = Slopes.CornerLevels(map, i % map.Width, i / map.Width);
        // The checks run in order, so height wins over water and cap. Corners 3, 4, 4, 5 with a
        // pine level of 4 have a minimum of 3 and fall through to the water test.
        if (Math.Min(Math.Min(a, b), Math.Min(c, d)) >= t.TreePineLevel) return Species.Pine;
        if (nearWater) return Species.Poplar;
        if (map.TreeCap[i] < t.TreeBirchCap) return Species.Birch;
        return Species.Mixed;
    }

    public static void Grow(Map map, Tuning t)
    {
        int regrow = Math.Max(0, t.ForestRegrow);
        for (int i = 0; i < map.TileCount; i++)
        {
            if (map.TreeKind[i] == 0 || map.Trees[i] >= map.TreeCap[i]) continue;
            // Claimed tiles regrow by the fixed ForestRegrow, which may be zero. Other tiles gain
            // a share of their cap but at least 1: with TreeGrow 0.05, a cap of 60 gains 3, and a
            // cap of 10 rounds 0.5 to 0 and so gains 1.
            int step = map.Claim[i] != 0
                ? regrow
                : Math.Max(1, (int)Math.Round(t.TreeGrow * map.TreeCap[i]));
            map.Trees[i] = (byte)Math.Min(map.Trees[i] + step, (int)map.TreeCap[i]);
        }
    }

    public static byte CapOf(TreeDensity density, Tuning t) =>
        (byte)Math.Clamp(t.TreeDensityCap[(byte)density], 1, 255);

    public static TileCheck PlantTile(Map map, int i, Species species, byte cap)
    {
        bool open = map.Terrain[i] == 0 && (map.Network[i] & ~2) == 0 && map.Rail[i] == 0
                    && !Paths.IsWalkway(map, i) && map.Building[i] == 0 && map.Lot[i] == 0
                    && map.Claim[i] == 0 && map.SiteZone[i] == 0;
        // Network bits other than 2 block planting, as do rubble and any structure, lot, claim or
        // site zone.
        if (!open || map.Rubble[i] != 0) return TileCheck.Blocked;

        bool grows = (Ground)map.Ground[i] switch
        {
            Ground.Rock or Ground.Mesa => false,
            Ground.Sand or Ground.Desert => species == Species.Palm,
            _ => true,
        };
        if (!grows) return TileCheck.Blocked;
        // Skip means the tile already holds this species at this cap.
        return map.TreeKind[i] == (byte)species && map.TreeCap[i] == cap ? TileCheck.Skip : TileCheck.Ok;
    }

    public static TileCheck ClearTile(Map map, int i) =>
        map.Claim[i] != 0 ? TileCheck.Blocked
        : map.TreeKind[i] == 0 ? TileCheck.Skip
        : TileCheck.Ok;

    public static void Plant(Map map, int i, Species species, byte cap)
    {
        // A bare tile starts from zero trees. An existing stand keeps its count cut down to the
        // new cap, so 80 trees under a cap of 50 become 50.
        if (map.TreeKind[i] == 0) map.Trees[i] = 0;
        map.TreeKind[i] = (byte)species;
        map.TreeCap[i] = cap;
        map.Trees[i] = Math.Min(map.Trees[i], cap);
    }
}
