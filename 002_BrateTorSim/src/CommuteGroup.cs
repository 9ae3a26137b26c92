using System;
using System.Text.Json.Serialization;

namespace BrateTor.Sim;

public sealed class CommuteGroup
{
    // Plant is not a building; key it in a band the building tags can't reach.
    public const int PlantKey = 65536;

    public required int Id { get; init; }
    public required ushort Home { get; init; }         // building tag
    public required int HomeAt { get; init; }
    public required ushort Job { get; init; }          // building tag, or the plant if AtPlant
    public required int JobAt { get; init; }
    public bool AtPlant { get; init; }                 // only the plant is not a tag

    /// <summary>
    /// Building tags are ushorts, at most 65535, so adding PlantKey lifts plant jobs past them:
    /// plant 3 keys as 65539, never clashing with building 3.
    /// </summary>
    [JsonIgnore] public int JobKey => AtPlant ? PlantKey + Job : Job;
    /// <summary>
    /// Derived from Job, AtPlant and Level, so neither key is stored in JSON.
    /// </summary>
    [JsonIgnore] public int Slot => JobSlot.Of(JobKey, Level);

    public required int Size { get; set; }             // people in the group
    public Wealth Level { get; init; }

    public int Cost { get; set; }
    public TripMode Mode { get; set; }
    public TrainLegs? Train { get; set; }
    public int Waited { get; set; }
    public int[] Route { get; set; } = Array.Empty<int>();
}

public sealed record TrainLegs(
    ushort Board, int BoardAt, ushort Alight, int AlightAt, int[] Rail, int[] Egress, bool Parked = false);
