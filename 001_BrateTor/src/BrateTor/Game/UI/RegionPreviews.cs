using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using BrateTor.Sim;

namespace BrateTor.Game.UI;

/// <summary>
/// Cached previews of a region's towns: a picture and its facts per town, keyed by the save's write time and length.
/// A preview that is missing, unreadable or out of date is redrawn from the save and written again.
/// </summary>
public static class RegionPreviews
{
    /// <summary>The preview files' format version.</summary>
    private const int Format = 1;

    /// <summary>The subfolder of the region folder that holds the previews.</summary>
    private const string FolderName = "preview";

    /// <summary>A region's towns laid in a grid, each read from its preview, or redrawn and written where the preview is missing or out of date.</summary>
    public static RegionImage Load(string folder, RegionFile file)
    {
        var size = file.Size;
        var side = file.CitySize;
        // Each iteration writes only its own slot, so the parallel loop needs no lock.
        var tiles = new byte[size * size][];
        var towns = new RegionCityInfo[size * size];
        try
        {
            Parallel.For(0, size * size, i =>
            {
                var tileX = i % size;
                var tileY = i / size;
                (tiles[i], towns[i]) = Read(folder, tileX, tileY, side) ?? Redraw(folder, tileX, tileY, side);
            });
        }
        catch (AggregateException failure)
        {
            // The first failure of several, unwrapped like awaiting one task's would be.
            ExceptionDispatchInfo.Throw(failure.Flatten().InnerExceptions[0]);
        }
        return RegionImage.Assemble(size, side, tiles, towns);
    }

    /// <summary>Draws and writes every town's preview.</summary>
    public static void Write(string folder, City[] cities, int size)
    {
        // cities holds at least size*size towns in the same row-major order.
        Parallel.For(0, size * size, i =>
        {
            var tileX = i % size;
            var tileY = i / size;
            var (pixels, info) = RegionImage.DrawTown(cities[i], tileX, tileY);
            Put(folder, tileX, tileY, cities[i].Map.Width, pixels, info, StampOf(folder, tileX, tileY));
        });
    }

    /// <summary>The write time and length to key a town's preview by.</summary>
    private static Stamp StampOf(string folder, int x, int y)
    {
        // Length throws FileNotFoundException, an IOException, when the save is missing.
        var info = new FileInfo(RegionFolder.CityPath(folder, x, y));
        return new Stamp(info.LastWriteTimeUtc.Ticks, info.Length);
    }

    private static string PathOf(string folder, int x, int y, string extension)
    {
        // The file name matches the save's, with its extension swapped, inside the preview
        // subfolder.
        return Path.Combine(folder, FolderName, Path.ChangeExtension(Path.GetFileName(RegionFolder.CityPath(folder, x, y)), extension));
    }

    /// <summary>The picture and the facts it was drawn from, where a readable, matching preview exists - <c>null</c> where it doesn't, which redraws and rewrites.</summary>
    private static (byte[] Pixels, RegionCityInfo Town)? Read(string folder, int x, int y, int side)
    {
        var jsonPath = PathOf(folder, x, y, ".json");
        if (!File.Exists(jsonPath)) return null;
        Facts? facts;
        Image picture;
        try
        {
            facts = JsonSerializer.Deserialize<Facts>(File.ReadAllBytes(jsonPath), SimJson.Options);
            // A JSON null, another format, or a save changed since the preview was written all
            // lead to a redraw. Stamps compare by value.
            if (facts?.Format != Format || facts.Save != StampOf(folder, x, y)) return null;
            picture = new Image();
            // A missing PNG throws an IOException and is caught below.
            if (picture.LoadPngFromBuffer(File.ReadAllBytes(PathOf(folder, x, y, ".png"))) != Error.Ok
                || picture.GetWidth() != side || picture.GetHeight() != side)
            {
                return null;
            }
            // Converted to the Rgb8 layout that Put writes, whatever format the PNG loaded as.
            picture.Convert(Image.Format.Rgb8);
            return (picture.GetData(), facts.Town);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Draws a town from its save and writes its preview.</summary>
    private static (byte[] Pixels, RegionCityInfo Town) Redraw(string folder, int x, int y, int side)
    {
        // The stamp is taken before the save is read. A save that changes meanwhile then looks
        // stale and is redrawn next time.
        var stamp = StampOf(folder, x, y);
        var save = Save.ReadFile(RegionFolder.CityPath(folder, x, y));
        if (save.Map.Width != side || save.Map.Height != side)
        {
            // This propagates through Parallel.For and is unwrapped in Load.
            throw new InvalidDataException($"town {x + 1}-{y + 1} isn't {side} tiles a side");
        }
        var (pixels, info) = RegionImage.DrawTown(save, x, y);
        Put(folder, x, y, side, pixels, info, stamp);
        return (pixels, info);
    }

    /// <summary>Writes the picture as a PNG and the facts beside it, only where the region's file is there.</summary>
    private static void Put(string folder, int x, int y, int side, byte[] pixels, RegionCityInfo town, Stamp stamp)
    {
        try
        {
            // Without the region's file, nothing is written.
            if (!File.Exists(Path.Combine(folder, "region.json"))) return;
            Directory.CreateDirectory(Path.Combine(folder, FolderName));
            var picture = Image.CreateFromData(side, side, false, Image.Format.Rgb8, pixels);
            // The PNG goes first. If the JSON write fails, the old stamp mismatches and the next
            // read redraws.
            PutFile(PathOf(folder, x, y, ".png"), picture.SavePngToBuffer());
            PutFile(PathOf(folder, x, y, ".json"), JsonSerializer.SerializeToUtf8Bytes(new Facts(Format, stamp, town), SimJson.Options));
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            // Not rethrown: the next reader redraws what's missing.
            GD.PushWarning($"can't write the preview of town {x + 1}-{y + 1} in {folder}: {caught.Message}");
        }
    }

    /// <summary>A temp file, moved into place - never the target written to directly, which a reader may be reading at any moment.</summary>
    private static void PutFile(string path, byte[] bytes)
    {
        // The GUID keeps parallel writers from sharing a temp file.
        var tmp = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, true);
    }

    /// <summary>A save's write time and length, which key its preview.</summary>
    private readonly record struct Stamp(long Written, long Length);

    /// <summary>What a preview's JSON file holds.</summary>
    private sealed record Facts(int Format, Stamp Save, RegionCityInfo Town);
}
