namespace BrateTor.Sim;

/// <summary>
/// Generates a region: one shared land, cut into a grid of town maps.
/// </summary>
public static class RegionGen
{
    /// <summary>One seeded land for the whole region - a city-size block for each
    /// town, generated in one piece.</summary>
    public static Map Land(uint seed, Tuning? tuning = null)
    {
        Tuning tune = tuning ?? Tuning.Default;
        // Both counts are at least 1. Size 3 with side 64 makes a 192 × 192 land.
        int size = Math.Max(1, tune.RegionSize);
        int side = Math.Max(1, tune.CitySize);
        var land = new Map(size * side, size * side);
        MapGen.GenerateRegionLand(land, seed, tune, side, size * size);
        return land;
    }

    /// <summary>The region's cities - each seeded from the region's seed, cut from its
    /// block of one shared land, and bordered against its neighbours.</summary>
    public static City[] Generate(uint seed, Tuning? tuning = null)
    {
        Tuning tune = tuning ?? Tuning.Default;
        int size = Math.Max(1, tune.RegionSize);

        int city = Math.Max(1, tune.CitySize);

        Map land = Land(seed, tune);
        var cities = new City[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Each cell's seed is offset by a multiple of its 1-based cell number. Even cell 0
                // differs from the region seed, and no two cells share an offset.
                uint citySeed = seed + (uint)(-1640531527 * ((y * size) + x + 1));
                cities[(y * size) + x] = new City($"Town {x + 1}-{y + 1}", city, city, citySeed, tune);
                // Cell (x, y) takes the block whose top-left tile is (x * city, y * city).
                Cut(land, cities[(y * size) + x].Map, x * city, y * city);
            }
        }

        // Borders come only after every town is cut, because Neighbors reads the other towns'
        // maps.
        foreach ((City found, int index) in cities.Select((c, k) => (c, k)))
        {
            found.Map.Border = Borders.For(found.Map, Neighbors(cities, size, index % size, index / size),
                tune.BorderBand);
        }

        return cities;
    }

    /// <summary>
    /// Whether a map is worth a city - enough of it is land and enough of that land
    /// is flat.
    /// </summary>
    public static bool Playable(Map map, Tuning? tuning = null)
    {
        Tuning tune = tuning ?? Tuning.Default;
        int land = 0;
        int flat = 0;
        for (int y = 0; y < map.Height; y++)
        {
            for (int x = 0; x < map.Width; x++)
            {
                if (map.Terrain[map.Index(x, y)] != (byte)Terrain.Land)
                {
                    continue;
                }

                land++;
                if (Slopes.Of(map, x, y) == TileSlope.Flat)
                {
                    flat++;
                }
            }
        }

        // Flat is measured against land, not against all tiles. With a CityMinLand of 0.5, a
        // 4096-tile map needs 2048 land tiles.
        return land >= tune.CityMinLand * map.TileCount && flat >= tune.CityMinFlat * land;
    }

    /// <summary>
    /// Copies a city's block of the land into its map - the tile layers row by row,
    /// then the elevation corner by corner.
    /// </summary>
    private static void Cut(Map land, Map city, int left, int top)
    {
        Tiles(land.Terrain, city.Terrain);
        Tiles(land.Ground, city.Ground);
        Tiles(land.Resource, city.Resource);
        Tiles(land.Reserve, city.Reserve);
        Tiles(land.ReserveCap, city.ReserveCap);
        Tiles(land.TreeKind, city.TreeKind);
        Tiles(land.TreeCap, city.TreeCap);
        Tiles(land.Trees, city.Trees);

        void Tiles(Layer<byte> from, Layer<byte> to)
        {
            for (int y = 0; y < city.Height; y++)
            {
                // Each row copies city.Width tiles, starting at the block's left edge in land row
                // top + y.
                from.Raw.Slice(land.Index(left, top + y), city.Width).CopyTo(
                    to.Raw.Slice(city.Index(0, y)));
            }

            to.MarkDirty();
        }

        // Elevation has one more corner than tiles each way.
        for (int y = 0; y <= city.Height; y++)
        {
            land.Elevation.Raw.Slice(land.CornerIndex(left, top + y), city.Width + 1).CopyTo(
                city.Elevation.Raw.Slice(city.CornerIndex(0, y)));
        }

        city.Elevation.MarkDirty();
    }

    /// <summary>A grid cell's neighbour towns, null off the grid - south, east, north,
    /// west, the way every consumer indexes the array.</summary>
    public static Map?[] Neighbors(City[] cities, int size, int x, int y)
    {
        // The order is south (y - 1), east, north (y + 1), west. RegionFolder's edge numbers
        // depend on it.
        return
        [
            At(x, y - 1), At(x + 1, y), At(x, y + 1), At(x - 1, y),
        ];

        Map? At(int cx, int cy) =>
            cx < 0 || cy < 0 || cx >= size || cy >= size ? null : cities[(cy * size) + cx].Map;
    }
}
