using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace BrateTor.Sim;

// One per-tile field with its dirty bit.  Writes of the same value keep the bit as it was;
// a write that changes anything raises it, and the owning pass clears it after a redraw.
public sealed class Layer<T> : ILayer where T : unmanaged, IEquatable<T>
{
    private readonly T[] _values;

    public Layer(string name, int length)
    {
        Name = name;
        _values = new T[length];
    }

    public string Name { get; }
    public bool Dirty { get; private set; }
    public int Length => _values.Length;

    public T this[int i]
    {
        get => _values[i];
        set
        {
            // A write of an equal value returns here, before the dirty bit is touched.
            if (_values[i].Equals(value)) return;
            _values[i] = value;
            Dirty = true;
        }
    }

    public ReadOnlySpan<T> Values => _values;

    // The owning fields in the same order as Values: a caller that has set any tile
    // through Raw owns raising the dirty bit itself.
    public Span<T> Raw => _values;

    public void MarkDirty() => Dirty = true;
    public void ClearDirty() => Dirty = false;

    // The saved layout is the memory: raw bytes, one after another.
    public byte[] ToBytes()
    {
        // The byte count is Length times the size of T.
        byte[] bytes = MemoryMarshal.AsBytes(_values.AsSpan()).ToArray();
        // Two-byte values are stored little-endian whatever the machine.
        if (!BitConverter.IsLittleEndian && Unsafe.SizeOf<T>() == 2) SwapPairs(bytes);
        return bytes;
    }

    // Loading raises the dirty bit: the loaded layer has not been drawn yet.
    public void LoadBytes(ReadOnlySpan<byte> bytes)
    {
        var target = MemoryMarshal.AsBytes(_values.AsSpan());
        // A length mismatch throws before any byte is copied, so the current values stay
        // untouched.
        if (bytes.Length != target.Length) throw new InvalidDataException($"layer {Name} has {bytes.Length} bytes, expected {target.Length}");
        bytes.CopyTo(target);
        // The swap runs after the copy, turning the stored little-endian pairs into native order.
        if (!BitConverter.IsLittleEndian && Unsafe.SizeOf<T>() == 2) SwapPairs(target);
        Dirty = true;
    }

    private static void SwapPairs(Span<byte> bytes)
    {
        // Two-byte values always give an even byte count, so every byte falls in a pair.
        for (int i = 0; i + 1 < bytes.Length; i += 2)
            (bytes[i], bytes[i + 1]) = (bytes[i + 1], bytes[i]);
    }
}
