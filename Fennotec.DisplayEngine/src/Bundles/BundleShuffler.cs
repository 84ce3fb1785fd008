namespace Fennotec.DisplayEngine.Bundles;

/// <summary>
/// Deterministic, seeded bundle playback shuffle. Given the same seed it always produces the
/// same sequence of permutations, driven by a <see cref="Pcg32"/> generator.
///
/// <para><see cref="NextPermutation"/> uses the top-down Fisher–Yates topology — index
/// <c>count-1</c> down to 1, drawing a bounded value in <c>[0, i]</c> for each step and
/// swapping.</para>
/// </summary>
public sealed class BundleShuffler
{
    private Pcg32 _generator;

    /// <summary>
    /// Seeded construction from a signed seed, as stored in a manifest's
    /// <c>playback.shuffle_seed</c>.
    /// </summary>
    public BundleShuffler(long shuffleSeed)
        : this((ulong)shuffleSeed)
    {
        // The signed seed is reinterpreted bit-for-bit as an unsigned 64-bit value.
    }

    /// <summary>Seeded construction from an unsigned seed.</summary>
    public BundleShuffler(ulong shuffleSeed)
    {
        Seed = shuffleSeed;
        // The generator state is advanced by each NextPermutation call, so later permutations
        // depend on how many were drawn before. Replaying a sequence requires making the same
        // calls in the same order from a fresh instance.
        _generator = new Pcg32(shuffleSeed);
    }

    /// <summary>
    /// The seed this shuffler was constructed with.
    /// </summary>
    public ulong Seed { get; }

    /// <summary>
    /// Produces one shuffled index permutation of <c>[0, count)</c>: builds the identity,
    /// then walks <c>i</c> from <c>count - 1</c> down to 1, each step swapping
    /// <c>order[i]</c> with <c>order[NextBounded(i + 1)]</c>.
    /// </summary>
    public int[] NextPermutation(int count)
    {
        // A count of 0 or 1 is allowed. It returns an empty or one-element array and skips the
        // loop, so the generator is not advanced.
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        var order = new int[count];
        for (var index = 0; index < count; index++)
        {
            order[index] = index;
        }

        for (var i = count - 1; i >= 1; i--)
        {
            // The bound i + 1 makes j fall in [0, i], so an element may stay in place. With count
            // 4, three values are drawn, with bounds 4, 3 and 2.
            var j = (int)_generator.NextBounded((uint)(i + 1));
            (order[i], order[j]) = (order[j], order[i]);
        }

        return order;
    }

    /// <summary>
    /// Convenience static — constructs a throwaway <see cref="BundleShuffler"/> and calls
    /// <see cref="NextPermutation"/> once.
    /// </summary>
    public static int[] Permutation(long shuffleSeed, int count) =>
        new BundleShuffler(shuffleSeed).NextPermutation(count);
}
