/*
 * Tests how launch arguments become a SlideshowLaunchArgs, and the named pipe that hands one
 * launch's arguments to an already listening process. The pipe name is static, so the class joins
 * the collection that runs engine-state tests alone.
 */
using Fennotec.DisplayEngine.Models;
using Fennotec.DisplayEngine.Services;
using static Fennotec.DisplayEngine.Services.SlideshowLaunchArgs;

namespace Obdania.Tests.Engine;

[Collection(EngineStateCollection.Name)]
public class LaunchTests
{
    /// <summary>
    /// Options take a "--" or "/" prefix and a spaced or "=" value. A layout on its own implies
    /// collage mode. An unknown monitor value falls back to Current, and standard mode has a null
    /// layout.
    /// </summary>
    [Theory]
    [InlineData("--start-slideshow --mode collage --layout scatter --monitor all", LaunchMode.Collage, CollageLayout.Scatter, MonitorTarget.All)]
    [InlineData("/start-slideshow --mode=standard", LaunchMode.Standard, null, MonitorTarget.Current)]
    [InlineData("--start-slideshow --layout flow", LaunchMode.Collage, CollageLayout.Flow, MonitorTarget.Current)]
    [InlineData("--start-slideshow --monitor sideways", LaunchMode.Standard, null, MonitorTarget.Current)]
    public void ArgumentsParseIntoModeLayoutAndMonitor(string line, LaunchMode mode, CollageLayout? layout, MonitorTarget monitor)
    {
        Assert.Equal(new SlideshowLaunchArgs(mode, layout, monitor), Parse(line.Split(' ')));
    }

    [Fact]
    public void ALaunchWithoutTheGoFlagIsNoSlideshow()
    {
        // Without --start-slideshow, Parse returns null whatever other options are given.
        Assert.Null(Parse(new[] { "--mode", "collage", "--layout", "scatter" }));
    }

    [Fact]
    public void ThePipeRefusesWithoutAListenerAndDeliversEveryArgumentToOne()
    {
        // A fresh name per run means no other listener can answer on this pipe.
        SlideshowLaunchPipe.PipeName = "obdania-test-" + Guid.NewGuid().ToString("N");
        try
        {
            var sent = new[] { "--start-slideshow", "--mode", "collage", "--layout=scatter", "--monitor", "all" };
            // No server is listening yet, so TrySend gives up within its 100 ms timeout and
            // returns false.
            Assert.False(SlideshowLaunchPipe.TrySend(sent, timeoutMs: 100));

            // The callback runs on the pipe server's thread. Running continuations asynchronously
            // keeps the test's awaits off that thread.
            var received = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            SlideshowLaunchPipe.StartServer(args => received.TrySetResult(args));
            Assert.True(SlideshowLaunchPipe.TrySend(sent, timeoutMs: 5000));

            // Delivery is asynchronous, so the wait is bounded instead of reading Result straight
            // away.
            Assert.True(received.Task.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(sent, received.Task.Result);
            // The forwarded array mixes "--layout=scatter" with spaced options and still parses to
            // the same args.
            Assert.Equal(new SlideshowLaunchArgs(LaunchMode.Collage, CollageLayout.Scatter, MonitorTarget.All), Parse(received.Task.Result));
        }
        finally
        {
            // Restores the default name so later tests and normal runs use it.
            SlideshowLaunchPipe.ResetToDefault();
        }
    }
}
