namespace BrateTor.Sim;

/// <summary>
/// One period of purchases, totalled: how many home lots there were, how many were routed,
/// the households and how many were served, and what their trips cost between them.
/// </summary>
public readonly record struct ShoppingTotals(
    int HomeLots,
    int Routed,
    int Households,
    int Served,
    long CostSum,
    int Crowded = 0,
    int Down = 0)
{
    /// <summary>The mean purchase path, in tiles; zero if no lot was served.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double MeanTiles => Served == 0 ? 0.0 : CostSum / (double)Served / 100.0;
}
