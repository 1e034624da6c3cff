using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;

namespace QuaraLia.Services;

/// <summary>
/// Ensures this physical machine holds a valid, profile-bound enrollment
/// before the relay host connects.
///
/// <para>The cascade mints a single-use pairing code via the JSON mint
/// endpoint, then runs the headless enroll CLI exactly once.
/// <c>headless-enroll</c> enrolls INTO whichever profile owns the code, so
/// it is the primitive that re-homes an already-enrolled machine when the
/// user logs a different account in.</para>
/// </summary>
public sealed class MachineEnrollmentService
{
    // Dedicated client with a bounded timeout for the mint request.
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly CloudAuthService? _auth;
    private readonly Func<bool> _isAuthenticated;
    private readonly Func<string?> _currentProfileId;
    private readonly Func<RelayEnrollment?> _loadEnrollment;
    private readonly Func<CancellationToken, Task<(bool ok, string? code, string? detail)>> _mintPairingCode;
    private readonly Func<string, CancellationToken, Task<(bool ok, string detail)>> _runEnroll;
    private readonly Action<string, string> _log;

    /// <summary>
    /// Re-entrancy guard for the profile-aware enroll cascade. One guard per
    /// service instance.
    /// </summary>
    private int _cascadeBusy;

    /// <summary>
    /// Production wiring — service seams default to the static/cloud surfaces.
    /// </summary>
    public MachineEnrollmentService(
        HeadlessRuntimeController controller,
        CloudAuthService? auth = null,
        Func<bool>? isAuthenticated = null,
        Func<string?>? currentProfileId = null,
        Func<RelayEnrollment?>? loadEnrollment = null,
        Func<CancellationToken, Task<(bool ok, string? code, string? detail)>>? mintPairingCode = null,
        Func<string, CancellationToken, Task<(bool ok, string detail)>>? runEnroll = null,
        Action<string, string>? log = null)
    {
        _auth = auth;
        // With no auth service and no override, this is always false, so every cascade returns
        // NotAuthenticated.
        _isAuthenticated = isAuthenticated ?? (() => _auth?.IsAuthenticated == true);
        _currentProfileId = currentProfileId ?? (() => _auth?.CurrentProfileId);
        _loadEnrollment = loadEnrollment ?? (() => RelayEnrollment.LoadOrNull(HeadlessLifecycleManager.MeshDir));
        _mintPairingCode = mintPairingCode ?? MintPairingCodeDefaultAsync;
        // The controller is only used when no enroll override is given.
        _runEnroll = runEnroll ?? controller.RunEnrollCodeAsync;
        _log = log ?? DiagnosticLogger.Log;
    }

