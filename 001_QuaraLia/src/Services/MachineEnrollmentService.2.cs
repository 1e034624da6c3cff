/*
 * Decides whether this machine's stored relay enrollment already matches the signed-in profile
 * and, if it does not, gets a pairing code and passes it to an enroll delegate. Each outside
 * dependency (auth state, profile id, stored enrollment, minting, enrolling) is a delegate chosen
 * in the constructor. By default these use the cloud auth service, the mesh directory, an HTTP
 * POST and the runtime controller. EnsureEnrolledAsync does the work and turns each outcome,
 * including exceptions, into a MachineEnrollmentResult. The exclusive wrapper and the auth-change
 * hook share one integer flag, so only one of those two runs the cascade at a time, and a second
 * caller returns at once instead of waiting.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;

namespace QuaraLia.Services;

/// <summary>Result of the boot-time enrollment cascade.</summary>
public readonly record struct MachineEnrollmentResult(MachineEnrollmentOutcome Outcome, string? Detail)
{
    /// <summary>
    /// The NotAuthenticated and AlreadyEnrolled factories carry no detail, while Failed always
    /// takes one.
    /// </summary>
    public static MachineEnrollmentResult NotAuthenticated() => new(MachineEnrollmentOutcome.NotAuthenticated, null);
    public static MachineEnrollmentResult AlreadyEnrolled() => new(MachineEnrollmentOutcome.AlreadyEnrolled, null);
    public static MachineEnrollmentResult Enrolled(string? detail = null) => new(MachineEnrollmentOutcome.Enrolled, detail);
    public static MachineEnrollmentResult Failed(string detail) => new(MachineEnrollmentOutcome.Failed, detail);
}

/// <summary>
/// Headless machine-enrollment cascade (§5.1): mints a pairing code for the signed-in profile and
/// enrolls this machine with it unless it is already bound to that profile.
/// </summary>
public sealed class MachineEnrollmentService
{
    /// <summary>
    /// A single static client is shared by every instance, with a 30-second limit per request. The
    /// 60-second token in EnsureEnrolledAsync can cancel it sooner.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly CloudAuthService? _auth;
    private readonly Func<bool> _isAuthenticated;
    private readonly Func<string?> _currentProfileId;
    private readonly Func<RelayEnrollment?> _loadEnrollment;
    private readonly Func<CancellationToken, Task<(bool Ok, string? Code, string? Error)>> _mintPairingCode;
    private readonly Func<string, CancellationToken, Task<(bool Success, string Message)>> _runEnroll;

    /// <summary>
    /// Holds 0 when idle and 1 while a flagged cascade runs. It is only changed through Interlocked
    /// calls.
    /// </summary>
    private int _cascadeBusy;

    public MachineEnrollmentService(
        HeadlessRuntimeController controller,
        CloudAuthService? auth = null,
        Func<bool>? isAuthenticated = null,
        Func<string?>? currentProfileId = null,
        Func<RelayEnrollment?>? loadEnrollment = null,
        Func<CancellationToken, Task<(bool Ok, string? Code, string? Error)>>? mintPairingCode = null,
        Func<string, CancellationToken, Task<(bool Success, string Message)>>? runEnroll = null)
    {
        _auth             = auth;
        // These defaults read _auth at call time, so a null auth makes the cascade return
        // NotAuthenticated before anything is loaded or minted.
        _isAuthenticated  = isAuthenticated  ?? (() => _auth?.IsAuthenticated == true);
        _currentProfileId = currentProfileId  ?? (() => _auth?.CurrentProfileId);
        _loadEnrollment   = loadEnrollment    ?? (() => RelayEnrollment.LoadOrNull(HeadlessLifecycleManager.MeshDir));
        _mintPairingCode  = mintPairingCode   ?? MintPairingCodeDefaultAsync;
        _runEnroll        = runEnroll         ?? controller.RunEnrollCodeAsync;
    }

    public async Task<MachineEnrollmentResult> EnsureEnrolledAsync(CancellationToken ct)
    {
        try
        {
            if (!_isAuthenticated())
                return MachineEnrollmentResult.NotAuthenticated();

            // If the stored enrollment's ProfileId equals the current profile id, the cascade ends
            // with no network call. A null profile id never matches, so that case falls through to
            // minting as if the ids differed.
            var enrollment = _loadEnrollment();
            var profileId  = _currentProfileId();

            // Already correctly bound — no server round-trip.
            if (enrollment is not null && profileId is not null && enrollment.ProfileId == profileId)
                return MachineEnrollmentResult.AlreadyEnrolled();

            // Authenticated but profile id unparsable, or no enrollment / profile mismatch — mint and enroll.
            if (profileId is null)
                DiagnosticLogger.Log("ENROLL_CASCADE", "authenticated but profile id unparsable from JWT — attempting enroll as a mismatch.");

            // The linked source cancels when the caller cancels or 60 seconds from here, whichever
            // comes first. One budget covers both minting and enrolling.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(60));

            var (mintOk, code, mintErr) = await _mintPairingCode(cts.Token).ConfigureAwait(false);
            // A blank code counts as a failed mint even when Ok is true, and a null error is
            // reported as "unknown error".
            if (!mintOk || string.IsNullOrWhiteSpace(code))
                return MachineEnrollmentResult.Failed("Could not mint a pairing code: " + (mintErr ?? "unknown error"));

            var (success, message) = await _runEnroll(code, cts.Token).ConfigureAwait(false);
            if (success)
                return MachineEnrollmentResult.Enrolled();
            // A blank enroll message is replaced with a fixed text, and any other message is
            // trimmed.
            return MachineEnrollmentResult.Failed(string.IsNullOrWhiteSpace(message) ? "headless enroll did not succeed" : message.Trim());
        }
        catch (Exception ex)
        {
            // This also catches cancellation and the 60-second timeout, so callers get a Failed
            // result instead of an exception.
            DiagnosticLogger.Log("ENROLL_CASCADE", "EnsureEnrolledAsync failed: " + ex.Message);
            return MachineEnrollmentResult.Failed(ex.Message);
        }
    }

    /// <summary>Non-blocking exclusive wrapper. Returns null if another cascade is already running.</summary>
    public async Task<MachineEnrollmentResult?> EnsureEnrolledExclusiveAsync(CancellationToken ct)
    {
        // CompareExchange returns the previous value, so a nonzero result means another cascade
        // holds the flag. This call then returns null without waiting.
        if (Interlocked.CompareExchange(ref _cascadeBusy, 1, 0) != 0)
            return null;
        try
        {
            return await EnsureEnrolledAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // The flag is cleared in finally so that every exit path frees it.
            Interlocked.Exchange(ref _cascadeBusy, 0);
        }
    }

    /// <summary>
    /// Apply-boundary hook (§5.2) for auth changes: enrolls the new profile and, if the host is
    /// running, restarts it to adopt the enrollment; on failure shows the window with the detail.
    /// Shares the exclusive flag with the boot cascade, so a cascade already in flight drops this one.
    /// </summary>
    public async Task HandleAuthChangedAsync(
        Func<bool> isHostRunning,
        Func<CancellationToken, Task> restartHost,
        Action<string> showWindow,
        CancellationToken ct)
    {
        // This uses the same flag as the exclusive wrapper, so an auth change that arrives during
        // a running cascade is dropped silently.
        if (Interlocked.CompareExchange(ref _cascadeBusy, 1, 0) != 0)
            return;
        try
        {
            var result = await EnsureEnrolledAsync(ct).ConfigureAwait(false);
            switch (result.Outcome)
            {
                case MachineEnrollmentOutcome.Enrolled:
                    // The host is restarted only if it is already running. A stopped host is left
                    // alone.
                    if (isHostRunning())
                        await restartHost(ct).ConfigureAwait(false);
                    break;
                case MachineEnrollmentOutcome.Failed:
                    // A fallback text is used if the failure carries no detail.
                    showWindow(result.Detail ?? "Connection failed");
                    break;
                // AlreadyEnrolled / NotAuthenticated: nothing to apply.
            }
        }
        finally
        {
            Interlocked.Exchange(ref _cascadeBusy, 0);
        }
    }

    private async Task<(bool Ok, string? Code, string? Error)> MintPairingCodeDefaultAsync(CancellationToken ct)
    {
        // With no auth service there is no way to build an authenticated request, so this returns
        // a failure tuple instead of throwing.
        if (_auth is null)
            return (false, null, "cloud auth unavailable");

        try
        {
            using var req  = _auth.CreateAuthenticatedRequest(HttpMethod.Post, "https://cloud.example/api/mesh/pairing-code");
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read before the status check but is only used when the response
            // succeeds.
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return (false, null, $"server returned HTTP {(int)resp.StatusCode}");

            // Parse throws on a non-JSON body, and the catch below turns that into an error tuple.
            using var doc = JsonDocument.Parse(body);
            // Success needs an object root with a non-blank string "code". For example,
            // {"code":123} or {} returns "mint response had no code".
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("code", out var c) &&
                c.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(c.GetString()))
            {
                return (true, c.GetString(), null);
            }
            return (false, null, "mint response had no code");
        }
        catch (Exception ex)
        {
            // Timeouts and network errors come back as tuples here, so EnsureEnrolledAsync reports
            // them with the "Could not mint a pairing code:" prefix.
            return (false, null, ex.Message);
        }
    }
}
