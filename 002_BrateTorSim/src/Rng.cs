using System;

namespace BrateTor.Sim;

/// <summary>
/// Deterministic pseudo-random number generator.
/// Uses xoshiro128** for fast 32-bit output.
/// Provides helpers for bounded ints, doubles, and boolean chance rolls.
/// </summary>
public sealed class Rng
{
    uint _s0, _s1, _s2, _s3;

    /// <summary>
    /// Initializes a new instance of the <see cref="Rng"/> class.
    /// </summary>
    public Rng(uint seed)
    {
        // The 32-bit seed is widened and run through SplitMix64 twice. Each call advances z, so
        // the two 64-bit outputs differ and together fill all four state words.
        ulong z = seed;
        ulong z1 = SplitMix64(ref z), z2 = SplitMix64(ref z);
        Span<uint> st = [(uint)z1, (uint)(z1 >> 32),
                         (uint)z2, (uint)(z2 >> 32)];
        SetState(st);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Rng"/> class.
    /// </summary>
    public Rng(ReadOnlySpan<uint> state) => SetState(state);

    /// <summary>
    /// Gets the state.
    /// </summary>
    public uint[] GetState() => [_s0, _s1, _s2, _s3];

    /// <summary>
    /// Gets the uint.
    /// </summary>
    public uint NextUInt()
    {
        // xoshiro128** algorithm. Computes the next 32-bit value.
        uint result = RotateLeft(_s1 * 5, 7) * 9;
        // t must be taken from _s1 before the xors below change it.
        uint t = _s1 << 9;

        // These four xors must run in this order, because each reads a word the line before it has
        // just updated.
        _s2 ^= _s0;
        _s3 ^= _s1;
        _s1 ^= _s2;
        _s0 ^= _s3;

        _s2 ^= t;
        _s3 = RotateLeft(_s3, 11);

        return result;
    }

    /// <summary>
    /// Gets the int.
    /// </summary>
    public int NextInt(int n)
    {
        // n must be at least 1, and the result lies in [0, n).
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(n);

        uint range = (uint)n;

        // Lemire's multiply-high reduction for unbiased bounded ints,
        // without modulo bias and without relying on compiler 64-bit division.
        ulong m = (ulong)NextUInt() * range;
        uint lo = (uint)m;

        // threshold is always below range, so the modulo only runs when lo could be rejected.
        if (lo < range)
        {
            // This is 2^32 mod range. For n = 3 it is 1, so only lo = 0 is redrawn, which leaves
            // the three results equally likely.
            uint threshold = (0u - range) % range;
            while (lo < threshold)
            {
                m = (ulong)NextUInt() * range;
                lo = (uint)m;
            }
        }

        return (int)(m >> 32);
    }

    /// <summary>
    /// Gets the double.
    /// </summary>
    public double NextDouble() => NextUInt() * (1.0 / 0x1_0000_0000); // [0, 1)

    /// <summary>
    /// Gets the chance.
    /// </summary>
    public bool Chance(double p) => NextDouble() < p;                 // p in [0, 1]

    /// <summary>
    /// Sets the state.
    /// </summary>
    void SetState(ReadOnlySpan<uint> state)
    {
        if (state.Length != 4)
        {
            throw new ArgumentException("xoshiro128** state is four words", nameof(state));
        }
        // An all-zero state never changes, because every xor, shift and rotate keeps it zero, so
        // every output would be zero.
        if ((state[0] | state[1] | state[2] | state[3]) == 0)
        {
            throw new ArgumentException("xoshiro128** state must not be all zero", nameof(state));
        }

        _s0 = state[0];
        _s1 = state[1];
        _s2 = state[2];
        _s3 = state[3];
    }

    /// <summary>
    /// Gets the rotate left.
    /// </summary>
    static uint RotateLeft(uint x, int k) => (x << k) | (x >> (32 - k));

    static ulong SplitMix64(ref ulong x)
    {
        // x is advanced before mixing, so repeated calls on the same variable give new values.
        ulong z = x = x + 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }
}
