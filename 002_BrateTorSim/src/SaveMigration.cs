/*
 * Loads saves, replays, scenarios and region files from JSON, rewriting older shapes before
 * deserializing with SimJson.Options. Saves and replays buffer the whole stream, read a format
 * number with FormatOf and reject anything below 41 through Refuse. Replays below format 67 are
 * parsed into a node tree so housing densities can be renamed. Scenarios rename zones and then
 * densities in each step's commands, and map a "coal" deposit resource to "deposits".
 * MigrateDensity only matches a zone already named "housing", so MigrateZone has to run before it.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrateTor.Sim;

public static class SaveMigration
{
    private static readonly Dictionary<string, string> Zones = new()
    {
        ["residential"] = "housing", ["commercial"] = "retail",
        ["industrial"] = "manufacturing", ["resource"] = "extraction",
    };

    /// <summary>
    /// Applied only to lots whose zone is "housing"; for example,
    /// {"zone":"housing","density":"low"} becomes "single".
    /// </summary>
    private static readonly Dictionary<string, string> Densities = new()
    {
        ["low"] = "single", ["medium"] = "walkUp", ["high"] = "highRise",
    };

    public static T ReadSave<T>(Stream stream)
    {
        byte[] json = ReadAll(stream);
        Refuse(FormatOf(json, replay: false));
        return Parse<T>(json);
    }

    public static T ReadReplay<T>(Stream stream)
    {
        byte[] json = ReadAll(stream);
        int format = FormatOf(json, replay: true);
        Refuse(format);
        // From format 67 the bytes deserialize as they are; older replays go through a node tree
        // so their densities can be renamed first.
        if (format >= 67)
            return Parse<T>(json);

        JsonNode root = JsonNode.Parse(json)!;
        RenameDensities(root);
        return Parse<T>(root);
    }

    /// <summary>
    /// Recurses through every object and array, so nested lots at any depth are migrated.
    /// </summary>
    private static void RenameDensities(JsonNode node)
    {
        switch (node)
        {
            case JsonObject obj:
                MigrateDensity(obj);
                foreach ((_, JsonNode? child) in obj.ToList())
                    RenameDensities(child!);
                break;
            case JsonArray arr:
                foreach (JsonNode? child in arr)
                    RenameDensities(child!);
                break;
        }
    }

    public static T ReadScenario<T>(Stream stream)
    {
        JsonNode root = JsonNode.Parse(ReadAll(stream))!;

        if (root is JsonObject doc)
        {
            foreach (JsonObject step in Objects(doc["steps"]))
                foreach (JsonObject cmd in Objects(step["commands"]))
                {
                    MigrateZone(cmd);
                    MigrateDensity(cmd);
                }

            // Only the exact string "coal" is rewritten; other values and non-string values stay
            // as they are.
            foreach (JsonObject dep in Objects(doc["deposits"]))
                if (dep["resource"] is JsonValue { } v && v.TryGetValue(out string? kind) && kind == "coal")
                    dep["resource"] = "deposits";
        }

        return Parse<T>(root);
    }

    public static T ReadRegion<T>(string json, JsonSerializerOptions options)
    {
        JsonNode root = JsonNode.Parse(json)!;
        JsonObject? doc = root as JsonObject;
        // When "format" is missing, the lifted comparison null < 2 is false, so the settings keep
        // their names.
        if (doc != null
            && doc["format"]?.GetValue<int>() < 2
            && doc["settings"] is JsonObject settings)
            Rename(settings, new() { ["coal"] = "deposits" });
        return JsonSerializer.Deserialize<T>(root, options)!;
    }

    private static void Refuse(int format)
    {
        // For example, format 40 throws and 41 passes. The default of 103 from FormatOf always
        // passes.
        if (format < 41)
            throw new SaveFormatException(Save.TooOld(format));
    }

    private static void MigrateZone(JsonObject holder)
    {
        if (holder["zone"] is JsonValue { } v
            && v.TryGetValue(out string? old)
            && Zones.TryGetValue(old, out string? now))
            holder["zone"] = now;
    }

    private static void MigrateDensity(JsonObject holder)
    {
        // Non-housing holders and non-string values are left unchanged.
        if (holder["zone"] is not JsonValue { } zone
            || !zone.TryGetValue(out string? z) || z != "housing")
            return;
        if (holder["density"] is not JsonValue { } d
            || !d.TryGetValue(out string? old)
            || !Densities.TryGetValue(old, out string? now))
            return;
        holder["density"] = now;
    }

    private static void Rename(JsonObject holder, Dictionary<string, string> names)
    {
        // A value already under the new key is overwritten by the renamed one.
        foreach ((string before, string after) in names)
            if (holder.Remove(before, out JsonNode? value))
                holder[after] = value;
    }

    private static IEnumerable<JsonObject> Objects(JsonNode? array)
    {
        // A null or non-array node gives an empty sequence, and non-object elements are skipped.
        return array is JsonArray arr ? arr.OfType<JsonObject>() : [];
    }

    /// <summary>
    /// The bytes are parsed twice, once by FormatOf and once by Parse, so the stream is buffered
    /// first.
    /// </summary>
    private static byte[] ReadAll(Stream stream)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    private static int FormatOf(byte[] json, bool replay)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        // A replay keeps its format inside "start". A replay object without "start" counts as
        // current.
        if (replay && root.ValueKind == JsonValueKind.Object && !root.TryGetProperty("start", out root))
            return 103;
        return root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("format", out JsonElement e)
            && e.ValueKind == JsonValueKind.Number
            ? e.GetInt32()
            : 103;
    }

    private static T Parse<T>(byte[] json)
    {
        // A document that is the JSON literal null deserializes to null and is reported as an
        // empty file.
        return JsonSerializer.Deserialize<T>(json, SimJson.Options) ?? throw new InvalidDataException("file is empty");
    }

    private static T Parse<T>(JsonNode node)
    {
        return node.Deserialize<T>(SimJson.Options) ?? throw new InvalidDataException("file is empty");
    }
}
