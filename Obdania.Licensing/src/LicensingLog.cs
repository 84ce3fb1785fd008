namespace Obdania.Licensing;

/// <summary>
/// Where licensing writes its diagnostic lines. A host with a log of its own wires
/// it in once at startup.
/// Default: Console.
/// </summary>
public static class LicensingLog
{
    /// <summary>Redirects licensing diagnostics to the host's own sink. Pass null to restore the default.</summary>
    public static void UseSink(Action<string>? sink) => _sink = sink;

    /// <summary>Writes one licensing diagnostic line. Never throws.</summary>
    public static void Write(string line)
    {
        // Read once into a local, so a sink changed on another thread cannot become null between
        // the check and the call.
        Action<string>? sink = _sink;
        if (sink == null)
        {
            // The default console path adds a prefix; a host sink receives the bare line.
            Console.WriteLine("[Obdania] " + line);
            return;
        }
        try
        {
            sink(line);
        }
        catch
        {
            // A sink that throws must not be able to change licensing behaviour.
        }
    }

    private static Action<string>? _sink;
}
