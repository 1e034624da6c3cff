/*
 * Keeps an outbound WebSocket link from this machine to a mesh relay. A background loop mints a
 * single-use ticket over HTTP with the machine token, opens a socket using that ticket and sends a
 * descriptor. It then pumps inbound command frames into a dispatch pump and sends results, local
 * events and heartbeats back. The loop walks Connecting, PendingApproval, Connected, Disconnected
 * and Revoked states, raising StatusChanged on each change, and backs off between cycles on one of
 * two schedules. Every outbound frame goes through one send lock, so descriptor, event, result and
 * heartbeat sends never overlap on the socket.
 */
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaraLia.Core;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Holds at most one live socket at a time; the connect loop creates it, and both
/// RepublishDescriptorAsync and DisposeAsync reach it through _socket.
/// </summary>
public sealed class MeshRelayLink : IAsyncDisposable
{
    /// <summary>
    /// A plain object with no properties, shared by every heartbeat, so each heartbeat payload
    /// serializes as an empty JSON object.
    /// </summary>
    private static readonly object EmptyPayload = new();
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes, the cap on one reassembled inbound WebSocket message.
    /// </summary>
    private const int MaxInboundFrameBytes = 5 * 1024 * 1024;

    private readonly MachineIdentity _identity;
    private readonly MeshRouter _router;
    private readonly MeshEventHub _events;
    private readonly IReadOnlyList<string> _capabilities;
    /// <summary>
    /// Fallback values, used only when _capabilitiesProvider is null; a provider replaces both on
    /// every descriptor build.
    /// </summary>
    private readonly string? _degradedNote;
    private readonly Func<AdvertisedCapabilities.Snapshot>? _capabilitiesProvider;
    private readonly bool _teamPipeline;
    private readonly string? _teamPipelineReason;
    private readonly Func<ProjectInventorySnapshot>? _projectsProvider;
    private readonly Func<QuaraLia.Core.Services.NodeRollbackEvent?>? _lastRollbackProvider;
    private readonly string _token;
    private readonly string _profileId;
    private readonly string _ticketUrl;
    private readonly Uri _relayUri;
    private readonly MeshRelayLinkOptions _options;
    private readonly HttpClient _http;
    private readonly Action? _onConnected;
    /// <summary>
    /// ClientWebSocket allows only one outstanding send, so every send from the heartbeat, event,
    /// result and descriptor paths waits on this lock.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Taken by Start and held for the whole life of the connect loop; only the loop's finally
    /// releases it.
    /// </summary>
    private readonly SemaphoreSlim _loopGuard = new(1, 1);
    /// <summary>
    /// Cancelled only by DisposeAsync; its token stops the loop, the backoff delays and the
    /// per-connection work.
    /// </summary>
    private readonly CancellationTokenSource _loopCts = new();
    private Task? _loopTask;
    /// <summary>
    /// Position in the default Backoff schedule; it grows with each plain failure and resets to 0
    /// once a socket connects.
    /// </summary>
    private int _attempt;
    /// <summary>
    /// Position in the PendingApprovalBackoff schedule; it resets on the first pending answer of a
    /// run and on connect.
    /// </summary>
    private int _pendingAttempt;
    /// <summary>
    /// Volatile because other threads read it in RepublishDescriptorAsync and DisposeAsync; it is
    /// non-null only between a finished ConnectAsync and connection teardown.
    /// </summary>
    private volatile WebSocket? _socket;

    public RelayLinkStatus Status { get; private set; } = RelayLinkStatus.Connecting;
    /// <summary>
    /// Raised on the loop's thread only when the value actually changes; SetStatus logs and
    /// swallows handler exceptions.
    /// </summary>
    public event Action<RelayLinkStatus>? StatusChanged;

