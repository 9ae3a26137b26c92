using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrateTor.Sim;

public sealed record WaterShortageStarted(int DryLots, int Capacity) : SimEvent;

public sealed record FundsNegative(long Funds) : SimEvent;

public sealed record CrossingsSettled(int Opened, int Closed) : SimEvent;

/// <summary>This town can't pay its way.</summary>
public sealed record WentBankrupt() : SimEvent;

/// <summary>Smoke, somewhere in the city.</summary>
public sealed record FireStarted(ushort Lot, int X, int Y, Zone Zone) : SimEvent;

/// <summary>A lot too far gone to save. The building on it is gone.</summary>
public sealed record LotBurnedDown(ushort Lot, int X, int Y, Zone Zone) : SimEvent;

/// <summary>A milestone fired. Logged so the news feed can say it once.</summary>
public sealed record MilestoneReached(string Id) : SimEvent;

/// <summary>A spot the town can send someone to. A road tile and the way crossing it, or a
/// rail platform, and where it stands. It leads the player's eye to what it is for; rail and
/// road are simply two routes to an edge.</summary>
public sealed record ExportPoint(
    ExportKind Kind,
    int X,
    int Y,
    Facing In,
    int Length
)
{
    /// <summary>Its way off the city as such. A road is a way; a rail platform is not.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExportMode Mode { get; init; }

    /// <summary>
    /// Derived from Mode and kept out of JSON, so a saved point carries only Mode and the two flags
    /// can never disagree with it.
    /// </summary>
    [JsonIgnore]
    public bool IsRoad => Mode == ExportMode.Road;

    [JsonIgnore]
    public bool IsRail => Mode == ExportMode.Rail;

    /// <summary>The tiles the way occupies, from the road outward. They are not the city's:
    /// the crossing spans them above the water and lets them be, where a road piece belongs
    /// on any tile and a house may not sit on one.</summary>
    public IEnumerable<Tile> Stub()
    {
        (int dx, int dy) = In switch
        {
            Facing.North => (0, -1),
            Facing.East => (1, 0),
            Facing.South => (0, 1),
            _ => (-1, 0),
        };

        // The first tile is (X, Y) itself, and a Length of zero yields nothing. Facing East from
        // (5, 2) with Length 3 gives (5, 2), (6, 2) and (7, 2).
        for (int k = 0; k < Length; k++)
            yield return new Tile(X + dx * k, Y + dy * k);
    }

    public bool OnStub(int x, int y)
    {
        int dx = x - X,
            dy = y - Y;
        // How far (x, y) lies from (X, Y) in the facing direction. A tile off that line gets -1,
        // so the check below accepts only the tiles Stub yields.
        int along = In switch
        {
            Facing.North when dx == 0 => -dy,
            Facing.East when dy == 0 => dx,
            Facing.South when dx == 0 => dy,
            Facing.West when dy == 0 => -dx,
            _ => -1,
        };
        return along >= 0 && along < Length;
    }
}
