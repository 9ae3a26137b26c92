/*
 * Keeps lots by id through the IdTable base and keeps households grouped per lot, and writes lot
 * state into the Map's tile layers (Lot, Built, Residents, Vacant, Sector, Burning). MoveIn and
 * MoveOut keep each lot's household list ordered by id and then spread the lot's resident total
 * over its tiles. HouseholdsVersion goes up on every change to the stored household set, so
 * readers can compare versions to see whether anything changed. Plant, Demolish and Resize stamp
 * lot ids and built density onto tiles. CountLeft tallies why households leave and vacates the lot
 * with the most common reason once its last household is gone.
 */
using System.Collections;

namespace BrateTor.Sim;

public sealed class LotTable : IdTable<Lot>
{
    protected override string Noun => "lot";
    /// <summary>
    /// A Vacant-layer value; SetVacant clears Vacated for it just as for 0, yet still empties the
    /// lot like any nonzero value.
    /// </summary>
    public const byte UnderConstruction = 255;
    /// <summary>
    /// Largest Vacated byte value plus one, so a Lot.Left array can be indexed directly by
    /// (byte)reason.
    /// </summary>
    public static readonly int ReasonCount = System.Enum.GetValues<Vacated>().Max(v => (byte)v) + 1;
    public int NextHouseholdId { get; private set; } = 1;
    public int HouseholdsVersion { get; private set; }
    /// <summary>
    /// Keyed by lot id and sorted, so Households enumerates lot by lot; each list is kept in
    /// ascending household id, and lots with no households have no entry.
    /// </summary>
    readonly SortedDictionary<ushort, List<Household>> _households = [];

    public IEnumerable<Household> Households => _households.Values.SelectMany(h => h);
    /// <summary>
    /// A lot with no entry yields an empty list; otherwise the stored list itself is returned.
    /// </summary>
    public IReadOnlyList<Household> HouseholdsOn(ushort lot)
        => _households.TryGetValue(lot, out var households) ? households : [];
    public int WorkersOn(ushort lot) => HouseholdsOn(lot).Sum(h => h.Workers);

    /// <summary>
    /// Takes the next id from NextHouseholdId, builds the household and hands it to the overload
    /// below.
    /// </summary>
    public Household MoveIn(Map map, Lot lot, byte residents, byte workers,
        int happiness = Household.NoHappiness, Wealth level = Wealth.Low, byte atHome = 0)
        => MoveIn(map, lot, new Household(NextHouseholdId++, lot.Id, residents, workers)
            { Happiness = happiness, Level = level, AtHome = atHome });
    public Household MoveIn(Map map, Lot lot, Household household)
    {
        // A record `with` copy is stored when the lot differs, so callers should keep the returned
        // instance rather than the one they passed.
        var moved = household.Lot == lot.Id ? household : household with { Lot = lot.Id };
        if (!_households.TryGetValue(lot.Id, out var households))
            _households[lot.Id] = households = new List<Household>();
        // Inserts before the first larger id: ids [2,5,9] with new id 6 give index 2 and
        // [2,5,6,9]; -1 means append.
        int insert = households.FindIndex(h => h.Id > moved.Id);
        households.Insert(insert < 0 ? households.Count : insert, moved);
        Spread(map, lot);
        HouseholdsVersion++;
        return moved;
    }

    public void MoveOut(Map map, Lot lot, Household household)
    {
        // The dictionary indexer throws if the lot has no household list.
        var households = _households[lot.Id];
        households.Remove(household);
        // Drops the empty list so only lots with households stay in the dictionary.
        if (households.Count == 0) _households.Remove(lot.Id);
        Spread(map, lot);
        HouseholdsVersion++;
    }

    /// <summary>
    /// Rebuilds the lists in lot-then-id order to match what MoveIn keeps; Spread is not run, so
    /// the map's Residents layer is left as it is.
    /// </summary>
    public void RestoreHouseholds(IEnumerable<Household> households, int nextId)
    {
        _households.Clear();
        foreach (var h in households.OrderBy(h => h.Lot).ThenBy(h => h.Id))
        {
            if (!_households.TryGetValue(h.Lot, out var list))
                _households[h.Lot] = list = new List<Household>();
            list.Add(h);
        }
        NextHouseholdId = nextId;
        HouseholdsVersion++;
    }

    /// <summary>
    /// Divides the lot's resident total over its tiles, with the remainder going one each to the
    /// first tiles: 7 residents on area 3 give each 2, left 1, so tiles get 3, 2, 2.
    /// </summary>
    void Spread(Map map, Lot lot)
    {
        int people = HouseholdsOn(lot.Id).Sum(h => h.Residents);
        int each = people / lot.Area, left = people % lot.Area;
        foreach (var t in lot.Tiles())
        { map.Residents[map.Index(t.X, t.Y)] = (ushort)(each + (left > 0 ? 1 : 0)); left--; }
    }

    public Lot Add(Zone zone, int x, int y, int w, int h, Facing facing, byte variant)
        => Add(id => new Lot(id, zone, x, y, w, h, facing, variant));
    /// <summary>
    /// Adds the lot, stamps its id and built density, clears any household, fire and tile state on
    /// its footprint, then sets the sector and removes forest from every tile unless the sector is
    /// Forestry.
    /// </summary>
    public Lot Plant(Map map, Zone zone, LotPlacement p, byte variant,
        Density built, HomeType type = HomeType.None, Sector sector = Sector.General)
    {
        var lot = Add(zone, p.X, p.Y, p.W, p.H, p.Facing, variant);
        lot.Type = type;
        Stamp(map, lot, lot.Id, (byte)built);
        Empty(map, lot);
        foreach (var t in lot.Tiles())
        {
            int i = map.Index(t.X, t.Y);
            map.Sector[i] = (byte)sector;
            if (sector != Sector.Forestry) Forest.Clear(map, i);
        }
        return lot;
    }