    public MeshRelayLink(
        MachineIdentity identity,
        MeshRouter router,
        MeshEventHub events,
        IReadOnlyList<string> capabilities,
        string machineToken,
        string profileId,
        string relayUrl,
        MeshRelayLinkOptions? options = null,
        HttpClient? httpClient = null,
        Action? onConnected = null,
        string? degradedNote = null,
        Func<AdvertisedCapabilities.Snapshot>? capabilitiesProvider = null,
        bool teamPipeline = false,
        string? teamPipelineReason = null,
        Func<ProjectInventorySnapshot>? projectsProvider = null,
        Func<QuaraLia.Core.Services.NodeRollbackEvent?>? lastRollbackProvider = null)
    {
        _identity = identity;
        _router = router;
        _events = events;
        _capabilities = capabilities;
        _degradedNote = degradedNote;
        _capabilitiesProvider = capabilitiesProvider;
        _teamPipeline = teamPipeline;
        _teamPipelineReason = teamPipelineReason;
        _projectsProvider = projectsProvider;
        _lastRollbackProvider = lastRollbackProvider;
        _token = machineToken;
        _profileId = profileId;
        _options = options ?? new MeshRelayLinkOptions();
        _onConnected = onConnected;
        // A relative or malformed relayUrl throws here, before the ticket endpoint is built.
        _relayUri = new Uri(relayUrl, UriKind.Absolute);
        if (!RelayEnrollment.TryBuildEndpoint(relayUrl, "/api/mesh/machine-ticket", out var ticketUrl, out var err))
        {
            throw new ArgumentException($"Invalid relay url: {err}", nameof(relayUrl));
        }
        _ticketUrl = ticketUrl;
        // With no client supplied, the shared mesh client is used.
        _http = httpClient ?? MeshHttpClient.Shared;
    }

    /// <summary>
    /// A 403 PENDING_APPROVAL answer must not keep this machine in the Connecting state forever.
    /// The link settles into a distinct, retriable PendingApproval state while it retries on a slower
    /// loop, so the owner sees "awaiting approval" rather than a permanent failure.
    /// </summary>
    public void Start()
    {
        // Revoked is terminal; without this check a later Start would spawn a new loop after the
        // revoked loop exited and released the guard.
        if (Status == RelayLinkStatus.Revoked)
        {
            return;
        }
        // Only one connect loop per link, ever. Start() ignores repeat calls until
        // the in-flight loop exits, so StartRelayLinkAsync racing a watcher tick cannot double-spawn a
        // second RunConnectLoopAsync.
        if (!_loopGuard.Wait(0))
        {
            return;
        }
        // Task.Run keeps the caller off the network path; the task is kept so DisposeAsync can
        // await it.
        _loopTask = Task.Run(RunConnectLoopAsync);
    }

    public Task StartAsync()
    {
        // The returned task is already complete; it does not wait for a connection.
        Start();
        return Task.CompletedTask;
    }

