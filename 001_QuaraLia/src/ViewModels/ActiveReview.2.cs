using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using QuaraLia.Core.Services;
using QuaraLia.Services;

namespace QuaraLia.ViewModels;

/// <summary>
/// Encapsulates one review round state: review process, fix process, and all tracking.
/// Multiple ActiveReview instances can exist concurrently (one per independent stream).
/// </summary>
internal class ActiveReview : IDisposable
{
    public int Id { get; init; }
    public int TaskStartIndex { get; init; }
    public List<string> ChangedFilesSnapshot { get; init; } = [];

    // Review CLI
    public ReviewService? ReviewService { get; set; }
    public int ReviewAttempt { get; set; }
    public bool IsAutoReviewPending { get; set; }
    public bool ReviewCycleCompleted { get; set; }
    public bool IsReviewFixInProgress { get; set; }
    public bool IsCancelled { get; set; }
    private CancellationTokenSource? _reviewRetryCts;
    /// <summary>
    /// Swapped atomically so Detach or Dispose can take the source exactly once while another
    /// thread may be replacing it.
    /// </summary>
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
    public MessageViewModel? CurrentReviewerMessage { get; set; }
    // Counts file-writing tool uses. Atomic — the counter can be written from a background
    // parser thread concurrently with the UI thread reading it.
    private int _fileWriteToolUseCount;
    public int FileWriteToolUseCount => Volatile.Read(ref _fileWriteToolUseCount);
    public void IncrementFileWriteCount() => Interlocked.Increment(ref _fileWriteToolUseCount);
    public string? LastReviewCriticalSnippet { get; set; }
    public Guid? BackgroundActivityId { get; set; }
    public string StatusText { get; set; } = "";
    public bool ReviewPausedMessageShown { get; set; }

    // True when this fix will be the last fix in the current cycle.
    public bool IsLastFixFinal { get; set; }

    // Per-cycle retry budget for this ActiveReview's lifetime — one retry each for
    // the reviewer and the fix.
    public bool HasRetriedReviewError { get; set; }
    public bool HasRetriedFixError { get; set; }

    /// <summary>
    /// Timers are DispatcherTimers, so this is called from the UI thread by the dispose paths.
    /// </summary>
    public void StopTimers()
    {
        NudgeTimer?.Stop();
        TimeoutTimer?.Stop();
    }

    /// <summary>
    /// Dispatch an action to the UI thread for per-object cleanup (timers, UI bindings).
    /// Skips the action (and logs) if the dispatcher is unavailable.
    /// </summary>
    private static void DispatchOnUI(Application? app, Action action)
    {
        if (app?.Dispatcher?.CheckAccess() == true)
        {
            try { action(); }
            catch (Exception ex) { DiagnosticLogger.Log("DISPOSE", $"DispatchOnUI action failed: {ex.Message}"); }
            return;
        }
        // Background thread: use InvokeAsync so cleanup waits for the next UI message
        // pump cycle. InvokeAsync(...).Wait() would re-introduce the deadlock because
        // `action` may itself call Invoke on the same shutdown-path Dispatcher.
        var dispatcher = app?.Dispatcher;
        if (dispatcher is not null && !dispatcher.HasShutdownStarted)
        {
            // Fire-and-forget: the caller returns before the action runs, so cleanup completes
            // later on the UI thread.
            app!.Dispatcher.InvokeAsync(() =>
            {
                try { action(); }
                catch (Exception ex) { DiagnosticLogger.Log("DISPOSE", $"DispatchOnUI action failed: {ex.Message}"); }
            });
            return;
        }
        DiagnosticLogger.Log("DISPOSE", "DispatchOnUI: dispatcher unavailable, cleanup action skipped");
    }

    /// <summary>
    /// Runs the stored unsubscribe action once; nulling it makes a second call do nothing.
    /// </summary>
    public void CleanupFixSubscriptions()
    {
        FixCleanup?.Invoke();
        FixCleanup = null;
    }

    // Idempotent Dispose — no-ops if already disposed
    private int _disposed;
    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;
    public SubChatItemViewModel? SubChatItem { get; set; }
    public SubChatSession? FixSession { get; set; }
    public Action? FixCleanup { get; set; }
    public Action<string>? EscalationResponseHandler { get; set; }
    public DispatcherTimer? TimeoutTimer { get; set; }
    public DispatcherTimer? NudgeTimer { get; set; }

