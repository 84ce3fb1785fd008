using System.Reflection;

namespace Obdania.Licensing;

/// <summary>
/// The licensing subsystem owned by the host. Add one instance as a long-lived
/// service at startup.
///
/// • call <see cref="OnLaunch"/> from the application's launch routine — it
///   starts the trial if one is needed and kicks off the background check-in;
/// • subscribe to <see cref="Changed"/> (raised on the host's synchronisation
///   context, when there is one);
/// • the host constructs new sessions only when
///   <see cref="CanStartNewSession"/> is true.
///
/// Never throws for a network or server problem: a signed document the device
/// verified earlier still answers from the cache, within the offline grace.
/// </summary>
public sealed class LicenseService : ILicenseGate, IDisposable
{
    /// <summary>
    /// Every dependency but the store is optional; a null api means no server is ever asked, and
    /// the offline state and trial alone decide.
    /// </summary>
    public LicenseService(
        ILicenseStore store,
        ILicensingApi? api = null,
        IMachineFingerprintProvider? fingerprints = null,
        SignedDocumentVerifier? verifier = null,
        TimeProvider? timeProvider = null,
        TimeSpan? offlineGrace = null,
        TimeSpan? checkInInterval = null,
        int? trialDays = null,
        SynchronizationContext? syncContext = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _api = api;
        _fingerprints = fingerprints ?? new WindowsMachineFingerprintProvider();
        _verifier = verifier ?? new SignedDocumentVerifier();
        _time = timeProvider ?? TimeProvider.System;
        _offlineGrace = offlineGrace ?? LicensingConfig.OfflineGrace;
        _checkInInterval = checkInInterval ?? LicensingConfig.CheckInInterval;
        _trialDays = trialDays ?? LicensingConfig.TrialDays;
        // Captured at construction, so Changed is raised on the context of the thread that built
        // the service, not the one that was current at launch.
        _syncContext = syncContext ?? SynchronizationContext.Current;
    }

    private readonly ILicensingApi? _api;
    private readonly ILicenseStore _store;
    private readonly IMachineFingerprintProvider _fingerprints;
    private readonly SignedDocumentVerifier _verifier;
    private readonly TimeProvider _time;
    private readonly TimeSpan _offlineGrace;
    private readonly TimeSpan _checkInInterval;
    private readonly int _trialDays;
    private readonly SynchronizationContext? _syncContext;

    /// <summary>
    /// Set when a verdict from the server could not be written to the state file:
    /// the verdict then holds for the rest of this run only.
    /// </summary>
    private bool _verdictNotPersisted;

    /// <summary>
    /// Starts blocked: until Evaluate runs, no new session may start.
    /// </summary>
    private EntitlementDecision _current = new(EntitlementState.Unlicensed, false, null, null);

    /// <summary>The current answer to &quot;may I start a new session right now?&quot;.</summary>
    public EntitlementDecision Current => _current;

    /// <summary>
    /// Reads the cached decision only; it does not re-evaluate, so the clock moving past an end
    /// date is noticed at the next Evaluate.
    /// </summary>
    public bool CanStartNewSession => _current.CanStartNewSession;

    /// <summary>Raised on the host's context when the decision changes.</summary>
    public event EventHandler? Changed;

    /// <summary>The device fingerprint sent to the server, or null when it could not be computed.</summary>
    public string? Fingerprint => _fingerprints.Current(LicensingConfig.ProductId);

    /// <summary>The verified licence document currently stored on this device, or null.</summary>
    public LicenseDocument? License => VerifiedLicense();

    /// <summary>The stored licence key with every segment but the first and last masked.</summary>
    public string? MaskedLicenseKey
    {
        get
        {
            // Reads the stored key even when its document no longer verifies, so a key can be
            // shown while the licence is refused.
            string? key = _store.LoadLicense()?.LicenseKey;
            return string.IsNullOrEmpty(key) ? null : MaskKey(key);
        }
    }

