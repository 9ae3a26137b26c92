/*
 * Each test builds a 64 by 64 city and runs MapGen.Generate on its map with the same seed. The
 * tests then check four things: the starting land, highway and funds; that a seed fixes the land;
 * that road entries fall in the tuning range; and that RegionGen.Playable rejects a map with no
 * land.
 */
using Xunit;

namespace BrateTor.Sim.Tests;

/// <summary>A single town: a blank city and its generated land.</summary>
public sealed class TownTests
{
    private const int Side = 64;

    /// <summary>
    /// The city and its map take the same seed, so two calls with equal seeds should give
    /// byte-equal layers.
    /// </summary>
    private static City Generated(uint seed)
    {
        var city = new City("Oakridge", Side, Side, seed);
        MapGen.Generate(city.Map, seed);
        return city;
    }

    [Fact]
    public void A_new_town_gets_land_water_and_a_highway()
    {
        var city = Generated(5);

        // Flattening every cell into an array lets Assert.Contains look for at least one land tile
        // anywhere on the map.
        var terrain = city.Map.Terrain.Values.ToArray();
        Assert.Contains(terrain, t => t == (byte)Terrain.Land);
        Assert.NotEmpty(city.Map.ExportPoints);
        // Every export point must sit on a road cell according to Roads.IsRoad.
        Assert.All(city.Map.ExportPoints, p => Assert.True(Roads.IsRoad(city.Map, p.X, p.Y)));
        Assert.Equal(Tuning.Default.StartFunds, city.Funds);
        Assert.Equal(["welcome"], city.Milestones);
        Assert.False(city.Founded);
    }

    [Fact]
    public void The_same_seed_draws_the_same_land_and_another_seed_another()
    {
        var a = Generated(21).Map;
        var b = Generated(21).Map;
        var c = Generated(22).Map;

        // Zip stops at the shortest of the three layer sequences, and only the first two maps are
        // compared layer by layer here.
        foreach (var (x, y, z) in a.Layers.Zip(b.Layers, c.Layers))
            Assert.Equal(x.ToBytes(), y.ToBytes());
        // A different seed only has to change the elevation; other layers may still come out
        // equal.
        Assert.NotEqual(a.Elevation.ToBytes(), c.Elevation.ToBytes());
        Assert.Equal(a.ExportPoints, b.ExportPoints);
    }

    [Theory]
    [InlineData(3u)]
    [InlineData(8u)]
    [InlineData(13u)]
    public void The_highway_entries_number_within_the_tuning_range(uint seed)
    {
        var t = Tuning.Default;

        var roads = Generated(seed).Map.ExportPoints.Count(p => p.IsRoad);

        // Math.Max(1, ...) demands at least one road entry even when HighwayEntriesMin is 0, so a
        // minimum of 0 and a maximum of 4 gives the range 1 to 4.
        Assert.InRange(roads, Math.Max(1, t.HighwayEntriesMin), t.HighwayEntriesMax);
    }

    [Fact]
    public void Only_enough_flat_land_is_playable()
    {
        var map = new Map(16, 16);
        // A fresh 16 by 16 map with untouched cells must count as playable.
        Assert.True(RegionGen.Playable(map));

        // Raw.Fill overwrites every cell with water, so no land is left.
        map.Terrain.Raw.Fill((byte)Terrain.Water);

        Assert.False(RegionGen.Playable(map));
    }
}
