using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrateTor.Sim;

/// <summary>
/// Every balance number in one place.
/// </summary>
public sealed partial record Tuning
{
}
