using BrateTor.Sim;

namespace BrateTor.Game.UI;

/// <summary>
/// Formatting that is about what a thing <i>means</i> rather than where the words come from — the sort of thing
/// both the situation panel and a building's own window need, so it is not one of their private helpers.
/// </summary>
public static class Names
{
    /// <summary>A level of a cell, localised: what the build brush's menu offers and a rule or a plot shows.</summary>
    public static string Density(Zone zone, Density density) => (zone, density) switch
    {
        (Zone.Housing,       BrateTor.Sim.Density.Single)   => Strings.Get("common.density.housing.single"),
        (Zone.Housing,       BrateTor.Sim.Density.Multi)    => Strings.Get("common.density.housing.multi"),
        (Zone.Housing,       BrateTor.Sim.Density.WalkUp)   => Strings.Get("common.density.housing.walk_up"),
        (Zone.Housing,       BrateTor.Sim.Density.MidRise)  => Strings.Get("common.density.housing.mid_rise"),
        (Zone.Housing,       BrateTor.Sim.Density.HighRise) => Strings.Get("common.density.housing.high_rise"),
        (Zone.Housing,       BrateTor.Sim.Density.Tower)    => Strings.Get("common.density.housing.tower"),
        (Zone.Retail,        BrateTor.Sim.Density.Single)   => Strings.Get("common.density.retail.neighborhood"),
        (Zone.Retail,        BrateTor.Sim.Density.Multi)    => Strings.Get("common.density.retail.community"),
        (Zone.Retail,        BrateTor.Sim.Density.WalkUp)   => Strings.Get("common.density.retail.regional"),
        (Zone.Manufacturing, BrateTor.Sim.Density.Single)   => Strings.Get("common.density.production.low"),
        (Zone.Manufacturing, BrateTor.Sim.Density.Multi)    => Strings.Get("common.density.production.medium"),
        (Zone.Manufacturing, BrateTor.Sim.Density.WalkUp)   => Strings.Get("common.density.production.high"),
        (Zone.Office,        BrateTor.Sim.Density.Single)   => Strings.Get("common.density.office.park"),
        (Zone.Office,        BrateTor.Sim.Density.Multi)    => Strings.Get("common.density.office.walk_up"),
        (Zone.Office,        BrateTor.Sim.Density.WalkUp)   => Strings.Get("common.density.office.mid_rise"),
        (Zone.Office,        BrateTor.Sim.Density.MidRise)  => Strings.Get("common.density.office.high_rise"),
        (Zone.Office,        BrateTor.Sim.Density.HighRise) => Strings.Get("common.density.office.tower"),
        _                                      => Strings.Get("common.density.none"),
    };

    private static readonly string[] MonthKeys =
    [
        "common.month.jan", "common.month.feb", "common.month.mar", "common.month.apr",
        "common.month.may", "common.month.jun", "common.month.jul", "common.month.aug",
        "common.month.sep", "common.month.oct", "common.month.nov", "common.month.dec",
    ];

    /// <summary>The date, day, month and year: "1 Jan 1900", with its month in the current language.</summary>
    public static string Date(GameDate d) => Strings.Get("common.date", ("month", Month(d.Month)), ("day", d.Day), ("year", Year(d.Year)));

    /// <summary>Just the month, the year: "mar 1900", with its month in the current language.</summary>
    public static string MonthAndYear(GameDate d) => Strings.Get("common.date.month", ("month", Month(d.Month)), ("year", Year(d.Year)));

    /// <summary>A calendar day, month and year: "1 mar 1900", with its month in the current language.</summary>
    public static string Day(System.DateOnly d) => Strings.Get("common.date.calendar", ("month", Month(d.Month)), ("day", d.Day), ("year", Year(d.Year)));

    /// <summary>The year as a plain number, without group separators, in the current culture.</summary>
    private static string Year(int year) => year.ToString(Strings.Culture);

    /// <summary>A three-letter month, localised: one entry per month in the sim rather than one message per pair.</summary>
    public static string Month(int month) => Strings.Get(MonthKeys[System.Math.Clamp(month, 1, 12) - 1]);

    /// <summary>Dollars, whole and punctuated: "$1,234", negatives with a minus sign.</summary>
    public static string Money(long dollars) => dollars >= 0
        ? Strings.Get("common.money", ("amount", dollars))
        : Strings.Get("common.money.negative", ("amount", -dollars));

    /// <summary>
    /// A sum of dollars: a whole sum as it is, anything else to the cent.
    /// </summary>
    public static string Money(double dollars)
    {
        // A whole sum takes the long overload, so 12.0 shows as "$12", not "$12.00".
        if (dollars == System.Math.Floor(dollars))
        {
            return Money((long)dollars);
        }
        // The sign is dropped here and carried by the choice of message, so -3.25 becomes "3.25"
        // inside the negative form.
        var amount = System.Math.Abs(dollars).ToString("N2", Strings.Culture);
        return Strings.Get(dollars < 0 ? "common.money.negative" : "common.money", ("amount", amount));
    }
}