    /// <summary>
    /// Detach review/fix CLI processes without killing them.
    /// The processes continue running in background so the user can work in other chats.
    /// A background monitor kills them only if they are still running after 30 minutes.
    /// UI-bound properties and timers are reset.
    /// </summary>
    public void Detach()
    {
        // Shares the _disposed flag with Dispose, so whichever of Detach or Dispose runs first
        // wins and the other becomes a no-op.
        if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0) return;

        // Cancel any in-flight auto-retry delays so they don't fire after Detach.
        var rrcts = Interlocked.Exchange(ref _reviewRetryCts, null);
        rrcts?.Cancel();
        rrcts?.Dispose();
        var frcts = Interlocked.Exchange(ref _fixRetryCts, null);
        frcts?.Cancel();
        frcts?.Dispose();

        // Unsubscribe events but leave the processes running
        CleanupFixSubscriptions();
        ReviewService?.DetachEvents();
        if (EscalationResponseHandler is not null && SubChatItem is not null)
            SubChatItem.EscalationResponseRequested -= EscalationResponseHandler;
        EscalationResponseHandler = null;

        // Capture PIDs for cleanup monitoring
        var reviewPid = ReviewService?.CliProcessId;
        var fixPid = FixSession?.CliProcessId;

        // Capture process start times for PID reuse validation
        var reviewStartTime = GetProcessStartTime(reviewPid);
        var fixStartTime = GetProcessStartTime(fixPid);

        if (reviewPid.HasValue || fixPid.HasValue)
        {
            DiagnosticLogger.Log("REVIEW_DETACH",
                $"Detached CLI PIDs — review: {reviewPid?.ToString() ?? "none"}, fix: {fixPid?.ToString() ?? "none"}");
            // Discarded task: runs unobserved and does not block Detach.
            _ = WaitForDetachedProcessesAsync(ReviewService, FixSession, reviewPid, reviewStartTime, fixPid, fixStartTime);
        }

        FixSession?.CancelEscalationTimeout();
        ReviewService = null;
        FixSession = null;

        // Reset UI state on the UI thread.
        DispatchOnUI(System.Windows.Application.Current, () =>
        {
            IsReviewFixInProgress = false;
            ReviewPausedMessageShown = false;

            try { StopTimers(); } catch (Exception ex) { DiagnosticLogger.Log("REVIEW_DETACH", $"StopTimers failed: {ex.Message}"); }

            SubChatItem?.ClearEscalation();

            var reviewerMessage = CurrentReviewerMessage;
            CurrentReviewerMessage = null;
            if (reviewerMessage is not null) reviewerMessage.IsStreaming = false;
        });

