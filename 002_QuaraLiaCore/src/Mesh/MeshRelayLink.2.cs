using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

// v2 virtual transport — the agnostic half. Dials the relay OUTBOUND from the machine (a
// private box needs no firewall hole) using the SAME handshake, command surface and event
// frames as direct LAN mode; it owns only dial / auth / keepalive / reconnect-with-backoff.
// Auth is the Relay machine token → short-lived ticket path (mesh_v2_architecture.md §2, §4);
// the relay is a dumb pipe and NEVER interprets payloads; backoff is bounded with jitter so a
// relay outage on fleets of boxes cannot thundering-herd (§6.8).
// Commands execute through the SHARED MeshRouter with a RelayMachine connection context — no
// second dispatch table; results stream back as kind:"result" envelopes.
public sealed class MeshRelayLink : IAsyncDisposable
{
    private readonly MachineIdentity _identity;
    private readonly MeshRouter _router;
    private readonly MeshEventHub _events;
    private readonly IReadOnlyList<string> _capabilities;
    private readonly string _token;           // secret — never logged or stored outside profile storage
    private readonly string _profileId;
    private readonly string _ticketUrl;       // {relayUrl}/api/mesh/machine-ticket
    private readonly Uri _relayUri;           // for ws(s) endpoint construction
    private readonly MeshRelayLinkOptions _options;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly Action? _onConnected;    // invoked after a successful descriptor delivery
    private readonly SemaphoreSlim _sendLock = new(1, 1); // SAME discipline as LAN: serializes ALL outbound frames
    private readonly SemaphoreSlim _loopGuard = new(1, 1); // at most one connect loop alive per link
    private readonly CancellationTokenSource _loopCts = new();
    private Task? _loopTask;
    private int _attempt;                                 // backoff index for the next failure
    private volatile WebSocket? _socket;                  // live relay socket; read by DisposeAsync

    public RelayLinkStatus Status { get; private set; } = RelayLinkStatus.Disconnected;

