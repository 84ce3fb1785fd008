namespace Fennotec.DisplayEngine.Bundles;

/// <summary>
/// PCG-XSH-RR 64/32. Tiny, fast, and statistically strong — unlike a naive xorshift
/// 32, whose low bits are badly correlated, which would bias "fair" shuffle modulo operations.
/// Deterministic from a 64-bit seed so shuffles are reproducible and testable. Not cryptographic.
/// </summary>
public struct Pcg32
{
    /// <summary>
    /// These are the 64-bit LCG multiplier and increment. Changing either one changes every seeded
    /// shuffle sequence.
    /// </summary>
    private const ulong Mult = 6364136223846793005UL;
    private const ulong Inc = 15726070495360670683UL;

    private ulong _state;

    /// <summary>Seeds the generator. The canonical seeding routine warms the state twice.</summary>
    public Pcg32(ulong seed)
    {
        // The sequence is: clear the state, step, add the seed, step. Changing this order changes
        // the output for every seed.
        _state = 0UL;
        Step();
        _state += seed;
        Step();
    }

    private void Step() => _state = (_state * Mult) + Inc;

    /// <summary>Next 32-bit draw.</summary>
    public uint NextUInt32()
    {
        ulong old = _state;
        Step();
        // The high bits of the previous state are used because the low bits of an LCG have short
        // periods.
        uint xorshifted = (uint)(((old >> 18) ^ old) >> 27);
        // The top 5 bits choose a rotation from 0 to 31.
        var rot = (int)(old >> 59);
        return RotateRight32(xorshifted, rot);
    }

    /// <summary>A draw in [0, <paramref name="bound"/>) with no modulo bias (rejection sampling).</summary>
    public uint NextBounded(uint bound)
    {
        if (bound == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(bound), "bound must be positive");
        }

        // The threshold equals 2^32 mod bound; draws below it are rejected. For example, with
        // bound 3 the threshold is 1, so only a draw of 0 is retried.
        uint threshold = (uint)((0x1_0000_0000UL - bound) % bound);
        while (true)
        {
            uint draw = NextUInt32();
            if (draw >= threshold)
            {
                return draw % bound;
            }
        }
    }

    private static uint RotateRight32(uint value, int rot)
    {
        // Masking keeps the rotation within 0 to 31. A rotation of 0 is handled separately because
        // shifting left by 32 would shift by 0 in C#.
        rot &= 31;
        return rot == 0 ? value : (value >> rot) | (value << (32 - rot));
    }
}
