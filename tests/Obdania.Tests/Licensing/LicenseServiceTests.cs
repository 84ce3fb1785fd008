/*
 * Tests the client licensing pieces together: LicenseService, JsonLicenseStore and
 * LicensingClient, with the activation and settings view models. They run against a local server
 * that refuses requests. A settable TimeProvider drives the trial clock, and each test stores its
 * files in its own temporary directory. Each service is registered as the shell's gate with
 * ShellLicensing.UseGate, so the view models built with no arguments act on it. Dispose resets
 * that static gate, the error log sink and the server.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using LicenceServer;
using Obdania.Diagnostics;
using Obdania.Licensing;
using Obdania.ViewModels;

namespace Obdania.Tests.Licensing;

/// <summary>
/// The licensing jobs joined as ShellLicensing.Install joins them, against the refusing licence server.
/// The collection keeps tests that set ShellLicensing's and the logs' static state from running at once.
/// </summary>
[Collection("ShellLicensing")]
public sealed class LicenseServiceTests : IDisposable
{
    /// <summary>
    /// A key of the accepted shape, used wherever a stored licence is needed.
    /// </summary>
    private const string Key = "QL-ABCD-2345-WXYZ-7HJK";
    private static readonly DateTimeOffset Start = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    private readonly string _directory = Path.Combine(Path.GetTempPath(), "obdania-licensing-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The provider takes the machine id from this delegate. A fixed value gives every Store() in a
    /// test the same fingerprint, so files one store writes are read back by the next.
    /// </summary>
    private readonly WindowsMachineFingerprintProvider _fingerprints = new(() => "6c1f0e52-8a3b-4f0e-9d2a-3b7c5e1a9f40");
    /// <summary>
    /// Tests move time by setting Now; the service reads it through TimeProvider.
    /// </summary>
    private readonly Clock _clock = new() { Now = Start };
    /// <summary>
    /// The refusing server listens on a port found free at construction.
    /// </summary>
    private readonly RefusingLicenceServer _server = new(FreePort());

    public LicenseServiceTests()
    {
        // Both log sinks discard lines so tests write nothing to the real logs.
        ErrorLog.UseSink(_ => { });
        LicensingLog.UseSink(_ => { });
    }

    public void Dispose()
    {
        ShellLicensing.Reset();
        ErrorLog.UseSink(null);
        _server.Dispose();
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, recursive: true);
        }
    }

    [Fact]
    public async Task ActivatingAKeyTheServerDoesNotKnowStoresNothingAndKeepsTheTrial()
    {
        var service = Started();
        // The key is padded and lower-case, as a user might paste it.
        var screen = new ActivationViewModel { LicenseKey = " ql-abcd-2345-wxyz-7hjk " };

        await screen.ActivateCommand.ExecuteAsync(null);

        // The unrecognised-key notice appears, and the field keeps the text exactly as typed.
        Assert.StartsWith("That key wasn't recognised.", screen.Notice);
        Assert.Equal(" ql-abcd-2345-wxyz-7hjk ", screen.LicenseKey);
        // Nothing is written to license.json and the trial still decides entitlement.
        Assert.False(File.Exists(Path.Combine(_directory, "license.json")));
        Assert.Equal(EntitlementState.Trial, service.Current.State);
    }

    [Fact]
    public async Task ReleaseTheServerRefusesKeepsTheStoredKey()
    {
        Started();
        // Single requires exactly one configured public key. The licence names that key but its
        // signature does not verify; the stored key is enough for the release request to be sent.
        Store().SaveLicense(Unverifiable(LicensingConfig.PublicKeys.Keys.Single()));
        var screen = new ActivationViewModel();

        await screen.DeactivateCommand.ExecuteAsync(null);

        Assert.StartsWith("Couldn't release this computer. Nothing was changed", screen.Notice);
        // The server refused the release, so the stored key is still there.
        Assert.Equal(Key, Store().LoadLicense()?.LicenseKey);
    }

    [Fact]
    public async Task FirstLaunchStartsASevenDayTrialAndAsksTheServerToRegisterIt()
    {
        var checkedIn = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The sink completes on the first licensing log line, which here is the background
        // check-in's result.
        LicensingLog.UseSink(line => checkedIn.TrySetResult(line));
        var service = Service();

        service.OnLaunch();

        // The trial starts at the clock's time and runs 7 days, with 7 remaining.
        Assert.Equal(new EntitlementDecision(EntitlementState.Trial, true, Start.UtcDateTime.AddDays(7), 7), service.Current);
        Assert.Equal(Start.UtcDateTime, Store().LoadState().TrialStartedUtc);
        // The check-in runs in the background, so its log line is awaited with a bound.
        Assert.Equal("Licensing check-in: This server registers no trials.", await checkedIn.Task.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task CheckInTheServerRefusesFailsAndTheLocalTrialKeepsDeciding()
    {
        var service = Started();

        var result = await service.RefreshAsync(force: true);

        // A forced refresh that the server refuses reports Failed, while the local trial still
        // gives the Trial state.
        Assert.Equal(new LicenseCheckResult(LicenseCheckOutcome.Failed, EntitlementState.Trial), result);
        // No server-side trial record was stored.
        Assert.Null(Store().LoadTrial());
        Assert.Equal(SettingsViewModel.Wording.LicenceCouldNotReach, SettingsViewModel.Wording.ForLicenceCheck(result));
    }

    [Fact]
    public async Task GateClosesWhenTheTrialHasRunItsSevenDays()
    {
        var service = Started();
        // Changed is posted to the context the service was built on (the test runner's here).
        var changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        service.Changed += (_, _) => changed.TrySetResult();
        // One tick past the seventh day; the end instant itself still counts as trial.
        _clock.Now = Start.AddDays(7).AddTicks(1);

        var decision = service.Evaluate();

        Assert.Equal(EntitlementState.TrialExpired, decision.State);
        Assert.False(service.CanStartNewSession);
        // Evaluate's state change raises Changed, posted to the captured context.
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    [Fact]
    public void TrialStartOutlivesARestartInTheProtectedStateFile()
    {
        Started();
        _clock.Now = Start.AddDays(2);

        // A new service over the same directory reads the saved start, so 2 days in leaves 7 - 2 =
        // 5.
        var restarted = Started();

        Assert.Equal(5, restarted.Current.DaysRemaining);
        Assert.Equal(Start.UtcDateTime, Store().LoadState().TrialStartedUtc);
        // The state file names the protector's key id.
        Assert.Equal(LocalStateProtector.KeyId, (string?)StateFile()["keyId"]);
    }

    [Fact]
    public async Task ResendKeyPassesTheServerRefusalToTheCaller()
    {
        var refused = await Assert.ThrowsAsync<LicensingClientException>(() => Service().ResendKeyAsync("owner@venue.example"));

        // The refusal comes back as an Api error carrying the server's KeyNotFound code.
        Assert.Equal(LicensingClientErrorKind.Api, refused.Kind);
        Assert.Equal(LicensingErrorCode.KeyNotFound, refused.ErrorCode);
    }

    [Fact]
    public void SettingTheClockBackGivesNoTrialDaysBack()
    {
        var service = Started();
        _clock.Now = Start.AddDays(3);
        // Evaluating 3 days in records that time.
        service.Evaluate();
        _clock.Now = Start;

        // After the clock goes back to the start, 4 days remain, not 7, because the later time
        // already seen still counts.
        Assert.Equal(4, service.Evaluate().DaysRemaining);
    }

    [Fact]
    public void EditedStateFileEndsTheTrialAndIsNotSignedAgain()
    {
        var service = Started();
        var file = StateFile();
        // The payload is base64url JSON. Moving the trial start 30 days later would add days if it
        // were accepted.
        var payload = JsonNode.Parse(Base64Url.Decode((string)file["payload"]!)!)!;
        payload["trialStartedUtc"] = Start.UtcDateTime.AddDays(30);
        file["payload"] = Base64Url.Encode(System.Text.Encoding.UTF8.GetBytes(payload.ToJsonString()));
        File.WriteAllText(StatePath, file.ToJsonString());
        _clock.Now = Start.AddDays(1);

        // The edited payload no longer matches its protection, so the trial counts as ended.
        var decision = service.Evaluate();

        Assert.Equal(EntitlementState.TrialExpired, decision.State);
        Assert.False(decision.CanStartNewSession);
        // The file is left exactly as edited, not rewritten or signed again.
        Assert.Equal(file.ToJsonString(), File.ReadAllText(StatePath));
    }

    /// <summary>
    /// Each key differs from Key in one character of its second group.
    /// </summary>
    [Theory]
    [InlineData("QL-ABCI-2345-WXYZ-7HJK")]
    [InlineData("QL-ABCO-2345-WXYZ-7HJK")]
    [InlineData("QL-ABC0-2345-WXYZ-7HJK")]
    [InlineData("QL-ABC1-2345-WXYZ-7HJK")]
    public async Task KeyOfTheWrongShapeIsRefusedBeforeAnyRequest(string key)
    {
        // The server cannot be reached, so getting InvalidKeyFormat shows the key was refused
        // without a request.
        var service = Service(Unreachable());

        var refused = await Assert.ThrowsAsync<LicenseActivationException>(() => service.ActivateAsync(key));

        Assert.Equal(LicenseActivationErrorKind.InvalidKeyFormat, refused.Kind);
    }

    [Fact]
    public async Task ActivationWithNoServerToReachSaysToCheckTheConnection()
    {
        // Nothing listens on the free port, so the connection fails.
        Started(Unreachable());
        var screen = new ActivationViewModel { LicenseKey = Key };

        await screen.ActivateCommand.ExecuteAsync(null);

        Assert.StartsWith("Couldn't reach the licensing server. Check this computer's internet connection", screen.Notice);
    }

    [Theory]
    [InlineData("unknown-key")]
    [InlineData("solrotia-2026-01")]
    public void LicenceThatDoesNotVerifyUnlocksNothingButItsKeyStillShows(string keyId)
    {
        var service = Started();
        Store().SaveLicense(Unverifiable(keyId));

        // License is null, yet the masked key shows its prefix and last group, and the trial still
        // decides.
        Assert.Null(service.License);
        Assert.Equal("QL-••••-••••-••••-7HJK", service.MaskedLicenseKey);
        Assert.Equal(EntitlementState.Trial, service.Evaluate().State);
    }

    [Fact]
    public async Task ReleaseWithNoStoredKeyIsRefusedBeforeAnyRequest()
    {
        var service = Started();

        // With no stored licence, the release fails as NotActivated before any request.
        var refused = await Assert.ThrowsAsync<LicenseActivationException>(() => service.DeactivateAsync());

        Assert.Equal(LicenseActivationErrorKind.NotActivated, refused.Kind);
    }

    /// <summary>
    /// Wire names are snake_case and matched exactly, so "Revoked" and null both read as Unknown.
    /// </summary>
    [Theory]
    [InlineData("key_not_found", LicensingErrorCode.KeyNotFound)]
    [InlineData("max_activations", LicensingErrorCode.MaxActivations)]
    [InlineData("revoked", LicensingErrorCode.Revoked)]
    [InlineData("refunded", LicensingErrorCode.Refunded)]
    [InlineData("product_mismatch", LicensingErrorCode.ProductMismatch)]
    [InlineData("fingerprint_not_found", LicensingErrorCode.FingerprintNotFound)]
    [InlineData("trial_expired", LicensingErrorCode.TrialExpired)]
    [InlineData("rate_limited", LicensingErrorCode.RateLimited)]
    [InlineData("invalid_request", LicensingErrorCode.InvalidRequest)]
    [InlineData("Revoked", LicensingErrorCode.Unknown)]
    [InlineData(null, LicensingErrorCode.Unknown)]
    public void ServerErrorCodesReadByTheirWireNames(string? wire, LicensingErrorCode code)
    {
        Assert.Equal(code, LicensingErrorCodeConverter.Parse(wire));
    }

    private string StatePath => Path.Combine(_directory, "state.json");

    private JsonNode StateFile() => JsonNode.Parse(File.ReadAllText(StatePath))!;

    /// <summary>
    /// Each call builds a new store over the same directory and fingerprint, so it reads what
    /// earlier calls wrote.
    /// </summary>
    private JsonLicenseStore Store() => new(_directory, _fingerprints);

    /// <summary>A service as Install builds it, made the shell's gate.</summary>
    private LicenseService Service(Uri? server = null)
    {
        // With no server given, the client talks to the refusing server.
        var service = new LicenseService(
            Store(), new LicensingClient(baseUrl: server ?? _server.BaseUrl), _fingerprints, timeProvider: _clock);
        // The view models in these tests take no service of their own; this makes them act on the
        // one just built.
        ShellLicensing.UseGate(service);
        return service;
    }

    /// <summary>OnLaunch without its background check-in: the trial started and decided.</summary>
    private LicenseService Started(Uri? server = null)
    {
        // The trial is started and evaluated here, without the background check-in OnLaunch would
        // start.
        var service = Service(server);
        service.EnsureTrialStarted();
        service.Evaluate();
        return service;
    }

    /// <summary>A stored key whose document does not verify; no valid licence is made.</summary>
    private static StoredLicense Unverifiable(string keyId) => new()
    {
        LicenseKey = Key,
        Document = new SignedDocument(Base64Url.Encode("{}"u8.ToArray()), Base64Url.Encode(new byte[64]), keyId),
    };

    /// <summary>
    /// A port that was free moments ago, with no listener behind it.
    /// </summary>
    private static Uri Unreachable() => new($"http://127.0.0.1:{FreePort()}/");

    private static int FreePort()
    {
        // Port 0 asks the OS for a free port. The listener is stopped once the port is read, so
        // the port can be reused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// A TimeProvider whose UTC time is whatever the test last set.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; }

        public override DateTimeOffset GetUtcNow() => Now;
    }
}
