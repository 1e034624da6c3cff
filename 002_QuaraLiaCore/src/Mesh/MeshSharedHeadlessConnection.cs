using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Mesh implementation of the shared headless link: a connection to one <b>target</b> machine carried over a
/// multiplexed mesh channel.
/// <list type="bullet">
///   <item><description>EVENTS: channel event frames whose <see cref="MeshEventFrame.From"/> is the target machine are
///     re-raised through <see cref="OnEvent"/> as <see cref="HeadlessEventFrame"/>s with a detached payload; frames from
///     other machines are dropped. Machine-presence frames (<c>machine.online</c> / <c>machine.offline</c>) naming the
///     target feed the lifecycle instead and are never raised as events.</description></item>
///   <item><description>COMMANDS: <see cref="SendCommandAsync"/> forwards to the channel addressed to the target machine and
///     returns the result as a detached <c>{ ok, data | error }</c> envelope; failures surface as exceptions from the
///     channel.</description></item>
///   <item><description>LIFECYCLE: a dropped link or the target going offline → <see cref="OnDisconnected"/> (once per drop);
///     link connected again with the target online in the channel's roster → <see cref="OnReconnected"/>;
///     <see cref="RelayLinkStatus.Revoked"/> → <see cref="OnGaveUp"/> (once).</description></item>
///   <item><description>DISPOSE: <see cref="Dispose"/> only unhooks this connection's subscriptions; it does not dispose the
///     underlying channel.</description></item>
/// </list>
/// </summary>
public sealed class MeshSharedHeadlessConnection : ISharedHeadlessConnection, IDisposable
{
    /// <summary>
    /// Outer timeout handed to the channel for every command sent through this connection.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(70);

    /// <summary>Largest serialized command params accepted before the command is rejected locally.</summary>
    private const long MaxCommandParamsBytes = 5_177_344;

    private readonly string _machineId;             // the TARGET machine; event/lifecycle scope
    private readonly IMeshClientChannel _channel;
    /// <summary>
    /// An int rather than a bool so Dispose can flip it atomically with Interlocked.Exchange; 0
    /// means live, 1 means disposed.
    /// </summary>
    private int _disposed;
    private bool _dropped;                          // _stateLock
    private bool _gaveUp;                           // _stateLock
    private readonly object _stateLock = new();

