using System;
using System.Collections.Generic;
using System.Globalization;

namespace Fennotec.DisplayEngine.Bundles;

/// <summary>
/// Maps a stored <see cref="BundleSort"/> onto a play order for one load pass.
/// </summary>
public static class BundleOrdering
{
    /// <summary>
    /// Returns indices into <paramref name="items"/> in play order.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A date-based order whose dates cannot be parsed falls back to
    /// <see cref="BundleSort.Sequential"/> and sets <paramref name="fellBackToSequential"/>.
    /// </para>
    /// <para>
    /// <paramref name="shuffleSeed"/> is consulted for <see cref="BundleSort.Random"/> only; a missing
    /// seed counts as zero, so the same bundle always plays in the same order.
    /// </para>
    /// </remarks>
    public static int[] Resolve(IReadOnlyList<BundleItem> items, BundleSort sort, long? shuffleSeed, out bool fellBackToSequential)
    {
        // The flag is cleared up front so every return path, including the fallback, leaves it
        // defined.
        fellBackToSequential = false;
        var count = items?.Count ?? 0;

        switch (sort)
        {
            case BundleSort.Random:
                // Count zero still reaches the shuffler, so an empty or null list yields an empty
                // permutation.
                return BundleShuffler.Permutation(shuffleSeed ?? 0, count);

            case BundleSort.Created:
            case BundleSort.Modified:
            {
                var keys = new DateTimeOffset[count];
                for (var i = 0; i < count; i++)
                {
                    // One unparseable or empty date abandons date ordering for the whole list;
                    // items are never partly sorted.
                    var parsed = TryParseUtc(sort == BundleSort.Created
                        ? items![i].SourceCreatedUtc : items![i].SourceModifiedUtc, out keys[i]);
                    if (!parsed)
                    {
                        fellBackToSequential = true;
                        return Identity(count);
                    }
                }

                // Sorting indices rather than items keeps the keys array aligned with source
                // positions.
                var order = Identity(count);
                // A total order over distinct keys; ties fall back to source order, which also keeps
                // the result stable for items that share a timestamp.
                Array.Sort(order, (x, y) =>
                {
                    var byKey = keys[x].CompareTo(keys[y]);
                    return byKey != 0 ? byKey : x.CompareTo(y);
                });
                return order;
            }

            case BundleSort.Sequential:
            default:
                return Identity(count);
        }
    }

    private static int[] Identity(int count)
    {
        var order = new int[count];
        for (var i = 0; i < count; i++) order[i] = i;
        return order;
    }

    private static bool TryParseUtc(string value, out DateTimeOffset parsed)
    {
        parsed = default;
        // Empty or whitespace dates fail here rather than parsing to a default value.
        if (string.IsNullOrWhiteSpace(value)) return false;
        // A date with no offset is read as UTC, and every result is normalised to UTC, so keys
        // compare on one clock.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed);
    }
}