    // ── lifecycle ────────────────────────────────────────────────────────────

    /// <summary>
    /// Starts the trial if needed and decides synchronously; the check-in
    /// continues in the background and <see cref="Changed"/> announces whatever it
    /// learns.
    /// </summary>
    public void OnLaunch()
    {
        // The trial start must be saved before the first Evaluate, otherwise a first launch would
        // decide Unlicensed.
        EnsureTrialStarted();
        Evaluate();
        // Forced, so a launch always checks in rather than waiting out the check-in interval.
        FireAndForget(() => RefreshAsync(force: true));
    }

    /// <summary>
    /// Starts the trial on first launch, if it has not started yet.
    /// Nothing is touched when a valid licence or trial is already on the device.
    /// </summary>
    public void EnsureTrialStarted()
    {
        // A device holding a verified licence or trial never records a local trial start.
        if (VerifiedLicense() != null || VerifiedTrial() != null)
        {
            return;
        }
        LicenseLocalState state = _store.LoadState();
        // Only the first start counts; a later launch never pushes the trial end forward.
        if (state.TrialStartedUtc != null)
        {
            return;
        }
        // Uses the ratcheted clock so a clock set back at first launch cannot start the trial in
        // the past.
        state.TrialStartedUtc = EffectiveNow(state);
        _store.SaveState(state);
    }

    // ── the decision ─────────────────────────────────────────────────────────

    /// <summary>
    /// Recomputes the decision from the stored documents, the clock and the ratchet,
    /// and raises a change notification if it differs from the last one.
    /// </summary>
    public EntitlementDecision Evaluate()
    {
        LicenseLocalState state = _store.LoadState();
        // Moves the ratchet forward and saves it before the policy sees the time, so the decision
        // and the stored ratchet agree.
        DateTime now = Ratchet(state);
        LicenseFacts facts = BuildFacts(state, now);
        var decision = LicensePolicy.Evaluate(facts, now, _offlineGrace);
        Publish(decision);
        return decision;
    }

    /// <summary>The facts the policy will evaluate, for callers that want to record or explain them.</summary>
    public LicenseFacts CurrentFacts()
    {
        LicenseLocalState state = _store.LoadState();
        // Unlike Evaluate, this never saves the ratchet and never raises Changed.
        return BuildFacts(state, EffectiveNow(state));
    }

    // ── check-in ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Asks the server about this device and applies the answer. Never throws for a
    /// network or server problem: the cached documents and the grace window are the
    /// fallback. Returns what happened, for a diagnostics caller that wants it.
    /// </summary>
    public async Task<LicenseCheckResult> RefreshAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        // Without a server or a fingerprint there is nothing to ask; the result reports the last
        // decision's state.
        if (_api == null)
        {
            return NotChecked();
        }
        string? fingerprint = Fingerprint;
        if (fingerprint == null)
        {
            return NotChecked();
        }
        LicenseLocalState state = _store.LoadState();
        DateTime effective = Ratchet(state);
        bool reached = false;
        try
        {
            LicenseDocument? license = VerifiedLicense();
            if (license != null)
            {
                // Only a licensed check-in is throttled; trial status and registration are asked
                // on every call.
                if (!force && state.LastVerifiedUtc is { } lastVerified && effective - lastVerified < _checkInInterval)
                {
                    return NotChecked();
                }
                await CheckInLicensedAsync(license, fingerprint, state, cancellationToken).ConfigureAwait(false);
            }
            else if (VerifiedTrial() != null)
            {
                await RecheckTrialStatusAsync(fingerprint, state, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await RegisterTrialAsync(fingerprint, state, cancellationToken).ConfigureAwait(false);
            }
            // Set only when a leg completed; any caught exception leaves it false and the result
            // is Failed.
            reached = true;
        }
        catch (LicensingClientException exception)
        {
            // Network or server problem: keep the cached documents, change nothing.
            LicensingLog.Write("Licensing check-in: " + exception.Message);
        }
        catch (SignedDocumentException exception)
        {
            // A document that fails verification is treated as absent.
            LicensingLog.Write("Licensing check-in returned an unverifiable document: " + exception.Message);
        }
        catch (Exception exception)
        {
            // Never propagate into the host.
            LicensingLog.Write("Licensing check-in failed unexpectedly: " + exception.Message);
        }
        // Re-evaluates on every path, including failures, so the grace window is applied to the
        // current time.
        EntitlementDecision after = Evaluate();
        return reached ? new LicenseCheckResult(after.CanStartNewSession ? LicenseCheckOutcome.Confirmed : LicenseCheckOutcome.Withdrawn, after.State)
                       : new LicenseCheckResult(LicenseCheckOutcome.Failed, after.State);
    }

