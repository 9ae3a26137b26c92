using System;
using System.Linq;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

// What the overlay is allowed to draw, when a trip is. Legs are legs, not trips: one
// kind or one mode switched off drops that leg alone, and every other leg of the same
// trip still draws.
public sealed class RouteFilter
{
    /// <summary>
    /// One flag per enum value, all on at start; indexing by (int) relies on values running 0 to
    /// n−1.
    /// </summary>
    readonly bool[] _kinds = Enum.GetValues<RouteKind>().Select(_ => true).ToArray();
    readonly bool[] _modes = Enum.GetValues<RouteMode>().Select(_ => true).ToArray();

    public bool Shows(RouteKind kind) => _kinds[(int)kind];
    public bool Shows(RouteMode mode) => _modes[(int)mode];
    public bool Shows(RouteLeg leg) => Shows(leg.Kind) && Shows(leg.Mode);

    public event Action Changed;

    public void Set(RouteKind kind, bool on)
    {
        _kinds[(int)kind] = on;
        // Changed fires on every Set, even when the flag already had that value.
        Changed?.Invoke();
    }

    public void Set(RouteMode mode, bool on)
    {
        _modes[(int)mode] = on;
        Changed?.Invoke();
    }
}
