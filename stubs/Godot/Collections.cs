// Stand-in for the Godot engine's C# API: Godot's Array and Dictionary, for real.
using System.Collections;
using System.Collections.Generic;

namespace Godot.Collections;

public sealed class Array : IList<Variant>, IReadOnlyList<Variant>
{
    readonly List<Variant> _items;
    public Array() => _items = new List<Variant>();
    public Array(IEnumerable<Variant> items) => _items = new List<Variant>(items);

    public Variant this[int index] { get => _items[index]; set => _items[index] = value; }
    public int Count => _items.Count;
    /// <summary>
    /// Fixed at false, as this stub has no read-only mode; Godot's Array turns read-only after
    /// MakeReadOnly.
    /// </summary>
    public bool IsReadOnly => false;
    public void Add(Variant item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(Variant item) => _items.Contains(item);
    public void CopyTo(Variant[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(Variant item) => _items.IndexOf(item);
    public void Insert(int index, Variant item) => _items.Insert(index, item);
    public bool Remove(Variant item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public Error Resize(int newSize)
    {
        if (newSize < _items.Count) _items.RemoveRange(newSize, _items.Count - newSize);
        while (_items.Count < newSize) _items.Add(default);
        return Error.Ok;
    }
    public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Array<T> : IList<T>, IReadOnlyList<T>
{
    readonly List<T> _items;
    public Array() => _items = new List<T>();
    public Array(IEnumerable<T> items) => _items = new List<T>(items);

    public T this[int index] { get => _items[index]; set => _items[index] = value; }
    public int Count => _items.Count;
    /// <summary>
    /// Fixed at false here too, unlike Godot's Array&lt;T&gt; after MakeReadOnly.
    /// </summary>
    public bool IsReadOnly => false;
    public void Add(T item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(T item) => _items.Contains(item);
    public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(T item) => _items.IndexOf(item);
    public void Insert(int index, T item) => _items.Insert(index, item);
    public bool Remove(T item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Dictionary : IDictionary<Variant, Variant>
{
    /// <summary>
    /// Backed by a .NET dictionary, whose enumeration order is not promised to follow insertion,
    /// while Godot's Dictionary keeps insertion order.
    /// </summary>
    readonly Dictionary<Variant, Variant> _items = new();

    public Variant this[Variant key]
    {
        get => _items.TryGetValue(key, out var v) ? v : throw new KeyNotFoundException($"Key {key} not found in the Dictionary");
        set => _items[key] = value;
    }
    public ICollection<Variant> Keys => _items.Keys;
    public ICollection<Variant> Values => _items.Values;
    public int Count => _items.Count;
    public bool IsReadOnly => false;
    public void Add(Variant key, Variant value) => _items.Add(key, value);
    public void Add(KeyValuePair<Variant, Variant> item) => _items.Add(item.Key, item.Value);
    public void Clear() => _items.Clear();
    public bool Contains(KeyValuePair<Variant, Variant> item) => ((ICollection<KeyValuePair<Variant, Variant>>)_items).Contains(item);
    public bool ContainsKey(Variant key) => _items.ContainsKey(key);
    public void CopyTo(KeyValuePair<Variant, Variant>[] array, int arrayIndex) => ((ICollection<KeyValuePair<Variant, Variant>>)_items).CopyTo(array, arrayIndex);
    public bool Remove(Variant key) => _items.Remove(key);
    public bool Remove(KeyValuePair<Variant, Variant> item) => ((ICollection<KeyValuePair<Variant, Variant>>)_items).Remove(item);
    public bool TryGetValue(Variant key, out Variant value) => _items.TryGetValue(key, out value);
    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
