using QuaraLia.Services.Components;

namespace QuaraLia.Services;

/// <summary>
/// The startup reconcile: one idle-gated pass that decides whether the
/// headless host should be swapped, plus an optional throttled update fetch.
///
/// Constructor-injected pure decision logic — all disk, process and network
/// work goes through the injected seams.
///
/// No swap ownership of its own — it delegates to the injected swap seam.
///
/// Reconcile fires when EITHER the running host predates the on-disk/staged copy
/// OR a complete <c>headless.new</c> is staged and awaiting its idle window (the
/// swap still idle-gates: busy host ⇒ Deferred). Staged must be a COMPLETE payload
/// so an interrupted download can't wedge the loop.
/// </summary>
public sealed class HeadlessStartupReconciler
{
    private readonly Func<CancellationToken, Task<string?>> _readRunningVersion;
    private readonly Func<CancellationToken, Task<string?>> _getOnDiskVersion;
    private readonly Func<string?> _getStagedVersion;
    private readonly Func<bool> _isStagedComplete;
    private readonly Func<Task<SwapOutcome>> _triggerSwap;
    private readonly Func<string, string, bool> _isNewer;
    private readonly Action<string> _log;

    /// <summary>Optional auto-fetch seams; unless all are supplied, auto-fetch is disabled.</summary>
    private readonly Func<DateTime> _nowUtc;
    private readonly Func<DateTime?> _getLastCheck;
    private readonly Action<DateTime> _setLastCheck;
    private readonly Func<CancellationToken, Task<string?>> _getLatestVersion;
    private readonly Func<CancellationToken, Task<bool>> _doUpdate;
    private readonly TimeSpan _checkThreshold;

    /// <param name="readRunningVersion">Running host's own version; null when unreachable/unknown.</param>
    /// <param name="getOnDiskVersion">Version of the installed host on disk; null when unknown.</param>
    /// <param name="getStagedVersion">The complete staged payload's version; null when not staged/unreadable.</param>
    /// <param name="isStagedComplete">Whether a complete staged payload is present.</param>
    /// <param name="triggerSwap">The swap entry; idle-gated by the caller's implementation.</param>
    /// <param name="isNewer">Strictly-greater version ordering.</param>
    /// <param name="log">Diagnostic sink.</param>
    public HeadlessStartupReconciler(
        Func<CancellationToken, Task<string?>> readRunningVersion,
        Func<CancellationToken, Task<string?>> getOnDiskVersion,
        Func<string?> getStagedVersion,
        Func<bool> isStagedComplete,
        Func<Task<SwapOutcome>> triggerSwap,
        Func<string, string, bool> isNewer,
        Action<string> log,
        Func<DateTime>? nowUtc = null,
        Func<DateTime?>? getLastCheck = null,
        Action<DateTime>? setLastCheck = null,
        Func<CancellationToken, Task<string?>>? getLatestVersion = null,
        Func<CancellationToken, Task<bool>>? doUpdate = null,
        TimeSpan? checkThreshold = null)
    {
        _readRunningVersion = readRunningVersion;
        _getOnDiskVersion = getOnDiskVersion;
        _getStagedVersion = getStagedVersion;
        _isStagedComplete = isStagedComplete;
        _triggerSwap = triggerSwap;
        _isNewer = isNewer;
        _log = log;
        // The null-forgiving operators only silence the compiler. These fields can be null, and
        // MaybeFetchAsync checks all five before using any.
        _nowUtc = nowUtc!;
        _getLastCheck = getLastCheck!;
        _setLastCheck = setLastCheck!;
        _getLatestVersion = getLatestVersion!;
        _doUpdate = doUpdate!;
        // Defaults to 12 hours when no threshold is given.
        _checkThreshold = checkThreshold ?? TimeSpan.FromHours(12);
    }

