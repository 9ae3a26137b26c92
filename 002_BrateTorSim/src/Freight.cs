/*
 * Holds the freight route for each lot plus summary totals. Lookups binary-search the routes, so
 * they must stay ordered by lot: Restore sorts them itself, and Replace leaves that to its caller.
 */
using System.Text.Json.Serialization;

namespace BrateTor.Sim;

public readonly record struct FreightTotals(int Lots, int Routed, int Jobs, long CostSum)
{
    /// <summary>The average route cost per job, in tiles.</summary>
    [JsonIgnore]
    public double MeanTiles => Jobs == 0 ? 0d : (double)CostSum / Jobs / 100d;
}

public sealed class FreightRoute
{
    public required ushort Lot { get; init; }
    public required int LotAt { get; init; }

    /// <summary>
    /// Depot is left out of the JSON when it is 0, and DepotAt and Rail are left out when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ushort Depot { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? DepotAt { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int[]? Rail { get; set; }

    public int Cost { get; set; }
    public int Shipped { get; set; }
    public int Waited { get; set; }
    public int[] Route { get; set; } = [];
}

/// <summary>The freight routes, kept sorted by lot so a lookup is a binary search.</summary>
public sealed class FreightTable
{
    private List<FreightRoute> _routes = [];

    public IReadOnlyList<FreightRoute> All => _routes;
    public FreightTotals Totals { get; private set; }

    public FreightRoute? For(ushort lot)
    {
        int low = 0, high = _routes.Count - 1;
        while (low <= high)
        {
            int mid = (low + high) / 2;
            if (_routes[mid].Lot == lot) return _routes[mid];
            if (_routes[mid].Lot < lot) low = mid + 1;
            else high = mid - 1;
        }
        // Returns null when no route has this lot.
        return null;
    }

    internal void Replace(List<FreightRoute> routes, FreightTotals totals)
    {
        // The list is kept as given, neither sorted nor copied.
        _routes = routes;
        Totals = totals;
    }

    public void Restore(IEnumerable<FreightRoute> routes, FreightTotals totals)
    {
        _routes = routes.OrderBy(r => r.Lot).ToList();
        Totals = totals;
    }
}
