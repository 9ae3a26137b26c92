using System.Linq;

namespace BrateTor.Sim;

/// <summary>The route a home takes to serve someone (a shop, treatment, or police call).</summary>
/// <remarks>
/// The travel fields are filled in when a table is built. <see cref="Service"/> is the share
/// of trips along the route that succeed.
/// </remarks>
public abstract class ServiceRoute
{
    /// <summary>The serving lot one row describes.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public ushort Target { get; protected init; }

    /// <summary>The serving lot's reference point.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int TargetAt { get; protected init; }

    /// <summary>The home this row starts from.</summary>
    public required ushort Home { get; init; }

    /// <summary>The home lot's reference point — where the travel starts.</summary>
    public required int HomeAt { get; init; }

    /// <summary>Its purchase path cost.</summary>
    public int Cost { get; set; }

    /// <summary>What this trip travels on.</summary>
    public TripMode Mode { get; set; }

    /// <summary>How long the trip waited to find a way in.</summary>
    public int Waited { get; set; }

    /// <summary>The tiles walked, empty if none was reachable.</summary>
    public int[] Route { get; set; } = [];

    /// <summary>The share of trips that succeed.</summary>
    public double Service { get; set; } = 1;
}

/// <summary>
/// One shop that can see a given home: its purchase path and the wealth level it serves.
/// </summary>
public sealed class ShopRoute : ServiceRoute
{
    /// <summary>The wealth level this shop serves.</summary>
    public Wealth Level { get; init; }

    /// <summary>The shop one row describes.</summary>
    public required ushort Shop { get => Target; init => Target = value; }

    /// <summary>The shop's reference point.</summary>
    public required int ShopAt { get => TargetAt; init => TargetAt = value; }
}

/// <summary>A table of service routes, sorted by home.</summary>
/// <remarks>One implementation per service, sharing the machinery that is common to all of them.</remarks>
public abstract class RouteTable<T> where T : ServiceRoute
{
    /// <summary>Sorted by Home, then the subclass order.</summary>
    private List<T> _routes = [];

    /// <summary>Everything, for diagnostics. Not for hot paths — use <see cref="Rows"/> and <see cref="For"/>.</summary>
    public IReadOnlyList<T> All => _routes;

    /// <summary>The home's first row, or <see langword="null"/>.</summary>
    public T For(ushort home)
    {
        // First returns the index of the home's first row, or where it would go, so the row found
        // must still be checked against the home.
        var i = First(home);
        return i < _routes.Count && _routes[i].Home == home ? _routes[i] : null;
    }

    /// <summary>Every row of one home.</summary>
    public IEnumerable<T> Rows(ushort home)
    {
        // Rows of one home are contiguous because the table is sorted by home; the loop stops at
        // the first row of another home.
        for (var i = First(home); i < _routes.Count && _routes[i].Home == home; i++)
            yield return _routes[i];
    }
    /// <summary>The mean probability that a trip from the home succeeds. Zero for a home nothing sees.</summary>
    public double ServiceOf(ushort home)
    {
        var total = 0.0;
        var n = 0;
        foreach (var r in Rows(home)) { total += r.Service; n++; }
        // A plain mean over the home's rows, unweighted; the zero-row case avoids a division by
        // zero.
        return n == 0 ? 0.0 : total / n;
    }
    /// <summary>The first row of <paramref name="home"/> — the binary search both lookups start from.</summary>
    private int First(ushort home)
    {
        // Lower-bound search over rows sorted by Home. With homes [2, 2, 5], home 2 gives 0 and
        // home 3 gives 2, the row of home 5.
        var lo = 0;
        var hi = _routes.Count;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (_routes[mid].Home < home) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }

    /// <summary>Replaces the table with rows already in order.</summary>
    protected void SetRoutes(List<T> routes) => _routes = routes;

    /// <summary>Orders a saved table by home, then <see cref="Order"/>.</summary>
    protected void RestoreRoutes(IEnumerable<T> routes) =>
        _routes = routes.OrderBy(r => r.Home).ThenBy(Order).ToList();

    /// <summary>Orders the rows of one home; subclasses impose their own order.</summary>
    protected virtual int Order(T route) => 0;
}

/// <summary>The <see cref="ShopRoute"/> table, with its aggregate sales.</summary>
public sealed class ShopRouteTable : RouteTable<ShopRoute>
{
    /// <summary>How many lots bought, and at what cost. Read-only — the table owns it.</summary>
    public ShoppingTotals Totals { get; private set; }

    /// <summary>The shop one level serves for a home, or <see langword="null"/>.</summary>
    public ShopRoute For(ushort home, Wealth level) =>
        Rows(home).FirstOrDefault(r => r.Level == level);

    /// <summary>How good the shop of a level is from one home; zero if none sees it.</summary>
    public double ServiceOf(ushort home, Wealth level) => For(home, level)?.Service ?? 0;

    /// <summary>Groups rows of one home by level.</summary>
    protected override int Order(ShopRoute route) => (byte)route.Level;

    // Sales are atomic with the table so a save never records one without the other.
    internal void Replace(List<ShopRoute> routes, ShoppingTotals totals)
    {
        // The list is kept as given, not sorted or copied, so the caller must pass rows already
        // ordered by home, then level, and not change them afterwards.
        SetRoutes(routes);
        Totals = totals;
    }

    public void Restore(IEnumerable<ShopRoute> routes, ShoppingTotals totals)
    {
        // Saved rows are sorted here, so the lookups work whatever order they were saved in.
        RestoreRoutes(routes);
        Totals = totals;
    }
}
