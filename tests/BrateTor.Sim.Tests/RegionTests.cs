/*
 * Tests region generation and the region folder. A fixed seed and a 2-by-2 region of 40-tile towns
 * are generated, written with RegionFolder.Create, and read back two ways: as the manifest through
 * RegionFolder.Read, and town by town through Save.ReadFile on CityPath. Each test gets its own
 * temporary parent folder, made with the instance and deleted in Dispose, so Folder never exists
 * until a test creates it. The upgrade test rewrites the written manifest by hand into format 1
 * before calling RegionFolder.Upgrade. The refusal tests write raw manifest JSON and expect Read
 * to reject it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace BrateTor.Sim.Tests;

/// <summary>Region generation, the region folder, and its upgrade.</summary>
public sealed class RegionTests : IDisposable
{
    private const uint Seed = 11;
    private const int Side = 40;

    /// <summary>
    /// Size 2 gives a 2 by 2 region, so Generate yields four towns numbered row by row; index 3 is
    /// the town at column 1, row 1.
    /// </summary>
    private static readonly RegionSettings Settings = new(Size: 2);

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh temp folder, and
    /// Dispose removes it with everything written under it.
    /// </summary>
    private readonly string _parent = Directory.CreateTempSubdirectory("region-").FullName;

    public void Dispose() => Directory.Delete(_parent, recursive: true);

    /// <summary>
    /// The region settings are applied over a default tuning whose CitySize is Side, so each town
    /// is 40 by 40 tiles and the manifest must record 40.
    /// </summary>
    private static Tuning Small => Settings.Apply(Tuning.Default with { CitySize = Side });

    private string Folder => Path.Combine(_parent, "North");

    [Fact]
    public void A_generated_region_is_written_and_read_back()
    {
        var cities = RegionGen.Generate(Seed, Small);

        var written = RegionFolder.Create(Folder, "North", Seed, Settings, cities);

        // Create returns the manifest it wrote, so equality with Read shows the whole manifest
        // survives the round trip.
        Assert.Equal(written, RegionFolder.Read(Folder));
        Assert.Equal(Side, written.CitySize);
        // Town files are addressed by column and row: cities[3] is row 1 × 2 + column 1, so it is
        // compared with the file at (1, 1).
        var back = Save.ReadFile(RegionFolder.CityPath(Folder, 1, 1));
        Assert.Equal(cities[3].Map.Terrain.Values.ToArray(), back.Map.Terrain.Values.ToArray());
        Assert.Equal(cities[3].Map.Elevation.Values.ToArray(), back.Map.Elevation.Values.ToArray());
    }

    [Fact]
    public void An_older_region_is_upgraded_keeping_only_crossings_to_founded_towns()
    {
        var cities = RegionGen.Generate(Seed, Small);
        // Town (0, 0) opens one crossing towards (1, 0), which is founded, and one towards (0, 1),
        // which is not; then it is left unfounded itself.
        var home = cities[0];
        var east = OpenOn(home, Borders.East);
        var south = OpenOn(home, Borders.South);
        home.Founded = false;
        cities[1].Founded = true;
        // Create always writes the current format; the lines below turn the manifest back into a
        // format-1 one by hand.
        RegionFolder.Create(Folder, "North", Seed, Settings, cities);
        // Format 1 still named the deposit factor "coal".
        var manifest = Path.Combine(Folder, RegionFolder.FileName);
        var doc = JsonNode.Parse(File.ReadAllText(manifest))!.AsObject();
        doc["format"] = 1;
        var settings = doc["settings"]!.AsObject();
        settings.Remove("deposits");
        // The deposit factor is moved back under the "coal" key with the value 2.0, which the
        // upgrade must carry into Settings.Deposits.
        settings["coal"] = 2.0;
        File.WriteAllText(manifest, doc.ToJsonString());

        // Upgrade rewrites the folder in place: the manifest is brought to the current format, and
        // crossings towards unfounded towns are dropped.
        RegionFolder.Upgrade(Folder);

        var info = RegionFolder.Read(Folder);
        Assert.Equal(RegionFolder.Format, info.Format);
        Assert.Equal(2.0, info.Settings.Deposits);
        // Town (0, 0)'s own file keeps the east crossing, whose neighbour (1, 0) is founded, and
        // loses the south one, towards unfounded (0, 1).
        var kept = Save.ReadFile(RegionFolder.CityPath(Folder, 0, 0)).Map.ExportPoints;
        Assert.Contains(kept, p => p.X == east.X && p.Y == east.Y);
        Assert.DoesNotContain(kept, p => p.X == south.X && p.Y == south.Y);
        // The region's crossings file must hold a single entry, built from 0, 0, 1 and the east
        // tile's Y; the south crossing leaves no entry.
        var crossings = JsonSerializer.Deserialize<List<BorderCrossing>>(
            File.ReadAllText(Path.Combine(Folder, RegionFolder.CrossingsName)), SimJson.Options)!;
        Assert.Equal([new BorderCrossing(0, 0, 1, east.Y)], crossings);
    }

    /// <summary>Opens a road crossing at the first gate of the edge that will take one.</summary>
    private static Tile OpenOn(City city, int edge)
    {
        var map = city.Map;
        // The first spot that Borders.CanOpen allows is taken, so the test doesn't depend on which
        // spots the seed left open; First throws if the edge has none.
        var at = map.Border!.Edges[edge].Spots.First(s => Borders.CanOpen(map, edge, s, city.Tuning));
        var tile = Borders.EdgeTile(map, edge, at);
        // The crossing is opened with a command, as a player would open it, and the test fails
        // here if the city refuses it.
        Assert.IsType<CommandAccepted>(city.Apply(new OpenCrossingCmd(tile.X, tile.Y)));
        return tile;
    }

    [Fact]
    public void Each_town_is_its_block_of_one_land_bordered_by_its_neighbours()
    {
        // Land is the whole region as one map, and each town is cut from it.
        var land = RegionGen.Land(Seed, Small);

        var cities = RegionGen.Generate(Seed, Small);

        Assert.Equal(4, cities.Length);
        var town = cities[1].Map; // column 1, row 0
        for (int y = 0; y < Side; y++)
            for (int x = 0; x < Side; x++)
                Assert.Equal(land.Terrain[land.Index(Side + x, y)], town.Terrain[town.Index(x, y)]);
        // Elevation is indexed by corners, which run up to Side on each axis, so the town's corner
        // (0, 40) is the same point as land corner (40, 40).
        Assert.Equal(land.Elevation[land.CornerIndex(Side, Side)], town.Elevation[town.CornerIndex(0, Side)]);
        // Row 0, column 1: no town at y - 1 or x + 1; towns at y + 1 and x - 1.
        Assert.Equal([false, false, true, true], town.Border!.Edges.Select(e => e.Neighbor));
    }

    [Theory]
    [InlineData(0.0, 2, 0, 0)]
    [InlineData(1.0, 2, 2, 2)]
    public void Region_settings_pin_coasts_and_water_zero_removes_them(double water, int coasts, int min, int max)
    {
        var t = new RegionSettings(Size: 3, Water: water, Coasts: coasts).Apply();

        Assert.Equal(3, t.RegionSize);
        // With water 0 both coast-side bounds are pinned to 0 whatever Coasts says; with water 1
        // both are pinned to Coasts, 2.
        Assert.Equal((min, max), (t.GenCoastSidesMin, t.GenCoastSidesMax));
        // Water scales the default coast reach, so 0 removes it and 1 keeps it whole.
        Assert.Equal(Tuning.Default.GenCoastReach * water, t.GenCoastReach);
    }

    [Fact]
    public void A_region_is_not_created_over_a_folder_or_with_the_wrong_town_count()
    {
        var cities = RegionGen.Generate(Seed, Small);

        // Three towns for a size-2 region is refused before anything reaches the disk, so the
        // folder is still absent afterwards.
        Assert.Throws<ArgumentException>(() => RegionFolder.Create(Folder, "North", Seed, Settings, cities[..3]));
        Assert.False(Directory.Exists(Folder));
        Directory.CreateDirectory(Folder);
        // A folder that already exists is refused with IOException even when it is empty, and
        // nothing is written into it.
        Assert.Throws<IOException>(() => RegionFolder.Create(Folder, "North", Seed, Settings, cities));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Folder));
    }

    /// <summary>
    /// The three manifests are refused for a format 4, newer than Read takes (SaveFormatException),
    /// for a size of 0, and for having no settings at all (both InvalidDataException).
    /// </summary>
    [Theory]
    [InlineData("{\"format\":4,\"version\":\"Beta\",\"name\":\"N\",\"seed\":1,\"citySize\":40,\"settings\":{\"size\":2}}", typeof(SaveFormatException))]
    [InlineData("{\"format\":3,\"version\":\"Alpha 2\",\"name\":\"N\",\"seed\":1,\"citySize\":40,\"settings\":{\"size\":0}}", typeof(InvalidDataException))]
    [InlineData("{\"format\":3,\"version\":\"Alpha 2\",\"name\":\"N\",\"seed\":1,\"citySize\":40}", typeof(InvalidDataException))]
    public void A_newer_or_broken_region_file_is_refused(string json, Type error)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, RegionFolder.FileName), json);

        Assert.Throws(error, () => RegionFolder.Read(Folder));
    }
}