    private async Task RunConnectLoopAsync()
    {
        try
        {
            var ct = _loopCts.Token;
            while (!ct.IsCancellationRequested)
            {
                // Keep the PendingApproval status a prior cycle settled on; only flip to Connecting at
                // the start of a fresh (non-pending) cycle.
                if (Status != RelayLinkStatus.PendingApproval)
                {
                    SetStatus(RelayLinkStatus.Connecting);
                }
                // A cancellation thrown by the mint escapes the loop, and the finally still
                // releases the guard.
                var (revoked, pendingApproval, ticket) = await MintTicketAsync(ct);
                if (revoked)
                {
                    SetStatus(RelayLinkStatus.Revoked);
                    return;
                }
                if (pendingApproval)
                {
                    // First pending answer starts the slow-retry schedule from its first interval; later
                    // consecutive pendings advance along it.
                    if (Status != RelayLinkStatus.PendingApproval)
                    {
                        _pendingAttempt = 0;
                    }
                    SetStatus(RelayLinkStatus.PendingApproval);
                    // SetStatus must come before BackoffAsync, because BackoffAsync reads Status
                    // to choose the pending schedule and counter.
                    await BackoffAsync(ct);
                    continue;
                }
                // Covers plain 401/403 answers, other HTTP errors, request failures and a missing
                // ticket. If an earlier cycle left Status at PendingApproval, these failures keep
                // walking the pending schedule.
                if (string.IsNullOrEmpty(ticket))
                {
                    await BackoffAsync(ct);
                    continue;
                }

                try
                {
                    // Returns when the server closes the socket or the read loop stops; receive
                    // failures and socket aborts arrive as exceptions.
                    await RunConnectionAsync(ticket, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log("MESH", $"Relay connection ended: {ex.GetType().Name}.");
                }

                if (ct.IsCancellationRequested)
                {
                    return;
                }
                // Moving to Disconnected makes the following backoff use the default schedule and
                // _attempt.
                SetStatus(RelayLinkStatus.Disconnected);
                await BackoffAsync(ct);
            }
        }
        finally
        {
            // Lets a later Start spawn a fresh loop once this one has exited.
            _loopGuard.Release();
        }
    }

    /// <summary>
    /// Mints a single-use relay ticket. Returns (revoked, pendingApproval, ticket) — the Revoked shape:
    /// 401 + body code REVOKED is terminal; the PendingApproval shape: 403 + body code PENDING_APPROVAL
    /// means "not yet approved" and warrants a slower retry, NOT a terminal Revoked settle.
    /// A bare/other 401-403 still backs off so the caller retries transparently.
    /// </summary>
    private async Task<(bool Revoked, bool PendingApproval, string? Ticket)> MintTicketAsync(CancellationToken ct)
    {
        try
        {
            // The POST carries an empty body; only the bearer token identifies the machine.
            using var request = new HttpRequestMessage(HttpMethod.Post, _ticketUrl)
            {
                Content = new StringContent("", Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            using var response = await MeshHttpClient.SendAsync(_http, request, ct);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                var body = await response.Content.ReadAsStringAsync(ct);
                // Only the body's "code" separates a terminal revocation from a 401 that is
                // retried.
                if (IsRevoked(body))
                {
                    CoreDiagnostics.Log("MESH", "Relay machine-ticket returned 401 REVOKED — stopping relay link permanently.");
                    return (true, false, null);
                }
                CoreDiagnostics.Log("MESH", "Relay machine-ticket 401 (not revoked); backing off.");
                return (false, false, null);
            }
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                var body = await response.Content.ReadAsStringAsync(ct);
                if (IsPendingApproval(body))
                {
                    CoreDiagnostics.Log("MESH", "Relay machine-ticket 403 PENDING_APPROVAL — awaiting owner approval; retrying slowly.");
                    return (false, true, null);
                }
                CoreDiagnostics.Log("MESH", "Relay machine-ticket 403 (not pending approval); backing off.");
                return (false, false, null);
            }
            // Any other non-2xx status is retried on the current schedule, with no special
            // meaning.
            if (!response.IsSuccessStatusCode)
            {
                CoreDiagnostics.Log("MESH", $"Relay machine-ticket HTTP {(int)response.StatusCode}; backing off.");
                return (false, false, null);
            }
            var json = await response.Content.ReadAsStringAsync(ct);
            var ticket = ParseTicket(json);
            if (string.IsNullOrEmpty(ticket))
            {
                CoreDiagnostics.Log("MESH", "Relay machine-ticket response had no ticket; backing off.");
                return (false, false, null);
            }
            return (false, false, ticket);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH", $"Relay machine-ticket request failed: {ex.GetType().Name}; backing off.");
            return (false, false, null);
        }
    }

    /// <summary>
    /// True only for a JSON object whose "code" is exactly the string "REVOKED" (ordinal, so
    /// "revoked" gives false). An empty or non-JSON body makes Parse throw JsonException and yields
    /// false.
    /// </summary>
    private static bool IsRevoked(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("code", out var code)
                && code.ValueKind == JsonValueKind.String
                && string.Equals(code.GetString(), "REVOKED", StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Follows the same rule as IsRevoked, with the exact string "PENDING_APPROVAL".
    /// </summary>
    internal static bool IsPendingApproval(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("code", out var code)
                && code.ValueKind == JsonValueKind.String
                && string.Equals(code.GetString(), "PENDING_APPROVAL", StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null for invalid JSON, a non-object root, or a missing or non-string "ticket". A
    /// "ticket" of "" is returned as-is, and the caller treats it like a missing ticket.
    /// </summary>
    private static string? ParseTicket(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("ticket", out var ticket) &&
                ticket.ValueKind == JsonValueKind.String)
            {
                return ticket.GetString();
            }
        }
        catch (JsonException)
        {
            return null;
        }
        return null;
    }

    private async Task RunConnectionAsync(string ticket, CancellationToken ct)
    {
        var wsUri = BuildWebSocketUri(ticket);
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(wsUri, ct);
        // Published only after ConnectAsync succeeds, so RepublishDescriptorAsync never sends on a
        // socket that is still handshaking.
        _socket = socket;
        // Linked to the loop token and cancelled in teardown, so dispatches watching
        // ConnectionAborted stop when this socket ends.
        using var connCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var connection = new MeshConnectionContext
        {
            IsAuthenticated = true,
            AuthKind = MeshAuthKind.RelayMachine,
            ProfileId = _profileId,
            ConnectionAborted = connCts.Token,
        };
        SetStatus(RelayLinkStatus.Connected);
        // THIS is the "relay link healthy" point (the handshake completed AND the descriptor will be
        // delivered next). Reset per-cycle failure counters here, not at worker boot: a machine that
        // connects but cannot actually publish must NOT look healthy.
        _attempt = 0;
        _pendingAttempt = 0;
        // The descriptor goes out before the event subscription and heartbeat start, so it is the
        // first frame the relay receives on this socket.
        await SendFrameAsync(socket, BuildDescriptorFrame(), ct);

        // Local events are re-stamped and sent on this socket. If the event queue overflows, the
        // socket is aborted; the pending receive then fails, and the outer loop reconnects with a
        // fresh subscription.
        using (_events.Subscribe(
            connection,
            async frame => await SendFrameAsync(socket, StampForRelay(frame), ct),
            () =>
            {
                CoreDiagnostics.Log("MESH", "Relay event queue overflow — aborting socket to heal via reconnect (§6.7).");
                try { socket.Abort(); } catch { }
            }))
        {
            using var heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The heartbeat runs alongside the read loop under its own linked token, so teardown
            // can stop it separately.
            var heartbeatTask = HeartbeatLoopAsync(socket, heartbeatCts.Token);
            // Runs once per successful connect; an exception is logged by message and does not end
            // the connection.
            try { _onConnected?.Invoke(); } catch (Exception ex) { CoreDiagnostics.Log("MESH", $"onConnected threw: {ex.Message}"); }
            var pump = new MeshDispatchPump(
                _router,
                async result =>
                {
                    // Results are rebuilt rather than sent as-is, so From and ProfileId always
                    // carry this machine and profile.
                    var stamped = new MeshResultFrame
                    {
                        V = result.V,
                        Kind = result.Kind,
                        Id = result.Id,
                        Ok = result.Ok,
                        Data = result.Data,
                        Error = result.Error,
                        From = _identity.MachineId,
                        ProfileId = _profileId,
                    };
                    await SendFrameAsync(socket, stamped, ct);
                },
                transportName: "relay");
            try
            {
                // Blocks for the life of the connection; the teardown below runs however it ends.
                await ReadLoopAsync(socket, connection, pump, ct);
            }
            finally
            {
                // Cancel in-flight dispatches FIRST, then drain bounded: a wedged worker must never hold a
                // fresh connection behind a stale pump.
                // Guard the Cancel like the sibling cancels — it runs on the socket's
                // teardown path; if it throws we still drain, so per-connection workers never accumulate.
                try
                {
                    connCts.Cancel();
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log("MESH", $"connCts.Cancel threw during teardown: {ex.Message}");
                }
                // Waits at most two seconds for in-flight work, so the next cycle never waits long
                // on a stuck dispatch.
                await pump.DrainAsync(TimeSpan.FromSeconds(2));
                heartbeatCts.Cancel();
                // Heartbeat failures were already logged inside the loop, so they are swallowed
                // here.
                try { await heartbeatTask; } catch { }
                // Cleared before the socket is disposed, so RepublishDescriptorAsync becomes a
                // no-op until the next connect.
                _socket = null;
            }
        }
    }

    private Uri BuildWebSocketUri(string ticket)
    {
        // Only https maps to wss; any other scheme, including plain http, maps to ws.
        var scheme = _relayUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        // Trimming the trailing slash avoids a double slash, so a relay path of /base/ becomes
        // /base/api/mesh/machine.
        var path = _relayUri.AbsolutePath.TrimEnd('/');
        var builder = new UriBuilder(_relayUri)
        {
            Scheme = scheme,
            Path = path + "/api/mesh/machine",
            Query = "ticket=" + Uri.EscapeDataString(ticket),
        };
        return builder.Uri;
    }

    private async Task ReadLoopAsync(ClientWebSocket socket, MeshConnectionContext connection, MeshDispatchPump pump, CancellationToken ct)
    {
        // Receives arrive in chunks of up to 16 KiB and are reassembled in the memory stream until
        // EndOfMessage.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            // The stream is reused across messages; SetLength(0) drops the previous message
            // without freeing its buffer.
            message.SetLength(0);
            var oversized = false;
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    CoreDiagnostics.Log("MESH", "Relay socket closed by server.");
                    return;
                }
                // Refuse to grow the accumulator past 5 MB and drop the in-flight
                // buffer immediately, so a peer cannot OOM this process by streaming an unbounded
                // message. Keep draining frames to EndOfMessage so the connection stays usable, then
                // reject the oversized message once complete.
                if (!oversized && message.Length + result.Count > MaxInboundFrameBytes)
                {
                    oversized = true;
                }
                if (!oversized)
                {
                    message.Write(buffer, 0, result.Count);
                }
            }
            while (!result.EndOfMessage);
            if (oversized)
            {
                CoreDiagnostics.Log("MESH", $"Relay inbound frame exceeds {MaxInboundFrameBytes} bytes; rejected (FRAME_TOO_LARGE).");
                // The failure carries an empty id, because the oversized message was never parsed
                // to learn its own.
                var fault = MeshResultFrame.Failure("", "FRAME_TOO_LARGE", $"Frame exceeds {MaxInboundFrameBytes} bytes; send bulk payloads as references.");
                fault.From = _identity.MachineId;
                fault.ProfileId = _profileId;
                await SendFrameAsync(socket, fault, ct);
                continue;
            }
            // Binary messages within the cap are dropped with no reply.
            if (result.MessageType != WebSocketMessageType.Text)
            {
                continue;
            }
            // GetBuffer avoids a copy; the explicit length keeps the unused tail of the buffer out
            // of the text.
            var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            HandleInbound(pump, connection, text);
        }
    }

