/*
 * Runs an interactive CLI login as a small state machine, one session at a time. StartAsync
 * registers a session, writes a browser stub into a per-session temp directory, and starts the
 * process through the injected factory. It then waits until a consent URL appears either in the
 * process output or in the stub's url.txt. SubmitCode writes the user's code to stdin, waits for
 * the process to exit, and judges success from the exit code and stderr; on success it resolves an
 * email and runs the persist and success callbacks. Every session state change happens under
 * _gate, while killing the process and deleting the temp directory run outside the lock through
 * ReleaseProcessAndTemp, which acts once per session. A timer sweep marks overdue sessions Expired
 * and later evicts terminal ones.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Core.Services;

public sealed class NodeLoginManager : IDisposable
{
    /// <summary>
    /// The production process passes this exact string to the CLI as its arguments, which is why it
    /// is public.
    /// </summary>
    public const string LoginArgs = "auth login --claudeai";

    private const string LogCategory = "NODE_LOGIN";
    /// <summary>
    /// ResolveEmail matches this against the joined stdout and takes the first address-like token.
    /// </summary>
    private static readonly Regex EmailRegex =
        new("[A-Za-z0-9._%+\\-]+@[A-Za-z0-9.\\-]+\\.[A-Za-z]{2,}", RegexOptions.IgnoreCase);

    private readonly ILoginProcessFactory _processFactory;
    private readonly Func<string, Task>? _emailPersist;
    private readonly Func<Task>? _onLoginSucceeded;
    private readonly Func<string?>? _emailHint;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Measured from StartAsync, default 10 minutes. When DeadlineUtc passes, a pending session
    /// becomes Expired and a terminal one can be evicted by the timer sweep.
    /// </summary>
    private readonly TimeSpan _sessionTtl;
    /// <summary>
    /// How long StartAsync waits for the consent URL from either source. Default is 20 seconds.
    /// </summary>
    private readonly TimeSpan _urlTimeout;
    private readonly Timer? _sweepTimer;
    /// <summary>
    /// Guards every change to State, Error, Email and LoginUrl, and the single-pending check in
    /// StartAsync. _sessions is concurrent, so plain lookups happen outside it.
    /// </summary>
    private readonly object _gate = new();
    private readonly ConcurrentDictionary<string, LoginSession> _sessions = new();
    /// <summary>
    /// Volatile, so a Dispose on one thread is seen by ThrowIfDisposed on other threads.
    /// </summary>
    private volatile bool _disposed;

    public NodeLoginManager(
        ILoginProcessFactory processFactory,
        Func<string, Task>? emailPersist = null,
        Func<Task>? onLoginSucceeded = null,
        Func<string?>? emailHint = null,
        Func<DateTimeOffset>? clock = null,
        TimeSpan? sessionTtl = null,
        TimeSpan? urlTimeout = null,
        TimeSpan? sweepInterval = null)
    {
        _processFactory = processFactory ?? throw new ArgumentNullException(nameof(processFactory));
        _emailPersist = emailPersist;
        _onLoginSucceeded = onLoginSucceeded;
        _emailHint = emailHint;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _sessionTtl = sessionTtl ?? TimeSpan.FromMinutes(10);
        _urlTimeout = urlTimeout ?? TimeSpan.FromSeconds(20);

        var interval = sweepInterval ?? TimeSpan.FromSeconds(30);
        // Passing Timeout.InfiniteTimeSpan turns the timer off. Expiry is then only marked when
        // StartAsync or Status sweep, and terminal sessions leave the map only through Cancel,
        // Dispose or a direct SweepExpired call.
        if (interval != Timeout.InfiniteTimeSpan)
        {
            // Exceptions from the sweep are swallowed so that none surfaces on the timer thread.
            _sweepTimer = new Timer(
                _ => { try { SweepExpired(); } catch { } },
                null, interval, interval);
        }
    }

    public async Task<LoginStartResult> StartAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();

        string sessionId;
        string tempDir;
        LoginSession session;
        lock (_gate)
        {
            // Expire overdue sessions first so a stale pending login does not block a new one. For
            // example, with the default TTL a session started 11 minutes ago turns Expired here
            // and the loop below skips it.
            SweepExpiredLocked();
            foreach (var existing in _sessions.Values)
            {
                if (IsTerminal(existing.State))
                    continue;
                CoreDiagnostics.Log(LogCategory,
                    $"[NODE_LOGIN_REFUSED reason=already-pending sessionId={existing.SessionId} state={existing.State}]");
                // The refusal carries the existing session's id so the caller can poll or cancel
                // that session. Failed describes only this call; the existing session is left
                // untouched.
                return new LoginStartResult
                {
                    SessionId = existing.SessionId,
                    State = LoginState.Failed,
                    Refused = true,
                    Error = "a login is already in progress",
                };
            }

            // The "N" format gives 32 hex digits with no hyphens. The first 8 name the temp
            // directory.
            sessionId = Guid.NewGuid().ToString("N");
            tempDir = Path.Combine(Path.GetTempPath(), "quaralia-node-login-" + sessionId[..8]);

            session = new LoginSession(sessionId, tempDir);
            // The session is stored under the lock already in AwaitingUrl, so a concurrent
            // StartAsync sees it as pending before any process exists.
            session.State = LoginState.AwaitingUrl;
            session.DeadlineUtc = _clock() + _sessionTtl;

            _sessions[sessionId] = session;
        }

        CoreDiagnostics.Log(LogCategory, "[NODE_LOGIN_START sessionId=" + sessionId + "]");

        // A failure creating the directory, writing the stub or starting the process marks the
        // session Failed and releases it. The session stays in _sessions until it is swept or
        // cancelled.
        try
        {
            Directory.CreateDirectory(tempDir);
            session.UrlFile = Path.Combine(tempDir, "url.txt");
            // The stub is told about session.UrlFile, the same file WaitForUrlAsync polls as a
            // second URL source.
            var stubPath = await OAuthLoginStubWriter.WriteAsync(tempDir, session.UrlFile, ct).ConfigureAwait(false);

            var process = _processFactory.Create(stubPath);
            session.Process = process;
            // Handlers are attached before StartAsync so early output lines and a quick exit are
            // not lost.
            WireProcess(session, process);
            await process.StartAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, $"[NODE_LOGIN_START_FAILED sessionId={sessionId} reason={ex.GetType().Name}]");
            FailAndRelease(session, "failed to start login process: " + ex.Message);
            return new LoginStartResult { SessionId = sessionId, State = LoginState.Failed, Error = session.Error };
        }

        // Null means the URL timeout elapsed or the caller cancelled; both are reported as a URL
        // timeout.
        var loginUrl = await WaitForUrlAsync(session, ct).ConfigureAwait(false);
        if (loginUrl is null)
        {
            CoreDiagnostics.Log(LogCategory, "[NODE_LOGIN_URL_TIMEOUT sessionId=" + sessionId + "]");
            FailAndRelease(session, "login URL was not surfaced within the timeout");
            return new LoginStartResult { SessionId = sessionId, State = LoginState.Failed, Error = session.Error };
        }

        // Cancel, Dispose or a sweep may have ended the session during the wait. Their state is
        // returned rather than overwritten.
        lock (_gate)
        {
            if (IsTerminal(session.State))
                return new LoginStartResult { SessionId = sessionId, State = session.State, Error = session.Error };
            session.LoginUrl = loginUrl;
            session.State = LoginState.AwaitingCode;
        }
        CoreDiagnostics.Log(LogCategory,
            $"[NODE_LOGIN_URL_CAPTURED sessionId={sessionId} prefix={OAuthBrowserLauncher.ExtractUrlPrefix(loginUrl)}]");

        return new LoginStartResult { SessionId = sessionId, LoginUrl = loginUrl, State = LoginState.AwaitingCode };
    }

    /// <summary>
    /// Unknown ids report Expired; this covers ids never issued, cancelled ones and evicted ones. A
    /// session must be in AwaitingCode or AwaitingUrl with a process attached to proceed.
    /// </summary>
    public async Task<SubmitCodeResult> SubmitCode(string sessionId, string code, CancellationToken ct = default)
    {
        ThrowIfDisposed();

        if (!_sessions.TryGetValue(sessionId, out var session))
            return new SubmitCodeResult { State = LoginState.Expired, Error = "unknown or expired session" };

        ILoginProcess? process;
        lock (_gate)
        {
            // A terminal session just reports what it stored, so a repeated submit after success
            // returns Ok with the email.
            if (IsTerminal(session.State))
                return new SubmitCodeResult { State = session.State, Email = session.Email, Error = session.Error };
            process = session.Process;
        }

        if (process is null)
        {
            FailAndRelease(session, "login process is not available");
            return new SubmitCodeResult { State = LoginState.Failed, Error = session.Error };
        }

        try
        {
            // The production process writes the line and then closes stdin, so each process
            // accepts one code.
            await process.WriteStdinLineAsync(code).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, $"[NODE_LOGIN_STDIN_FAILED sessionId={sessionId} reason={ex.GetType().Name}]");
            FailAndRelease(session, "failed to submit code: " + ex.Message);
            return new SubmitCodeResult { State = LoginState.Failed, Error = session.Error };
        }

        // Waits up to 5 minutes for exit, independent of the session TTL. Caller cancellation also
        // counts as not exited and fails the session.
        var exited = await AwaitExitAsync(session, TimeSpan.FromMinutes(5), ct).ConfigureAwait(false);
        if (!exited)
        {
            CoreDiagnostics.Log(LogCategory, "[NODE_LOGIN_SUBMIT_TIMEOUT sessionId=" + sessionId + "]");
            FailAndRelease(session, "login did not complete within the timeout");
            return new SubmitCodeResult { State = LoginState.Failed, Error = session.Error };
        }

        try
        {
            // Exit can be signalled before the asynchronous output readers finish. Waiting for the
            // drain lets JoinStderr and JoinStdout see every line; a drain fault is only logged.
            await process.WaitForDrainAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, $"[NODE_LOGIN_DRAIN_FAILED sessionId={sessionId} reason={ex.GetType().Name}]");
        }

        var exitCode = process.ExitCode;
        var joinedStderr = session.JoinStderr();
        var authError = ClaudeCliService.IsAuthenticationError(joinedStderr);
        // Success needs exit code 0 and no authentication error in stderr. Exit 0 with an
        // authentication error fails with "authentication error in CLI output", while exit 1 fails
        // with "exit code 1".
        var success = exitCode == 0 && !authError;
        if (!success)
        {
            var reason = exitCode != 0
                ? $"exit code {exitCode}"
                : "authentication error in CLI output";
            CoreDiagnostics.Log(LogCategory,
                $"[NODE_LOGIN_FAILED sessionId={sessionId} exitCode={exitCode} authError={authError}]");
            FailAndRelease(session, "login failed: " + reason);
            return new SubmitCodeResult { State = LoginState.Failed, Error = session.Error };
        }

        // A match in stdout wins, and only then is the injected hint asked.
        var email = ResolveEmail(session);
        if (!string.IsNullOrEmpty(email) && _emailPersist is not null)
        {
            // The persist and success callbacks are best effort. Their exceptions are logged by
            // type name only and do not change the Ok outcome.
            try { await _emailPersist(email).ConfigureAwait(false); }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(LogCategory, $"[NODE_LOGIN_EMAIL_PERSIST_FAILED sessionId={sessionId} reason={ex.GetType().Name}]");
            }
        }

        if (_onLoginSucceeded is not null)
        {
            try { await _onLoginSucceeded().ConfigureAwait(false); }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(LogCategory, $"[NODE_LOGIN_READVERTISE_FAILED sessionId={sessionId} reason={ex.GetType().Name}]");
            }
        }

        // A cancel, dispose or sweep during the callbacks takes precedence, and its terminal state
        // is returned as it stands.
        lock (_gate)
        {
            if (IsTerminal(session.State))
                return new SubmitCodeResult { State = session.State, Email = session.Email, Error = session.Error };
            session.Email = email;
            session.State = LoginState.Ok;
        }

        // An Ok session stays in _sessions so Status can report its email until the sweep evicts
        // it after DeadlineUtc.
        ReleaseProcessAndTemp(session);
        CoreDiagnostics.Log(LogCategory,
            $"[NODE_LOGIN_OK sessionId={sessionId} emailKnown={!string.IsNullOrEmpty(email)}]");
        return new SubmitCodeResult { State = LoginState.Ok, Email = email };
    }

    /// <summary>
    /// Sweeps first so an overdue pending session reports Expired rather than still awaiting.
    /// </summary>
    public NodeLoginStatus Status(string sessionId)
    {
        ThrowIfDisposed();

        lock (_gate)
        {
            SweepExpiredLocked();
            if (!_sessions.TryGetValue(sessionId, out var session))
                return new NodeLoginStatus { State = LoginState.Expired, Error = "unknown or expired session" };

            return new NodeLoginStatus
            {
                State = session.State,
                Email = session.Email,
                Error = session.Error,
            };
        }
    }

    public bool Cancel(string sessionId)
    {
        ThrowIfDisposed();

        // An unknown id also returns true, so repeated cancels behave the same.
        if (!_sessions.TryGetValue(sessionId, out var session))
            return true;

        lock (_gate)
        {
            // A session that is already terminal keeps its state and error. A pending one becomes
            // Failed with the error "cancelled".
            session.State = IsTerminal(session.State) ? session.State : LoginState.Failed;
            if (session.Error is null && session.State == LoginState.Failed)
                session.Error = "cancelled";
        }

        ReleaseProcessAndTemp(session);
        // After removal, Status and SubmitCode report this id as Expired.
        _sessions.TryRemove(sessionId, out _);
        CoreDiagnostics.Log(LogCategory, "[NODE_LOGIN_CANCELLED sessionId=" + sessionId + "]");
        return true;
    }

    /// <summary>
    /// Both passes run under one lock and the releases happen after it. A pending session past its
    /// deadline is marked Expired by the first pass and is then terminal and past its deadline, so
    /// the second pass evicts it in the same sweep.
    /// </summary>
    internal void SweepExpired()
    {
        List<LoginSession> expired;
        List<LoginSession> evicted;
        lock (_gate)
        {
            expired = CollectExpiredLocked();
            evicted = EvictTerminalPastDeadlineLocked();
        }

        foreach (var s in evicted)
            ReleaseProcessAndTemp(s);

        foreach (var s in expired)
            CoreDiagnostics.Log(LogCategory, "[NODE_LOGIN_EXPIRED sessionId=" + s.SessionId + "]");
    }

    /// <summary>
    /// Caller holds _gate. Kills the processes of newly expired sessions but leaves directory
    /// deletion and removal from the map to a later eviction.
    /// </summary>
    private void SweepExpiredLocked()
    {
        var expired = CollectExpiredLocked();
        foreach (var session in expired)
        {
            try { session.Process?.Kill(); }
            catch { }
        }
    }

    // Evict terminal sessions whose DeadlineUtc has passed.
    // Caller MUST hold _gate. Returns the evicted sessions so the caller can
    // release their process/temp-dir OUTSIDE the lock.
    private List<LoginSession> EvictTerminalPastDeadlineLocked()
    {
        var now = _clock();
        var evicted = new List<LoginSession>();
        // ConcurrentDictionary.Values returns a snapshot, so removing entries inside this loop
        // does not disturb the enumeration.
        foreach (var session in _sessions.Values)
        {
            if (!IsTerminal(session.State) || now < session.DeadlineUtc)
                continue;
            _sessions.TryRemove(session.SessionId, out _);
            evicted.Add(session);
        }
        return evicted;
    }

    /// <summary>
    /// Caller holds _gate. Only non-terminal sessions change; a terminal session keeps its state
    /// and error. Because the test is now &lt; DeadlineUtc, a session whose deadline equals now
    /// expires.
    /// </summary>
    private List<LoginSession> CollectExpiredLocked()
    {
        var now = _clock();
        var expired = new List<LoginSession>();
        foreach (var session in _sessions.Values)
        {
            if (IsTerminal(session.State) || now < session.DeadlineUtc)
                continue;
            session.State = LoginState.Expired;
            session.Error = "session expired";
            expired.Add(session);
        }
        return expired;
    }

    private void WireProcess(LoginSession session, ILoginProcess process)
    {
        // Both streams are recorded and scanned, because the URL may be printed on either one.
        process.StdoutLine += line =>
        {
            session.AddStdout(line);
            TryCaptureUrlFromLine(session, line);
        };
        process.StderrLine += line =>
        {
            session.AddStderr(line);
            TryCaptureUrlFromLine(session, line);
        };
        // AwaitExitAsync waits on this signal; TrySetResult tolerates the event being raised more
        // than once.
        process.Exited += () => session.ExitSignal.TrySetResult();
    }

    /// <summary>
    /// Scans a single CLI line for the OAuth consent URL and, when found,
    /// completes the session's <c>UrlSignal</c>. Applied to both stdout and
    /// stderr lines; only the first accepted URL wins.
    /// </summary>
    private static void TryCaptureUrlFromLine(LoginSession session, string line)
    {
        if (session.UrlSignal.Task.IsCompleted)
            return; // only the first match is accepted

        var m = OAuthBrowserLauncher.OAuthUrlRegex.Match(line);
        if (!m.Success)
            return;

        // A regex match that fails IsLikelyOAuthUrl after sanitizing is dropped, and later lines
        // can still supply the URL.
        var url = OAuthBrowserLauncher.SanitizeBatEchoedUrl(m.Value);
        if (OAuthBrowserLauncher.IsLikelyOAuthUrl(url))
            session.UrlSignal.TrySetResult(url);
    }

    private async Task<string?> WaitForUrlAsync(LoginSession session, CancellationToken ct)
    {
        // The linked token fires on either caller cancellation or _urlTimeout.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(_urlTimeout);
        var token = timeoutCts.Token;

        // Poll the browser stub's url.txt as a second, independent source.
        // The first URL from either the process output or the file wins.
        var fileWatch = Task.Run(async () =>
        {
            string? lastRejected = null;
            // The loop ends when either source completes UrlSignal, on timeout, or on
            // cancellation. The file is re-read every 150 ms.
            while (!token.IsCancellationRequested && !session.UrlSignal.Task.IsCompleted)
            {
                try
                {
                    if (session.UrlFile is not null && File.Exists(session.UrlFile))
                    {
                        // The file text is trimmed and then sanitized, the same cleanup applied to
                        // output lines.
                        var candidate = OAuthBrowserLauncher.SanitizeBatEchoedUrl((await File.ReadAllTextAsync(session.UrlFile, token).ConfigureAwait(false)).Trim());
                        if (!string.IsNullOrEmpty(candidate) && OAuthBrowserLauncher.IsLikelyOAuthUrl(candidate))
                        {
                            session.UrlSignal.TrySetResult(candidate);
                            break;
                        }
                        // Content was seen but rejected: keep polling and log
                        // each distinct rejection once.
                        if (!string.IsNullOrEmpty(candidate) && candidate != lastRejected)
                        {
                            lastRejected = candidate;
                            CoreDiagnostics.Log(LogCategory,
                                $"[NODE_LOGIN_ENV_URL_REJECTED sessionId={session.SessionId} prefix={OAuthBrowserLauncher.ExtractUrlPrefix(candidate)}]");
                        }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch { /* transient file-lock / read race - keep polling */ }
                try { await Task.Delay(150, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }, token);

        try
        {
            // Returns whichever source completed UrlSignal first. The timeout surfaces as
            // OperationCanceledException and becomes null.
            return await session.UrlSignal.Task.WaitAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        finally
        {
            // The watcher must finish before the using block disposes timeoutCts. It stops on its
            // next check, because either the token fired or the signal completed.
            try { await fileWatch.ConfigureAwait(false); } catch { /* watcher self-stops */ }
        }
    }

    /// <summary>
    /// Returns true at once for a process that already exited. Otherwise it waits on ExitSignal;
    /// both timeout and cancellation give false.
    /// </summary>
    private static async Task<bool> AwaitExitAsync(LoginSession session, TimeSpan timeout, CancellationToken ct)
    {
        if (session.Process?.HasExited ?? false)
            return true;
        try
        {
            await session.ExitSignal.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// A throwing hint yields null, so a successful login can end with no email.
    /// </summary>
    private string? ResolveEmail(LoginSession session)
    {
        var captured = session.JoinStdout();
        var match = EmailRegex.Match(captured);
        if (match.Success)
            return match.Value;

        try
        {
            return _emailHint?.Invoke();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The first terminal state wins: an existing Failed, Expired or Ok keeps its error, yet the
    /// release still runs. Callers return session.Error, so if the sweep expired the session during
    /// StartAsync, the result is Failed with "session expired".
    /// </summary>
    private void FailAndRelease(LoginSession session, string error)
    {
        lock (_gate)
        {
            if (!IsTerminal(session.State))
            {
                session.State = LoginState.Failed;
                session.Error = error;
            }
        }
        ReleaseProcessAndTemp(session);
    }

    /// <summary>
    /// TryBeginRelease makes this body run once per session across the failure, Cancel, sweep,
    /// success and Dispose paths. Kill and Dispose faults are ignored.
    /// </summary>
    private static void ReleaseProcessAndTemp(LoginSession session)
    {
        if (!session.TryBeginRelease())
            return;

        var process = session.Process;
        if (process is not null)
        {
            try
            {
                process.Kill();
            }
            catch
            {
            }

            try
            {
                process.Dispose();
            }
            catch
            {
            }
        }

        try
        {
            // Deletes only a directory under the system temp path, compared ignoring case.
            if (Directory.Exists(session.TempDir) && session.TempDir.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase))
            {
                Directory.Delete(session.TempDir, recursive: true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Any state not listed throws, so a new LoginState value has to be classified here.
    /// </summary>
    internal static bool IsTerminal(LoginState state) => state switch
    {
        LoginState.AwaitingUrl => false,
        LoginState.AwaitingCode => false,
        LoginState.Ok => true,
        LoginState.Failed => true,
        LoginState.Expired => true,
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, "unhandled LoginState"),
    };

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(NodeLoginManager));
    }

    /// <summary>
    /// A second call returns immediately. Each pending session is marked Failed, then every session
    /// is released and the map cleared; afterwards the public methods throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        try
        {
            _sweepTimer?.Dispose();
        }
        catch
        {
        }

        foreach (var session in _sessions.Values)
        {
            lock (_gate)
            {
                if (!IsTerminal(session.State))
                {
                    session.State = LoginState.Failed;
                    // ??= keeps an error set earlier.
                    session.Error ??= "manager disposed";
                }
            }
            ReleaseProcessAndTemp(session);
        }

        _sessions.Clear();
    }

    /// <summary>
    /// Per-login record. State, Error, Email and LoginUrl are written only under the manager's
    /// _gate. The output lists have their own lock because process events arrive on other threads.
    /// </summary>
    private sealed class LoginSession
    {
        private int _released;
        private readonly object _linesLock = new();
        private readonly List<string> _stdout = new();
        private readonly List<string> _stderr = new();

        /// <summary>
        /// RunContinuationsAsynchronously stops awaiting code from running inline on the process
        /// output thread that completes the signal.
        /// </summary>
        public readonly TaskCompletionSource<string> UrlSignal =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public readonly TaskCompletionSource ExitSignal =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public LoginSession(string sessionId, string tempDir)
        {
            SessionId = sessionId;
            TempDir = tempDir;
        }

        public string SessionId { get; }

        public string TempDir { get; }

        public string? UrlFile { get; set; }

        public ILoginProcess? Process { get; set; }

        public LoginState State { get; set; }

        public string? LoginUrl { get; set; }

        public string? Email { get; set; }

        public string? Error { get; set; }

        public DateTimeOffset DeadlineUtc { get; set; }

        public void AddStdout(string line)
        {
            lock (_linesLock) _stdout.Add(line);
        }

        public void AddStderr(string line)
        {
            lock (_linesLock) _stderr.Add(line);
        }

        public string JoinStdout()
        {
            lock (_linesLock) return string.Join("\n", _stdout);
        }

        public string JoinStderr()
        {
            lock (_linesLock) return string.Join("\n", _stderr);
        }

        /// <summary>
        /// Only the first caller sees 0 and gets true; every later caller gets false.
        /// </summary>
        public bool TryBeginRelease() => Interlocked.Exchange(ref _released, 1) == 0;
    }
}
