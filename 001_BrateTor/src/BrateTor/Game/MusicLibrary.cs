using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace BrateTor.Game;

/// <summary>The songs the player chose: a folder on disk, or a <c>.zip</c> of them.</summary>
/// <remarks>
/// Songs are named by keys: in a folder a key is the file's full path (under <see cref="Root"/>),
/// in a zip it is the entry's name with forward slashes. A folder key is a key prefix. Each read
/// opens the zip afresh, so a library can be used from any thread.
/// </remarks>
public sealed class MusicLibrary
{
    readonly string _path;
    readonly bool _zip;
    /// <summary>The zip's entry names, files only.</summary>
    readonly string[] _entries = [];

    MusicLibrary(string path, bool zip)
    {
        _path = path;
        _zip = zip;
        if (zip)
        {
            using var archive = ZipFile.OpenRead(path);
            _entries = archive.Entries.Where(e => !e.FullName.EndsWith('/')).Select(e => e.FullName.Replace('\\', '/')).ToArray();
        }
    }

    /// <summary>Opens a folder or a zip; throws when it is neither, or can't be read.</summary>
    public static MusicLibrary Open(string folderOrZip)
    {
        if (IsZip(folderOrZip) && File.Exists(folderOrZip))
            return new MusicLibrary(folderOrZip, zip: true);
        if (Directory.Exists(folderOrZip))
            return new MusicLibrary(folderOrZip.TrimEnd('/', '\\'), zip: false);
        throw new IOException("no such folder or zip");
    }

    /// <summary>Whether the path names a zip, by its extension.</summary>
    public static bool IsZip(string path) => Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase);

    /// <summary>The folder the keys start with; null for a zip, whose keys are its entries.</summary>
    public string? Root => _zip ? null : _path;

    /// <summary>The key of a path given relative to the library, as a manifest names it.</summary>
    public string KeyOf(string relative)
    {
        relative = relative.Replace('\\', '/').Trim('/');
        return _zip ? relative : Path.Combine(_path, relative);
    }

    /// <summary>A key as a person reads it: the zip and its entry, or the file's path; a null key
    /// is the whole library.</summary>
    public string Describe(string? key) => key is null ? _path : _zip ? _path + ": " + key : key;

    /// <summary>Every file under a folder key, in name order; the whole library for null.</summary>
    public IEnumerable<string> FilesUnder(string? folder)
    {
        if (_zip)
        {
            var prefix = folder is null or "" ? "" : folder.TrimEnd('/') + "/";
            return _entries.Where(e => e.StartsWith(prefix, StringComparison.Ordinal)).Order(StringComparer.Ordinal).ToArray();
        }
        return Directory.GetFiles(folder ?? _path, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray();
    }

    /// <summary>Whether the key names a file in the library.</summary>
    public bool IsFile(string key) => _zip ? _entries.Contains(key) : File.Exists(key);

    /// <summary>The whole file at a key.</summary>
    public byte[] Read(string key)
    {
        if (!_zip)
            return File.ReadAllBytes(key);
        using var archive = ZipFile.OpenRead(_path);
        var entry = archive.GetEntry(key) ?? throw new FileNotFoundException("no " + key + " in the zip");
        using var stream = entry.Open();
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}

/// <summary>What a library says of itself, in <c>music.json</c> at its top: its name, the title
/// and region songs, and the folder the town plays from.</summary>
/// <remarks>
/// <code>{ "name": "Summer", "title": "title.ogg", "region": "region.ogg", "town": "town" }</code>
/// Every field may be left out: the name then comes from the folder or zip, there is no title
/// or region song, and the town plays every song in the library.
/// </remarks>
public sealed class MusicManifest
{
    /// <summary>The manifest's file name at the library's top.</summary>
    public const string FileName = "music.json";

    public string Name { get; private init; } = "";
    /// <summary>The town's folder key; null for the whole library.</summary>
    public string? TownFolder { get; private init; }
    public string? TitleSong { get; private init; }
    public string? RegionSong { get; private init; }

    /// <summary>Reads the manifest of a library; a missing one gives the defaults, an unreadable one
    /// the defaults and a warning.</summary>
    public static MusicManifest Read(MusicLibrary library, Action<string> warn)
    {
        var name = NameFromPath(library.Describe(null));
        var key = library.KeyOf(FileName);
        if (!library.IsFile(key))
            return new MusicManifest { Name = name };
        try
        {
            using var json = JsonDocument.Parse(library.Read(key));
            var root = json.RootElement;
            string? Field(string field) =>
                root.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;
            return new MusicManifest
            {
                Name = Field("name") ?? name,
                TownFolder = Field("town") is { } town ? library.KeyOf(town) : null,
                TitleSong = Field("title") is { } title ? library.KeyOf(title) : null,
                RegionSong = Field("region") is { } region ? library.KeyOf(region) : null,
            };
        }
        catch (Exception e) when (e is JsonException or IOException or InvalidDataException)
        {
            warn("Can't read " + library.Describe(key) + ": " + e.Message);
            return new MusicManifest { Name = name };
        }
    }

    /// <summary>The name a folder or zip of music goes by: its manifest's, else its own.</summary>
    public static string NameOf(string folder)
    {
        try
        {
            return Read(MusicLibrary.Open(folder), _ => { }).Name;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return NameFromPath(folder);
        }
    }

    static string NameFromPath(string path) => MusicLibrary.IsZip(path)
        ? Path.GetFileNameWithoutExtension(path)
        : Path.GetFileName(path.TrimEnd('/', '\\'));
}

/// <summary>A library's songs sorted by where the game plays them.</summary>
public sealed class MusicCatalog
{
    public required MusicManifest Manifest { get; init; }
    public required IReadOnlyList<string> Title { get; init; }
    public required IReadOnlyList<string> Region { get; init; }
    public required IReadOnlyList<string> Town { get; init; }
    /// <summary>The library's songs that no scene plays.</summary>
    public required IReadOnlyList<string> NotPlayed { get; init; }

    /// <summary>Whether a file is a song the game can play: MP3, Ogg or WAV.</summary>
    public static bool IsSong(string path) => Path.GetExtension(path).ToLowerInvariant() is ".mp3" or ".ogg" or ".wav";

    public static MusicCatalog Read(MusicLibrary library, Action<string> warn)
    {
        var manifest = MusicManifest.Read(library, warn);
        var songs = library.FilesUnder(null).Where(IsSong).ToList();
        List<string> One(string? song) => song is not null && songs.Contains(song) ? [song] : [];
        var title = One(manifest.TitleSong);
        var region = One(manifest.RegionSong);
        List<string> town = [];
        // A town folder that can't be listed leaves the town with no songs, as the player does.
        try
        {
            town = library.FilesUnder(manifest.TownFolder).Where(IsSong).ToList();
        }
        catch (IOException e)
        {
            warn("Can't read the town music folder " + library.Describe(manifest.TownFolder) + ": " + e.Message);
        }
        return new MusicCatalog
        {
            Manifest = manifest,
            Title = title,
            Region = region,
            Town = town,
            NotPlayed = songs.Except(title).Except(region).Except(town).ToList(),
        };
    }
}