    private void HandleInbound(MeshDispatchPump pump, MeshConnectionContext connection, string text)
    {
        // Never borrow the result shape's required Id as this frame's lifecycle key: relay event frames
        // carry eventId/corr but no id or ok, so deserializing them as MeshResultFrame launders a self-
        // healing JSON fault into an authoritative-looking FRAME_INVALID result. Sniff once, then
        // dispatch only command frames.
        var kind = SniffKind(text);
        if (kind != "command")
        {
            CoreDiagnostics.Log("MESH", $"Relay inbound frame kind '{kind ?? "?"}' ignored.");
            return;
        }
        MeshCommandFrame? frame;
        try
        {
            frame = JsonSerializer.Deserialize<MeshCommandFrame>(text, JsonDefaults.ReadOptions);
        }
        catch (JsonException ex)
        {
            CoreDiagnostics.Log("MESH", $"Relay command frame malformed at line {ex.LineNumber}, pos {ex.BytePositionInLine}.");
            return;
        }
        // A JSON literal null deserializes to a null frame, and it is dropped without a reply.
        if (frame is null)
        {
            return;
        }
        // A null Id must never reach the pump as null; default it to empty and run
        // the command through the pump.
        frame.Id ??= "";
        // Post hands the frame to the pump and returns; results come back through the callback
        // given when the pump was created.
        pump.Post(frame, connection);
    }

