using System.Globalization;

namespace BrateTor.Sim;

/// <summary>A letter the sim wrote: its kind, the tick it landed on, the numbers it carries in Values and whether
/// it has been read. Its id is "news." + index.</summary>
public sealed record NewsLetter(NewsKind Kind, int Tick, long[] Values, bool Read = false)
{
    public static string IdOf(int index) => "news." + index;

    /// <summary>
    /// NumberStyles.None rejects signs and spaces, and an overflowing index fails TryParse; both
    /// give -1. "news.12" gives 12 and "news.+3" gives -1.
    /// </summary>
    public static int IndexOf(string id) =>
        id.StartsWith("news.", StringComparison.Ordinal) && int.TryParse(id.AsSpan(5), NumberStyles.None, null, out int i) ? i : -1;

    /// <summary>How many ledger numbers these kinds carry; everything else carries one.</summary>
    public static int ValueCount(NewsKind kind) => kind switch
    {
        NewsKind.Debt => 2,
        NewsKind.Fires => 4,
        NewsKind.Crossings => 2,
        _ => 1
    };

    /// <summary>The kinds whose letters add up: fires and disasters.</summary>
    public static bool Adds(NewsKind kind) => kind is NewsKind.Fires or NewsKind.Disaster;
}

/// <summary>The day's activity grid: how many people live or work around each tile, and the densities that
/// activity supports.</summary>
public static class ActivityPass
{
    public static void Run(Map map, LotTable lots, BuildingTable buildings, Tuning t)
    {
        int w = map.Width, h = map.Height;

        // The day's counts per tile: a housing lot's residents, any other lot's jobs, and each building's jobs.
        int[] counts = new int[map.TileCount];
        foreach (Lot lot in lots.All)
        {
            int i = map.Index(lot.X, lot.Y);
            // Housing lots add residents and every other lot adds its jobs, all on the lot's own
            // tile.
            if (lot.Zone == Zone.Housing)
                foreach (Household household in lots.HouseholdsOn(lot.Id)) counts[i] += household.Residents;
            else counts[i] += Sectors.LotJobs(map, lot, t);
        }
        // A building outside the map adds nothing.
        foreach (Building building in buildings.All)
            if (map.InBounds(building.X, building.Y)) counts[map.Index(building.X, building.Y)] += building.Jobs;

        // Each tile's activity is the count within its full radius plus the count within half that radius,
        // read off a summed-area table of the counts (O(1) per tile).
        long[] sum = new long[(w + 1) * (h + 1)];
        // sum[(y+1)*(w+1)+x+1] holds the counts in rows 0..y and columns 0..x. Row 0 and column 0
        // stay zero, so Square needs no edge cases.
        for (int y = 0; y < h; y++)
        {
            long running = 0;
            for (int x = 0; x < w; x++)
            {
                running += counts[y * w + x];
                sum[(y + 1) * (w + 1) + x + 1] = sum[y * (w + 1) + x + 1] + running;
            }
        }

        // A negative radius acts as 0. With radius 5 the inner square has radius 2, and tiles
        // inside it count twice.
        int radius = Math.Max(0, t.ActivityRadius), inner = radius / 2;
        // The total is capped at 65535 before the ushort cast, so a busy area saturates instead of
        // wrapping.
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                map.Activity[y * w + x] = (ushort)Math.Min(ushort.MaxValue, Square(x, y, radius) + Square(x, y, inner));

        long Square(int x, int y, int r)
        {
            // The square is clipped to the map, with rx and by exclusive. At x = 0 and r = 2 it
            // covers columns 0..2.
            int lx = Math.Max(0, x - r), ly = Math.Max(0, y - r), rx = Math.Min(w, x + r + 1), by = Math.Min(h, y + r + 1);
            // Inclusion-exclusion over the four corners gives the square's total.
            return sum[by * (w + 1) + rx] - sum[ly * (w + 1) + rx] - sum[by * (w + 1) + lx] + sum[ly * (w + 1) + lx];
        }
    }

    /// <summary>A lot's activity, read off ActivityPass's day grid.</summary>
    public static int Of(Map map, Lot lot) => map.Activity[map.Index(lot.X, lot.Y)];

    /// <summary>Whether a tile's activity reaches a density's minimum.</summary>
    public static bool Suits(Map map, int i, Density density, Tuning t) => Suits(map, i, Zone.Housing, density, t);
    public static bool Suits(Map map, int i, Zone zone, Density density, Tuning t) => map.Activity[i] >= Densities.MinActivity(zone, density, t);

    /// <summary>The highest density of the zone, among those <paramref name="read"/>'s letters have unlocked, whose land value and
    /// activity minimums tile <paramref name="i"/> clears, else none.</summary>
    public static Density Supports(Map map, int i, IReadOnlyCollection<string> read, Tuning t, Zone zone = Zone.Housing)
    {
        Density best = Density.None;
        for (int density = 1; density <= Densities.Top(zone); density++)
        {
            // Office densities need an office type, the rest need building types; both need the unlock.
            if ((zone == Zone.Office ? Densities.OfficeType((Density)density) == default : Densities.Types((Density)density).Length == 0) || !Densities.Unlocked(zone, (Density)density, read, t)) continue;
            // The loop runs upward and a failing density does not stop the search, so best ends at
            // the highest density that passes.
            if (map.LandValue[i] >= Densities.MinLandValue(zone, (Density)density, t) && Suits(map, i, zone, (Density)density, t)) best = (Density)density;
        }
        return best;
    }
}
