using QuaraLia.Core.Services;

namespace QuaraLia.ViewModels
{
    /// <summary>
    /// Encapsulates all per-review lifecycle state. One review = one ActiveReview instance.
    /// Implements IDisposable for guaranteed cleanup on every exit path.
    /// </summary>
    internal class ActiveReview : IDisposable
    {
        /// <summary>
        /// Int rather than bool so Interlocked.CompareExchange can flip it exactly once. Dispose
        /// and Detach share this flag, so whichever runs first does the cleanup and the other
        /// becomes a no-op.
        /// </summary>
        private int _disposed;

        // Identity
        public int Id { get; init; }
        public int TaskStartIndex { get; init; }

        // Chat isolation: snapshot of changed files for this review cycle
        public List<string> ChangedFilesSnapshot { get; init; } = new();

        // Per-review CLI services
        public ReviewService? ReviewService { get; set; }
        public string? ReviewDirectory { get; set; }

        // Review cycle tracking
        public int CompletedReviewerRuns { get; set; }
        public bool IsAutoReviewPending { get; set; }
        public bool ReviewCycleCompleted { get; set; }
        public bool IsReviewFixInProgress { get; set; }
        // Cancellation: set to true by StopActiveReview / ClearChat. Any continuation
        // that observes this flag must suppress log entries, CCI messages, and chat
        // output — these continuations belong to a dead session and must not leak
        // into the next one.
        public bool IsCancelled { get; set; }
        public MessageViewModel? CurrentReviewerMessage { get; set; }
        public string? LastReviewCriticalSnippet { get; set; }
        public string? LastReviewFindings { get; set; }
        public bool ReviewPausedMessageShown { get; set; }
        public bool IsLastFixFinal { get; set; }

        // Backpressure gate state
        public bool SoftStopArmed { get; set; }

        // User-initiated pause state (independent of gate pause)
        // Pauses the review loop at the next checkpoint and keeps it paused after gate drain
        public bool IsUserPaused { get; set; }

        // Per-review iteration limit override (null = use config default)
        // Used for graceful escape when researcher can't converge across premium sessions
        public int? MaxRoundsOverride { get; set; }

        // Escape state machine for ReviewLimitReprompt.
        public ReviewLimitEscapeState EscapeState { get; set; } = ReviewLimitEscapeState.Fresh;

        // Pending synthetic fix prompt for the ReviewLimitReprompt "Force final" path.
        public string? PendingForceFinalSynthFixPrompt { get; set; }

        // Gate-specific pause state (independent of user pause)
        // Cleared when gate drains; preserved through user pause/resume
        public bool IsGatePaused { get; set; }
        public string? GatePauseReason { get; set; }

        // Gate diagnostic dedup — identity-based, immune to bounded log rotation
        public string? LastPauseNoticeShown { get; set; }
        public string? LastGateHoldTraceLogged { get; set; }
        public string? LastGateReparkTraceLogged { get; set; }
        public string? LastGateNoReplayTraceLogged { get; set; }

        // ReviewLimitReprompt dedup key for the current escape episode.
        public string? LastForcedEscapeEpisodeKey { get; set; }

        // ESCAPE_TRACE dedup key for the last logged escape trace row.
        public string? LastEscapeTraceLogged { get; set; }

        // Gate-deferred action (enqueued while gate was closed, executed on release)
        public ReviewGatePendingAction GatePendingAction { get; set; } = ReviewGatePendingAction.None;
        public string? PendingFixPrompt { get; set; }
        public bool PendingFixIsFinal { get; set; }

        // Per-round CLI retry guards
        public bool HasRetriedReviewError { get; set; }
        public bool HasRetriedFixError { get; set; }
        /// <summary>
        /// Read and written through Volatile/Interlocked so Detach and Dispose can atomically take
        /// the current source and leave null, even while another thread assigns a new one.
        /// </summary>
        private CancellationTokenSource? _reviewRetryCts;
        public CancellationTokenSource? ReviewRetryCts
        {
            get => Volatile.Read(ref _reviewRetryCts);
            set => Interlocked.Exchange(ref _reviewRetryCts, value);
        }
        private CancellationTokenSource? _fixRetryCts;
        public CancellationTokenSource? FixRetryCts
        {
            get => Volatile.Read(ref _fixRetryCts);
            set => Interlocked.Exchange(ref _fixRetryCts, value);
        }

        // Loop health: tracks Edit/Write tool uses per review cycle.
        private int _fileWriteToolUseCount;
        public int FileWriteToolUseCount => Volatile.Read(ref _fileWriteToolUseCount);
        /// <summary>
        /// Interlocked so that increments from callbacks on different threads are never lost.
        /// </summary>
        public void IncrementFileWriteCount() => Interlocked.Increment(ref _fileWriteToolUseCount);