    private static string? SniffKind(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("kind", out var kind)
                && kind.ValueKind == JsonValueKind.String
                ? kind.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The first heartbeat goes out one full interval after connect, and the loop ends quietly once
    /// the socket leaves the Open state.
    /// </summary>
    private async Task HeartbeatLoopAsync(WebSocket socket, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(_options.HeartbeatInterval, ct);
                if (socket.State != WebSocketState.Open)
                {
                    break;
                }
                await SendFrameAsync(socket, BuildHeartbeatFrame(), ct);
            }
        }
        catch (OperationCanceledException)
        {
            // normal shutdown
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH", $"Relay heartbeat stopped: {ex.GetType().Name}.");
            // Aborting makes the read loop fail, so a socket that cannot take heartbeats is
            // replaced by a reconnect.
            try { socket.Abort(); } catch { }
        }
    }

    /// <summary>
    /// Builds a fresh descriptor on every call. Unlike the other two providers, the capabilities
    /// provider is called without a try, so its exception reaches the caller.
    /// </summary>
    private RelayLinkEventFrame BuildDescriptorFrame()
    {
        var capabilities = _capabilities;
        var degradedNote = _degradedNote;
        if (_capabilitiesProvider is not null)
        {
            var snapshot = _capabilitiesProvider();
            capabilities = snapshot.Capabilities;
            degradedNote = snapshot.DegradedNote;
        }
        IReadOnlyList<MeshProjectDescriptor>? projects = null;
        string? scannedRoot = null;
        string? inventoryNote = null;
        if (_projectsProvider is not null)
        {
            try
            {
                var inv = _projectsProvider();
                projects = inv.Projects;
                scannedRoot = inv.ScannedRoot;
                inventoryNote = inv.Note;
            }
            catch (Exception ex)
            {
                projects = null;
                scannedRoot = null;
                // A failed inventory read still produces a descriptor, with no projects and a note
                // naming the exception type.
                inventoryNote = "project inventory unavailable: " + ex.GetType().Name;
                CoreDiagnostics.Log("MESH", $"Relay descriptor project inventory read failed: {ex.Message}");
            }
        }
        QuaraLia.Core.Services.NodeRollbackEvent? lastRollbackNote = null;
        if (_lastRollbackProvider is not null)
        {
            try
            {
                lastRollbackNote = _lastRollbackProvider();
            }
            catch (Exception ex)
            {
                // A failed rollback read leaves the descriptor without a rollback note and does
                // not block publishing.
                lastRollbackNote = null;
                CoreDiagnostics.Log("MESH", $"Relay descriptor rollback note read failed: {ex.Message}");
            }
        }
        return new RelayLinkEventFrame
        {
            Method = "machine.describe",
            From = _identity.MachineId,
            ProfileId = _profileId,
            Payload = _identity.BuildDescriptor(capabilities, _teamPipeline, degradedNote, _teamPipelineReason, projects, scannedRoot, inventoryNote, lastRollbackNote),
        };
    }

    /// <summary>
    /// Republish the machine descriptor over the already-open relay socket, so a changed advertised
    /// manifest becomes visible without a manual reconnect.
    /// </summary>
    public async Task RepublishDescriptorAsync(CancellationToken ct = default)
    {
        var socket = _socket;
        if (socket is null || socket.State != WebSocketState.Open)
        {
            return;
        }
        await SendFrameAsync(socket, BuildDescriptorFrame(), ct);
    }

    internal object BuildDescriptorPayloadForTest() => BuildDescriptorFrame().Payload;

    private RelayLinkEventFrame BuildHeartbeatFrame()
    {
        // Each heartbeat gets a new EventId from RelayLinkEventFrame's initializer.
        return new RelayLinkEventFrame
        {
            Method = "machine.heartbeat",
            From = _identity.MachineId,
            ProfileId = _profileId,
            Payload = EmptyPayload,
        };
    }

    /// <summary>
    /// Returns a new frame instead of changing the one passed in. ProfileId is always this link's
    /// profile, and From falls back to this machine's ID only when the event's From is null or
    /// empty.
    /// </summary>
    private MeshEventFrame StampForRelay(MeshEventFrame frame)
    {
        return new MeshEventFrame
        {
            V = frame.V,
            Kind = frame.Kind,
            EventId = frame.EventId,
            Corr = frame.Corr,
            Seq = frame.Seq,
            SessionId = frame.SessionId,
            Ts = frame.Ts,
            ProfileId = _profileId,
            From = string.IsNullOrEmpty(frame.From) ? _identity.MachineId : frame.From,
            Method = frame.Method,
            Payload = frame.Payload,
        };
    }

    private async Task SendFrameAsync(WebSocket socket, object frame, CancellationToken ct)
    {
        // Serialization happens before the lock is taken, so the lock is held only for the send
        // itself.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(frame, frame.GetType(), JsonDefaults.CompactOptions);
        // If the wait is cancelled it throws before the try, so Release is never called for a lock
        // that was never taken.
        await _sendLock.WaitAsync(ct);
        try
        {
            // A send on a socket that is no longer Open is skipped silently instead of throwing.
            if (socket.State == WebSocketState.Open)
            {
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
            }
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task BackoffAsync(CancellationToken ct)
    {
        // Pending-approval retries walk the PendingApprovalBackoff schedule; plain transport failures
        // keep the default schedule untouched.
        var pending = Status == RelayLinkStatus.PendingApproval;
        var schedule = pending ? _options.PendingApprovalBackoff : _options.Backoff;
        // Post-increment, so the first backoff of a run uses index 0, and later ones stay on the
        // last entry.
        var attempt = pending ? _pendingAttempt++ : _attempt++;
        var index = Math.Min(attempt, schedule.Length - 1);
        // Example: schedule [1s, 2s, 5s] with attempt 7 gives index 2 and 5s. An empty schedule
        // gives index -1, but the length check uses 5s before that index is read.
        var baseDelay = schedule.Length == 0 ? TimeSpan.FromSeconds(5) : schedule[index];
        // A supplied Jitter function replaces Random.Shared, which makes delays predictable.
        var rnd = _options.Jitter?.Invoke() ?? Random.Shared.NextDouble();
        // Spreads the delay evenly over ±JitterFraction. For example, rnd 0.75 and fraction 0.2
        // give 1 + 0.5 * 0.2 = 1.1, so 5s becomes 5.5s.
        var factor = 1.0 + ((rnd * 2.0) - 1.0) * _options.JitterFraction;
        var delay = baseDelay * factor;
        // A fraction above 1 could make the factor negative, so the delay is clamped to zero.
        if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
        try
        {
            await Task.Delay(delay, ct);
        }
        catch (OperationCanceledException)
        {
            // loop will observe cancellation
        }
    }

    private void SetStatus(RelayLinkStatus status)
    {
        // Repeated calls with the same status raise no event, so the loop can call SetStatus each
        // cycle freely.
        if (Status == status)
        {
            return;
        }
        Status = status;
        try
        {
            StatusChanged?.Invoke(status);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH", $"StatusChanged handler threw: {ex.Message}");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so the loop will not start another cycle, then abort the socket to break a
        // pending receive.
        _loopCts.Cancel();
        try { _socket?.Abort(); } catch { }
        if (_loopTask is not null)
        {
            try { await _loopTask; } catch { }
        }
        // Disposed only after the loop task has finished, so the loop's finally releases
        // _loopGuard before it is disposed.
        _loopCts.Dispose();
        _sendLock.Dispose();
        _loopGuard.Dispose();
    }

    /// <summary>
    /// The outbound frame shape for the descriptor and heartbeat; each instance defaults to version
    /// 1, kind "event" and a new GUID event id.
    /// </summary>
    private sealed class RelayLinkEventFrame
    {
        public int V { get; set; } = 1;
        public string Kind { get; set; } = "event";
        public string EventId { get; set; } = Guid.NewGuid().ToString();
        public string Method { get; set; } = "";
        public string From { get; set; } = "";
        public string? ProfileId { get; set; }
        public string? SessionId { get; set; }
        /// <summary>
        /// Payload is typed as object, so System.Text.Json writes the runtime type of whatever is
        /// assigned, such as the descriptor or the empty heartbeat object.
        /// </summary>
        [JsonInclude]
        public object? Payload { get; set; }
    }
}
