using System.Windows.Threading;
using ErrorLog = Obdania.Diagnostics.ErrorLog;

namespace Obdania.Licensing;

/// <summary>
/// Composition entry point for the shell's licensing. Until
/// <see cref="Install"/> runs, the gate stays open and the shell runs
/// unlicensed.
/// </summary>
public static class ShellLicensing
{
    /// <summary>
    /// Starts always open, so code that runs before Install never gets blocked.
    /// </summary>
    public static ILicenseGate Gate { get; private set; } = new AlwaysOpenLicenseGate();

    /// <summary>Concrete service when wired; null under the test/open gates.</summary>
    private static LicenseService? _service;
    public static LicenseService? Service => _service;

    /// <summary>
    /// Wire the real licensing, with the store under the brand's storage
    /// folder. Call once after the host shell is installed.
    /// </summary>
    public static void Install()
    {
        // Licensing messages go to the shell's error log; Reset detaches them.
        LicensingLog.UseSink(ErrorLog.WriteLine);
        var store = new JsonLicenseStore(
            JsonLicenseStore.DefaultDirectory(Obdania.Branding.BrandProfile.Current.StorageFolderName));
        var api = new LicensingClient();
        // WPF's context: refresh/activation continuations land on the UI
        // thread, which is where the CommunityToolkit messenger relays
        // gate changes to the control panel.
        var synchronizationContext = new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher);
        _service = new LicenseService(store, api, syncContext: synchronizationContext);
        // Gate is swapped before OnLaunch, so the launch check already runs against the real
        // service.
        Gate = _service;
        _service.OnLaunch();
        StartCheckInTimer(_service);
    }

    /// <summary>
    /// Wire an already constructed gate (tests only).
    /// </summary>
    public static void UseGate(ILicenseGate gate)
    {
        Gate = gate ?? throw new ArgumentNullException(nameof(gate));
        // A gate that isn't a LicenseService leaves Service null.
        _service = gate as LicenseService;
    }

    /// <summary>Tests only: back to the pre-licensing shell behaviour.</summary>
    public static void Reset()
    {
        Gate = new AlwaysOpenLicenseGate();
        _service = null;
        LicensingLog.UseSink(null);
    }

    /// <summary>
    /// In-process refresh cadence: policy changes land without a restart
    /// during long venue days. Every 15 minutes, on the UI dispatcher.
    /// </summary>
    private static void StartCheckInTimer(LicenseService service)
    {
        // Background priority keeps the check-in behind input and rendering work.
        var timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMinutes(15),
        };
        // The returned task is discarded; the timer never awaits or observes a refresh failure.
        timer.Tick += (_, _) => service.RefreshAsync();
        // The timer isn't stored or stopped; it runs for the life of the dispatcher.
        timer.Start();
    }
}
