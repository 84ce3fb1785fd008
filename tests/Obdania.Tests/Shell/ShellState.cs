using System.Net;
using System.Net.Sockets;
using Obdania.Diagnostics;

namespace Obdania.Tests.Shell;

/// <summary>Tests that read the error log or set process-wide shell state run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ShellState
{
    public const string Name = "Shell process state";

    /// <summary>Runs <paramref name="action"/> with the error log captured, and returns its lines.</summary>
    public static List<string> Logged(Action action)
    {
        var lines = new List<string>();
        ErrorLog.UseSink(lines.Add);
        try
        {
            action();
        }
        finally
        {
            ErrorLog.UseSink(null);
        }

        return lines;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