    /// <summary>
    /// Zeroes Lot and Built on the lot's tiles, empties it, resets Sector and only then removes the
    /// lot from the table.
    /// </summary>
    public void Demolish(Map map, ushort id)
    {
        var lot = Get(id);
        Stamp(map, lot, 0, 0);
        Empty(map, lot);
        foreach (var t in lot.Tiles()) map.Sector[map.Index(t.X, t.Y)] = 0;
        Remove(id);
    }

    public Lot Resize(Map map, Lot lot, LotPlacement p)
    {
        // Read before the old footprint is cleared, since the lot's top-left tile may fall outside
        // the new footprint.
        var built = map.Built[map.Index(lot.X, lot.Y)];
        var resized = lot with { X = p.X, Y = p.Y, W = p.W, H = p.H, Facing = p.Facing };
        Replace(resized);
        // Clearing the old footprint before stamping the new one means overlapping tiles end up
        // with the lot id rather than 0.
        Stamp(map, lot, 0, 0);
        Stamp(map, resized, resized.Id, built);
        return resized;
    }

    /// <summary>
    /// Flood fill over the eight neighbours collecting tiles with the same lot id as tile i; a tile
    /// with no lot returns only itself, and the result is in ascending index order.
    /// </summary>
    public static List<int> TilesOn(Map map, int i)
    {
        ushort id = map.Lot[i];
        var tiles = new List<int> { i };
        if (id == 0) return tiles;
        var seen = new HashSet<int> { i };
        for (int n = 0; n < tiles.Count; n++)
        {
            int x = tiles[n] % map.Width, y = tiles[n] / map.Width;
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    if (map.InBounds(x + dx, y + dy) && map.Lot[map.Index(x + dx, y + dy)] == id
                        && seen.Add(map.Index(x + dx, y + dy)))
                        tiles.Add(map.Index(x + dx, y + dy));
        }
        tiles.Sort();
        return tiles;
    }

    public static void SetBuilt(Map map, Lot lot, Density built) => Stamp(map, lot, lot.Id, (byte)built);

    /// <summary>
    /// True only when Mid households strictly outnumber all others, so a tie or an empty set gives
    /// false.
    /// </summary>
    public static bool MostlyMid(IEnumerable<Household> households)
    { int mid = 0, hated = 0; foreach (var h in households) if (h.Level == Wealth.Mid) mid++; else hated++; return mid > hated; }

    /// <summary>
    /// Looks only at the lot's top-left tile, which SetVacant keeps equal to the rest of the
    /// footprint.
    /// </summary>
    public static bool IsVacant(Map map, Lot lot) => map.Vacant[map.Index(lot.X, lot.Y)] != 0;
    public static bool IsUnderConstruction(Map map, Lot lot)
        => map.Vacant[map.Index(lot.X, lot.Y)] == UnderConstruction;

    public void SetVacant(Map map, Lot lot, byte value)
    {
        if (value is 0 or UnderConstruction) lot.Vacated = Vacated.None;
        // Emptying also writes 0 to Vacant, so the loop below must run after it to leave the new
        // value.
        if (value != 0) Empty(map, lot);
        foreach (var t in lot.Tiles()) map.Vacant[map.Index(t.X, t.Y)] = value;
    }

    public void CountLeft(Map map, Lot lot, Vacated why)
    {
        // Created on first use and discarded by Empty, so counts only cover departures since the
        // lot was last emptied.
        var left = lot.Left ??= new int[ReasonCount];
        left[(byte)why]++;
        // Counting continues while households remain; the lot is vacated only when the last one
        // has left.
        if (HouseholdsOn(lot.Id).Count > 0) return;
        var tallied = why;
        // Only a strictly larger count replaces the current pick, so `why` wins ties: counts
        // [0,2,2] with why = 1 keep 1.
        for (int i = 0; i < left.Length; i++) if (left[i] > left[(byte)tallied]) tallied = (Vacated)(byte)i;
        Vacate(map, lot, tallied);
    }

    public void Vacate(Map map, Lot lot, Vacated why)
    { SetVacant(map, lot, 1); lot.Vacated = why; }

    void Empty(Map map, Lot lot)
    {
        // The version changes only if the lot actually had households.
        if (_households.Remove(lot.Id)) HouseholdsVersion++;
        lot.Fire = 0;
        lot.Left = null;
        foreach (var t in lot.Tiles())
        {
            int i = map.Index(t.X, t.Y);
            map.Residents[i] = 0;
            map.Vacant[i] = 0;
            map.Burning[i] = 0;
        }
    }

    /// <summary>
    /// Writes the given id and density to every tile of the lot's footprint; id 0 and density 0
    /// clear them.
    /// </summary>
    static void Stamp(Map map, Lot lot, ushort id, byte built)
    {
        foreach (var t in lot.Tiles())
        {
            int i = map.Index(t.X, t.Y);
            map.Lot[i] = id;
            map.Built[i] = built;
        }
    }
}
