using System;
using System.Linq;
using Godot;
using BrateTor.Sim;

namespace BrateTor.Game.UI;

/// <param name="X">Position in the region grid.</param>
/// <param name="Y">Position in the region grid.</param>
/// <param name="Name">City name.</param>
/// <param name="Founded">Whether the town has been founded.</param>
/// <param name="Population">Residents.</param>
/// <param name="Date">Current date.</param>
/// <param name="Playable">Whether the map is playable.</param>
/// <param name="WaterPercent">Share of the tiles that are water, in percent.</param>
/// <param name="Rich">Tiles of concentrated resources.</param>
/// <param name="Highways">Export points that are not roads.</param>
/// <param name="Crossings">Where the roads leave, in region terms.</param>
public sealed record RegionCityInfo(
    int X, int Y, string Name, bool Founded, int Population,
    GameDate Date, bool Playable, int WaterPercent,
    int[] Rich, int Highways, ExportPoint[] Crossings)
{
}

/// <summary>
/// The region, drawn one pixel per tile: every town side by side.
/// </summary>
public sealed class RegionImage
{
    /// <summary>
    /// How strongly a slope lights and shades the ground.
    /// </summary>
    private const float ShadeStrength = 0.5f;

    /// <summary>
    /// How much a level lifts the ground.
    /// </summary>
    private const float LevelTint = 0.025f;

    /// <summary>
    /// Terrain value of a water tile.
    /// </summary>
    private const byte WaterTerrain = 1;

    /// <summary>
    /// Network bit of a road tile.
    /// </summary>
    private const byte RoadBit = 1;

    /// <summary>
    /// Towns to the side.
    /// </summary>
    public required int Size { get; init; }

    /// <summary>
    /// Town pixels to the side.
    /// </summary>
    public required int CitySize { get; init; }

    /// <summary>
    /// Finished picture.
    /// </summary>
    public required Image Picture { get; init; }

    /// <summary>
    /// One entry per town.
    /// </summary>
    public required RegionCityInfo[] Cities { get; init; }

    /// <summary>
    /// Region pixels to the side.
    /// </summary>
    public int Pixels
    {
        get => Size * CitySize;
    }

    /// <summary>
    /// The towns' average share of water, in percent.
    /// </summary>
    public int WaterPercent
    {
        // Max keeps an empty region from dividing by zero, and the result truncates.
        get => Cities.Sum(c => c.WaterPercent) / Math.Max(1, Cities.Length);
    }

    public static RegionImage Build(City[] cities, int size)
    {
        byte[][] tiles = new byte[cities.Length][];
        RegionCityInfo[] infos = new RegionCityInfo[cities.Length];

        for (int c = 0; c < cities.Length; c++)
        {
            (tiles[c], infos[c]) = DrawTown(cities[c], c % size, c / size);
        }

        // Every town is taken as square and as wide as the first one, because one side length lays
        // out all of them. An empty array fails here.
        return Assemble(size, cities[0].Map.Width, tiles, infos);
    }

    /// <summary>
    /// One town as its own picture, and the facts it is shown beside.
    /// </summary>
    /// <param name="city">What to draw.</param>
    /// <param name="cx">Where it sits in the region grid.</param>
    /// <param name="cy">Where it sits in the region grid.</param>
    /// <returns>
    /// The town's pixels and its facts.
    /// </returns>
    public static (byte[] Terrain, RegionCityInfo Info) DrawTown(City city, int cx, int cy)
    {
        Map map = city.Map;
        byte[] pixels = TownPixels(map);
        int water = 0;

        for (int i = 0; i < map.TileCount; i++)
        {
            if (map.Terrain[i] == WaterTerrain)
            {
                water++;
            }
        }

        // Only road exports become crossings; every other export point is counted as a highway.
        ExportPoint[] highways = map.ExportPoints.Where(p => p.Kind == ExportKind.Highway).ToArray();

        RegionCityInfo info = new(
            cx, cy, city.Name, city.Founded, city.Census.Population, city.Date, RegionGen.Playable(map, city.Tuning),
            100 * water / map.TileCount, MapGen.RichTiles(map),
            map.ExportPoints.Count - highways.Length, highways);

        return (pixels, info);
    }

    /// <summary>
    /// One town's tiles, one colour each.
    /// </summary>
    /// <param name="map">What to draw.</param>
    /// <returns>Three bytes a tile, width a row.</returns>
    public static byte[] TownPixels(Map map)
    {
        byte[] pixels = new byte[map.TileCount * 3];

        for (int y = 0; y < map.Height; y++)
        {
            for (int x = 0; x < map.Width; x++)
            {
                int i = map.Index(x, y);
                byte[] c = ColorOf(map, i);
                float shade = Shade(map, x, y);
                // Bytes go at the tile's own index, so the layout follows map.Index.
                int p = i * 3;

                // A shade above 1 can push a channel past 255, as in 205 * 1.525 = 312, so the
                // value is clamped before the cast.
                pixels[p] = (byte)Math.Clamp(c[0] * shade, 0, 255);
                pixels[p + 1] = (byte)Math.Clamp(c[1] * shade, 0, 255);
                pixels[p + 2] = (byte)Math.Clamp(c[2] * shade, 0, 255);
            }
        }

        return pixels;
    }

