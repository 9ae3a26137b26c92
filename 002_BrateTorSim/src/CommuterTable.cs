using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateTor.Sim;

/// <summary>
/// Workers counts every group, but Routed and Cost only those with a positive cost, so MeanTiles
/// averages routed workers alone: 3 workers at cost 250 give Cost 750, Routed 3, MeanTiles 2.5.
/// </summary>
public readonly record struct LotCommute(
    int Workers, int Routed, long Cost, int Mid = 0, int Walking = 0, int Riding = 0)
{
    /// The low-income workers: parity's lowWorkers.
    public int Low => Workers - Mid;

    /// The mean one-way commute in walk tiles (parity commuteTiles / 100), or null.
    public double? MeanTiles => Routed != 0 ? (double)Cost / Routed / 100.0 : null;
}

/// The commutes, answered per person of a home and per worker of a job. Rebuilt whenever the homed
/// groups change so a caller never reads one that is half a recompute.
public sealed class CommuterTable
{
    /// <summary>
    /// Kept in (Home, Id) order: Add inserts into that order and Restore sorts to it.
    /// </summary>
    private List<CommuteGroup> _groups = new();

    /// <summary>The next group id (dense, never reused): trips key on it, and it outlives
    /// compactions, so a saved trip never names a group that was renumbered.</summary>
    public int NextId { get; private set; } = 1;

    public IReadOnlyList<CommuteGroup> All => _groups;
    public int Count => _groups.Count;

    /// Bumped on every recompute; the renderer keys its cache on it so a trip that has not moved
    /// since the last recompute is drawn from the previous corridor render.
    public int Version { get; private set; }

    /// Issue the next group id.
    public int TakeId() => NextId++;

    /// The groups one home lot sends, in slot order.
    public IEnumerable<CommuteGroup> From(ushort home) => _groups.Where(g => g.Home == home);

    /// The groups that hold one job lot, in home order: at the job the map shows, at the home the
    /// worker's own door - the "I live here" projection of the same numbers. A workplace row's,
    /// not a lot's: the retail split depends on the lot's capacity, so the caller passes its key
    /// and decides. Not in 1.0 (its occupants query is home-centric).
    public IEnumerable<CommuteGroup> To(ushort job) => _groups.Where(g => !g.AtPlant && g.Job == job);

    /// The plant analogue of <see cref="To"/>: the groups whose job thread holds this plant
    /// entry's work.
    public IEnumerable<CommuteGroup> ToPlant(ushort plant) => _groups.Where(g => g.AtPlant && g.Job == plant);

    /// Append a group (v2: a commute is a whole group - homeLotKey, wealth, component, power,
    /// route, mode).
    public void Add(CommuteGroup group)
    {
        // This finds the first group that sorts after the new one, and inserting before it keeps
        // the order; -1 means none does, so the group is appended.
        int i = _groups.FindIndex(g => g.Home > group.Home || (g.Home == group.Home && g.Id > group.Id));
        _groups.Insert(i < 0 ? _groups.Count : i, group);
        Version++;
    }

    /// A worker joins a homed group whose route is already decided - a graduation from Low into
    /// the older group (changeWorkerWealth's splice).
    public void AddWorker(CommuteGroup group)
    {
        group.Size++;
        Version++;
    }

    /// One record leaves its home: size-1, sparing at zero (1.0's removeWorker).
    public void RemoveWorker(ushort home, int slot)
    {
        // An unknown home or slot returns without bumping Version.
        int i = _groups.FindIndex(g => g.Home == home && g.Slot == slot);
        if (i < 0)
            return;
        var g = _groups[i];
        // The group stays in the list until its size reaches zero, then leaves it.
        if (--g.Size == 0)
            _groups.RemoveAt(i);
        Version++;
    }

    /// The anchor's rollup: mid workers commuting in/out, by mode, shared by every home on it
    /// (1.0 anchorCommutesByAnchor). The row keyed at a home/job reads its own direction; a row
    /// with both is two houses one door apart. Mode counts are the file's own; the off-lot
    /// projections and the decided per-slot mode are the sim's to apply.
    public Dictionary<int, LotCommute> ByAnchor()
    {
        var commutes = new Dictionary<int, LotCommute>();
        foreach (var g in _groups)
        {
            // Each group counts at both HomeAt and JobAt; when the two are equal it counts twice
            // under one key.
            Add(g.HomeAt, g);
            Add(g.JobAt, g);
        }

        return commutes;

        void Add(int at, CommuteGroup g)
        {
            var c = commutes.GetValueOrDefault(at);
            c = c with { Mid = c.Mid + (g.Level == Wealth.Mid ? g.Size : 0) };
            c = c with { Walking = c.Walking + (g.Mode == TripMode.Walk ? g.Size : 0) };
            c = c with { Riding = c.Riding + (g.Mode == TripMode.Train ? g.Size : 0) };

            // A zero or negative cost adds workers only, so unrouted groups do not pull MeanTiles
            // down; the long cast comes before the multiply, so Size times Cost cannot overflow
            // int.
            c = g.Cost > 0
                ? c with { Workers = c.Workers + g.Size, Routed = c.Routed + g.Size, Cost = c.Cost + (long)g.Size * g.Cost }
                : c with { Workers = c.Workers + g.Size };
            commutes[at] = c;
        }
    }

    /// Every group a home sends, gone (an eviction, an abandonment).
    public void RemoveFrom(ushort home)
    {
        _groups.RemoveAll(g => g.Home == home);
        Version++;
    }

    /// Swap in a recomputed table.
    internal void Replace(List<CommuteGroup> groups)
    {
        // The list is stored as given, neither sorted nor copied, so Add's insert search relies on
        // the caller passing it in (home, id) order.
        _groups = groups;
        Version++;
    }

    /// Load a saved table: sorted to the canonical (home, id) order, with the counters the save
    /// carried (Version is runtime - the renderer keys its cache on it - and stays out of the
    /// save).
    public void Restore(IEnumerable<CommuteGroup> groups, int nextId)
    {
        _groups = groups.OrderBy(g => g.Home).ThenBy(g => g.Id).ToList();
        // NextId comes from the save rather than from the loaded ids, so the loaded groups do not
        // decide which id is issued next.
        NextId = nextId;
        Version++;
    }
}