        // Loop health: activity bar ID for review loop indicator
        public Guid? BackgroundActivityId { get; set; }
        public string StatusText { get; set; } = "";

        // Dedicated thumbnail for the Reviewer SCS (created on first reviewer round)
        public SubChatItemViewModel? SubChatItem { get; set; }

        // Fix runs as a sub-chat session (SCS) — replaces legacy FixService
        public QuaraLia.Services.SubChatSession? FixSession { get; set; }
        public Action? FixCleanup { get; set; }

        // Deferred release handles for the reviewer and fix sessions.
        public Task? PendingReviewerReleaseTask { get; set; }
        public Task? PendingFixReleaseTask { get; set; }

        // Escalation response handler (auto-sends to this specific reviewer/fix session)
        public Action<string>? EscalationResponseHandler { get; set; }

        // Inactivity watchdog (per-review, not per-ChatViewModel)
        public QuaraLia.Core.Services.ReviewInactivityWatchdog? Watchdog { get; set; }

        // Poll timer for this review's file watcher
        public System.Windows.Threading.DispatcherTimer? PollTimer { get; set; }

        /// <summary>
        /// True after either Dispose or Detach; the two are not told apart.
        /// </summary>
        public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

        /// <summary>
        /// Stop the poll timer and release the inactivity watchdog. Safe to call multiple times.
        /// </summary>
        public void StopTimers()
        {
            // Repeat calls are harmless: stopping a stopped timer and nulling a null watchdog
            // change nothing.
            PollTimer?.Stop();
            Watchdog = null;
        }

        // M-1: Dispatcher availability check for Dispose()/Detach()
        private static void DispatchOnUI(System.Windows.Application? app, Action action)
        {
            // On the UI thread the action runs inline, so cleanup has finished before
            // Dispose/Detach returns. Exceptions are logged and never rethrown, so a failing
            // cleanup cannot escape Dispose.
            if (app?.Dispatcher?.CheckAccess() == true)
            {
                // Already on UI thread: execute synchronously
                try { action(); }
                catch (Exception ex) { QuaraLia.Services.DiagnosticLogger.Log("DISPOSE", $"DispatchOnUI action failed: {ex.Message}"); }
                return;
            }

            var dispatcher = app?.Dispatcher;
            // Off the UI thread the action is queued rather than invoked synchronously, so the
            // caller never blocks on the UI. Once shutdown has started the action is dropped and
            // only logged.
            if (dispatcher != null && !dispatcher.HasShutdownStarted)
            {
                app!.Dispatcher.InvokeAsync(() =>
                {
                    try { action(); }
                    catch (Exception ex) { QuaraLia.Services.DiagnosticLogger.Log("DISPOSE", $"DispatchOnUI action failed: {ex.Message}"); }
                });
            }
            else
            {
                QuaraLia.Services.DiagnosticLogger.Log("DISPOSE", "DispatchOnUI: dispatcher unavailable, cleanup action skipped");
            }
        }

        /// <summary>
        /// Completely remove fix event subscriptions from the long-lived SubChatSession
        /// (e.g., HealthMonitorSession). Must be called before Dispose() when FixSession
        /// is NOT being disposed, otherwise ghost handlers leak onto the next fix round.
        /// </summary>
        public void CleanupFixSubscriptions()
        {
            FixCleanup?.Invoke();
            // Cleared after invoking so a second call, such as Dispose after an explicit cleanup,
            // does not unsubscribe twice.
            FixCleanup = null;
        }

        /// <summary>
        /// Detach UI handles from this review without stopping CLI processes.
        /// Unlike Dispose(), CLI services remain running so the review can
        /// finish in the background.
        /// </summary>
        public void Detach()
        {
            // Winning this exchange also blocks any later Dispose. After Detach, this instance can
            // never stop the CLI processes; only the 30-minute safety net can.
            if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0)
            {
                return; // Already disposed or detached — no-op
            }

            // Cancel timeout CTS (prevent leak) but don't call services.Stop()
            var rCts = Interlocked.Exchange(ref _reviewRetryCts, null);
            rCts?.Cancel();
            rCts?.Dispose();
            var fCts = Interlocked.Exchange(ref _fixRetryCts, null);
            fCts?.Cancel();
            fCts?.Dispose();

            // Unsubscribe fix event handlers (can't dispose shared _healthMonitor)
            CleanupFixSubscriptions();
            ReviewService?.DetachEvents();

            // Unsubscribe escalation handler
            if (EscalationResponseHandler != null && SubChatItem != null)
            {
                SubChatItem.EscalationResponseRequested -= EscalationResponseHandler;
            }
            EscalationResponseHandler = null;

