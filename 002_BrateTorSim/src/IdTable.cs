/*
 * Keeps rows in a sorted map by id, with freed ids in a sorted set and a counter for ids never
 * used. Add draws from the set before the counter, Remove returns ids to the set, and Restore
 * rebuilds both from saved rows.
 */
using System.Diagnostics.CodeAnalysis;

namespace BrateTor.Sim;

/// <summary>Rows keyed by a 16-bit id. Id 0 is reserved; freed ids are handed out again, lowest first.</summary>
public abstract class IdTable<T> where T : IHasId
{
    public const int MaxId = ushort.MaxValue;

    private readonly SortedList<ushort, T> _byId = new();
    private readonly SortedSet<ushort> _free = new();
    private int _nextId = 1;

    protected abstract string Noun { get; }

    public int Count => _byId.Count;
    public IEnumerable<T> All => _byId.Values;
    /// <summary>
    /// Full only when no freed id remains and the counter has passed 65535.
    /// </summary>
    public bool IsFull => _free.Count == 0 && _nextId > MaxId;

    public T Get(ushort id) => _byId[id];

    public bool TryGet(ushort id, [MaybeNullWhen(false)] out T row) => _byId.TryGetValue(id, out row);

    protected T Add(Func<ushort, T> make)
    {
        ushort id;
        if (_free.Count > 0)
        {
            id = _free.Min;
            _free.Remove(id);
        }
        else if (_nextId <= MaxId)
        {
            id = (ushort)_nextId++;
        }
        else
        {
            throw new InvalidOperationException(Noun + " table is full");
        }
        // make receives the id before the row is stored.
        T row = make(id);
        _byId.Add(id, row);
        return row;
    }

    public void Restore(IEnumerable<T> rows)
    {
        _byId.Clear();
        _free.Clear();
        foreach (T row in rows)
        {
            if (row.Id == 0) throw new InvalidDataException(Noun + " id 0 is reserved");
            if (!_byId.TryAdd(row.Id, row)) throw new InvalidDataException($"duplicate {Noun} id {row.Id}");
        }
        // The counter resumes past the highest id, and every missing id below it is freed, so ids
        // 2 and 5 give a counter of 6 and free ids 1, 3 and 4.
        _nextId = _byId.Count != 0 ? _byId.Keys[_byId.Count - 1] + 1 : 1;
        for (int id = 1; id < _nextId; id++)
            if (!_byId.ContainsKey((ushort)id)) _free.Add((ushort)id);
    }

    protected void Replace(T row)
    {
        if (!_byId.ContainsKey(row.Id)) throw new InvalidOperationException($"no {Noun} {row.Id} to replace");
        _byId[row.Id] = row;
    }

    public void Remove(ushort id)
    {
        // An unknown id is ignored and not added to the free set.
        if (_byId.Remove(id)) _free.Add(id);
    }
}
