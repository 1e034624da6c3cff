/*
 * Keeps one shared loopback client to the headless host, forwards its events, and rebuilds the
 * connection when it drops. StartAsync makes a single first attempt with no retry; a later
 * disconnect of the installed client starts ReconnectLoopAsync on a background task, which retries
 * with capped exponential backoff. Only one loop runs at a time: a disconnect during a loop sets a
 * rearm flag, and the loop runs again when it ends. DisposeAsync sets _shutdown, cancels pending
 * waits and disposes the current client. Every path that installs a client checks _shutdown under
 * the same lock, so a disposed supervisor never adopts one.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Services;

public sealed class HeadlessControlPlaneSupervisor : ISharedHeadlessConnection, IAsyncDisposable
{
    private readonly HeadlessLifecycleManager _lifecycle;
    private readonly Action<string> _onGiveUp;
    private readonly Func<HeadlessControlPlaneClient> _clientFactory;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Connect tries per reconnect loop, counting the first; with the public defaults that is 8
    /// attempts with at most 7 waits between them.
    /// </summary>
    private readonly int _maxAttempts;
    private readonly TimeSpan _baseBackoff;
    private readonly TimeSpan _maxBackoff;

    /// <summary>
    /// Guards _current and the three flags; events are raised and clients disposed outside it.
    /// </summary>
    private readonly object _lock = new();
    private HeadlessControlPlaneClient? _current;
    private bool _shutdown;
    /// <summary>
    /// True while a loop owns recovery; _rearmRequested records a disconnect that arrived in that
    /// time so the loop runs once more on exit.
    /// </summary>
    private bool _reconnecting;
    private bool _rearmRequested;
    private readonly CancellationTokenSource _disposeCts = new();

    public event Action<HeadlessEventFrame>? OnEvent;
    public event Action<Exception?>? OnDisconnected;
    public event Action? OnReconnected;
    public event Action? OnGaveUp;

    public HeadlessControlPlaneSupervisor(HeadlessLifecycleManager lifecycle, Action<string> onGiveUp)
        : this(
            lifecycle,
            onGiveUp,
            clientFactory: () => new HeadlessControlPlaneClient(),
            delay: (d, ct) => Task.Delay(d, ct),
            maxAttempts: 8,
            baseBackoff: TimeSpan.FromSeconds(1),
            maxBackoff: TimeSpan.FromSeconds(30))
    {
    }

    /// <summary>
    /// Lets the client factory, the delay function and the retry limits be replaced, for example by
    /// a delay that completes at once.
    /// </summary>
    internal HeadlessControlPlaneSupervisor(
        HeadlessLifecycleManager lifecycle,
        Action<string> onGiveUp,
        Func<HeadlessControlPlaneClient> clientFactory,
        Func<TimeSpan, CancellationToken, Task> delay,
        int maxAttempts,
        TimeSpan baseBackoff,
        TimeSpan maxBackoff)
    {
        _lifecycle = lifecycle;
        _onGiveUp = onGiveUp;
        _clientFactory = clientFactory;
        _delay = delay;
        _maxAttempts = maxAttempts;
        _baseBackoff = baseBackoff;
        _maxBackoff = maxBackoff;
    }

    public bool IsConnected
    {
        get
        {
            lock (_lock) return _current?.IsConnected == true;
        }
    }

    /// <summary>
    /// Reads the current client under the lock and sends outside it. While disconnected or
    /// reconnecting _current is null, so callers get InvalidOperationException instead of a queued
    /// command.
    /// </summary>
    public Task<JsonElement> SendCommandAsync(string method, JsonElement? @params, CancellationToken ct)
    {
        HeadlessControlPlaneClient? c;
        lock (_lock) c = _current;
        if (c == null)
            throw new InvalidOperationException("headless connection lost");
        return c.SendCommandAsync(method, @params, ct);
    }

    /// <summary>
    /// Exceptions from EnsureRunningAsync or from connecting are treated as Failed; any failure
    /// calls onGiveUp and returns false without retrying.
    /// </summary>
    public async Task<bool> StartAsync()
    {
        var ct = _disposeCts.Token;

        EnsureOutcome ensure;
        try { ensure = await _lifecycle.EnsureRunningAsync(ct).ConfigureAwait(false); }
        catch { ensure = EnsureOutcome.Failed; }

        if (ensure == EnsureOutcome.Failed)
        {
            DiagnosticLogger.Log("HEADLESS_SUPERVISOR", "Initial EnsureRunningAsync returned Failed — staying in-process.");
            _onGiveUp("The headless host did not become available.");
            return false;
        }

        var client = _clientFactory();
        ConnectOutcome outcome;
        try { outcome = await client.ConnectAndAuthenticateAsync(ct).ConfigureAwait(false); }
        catch { outcome = ConnectOutcome.Failed; }

        if (outcome != ConnectOutcome.Success)
        {
            await DisposeQuietlyAsync(client).ConfigureAwait(false);
            DiagnosticLogger.Log("HEADLESS_SUPERVISOR", $"Initial connect returned {outcome} — staying in-process.");
            _onGiveUp($"Could not connect to the headless host ({outcome}).");
            return false;
        }

        // DisposeAsync may run while connecting. Testing _shutdown under the lock that installs
        // the client means the orphaned client is disposed here instead.
        bool disposedRace;
        lock (_lock)
        {
            disposedRace = _shutdown;
            if (!disposedRace)
            {
                _current = client;
                Subscribe(client);
            }
        }

        if (disposedRace)
        {
            await DisposeQuietlyAsync(client).ConfigureAwait(false);
            return false;
        }

        DiagnosticLogger.Log("HEADLESS_SUPERVISOR", "Connected — new chat sessions route over loopback.");
        return true;
    }

    private void OnCurrentDisconnected(Exception? ex)
    {
        // Listeners hear OnDisconnected even after shutdown, because the event is raised before
        // the _shutdown check.
        RaiseDisconnected(ex);

        HeadlessControlPlaneClient? dying;
        bool startReconnect;
        lock (_lock)
        {
            if (_shutdown) return;
            dying = _current;
            _current = null;
            // A second disconnect during a loop only asks for a rerun. For example, a freshly
            // installed client that drops before the loop's finally has run.
            if (_reconnecting)
            {
                _rearmRequested = true;
                startReconnect = false;
            }
            else
            {
                _reconnecting = true;
                startReconnect = true;
            }
        }

        if (dying != null)
        {
            Unsubscribe(dying);
            // Not awaited; DisposeQuietlyAsync swallows any disposal error.
            _ = DisposeQuietlyAsync(dying);
        }
        if (startReconnect)
            _ = Task.Run(ReconnectLoopAsync);
    }

    private async Task ReconnectLoopAsync()
    {
        try
        {
            var ct = _disposeCts.Token;
            // Each attempt ensures the host is running, tries one connect, then waits. A Failed
            // ensure skips the connect but still uses up the attempt and its backoff.
            for (int attempt = 0; attempt < _maxAttempts; attempt++)
            {
                lock (_lock) { if (_shutdown) return; }
                if (ct.IsCancellationRequested) return;

                EnsureOutcome ensure;
                try { ensure = await _lifecycle.EnsureRunningAsync(ct).ConfigureAwait(false); }
                catch { ensure = EnsureOutcome.Failed; }

                if (ensure != EnsureOutcome.Failed)
                {
                    var client = _clientFactory();
                    ConnectOutcome outcome;
                    try { outcome = await client.ConnectAndAuthenticateAsync(ct).ConfigureAwait(false); }
                    catch { outcome = ConnectOutcome.Failed; }

                    if (outcome == ConnectOutcome.Success)
                    {
                        bool accepted;
                        lock (_lock)
                        {
                            accepted = !_shutdown;
                            if (accepted)
                            {
                                _current = client;
                                Subscribe(client);
                            }
                        }

                        if (!accepted)
                        {
                            await DisposeQuietlyAsync(client).ConfigureAwait(false);
                            return;
                        }

                        DiagnosticLogger.Log("HEADLESS_SUPERVISOR", "Reconnected — the shared connection is live again.");
                        RaiseReconnected();
                        return;
                    }

                    await DisposeQuietlyAsync(client).ConfigureAwait(false);

                    // AuthFailed ends the loop at once without using the remaining attempts; other
                    // connect failures fall through to the backoff.
                    if (outcome == ConnectOutcome.AuthFailed)
                    {
                        if (!IsShutdown())
                        {
                            DiagnosticLogger.Log("HEADLESS_SUPERVISOR", "Reconnect hit AuthFailed (hard) — giving up.");
                            _onGiveUp("The headless host rejected the pairing token.");
                            RaiseGaveUp();
                        }
                        return;
                    }
                }

                // No wait follows the last attempt, so the give-up comes right after the final
                // failure.
                if (attempt < _maxAttempts - 1)
                {
                    // DisposeAsync cancels the token, the delay throws, and the loop ends without
                    // a give-up notice.
                    try { await _delay(ComputeBackoff(attempt), ct).ConfigureAwait(false); }
                    catch { return; }
                }
            }

            if (!IsShutdown())
            {
                DiagnosticLogger.Log("HEADLESS_SUPERVISOR", $"Reconnect gave up after {_maxAttempts} attempts — staying in-process.");
                _onGiveUp("The headless host did not come back after repeated attempts.");
                RaiseGaveUp();
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("HEADLESS_SUPERVISOR", "Reconnect loop error (swallowed): " + ex.Message);
        }
        finally
        {
            // With a rearm pending, a fresh loop takes over and _reconnecting stays true, so no
            // second loop can start in between. Otherwise the flag is cleared. A rearmed loop
            // starts again at attempt 0, even after a give-up.
            bool rearm;
            lock (_lock)
            {
                if (_rearmRequested && !_shutdown)
                {
                    _rearmRequested = false;
                    rearm = true;
                }
                else
                {
                    _reconnecting = false;
                    rearm = false;
                }
            }
            if (rearm)
                _ = Task.Run(ReconnectLoopAsync);
        }
    }

    /// <summary>
    /// Doubles from the base up to the cap. With the defaults, attempt 0 waits 1s, attempt 1 waits
    /// 2s and attempt 4 waits 16s. Attempt 5 would be 32s and is capped to 30s.
    /// </summary>
    private TimeSpan ComputeBackoff(int attempt)
    {
        var ms = _baseBackoff.TotalMilliseconds * Math.Pow(2, attempt);
        return TimeSpan.FromMilliseconds(Math.Min(ms, _maxBackoff.TotalMilliseconds));
    }

    private bool IsShutdown()
    {
        lock (_lock) return _shutdown;
    }

    private void Subscribe(HeadlessControlPlaneClient c)
    {
        c.OnEvent += RaiseEvent;
        c.OnDisconnected += OnCurrentDisconnected;
    }

    private void Unsubscribe(HeadlessControlPlaneClient c)
    {
        c.OnEvent -= RaiseEvent;
        c.OnDisconnected -= OnCurrentDisconnected;
    }

    /// <summary>
    /// Each Raise helper swallows listener exceptions, so a throwing subscriber cannot break the
    /// client callback or the reconnect loop.
    /// </summary>
    private void RaiseEvent(HeadlessEventFrame frame)
    {
        try { OnEvent?.Invoke(frame); } catch { }
    }

    private void RaiseDisconnected(Exception? ex)
    {
        try { OnDisconnected?.Invoke(ex); } catch { }
    }

    private void RaiseReconnected()
    {
        try { OnReconnected?.Invoke(); } catch { }
    }

    private void RaiseGaveUp()
    {
        try { OnGaveUp?.Invoke(); } catch { }
    }

    private static async Task DisposeQuietlyAsync(HeadlessControlPlaneClient client)
    {
        try { await client.DisposeAsync().ConfigureAwait(false); }
        catch { }
    }

    /// <summary>
    /// A second call returns at once. _shutdown is set before cancelling, so any install check
    /// after this point rejects the new client. The client is unsubscribed first, so a disconnect
    /// raised while it is disposed does not reach OnCurrentDisconnected.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        HeadlessControlPlaneClient? c;
        lock (_lock)
        {
            if (_shutdown) return;
            _shutdown = true;
            c = _current;
            _current = null;
        }

        try { _disposeCts.Cancel(); } catch { }

        if (c != null)
        {
            Unsubscribe(c);
            await DisposeQuietlyAsync(c).ConfigureAwait(false);
        }
    }
}
