/*
 * Snapshots a city's yearly turnover: Turnover.Of copies the move and turnover totals from
 * FlowYear, counts households, and tallies occupied retail and manufacturing lots. The other
 * records are plain value bundles.
 */
using System;

namespace BrateTor.Sim;

public readonly record struct FireFacts(int Covered, int Room, int Staff, int Jobs);

public readonly record struct DepotFacts(int WayOut, int RailTiles, int Shipped);

public readonly record struct ShopFacts(int Customers, int Room, int Idle, int Short = 0);

public readonly record struct Turnover(
    long Moved,
    long Left,
    long Shops,
    long Factories,
    int Households,
    int ShopsOpen,
    int FactoriesOpen)
{
    public static Turnover Of(City city)
    {
        Flow flow = city.FlowYear;
        int shopsOpen = 0;
        int factoriesOpen = 0;

        foreach (Lot lot in city.Lots.All)
        {
            // Vacant lots are skipped, so ShopsOpen and FactoriesOpen count only occupied lots.
            if (LotTable.IsVacant(city.Map, lot))
                continue;
            if (lot.Zone == Zone.Retail)
            {
                shopsOpen++;
            }

            if (lot.Zone == Zone.Manufacturing)
                factoriesOpen++;
        }

        return new(
            flow.TurnoverMoves,
            flow.TurnoverLeft,
            flow.ShopTurnover,
            flow.FactoryTurnover,
            System.Linq.Enumerable.Count(city.Lots.Households),
            shopsOpen,
            factoriesOpen);
    }

    /// <summary>
    /// Guards the division: returns 0 when of is zero or negative, otherwise the ratio, e.g.
    /// Share(3, 12) is 0.25.
    /// </summary>
    public static double Share(long count, int of) =>
        of > 0 ? (double)count / of : 0;
}