    /// <summary>
    /// Tiles, laid out as the region.
    /// </summary>
    /// <param name="size">Towns a side.</param>
    /// <param name="side">Tiles a town's side.</param>
    /// <param name="tiles">One per town, in region order.</param>
    /// <param name="infos">One per town, in the same order.</param>
    /// <returns>The picture, with its mipmaps.</returns>
    public static RegionImage Assemble(int size, int side, byte[][] tiles, RegionCityInfo[] infos)
    {
        int pixels = size * side;
        byte[] rgb = new byte[pixels * pixels * 3];

        for (int cy = 0; cy < size; cy++)
        {
            for (int cx = 0; cx < size; cx++)
            {
                // Towns are taken row by row: index cy*size+cx matches the c % size, c / size
                // placement in Build, so tiles needs size*size entries.
                byte[] town = tiles[(cy * size) + cx];

                for (int row = 0; row < side; row++)
                {
                    // Row of one town lands at region row cy*side+row, column cx*side, three bytes
                    // a pixel. With side 64 and size 2, row 3 of the town at cx 1, cy 0 starts at
                    // ((0*64+3)*128+64)*3 = 1344. Each town's array must hold exactly side*side*3
                    // bytes.
                    Buffer.BlockCopy(
                        town, row * side * 3,
                        rgb, (((cy * side) + row) * pixels + (cx * side)) * 3,
                        side * 3);
                }
            }
        }

        // Rgb8 needs exactly pixels*pixels*3 bytes, which rgb was sized to hold.
        Image picture = Image.CreateFromData(pixels, pixels, false, Image.Format.Rgb8, rgb);
        picture.GenerateMipmaps();

        return new RegionImage { Size = size, CitySize = side, Picture = picture, Cities = infos };
    }

    /// <summary>
    /// How strongly one tile is lit and shaded, from the heights at its corners.
    /// </summary>
    /// <param name="map">Where the terraces are.</param>
    /// <param name="x">Tile column.</param>
    /// <param name="y">Tile row.</param>
    /// <returns>
    /// A multiplier: 1 on flat ground at level zero, raised or lowered by the slope and raised by the level.
    /// </returns>
    private static float Shade(Map map, int x, int y)
    {
        (byte nw, byte ne, byte sw, byte se) = Slopes.CornerLevels(map, x, y);

        // Half the east-minus-west and south-minus-north height differences. With nw 0, ne 2, sw
        // 0, se 2: ex 2, ey 0, lit clamps to 1, and the shade is 1 + 0.5 + 0.025*1 = 1.525.
        float ex = ((ne + se) - (nw + sw)) * 0.5f;
        float ey = ((sw + se) - (nw + ne)) * 0.5f;
        // Slopes rising to the south-east brighten and those rising to the north-west darken. The
        // clamp keeps the slope part between 0.5 and 1.5, and the level part is never negative.
        float lit = Math.Clamp((ex + ey) * 0.5f, -1f, 1f);

        return 1f
            + (ShadeStrength * lit)
            + (LevelTint * (nw + ne + sw + se) / 4f);
    }

    private static readonly byte[] WaterColor = [ 41, 87, 140 ];
    private static readonly byte[] LandColor = [ 92, 133, 69 ];
    private static readonly byte[] SandColor = [ 219, 199, 143 ];
    private static readonly byte[] MeadowColor = [ 84, 138, 62 ];
    private static readonly byte[] DryGrassColor = [ 135, 135, 86 ];
    private static readonly byte[] RockColor = [ 135, 130, 120 ];
    private static readonly byte[] DesertColor = [ 205, 170, 115 ];
    private static readonly byte[] MesaColor = [ 165, 95, 65 ];
    private static readonly byte[] ForestColor = [ 46, 92, 48 ];
    private static readonly byte[] FertileColor = [ 150, 155, 78 ];
    private static readonly byte[] DepositsColor = [ 128, 104, 92 ];
    private static readonly byte[] RoadColor = [ 205, 205, 200 ];
    private static readonly byte[] HousingColor = [ 120, 205, 110 ];
    private static readonly byte[] RetailColor = [ 95, 150, 230 ];
    private static readonly byte[] ManufacturingColor = [ 225, 195, 85 ];
    private static readonly byte[] OfficeColor = [ 165, 120, 225 ];

    /// <summary>
    /// One tile's colour: its road, its zone, water, or what the ground shows.
    /// </summary>
    /// <param name="map">The town.</param>
    /// <param name="i">Tile.</param>
    /// <returns>RGB.</returns>
    private static byte[] ColorOf(Map map, int i)
    {
        // Roads win over zones and zones over water, so a road on a zoned tile shows as road.
        if ((map.Network[i] & RoadBit) != 0)
        {
            return RoadColor;
        }

        Zone zone = (Zone)map.Zone[i];

        return zone switch
        {
            Zone.Housing => HousingColor,
            Zone.Retail => RetailColor,
            Zone.Manufacturing => ManufacturingColor,
            Zone.Office => OfficeColor,
            _ => map.Terrain[i] == WaterTerrain ? WaterColor : ResourceColor(map, i),
        };
    }

    /// <summary>
    /// A land tile without road or zone: the resource shown there, and otherwise the colour of its ground.
    /// </summary>
    /// <param name="map">The town.</param>
    /// <param name="i">Tile.</param>
    /// <returns>RGB.</returns>
    private static byte[] ResourceColor(Map map, int i)
    {
        return Resources.Shown(map, i) switch
        {
            BrateTor.Sim.Resource.Forest => ForestColor,
            BrateTor.Sim.Resource.Fertile => FertileColor,
            BrateTor.Sim.Resource.Deposits => DepositsColor,
            _ => (Ground)map.Ground[i] switch
            {
                Ground.Sand => SandColor,
                Ground.Meadow => MeadowColor,
                Ground.DryGrass => DryGrassColor,
                Ground.Rock => RockColor,
                Ground.Desert => DesertColor,
                Ground.Mesa => MesaColor,
                _ => LandColor,
            },
        };
    }
}
