namespace BrateTor.Sim;

/// <summary>Running counts of fires and engine runs, as kept by FireBook
/// and handed to FireBook.Restore.</summary>
public readonly record struct FireTotals(long Started = 0, long PutOut = 0,
    long BurnedDown = 0, long HouseholdsLost = 0, long Spread = 0,
    long Sent = 0, long Arrived = 0, long WaitTicks = 0)
{
    /// <summary>Mean wait ticks per engine that arrived.
    /// 0 while none has.</summary>
    public double MeanResponse => Arrived == 0 ? 0 : (double)WaitTicks / Arrived;

    public static FireTotals operator +(FireTotals a, FireTotals b) =>
        new(a.Started + b.Started, a.PutOut + b.PutOut, a.BurnedDown + b.BurnedDown,
            a.HouseholdsLost + b.HouseholdsLost, a.Spread + b.Spread, a.Sent + b.Sent,
            a.Arrived + b.Arrived, a.WaitTicks + b.WaitTicks);
}

/// <summary>One engine in being.</summary>
public sealed class FireEngine
{
    public int Id { get; set; }
    public ushort Station { get; set; }
    /// <summary>The burning lot it is bound for or working at.</summary>
    public ushort Lot { get; set; }
    public EngineState State { get; set; }
    /// <summary>Offset into Route.</summary>
    public int At { get; set; }
    /// <summary>Ticks into the current leg, counted up toward Route[At + 1].</summary>
    public int Progress { get; set; }
    /// <summary>Ticks into putting out.</summary>
    public int Worked { get; set; }
    public int[] Route { get; set; } = Array.Empty<int>();
}

/// <summary>An engine as the renderer needs to see it.</summary>
public readonly record struct EngineView(int Id, ushort Station, ushort Lot,
    EngineState State, int[] Route, float Along);

/// <summary>
/// Keeps the fire service's running counts, each live fire's spread, and the engines now out.
/// </summary>
public sealed class FireBook
{
    public FireTotals Totals { get; internal set; }

    /// <summary>Fire id to the number of lots it has reached, 1 when it starts.
    /// Sorted by key.</summary>
    public IReadOnlyDictionary<int, int> Reached => _reached;

    public IReadOnlyList<FireEngine> Engines => _engines;

    internal int Start()
    {
        Totals += new FireTotals(Started: 1);
        // Fire ids come from the running Started count, so they begin at 1 and carry on from
        // restored totals.
        int id = (int)Totals.Started;
        _reached[id] = 1;
        return id;
    }

    /// <summary>Whether a fire is still short of Tuning.FireSpreadMax. An unknown
    /// fire counts as having reached none.</summary>
    internal bool CanSpread(int fire, Tuning t) => _reached.GetValueOrDefault(fire) < t.FireSpreadMax;

    /// <summary>
    /// A fire with no count yet goes to 1.
    /// </summary>
    internal void Spread(int fire) => _reached[fire] = _reached.GetValueOrDefault(fire) + 1;

    internal FireEngine Send(ushort station, ushort lot, int[] route)
    {
        Totals += new FireTotals(Sent: 1);
        // Engine ids follow the Sent count in the same way.
        var engine = new FireEngine { Id = (int)Totals.Sent, Station = station, Lot = lot, Route = route };
        _engines.Add(engine);
        return engine;
    }

    /// <summary>
    /// Removes this exact instance. An engine not in the list is ignored, and no total changes.
    /// </summary>
    internal void Home(FireEngine engine) => _engines.Remove(engine);

    /// <summary>Drop the count of every fire not named in
    /// <paramref name="burning"/>.</summary>
    internal void Forget(IEnumerable<int> burning)
    {
        var live = burning.ToHashSet();
        // The keys are copied first because removing from the dictionary while enumerating it
        // would throw.
        foreach (int id in _reached.Keys.Where(id => !live.Contains(id)).ToList())
            _reached.Remove(id);
    }

    /// <summary>
    /// Replaces everything rather than adding to it. A null reached or engines leaves that part
    /// empty, and the engines given are kept as they are, not copied.
    /// </summary>
    public void Restore(FireTotals totals, IReadOnlyDictionary<int, int>? reached, IEnumerable<FireEngine>? engines = null)
    {
        Totals = totals;
        _reached.Clear();
        foreach (var (id, fire) in reached ?? new Dictionary<int, int>())
            _reached[id] = fire;
        _engines.Clear();
        _engines.AddRange(engines ?? Array.Empty<FireEngine>());
    }

    private readonly SortedDictionary<int, int> _reached = new();
    private readonly List<FireEngine> _engines = new();
}
