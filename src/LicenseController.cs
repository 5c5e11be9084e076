using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using SessionsPro.Core;
using static SessionsPro.Core.LicenseClient;

namespace SessionsPro.App;

/// <summary>
/// Drives the license state on a one-second UI timer: the preview clock, the expiry countdown,
/// polling a browser checkout, paid-key activation, device-limit packs and token renewal. Every
/// member runs on the dispatcher thread, so the plain bool flags act as re-entry guards across
/// awaits.
/// </summary>
sealed class LicenseController
{
    public static readonly TimeSpan CloseCountdown = TimeSpan.FromSeconds(120);

    static readonly TimeSpan RefreshCheckInterval = TimeSpan.FromHours(12);
    static readonly TimeSpan FocusRetryInterval = TimeSpan.FromSeconds(10);
    static readonly TimeSpan PendingCheckoutLifetime = TimeSpan.FromHours(2);

    readonly AppServices _s;
    readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly RetrySchedule _activationRetry = new(TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(10));
    readonly RetrySchedule _refreshRetry = new(TimeSpan.FromMinutes(15), TimeSpan.FromHours(12));
    string? _pendingRef;
    DateTime _pendingSince;
    string? _paidKey;
    readonly PendingCheckout _checkout;
    bool _refreshing, _claiming;
    DateTime? _countdownEnds;
    DateTime _lastClaimPoll = DateTime.MinValue;
    DateTime _lastSignInCheck = DateTime.MinValue;
    DateTime _lastFocusRetry = DateTime.MinValue;
    bool _retryAfterCurrentAttempt;
    readonly PendingDevicePack _pendingPack;
    bool _closedForExpiry;

    /// <summary>
    /// Re-read from the license store on every Tick, so anything set here holds only until the next
    /// tick.
    /// </summary>
    public Access Access { get; private set; } = new Access.NotStarted();
    public bool Busy { get; private set; }
    public string? Message { get; private set; }
    public string? DeviceLimitKey { get; private set; }
    public int? DeviceLimitMax { get; private set; }
    public bool DevicePackPending { get; private set; }
    public IReadOnlyList<Device> DeviceLimitDevices { get; private set; } = Array.Empty<Device>();
    public bool WaitingForPayment => _pendingRef != null;
    public bool PaidAwaitingActivation => _paidKey != null;
    public FailureKind? LastActivationFailure { get; private set; }
    public Func<bool> KeepsRunningAfterPreview { get; set; } = () => false;

    public TimeSpan? CountdownRemaining => _countdownEnds is { } e ? e - DateTime.UtcNow : null;

    public event Action? Changed;
    public event Action? PaywallNeeded;
    /// <summary>The license has run out and the countdown has finished — shut everything down.</summary>
    public event Action? CloseEverything;

    public LicenseController(AppServices services)
    {
        _s = services;
        _tick.Tick += (_, _) => Tick();
        _pendingPack = new PendingDevicePack(_s.StateDirectory);
        _checkout = new PendingCheckout(_s.StateDirectory);
        LoadPendingCheckout();

        // A device-pack purchase left open before a restart is restored only while this PC still
        // isn't licensed; once licensed, the saved pack key is stale.
        if (_pendingPack.Load() is { } packKey &&
            _s.License.Access(_s.DeviceId) is not Access.Licensed)
        {
            DeviceLimitKey = packKey;
            DevicePackPending = true;
        }
    }

    public void Start()
    {
        Tick();
        _tick.Start();
        Application.Current.Activated += (_, _) => OnAppActivated();
        // The preview depends on the machine's clock, so a sync against the server may give back an earlier
        // start than the one already on record.
        if (!IsLicensed && _s.License.EvaluationStart() is not null) _ = SyncEvaluationStartAsync();
    }

    /// <summary>The preview starts once someone is signed in to the ChatGPT app, so the timer waits for a
    /// sign-in, then runs on.</summary>
    void StartPreviewOnceSignedIn()
    {
        // Loading profiles and checking sign-in runs on every one-second tick while NotStarted, so
        // it is throttled to at most once every 3 seconds.
        if (DateTime.UtcNow - _lastSignInCheck < TimeSpan.FromSeconds(3)) return;
        _lastSignInCheck = DateTime.UtcNow;

        // Only a running, signed-in profile starts the timer.
        var user = _s.Store.Load().FirstOrDefault(p => ChatGPTWindows.IsRunning(p) && ProfileSignIn.IsSignedIn(p.CodexHome));
        if (user is null) return;

        Log.Write($"preview started: \"{user.Name}\" is signed in");
        _s.License.StartEvaluationIfNeeded();
        Access = _s.License.Access(_s.DeviceId);
        _ = SyncEvaluationStartAsync();
    }

