/*
 * Installs a release by downloading its installer to a temp folder and checking the file's SHA-256
 * against the expected hash. It then writes and launches a hidden PowerShell script that runs the
 * installer after this process ends, and shuts the app down. InstallAsync drives this sequence and
 * reports download, verification and handoff failures as UpdateInstallResult values. Only a
 * started handoff leads to the shutdown callback. The HttpClient is disposed only when this class
 * created it.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using Obdania.Diagnostics;
using Obdania.Updates;

namespace Obdania.Updates;

/// <summary>Downloads an update, verifies its hash, hands off to the new installer, then exits
/// so the handoff can replace the locked binaries.</summary>
public sealed class UpdateInstaller : IUpdateInstaller, IDisposable
{
    // /CLOSEAPPLICATIONS closes (and restarts, if it registered) anything still holding these
    // files, so the handoff does not depend on this process having exited on its own.
    internal const string SilentSwitches = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /CLOSEAPPLICATIONS";

    private readonly HttpClient _client;
    private readonly bool _ownsClient;
    private readonly Action _shutdown;
    private readonly string _tempDirectory;

    public UpdateInstaller(HttpClient? client = null, Action? shutdown = null, string? tempDirectory = null)
    {
        _ownsClient = client is null;
        // A client created here gets a 30-minute timeout to allow large downloads; an injected
        // client keeps its own settings and remains the caller's to dispose.
        _client = client ?? new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        _shutdown = shutdown ?? DefaultShutdown;
        _tempDirectory = tempDirectory ?? Path.GetTempPath();
    }

    public async Task<UpdateInstallResult> InstallAsync(
        UpdateRelease release,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(release);
        // Unverifiable releases are refused before anything is downloaded.
        if (!release.CanBeVerified)
            return new UpdateInstallResult(UpdateInstallOutcome.NotVerified,
                "This update can't be verified, so it wasn't installed. Use Download instead.");

        string installerPath;
        try
        {
            installerPath = await DownloadAsync(release, progress, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            ErrorLog.WriteLine($"Update download failed: {exception.Message}");
            return new UpdateInstallResult(UpdateInstallOutcome.DownloadFailed,
                "The update couldn't be downloaded. Check the connection and try again.");
        }

        // The hash comes back as lowercase hex and the comparison ignores case, so an uppercase
        // expected hash still matches.
        var hash = await ComputeSha256Async(installerPath, cancellationToken).ConfigureAwait(false);
        if (!string.Equals(hash, release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            ErrorLog.WriteLine($"Update hash mismatch: expected {release.Sha256}, got {hash}.");
            // The rejected file is removed from the temp folder, and both hashes are kept in the
            // error log.
            TryDelete(installerPath);
            return new UpdateInstallResult(UpdateInstallOutcome.NotVerified,
                "The downloaded update didn't match its checksum, so it wasn't installed.");
        }

        if (!TryStartHandoff(installerPath))
            return new UpdateInstallResult(UpdateInstallOutcome.HandoffFailed,
                "The update couldn't be started. Use Download instead.");

        // Give the script a beat to start waiting before this process exits.
        await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken).ConfigureAwait(false);
        // Shutdown comes last. The script waits up to 120 seconds for this process id to exit
        // before it runs the installer.
        _shutdown();
        return new UpdateInstallResult(UpdateInstallOutcome.Started,
            "Installing the update. Obdania will close and reopen.");
    }

    private async Task<string> DownloadAsync(
        UpdateRelease release, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // The file name is taken from the URL path. A path ending in a slash yields an empty name,
        // so a versioned setup name is used instead.
        var fileName = Path.GetFileName(release.DownloadUrl.LocalPath);
        if (string.IsNullOrWhiteSpace(fileName))
            fileName = $"Obdania-Setup-{release.Version}.exe";
        var destination = Path.Combine(_tempDirectory, fileName);

        using var response = await _client
            .GetAsync(release.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // Reading only the headers lets the body stream in chunks below. A non-success status
        // throws here, and InstallAsync reports that as DownloadFailed.
        response.EnsureSuccessStatusCode();

        // The total is Content-Length, else the release's declared size; when neither is positive,
        // no progress is reported. For example, 40,960,000 bytes written of 81,920,000 reports 50,
        // and the value is capped at 100.
        var total = response.Content.Headers.ContentLength ?? release.Size;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var file = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);

        var buffer = new byte[81920];
        long written = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            written += read;
            if (total > 0)
                progress?.Report(Math.Min(100.0, written * 100.0 / total));
        }

        return destination;
    }

    /// <summary>The handoff is a detached script that waits for this process to exit, runs the new
    /// installer silently as administrator, relaunches the app, then tidies up. PowerShell 5.1
    /// ships in every Windows install, so nothing else needs downloading.</summary>
    private bool TryStartHandoff(string installerPath)
    {
        try
        {
            // When ProcessPath is null, the main module path is used instead. Without an
            // executable path the app could not be relaunched, so the handoff is refused.
            var appExe = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrWhiteSpace(appExe))
                return false;

            var pid = Environment.ProcessId;
            // The script name includes the process id, and the script deletes itself as its final
            // step.
            var scriptPath = Path.Combine(_tempDirectory, $"obdania-update-{pid}.ps1");
            File.WriteAllText(scriptPath, BuildHandoffScript(pid, installerPath, appExe, scriptPath));

            // The script runs hidden, without a profile and with execution policy bypassed for
            // this one file. The process is not waited on, so it runs independently of this one.
            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell",
                Arguments = $"-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File \"{scriptPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            ErrorLog.WriteLine($"Update handoff started ({scriptPath}).");
            return true;
        }
        catch (Exception exception)
        {
            ErrorLog.WriteLine($"Update handoff could not start: {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// The steps are: wait for the app to exit, run the installer elevated and wait for it,
    /// relaunch the app, then delete the installer and the script. Because errors are silenced, a
    /// failed step does not stop the later ones.
    /// </summary>
    internal static string BuildHandoffScript(int pid, string installerPath, string appExe, string scriptPath) =>
        string.Join("\n", new[]
        {
            "$ErrorActionPreference = 'SilentlyContinue'",
            $"Wait-Process -Id {pid} -Timeout 120",
            $"Start-Process '{EscapeSingleQuoted(installerPath)}' -ArgumentList '{SilentSwitches}' -Verb RunAs -Wait",
            $"Start-Process '{EscapeSingleQuoted(appExe)}'",
            $"Remove-Item -LiteralPath '{EscapeSingleQuoted(installerPath)}' -Force",
            $"Remove-Item -LiteralPath '{EscapeSingleQuoted(scriptPath)}' -Force",
        });

    // PowerShell single-quoted strings escape an apostrophe by doubling it.
    private static string EscapeSingleQuoted(string value) => (value ?? string.Empty).Replace("'", "''");

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 lowercase hex characters, the form that is
    /// compared with the release hash.
    /// </summary>
    internal static async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken = default)
    {
        await using var stream = new FileStream(
            filePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 81920, useAsync: true);
        var digest = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception exception) { ErrorLog.WriteLine($"Could not delete {path}: {exception.Message}"); }
    }

    private static void DefaultShutdown()
    {
        var application = System.Windows.Application.Current;
        // Shutdown is sent through the WPF dispatcher because InstallAsync may resume off the UI
        // thread after ConfigureAwait(false). When there is no current Application, nothing
        // happens.
        application?.Dispatcher.Invoke(() => application.Shutdown());
    }

    public void Dispose()
    {
        if (_ownsClient)
            _client.Dispose();
    }
}
