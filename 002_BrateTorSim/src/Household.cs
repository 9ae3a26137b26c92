/*
 * A household record with identity fields fixed at construction (id, lot, residents, workers,
 * those at home) and mutable counters the simulation updates. Students and CanMoveUp are computed
 * from other fields and skipped by JSON serialization.
 */
using System.Text.Json.Serialization;

namespace BrateTor.Sim;

public sealed record Household
{
    /// <summary>
    /// Starting Happiness for every new household unless a caller passes another value.
    /// </summary>
    public const int NoHappiness = 60;

    public Household(int Id, ushort Lot, byte Residents, byte Workers)
    { this.Id = Id; this.Lot = Lot; this.Residents = Residents; this.Workers = Workers; }

    public int Id { get; init; }
    public ushort Lot { get; init; }
    public byte Residents { get; init; }
    public byte Workers { get; init; }     // those in the labor force

    public int Happiness { get; set; } = NoHappiness;
    public int Unhappy { get; set; }
    public int JoblessCycles { get; set; }
    public int Settling { get; set; }
    public int? Job1 { get; set; }
    public int? Job2 { get; set; }
    public bool Seeker { get; set; }
    public Wealth Level { get; set; }
    public int Education { get; set; }
    public byte AtHome { get; init; }
    public bool Looking { get; set; }
    [JsonIgnore]
    public int Students => Residents - Workers - AtHome;
    public Wealth Ceiling { get; set; }
    [JsonIgnore]
    public bool CanMoveUp => Ceiling > Level;
    public bool MovedUp { get; set; }
}
