using System.IO;

namespace Obdania.Diagnostics;

/// <summary>
/// Plain-text append log beside the config. Highest-value debugging hook on a
/// venue box with nobody at a keyboard.
/// </summary>
public static class ErrorLog
{
    /// <summary>
    /// Optional replacement for the local log file; null writes to the file below.
    /// </summary>
    private static Action<string>? _sink;

    public static void UseSink(Action<string>? sink) => _sink = sink;

    /// <summary>
    /// The u format gives a sortable universal stamp from UTC, e.g. "2000-01-02 03:04:05Z".
    /// </summary>
    public static void Write(string source, Exception exception) =>
        WriteLine($"{DateTime.UtcNow:u} [{source}] {exception}");

    public static void WriteLine(string line)
    {
        // Always to the console too, so a crash retry via `dotnet run` shows it.
        Console.WriteLine("[Obdania] " + line);
        try
        {
            // The sink is copied to a local, so a concurrent UseSink(null) can't null it between
            // the check and the call.
            var sink = _sink;
            if (sink is not null)
            {
                // A sink replaces the file: lines written while a sink is set never reach
                // errors.log.
                sink(line);
                return;
            }
            var path = FilePath();
            // The storage folder may not exist yet on a first launch.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, line + Environment.NewLine);
        }
        catch
        {
            // Never let logging take the shell down with it.
        }
    }

    public static string FilePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Obdania.Branding.BrandProfile.Current.StorageFolderName,
        "errors.log");
}
