using System.Text.Json.Serialization;

namespace BrateTor.Sim;

/// <summary>A job a resident holds: the workplace id, whether it sits at a plant, `JobAt`, the cost it claims (not saved) and
/// its wealth level.</summary>
public sealed record HeldJob(ushort Job, bool AtPlant, int JobAt, [property: JsonIgnore] int Cost = 0, Wealth Level = Wealth.Low)
{
    /// <summary>The job's key: plant jobs sit above the 16-bit range of plain ids.</summary>
    public int Key => AtPlant ? 0x10000 + Job : Job;

    /// <summary>The job's slot for its level.</summary>
    [JsonIgnore]
    public int Slot => JobSlot.Of(Key, Level);
}
