using Fennotec.DisplayEngine.Models;
using Obdania.Configuration;
using Obdania.Presets;

namespace Obdania.Tests.Shell;

/// <summary>
/// The start plan. PhotoSeconds is always set here: with none stored, Plan reads the brand's
/// timings from BrandProfile, which holds a WPF Color.
/// </summary>
public class PresetMapperTests
{
    [Theory]
    [InlineData("memory-table", "memory-table")]
    [InlineData("no-such-look", PresetCatalog.DefaultId)]
    [InlineData(null, PresetCatalog.DefaultId)]
    public void AStoredPresetIdResolvesToItsPresetAndAnUnknownOrMissingOneToTheDefault(string? id, string expected)
    {
        Assert.Equal(expected, PresetCatalog.Resolve(id!).Id);
    }

    [Theory]
    [InlineData(0, -1.0, 3, 0)]
    [InlineData(120, 5.0, 30, 2)]
    [InlineData(12, null, 12, PresetMapper.DefaultTransitionSeconds)]
    public void HandEditedSecondsAreClampedAndNoTransitionLengthPlaysTheDefault(
        double photoSeconds, double? transitionSeconds, double expectedPhoto, double expectedTransition)
    {
        var plan = PresetMapper.Plan(new ShellConfig { PhotoSeconds = photoSeconds, TransitionSeconds = transitionSeconds });

        Assert.Equal((expectedPhoto, expectedTransition), (plan.PhotoSeconds, plan.TransitionSeconds));
    }

    [Theory]
    [InlineData("zoom", TransitionStyle.Zoom)]
    // The Settings page shows Ken Burns when no transition is stored; the wall must play it too.
    [InlineData(null, TransitionStyle.KenBurns)]
    public void TheStoredTransitionReachesThePlanAndNoneStoredIsWhatSettingsShows(string? raw, TransitionStyle expected)
    {
        var plan = PresetMapper.Plan(new ShellConfig { PhotoSeconds = 8, Transition = raw });

        Assert.Equal(expected, plan.Transition);
    }

    [Theory]
    [InlineData(PhotoOrder.Shuffled, SortMode.Random)]
    [InlineData(PhotoOrder.Chronological, SortMode.CreationDate)]
    [InlineData(PhotoOrder.ByName, SortMode.Sequential)]
    public void TheOrderChosenInSettingsReachesTheEnginesSortMode(PhotoOrder order, SortMode expected)
    {
        var plan = PresetMapper.Plan(new ShellConfig { PhotoSeconds = 8, Order = order });

        Assert.Equal(expected, PresetMapper.SortModeFor(plan.Order));
    }
}
