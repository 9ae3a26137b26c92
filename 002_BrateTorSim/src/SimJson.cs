/*
 * Declares the command records the UI sends to the sim for crossings, terraforming and trees, plus
 * one shared set of serializer options that names properties and enum values in camelCase.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrateTor.Sim;

// ---- Commands (ui -> sim, camelCase over JSON) ----------------------
public sealed record OpenCrossingCmd(int X, int Y, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Rail = false) : Command;
public sealed record CloseCrossingCmd(int X, int Y) : Command;
/// <summary>
/// Round and Level are left out of written JSON while false and 0, so a plain terraform writes only
/// op and rect.
/// </summary>
public sealed record TerraformCmd(LandOp Op, Rect Rect, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Round = false, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int Level = 0) : Command;
public sealed record PlantTreesCmd(Species Species, TreeDensity Density, Tile[] Tiles) : Command;
public sealed record ClearTreesCmd(Tile[] Tiles) : Command;

// ---- Serializer config ----------------------------------------------
public static class SimJson
{
    /// <summary>
    /// Built once and reused; enum members travel as camelCase strings rather than numbers.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
}
