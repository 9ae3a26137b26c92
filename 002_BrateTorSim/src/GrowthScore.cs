using static BrateTor.Sim.Wealth;

namespace BrateTor.Sim;

/// <summary>The score's terms and the decisions read off them: <c>Total</c> is the fit to zone,
/// <c>Build</c> the fit to build at all; <c>ByDemand</c> marks the kinds judged on demand and
/// power alone, the others read their land.</summary>
public readonly record struct GrowthScore(bool RoadAccess, double Demand, double LandValue,
    double Pollution, double Unpowered, double Vacancy = 0,
    bool ByDemand = false, double Desirability = 0, bool NeedsDemand = false,
    Wealth Level = Low)
{
    /// <summary>Land fit: demand, land value, pollution, power (negative only when off), and
    /// desirability. -1 means there's no road to reach.</summary>
    public double Total => RoadAccess ? Demand + LandValue + Pollution + Unpowered + Desirability : -1;

    /// <summary>Build fit: land plus vacancy. -1 means there's no road to reach.</summary>
    public double Build => RoadAccess ? Total + Vacancy : -1;

    /// <summary>How much the world sways where it's built.</summary>
    public double Place => LandValue + Pollution + Desirability;

    /// <summary>Rate kinds grow by: demand and power for by-demand kinds, else the land fit.
    /// -1 means there's no road to reach.</summary>
    public double Want => !RoadAccess ? -1 : ByDemand ? Demand + Unpowered : Total;

    /// <summary>False only for a kind that needs demand and has none.</summary>
    public bool Wanted => !NeedsDemand || Demand > 0;

    /// <summary>What a lot there could grow into: want plus vacancy, capped at 0 when it isn't
    /// wanted. -1 means there's no road to reach.</summary>
    public double BuildWant => !RoadAccess ? -1 : Wanted ? Want + Vacancy : System.Math.Min(Want + Vacancy, 0);

    /// <summary>World sway on seeding's odds (ByDemand only): multiplies them, clamped between
    /// <c>PlaceMin</c> and 1.</summary>
    public double PlaceFactor(Tuning t) => ByDemand ? System.Math.Clamp(1 + Place, t.PlaceMin, 1) : 1;
}