            // DO NOT call services.Stop() / sessions.Dispose() — CLI processes continue.
            //
            // Orphan-kill race protection: capture PIDs + start times now, because the
            // service references are nulled below and the os CLI process may exit within
            // the next second. WaitForDetachedProcessesAsync KeepAlives the captured
            // services for safety; the captured (pid, startTime) tuples are what actually
            // gate the kill-after-30min path via GetProcessStartTime comparison.
            var reviewService = ReviewService;
            var fixSession = FixSession;
            int? capturedReviewPid = reviewService?.CliProcessId;
            int? capturedFixPid = fixSession?.CliProcessId;
            // Null when there is no PID or the process has already exited.
            var capturedReviewStart = GetProcessStartTime(capturedReviewPid);
            var capturedFixStart = GetProcessStartTime(capturedFixPid);

            if (capturedReviewPid.HasValue || capturedFixPid.HasValue)
            {
                QuaraLia.Services.DiagnosticLogger.Log("REVIEW_DETACH",
                    $"Detached CLI PIDs — review: {capturedReviewPid?.ToString() ?? "none"}, fix: {capturedFixPid?.ToString() ?? "none"}");
                // Not awaited: Detach returns at once while this wait runs for up to 30 minutes.
                _ = WaitForDetachedProcessesAsync(reviewService, fixSession,
                    capturedReviewPid, capturedReviewStart,
                    capturedFixPid, capturedFixStart);
            }

            // Cancel any pending escalation timeout on the fix session.
            fixSession?.CancelEscalationTimeout();
            ReviewService = null;
            FixSession = null;

            // Flag resets, timers and the streaming message belong to the UI thread. If the
            // dispatcher is already shutting down, this whole block is skipped.
            DispatchOnUI(System.Windows.Application.Current, () =>
            {
                IsReviewFixInProgress = false;
                ReviewPausedMessageShown = false;
                try { StopTimers(); } catch (Exception ex) { QuaraLia.Services.DiagnosticLogger.Log("REVIEW_DETACH", $"StopTimers failed: {ex.Message}"); }
                // Clear reviewer SCS escalation card so the stale card doesn't persist after detach.
                SubChatItem?.ClearEscalation();

                // Clear ActiveReview's UI references (non-owning, just references).
                // The message is aborted (streaming stopped) rather than removed from chat.
                var reviewerMessage = CurrentReviewerMessage;
                CurrentReviewerMessage = null;
                // The message stays in the chat; it only stops showing as streaming.
                if (reviewerMessage != null)
                    reviewerMessage.IsStreaming = false;
            });

            QuaraLia.Services.DiagnosticLogger.Log("REVIEW_DETACH", $"Review #{Id} detached — CLI processes continue independently");
        }

        public void Dispose()
        {
            if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0)
            {
                return; // Already disposed or detached — no-op
            }

            // Cancel timeout CTS first (prevent leak)
            var rCts2 = Interlocked.Exchange(ref _reviewRetryCts, null);
            rCts2?.Cancel();
            rCts2?.Dispose();
            var fCts2 = Interlocked.Exchange(ref _fixRetryCts, null);
            fCts2?.Cancel();
            fCts2?.Dispose();

            var reviewService = ReviewService;
            var fixSession = FixSession;

            // Stop and detach on the caller thread
            reviewService?.Stop();
            reviewService?.DetachEvents();

            // Unsubscribe fix event handlers
            CleanupFixSubscriptions();

            // Unsubscribe escalation handler (both reviewer and fix sessions share the same ActiveReview lifecycle)
            if (EscalationResponseHandler != null && SubChatItem != null)
            {
                SubChatItem.EscalationResponseRequested -= EscalationResponseHandler;
            }
            EscalationResponseHandler = null;

            // Kill fix session process.
            fixSession?.Dispose();

            ReviewService = null;
            FixSession = null;

