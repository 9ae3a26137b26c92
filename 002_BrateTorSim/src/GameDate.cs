/*
 * Converts between tick counts and a 1-based year, month and day on a calendar of 8-tick days,
 * 30-day months and 12-month years.
 */
namespace BrateTor.Sim;

public readonly record struct GameDate(int Year, int Month, int Day)
{
    public const int TicksPerDay = 8;
    public const int DaysPerMonth = 30;
    public const int MonthsPerYear = 12;
    public const int TicksPerMonth = TicksPerDay * DaysPerMonth;
    public const int TicksPerYear = TicksPerMonth * MonthsPerYear;

    private static readonly string[] MonthNames =
        ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];

    /// <summary>
    /// Tick 2890 gives year 2 (2890 / 2880 + 1), month 1 (12 % 12 + 1) and day 2 (361 % 30 + 1).
    /// </summary>
    public static GameDate FromTick(int tick)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(tick);
        return new GameDate(
            tick / TicksPerYear + 1,
            tick / TicksPerMonth % MonthsPerYear + 1,
            tick / TicksPerDay % DaysPerMonth + 1);
    }

    /// <summary>
    /// Returns the first tick of the day, so 2890 maps back to 2888.
    /// </summary>
    public int ToTick() => (Year - 1) * TicksPerYear + (Month - 1) * TicksPerMonth + (Day - 1) * TicksPerDay;

    public string MonthName => MonthNames[Month - 1];
    public string MonthAndYear => $"{MonthName}, Year {Year}";
    public string Short => $"Y{Year} M{Month:00} D{Day:00}";

    public override string ToString() => $"{MonthName} {Day}, Year {Year}";
}
