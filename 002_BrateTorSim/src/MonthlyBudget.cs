using System.Text.Json.Serialization;

namespace BrateTor.Sim;

/// <summary>
/// One row of the ledger: a cycle's taxes and upkeep, or a month's, summed cycle by cycle.
/// Upkeep comes off income (the net is what a month's close adds to funds); capital is what
/// commands cost when they were applied, booked here by line and already taken from funds.
/// </summary>
/// <remarks>
/// Ribbons (roads, rail, paths, power lines) keep their upkeep in their own fields; the
/// <see cref="Upkeep"/> row splits <see cref="BuildingUpkeep"/> by building line, so its ribbon
/// entries stay zero. Old saves carry no rows (null) and read as zeros.
/// </remarks>
public sealed record MonthlyBudget
{
    /// <summary>The tick of the row's last cycle; a closed month's is the tick it closed on.</summary>
    public int Tick { get; init; }
    /// <summary>Income less expense.</summary>
    public long Net { get; init; }
    public long HousingTaxLow { get; init; }
    public long HousingTaxMid { get; init; }
    public long RetailTax { get; init; }
    public long OfficeTax { get; init; }
    public long ManufacturingTax { get; init; }
    public long MiningTax { get; init; }
    public long FarmingTax { get; init; }
    public long ForestryTax { get; init; }
    /// <summary>The resource sites' tax: mining, farming and forestry together.</summary>
    public long ExtractionTax { get; init; }
    public long RoadUpkeep { get; init; }
    public long RailUpkeep { get; init; }
    public long PathUpkeep { get; init; }
    public long LineUpkeep { get; init; }
    /// <summary>Every building's upkeep; <see cref="Upkeep"/> splits it by line.</summary>
    public long BuildingUpkeep { get; init; }
    /// <summary>Funds when the month opened; null on a cycle's row.</summary>
    public long? StartFunds { get; init; }
    /// <summary>Building upkeep by <see cref="BudgetLine"/>.</summary>
    public long[]? Upkeep { get; init; }
    /// <summary>Capital outlay by <see cref="BudgetLine"/>.</summary>
    public long[]? Capital { get; init; }

    [JsonIgnore]
    public long Income => HousingTaxLow + HousingTaxMid + RetailTax + OfficeTax + ManufacturingTax + ExtractionTax;

    [JsonIgnore]
    public long Expense => RoadUpkeep + RailUpkeep + PathUpkeep + LineUpkeep + BuildingUpkeep;

    /// <summary>All the capital the row booked.</summary>
    [JsonIgnore]
    public long CapitalOutlay => Capital?.Sum() ?? 0;

    /// <summary>What funds moved by over the row: the net, less the capital already spent.</summary>
    [JsonIgnore]
    public long FundsChange => Net - CapitalOutlay;

    /// <summary>A line's upkeep: a ribbon's own field, or the building row's entry.</summary>
    public long ExpenseOf(BudgetLine line) => line switch
    {
        BudgetLine.Roads => RoadUpkeep,
        BudgetLine.Rail => RailUpkeep,
        BudgetLine.Paths => PathUpkeep,
        BudgetLine.PowerLines => LineUpkeep,
        _ => Upkeep?[(int)line] ?? 0,
    };

    public long CapitalOf(BudgetLine line) => Capital?[(int)line] ?? 0;

    /// <summary>A month's empty row, opened at <paramref name="tick"/> with the funds as they stand.</summary>
    public static MonthlyBudget Opening(int tick, long funds) => new()
    {
        Tick = tick,
        StartFunds = funds,
        Upkeep = new long[BudgetLines.Count],
        Capital = new long[BudgetLines.Count],
    };

    /// <summary>This row with a cycle's figures added; it takes the cycle's tick and keeps its
    /// own start funds.</summary>
    public MonthlyBudget Plus(MonthlyBudget cycle) => this with
    {
        Tick = cycle.Tick,
        Net = Net + cycle.Net,
        HousingTaxLow = HousingTaxLow + cycle.HousingTaxLow,
        HousingTaxMid = HousingTaxMid + cycle.HousingTaxMid,
        RetailTax = RetailTax + cycle.RetailTax,
        OfficeTax = OfficeTax + cycle.OfficeTax,
        ManufacturingTax = ManufacturingTax + cycle.ManufacturingTax,
        MiningTax = MiningTax + cycle.MiningTax,
        FarmingTax = FarmingTax + cycle.FarmingTax,
        ForestryTax = ForestryTax + cycle.ForestryTax,
        ExtractionTax = ExtractionTax + cycle.ExtractionTax,
        RoadUpkeep = RoadUpkeep + cycle.RoadUpkeep,
        RailUpkeep = RailUpkeep + cycle.RailUpkeep,
        PathUpkeep = PathUpkeep + cycle.PathUpkeep,
        LineUpkeep = LineUpkeep + cycle.LineUpkeep,
        BuildingUpkeep = BuildingUpkeep + cycle.BuildingUpkeep,
        Upkeep = Add(Upkeep, cycle.Upkeep),
        Capital = Add(Capital, cycle.Capital),
    };

    /// <summary>This row with <paramref name="cost"/> more booked to a capital line.</summary>
    public MonthlyBudget WithCapital(BudgetLine line, long cost)
    {
        var capital = Sum(Capital, null);
        capital[(int)line] += cost;
        return this with { Capital = capital };
    }

    /// <summary>Two rows added entry by entry; null when both are missing.</summary>
    private static long[]? Add(long[]? a, long[]? b) => a is null && b is null ? null : Sum(a, b);

    /// <summary>Two rows added entry by entry into a new array, a missing row counting as zeros.</summary>
    private static long[] Sum(long[]? a, long[]? b)
    {
        var sum = new long[BudgetLines.Count];
        for (int i = 0; i < sum.Length; i++)
            sum[i] = (a is not null && i < a.Length ? a[i] : 0) + (b is not null && i < b.Length ? b[i] : 0);
        return sum;
    }
}