    /// <summary>
    /// Subscribes immediately to the channel's events and lifecycle/membership events; unsubscribes on
    /// <see cref="Dispose"/>.
    /// </summary>
    public MeshSharedHeadlessConnection(string machineId, IMeshClientChannel channel)
    {
        // Null and empty ids are both rejected, because the id is the only routing tag and event
        // filter this connection has.
        if (string.IsNullOrEmpty(machineId)) throw new ArgumentException("A foreign-target mesh connection needs a non-empty machineId.", nameof(machineId));
        _machineId = machineId;
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));

        // Subscriptions start here, so frames can arrive before anyone attaches to OnEvent;
        // raising with no subscriber is a no-op.
        _channel.EventReceived += HandleChannelEvent;
        _channel.LinkStatusChanged += HandleLinkStatusChanged;
        _channel.MachinesChanged += HandleMachinesChanged;
    }

    /// <summary>The configured TARGET machine id (the routing tag for commands and the scope for events).</summary>
    public string MachineId => _machineId;

    /// <summary>True when the target machine is in the channel's roster AND is marked online.</summary>
    public bool IsConnected => _channel.Machines.Any(m => string.Equals(m.MachineId, _machineId, StringComparison.Ordinal) && m.Online);

    /// <summary>
    /// The single command surface: forwards to <c>IMeshClientChannel.SendCommandAsync</c> addressed to the target machine
    /// and returns the result envelope; throws on any failure reported by the channel.
    ///
    /// The caller's <c>JsonElement</c> params are passed through unchanged (boxed as <c>object?</c>).
    /// </summary>
    public async Task<JsonElement> SendCommandAsync(string method, JsonElement? @params, CancellationToken ct, string? frameId = null, string? idem = null)
    {
        // Reject an over-cap params BEFORE it goes on the wire.
        if (@params is { } requestParams)
        {
            // Only present params are measured; a null @params skips the cap entirely.
            long requestBytes = MeshFrameLimits.MeasureSerializedBytes(requestParams);
            // Strictly greater: params of exactly MaxCommandParamsBytes are still sent.
            if (requestBytes > MaxCommandParamsBytes)
                throw new OversizedMeshFrameException(method, requestBytes, MaxCommandParamsBytes);
        }
        // A default JsonElement has ValueKind Undefined, so absent params travel as a plain null
        // rather than as an empty element.
        object? paramsElement = @params.HasValue ? @params.Value : null;
        // Every command goes to the target machine with the fixed 70 s outer timeout; the caller's
        // token can still cancel earlier.
        MeshResultFrame result = await _channel.SendCommandAsync(method, _machineId, paramsElement, CommandTimeout, ct).ConfigureAwait(false);
        return ToResultElement(result);
    }

    /// <summary>
    /// Converts a <see cref="MeshResultFrame"/> into a detached envelope <c>{ ok, data, error }</c>, where
    /// <c>error</c> carries only the code and message.
    /// </summary>
    private static JsonElement ToResultElement(MeshResultFrame frame)
    {
        // Round-trip through Serialize + Parse so `RootElement.Clone()` carries a DETACHED document the caller can keep
        // independently of the channel's frame.
        var wire = new
        {
            Ok = frame.Ok,
            Data = frame.Data,
            Error = frame.Error is null ? null : new { Code = frame.Error.Code, Message = frame.Error.Message },
        };
        // Error is reduced to code and message, so any other fields of the channel's error never
        // reach the caller.
        string json = JsonSerializer.Serialize(wire, JsonDefaults.CompactOptions);
        using var doc = JsonDocument.Parse(json);
        // The using disposes the parsed document on return; Clone keeps the element valid after
        // that.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Event frames from THIS connection's target machine; frames from other machines are dropped.
    /// </summary>
    public event Action<HeadlessEventFrame>? OnEvent;

    private void HandleChannelEvent(MeshEventFrame frame)
    {
        // Handlers already in flight when Dispose runs return here instead of raising on a
        // detached connection.
        if (Volatile.Read(ref _disposed) != 0) return;

        // Machine-presence frames (machine.online / machine.offline) carry the machine as `payload.machineId`, not in
        // `From`. A target presence frame feeds lifecycle (offline → OnDisconnected; online → re-evaluate → OnReconnected);
        // a non-target presence frame is ignored — never an OnEvent.
        switch (frame.Method)
        {
            // Presence frames are matched before the From filter because they name the machine in
            // the payload, not in From.
            case "machine.online":
            case "machine.offline":
                if (PresenceConcernsTarget(frame.Payload))
                {
                    // Offline counts as a drop. Online only triggers a re-check, which still needs
                    // the link Connected and the target online in the roster.
                    if (string.Equals(frame.Method, "machine.offline", StringComparison.Ordinal))
                        RaiseDropped(new System.IO.IOException($"Mesh target machine '{_machineId}' went offline."));
                    else
                        EvaluateRecovery();
                }
                // Every presence frame ends here, whether or not it names the target, so none is
                // ever raised through OnEvent.
                return;
        }

        // Ordinal, case-sensitive match; a frame whose From differs only in case is dropped.
        if (!string.Equals(frame.From, _machineId, StringComparison.Ordinal)) return;

        // A JsonElement payload clones cleanly into frame.Payload; any other payload is re-serialized + re-parsed.
        var evt = new HeadlessEventFrame
        {
            Method = frame.Method,
            Seq = frame.Seq,
            Corr = frame.Corr,
            SessionId = frame.SessionId,
            Payload = CoercePayload(frame.Payload),
        };
        RaiseOnEvent(evt);
    }

    /// <summary>
    /// Whether a mesh machine-presence frame's payload names THIS connection's target machine: the payload must be a
    /// <see cref="JsonElement"/> object whose <c>machineId</c> string equals the target id. Anything else returns false.
    /// </summary>
    private bool PresenceConcernsTarget(object? payload)
    {
        // A payload that is not a JsonElement object, such as a POCO or an array, never counts as
        // naming the target.
        if (payload is JsonElement jp && jp.ValueKind == JsonValueKind.Object)
        {
            return jp.TryGetProperty("machineId", out JsonElement me) && me.ValueKind == JsonValueKind.String &&
                   string.Equals(me.GetString(), _machineId, StringComparison.Ordinal);
        }
        return false;
    }

    /// <summary>
    /// Deep-clone the frame payload into a JsonElement detached from the channel's wire buffer; re-serialize + re-parse for the
    /// non-JsonElement case; a null payload yields the default element.
    /// </summary>
    private static JsonElement CoercePayload(object? payload)
    {
        // Clone copies the element out of the channel's document, so it stays valid after that
        // document is disposed.
        if (payload is JsonElement je) return je.Clone();
        // The default element has ValueKind Undefined, so subscribers must check ValueKind before
        // reading it.
        if (payload is null) return default;
        JsonSerializerOptions options = JsonDefaults.CompactOptions;
        byte[] utf8 = JsonSerializer.SerializeToUtf8Bytes(payload, options);
        using var doc = JsonDocument.Parse(utf8);
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Translate (LIFECYCLE): relay-link status transitions.
    /// • Disconnected / Connecting / MeshUnavailable → OnDisconnected fires once per drop.
    /// • Connected after a drop, with the target online → OnReconnected fires once.
    /// • Revoked → OnGaveUp fires once.
    /// </summary>
    public event Action<Exception>? OnDisconnected;

    private void HandleLinkStatusChanged(RelayLinkStatus status)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        // Statuses not listed below change nothing.
        switch (status)
        {
            // Revoked does not set _dropped; it only blocks every later drop and recovery signal.
            case RelayLinkStatus.Revoked:
                RaiseGaveUp();
                break;
            case RelayLinkStatus.Disconnected:
            // Connecting also counts as a drop, so a reconnect attempt already reports the link as
            // down.
            case RelayLinkStatus.Connecting:
            case RelayLinkStatus.MeshUnavailable:
                RaiseDropped(new System.IO.IOException($"Mesh link to '{_machineId}' dropped (status: {status})."));
                break;
            case RelayLinkStatus.Connected:
                EvaluateRecovery();
                break;
        }
    }

    /// <summary>
    /// Raised after a drop once the link is connected again and the target machine is online in the channel's roster.
    /// Roster changes (<c>MachinesChanged</c>) also re-evaluate recovery.
    /// </summary>
    public event Action? OnReconnected;

    private void HandleMachinesChanged()
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        // Re-evaluate recovery on every roster change so a TARGET that returned online is reported even when it never
        // produced a machine.online frame of its own.
        EvaluateRecovery();
    }

    /// <summary>
    /// Marks this sub-connection "not connected" (fires <see cref="OnDisconnected"/> at most once) so a later recovery can be
    /// reported; recovery then also needs the TARGET machine online in the channel's current roster, and re-arms on the next
    /// drop. Nothing is raised after <see cref="OnGaveUp"/>.
    /// </summary>
    private void RaiseDropped(Exception fault)
    {
        lock (_stateLock)
        {
            // A second drop signal while already dropped is swallowed, so a link drop followed by
            // a target-offline frame raises OnDisconnected once.
            if (_gaveUp || _dropped) return;
            // The flag changes under the lock, but subscribers are invoked after it is released,
            // so handler code never runs while _stateLock is held.
            _dropped = true;
        }
        SafeRaise(() => OnDisconnected?.Invoke(fault), nameof(OnDisconnected));
    }

    private void EvaluateRecovery()
    {
        lock (_stateLock)
        {
            // Recovery is reported only after a drop; a first Connected status with no earlier
            // drop raises nothing.
            if (_gaveUp || !_dropped) return;
            // Both the link status and the roster are read inside the lock, so only one of several
            // concurrent re-checks can clear _dropped and raise.
            if (_channel.LinkStatus != RelayLinkStatus.Connected) return;
            if (!IsConnected) return; // link is back, target not online yet
            _dropped = false;
        }
        SafeRaise(() => OnReconnected?.Invoke(), nameof(OnReconnected));
    }

    private void RaiseGaveUp()
    {
        lock (_stateLock)
        {
            // Only the first Revoked raises OnGaveUp.
            if (_gaveUp) return;
            _gaveUp = true;
        }
        SafeRaise(() => OnGaveUp?.Invoke(), nameof(OnGaveUp));
    }

    /// <summary>
    /// Signalled when the link status becomes Revoked; fires at most once and ends all further lifecycle signals.
    /// </summary>
    public event Action? OnGaveUp;

    private void RaiseOnEvent(HeadlessEventFrame frame)
    {
        SafeRaise(() => OnEvent?.Invoke(frame), nameof(OnEvent));
    }

    /// <summary>
    /// A faulty subscriber's exception is reported via <see cref="CoreDiagnostics.Log"/> rather than propagating into the
    /// caller's thread.
    /// </summary>
    private static void SafeRaise(Action raise, string which)
    {
        // Only the exception message is logged; the stack trace is discarded, and the remaining
        // work of the raising caller still runs.
        try { raise(); }
        catch (Exception ex) { CoreDiagnostics.Log("MESH", $"MeshSharedHeadlessConnection.{which} handler threw: {ex.Message}"); }
    }

    /// <summary>
    /// Detach event subscriptions. This service does NOT dispose the underlying channel. The connection's own
    /// <c>_disposed</c> flag goes up first so a queued handler invocation no-ops.
    /// </summary>
    public void Dispose()
    {
        // A concurrent or repeated Dispose sees 1 here and skips the unsubscription.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _channel.EventReceived -= HandleChannelEvent;
        _channel.LinkStatusChanged -= HandleLinkStatusChanged;
        _channel.MachinesChanged -= HandleMachinesChanged;
    }
}
