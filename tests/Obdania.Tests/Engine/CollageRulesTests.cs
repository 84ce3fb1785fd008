/*
 * Tests the collage undo history, how a window's flow orientation is routed between its own and
 * the shared value, the flow column count, and sequential ordering. CollageWallHistory groups slot
 * swaps into batches: BeginBatch opens a batch, Record adds to it, and Undo takes the wall's
 * current slots and unwinds the newest batch. Depth caps how many batches are kept, and Retain
 * prunes swaps by image. The four images are shared, immutable fixtures, compared by value.
 */
using Fennotec.DisplayEngine.Models;

namespace Obdania.Tests.Engine;

public class CollageRulesTests
{
    private static readonly ImageItem A = new("a.jpg"), B = new("b.jpg"), C = new("c.jpg"), D = new("d.jpg");

    [Fact]
    public void UndoUnwindsTheNewestBatchNewestFirst()
    {
        var history = new CollageWallHistory();
        history.BeginBatch();
        history.Record(new CollageSlotSwap(1, C, D));
        history.BeginBatch();
        history.Record(new CollageSlotSwap(0, A, B));
        history.Record(new CollageSlotSwap(0, B, C));

        // Slot 0 holds C, the incoming image of the newest swap, so the whole newest batch applies
        // and comes back newest first: B to C, then A to B.
        var undone = history.Undo(new List<ImageItem> { C, D });

        Assert.Equal(new[] { new CollageSlotSwap(0, B, C), new CollageSlotSwap(0, A, B) }, undone);
        // With slot 0 back at A and slot 1 still holding D, the older batch's swap C to D applies.
        Assert.Equal(new[] { new CollageSlotSwap(1, C, D) }, history.Undo(new List<ImageItem> { A, D }));
        // With no batch left, Undo returns null rather than an empty list; the other tests rely on
        // that difference.
        Assert.Null(history.Undo(new List<ImageItem> { A, C }));
    }

    [Fact]
    public void HistoryKeepsOnlyItsDepthOfBatches()
    {
        var history = new CollageWallHistory(depth: 2);
        foreach (var (slot, outgoing, incoming) in new[] { (0, A, B), (1, B, C), (2, C, D) })
        {
            history.BeginBatch();
            history.Record(new CollageSlotSwap(slot, outgoing, incoming));
        }
        // Each slot holds its swap's incoming image, so every kept batch could apply and only the
        // depth limits the undos.
        var slots = new List<ImageItem> { B, C, D };

        Assert.NotNull(history.Undo(slots));
        Assert.NotNull(history.Undo(slots));
        // With a depth of 2, the batch for slot 0 was dropped when three were recorded, so the
        // third Undo finds nothing.
        Assert.Null(history.Undo(slots));
    }

    [Fact]
    public void UndoSkipsASlotChangedSinceButUsesUpItsBatch()
    {
        var history = new CollageWallHistory();
        history.BeginBatch();
        history.Record(new CollageSlotSwap(0, A, B));

        // Slot 0 now holds C, not the recorded incoming B, so the swap is skipped and an empty
        // list comes back, yet the batch is spent.
        Assert.Empty(history.Undo(new List<ImageItem> { C })!);
        Assert.Null(history.Undo(new List<ImageItem> { B }));
    }

    [Fact]
    public void RetainDropsSwapsOfAnImageThatLeftThePoolAndTheBatchesLeftEmpty()
    {
        var history = new CollageWallHistory();
        history.BeginBatch();
        history.Record(new CollageSlotSwap(0, A, B));
        history.BeginBatch();
        history.Record(new CollageSlotSwap(1, C, D));

        // Only D fails the predicate; the swap C to D names it, so it goes, and its batch, now
        // empty, goes too.
        history.Retain(image => !image.Equals(D));

        Assert.Single(history.Batches);
        Assert.Equal(new CollageSlotSwap(0, A, B), history.Batches[0].Single());
    }

    [Theory]
    [InlineData(ControlScope.FocusedOnly, true)]
    [InlineData(ControlScope.All, false)]
    public void OnlyAFocusedScopeKeepsAWindowsOwnFlowOrientation(ControlScope scope, bool ownAxis)
    {
        const FlowOrientation own = FlowOrientation.Horizontal, shared = FlowOrientation.Vertical;

        // Under FocusedOnly the window keeps its own axis as an override and the shared value
        // survives a scope change. Under All there is no override, and on a scope change the
        // window's axis becomes the shared one.
        Assert.Equal(ownAxis ? own : shared, FlowOrientationRouter.Effective(scope, own, shared));
        Assert.Equal(ownAxis ? own : null, FlowOrientationRouter.Override(scope, own));
        Assert.Equal(ownAxis ? shared : own, FlowOrientationRouter.SharedAfterScopeChange(scope, own, shared));
    }

    /// <summary>
    /// At 1920 wide with no adjustment the count is 5. An adjustment of 6 either way is clamped to
    /// the min or max, and zero width gives the minimum even with +3.
    /// </summary>
    [Theory]
    [InlineData(1920, 0, 5)]
    [InlineData(1920, -6, CollageSlideshowSettings.FlowMinColumns)]
    [InlineData(1920, 6, CollageSlideshowSettings.FlowMaxColumns)]
    [InlineData(0, 3, CollageSlideshowSettings.FlowMinColumns)]
    public void FlowColumnsFollowTheWidthAndAdjustmentWithinTheirBounds(double width, int adjustment, int columns)
    {
        Assert.Equal(columns, CollageSlideshowSettings.EffectiveFlowColumnCount(width, adjustment));
    }

    [Fact]
    public void SequentialKeepsTheHostsListedOrder()
    {
        // Ordered is non-public, so it is reached by reflection. If it is renamed or its
        // parameters change, GetMethod returns null and the test fails at run time, not at build.
        var ordered = typeof(Fennotec.DisplayEngine.ViewModels.SlideshowViewModel)
            .GetMethod("Ordered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        List<ImageItem> Order(params ImageItem[] items) => (List<ImageItem>)ordered.Invoke(null, new object[] { items, SortMode.Sequential })!;

        // Sorted by originalIndex 0, 1, 2, not by name or by the order passed.
        var listed = Order(new("m.jpg", originalIndex: 2), new("a.jpg", originalIndex: 1), new("z.jpg", originalIndex: 0));
        Assert.Equal(new[] { "z.jpg", "a.jpg", "m.jpg" }, listed.Select(i => i.FilePath));
        // Items built with only a path come back in the order given.
        Assert.Equal(new[] { C, A, B }, Order(C, A, B));
    }
}
