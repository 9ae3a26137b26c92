namespace BrateTor.Sim;

// One household-to-be walking to a lot. A seeker carries no job of its own.
public sealed record Arrival(ushort Lot, int LotAt, ushort Job, bool AtPlant, int JobAt, byte Residents,
    byte Workers, int ReadyTick, bool Moving = false, HeldJob Second = null, Household Mover = null,
    bool Seeker = false, Wealth Level = Wealth.Low, Wealth JobLevel = Wealth.Low, byte AtHome = 0)
{
    /// <summary>
    /// Recomputed from the fields on each read, so seekers still report a key.
    /// </summary>
    public int JobKey => First.Key;

    // How the arrival resolves its job and its slots. Pure data over the fields above.
    [System.Text.Json.Serialization.JsonIgnore]
    public HeldJob First => new(Job, AtPlant, JobAt, 0, JobLevel);

    /// <summary>
    /// Seekers occupy no slots; otherwise First's slot, then Second's when present.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IEnumerable<int> JobSlots => Seeker ? [] : Second != null ? [First.Slot, Second.Slot] : [First.Slot];
}
