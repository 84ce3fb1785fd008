using System.IO;
using System.IO.Pipes;

namespace Fennotec.DisplayEngine.Services;

/// <summary>
/// Delivers launch arguments to an already-running instance of the app over a local named pipe.
/// The arguments are sent NUL-joined on one line (a command-line argument cannot hold a NUL); the
/// receiving side splits them back into an argument vector. The payload is treated as untrusted input.
/// </summary>
public static class SlideshowLaunchPipe
{
    /// <summary>The default pipe name, used when no other name has been set.</summary>
    public const string DefaultPipeName = "RandoWpfApp_SlideshowLaunch";

    private static string? _pipeName;
    /// <summary>The pipe name in effect — never null/empty.</summary>
    public static string PipeName
    {
        // A whitespace-only name counts as unset, so this getter never returns a blank pipe name.
        get => !string.IsNullOrWhiteSpace(_pipeName) ? _pipeName! : DefaultPipeName;
        set => _pipeName = value;
    }

    /// <summary>Clears the pipe name back to the default and removes the log sink.</summary>
    public static void ResetToDefault()
    {
        _pipeName = null;
        _log = null;
    }

    /// <summary>The args are NUL-joined, so the joined line stays one line for ReadLine.</summary>
    private const char Separator = '\0';

    // Optional diagnostics sink (a missing/failed pipe is otherwise silent by design).
    private static Action<string>? _log;
    public static void UseLog(Action<string> sink) => _log = sink;
    private static void Log(string line)
    {
        // The sink is copied to a local first so that a concurrent reset cannot null it between
        // the check and the call.
        var sink = _log;
        if (sink is null) return;
        try { sink(line); }
        catch { /* diagnostics are a bonus, never a failure mode */ }
    }

    /// <summary>
    /// Starts the server loop on a background task.
    /// </summary>
    public static void StartServer(Action<string[]> onReceive, SynchronizationContext? syncContext = null)
    {
        // This is fire-and-forget: the loop never ends and its task is not observed, so every
        // failure has to be handled inside the loop.
        _ = Task.Run(() => ServerLoop(onReceive, syncContext));
    }

    /// <summary>Hands one accepted payload to the handler — on the given sync context when present.</summary>
    internal static void Deliver(Action<string[]> onReceive, string[] args, SynchronizationContext? syncContext)
    {
        if (syncContext is null)
        {
            try { onReceive(args); }
            catch (Exception ex) { Log($"SlideshowLaunchPipe receive handler failed: {ex}"); }
        }
        else
        {
            // Post queues the call without waiting, so the pipe loop goes back to accepting
            // connections while the handler runs later on the context. A handler exception is
            // logged there.
            syncContext.Post(_ =>
            {
                try { onReceive(args); }
                catch (Exception ex) { Log($"SlideshowLaunchPipe receive handler failed: {ex}"); }
            }, null);
        }
    }

    /// <summary>
    /// Accepts one connection after another on <see cref="PipeName"/> and hands each received
    /// argument vector to <paramref name="onReceive"/>, marshalled through
    /// <paramref name="syncContext"/> when one is given.
    /// </summary>
    private static async Task ServerLoop(Action<string[]> onReceive, SynchronizationContext? syncContext)
    {
        while (true)
        {
            try
            {
                // With only one server instance allowed, a second concurrent listener on the same
                // name fails to open and goes through the logged retry path.
                using var pipe = new NamedPipeServerStream(
                    PipeName, PipeDirection.In, maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

                // The server waits here indefinitely; there is no timeout on accepting a
                // connection.
                await pipe.WaitForConnectionAsync().ConfigureAwait(false);
                using var reader = new StreamReader(pipe);
                var line = await reader.ReadLineAsync().ConfigureAwait(false);
                if (!string.IsNullOrEmpty(line))
                    Deliver(onReceive, line.Split(Separator), syncContext);
            }
            catch (Exception ex)
            {
                // A failed iteration is logged and retried after a short pause (never busy-loops).
                Log($"SlideshowLaunchPipe server loop error: {ex}");
                // The pause keeps a persistently failing pipe from spinning the CPU.
                await Task.Delay(250).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Client side: connects to <see cref="PipeName"/> and writes the arguments as one line.
    /// Returns false when no instance is listening or the send fails.
    /// </summary>
    public static bool TrySend(IReadOnlyList<string> args, int timeoutMs = 1500)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // When no server is listening within the timeout, this throws and the method returns
            // false. The caller can then start normally.
            pipe.Connect(timeoutMs);
            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            // A null argument list is sent as an empty line, which the server ignores because it
            // only delivers non-empty lines.
            writer.WriteLine(string.Join(Separator, args ?? Array.Empty<string>()));
            return true;
        }
        catch (Exception ex)
        {
            Log($"SlideshowLaunchPipe send failed: {ex}");
            return false;
        }
    }
}
