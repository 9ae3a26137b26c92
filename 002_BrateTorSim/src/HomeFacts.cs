/*
 * Rolls one building's per-household facts up into building-level figures: the student total, the
 * rounded mean and the lowest happiness, households per wealth level, and each mood component
 * averaged across households. Every figure is recomputed from Households on each read. The record
 * stores no totals of its own.
 */
namespace BrateTor.Sim;


/// <summary>
/// One building's residents as the mood model sees them, together with the services, the shop and the
/// commute around the home.
/// </summary>
public sealed record HomeFacts(HouseholdFacts[] Households, bool Served, double ShopTiles,
    double Service = 1.0, bool Schooled = false, double SchoolTiles = 0, double SchoolService = 0,
    bool Treated = false, double ClinicTiles = 0, double Health = 0,
    MidShopFacts? MidShop = null, ushort Shop = 0,
    bool FarFromWork = true)
{
    /// <summary>
    /// Adds up each household's students; an empty Households array gives 0.
    /// </summary>
    public int Students => System.Linq.Enumerable.Sum(Households, h => h.Students);
    /// <summary>
    /// Averages the integer happiness values as a double, then rounds halves away from zero, so a
    /// mean of 2.5 becomes 3 and -2.5 becomes -3. Average throws when Households is empty.
    /// </summary>
    public int Happiness => (int)System.Math.Round(System.Linq.Enumerable.Average(Households, h => h.Happiness), System.MidpointRounding.AwayFromZero);
    /// <summary>
    /// Min throws on an empty Households array.
    /// </summary>
    public int Lowest => System.Linq.Enumerable.Min(Households, h => h.Happiness);
    /// <summary>
    /// Returns 0 when no household has the given level.
    /// </summary>
    public int Count(Wealth level) => System.Linq.Enumerable.Count(Households, h => h.Level == level);

    /// <summary>The components averaged across the households — the mood panel's per-home breakdown.</summary>
    public Mood MeanMood => new Mood(
        System.Linq.Enumerable.Average(Households, h => h.Mood.Base), System.Linq.Enumerable.Average(Households, h => h.Mood.Desirability), System.Linq.Enumerable.Average(Households, h => h.Mood.Commute),
        System.Linq.Enumerable.Average(Households, h => h.Mood.NoShop), System.Linq.Enumerable.Average(Households, h => h.Mood.Jobless), System.Linq.Enumerable.Average(Households, h => h.Mood.NoPower),
        System.Linq.Enumerable.Average(Households, h => h.Mood.SecondJobless), System.Linq.Enumerable.Average(Households, h => h.Mood.NoSchool), System.Linq.Enumerable.Average(Households, h => h.Mood.NoClinic),
        System.Linq.Enumerable.Average(Households, h => h.Mood.ShopSpan), System.Linq.Enumerable.Average(Households, h => h.Mood.SchoolSpan), System.Linq.Enumerable.Average(Households, h => h.Mood.ClinicSpan), System.Linq.Enumerable.Average(Households, h => h.Mood.Crime), System.Linq.Enumerable.Average(Households, h => h.Mood.NoWater), System.Linq.Enumerable.Average(Households, h => h.Mood.ShopDown), false);
}