    private LicenseCheckResult NotChecked() => new(LicenseCheckOutcome.NotChecked, _current.State);

    // ── activation, restore ──────────────────────────────────────────────────

    /// <summary>
    /// Activates a pasted licence key on this device. A server refusal, or a document
    /// that does not verify, leaves any trial or earlier answer exactly as it was.
    /// </summary>
    public async Task<ActivateResponse> ActivateAsync(string rawKey, CancellationToken cancellationToken = default)
    {
        if (_api == null)
        {
            // No server is reported the same way as a missing fingerprint.
            throw LicenseActivationException.FingerprintUnavailable();
        }
        string key = LicenseKeyFormat.Normalize(rawKey ?? string.Empty);
        // The format is checked before the fingerprint so a malformed key fails without touching
        // the device identity.
        if (!LicenseKeyFormat.IsValid(key))
        {
            throw LicenseActivationException.InvalidKeyFormat();
        }
        string fingerprint = Fingerprint ?? throw LicenseActivationException.FingerprintUnavailable();
        var request = new ActivateRequest(LicensingConfig.ProductId, key, fingerprint, MachineName, AppVersion);
        // Exceptions from the api are not caught here; they reach the caller of ActivateAsync.
        ActivateResponse response = await _api.ActivateAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.License == null)
        {
            throw LicenseActivationException.DocumentVerificationFailed();
        }
        LicenseDocument document;
        try
        {
            document = _verifier.Verify<LicenseDocument>(response.License);
        }
        catch (SignedDocumentException)
        {
            throw LicenseActivationException.DocumentVerificationFailed();
        }
        // A document for another product or another device is refused even though its signature
        // verifies.
        if (!string.Equals(document.ProductId, LicensingConfig.ProductId, StringComparison.Ordinal)
            || !FingerprintMatches(document, fingerprint))
        {
            throw LicenseActivationException.DocumentVerificationFailed();
        }
        // The server can answer the wrong SKU from an older build or an operator
        // mistake; a document that verifies but is not for this build must not
        // unlock it.
        if (!SkuMatches(document.Sku))
        {
            throw LicenseActivationException.WrongSku(document.Sku, LicensingConfig.Sku);
        }
        // Nothing is stored until every check has passed, so a refusal leaves the earlier licence
        // or trial untouched.
        _store.SaveLicense(new StoredLicense { LicenseKey = key, Document = response.License });
        LicenseLocalState state = _store.LoadState();
        // A fresh activation clears a stored revocation; an untrusted state still refuses the
        // write below.
        state.Revoked = false;
        state.Untrusted = false;
        state.LastVerifiedUtc = Ratchet(state);
        // The session-only verdict is cleared only once the new state is on disk.
        if (_store.SaveState(state))
        {
            _verdictNotPersisted = false;
        }
        Evaluate();
        return response;
    }

    /// <summary>
    /// Releases this device's activation so the key can be used on another one. The stored
    /// licence is deleted only once the server has agreed; a refusal changes nothing here.
    /// </summary>
    public async Task<ActivationCounts> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        string? key = _store.LoadLicense()?.LicenseKey;
        if (string.IsNullOrEmpty(key))
        {
            throw LicenseActivationException.NotActivated();
        }
        if (_api == null)
        {
            throw LicenseActivationException.FingerprintUnavailable();
        }
        string fingerprint = Fingerprint ?? throw LicenseActivationException.FingerprintUnavailable();
        var request = new DeactivateRequest(LicensingConfig.ProductId, key, fingerprint);
        // Exceptions from the api are not caught here; they reach the caller of DeactivateAsync.
        ActivationCounts counts = await _api.DeactivateAsync(request, cancellationToken).ConfigureAwait(false);
        _store.DeleteLicense();
        Evaluate();
        return counts;
    }

    /// <summary>
    /// Asks the server to resend this person's licence key (the restore flow).
    /// Does nothing when no server is configured.
    /// </summary>
    public Task ResendKeyAsync(string email, CancellationToken cancellationToken = default)
    {
        if (_api == null)
        {
            return Task.CompletedTask;
        }
        var request = new KeyResendRequest(LicensingConfig.ProductId, email);
        return _api.ResendKeyAsync(request, cancellationToken);
    }

    // ── check-in legs ────────────────────────────────────────────────────────

    private async Task CheckInLicensedAsync(LicenseDocument license, string fingerprint, LicenseLocalState state, CancellationToken cancellationToken)
    {
        var body = new ValidateRequest(LicensingConfig.ProductId, license.LicenseId, fingerprint, AppVersion);
        // The state is reloaded after the await because other calls may have saved it meanwhile.
        ValidateResponse response = await _api!.ValidateAsync(body, cancellationToken).ConfigureAwait(false);
        state = _store.LoadState();
        // The server's word was heard — even "revoked" is an answer, not an outage.
        state.LastVerifiedUtc = Now();
        if (string.Equals(response.Status, "revoked", StringComparison.Ordinal))
        {
            state.Revoked = true;
            state.Untrusted = false;
            // A failed write still enforces the revocation through _verdictNotPersisted for the
            // rest of this run.
            if (!_store.SaveState(state))
            {
                _verdictNotPersisted = true;
                LicensingLog.Write("Licensing state: this licence was revoked but the state file could not be written; the revocation is being honoured for this session only.");
            }
            return;
        }
        // A valid answer clears verdicts only when the device and the stored licence are still the
        // ones that were asked about; a licence swapped during the await is not cleared by an
        // answer about the old one.
        if (string.Equals(response.Status, "valid", StringComparison.Ordinal) && StillAnsweringAbout(license, fingerprint))
        {
            state.Revoked = false;
            state.Untrusted = false;
            if (_store.SaveState(state))
            {
                _verdictNotPersisted = false;
            }
        }
        else
        {
            // Any other status only records that the server answered; Revoked and Untrusted keep
            // their stored values.
            _store.SaveState(state);
        }
        // A licence with an end date: near its end, fetch a re-issue.
        // Re-activating returns the current signed licence.
        if (license.ValidUntil is { } validUntil && Now() + _checkInInterval >= validUntil)
        {
            // Runs after every non-revoked answer, including an unrecognised status.
            await TryRefreshSubscriptionAsync(fingerprint, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task TryRefreshSubscriptionAsync(string fingerprint, CancellationToken cancellationToken)
    {
        StoredLicense? stored = _store.LoadLicense();
        if (stored == null || string.IsNullOrEmpty(stored.LicenseKey))
        {
            return;
        }
        try
        {
            var request = new ActivateRequest(LicensingConfig.ProductId, stored.LicenseKey, fingerprint, MachineName, AppVersion);
            ActivateResponse response = await _api!.ActivateAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.License == null)
            {
                return;
            }
            // A SignedDocumentException here is not caught locally; it reaches RefreshAsync, which
            // logs it.
            LicenseDocument document = _verifier.Verify<LicenseDocument>(response.License);
            // A refresh never swaps in a document for another product, another
            // device, or another build's edition.
            if (string.Equals(document.ProductId, LicensingConfig.ProductId, StringComparison.Ordinal)
                && FingerprintMatches(document, fingerprint)
                && SkuMatches(document.Sku))
            {
                // The key is kept and only the document is replaced.
                stored.Document = response.License;
                _store.SaveLicense(stored);
            }
        }
        catch (LicensingClientException exception)
        {
            // The cached licence stays; the offline grace decides when the decision lapses.
            LicensingLog.Write("Subscription refresh declined: " + exception.Message);
        }
    }

    private async Task RecheckTrialStatusAsync(string fingerprint, LicenseLocalState state, CancellationToken cancellationToken)
    {
        TrialStatusResponse response = await _api!.TrialStatusAsync(LicensingConfig.ProductId, fingerprint, cancellationToken).ConfigureAwait(false);
        state = _store.LoadState();
        state.LastVerifiedUtc = Now();
        if (response.Expired)
        {
            // A server expiry is kept in the state and stays until a registered answer for this
            // same device clears it.
            state.TrialExpiredByServer = true;
            state.Untrusted = false;
            if (!_store.SaveState(state))
            {
                _verdictNotPersisted = true;
                LicensingLog.Write("Licensing state: this trial has ended but the state file could not be written; the verdict is being honoured for this session only.");
            }
            return;
        }
        // A registered answer clears the expiry only when the fingerprint did not change during
        // the await.
        if (response.Registered && StillTheSameMachine(fingerprint))
        {
            state.TrialExpiredByServer = false;
            state.Untrusted = false;
            if (_store.SaveState(state))
            {
                _verdictNotPersisted = false;
            }
            return;
        }
        // Any other answer records only the time of contact.
        _store.SaveState(state);
    }

    private async Task RegisterTrialAsync(string fingerprint, LicenseLocalState state, CancellationToken cancellationToken)
    {
        var body = new TrialRegisterRequest(
            LicensingConfig.ProductId,
            LicensingConfig.Sku,
            fingerprint,
            AppVersion,
            state.TrialStartedUtc);
        TrialRegisterResponse response = await _api!.RegisterTrialAsync(body, cancellationToken).ConfigureAwait(false);
        if (response.Trial == null)
        {
            // A missing trial document counts as a failed check-in: RefreshAsync catches this and
            // reports Failed.
            throw LicenseActivationException.DocumentVerificationFailed();
        }
        TrialDocument document = _verifier.Verify<TrialDocument>(response.Trial);
        if (!string.Equals(document.ProductId, LicensingConfig.ProductId, StringComparison.Ordinal)
            || !string.Equals(document.Fingerprint, fingerprint, StringComparison.Ordinal))
        {
            // The check-in still counts as reached, and LastVerifiedUtc is not moved.
            return; // belongs to another product or device: ignore, keep ours
        }
        // The signed trial is stored before the state, so its end date takes over from the local
        // start date in TrialEnd.
        _store.SaveTrial(response.Trial);
        state = _store.LoadState();
        state.LastVerifiedUtc = Now();
        _store.SaveState(state);
    }

    // ── derived facts ────────────────────────────────────────────────────────

    private LicenseFacts BuildFacts(LicenseLocalState state, DateTime now)
    {
        // A state file the tamper check refused cannot stand for the record in either
        // direction: its verdicts are the ones this device could not defend. The
        // licence — which verifies on its own — then counts as revoked and the trial
        // as expired.
        bool unwritable = state.Untrusted || _verdictNotPersisted;
        LicenseDocument? license = VerifiedLicense();
        if (license != null)
        {
            // A licence with no end date is perpetual; with one, it is a subscription that ends on
            // that date.
            LicenseKind kind = license.ValidUntil == null ? LicenseKind.Perpetual : LicenseKind.Subscription;
            return new LicenseFacts(
                kind,
                license.ValidUntil,
                state.Revoked || unwritable,
                state.LastVerifiedUtc,
                ExpiredByServer: false);
        }
        // A licence, when present, decides alone; the trial is consulted only without one.
        DateTime? trialEnd = TrialEnd(state);
        if (trialEnd == null)
        {
            // No trial proof: Unlicensed until re-registered.
            return LicenseFacts.None with { LastVerifiedUtc = state.LastVerifiedUtc };
        }
        return new LicenseFacts(
            LicenseKind.Trial,
            trialEnd,
            Revoked: false,
            state.LastVerifiedUtc,
            ExpiredByServer: state.TrialExpiredByServer || unwritable);
    }

    /// <summary>
    /// The signed trial end wins over the local start; the local start only stands in until a trial
    /// document is held.
    /// </summary>
    private DateTime? TrialEnd(LicenseLocalState state)
    {
        if (VerifiedTrial() is { } trial)
        {
            return trial.TrialEnd;
        }
        // Example: a start on day 0 with 7 trial days ends on day 7; no start gives null.
        return state.TrialStartedUtc?.AddDays(_trialDays);
    }

    /// <summary>
    /// The stored licence document, but only while it verifies, is for this SKU
    /// and is bound to this device.
    /// </summary>
    private LicenseDocument? VerifiedLicense()
    {
        // Verifies from the store on every call, so a document edited on disk stops counting at
        // once.
        StoredLicense? stored = _store.LoadLicense();
        if (stored?.Document == null)
        {
            return null;
        }
        try
        {
            LicenseDocument document = _verifier.Verify<LicenseDocument>(stored.Document);
            if (!string.Equals(document.ProductId, LicensingConfig.ProductId, StringComparison.Ordinal))
            {
                return null;
            }
            // The build's SKU must match too: a verified licence document for the
            // other build does not unlock this build.
            if (!SkuMatches(document.Sku))
            {
                return null;
            }
            string? fingerprint = Fingerprint;
            // A licence is refused when no fingerprint can be computed, even though an unbound
            // licence would match any device.
            return fingerprint != null && FingerprintMatches(document, fingerprint) ? document : null;
        }
        catch (SignedDocumentException)
        {
            return null;
        }
    }

    private TrialDocument? VerifiedTrial()
    {
        SignedDocument? stored = _store.LoadTrial();
        if (stored == null)
        {
            return null;
        }
        try
        {
            TrialDocument document = _verifier.Verify<TrialDocument>(stored);
            if (!string.Equals(document.ProductId, LicensingConfig.ProductId, StringComparison.Ordinal))
            {
                return null;
            }
            string? fingerprint = Fingerprint;
            // Trial documents are always bound to a device; unlike licences, there is no unbound
            // form.
            return fingerprint != null && string.Equals(document.Fingerprint, fingerprint, StringComparison.Ordinal) ? document : null;
        }
        catch (SignedDocumentException)
        {
            return null;
        }
    }

    /// <summary>True when the stored fingerprint is still this device's and the document matches the one asked about.</summary>
    private bool StillAnsweringAbout(LicenseDocument asked, string askedFingerprint)
    {
        return StillTheSameMachine(askedFingerprint) && VerifiedLicense() is { } current
            && string.Equals(current.LicenseId, asked.LicenseId, StringComparison.Ordinal);
    }

    private bool StillTheSameMachine(string askedFingerprint)
    {
        string? current = Fingerprint;
        return current != null && string.Equals(current, askedFingerprint, StringComparison.Ordinal);
    }

    /// <summary>
    /// Only licences may be unbound; trials use an exact fingerprint comparison.
    /// </summary>
    private static bool FingerprintMatches(LicenseDocument document, string fingerprint) =>
        // A document with no fingerprint binding is valid on every machine.
        document.MachineFingerprint == null
            || string.Equals(document.MachineFingerprint, fingerprint, StringComparison.Ordinal);

    // ── clock and ratchet ────────────────────────────────────────────────────

    private static bool SkuMatches(string sku) => string.Equals(sku, LicensingConfig.Sku, StringComparison.OrdinalIgnoreCase);

    private DateTime Now() => _time.GetUtcNow().UtcDateTime;

    /// <summary>
    /// The launch clock, but never behind the last moment this device saw: setting
    /// the system clock back buys nothing.
    /// </summary>
    private DateTime EffectiveNow(LicenseLocalState state)
    {
        DateTime now = Now();
        // Example: if the last seen time is 10:00 and the clock reads 09:00, the effective time is
        // 10:00.
        return state.LastSeenUtc is { } seen && seen > now ? seen : now;
    }

    /// <summary>
    /// Returns the effective clock and, when it has moved on, saves the ratchet.
    /// A store refuses to write back a state it found
    /// <see cref="LicenseLocalState.Untrusted"/>; the ratchet then holds in memory only.
    /// </summary>
    private DateTime Ratchet(LicenseLocalState state)
    {
        DateTime effective = EffectiveNow(state);
        // Saves only when time moves forward, so an unchanged clock does not rewrite the file.
        if (state.LastSeenUtc == null || effective > state.LastSeenUtc.Value)
        {
            state.LastSeenUtc = effective;
            // The result of the save is ignored: an untrusted state keeps its ratchet in memory
            // for this call only.
            _store.SaveState(state);
        }
        return effective;
    }

    private void Publish(EntitlementDecision decision)
    {
        // Record equality: notification goes out only when a field of the decision changes.
        if (decision == _current)
        {
            return;
        }
        _current = decision;
        Post(() => Changed?.Invoke(this, EventArgs.Empty));
    }

    private void Post(Action action)
    {
        if (_syncContext == null)
        {
            // Without a context, subscribers run on the calling thread, which may be a background
            // check-in thread.
            action();
            return;
        }
        _syncContext.Post(_ => action(), null);
    }

    private void FireAndForget(Func<Task> work)
    {
        // Runs on the thread pool so a slow server never blocks the launch routine.
        _ = Task.Run(async () =>
        {
            try
            {
                await work().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                LicensingLog.Write("Background licensing work failed: " + exception.Message);
            }
        });
    }

    /// <summary>Keeps only the first and last segments of a key, so a screenshot does not leak it whole.</summary>
    internal static string MaskKey(string key)
    {
        string[] segments = key.Split('-');
        // Keys with fewer than three segments are returned in full.
        if (segments.Length < 3)
        {
            return key;
        }
        for (int index = 1; index < segments.Length - 1; index++)
        {
            // Each masked segment keeps its length, e.g. AAAA-BBBB-CCCC becomes AAAA-••••-CCCC.
            segments[index] = new string('•', segments[index].Length);
        }
        return string.Join('-', segments);
    }

    private static string MachineName
    {
        get
        {
            return Environment.MachineName;
        }
    }

    /// <summary>The version reported to the server: the entry assembly's, or this library's when there is none.</summary>
    internal static string AppVersion => VersionOf(Assembly.GetEntryAssembly() ?? typeof(LicenseService).Assembly);

    private static string VersionOf(Assembly assembly) =>
        VersionFrom(assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion, assembly.GetName().Version);

    /// <summary>The informational version without its build metadata, else the assembly version.</summary>
    internal static string VersionFrom(string? informational, Version? assemblyVersion)
    {
        if (!string.IsNullOrWhiteSpace(informational))
        {
            int plus = informational.IndexOf('+');
            // Example: "1.4.2+abc123" becomes "1.4.2".
            string trimmed = (plus >= 0 ? informational.Substring(0, plus) : informational).Trim();
            if (trimmed.Length > 0)
            {
                return trimmed;
            }
        }
        // With neither version, the server is sent "0.0.0".
        return assemblyVersion?.ToString() ?? "0.0.0";
    }

    /// <summary>
    /// Detaches the change-notification subscribers (<see cref="Changed"/>). The
    /// service owns no threads or handlers of its own; this clears the invocation
    /// list so a long-lived host can release its reference to it cleanly.
    /// </summary>
    public void Dispose() => Changed = null;
}
