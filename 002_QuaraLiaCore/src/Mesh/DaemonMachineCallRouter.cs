/*
 * Handles the loopback-only machine.call and machine.list requests, routing each call to the local
 * dispatcher or to a remote machine over the mesh link. All state comes from injected delegates:
 * the enrolled machine list, this machine's id, the local and remote senders, and the link status,
 * each read fresh on every request. CallAsync validates the JSON parameters and takes the local
 * path when the target is this machine. Otherwise it checks enrollment, link state and payload
 * size before sending, and maps failures to MeshErrorException codes. ListAsync reports every
 * enrolled machine and adds details for online peers from a best-effort machine.describe call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuaraLia.Core.Mesh;

public sealed class DaemonMachineCallRouter
{
    private readonly Func<IReadOnlyList<MeshMachineInfo>> _machinesProvider;
    private readonly Func<string?> _selfIdProvider;
    private readonly Func<string, JsonElement?, CancellationToken, Task<object?>> _localDispatch;
    private readonly Func<string, string, JsonElement?, TimeSpan, CancellationToken, Task<MeshResultFrame>> _remoteSend;
    private readonly Func<(string state, string? lastError)> _linkStateProvider;

    public DaemonMachineCallRouter(
        Func<IReadOnlyList<MeshMachineInfo>> listAccounts,
        Func<string?> localMachineId,
        Func<string, JsonElement?, CancellationToken, Task<object?>> sendLocalAsync,
        Func<string, string, JsonElement?, TimeSpan, CancellationToken, Task<MeshResultFrame>> sendRemoteAsync,
        Func<(string state, string? lastError)> linkStatus)
    {
        _machinesProvider = listAccounts ?? throw new ArgumentNullException(nameof(listAccounts));
        _selfIdProvider = localMachineId ?? throw new ArgumentNullException(nameof(localMachineId));
        _localDispatch = sendLocalAsync ?? throw new ArgumentNullException(nameof(sendLocalAsync));
        _remoteSend = sendRemoteAsync ?? throw new ArgumentNullException(nameof(sendRemoteAsync));
        _linkStateProvider = linkStatus ?? throw new ArgumentNullException(nameof(linkStatus));
    }

    /// <summary>
    /// Builds a non-retryable MACHINE_OFFLINE error, appending the link's last error only when one
    /// is present.
    /// </summary>
    private static MeshErrorException LinkDown(string linkState, string? lastError, string machineId)
        => new MeshErrorException(
            "MACHINE_OFFLINE",
            $"mesh link is {linkState}{(string.IsNullOrEmpty(lastError) ? "" : " (last error: " + lastError + ")")} — cannot reach '{machineId}'",
            false);

    /// <summary>
    /// Validation runs in order: auth, method, machineId, then timeout, so the first failing field
    /// decides the error. The self check comes before any link or enrollment check, so calls to
    /// this machine can still succeed while the mesh link is down. The self check is skipped when
    /// the local id is null or empty.
    /// </summary>
    public async Task<object?> CallAsync(MeshAuthKind authKind, JsonElement @params, CancellationToken ct)
    {
        if (authKind != MeshAuthKind.LoopbackPaired)
            throw new MeshErrorException("UNAUTHORIZED", "machine.call is loopback-only.", false);

        var method = ReadString(@params, "method");
        if (string.IsNullOrWhiteSpace(method))
            throw new MeshErrorException("INVALID_PARAMS", "method is required and must not be blank.", false);

        var machineId = ReadString(@params, "machineId");
        if (string.IsNullOrWhiteSpace(machineId))
            throw new MeshErrorException("INVALID_PARAMS", "machineId is required and must not be blank.", false);

        var callerParams = ReadParams(@params);

        // An explicit 0 or negative timeoutSeconds reaches this check and is rejected; an absent
        // one falls back to the method's client budget or to 120s.
        var timeoutSeconds = ReadTimeoutSeconds(@params, method);
        if (timeoutSeconds <= 0)
            throw new MeshErrorException("INVALID_PARAMS", "timeoutSeconds must be positive.", false);

        var selfId = _selfIdProvider();
        if (!string.IsNullOrEmpty(selfId) && string.Equals(machineId, selfId, StringComparison.Ordinal))
        {
            // Dispatching either of these locally would route again from inside a routed call, so
            // both are refused.
            if (method == "machine.call" || method == "machine.list")
                throw new MeshErrorException("INVALID_PARAMS",
                    $"machine.call cannot locally dispatch '{method}' to itself (no nested routing).", false);

            // The timeout is enforced twice: the token asks the dispatcher to stop, and WaitAsync
            // stops waiting even if the dispatcher ignores the token. Cancellation through ct is
            // rethrown unchanged unless the local timer has also fired.
            using var localCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            try
            {
                var local = await _localDispatch(method, callerParams, localCts.Token).WaitAsync(TimeSpan.FromSeconds(timeoutSeconds), ct).ConfigureAwait(false);
                return new { machineId, method, local = true, result = local };
            }
            catch (Exception ex) when (ex is TimeoutException
                                         || (ex is OperationCanceledException && localCts.IsCancellationRequested))
            {
                throw new MeshErrorException("INTERNAL", $"timeout after {timeoutSeconds}s (local dispatch of '{method}').", false);
            }
        }

        var (linkState, linkError) = _linkStateProvider();
        // Any state other than connected counts as down; the comparison ignores case.
        var linkDown = !string.Equals(linkState, "connected", StringComparison.OrdinalIgnoreCase);

        var machines = _machinesProvider() ?? Array.Empty<MeshMachineInfo>();
        var target = machines.Any(m => m.MachineId == machineId);
        if (!target)
        {
            // An empty machine list with the link down is reported as MACHINE_OFFLINE, not as an
            // unknown id. When machines are listed, an unknown id is INVALID_PARAMS and the
            // message names every enrolled id.
            if (machines.Count == 0 && linkDown)
                throw LinkDown(linkState, linkError, machineId);

            var known = string.Join(", ", machines.Select(m => m.MachineId));
            throw new MeshErrorException("INVALID_PARAMS",
                $"unknown machineId '{machineId}' — enrolled machines: {(known.Length == 0 ? "(none)" : known)}", false);
        }

        if (linkDown)
            throw LinkDown(linkState, linkError, machineId);

        // Only the forwarded params value is measured against the fixed byte limit, before
        // anything is sent; absent params skip the check.
        if (callerParams is { } forwarded)
        {
            var inner = MeshFrameLimits.MeasureSerializedBytes(forwarded);
            if (inner > 5177344L)
                throw new OversizedMeshFrameException(method, inner, 5177344L);
        }

        try
        {
            var response = await _remoteSend(method, machineId, callerParams, TimeSpan.FromSeconds(timeoutSeconds), ct).ConfigureAwait(false);

            if (response.Ok)
                return new { machineId, method, local = false, result = response.Data };

            // A failed frame keeps the remote error code, message and retry flag. When Error is
            // null these default to INTERNAL, remote error and not retryable.
            throw new MeshErrorException(response.Error?.Code ?? "INTERNAL",
                response.Error?.Message ?? "remote error",
                response.Error?.Retryable ?? false);
        }
        catch (TimeoutException timeout)
        {
            // A TimeoutException from the remote send becomes an INTERNAL error, with the
            // exception message appended when it is not blank; other exceptions propagate
            // unchanged.
            var detail = timeout.Message;
            throw new MeshErrorException("INTERNAL",
                string.IsNullOrWhiteSpace(detail) ? $"timeout after {timeoutSeconds}s" : $"timeout after {timeoutSeconds}s — {detail}",
                false);
        }
    }

    /// <summary>
    /// Describe calls for all machines run concurrently, each with its own 10s timeout and no
    /// cancellation, and the result waits for every one of them.
    /// </summary>
    public async Task<object?> ListAsync(MeshAuthKind authKind, CancellationToken ct)
    {
        if (authKind != MeshAuthKind.LoopbackPaired)
            throw new MeshErrorException("UNAUTHORIZED", "machine.list is loopback-only.", false);

        var selfId = _selfIdProvider();
        var machines = _machinesProvider() ?? Array.Empty<MeshMachineInfo>();
        var entries = await Task.WhenAll(machines.Select(async m =>
        {
            // Id, descriptor and lastSeenAt go through SanitizeStrict before being returned; a
            // blank sanitized descriptor falls back to the sanitized id.
            var sanitizedDescriptor = QuaraLia.Core.Infrastructure.PreambleSanitizer.SanitizeStrict(m.Descriptor);
            var sanitizedId = QuaraLia.Core.Infrastructure.PreambleSanitizer.SanitizeStrict(m.MachineId);
            var isThisMachine = !string.IsNullOrEmpty(selfId) && string.Equals(m.MachineId, selfId, StringComparison.Ordinal);
            object? os = null;
            object? headlessVersion = null;
            object? capabilities = null;
            object? teamPipeline = null;

            // Offline machines and this machine are not described, so their os, headlessVersion,
            // capabilities and teamPipeline stay null.
            if (m.Online && !isThisMachine)
            {
                try
                {
                    var describe = await _remoteSend("machine.describe", m.MachineId, null, TimeSpan.FromSeconds(10), CancellationToken.None).ConfigureAwait(false);
                    // Each field is copied only when it has the expected JSON kind; capabilities
                    // keeps only string entries, so ["a", 1] yields ["a"].
                    if (describe.Ok && TryAsElement(describe.Data) is { ValueKind: JsonValueKind.Object } info)
                    {
                        if (info.TryGetProperty("os", out var osEl) && osEl.ValueKind == JsonValueKind.String)
                            os = osEl.GetString();
                        if (info.TryGetProperty("headlessVersion", out var versionEl) && versionEl.ValueKind == JsonValueKind.String)
                            headlessVersion = versionEl.GetString();
                        if (info.TryGetProperty("capabilities", out var capsEl) && capsEl.ValueKind == JsonValueKind.Array)
                            capabilities = capsEl.EnumerateArray()
                                .Where(x => x.ValueKind == JsonValueKind.String)
                                .Select(x => x.GetString())
                                .ToArray();
                        if (info.TryGetProperty("teamPipeline", out var pipelineEl)
                            && (pipelineEl.ValueKind == JsonValueKind.True || pipelineEl.ValueKind == JsonValueKind.False))
                            teamPipeline = pipelineEl.GetBoolean();
                    }
                }
                catch
                {
                    // describe is best-effort; the entry is listed without details
                }
            }

            return new
            {
                machineId = sanitizedId,
                descriptor = string.IsNullOrWhiteSpace(sanitizedDescriptor) ? sanitizedId : sanitizedDescriptor,
                online = m.Online,
                isSelf = isThisMachine,
                lastSeenAt = m.LastSeenAt is { } ls ? QuaraLia.Core.Infrastructure.PreambleSanitizer.SanitizeStrict(ls) : null,
                os,
                headlessVersion,
                capabilities,
                teamPipeline
            };
        })).ConfigureAwait(false);
        return new { machines = entries };
    }

    /// <summary>
    /// Data may already be a JsonElement or some other object. Any other object is serialized with
    /// default options, and a serialization failure yields null, so the describe details are
    /// skipped.
    /// </summary>
    private static JsonElement? TryAsElement(object? data)
    {
        if (data is null) return null;
        if (data is JsonElement element) return element;
        try
        {
            return JsonSerializer.SerializeToElement<object>(data, (JsonSerializerOptions?)null);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null when the root is not an object or when the property is missing or not a string;
    /// callers treat null and blank alike.
    /// </summary>
    private static string? ReadString(JsonElement p, string name)
    {
        if (p.ValueKind != JsonValueKind.Object) return null;
        if (!p.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String) return null;
        return el.GetString();
    }

    /// <summary>
    /// A JSON null params value is forwarded as no params, the same as an absent property.
    /// </summary>
    private static JsonElement? ReadParams(JsonElement p)
    {
        if (p.ValueKind != JsonValueKind.Object) return null;
        if (!p.TryGetProperty("params", out var el)) return null;
        if (el.ValueKind == JsonValueKind.Undefined || el.ValueKind == JsonValueKind.Null) return null;
        return el;
    }

    /// <summary>
    /// An explicit value must be a JSON number that fits in an int, so 2.5 or an out-of-range value
    /// falls through to the defaults. Example: a client budget of 90.2s gives 91 after rounding up.
    /// </summary>
    private static int ReadTimeoutSeconds(JsonElement p, string method)
    {
        if (p.ValueKind == JsonValueKind.Object
            && p.TryGetProperty("timeoutSeconds", out var el)
            && el.ValueKind == JsonValueKind.Number
            && el.TryGetInt32(out var v))
            return v;

        if (NodeMethods.TryGetClientBudget(method, out var budget))
            return (int)Math.Ceiling(budget.TotalSeconds);

        return 120;
    }
}
