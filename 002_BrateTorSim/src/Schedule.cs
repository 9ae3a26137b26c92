/*
 * Picks the simulation passes for a tick. Tick 0 runs all of them. Every other tick runs Power,
 * RoadAccess and Growth, plus passes tied to its position in a 30-tick cadence.
 */
using System.Text.Json.Serialization;

namespace BrateTor.Sim;

public static class Schedule
{
    /// <summary>A cadence's worth of ticks.</summary>
    public const int CycleTicks = 30;

    /// <summary>Cadences in the month.</summary>
    public const int CyclesPerMonth = 8;

    public const Pass All = Pass.Power | Pass.RoadAccess | Pass.Growth
        | Pass.Pollution | Pass.LandValue | Pass.Cycle | Pass.Traffic | Pass.Desirability;

    public static Pass PassesFor(int tick)
    {
        if (tick == 0) return All;

        Pass passes = Pass.Power | Pass.RoadAccess | Pass.Growth;
        // The cadence position runs from 1 to 30. For example, tick 34 gives 34 % 30 + 1 = 5,
        // which adds Traffic. Land value and then desirability run one and two ticks after
        // pollution.
        switch (tick % CycleTicks + 1)
        {
            case 1: passes |= Pass.Cycle; break;
            case 5: passes |= Pass.Traffic; break;
            case 10 or 25: passes |= Pass.Pollution; break;
            case 11 or 26: passes |= Pass.LandValue; break;
            case 12 or 27: passes |= Pass.Desirability; break;
        }
        return passes;
    }
}