        DiagnosticLogger.Log("REVIEW_DETACH", $"Review #{Id} detached — CLI processes continue independently");
    }

    /// <summary>
    /// Background task that monitors detached review/fix CLI processes and kills them
    /// if they are still running after 30 minutes.
    /// </summary>
    private static async Task WaitForDetachedProcessesAsync(
        ReviewService? rs, SubChatSession? fs,
        int? reviewPid, DateTime? reviewStart,
        int? fixPid, DateTime? fixStart)
    {
        try
        {
            // Timeout: if 30 min pass after detach, assume processes are stuck
            // and kill them (if the PIDs are still valid).
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(30));
            var tasks = new List<Task>();

            // With only one PID known, only that one is awaited; the method is started only when
            // at least one exists.
            if (reviewPid.HasValue)
                tasks.Add(WaitForProcessExitAsync(reviewPid.Value, cts.Token));
            if (fixPid.HasValue)
                tasks.Add(WaitForProcessExitAsync(fixPid.Value, cts.Token));

            try
            {
                // Cancellation of either wait after 30 minutes surfaces here as
                // OperationCanceledException and leads to the kill path for both.
                await Task.WhenAll(tasks);
                DiagnosticLogger.Log("REVIEW_DETACH", "Detached CLI processes exited normally");
            }
            catch (OperationCanceledException)
            {
                // Timeout — verify PIDs weren't reused, then kill orphans
                TryKillOrphanedProcess(reviewPid, reviewStart, "review");
                TryKillOrphanedProcess(fixPid, fixStart, "fix");
            }
        }
        finally
        {
            // Keep service references alive until monitoring concludes.
            // The Detach() method already nulled them before this task started.
            GC.KeepAlive(rs);
            GC.KeepAlive(fs);
        }
    }

    private static async Task WaitForProcessExitAsync(int pid, CancellationToken ct)
    {
        try
        {
            using var proc = Process.GetProcessById(pid);
            // Don't kill — just wait. WaitForExitAsync respects the token.
            // PID reuse check: if process is no longer claude, it already exited.
            if (!proc.ProcessName.Equals("claude", StringComparison.OrdinalIgnoreCase))
            {
                DiagnosticLogger.Log("REVIEW_DETACH", $"PID {pid} reused by '{proc.ProcessName}' — original already exited");
                return;
            }
            await proc.WaitForExitAsync(ct);
        }
        catch (ArgumentException)
        {
            // Process already exited before we could check — nothing to clean up.
        }
    }

    private static DateTime? GetProcessStartTime(int? pid)
    {
        if (!pid.HasValue) return null;
        // Any failure, such as no process or denied access, yields null, which later disables the
        // start-time check.
        try { using var p = Process.GetProcessById(pid.Value); return p.StartTime; }
        catch { return null; }
    }

    private static void TryKillOrphanedProcess(int? pid, DateTime? expectedStartTime, string label)
    {
        if (!pid.HasValue) return;
        try
        {
            using var proc = Process.GetProcessById(pid.Value);
            if (proc.HasExited) return;
            if (!proc.ProcessName.Equals("claude", StringComparison.OrdinalIgnoreCase))
                return;
            // Validate start time: if we know when WE started this process,
            // and the OS process started at a DIFFERENT time, the PID was reused.
            if (expectedStartTime.HasValue &&
                Math.Abs((proc.StartTime - expectedStartTime.Value).TotalSeconds) >= 2)
                return;
            proc.Kill();
            DiagnosticLogger.Log("REVIEW_DETACH", $"Killed orphaned {label} CLI process (PID {pid.Value}) after 30min timeout");
        }
        catch (ArgumentException)
        {
            // Process already exited — PID no longer valid
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("REVIEW_DETACH", $"Failed to kill {label} PID {pid.Value}: {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike Detach, this stops the review CLI and disposes the fix session instead of leaving
    /// them running.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0) return; // Already disposed — no-op

        // Cancel retry delays first so a pending retry continuation
        // doesn't fire after the UI is wound down.
        var rrcts = Interlocked.Exchange(ref _reviewRetryCts, null);
        rrcts?.Cancel();
        rrcts?.Dispose();
        var frcts = Interlocked.Exchange(ref _fixRetryCts, null);
        frcts?.Cancel();
        frcts?.Dispose();

        var reviewService = ReviewService;
        var sessions = FixSession;
        // Stop is called before DetachEvents, so any events raised while stopping still reach
        // current handlers.
        reviewService?.Stop();
        reviewService?.DetachEvents();
        CleanupFixSubscriptions();
        if (EscalationResponseHandler is not null && SubChatItem is not null)
            SubChatItem.EscalationResponseRequested -= EscalationResponseHandler;
        EscalationResponseHandler = null;
        sessions?.Dispose();

        // Null the CLI service references so lingering event pipelines (if any remain
        // attached by an external caller) cannot deliver events to a dead review.
        ReviewService = null;
        FixSession = null;

        // Per-object cleanup (timers, UI bindings) on UI thread
        DispatchOnUI(System.Windows.Application.Current, () =>
        {
            IsReviewFixInProgress = false;
            ReviewPausedMessageShown = false;
            try { StopTimers(); } catch (Exception ex) { DiagnosticLogger.Log("REVIEW_DISPOSE", $"StopTimers failed: {ex.Message}"); }
            SubChatItem?.ClearEscalation();
            var reviewerMessage = CurrentReviewerMessage;
            CurrentReviewerMessage = null;
            if (reviewerMessage is not null) reviewerMessage.IsStreaming = false;
        });
    }
}