    public bool IsLicensed => Access is Access.Licensed;
    public bool PreviewOver => Access is Access.Expired;

    /// <summary>Opening profiles is gated by the preview only.</summary>
    public bool CanOpenProfiles => Access is not Access.Expired;

    void Tick()
    {
        var before = Access;
        Access = _s.License.Access(_s.DeviceId);
        if (Access is Access.NotStarted) StartPreviewOnceSignedIn();     // the preview only begins once someone is signed in
        // An expired license doesn't close the app on the spot: the manager window stays up for the countdown,
        // which waits while a purchase or activation is under way, and runs only once.
        if (Access is Access.Expired)
        {
            if (before is not Access.Expired) PaywallNeeded?.Invoke();   // first time expiry is noticed → surface the manager window
            // The countdown only runs while nothing is under way; any purchase, activation,
            // pending pack or open device-limit list resets it, so it starts the full 120 s again
            // afterwards. _closedForExpiry keeps it from firing a second time.
            var idle = !Busy && !WaitingForPayment && !DevicePackPending && DeviceLimitDevices.Count == 0 && !_closedForExpiry;
            if (idle) _countdownEnds ??= DateTime.UtcNow + CloseCountdown;
            else _countdownEnds = null;
            if (_countdownEnds is { } ends && DateTime.UtcNow >= ends)
            {
                _countdownEnds = null;
                _closedForExpiry = true;
                CloseEverything?.Invoke();
            }
        }
        else
        {
            // Leaving Expired, for example after a successful activation, cancels a countdown
            // already running.
            _countdownEnds = null;
        }

        // Poll the pending checkout ~every 3s, but never while an activation (or checkout) is in flight.
        if (_pendingRef != null && DateTime.UtcNow - _lastClaimPoll > TimeSpan.FromSeconds(3)) _ = PollClaimAsync();

        // Renew the license token whenever the retry schedule allows it.
        if (!_refreshing && _refreshRetry.IsDue(DateTimeOffset.UtcNow)) _ = RefreshTokenIfNeededAsync();

        // Raised on every tick, once a second, even when nothing changed, so CountdownRemaining
        // stays current on screen.
        Changed?.Invoke();
    }

    void OnAppActivated()
    {
        RetryAfterDevicePack(fromFocus: true);
        // Focus retries share one 10-second window, so switching windows quickly doesn't hammer
        // the server.
        if (DateTime.UtcNow - _lastFocusRetry < FocusRetryInterval) return;

        // Coming back to the app retries a failed activation or renewal at once.
        if (_paidKey is not null && _activationRetry.Failures > 0)
        {
            _lastFocusRetry = DateTime.UtcNow;
            _activationRetry.Reset();                // the claim poll retries it at once
        }
        if (_refreshRetry.Failures > 0)
        {
            _lastFocusRetry = DateTime.UtcNow;
            _refreshRetry.Reset();
        }
    }