    /// <summary>
    /// Profile-aware enroll cascade. Before the host connects, verify THIS
    /// machine holds a valid Mesh enrollment bound to the profile the user is
    /// authenticated as; enroll if not.
    ///
    /// Covers every state — fresh install, never enrolled, wiped Mesh dir,
    /// version upgrade, re-login as a different account — because all of them
    /// surface as the same requirement violation. Uses the mint->enroll
    /// cascade.
    /// </summary>
    public async Task<MachineEnrollmentResult> EnsureEnrolledAsync(CancellationToken ct)
    {
        try
        {
            if (!_isAuthenticated())
                return MachineEnrollmentResult.NotAuthenticated();

            var existing = _loadEnrollment();
            var profileId = _currentProfileId();
            // A null profile id never counts as a match, so an existing enrollment is not trusted
            // when the current profile cannot be read.
            if (existing != null && profileId != null
                && existing.ProfileId == profileId)
            {
                return MachineEnrollmentResult.AlreadyEnrolled();
            }

            // Authenticated but profile id unparsable: fall through and try
            // to enroll — better than a guaranteed mismatch.
            if (profileId == null)
                _log("ENROLL_CASCADE", "authenticated but profile id unparsable from JWT — attempting enroll as a mismatch.");

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One 60-second budget covers mint and enroll together, on top of the caller's token;
            // a slow mint leaves less time for the enroll.
            cts.CancelAfter(TimeSpan.FromSeconds(60));
            var (mintOk, code, mintDetail) = await _mintPairingCode(cts.Token).ConfigureAwait(false);
            // A success flag with a blank code still counts as failure; the enroll step is never
            // run without a usable code.
            if (!mintOk || string.IsNullOrWhiteSpace(code))
            {
                return MachineEnrollmentResult.Failed(
                    "Could not mint a pairing code: " + (mintDetail ?? "unknown error"));
            }

            var (ok, detail) = await _runEnroll(code!, cts.Token).ConfigureAwait(false);
            if (ok)
            {
                return MachineEnrollmentResult.Enrolled(null);
            }
            return MachineEnrollmentResult.Failed(string.IsNullOrWhiteSpace(detail)
                ? "headless enroll did not succeed"
                : detail.Trim());
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, ends as Failed rather than propagating, so
            // the auth-change handler also shows its window on a cancelled run.
            _log("ENROLL_CASCADE", "EnsureEnrolledAsync failed: " + ex.Message);
            return MachineEnrollmentResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Re-entrancy-guarded wrapper around <see cref="EnsureEnrolledAsync"/>.
    /// </summary>
    /// <returns><c>null</c> when another cascade is already running.</returns>
    public async Task<MachineEnrollmentResult?> EnsureEnrolledExclusiveAsync(CancellationToken ct)
    {
        // Claims the guard shared with the auth-change handler and the add-machine mint, so at
        // most one of the three runs at a time; a losing caller gets null rather than waiting.
        if (Interlocked.CompareExchange(ref _cascadeBusy, 1, 0) != 0)
            return null;
        try
        {
            return await EnsureEnrolledAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so an exception or cancellation never leaves the guard stuck at
            // 1, which would block every later cascade and mint.
            Interlocked.Exchange(ref _cascadeBusy, 0);
        }
    }

    /// <summary>
    /// Auth-change handler: ensure enrollment, restart the host only when an
    /// enroll actually ran AND the host was already running, surface a window
    /// on failure.
    /// </summary>
    /// <param name="isHostRunning">
    /// Queried after the enroll cascade, so a host that started while enroll
    /// ran is seen.
    /// </param>
    public async Task HandleAuthChangedAsync(
        Func<bool> isHostRunning,
        Func<CancellationToken, Task> restartHost,
        Action<string> showWindow,
        CancellationToken ct)
    {
        if (Interlocked.CompareExchange(ref _cascadeBusy, 1, 0) != 0)
            return;
        try
        {
            // Calls the unguarded cascade because this handler already holds the guard; the
            // exclusive wrapper would see its own flag and always return null.
            var result = await EnsureEnrolledAsync(ct).ConfigureAwait(false);
            switch (result.Outcome)
            {
                case MachineEnrollmentOutcome.Enrolled:
                    // Checked only after enrollment, so a host that started during the cascade is
                    // also restarted onto the new enrollment.
                    if (isHostRunning())
                        await restartHost(ct).ConfigureAwait(false);
                    break;
                case MachineEnrollmentOutcome.Failed:
                    showWindow(result.Detail ?? "Connection failed");
                    break;
                case MachineEnrollmentOutcome.NotAuthenticated:
                case MachineEnrollmentOutcome.AlreadyEnrolled:
                default:
                    break;
            }
        }
        finally
        {
            Interlocked.Exchange(ref _cascadeBusy, 0);
        }
    }

    // =========================================================================
    // Pair another machine
    // =========================================================================

    /// <summary>
    /// Mints a single-use pairing code for ADDING another machine to the same
    /// mesh — without enrolling (and thereby rebinding) this one. The code is
    /// returned for display/clipboard by the caller. Guarded by the same
    /// re-entrancy flag as the enroll cascade so a mint never interleaves with
    /// an enroll. The other machine enrolls with it:
    /// <c>QuaraLia headless-enroll &lt;code&gt;</c> (Linux) /
    /// <c>--headless-enroll &lt;code&gt;</c> (Windows).
    /// </summary>
    public async Task<(bool ok, string? code, string? detail, bool busy)> MintForAnotherMachineAsync(
        CancellationToken ct)
    {
        // When the guard is held, busy is true and detail is null, so a caller can tell "try
        // again" apart from a mint failure.
        if (Interlocked.CompareExchange(ref _cascadeBusy, 1, 0) != 0)
            return (false, null, null, true);
        try
        {
            if (!_isAuthenticated())
                return (false, null, "Sign in to the cloud first", false);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            var (ok, code, detail) = await _mintPairingCode(cts.Token).ConfigureAwait(false);
            // The flag is success only when a non-blank code came back, whatever the mint
            // reported.
            var hasCode = ok && !string.IsNullOrWhiteSpace(code);
            _log("ENROLL_ADD_MACHINE", hasCode
                ? "minted a pairing code for another machine"
                : "failed to mint a pairing code for another machine");
            return (hasCode, code, detail, false);
        }
        finally
        {
            Interlocked.Exchange(ref _cascadeBusy, 0);
        }
    }

    /// <summary>
    /// First leg of the cascade: mint a single-use pairing code via the JSON
    /// mint endpoint.
    /// </summary>
    private async Task<(bool ok, string? code, string? detail)> MintPairingCodeDefaultAsync(CancellationToken ct)
    {
        if (_auth == null)
            return (false, null, "cloud auth unavailable");
        try
        {
            using var req = _auth.CreateAuthenticatedRequest(HttpMethod.Post,
                "https://cloud.meshhost.example/api/mesh/pairing-code");
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return (false, null, $"server returned HTTP {(int)resp.StatusCode}");
            // Malformed JSON throws here and reaches the catch below, so the caller gets the
            // parser message as its detail.
            using var doc = JsonDocument.Parse(body);
            // The root must be an object whose "code" is a non-blank string; a numeric code or a
            // missing property ends as "mint response had no code".
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("code", out var code)
                && code.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(code.GetString()))
            {
                return (true, code.GetString(), null);
            }
            return (false, null, "mint response had no code");
        }
        catch (Exception ex)
        {
            // Timeouts and cancellation also return a failed tuple instead of throwing, so the
            // cascade reports them as "Could not mint a pairing code".
            return (false, null, ex.Message);
        }
    }
}

/// <summary>Outcome of a profile-enrollment check.</summary>
public readonly record struct MachineEnrollmentResult(MachineEnrollmentOutcome Outcome, string? Detail)
{
    public static MachineEnrollmentResult NotAuthenticated() =>
        new(MachineEnrollmentOutcome.NotAuthenticated, null);
    public static MachineEnrollmentResult AlreadyEnrolled() =>
        new(MachineEnrollmentOutcome.AlreadyEnrolled, null);
    /// <summary>
    /// The profile id is carried in the Detail slot; the cascade passes null here.
    /// </summary>
    public static MachineEnrollmentResult Enrolled(string? profileId) =>
        new(MachineEnrollmentOutcome.Enrolled, profileId);
    public static MachineEnrollmentResult Failed(string reason) =>
        new(MachineEnrollmentOutcome.Failed, reason);
}

public enum MachineEnrollmentOutcome
{
    NotAuthenticated,
    AlreadyEnrolled,
    Enrolled,
    Failed,
}