    // Fires the decoded link status whenever it changes. Handlers must be quick — the link invokes it
    // synchronously from the connect loop; offload anything heavy.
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
        Action? onConnected = null)
    {
        _identity = identity;
        _router = router;
        _events = events;
        _capabilities = capabilities;
        _token = machineToken;
        _profileId = profileId;
        _options = options ?? new MeshRelayLinkOptions();
        _onConnected = onConnected;

        _relayUri = new Uri(relayUrl, UriKind.Absolute);
        _ticketUrl = relayUrl.TrimEnd('/') + "/api/mesh/machine-ticket";

        if (httpClient is not null)
        {
            _http = httpClient;
            _ownsHttp = false;
        }
        else
        {
            _http = new HttpClient();
            _ownsHttp = true;
        }
    }

    // Starts the backoff-bounded connect loop; returns immediately — never blocks startup. A
    // relay outage cannot take down the LAN listener (de-risking.md #11). A revoked link (401
    // REVOKED on ticket mint) is PERMANENT for this process: start refuses rather than spinning.
    // At most one loop runs at a time (idempotent while connecting/connected/reconnecting).
    public void Start()
    {
        if (Status == RelayLinkStatus.Revoked) return;
        // Wait(0) takes the guard without blocking; the connect loop's finally releases it, so a
        // second Start while a loop runs returns here and never spawns a twin loop.
        if (!_loopGuard.Wait(0)) return;   // a loop is already alive — idempotent
        _loopTask = Task.Run(RunConnectLoopAsync);
    }

    public Task StartAsync()
    {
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
                SetStatus(RelayLinkStatus.Connecting);
                (var revoked, var ticket) = await MintTicketAsync(ct).ConfigureAwait(false);
                // Revoked returns before any backoff and never clears; Start's first check then
                // refuses every later call for the life of this object.
                if (revoked)
                {
                    // 401 REVOKED — the identity was un-paired. Reconnecting can never heal this
                    // (§4 step 2), so stay permanently down and NEVER touch the port again.
                    SetStatus(RelayLinkStatus.Revoked);
                    return;
                }

                if (string.IsNullOrEmpty(ticket))
                {
                    // Transient failure (network, relay 5xx): bounded backoff, then mint again.
                    await BackoffAsync(ct).ConfigureAwait(false);
                    continue;
                }

                try
                {
                    // A normal close from the relay returns here without throwing, and still falls
                    // through to Disconnected plus backoff before the next mint.
                    await RunConnectionAsync(ticket, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // WebSocket dial / read failure — classified coarsely, logged, retried with backoff.
                    CoreDiagnostics.Log("MESH", $"Relay connection ended: {ex.GetType().Name}.");
                }

                // Checked again after the connection ends so disposal does not flash a
                // Disconnected status or wait out a backoff.
                if (ct.IsCancellationRequested) return;
                SetStatus(RelayLinkStatus.Disconnected);
                await BackoffAsync(ct).ConfigureAwait(false);
            }
        }
        finally
        {
            // Releasing in finally covers every exit path (revoked, cancelled, faulted), so a
            // later Start can run a fresh loop unless the status is Revoked.
            _loopGuard.Release();
        }
    }

    // POST {relayUrl}/api/mesh/machine-ticket — Bearer is the machine TOKEN (proof); returns the
    // single-use ticket (opaque grant). 401 + code REVOKED is classified EXPLICITLY (never greped):
    // the bool is the structured "revoked" flag. Any other failure yields (false, null) so the
    // caller backs off. Never logs the token. 429 falls through to backoff.
    private async Task<(bool Revoked, string? Ticket)> MintTicketAsync(CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _ticketUrl)
            {
                Content = new StringContent("", Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);

            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // Only 401 reads the body, because only 401 can carry the permanent REVOKED code;
            // every other non-success status is treated as transient.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (IsRevoked(body))
                {
                    CoreDiagnostics.Log("MESH", "Relay machine-ticket returned 401 REVOKED — stopping relay link permanently.");
                    return (true, null);
                }

                // bad/expired credentials — back off, never log the token
                CoreDiagnostics.Log("MESH", "Relay machine-ticket 401 (not revoked); backing off.");
                return (false, null);
            }

            if (!response.IsSuccessStatusCode)
            {
                CoreDiagnostics.Log("MESH", $"Relay machine-ticket HTTP {(int)response.StatusCode}; backing off.");
                return (false, null);
            }

            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var ticket = ParseTicket(json);
            if (string.IsNullOrEmpty(ticket))
            {
                CoreDiagnostics.Log("MESH", "Relay machine-ticket response had no ticket; backing off.");
                return (false, null);
            }

            return (false, ticket);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Network/DNS failure mid-restart is transient: classified coarsely, logged, backed off.
            CoreDiagnostics.Log("MESH", "Relay machine-ticket request failed: " + ex.GetType().Name + "; backing off.");
            return (false, null);
        }
    }

    // A 401 with code "REVOKED" is PERMANENT (the identity was un-paired); a transient 401
    // (bad/expired credentials) is plain backoff. Parse defensively — never grep status text.
    private static bool IsRevoked(string? body)
    {
        // An empty or non-JSON 401 body counts as not revoked, so malformed replies retry rather
        // than disabling the link for good.
        if (string.IsNullOrEmpty(body)) return false;
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                   doc.RootElement.TryGetProperty("code", out var code) &&
                   code.ValueKind == JsonValueKind.String &&
                   string.Equals(code.GetString(), "REVOKED", StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string? ParseTicket(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A missing, non-string or null "ticket" all yield null, which the loop handles like
            // any transient failure.
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("ticket", out var t) ||
                t.ValueKind != JsonValueKind.String)
                return null;
            return t.GetString();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // One dial against the link's profile. Ticket travels as query param (GET carries no body).
    private async Task RunConnectionAsync(string ticket, CancellationToken ct)
    {
        var uri = BuildWebSocketUri(ticket);
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(uri, ct).ConfigureAwait(false);
        // Published only after ConnectAsync succeeds, and cleared in the finally below, so
        // DisposeAsync aborts only a socket that is actually connected.
        _socket = socket; // publish for DisposeAsync (HttpClient.CancelPendingRequests does not abort an accepted /machine socket)

        var connection = new MeshConnectionContext
        {
            IsAuthenticated = true,
            AuthKind = MeshAuthKind.RelayMachine,
            ProfileId = _profileId
        };
        SetStatus(RelayLinkStatus.Connected);
        // Reset only once the dial succeeds: repeated mint or dial failures keep climbing the
        // ladder, while one good connection drops the next wait back to the first step.
        _attempt = 0; // a live connection resets the backoff ladder

        // First event IS the descriptor — NO separate handshake: the authenticated link IS the
        // machine identity. Sent BEFORE anything else so the relay names the card before the
        // fan-out goes live; after it, the link is dumb and frames in both directions are self-routing.
        await SendFrameAsync(socket, BuildDescriptorFrame(), ct).ConfigureAwait(false);

        // Fan mesh events out to the relay (stamped with ProfileId so the relay can self-route,
        // and From so it can attribute the event to a machine). Overflow ABORTS the socket to
        // heal via reconnect (de-risking.md #4 "remote pause" path) rather than silently
        // dropping the one unrecoverable data frame, ptyData.
        using var subscription = _events.Subscribe(
            connection,
            frame => SendFrameAsync(socket, StampForRelay(frame), ct),
            () =>
            {
                // The PTY output queue overflowed — it is now gapped, and a gapped queue cannot heal in
                // place. Drop the connection so the reconnect IS the heal; the next link re-subscribes
                // (§6.7). Mirrors MeshLanListener's abort-on-overflow.
                CoreDiagnostics.Log("MESH", "Relay event queue overflow — aborting socket to heal via reconnect (§6.7).");
                // Abort makes the pending ReceiveAsync in the read loop fault, which ends this
                // connection and sends the connect loop into reconnect.
                try { socket.Abort(); } catch { }
            });

        // Keepalive heartbeat — liveness signal the relay watches; stopped when this socket dies.
        using var heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var heartbeatTask = HeartbeatLoopAsync(socket, heartbeatCts.Token);

        // The link is live (descriptor delivered): tell the registrar. Best-effort — a failing
        // callback can never delay or break the wire.
        if (_onConnected is not null)
            try { _onConnected(); } catch (Exception ex) { CoreDiagnostics.Log("MESH", "onConnected threw: " + ex.Message); }

        try
        {
            await ReadLoopAsync(socket, connection, ct).ConfigureAwait(false);
        }
        finally
        {
            // The heartbeat is stopped and awaited before the socket is disposed, so no heartbeat
            // send races a disposed socket.
            heartbeatCts.Cancel();
            try { await heartbeatTask.ConfigureAwait(false); } catch { }
            _socket = null;
        }
    }

    // wss://host/api/mesh/machine?ticket=… — the scheme MIRRORS the configured relay URL:
    // https → wss, http → ws, so a local/test relay stays reachable.
    private Uri BuildWebSocketUri(string ticket)
    {
        // Any scheme other than https maps to ws.
        var scheme = _relayUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        var basePath = _relayUri.AbsolutePath.TrimEnd('/');
        return new UriBuilder(_relayUri)
        {
            Scheme = scheme,
            Path = basePath + "/api/mesh/machine",
            Query = "ticket=" + Uri.EscapeDataString(ticket)
        }.Uri;
    }

    // WebSocket framing is the transport's own; a complete text MESSAGE (reassembled across
    // EndOfMessage) is one mesh frame. Commands dispatch through the SHARED router; results
    // stream back as kind:"result" envelopes.
    private async Task ReadLoopAsync(ClientWebSocket socket, MeshConnectionContext connection, CancellationToken ct)
    {
        // Fragments of one message are appended into the MemoryStream until EndOfMessage, so one
        // mesh frame may exceed this 16 KiB buffer.
        var buffer = new byte[16384];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            message.SetLength(0);
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    CoreDiagnostics.Log("MESH", "Relay socket closed by server.");
                    return;
                }

                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            if (result.MessageType != WebSocketMessageType.Text) continue; // ignore binary frames

            // GetBuffer avoids a copy; the length bound is required because the underlying array
            // may be longer than the written data after SetLength(0).
            var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            // Awaited inline, so inbound commands run one at a time in arrival order, and a slow
            // handler delays reading the next frame.
            await HandleInboundAsync(socket, connection, text, ct).ConfigureAwait(false);
        }
    }

    private async Task HandleInboundAsync(ClientWebSocket socket, MeshConnectionContext connection, string text, CancellationToken ct)
    {
        var kind = SniffKind(text);
        if (kind != "command")
        {
            // Over the relay the host is a command/response peer: anything but a command frame
            // is DROPPED with a log line — notably any "authenticate" payload. The relay
            // approved this connection by construction; nothing inside a frame is trusted
            // (adr.md A1).
            CoreDiagnostics.Log("MESH", "Relay inbound frame kind '" + (kind ?? "?") + "' ignored.");
            return;
        }

        MeshCommandFrame? command;
        try
        {
            command = JsonSerializer.Deserialize<MeshCommandFrame>(text, JsonDefaults.ReadOptions);
        }
        catch (JsonException ex)
        {
            CoreDiagnostics.Log("MESH", "Relay command frame malformed: " + ex.Message);
            return;
        }

        if (command is null) return;
        // A missing id becomes empty so failures and the result envelope always carry a non-null
        // Id.
        command.Id ??= "";

        // SAME router, SAME dispatch table as LAN — only the transport framing differs (L2).
        var result = await _router.DispatchAsync(command, connection).ConfigureAwait(false);
        var outbound = new MeshResultFrame
        {
            V = result.V,
            Kind = result.Kind,
            Id = result.Id,
            Ok = result.Ok,
            Data = result.Data,
            Error = result.Error,
            From = _identity.MachineId,
            ProfileId = _profileId
        };

        CoreDiagnostics.Log("MESH", $"Relay command '{command.Method}' → {(outbound.Ok ? "ok" : outbound.Error?.Code)}.");
        await SendFrameAsync(socket, outbound, ct).ConfigureAwait(false);
    }

    // kind:"command" only — over the relay the host is a command/response peer and any other
    // inbound kind (notably "authenticate") is dropped, because the relay already decided the
    // connection (adr.md A1: nothing inside a frame is trusted).
    private static string? SniffKind(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                   doc.RootElement.TryGetProperty("kind", out var kind) &&
                   kind.ValueKind == JsonValueKind.String
                ? kind.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // Pure keepalive — machine.heartbeat carries no IO.
    private async Task HeartbeatLoopAsync(WebSocket socket, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(_options.HeartbeatInterval, ct).ConfigureAwait(false);
                // A socket that closed during the delay ends the loop quietly instead of raising a
                // send failure.
                if (socket.State != WebSocketState.Open) return;
                await SendFrameAsync(socket, BuildHeartbeatFrame(), ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Normal: link ended.
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH", "Relay heartbeat stopped: " + ex.GetType().Name + ".");
        }
    }

    /// <summary>
    /// Serializes as an empty JSON object ({}), so the heartbeat payload is never null.
    /// </summary>
    private static readonly object EmptyPayload = new();

    private RelayLinkEventFrame BuildDescriptorFrame() => new()
    {
        Method = "machine.describe",
        From = _identity.MachineId,
        ProfileId = _profileId,
        Payload = _identity.BuildDescriptor(_capabilities)
    };

    private RelayLinkEventFrame BuildHeartbeatFrame() => new()
    {
        Method = "machine.heartbeat",
        From = _identity.MachineId,
        ProfileId = _profileId,
        Payload = EmptyPayload
    };

    // ProfileId is the relay's routing key; From attributes the event to its machine. Both are
    // the RELAY's vocabulary — the shared MeshEventFrame stays free of them, and an already-set
    // From (future ownership forwarding) is preserved.
    private MeshEventFrame StampForRelay(MeshEventFrame frame) => new()
    {
        V = frame.V,
        Kind = frame.Kind,
        EventId = frame.EventId,
        Corr = frame.Corr,
        ProfileId = _profileId,
        Seq = frame.Seq,
        SessionId = frame.SessionId,
        Ts = frame.Ts,
        From = string.IsNullOrEmpty(frame.From) ? _identity.MachineId : frame.From,
        Method = frame.Method,
        Payload = frame.Payload
    };

    private sealed class RelayLinkEventFrame
    {
        public int V { get; set; } = 1;
        public string Kind { get; set; } = "event";
        public string EventId { get; set; } = Guid.NewGuid().ToString();
        public string Method { get; set; } = "";
        public string From { get; set; } = "";
        public string? ProfileId { get; set; }
        public string? SessionId { get; set; }
        [JsonInclude]
        public object? Payload { get; set; }
    }

    // All outbound frames serialize through one lock so descriptor/heartbeat/command-results
    // never interleave mid-wire — the same discipline as the LAN listener.
    private async Task SendFrameAsync(WebSocket socket, object frame, CancellationToken ct)
    {
        // Serialization happens outside the lock so only the wire write is serialized; the runtime
        // type is used so derived frame properties are written.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(frame, frame.GetType(), JsonDefaults.CompactOptions);
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A send after the socket left Open is silently dropped rather than thrown, so late
            // events and results after a disconnect are lost without error.
            if (socket.State == WebSocketState.Open)
            {
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            _sendLock.Release();
        }
    }

    // Backoff with jitter — a relay outage on many boxes would otherwise re-dial in lock-step and
    // thundering-herd the relay (§6.8). Each failure steps the configured ladder (capped at its
    // last step), and each wait is scaled by a jitter factor drawn around 1:
    // wait × (1 + (2·u − 1)·fraction).
    private async Task BackoffAsync(CancellationToken ct)
    {
        var ladder = _options.Backoff;
        // With an empty ladder every wait is a fixed 5 seconds; past the last step the last entry
        // repeats.
        var baseWait = ladder.Length > 0
            ? ladder[Math.Min(_attempt, ladder.Length - 1)]
            : TimeSpan.FromSeconds(5);
        _attempt++;

        var u = (_options.Jitter ?? Random.Shared.NextDouble)();
        // Example: base 10 s, fraction 0.2, u = 0.75 gives factor 1.1, so 11 s; u = 0 gives 8 s. A
        // fraction above 1 can go negative, hence the clamp below.
        var factor = 1.0 + ((u * 2.0) - 1.0) * _options.JitterFraction;
        var wait = baseWait * factor;
        if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;

        try
        {
            await Task.Delay(wait, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancelled mid-backoff — caller re-checks the token and exits.
        }
    }

    // Fires StatusChanged only on an actual transition (idempotent while a state holds). The
    // handler is expected to dispatch to the UI thread itself.
    private void SetStatus(RelayLinkStatus status)
    {
        // Handlers run synchronously on the connect loop's thread, and a throwing handler is
        // logged so it cannot kill the loop.
        if (Status == status) return;
        Status = status;
        try { StatusChanged?.Invoke(status); }
        catch (Exception ex) { CoreDiagnostics.Log("MESH", "StatusChanged handler threw: " + ex.Message); }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel comes before the abort so that, when the faulted read unwinds, the loop sees
        // cancellation and exits instead of reconnecting.
        _loopCts.Cancel();           // connect loop exits at next check / backoff boundary
        // HttpClient.CancelPendingRequests() aborts only PENDING requests — an already-ACCEPTED
        // /machine WebSocket keeps reading indefinitely. Abort it directly (mirrors
        // MeshLanListener) so the loop's blocked ReceiveAsync faults and the join below returns;
        // only then is _loopCts safe to dispose.
        try { _socket?.Abort(); } catch { }                        // abort any live relay socket, mirroring the LAN link
        if (_loopTask is not null)
        {
            // The loop must finish before the semaphores and token source are disposed, since its
            // finally releases _loopGuard.
            try { await _loopTask.ConfigureAwait(false); }         // join before disposing semaphores
            catch { }
        }
        // The loop is joined only when Start actually ran.
        _loopCts.Dispose();
        _sendLock.Dispose();
        _loopGuard.Dispose();
        if (_ownsHttp) _http.Dispose();
    }
}

// The shared per-connection command state — v3 §3.2 (adr.md A1). IsAuthenticated, SendCommandAsync,
// the auth counter and the write throttle must NEVER live as statics: two simultaneous
// connections would share (corrupt) them.
public sealed class MeshConnectionContext
{
    /// <summary>
    /// Eight hex characters from a fresh GUID; a short label, not a guaranteed-unique key.
    /// </summary>
    public string ConnectionId { get; } = Guid.NewGuid().ToString("N")[..8];
    public bool IsAuthenticated { get; set; }
    public string? ClientId { get; set; }

    // Which transport authenticated this connection — bounds what the router will enroll.
    // LAN = not yet authenticated; DirectProof = handshake hp digest (ENROLL-CEREMONY
    // E1–E4); RelayMachine = the relay never sends kind:"authenticate", so enrollment
    // cannot be reachable in that mode at all.
    public MeshAuthKind AuthKind { get; set; }

    // The profile a RelayMachine connection authenticated under, bound at the ticket mint — the
    // mint in the relay is the authenticator; the link is the machine identity (v3 §4.1 t1), so
    // there is no separate handshake: a frame whose ProfileId differs from this is rejected as a
    // cross-profile frame. Null on a LAN connection (no relay profile).
    public string? ProfileId { get; set; }

    // Authenticate-frame failure count — LAN only. Three wrong hp attempts close the
    // connection (mesh_v2_architecture.md §1; de-risking.md #9).
    public int FailedAuthAttempts { get; set; }

    // Transport seam: sends a command frame to THIS client.
    public Func<MeshCommandFrame, CancellationToken, Task>? SendCommandAsync { get; set; }
}
