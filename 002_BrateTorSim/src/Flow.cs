namespace BrateTor.Sim;

/// <summary>
/// Who came, went and moved, counted per cycle and summed into running totals. A year's
/// flow is the running total less the mark a year back.
/// </summary>
public readonly record struct Flow
{
    /// <summary>Households that moved to another home in town.</summary>
    public int Moves { get; init; }
    /// <summary>Households that left town unhappy.</summary>
    public int Departures { get; init; }
    public int ShopsClosed { get; init; }
    public int SeekersArrived { get; init; }
    /// <summary>Seeker households that found their first job.</summary>
    public int SeekersHired { get; init; }
    /// <summary>Households that changed homes in town by turnover.</summary>
    public int TurnoverMoves { get; init; }
    /// <summary>Households that left town by turnover.</summary>
    public int TurnoverLeft { get; init; }
    public int ShopTurnover { get; init; }
    public int FactoryTurnover { get; init; }
    public int OfficeTurnover { get; init; }

    public static Flow operator +(Flow a, Flow b) => new()
    {
        Moves = a.Moves + b.Moves,
        Departures = a.Departures + b.Departures,
        ShopsClosed = a.ShopsClosed + b.ShopsClosed,
        SeekersArrived = a.SeekersArrived + b.SeekersArrived,
        SeekersHired = a.SeekersHired + b.SeekersHired,
        TurnoverMoves = a.TurnoverMoves + b.TurnoverMoves,
        TurnoverLeft = a.TurnoverLeft + b.TurnoverLeft,
        ShopTurnover = a.ShopTurnover + b.ShopTurnover,
        FactoryTurnover = a.FactoryTurnover + b.FactoryTurnover,
        OfficeTurnover = a.OfficeTurnover + b.OfficeTurnover,
    };

    public static Flow operator -(Flow a, Flow b) => new()
    {
        Moves = a.Moves - b.Moves,
        Departures = a.Departures - b.Departures,
        ShopsClosed = a.ShopsClosed - b.ShopsClosed,
        SeekersArrived = a.SeekersArrived - b.SeekersArrived,
        SeekersHired = a.SeekersHired - b.SeekersHired,
        TurnoverMoves = a.TurnoverMoves - b.TurnoverMoves,
        TurnoverLeft = a.TurnoverLeft - b.TurnoverLeft,
        ShopTurnover = a.ShopTurnover - b.ShopTurnover,
        FactoryTurnover = a.FactoryTurnover - b.FactoryTurnover,
        OfficeTurnover = a.OfficeTurnover - b.OfficeTurnover,
    };
}
