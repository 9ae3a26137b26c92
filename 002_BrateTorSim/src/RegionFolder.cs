using System.Globalization;
using System.Text;
using System.Text.Json;

namespace BrateTor.Sim;

/// <summary>A region is a folder: <c>region.json</c> beside one save per city.</summary>
public static class RegionFolder
{
    /// <summary>
    /// Same options as the rest of the sim, indented so region files read by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(SimJson.Options) { WriteIndented = true };

    /// <summary>The region format this version writes.</summary>
    public const int Format = 3;

    /// <summary>
    /// The manifest. Its presence is what marks a folder as a region for Delete, DefaultName and
    /// the crossing calls.
    /// </summary>
    public const string FileName = "region.json";

    /// <summary>The file that holds the region's border crossings.</summary>
    public const string CrossingsName = "crossings.json";

    /// <summary>Edge numbers, in the order <see cref="RegionGen.Neighbors"/> returns them.</summary>
    private const int South = 0;
    /// <summary>
    /// These numbers must match the order RegionGen.Neighbors returns: south is the cell at y - 1,
    /// north at y + 1.
    /// </summary>
    private const int East = 1;
    private const int North = 2;
    private const int West = 3;

    /// <summary>Where a town's save lives - named for where it sits, so the folder
    /// reads as the map it is.</summary>
    public static string CityPath(string folder, int x, int y) =>
        Path.Combine(folder, $"city-{x + 1}-{y + 1}.city");