            // M-1: Guard dispatcher presence — during ChatViewModel.Dispose at app shutdown
            // the dispatcher may already be gone.
            DispatchOnUI(System.Windows.Application.Current, () =>
            {
                // Stop timers + watchdog on the owning thread
                // so a subsequent Ctrl+F5 doesn't see zombie timers still firing.
                IsReviewFixInProgress = false;
                ReviewPausedMessageShown = false;
                try { StopTimers(); } catch (Exception ex) { QuaraLia.Services.DiagnosticLogger.Log("REVIEW_DISPOSE", $"StopTimers failed: {ex.Message}"); }
                // Clear reviewer SCS escalation card so the stale card doesn't persist after dispose.
                SubChatItem?.ClearEscalation();

                // Clear ActiveReview's UI references (non-owning, just references).
                var reviewerMessage = CurrentReviewerMessage;
                CurrentReviewerMessage = null;
                if (reviewerMessage != null)
                    reviewerMessage.IsStreaming = false;
            });
        }

        /// <summary>
        /// Background task: awaits natural exit of detached CLI processes.
        /// If processes still running after 30 minutes, kills them as a safety net.
        ///
        /// Orphan-kill race protection: If a CLI legitimately finishes and OS recycles
        /// its PID for an unrelated `claude` process, the 30-min timeout path would
        /// otherwise kill the wrong process. The captured StartTime (snapshot taken at
        /// Detach time) is compared against the current process's StartTime before kill;
        /// mismatch means the PID has been reused, so we skip it.
        /// </summary>
        private static async Task WaitForDetachedProcessesAsync(
            ReviewService? rs, QuaraLia.Services.SubChatSession? fs,
            int? reviewPid, DateTime? reviewStart,
            int? fixPid, DateTime? fixStart)
        {
            try
            {
                // One 30-minute budget covers both waits together, not 30 minutes each.
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(30));

                var tasks = new List<Task>();
                if (reviewPid.HasValue)
                    tasks.Add(WaitForProcessExitAsync(reviewPid.Value, cts.Token));
                if (fixPid.HasValue)
                    tasks.Add(WaitForProcessExitAsync(fixPid.Value, cts.Token));

                try
                {
                    await Task.WhenAll(tasks);
                    QuaraLia.Services.DiagnosticLogger.Log("REVIEW_DETACH", "Detached CLI processes exited normally");
                }
                catch (OperationCanceledException)
                {
                    // Timeout: kill using captured start time to guard against PID reuse.
                    TryKillOrphanedProcess(reviewPid, reviewStart, "review");
                    TryKillOrphanedProcess(fixPid, fixStart, "fix");
                }
            }
            finally
            {
                // Keep service/session references alive for the full wait. This makes
                // shutdown ownership explicit instead of relying on delegate capture.
                GC.KeepAlive(rs);
                GC.KeepAlive(fs);
            }
        }

        private static async Task WaitForProcessExitAsync(int pid, CancellationToken ct)
        {
            try
            {
                using var proc = System.Diagnostics.Process.GetProcessById(pid);
                // By now the PID may belong to an unrelated program; that counts as the original
                // having exited, so no wait takes place.
                if (!proc.ProcessName.Equals("claude", StringComparison.OrdinalIgnoreCase))
                {
                    QuaraLia.Services.DiagnosticLogger.Log("REVIEW_DETACH", $"PID {pid} reused by '{proc.ProcessName}' — original already exited");
                    return;
                }
                // Throws OperationCanceledException when the shared 30-minute token fires, which
                // the caller treats as the timeout.
                await proc.WaitForExitAsync(ct);
            }
            catch (ArgumentException) { } // Process already exited
        }

        /// <summary>
        /// Capture the StartTime for a PID at the moment of detach. Returns null if the
        /// process is already gone or the PID is null — either case means there's nothing
        /// to kill later, so no snapshot is needed.
        /// </summary>
        private static DateTime? GetProcessStartTime(int? pid)
        {
            if (!pid.HasValue) return null;
            try
            {
                using var proc = System.Diagnostics.Process.GetProcessById(pid.Value);
                // Any failure here, such as denied access, yields null just as a missing process
                // does.
                return proc.StartTime;
            }
            catch { return null; }
        }

        /// <summary>
        /// Kill the PID only if it still refers to the same process we detached from.
        /// PID reuse is the primary risk for long-lived detaches: the CLI may finish
        /// between now and the OS reusing its PID. StartTime equality (to second
        /// precision) is a cheap, reliable discriminator against this race.
        /// </summary>
        private static void TryKillOrphanedProcess(int? pid, DateTime? expectedStartTime, string label)
        {
            if (!pid.HasValue) return;
            try
            {
                using var proc = System.Diagnostics.Process.GetProcessById(pid.Value);
                if (proc.HasExited) return;
                if (!proc.ProcessName.Equals("claude", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                // A difference under 2 seconds counts as the same process. Example: captured at
                // 100.0 s, read now at 101.5 s gives a 1.5 s gap, so it is killed; a recycled PID
                // started later shows a far larger gap and is left alone. With no captured start
                // time the check is skipped and only the name guards the kill.
                if (expectedStartTime.HasValue && Math.Abs((proc.StartTime - expectedStartTime.Value).TotalSeconds) >= 2)
                {
                    return;
                }
                // Kill() without an argument ends only this process, not its child processes.
                proc.Kill();
                QuaraLia.Services.DiagnosticLogger.Log("REVIEW_DETACH", $"Killed orphaned {label} CLI process (PID {pid.Value}) after 30min timeout");
            }
            catch (ArgumentException) { /* Process already exited */ }
            catch (Exception ex)
            {
                QuaraLia.Services.DiagnosticLogger.Log("REVIEW_DETACH", $"Failed to kill {label} PID {pid.Value}: {ex.Message}");
            }
        }
    }
}
