namespace BrateTor.Sim;

using System.Linq;
using System.Text.Json.Serialization;

/// <summary>
/// A building's journey health from committed commuter truth.
/// </summary>
/// <param name="CostSum">Integer delivered (1/100) tiles summed across Employed — not Workers; mean is CostSum/Employed.</param>
public readonly record struct Commute(
    int Workers, int Employed, long CostSum, int Rematched = 0)
{
    [JsonIgnore]
    public int Jobless => Workers - Employed;
    /// <summary>
    /// Derived values are kept out of JSON. For example, CostSum 1200 over 4 employed gives 3.0
    /// tiles, and none employed gives 0.
    /// </summary>
    [JsonIgnore]
    public double MeanTiles => Employed == 0 ? 0 : (double)CostSum / Employed / 100.0;
}