    public void Buy()
    {
        // The payment's already recorded — don't open a new checkout for it; keep claiming the key we already have.
        if (_paidKey is not null)
        {
            Message = "Your payment went through. Activating this PC…";
            _activationRetry.Reset();                // pressing Buy again means: try now
            _ = PollClaimAsync();
            Changed?.Invoke();
            return;
        }

        // Reuse an unexpired pending reference so reopening the browser doesn't orphan a paid one.
        var reuse = _pendingRef != null && DateTime.UtcNow - _pendingSince < PendingCheckoutLifetime;
        // Given the 2-hour lifetime, a reference made at 10:00 is reused by a Buy at 11:59, and a
        // Buy at 12:01 gets a new one.
        var reference = reuse ? _pendingRef! : NewCheckoutRef();
        Message = null;
        try { Process.Start(new ProcessStartInfo(_s.LicenseClient.BuyUrl(reference).ToString()) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception e) { Log.Write($"open checkout: {e.Message}"); Message = "Couldn’t open your browser for checkout. Please try again."; Changed?.Invoke(); return; }

        // The reference is saved only after the browser opened; on failure nothing is recorded and
        // no polling starts.
        if (!reuse) { _pendingRef = reference; _pendingSince = DateTime.UtcNow; SavePendingCheckout(); }
        Changed?.Invoke();
    }

    public void CancelWaiting() { ClearPendingCheckout(); Changed?.Invoke(); }

    void ClearPendingCheckout()
    {
        _pendingRef = null;
        // Dropping the paid key here gives up the claim for this checkout, so this runs only on
        // cancel, expiry, success or a refused key.
        _paidKey = null;
        _activationRetry.Reset();
        SavePendingCheckout();
    }

    async Task PollClaimAsync()
    {
        // Ticks come every second while an await can take longer; this flag keeps claim polls from
        // overlapping.
        if (_claiming) return;
        _claiming = true;
        try { await PollClaimOnceAsync(); }
        finally { _claiming = false; }
    }

    async Task PollClaimOnceAsync()
    {
        _lastClaimPoll = DateTime.UtcNow;
        var reference = _pendingRef;
        if (reference is null) return;
        // A checkout expires only while unpaid; once a key is claimed it is kept however long
        // activation takes.
        if (_paidKey is null && DateTime.UtcNow - _pendingSince > PendingCheckoutLifetime)
        {
            CancelWaiting();
            return;
        }
        if (Busy) return; // activation in progress; try again on a later tick
        // The key's already parked on the device-limit dialog, waiting for the person to make room — don't ask the
        // server again once a second. A plain activation failure leaves DeviceLimitDevices empty, so it still retries.
        if (_paidKey is not null && DeviceLimitKey == _paidKey && DeviceLimitDevices.Count > 0) return;

        try
        {
            // The paid key is kept once claimed, so a failed activation (e.g. device limit) retries with the same key.
            var key = _paidKey ?? await _s.LicenseClient.ClaimAsync(reference);
            if (_paidKey is null)
            {
                // The reference is checked again after the await, because Cancel or a new checkout
                // may have replaced it meanwhile.
                if (key is null || _pendingRef != reference) return;   // not paid yet, or cancelled while claiming
                // Normalized the same way as ActivateAsync so the comparison with DeviceLimitKey
                // matches.
                _paidKey = key.Trim().ToUpperInvariant();
                SavePendingCheckout();                         // survive a restart from here on
                key = _paidKey;
            }
            if (!_activationRetry.IsDue(DateTimeOffset.UtcNow)) return;   // not due yet; a later tick tries again
            if (Busy) return;                                  // an activation was started meanwhile

            await ActivateAsync(key);
            // A success or a cancellation during activation leaves nothing to classify.
            if (IsLicensed || _pendingRef != reference) return;
            switch (LastActivationFailure)
            {
                case FailureKind.KeyNotFound:                  // move on rather than retrying an unknown key forever
                case FailureKind.KeyRevoked:
                    Log.Write($"paid key refused: {LastActivationFailure}");
                    ClearPendingCheckout();
                    break;
                case FailureKind.DeviceLimitReached:           // not transient — the dialog keeps the paid key for the pack
                    break;
                default:
                    var backoff = _activationRetry.Failed(DateTimeOffset.UtcNow);
                    Log.Write($"paid activation failed ({LastActivationFailure}); retrying in {backoff.TotalSeconds:0} s");
                    Message = "Your payment went through, but this PC couldn’t be activated yet. It will keep trying; you can also paste the key from your email.";
                    break;
            }
            Changed?.Invoke();
        }
        catch (Failure) { /* not ready yet — keep polling */ }
    }

    public async Task<bool> ActivateAsync(string key)
    {
        key = key.Trim().ToUpperInvariant();
        if (key.Length == 0 || Busy)
            return false;
        // Activating a different key abandons the outstanding device-pack purchase, including its
        // saved copy.
        if (key != DeviceLimitKey && DevicePackPending)
        {
            DevicePackPending = false;
            _pendingPack.Clear();
        }

        Busy = true;
        Message = null;
        LastActivationFailure = null;
        // don't flash "none" while a device-pack purchase's activation is still being confirmed
        if (!DevicePackPending) DeviceLimitDevices = Array.Empty<Device>();
        Changed?.Invoke();
        try
        {
            var activation = await _s.LicenseClient.ActivateAsync(key, _s.DeviceId, Environment.MachineName, _s.AppVersion);
            // A token that doesn't verify for this device is never stored, so the stored license
            // keeps its previous state.
            if (LicenseVerifier.Verify(activation.Token, _s.DeviceId) is null)
            {
                Message = "The license server returned a license this PC couldn’t verify. Please contact support.";
                return false;
            }

            _s.License.Write(new LicenseState.Stored(key, activation.Token));
            ClearDeviceLimit();
            if (_pendingRef != null || _paidKey != null) ClearPendingCheckout();   // the checkout is done
            // A fresh token pushes the next renewal check 12 hours out.
            _refreshRetry.NotBefore(DateTimeOffset.UtcNow + RefreshCheckInterval);
            Message = "License activated. Thank you!";
            Log.Write("license activated");
            return true;
        }
        catch (Failure f) when (f.Kind == FailureKind.DeviceLimitReached)
        {
            LastActivationFailure = f.Kind;
            DeviceLimitDevices = f.Devices;
            DeviceLimitKey = key;
            DeviceLimitMax = f.MaxDevices;
            // While a pack purchase is pending, the limit error is the expected state, so no
            // message is shown.
            Message = DevicePackPending ? null : f.Message;
            return false;
        }
        catch (Failure f)
        {
            LastActivationFailure = f.Kind;
            Message = f.Message;
            return false;
        }
        finally
        {
            Busy = false;
            // Tick right after Busy clears so the expiry countdown and claim poll see the new
            // state before the next timer tick.
            Tick();
            // A pack retry requested while this attempt was running is run now that Busy is clear.
            if (_retryAfterCurrentAttempt)
            {
                _retryAfterCurrentAttempt = false;
                RetryAfterDevicePack(fromFocus: false);
            }
        }
    }

    public async Task BuyDevicePackAsync()
    {
        if (DeviceLimitKey is not { } key || Busy) return;
        Busy = true; Message = null;
        Changed?.Invoke();
        try
        {
            var checkout = await _s.LicenseClient.DevicePackCheckoutAsync(key);
            // Set before the browser opens so the expiry countdown stays paused while the person
            // pays.
            DevicePackPending = true;
            Log.Write("extra computers checkout opened");
            Process.Start(new ProcessStartInfo(checkout.Url.AbsoluteUri) { UseShellExecute = true });
            // Saved only after the browser opened, so a failed launch leaves no pack to resume
            // after a restart.
            _pendingPack.Save(key);
        }
        catch (Failure f) { Message = f.Message; }
        catch (System.ComponentModel.Win32Exception e)
        {
            Log.Write($"open checkout: {e.Message}");
            DevicePackPending = false;
            Message = "Couldn’t open your browser for checkout. Please try again.";
        }
        finally
        {
            Busy = false;
            Tick();
        }
    }

    public void RetryAfterDevicePack(bool fromFocus = false)
    {
        if (!DevicePackPending || DeviceLimitKey is not { } key) return;
        if (IsLicensed)
        {
            ClearDeviceLimit();
            Changed?.Invoke();
            return;
        }
        // A focus retry is skipped while busy instead of being queued; only explicit calls queue
        // through _retryAfterCurrentAttempt.
        if (fromFocus && (Busy || DateTime.UtcNow - _lastFocusRetry < FocusRetryInterval)) return;
        _lastFocusRetry = DateTime.UtcNow;
        if (Busy) { _retryAfterCurrentAttempt = true; return; }
        _ = ActivateAsync(key);
    }

    public void CancelDeviceLimit()
    {
        // Cancelling the limit dialog for the key just bought also drops the purchase; otherwise
        // polling would reopen the dialog.
        if (_paidKey is not null && DeviceLimitKey == _paidKey) ClearPendingCheckout();
        ClearDeviceLimit();
        Message = null;
        Changed?.Invoke();
    }

    void ClearDeviceLimit()
    {
        DeviceLimitDevices = Array.Empty<Device>();
        DeviceLimitKey = null;
        DeviceLimitMax = null;
        DevicePackPending = false;
        _retryAfterCurrentAttempt = false;
        _pendingPack.Clear();
    }

    public async Task DeactivateOtherAndActivateAsync(Device device)
    {
        if (DeviceLimitKey is not { } key) return;
        Busy = true; Changed?.Invoke();
        try { await _s.LicenseClient.DeactivateAsync(key, device.DeviceId); }
        catch (Failure f) { Message = f.Message; Busy = false; Changed?.Invoke(); return; }

        // Busy is cleared first because ActivateAsync does nothing while Busy is set.
        Busy = false;
        await ActivateAsync(key); // retry with the freed slot
    }

    public async Task<bool> DeactivateThisPcAsync()
    {
        var stored = _s.License.Read();
        // Having no stored license counts as success, since there is nothing to deactivate.
        if (stored is null) return true;
        Busy = true; Changed?.Invoke();
        try
        {
            await _s.LicenseClient.DeactivateAsync(stored.Key, _s.DeviceId);
            _s.License.Remove();
            Message = "This PC is deactivated. You can now use the license on another computer.";
            return true;
        }
        catch (Failure f) { Message = f.Message; return false; }
        finally { Busy = false; Tick(); }
    }

    public string? LicenseKeyHint
    {
        get
        {
            var key = _s.License.Read()?.Key;
            // Show only a short tail — the full key isn't needed here and shouldn't sit on screen.
            return key is null or { Length: <= 5 } ? null : "…" + key[^5..];
        }
    }

    // ---- Renewal + evaluation-start sync ----

    async Task RefreshTokenIfNeededAsync()
    {
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            var now = DateTimeOffset.UtcNow;
            var stored = _s.License.Read();
            // An expired signature is allowed here so an expired token can still be renewed; a
            // token that doesn't need refreshing just waits another 12 hours.
            if (stored is null || LicenseVerifier.VerifyIgnoringExpiry(stored.Token, _s.DeviceId) is not { } payload || !LicenseVerifier.NeedsRefresh(payload, now))
            { _refreshRetry.NotBefore(now + RefreshCheckInterval); return; }

            try
            {
                var fresh = await _s.LicenseClient.ValidateAsync(stored.Token);
                // An unverifiable response is dropped silently and the old token kept, and the
                // next check is still 12 hours away.
                if (LicenseVerifier.Verify(fresh, _s.DeviceId) is not null)
                    if (!_s.License.ReplaceIfUnchanged(stored, stored with { Token = fresh }))
                        Log.Write("license changed during renewal; kept the newer one");
                _refreshRetry.NotBefore(DateTimeOffset.UtcNow + RefreshCheckInterval);
            }
            catch (Failure f) when (f.InvalidatesLicense)
            {
                // Answered for a license another window may have renewed meanwhile — a refusal aimed at
                // the old token must not draw "no longer valid" over the newer, good one.
                if (_s.License.ReplaceIfUnchanged(stored, null)) Message = f.Message;
                else Log.Write("license changed during renewal; the old one's refusal was ignored");
                _refreshRetry.NotBefore(DateTimeOffset.UtcNow + RefreshCheckInterval);
            }
            catch (Failure f)
            {
                // Only transient failures back off, from 15 minutes up to 12 hours.
                var backoff = _refreshRetry.Failed(DateTimeOffset.UtcNow);
                Log.Write($"license renewal failed ({f.Kind}); retrying in {backoff.TotalMinutes:0} min");
            }
        }
        finally { _refreshing = false; }
        // Runs outside the try, so it is skipped when the early return leaves the method.
        Tick();
    }

    async Task SyncEvaluationStartAsync()
    {
        try
        {
            var license = _s.License;
            var server = await _s.LicenseClient.EvaluationStartAsync(_s.DeviceId);
            // Only an earlier start is adopted, so a sync can shorten the preview but never extend
            // it.
            license.AdoptEarlierEvaluationStart(server);
        }
        catch (Exception) { }
    }

    void LoadPendingCheckout()
    {
        var state = _checkout.Load();
        if (state is null) return;
        _pendingRef = state.Reference;
        _pendingSince = state.Since.UtcDateTime;
        _paidKey = state.PaidKey;
    }

    void SavePendingCheckout()
    {
        var state = _pendingRef is null
            ? null
            : new PendingCheckout.State(_pendingRef, new DateTimeOffset(DateTime.SpecifyKind(_pendingSince, DateTimeKind.Utc)), _paidKey);
        if (!_checkout.Save(state)) Log.Write("couldn't save the pending checkout");
    }
}
