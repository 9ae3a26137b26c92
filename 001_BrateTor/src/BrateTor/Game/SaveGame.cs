using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using BrateTor.Game.UI;
using BrateTor.Sim;

namespace BrateTor.Game;

/// <summary>The most recently played town: the save file, the region it sits in, its name, and
/// when it was last saved.</summary>
public sealed record SaveGame(string Path, string Folder, string City, GameDate Date);

/// <summary>The town kept on the region screen for the Return button: its save file, when that
/// file was last written, and the town itself.</summary>
public sealed record KeptTown(string Path, DateTime Written, City City)
{
    /// <summary>True while the save file at <paramref name="path"/> is the one this came from,
    /// unchanged since.</summary>
    public bool Matches(string path)
    {
        try
        {
            // A later save rewrites the file and changes its write time, so the time tells an
            // unchanged file from a resaved one.
            return path == Path && File.GetLastWriteTimeUtc(path) == Written;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false; // gone, so not a match
        }
    }
}

/// <summary>
/// A region folder with no .city files counts as written at DateTime.MinValue, so any folder with a
/// save ranks above it.
/// </summary>
public static class SaveGames
{
    /// <summary>The most recently played region folder among <paramref name="regions"/>: a save
    /// puts its file in the region's folder, and a file written later is a later save.</summary>
    public static string LastPlayed(IEnumerable<(string Folder, RegionFile Region)> regions)
        => regions.MaxBy(r => Directory.GetFiles(r.Folder, "*.city").Select(File.GetLastWriteTimeUtc).DefaultIfEmpty().Max()).Folder;

    /// <summary>The most recently saved town among the regions in <paramref name="regionsFolder"/>,
    /// or <c>null</c> when there are none: a file that can't be read, or whose town isn't founded,
    /// is passed over for the next newest.</summary>
    public static SaveGame? Latest(string regionsFolder)
    {
        var saves = new List<(string Path, string Folder, DateTime Written)>();
        foreach (var (folder, region) in Menu.Regions(regionsFolder))
            for (var y = 0; y < region.Size; y++)
                for (var x = 0; x < region.Size; x++)
                {
                    // Every cell of the square region, Size by Size, may hold one town's save.
                    var path = RegionFolder.CityPath(folder, x, y);
                    if (File.Exists(path))
                        saves.Add((path, folder, File.GetLastWriteTimeUtc(path)));
                }
        // Newest first, and the first readable, founded town wins. Exceptions other than those
        // listed are not caught here.
        foreach (var save in saves.OrderByDescending(s => s.Written))
        {
            SaveSummary summary;
            try
            {
                summary = Save.ReadSummary(save.Path);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or SaveFormatException or JsonException)
            {
                GD.PushError("can't read " + save.Path + ": " + e.Message);
                continue;
            }
            if (summary.Founded)
                return new SaveGame(save.Path, save.Folder, summary.Name, GameDate.FromTick(summary.Tick));
        }
        return null;
    }
}
