namespace BrateTor.Sim;

/// <summary>
/// How a job's place of work is keyed: the zone's own building, or a heat plant.
/// </summary>
/// <remarks>
/// The key says which table to look it up in before the number means anything — without it
/// a plant would be read as whatever zone sits there.
/// </remarks>
public static class JobSlot
{
    /// <summary>
    /// Plant keys run from 0x10000 up to MidBit. Adding MidBit lifts any key above both ranges, so
    /// Key and Level can undo it.
    /// </summary>
    private const int MidBit = 0x20000;

    /// <summary>The key for <paramref name="level"/>'s slot in <paramref name="key"/>'s
    /// building: its own slot when it has one, else the low slot it has always had.</summary>
    public static int Of(int key, Wealth level) => level == Wealth.Mid ? key + MidBit : key;

    /// <summary>Strips the wealth level off <paramref name="slot"/>.</summary>
    public static int Key(int slot) => slot >= MidBit ? slot - MidBit : slot;

    /// <summary>
    /// Every level but Mid is stored unchanged by Of, so any slot under MidBit reads as Low.
    /// </summary>
    public static Wealth Level(int slot) => slot >= MidBit ? Wealth.Mid : Wealth.Low;

    /// <summary>True for a heat plant's slot.</summary>
    public static bool IsPlant(int slot) => slot is >= 0x10000 and < MidBit;
}