    /// <summary>Writes a whole region - all its cities and crossings -
    /// through a sibling staging folder, then takes the final name in one rename, so
    /// a region is never left half written.</summary>
    public static RegionFile Create(
        string folder, string name, uint seed, RegionSettings settings, City[] cities)
    {
        // Directory.Move needs a target that does not exist yet.
        if (Path.Exists(folder))
        {
            throw new IOException(folder + " already exists");
        }

        // One city per grid cell, in row-major order.
        if (cities.Length != settings.Size * settings.Size)
        {
            throw new ArgumentException(
                $"a region of size {settings.Size} needs {settings.Size * settings.Size} cities");
        }

        // Every town is taken to be the size of the first.
        var info = new RegionFile(Format, "Alpha 2", name, seed, cities[0].Map.Width, settings);
        // The staging folder sits beside the target. The trailing separator is trimmed so "north/"
        // stages in "north.tmp" and not inside "north".
        string staging = folder.TrimEnd(Path.DirectorySeparatorChar) + ".tmp";
        // A staging folder left by an earlier create that stopped partway is thrown away.
        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, recursive: true);
        }

        Directory.CreateDirectory(staging);
        for (int index = 0; index < settings.Size; index++)
        {
            for (int column = 0; column < settings.Size; column++)
            {
                // Cell row * size + column goes to the file named by column and then row.
                Save.WriteFile(cities[index * settings.Size + column], CityPath(staging, column, index));
            }
        }

        WriteCrossings(staging, CrossingsOf(cities, settings.Size));
        // The manifest is written last, after every save and the crossings.
        File.WriteAllText(Path.Combine(staging, FileName), JsonSerializer.Serialize(info, Json));
        // Nothing appears under the final name until this rename.
        Directory.Move(staging, folder);
        return info;
    }

    /// <summary>The column and row in a <see cref="CityPath"/> filename.</summary>
    private static (int X, int Y)? TownOf(string savePath)
    {
        // "city-2-3" splits into three parts and gives (1, 2). Any other shape gives null.
        string[] parts = Path.GetFileNameWithoutExtension(savePath).Split('-');
        return parts.Length == 3
               && parts[0] == "city"
               && int.TryParse(parts[1], out int x)
               && int.TryParse(parts[2], out int y)
            ? (x - 1, y - 1)
            : null;
    }

    /// <summary>A region's crossings; none at all when the file is missing or empty.</summary>
    private static List<BorderCrossing> ReadCrossings(string folder)
    {
        string path = Path.Combine(folder, CrossingsName);
        // A missing file, or one holding JSON null, reads as no crossings.
        return File.Exists(path)
            ? JsonSerializer.Deserialize<List<BorderCrossing>>(File.ReadAllText(path), Json) ?? []
            : [];
    }

    /// <summary>Writes the crossings through a sibling then a rename, so a reader
    /// never sees it half written.</summary>
    private static void WriteCrossings(string folder, IEnumerable<BorderCrossing> crossings)
    {
        string path = Path.Combine(folder, CrossingsName);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(crossings, Json));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>Where each degree of track leaves a city of this region, seen from
    /// its map's own framing - the copy a town reads to put its doors and trackage
    /// back before anything else looks at it.</summary>
    private static List<BorderCrossing> CrossingsOf(City[] cities, int size) =>
        [.. cities.SelectMany((c, k) => CrossingsOf(c.Map, k % size, k / size)).Distinct()];

    /// <summary>The crossings of one city as the whole region sees them - on each edge
    /// that has a neighbour, its north and east edges kept as they are, and its south
    /// and west edges recorded as the north and east edges of its neighbours, so one
    /// joint is one record and not two.</summary>
    private static IEnumerable<BorderCrossing> CrossingsOf(Map map, int x, int y)
    {
        for (int edge = 0; edge < 4; edge++)
        {
            // Edges without a neighbour, and maps without a Border, give no crossings.
            if (!(map.Border?.Edges[edge].Neighbor ?? false))
            {
                continue;
            }

            foreach ((ExportPoint point, int at) in Borders.OnEdge(map, edge))
            {
                // Every joint is keyed by its south or west cell. For example, crossing 5 on the
                // south edge of (2, 1) is stored as (2, 0, North, 5).
                var crossing = edge switch
                {
                    South => new BorderCrossing(x, y - 1, North, at),
                    West => new BorderCrossing(x - 1, y, East, at),
                    _ => new BorderCrossing(x, y, edge, at),
                };
                // Rail is set after the record is built, on whichever form the switch chose.
                yield return crossing with { Rail = point.IsRail };
            }
        }
    }

    /// <summary>Publishes one city's crossings to its region, keeping the records
    /// that belong to its neighbours - so an edit of a shared joint reads on both
    /// sides, and a town whose crossings changed cannot strand the others.</summary>
    public static void PublishCrossings(string savePath, City city)
    {
        string folder = Path.GetDirectoryName(savePath) ?? "";
        // Saves outside a region folder, or saves not named by CityPath, are left alone.
        if (!File.Exists(Path.Combine(folder, FileName)) || TownOf(savePath) is not (int x, int y))
        {
            return;
        }

        var existing = ReadCrossings(folder);
        // This drops every record of this town's four edges: its own north and east, its west
        // (east of x - 1) and its south (north of y - 1). These are then replaced with fresh ones.
        // Other joints stay as they were.
        var result = existing.Where(c => !(c.X == x && c.Y == y
                                           || c.Edge == East && c.X == x - 1 && c.Y == y
                                           || c.Edge == North && c.X == x && c.Y == y - 1))
                            .Concat(CrossingsOf(city.Map, x, y))
                            .ToList();

        // The sets are compared without regard to order, so an unchanged set is not rewritten.
        if (!result.ToHashSet().SetEquals(existing))
        {
            WriteCrossings(folder, result);
        }
    }

    /// <summary>Reads a city's doors and trackage back off its own region - each
    /// joint's named so it always reads the same, whichever town names it first.</summary>
    public static void SettleCrossings(string savePath, City city)
    {
        string folder = Path.GetDirectoryName(savePath) ?? "";
        if (!File.Exists(Path.Combine(folder, FileName)) || TownOf(savePath) is not (int x, int y))
        {
            return;
        }

        var all = ReadCrossings(folder);
        // Each edge is looked up under the same key CrossingsOf stores it under. That way both
        // towns of a joint read one record.
        city.SettleCrossings(edge =>
        {
            (int left, int bottom, int named) = edge switch
            {
                South => (x, y - 1, North),
                West => (x - 1, y, East),
                _ => (x, y, edge),
            };
            return all.Where(c => c.X == left && c.Y == bottom && c.Edge == named)
                .Select(c => (At: c.At, Mode: c.Rail ? ExportMode.Rail : ExportMode.Road))
                .ToHashSet();
        });
    }

    /// <summary>Brings an older region folder forward in place: each unfounded
    /// city's crossings that lead to no founded neighbour are closed as stubs, then
    /// every city's borders and the region's crossings are written again.</summary>
    public static void Upgrade(string folder)
    {
        // Read rejects formats newer than this one.
        var info = Read(folder);
        if (info.Format >= Format)
        {
            return;
        }

        int size = info.Size;
        var cities = new City[size * size];
        for (int index = 0; index < cities.Length; index++)
        {
            // index % size is the column and index / size the row.
            cities[index] = Save.ReadFile(CityPath(folder, index % size, index / size));
        }

        for (int index = 0; index < cities.Length; index++)
        {
            if (cities[index].Founded)
            {
                continue;
            }

            Map map = cities[index].Map;
            var neighbors = RegionGen.Neighbors(cities, size, index % size, index / size);

            // This loops over a copy, so CloseStub can change the map's list without disturbing
            // the loop.
            foreach (ExportPoint point in map.ExportPoints.ToList())
            {
                // Only a crossing whose neighbour across its edge exists and is founded stays
                // open. Every other export point is closed.
                bool farFounded = point.Kind == ExportKind.Crossing
                                  && neighbors[Opposite(point.In)] is { } far
                                  && cities.First(c => ReferenceEquals(c.Map, far)).Founded;

                if (!farFounded)
                {
                    cities[index].CloseStub(point);
                }
            }
        }

        // Every town's borders are rebuilt against its neighbours.
        for (int index = 0; index < cities.Length; index++)
        {
            // Borders are rebuilt after stubs are closed, and the crossings below are read from
            // these new borders.
            Map[] neighbors = RegionGen.Neighbors(cities, size, index % size, index / size);
            cities[index].Map.Border =
                Borders.For(cities[index].Map, neighbors, Tuning.Default.BorderBand);
            Save.WriteFile(cities[index], CityPath(folder, index % size, index / size));
        }

        WriteCrossings(folder, CrossingsOf(cities, size));
        // The manifest's format is raised only after every save and the crossings are written. An
        // upgrade cut short still reads as the old format.
        File.WriteAllText(Path.Combine(folder, FileName),
            JsonSerializer.Serialize(info with { Format = Format, Version = "Alpha 2" }, Json));
    }

    /// <summary>The neighbour array element of the edge a door comes through.</summary>
    private static int Opposite(Facing into) => into switch
    {
        Facing.South => 0,
        Facing.West => 1,
        Facing.North => 2,
        _ => 3,
    };

    /// <summary>Removes a region folder - its manifest being the proof it was one -
    /// so a folder that is not a region is never deleted.</summary>
    public static void Delete(string folder)
    {
        string manifest = Path.Combine(folder, FileName);
        if (!File.Exists(manifest))
        {
            throw new IOException(folder + " is not a region");
        }

        // The manifest goes first. A folder left behind by a failed recursive delete then no
        // longer reads as a region.
        File.Delete(manifest);
        Directory.Delete(folder, recursive: true);
    }

    public static RegionFile Read(string folder)
    {
        var info = SaveMigration.ReadRegion<RegionFile>(File.ReadAllText(Path.Combine(folder, FileName)), Json)
                   ?? throw new InvalidDataException("region file is empty");

        // A newer format is refused before any field is checked.
        if (info.Format > Format)
        {
            throw new SaveFormatException(
                $"this region is format {info.Format}, from a newer version of the game " +
                $"({info.Version}); this version reads up to format {Format}");
        }

        if (info.Format < 1 || info.Settings == null || info.Settings.Size < 1 || info.CitySize < 1)
        {
            throw new InvalidDataException("region file is invalid");
        }

        return info;
    }

    /// <summary>The number one past the highest in a naming pattern - a region is
    /// named "Region 3" when "Region 2" is the highest already here.</summary>
    public static string DefaultName(string parent, string pattern = "Region {number}")
    {
        int slot = pattern.IndexOf("{number}", StringComparison.Ordinal);
        if (slot < 0)
        {
            // Without a slot there is nothing to number.
            return pattern; // a pattern with no number slot is used as it stands
        }

        // "Region {number}" splits into "Region " and "".
        string before = pattern[..slot];
        string after = pattern[(slot + "{number}".Length)..];

        int highest = 0;
        if (Directory.Exists(parent))
        {
            foreach (string folder in Directory.GetDirectories(parent))
            {
                // Folders that are not regions, and manifests that fail to read, do not count.
                if (!File.Exists(Path.Combine(folder, FileName)))
                {
                    continue;
                }

                string name;
                try
                {
                    name = Read(folder).Name.Trim();
                }
                catch (Exception)
                {
                    continue;
                }

                // Only plain digits between prefix and suffix count, matched without regard to
                // case: "region 07" gives 7. Signs, spaces and numbers past int.MaxValue are
                // ignored.
                if (name.Length > before.Length + after.Length &&
                    name.StartsWith(before, StringComparison.OrdinalIgnoreCase) &&
                    name.EndsWith(after, StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(name.AsSpan(before.Length, name.Length - before.Length - after.Length),
                        NumberStyles.None, CultureInfo.InvariantCulture, out int number))
                {
                    highest = Math.Max(highest, number);
                }
            }
        }

        // With no match this gives "Region 1".
        return $"{before}{(highest + 1).ToString(CultureInfo.InvariantCulture)}{after}";
    }

    /// <summary>A folder that does not exist yet, named for the region - a lowercase
    /// slug, numbered past any folder of the same name already here.</summary>
    public static string NewFolder(string parent, string name)
    {
        var slug = new StringBuilder();
        foreach (char c in name.Trim().ToLowerInvariant())
        {
            // "North Bay!" becomes "north-bay-" and then "north-bay" once trimmed.
            slug.Append(char.IsAsciiLetterOrDigit(c) ? c : '-');
        }

        string stem = slug.ToString().Trim('-');
        if (stem.Length == 0)
        {
            // A name with no ASCII letters or digits still gets a folder name.
            stem = "region";
        }

        string path = Path.Combine(parent, stem);
        // Clashes try "stem-2", then "stem-3", and so on.
        for (int number = 2; Path.Exists(path); number++)
        {
            path = Path.Combine(parent, $"{stem}-{number}");
        }

        return path;
    }
}
