/*
 * Tests city saves. A blank 48 by 48 town with a west highway is founded by four commands and
 * stepped; it is then saved and read back, and must match by StateHash both at once and after 240
 * more steps. Gzipped serialises a SaveFile as gzip-compressed JSON with SimJson.Options, the form
 * Save.Read and Save.ReadSummary take, so hand-edited SaveFiles can be read as files would be.
 * Older formats are upgraded on read, and files with a bad format, a short layer or a stray lot
 * are refused.
 */
using System.IO.Compression;
using System.Text.Json;
using Xunit;

namespace BrateTor.Sim.Tests;

public class SaveTests
{
    /// <summary>A blank town with a highway at the west edge.</summary>
    internal static City Blank()
    {
        var city = new City("Testville", 48, 48, 11);
        var highway = new ExportPoint(ExportKind.Highway, 0, 24, Facing.West, 1);
        city.Map.ExportPoints.Add(highway);
        // Lay builds the highway from the export point at (0, 24), the row where the founding road
        // starts.
        MapGen.Lay(city.Map, highway);
        return city;
    }

    /// <summary>A road in from the highway, homes and shops zoned along it, and a coal plant facing it.</summary>
    internal static Command[] Founding() =>
    [
        new RoadCmd([.. Enumerable.Range(0, 40).Select(x => new Tile(x, 24))]),
        new ZoneCmd(new Rect(6, 20, 24, 4), Zone.Housing),
        new ZoneCmd(new Rect(6, 25, 12, 2), Zone.Retail),
        new PlaceCmd(BuildingKind.CoalPlant, 34, 20, Facing.South),
    ];

    private static City Town(int ticks)
    {
        var city = Blank();
        // The founding commands run on the first step, and the loop adds ticks − 1 more, so
        // Town(n) has stepped n times.
        city.Step(Founding());
        for (int t = 1; t < ticks; t++) city.Step();
        return city;
    }

    private static MemoryStream Gzipped(SaveFile file)
    {
        var stream = new MemoryStream();
        // The gzip stream is disposed before the rewind so its last block is flushed; leaveOpen
        // keeps the memory stream usable afterwards.
        using (var gzip = new GZipStream(stream, CompressionLevel.Fastest, leaveOpen: true))
            JsonSerializer.Serialize(gzip, file, SimJson.Options);
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public void SavedTownLoadsBackAndRunsOnAlike()
    {
        var city = Town(100);
        // The town must have households and pending arrivals after 100 ticks, so the round trip
        // carries both.
        Assert.NotEmpty(city.Lots.Households);
        Assert.NotEmpty(city.Arrivals);
        string folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string path = Path.Combine(folder, "city-0-0.city");
            Save.WriteFile(city, path);
            City loaded = Save.ReadFile(path);
            Assert.Equal(StateHash.Of(city), StateHash.Of(loaded));

            // What a save leaves out is rebuilt, so both go on the same way.
            for (int t = 0; t < 240; t++)
            {
                city.Step();
                loaded.Step();
            }
            Assert.Equal(StateHash.Of(city), StateHash.Of(loaded));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void OlderFormatIsBroughtForward()
    {
        var city = Town(60);
        Map map = city.Map;
        // staged is the first housing tile with no lot yet; below, its density byte is set to 2,
        // the old stage that the upgrade must read as WalkUp.
        int staged = Enumerable.Range(0, map.TileCount).First(i => map.Zone[i] == (byte)Zone.Housing && map.Lot[i] == 0);
        int mine = map.Index(40, 10), deposit = map.Index(41, 10);
        const ushort ExtractionLot = 999;

        // Before format 67 a zoned tile kept a stage, extraction was a zone with lots of its own,
        // and a reserve counted down from its cap; later fields and layers are missing.
        SaveFile now = Save.Capture(city);
        var layers = now.Layers.ToDictionary(p => p.Key, p => (byte[])p.Value.Clone());
        layers.Remove(nameof(Map.OfficeDesirability));
        layers[nameof(Map.Density)][staged] = 2;
        layers[nameof(Map.Zone)][mine] = (byte)Zone.Extraction;
        layers[nameof(Map.Built)][mine] = (byte)Density.Single;
        // The Lot layer holds two bytes per tile, so lot 999 is written at byte offset mine × 2.
        BitConverter.GetBytes(ExtractionLot).CopyTo(layers[nameof(Map.Lot)], mine * 2);
        layers[nameof(Map.Resource)][deposit] = (byte)Resource.Deposits;
        layers[nameof(Map.ReserveCap)][deposit] = 200;
        layers[nameof(Map.Reserve)][deposit] = 150;
        // Format 60 makes Read run every upgrade step after it, and the nulled fields are the ones
        // it must rebuild.
        SaveFile old = now with
        {
            Format = 60, Layers = layers,
            Lots = [.. now.Lots, new Lot(ExtractionLot, Zone.Extraction, 40, 10, 1, 1, Facing.South, 0)],
            FireEngines = null, CensusHistory = null, MilestoneTicks = null, FlowMarks = null,
            News = null, PeakPopulation = null, SectorJobs = null, SectorRoom = null,
        };

        City read = Save.Read(Gzipped(old));

        Assert.Equal((byte)Density.WalkUp, read.Map.Density[staged]);
        Assert.Equal((byte)Zone.None, read.Map.Zone[mine]);
        Assert.Equal(0, read.Map.Lot[mine]);
        Assert.False(read.Lots.TryGet(ExtractionLot, out _));
        // A reserve of 150 under a cap of 200 must come out as 205.
        Assert.Equal(205, read.Map.Reserve[deposit]);
        // The rebuilt milestone ticks get one entry per milestone, and the peak population is
        // taken from the census.
        Assert.Equal(read.Milestones.Count, read.MilestoneTicks.Count);
        Assert.Equal(city.Census.Population, read.PeakPopulation);
    }

    [Fact]
    public void UnreadableSavesAreRefused()
    {
        SaveFile file = Save.Capture(Town(1));

        // Too old, too new, a layer cut short, a lot the map doesn't hold.
        Assert.Throws<SaveFormatException>(() => Save.Read(Gzipped(file with { Format = Save.OldestFormat - 1 })));
        Assert.Throws<SaveFormatException>(() => Save.Restore(file with { Format = Save.Format + 1 }));
        // A 10-byte Zone layer is far shorter than the 48 × 48 = 2304 tiles the map needs.
        var layers = new Dictionary<string, byte[]>(file.Layers) { [nameof(Map.Zone)] = new byte[10] };
        Assert.Throws<InvalidDataException>(() => Save.Restore(file with { Layers = layers }));
        // Lot 900 at (2, 2) is added to the lot list only; no tile of the Lot layer names it.
        Assert.Throws<InvalidDataException>(() => Save.Restore(file with
        {
            Lots = [.. file.Lots, new Lot(900, Zone.Housing, 2, 2, 1, 1, Facing.South, 0)],
        }));

        string folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string path = Path.Combine(folder, "city-0-0.city");
            // A newer file is written to disk so ReadSummary, which opens only the summary, meets
            // it.
            using (var stream = File.Create(path)) Gzipped(file with { Format = Save.Format + 1 }).CopyTo(stream);
            // ReadSummary checks the format as well, so a newer file fails even when only its
            // summary is read.
            Assert.Throws<SaveFormatException>(() => Save.ReadSummary(path));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
