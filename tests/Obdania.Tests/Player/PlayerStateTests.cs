/*
 * Covers ResumeState, which saves a bundle id, item index and optional style to a file and reads
 * the record back only for the same bundle id, and PlayerShutdown, which runs registered exit
 * steps in order and then a final end action. Resume tests pair a loaded record with Clamp and
 * PlayerStyles.Initial, which turn it into a starting position and style.
 */
using Fennotec.DisplayEngine.Models;
using Obdania.Player.Services;
using Obdania.Tests.Bundles;

namespace Obdania.Tests.Player;

/// <summary>Resume after a restart and the ordered exit, through the player's own classes.</summary>
public class PlayerStateTests : IDisposable
{
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void ARestartResumesTheSameBundleAtItsPlaceInTheChosenStyle()
    {
        // The directory argument keeps the saved file inside the test's temporary folder.
        ResumeState.Save("b-1", 3, DateTime.UtcNow, PlayerStyle.MemoryTable, _folder.Root);

        var record = ResumeState.TryLoadRecord("b-1", directory: _folder.Root)!;

        Assert.Equal(3, ResumeState.Clamp(record.ItemIndex, 5));
        // A saved style wins over the style the bundle's own mode and layout would give.
        Assert.Equal(PlayerStyle.MemoryTable, PlayerStyles.Initial(record.Style, SlideshowDisplayMode.Standard, CollageLayout.Flow));
        // A record saved for b-1 is not handed to b-2.
        Assert.Null(ResumeState.TryLoadRecord("b-2", directory: _folder.Root));
        // Written through a temporary file that does not stay behind.
        Assert.Single(Directory.GetFiles(_folder.Root));
    }

    [Fact]
    public void WithoutAChosenStyleTheBundlesOwnStyleIsPutUp()
    {
        // With no style given, no "style" text is written, and Initial falls back to the bundle's
        // Collage/Scatter mapping, MemoryTable.
        ResumeState.Save("b-1", 1, DateTime.UtcNow, directory: _folder.Root);

        var record = ResumeState.TryLoadRecord("b-1", directory: _folder.Root)!;

        Assert.DoesNotContain("style", File.ReadAllText(Directory.GetFiles(_folder.Root).Single()));
        Assert.Equal(PlayerStyle.MemoryTable, PlayerStyles.Initial(record.Style, SlideshowDisplayMode.Collage, CollageLayout.Scatter));
    }

    /// <summary>
    /// This overload reads text through the given function. A different bundle id, truncated JSON
    /// and empty text all give null rather than throwing.
    /// </summary>
    [Theory]
    [InlineData("{\"bundle_id\":\"b-2\",\"item_index\":3}")]
    [InlineData("{\"bundle_id\":")]
    [InlineData("")]
    public void ARecordForAnotherBundleOrCorruptOrEmptyIsNoRecord(string text) =>
        Assert.Null(ResumeState.TryLoadRecord("b-1", _ => text));

    [Fact]
    public void ABundleWithoutAnIdSavesNothing()
    {
        // An empty bundle id leaves no file at all.
        ResumeState.Save("", 2, DateTime.UtcNow, PlayerStyle.Classic, _folder.Root);

        Assert.Empty(Directory.GetFiles(_folder.Root));
    }

    /// <summary>
    /// An index equal to the count, or a negative one, starts at 0. Index 4 of 5 stays 4.
    /// </summary>
    [Theory]
    [InlineData(5, 5, 0)]
    [InlineData(-1, 5, 0)]
    [InlineData(4, 5, 4)]
    public void ASavedPlaceOutsideThePlayOrderStartsFromTheBeginning(int saved, int count, int expected) =>
        Assert.Equal(expected, ResumeState.Clamp(saved, count));

    [Fact]
    public void ExitRunsTheStepsInOrderReportsAFailingStepAndStillEnds()
    {
        var log = new List<string>();
        // The constructor's action runs last, even after a throwing step. StepFailed receives the
        // exception, and the remaining steps still run.
        var shutdown = new PlayerShutdown(() => log.Add("end"));
        shutdown.StepFailed += ex => log.Add("failed " + ex.Message);
        shutdown.Add(() => log.Add("controls"));
        shutdown.Add(() => throw new InvalidOperationException("engine"));
        shutdown.Add(() => log.Add("holding"));

        shutdown.Run();

        Assert.Equal(new[] { "controls", "failed engine", "holding", "end" }, log);
    }

    [Fact]
    public void ASecondOrReentrantExitDoesNothing()
    {
        var steps = 0;
        var ends = 0;
        PlayerShutdown? shutdown = null;
        shutdown = new PlayerShutdown(() => ends++);
        // The step calls Run from inside itself. Neither that nested call nor the second outer
        // call does anything, so the step and the end action each run once.
        shutdown.Add(() => { steps++; shutdown.Run(); });

        shutdown.Run();
        shutdown.Run();

        Assert.Equal((1, 1), (steps, ends));
    }
}