    /// <summary>
    /// One reconcile pass. Fires the swap when a complete staged payload is pending,
    /// or when the on-disk/staged side carries a strictly newer version than the
    /// running host. Otherwise there is nothing to do.
    /// Best-effort: never throws.
    /// </summary>
    public async Task ReconcileAsync(CancellationToken ct)
    {
        try
        {
            var runningVersion = await _readRunningVersion(ct).ConfigureAwait(false);
            var onDisk = await _getOnDiskVersion(ct).ConfigureAwait(false);

            // Complete staged payload only; the comparison version is whichever of
            // on-disk/staged is newer. A complete staged payload counts as pending
            // unless on-disk is strictly newer — an unknown on-disk version does
            // not hide it.
            var stagedComplete = _isStagedComplete();
            // The staged version is read only when the payload is complete, so a partial download
            // never feeds the comparison.
            var staged = stagedComplete ? _getStagedVersion() : null;
            var version = onDisk;
            // Example: on-disk 1.2.0 with staged 1.3.0 gives 1.3.0. On-disk unknown with staged
            // 1.3.0 gives 1.3.0. On-disk 1.4.0 with staged 1.3.0 keeps 1.4.0.
            if (!string.IsNullOrEmpty(staged) && (string.IsNullOrEmpty(version) || _isNewer(staged, version)))
                version = staged;
            // Equal versions still count as pending, because only a strictly newer on-disk version
            // clears it. Example: on-disk 1.2.0 and staged 1.2.0 is pending; on-disk 1.3.0 and
            // staged 1.2.0 is not.
            var stagedPending = stagedComplete
                && (string.IsNullOrEmpty(onDisk) || string.IsNullOrEmpty(staged) || !_isNewer(onDisk, staged));
            // An unknown running or available version never counts as behind, so an unreachable
            // host triggers a swap only through a staged payload.
            var runningBehind = !string.IsNullOrEmpty(runningVersion) && !string.IsNullOrEmpty(version)
                && _isNewer(version, runningVersion);

            string reason;
            if (stagedPending) reason = string.IsNullOrEmpty(staged)
                ? "complete staged headless.new (version unreadable — applying)"
                : $"complete staged headless.new {staged}";
            else if (runningBehind) reason = $"running {runningVersion} < available {version}";
            else
            {
                // Already consistent and nothing staged — the steady state.
                return;
            }

            // A Deferred or Failed outcome is only logged. Nothing retries within this pass.
            var outcome = await _triggerSwap().ConfigureAwait(false);
            _log($"Headless startup reconcile — {reason} ⇒ swap {outcome}.");
        }
        catch (Exception ex)
        {
            _log($"Headless startup reconcile failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Throttled auto-fetch: runs only when every auto-fetch seam was supplied and
    /// the last check is older than the threshold. The check time is advanced
    /// BEFORE fetching, so failure or already-current both suppress a retry for a
    /// full threshold. Skips when the latest version is unknown, already installed
    /// or already staged; otherwise stages the update, which <see cref="ReconcileAsync"/>
    /// applies idle-gated.
    /// </summary>
    public async Task MaybeFetchAsync(CancellationToken ct)
    {
        try
        {
            if (_nowUtc is null || _getLastCheck is null || _setLastCheck is null
                || _getLatestVersion is null || _doUpdate is null)
                return; // partial DI ⇒ autofetch disabled (ReconcileAsync-only pass)
            var now = _nowUtc();
            var last = _getLastCheck();
            // With no recorded check, the fetch proceeds immediately.
            if (last is { } t)
            {
                var age = now - t;
                // Example with the 12-hour default: a check 11.5 hours ago is skipped; one exactly
                // 12 hours ago proceeds, because the comparison is strict.
                if (age < _checkThreshold)
                {
                    _log($"Headless auto-fetch skipped (checked {age.TotalHours:0.#}h ago, throttle {_checkThreshold.TotalHours:0}h).");
                    return;
                }
            }
            // Advance-first: stamp the attempt NOW — failure/crash/current all suppress a retry for a full threshold.
            _setLastCheck(now);
            var installed = await _getOnDiskVersion(ct).ConfigureAwait(false);
            var latest = await _getLatestVersion(ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(latest))
            {
                _log("Headless auto-fetch — no newer manifest version available (network down or no asset); no-op.");
                return;
            }
            // An unknown installed version never counts as current, so the fetch continues.
            var alreadyOnLatest = !string.IsNullOrEmpty(installed) && !_isNewer(latest, installed);
            if (alreadyOnLatest)
            {
                _log($"Headless auto-fetch — installed {installed} already current (latest {latest}); no-op.");
                return;
            }
            // A partial staged payload does not suppress a re-download.
            if (_isStagedComplete())
            {
                var staged = _getStagedVersion();
                // A staged copy equal to or newer than latest suppresses the download. An older
                // one is replaced.
                if (!string.IsNullOrEmpty(staged) && !_isNewer(latest, staged!))
                {
                    _log($"Headless auto-fetch — latest {latest} already staged ({staged}); awaiting idle swap, no re-download.");
                    return;
                }
            }

            _log($"Headless auto-fetch — newer S3 version {latest} (installed {installed ?? "none"}); staging update.");
            // The result is only logged; the check time was already stamped either way.
            var staged_now = await _doUpdate(ct).ConfigureAwait(false);
            _log($"Headless auto-fetch — update {(staged_now ? "staged" : "did not stage")} ({latest}); coordinator applies idle-gated.");

        }
        catch (Exception ex)
        {
            _log($"Headless auto-fetch failed: {ex.Message}");
        }
    }

    /// <summary>Reconcile then auto-fetch — reconcile first (repair before fetch).</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        await ReconcileAsync(ct).ConfigureAwait(false);
        // A payload staged by this fetch is not applied in this run. It waits for a later
        // ReconcileAsync.
        await MaybeFetchAsync(ct).ConfigureAwait(false);
    }
}
