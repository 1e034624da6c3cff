using System.Windows;
using System.Windows.Threading;
using QuaraLia.Core.Services;
using QuaraLia.Services;

namespace QuaraLia.ViewModels;

/// <summary>
/// Encapsulates one test round state: tester process, streaming session, and all tracking.
/// One test round = one Script + Background + Tester step tree.
/// </summary>
internal class ActiveTest : IDisposable
{
    public bool IsCancelled { get; set; }

    public QaTesterService? TesterService { get; set; }
    public SubChatItemViewModel? SubChatItem { get; set; }
    public MessageViewModel? CurrentTesterMessage { get; set; }
    public DispatcherTimer? TimeoutTimer { get; set; }
    public DispatcherTimer? NudgeTimer { get; set; }

    public List<string> ChangedFilesSnapshot { get; init; } = [];

    // Idempotent Dispose — no-ops if already disposed
    private int _disposed;
    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    public void StopTimers()
    {
        NudgeTimer?.Stop();
        TimeoutTimer?.Stop();
    }

    public void Dispose()
    {
        // One-shot guard shared by every caller; later calls return at once.
        if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0) return; // Already disposed — no-op

        // Unsubscribe events and stop the CLI immediately
        var testerService = TesterService;
        // Events are detached before Stop, so output produced while stopping is not delivered to
        // this disposed round.
        testerService?.DetachEvents();
        testerService?.Stop();
        TesterService = null;

        var app = System.Windows.Application.Current;
        if (app?.Dispatcher?.CheckAccess() == true)
        {
            CleanupUI();
            return;
        }
        var dispatcher = app?.Dispatcher;
        // When the dispatcher is gone or shutting down, UI cleanup is skipped silently.
        if (dispatcher is not null && !dispatcher.HasShutdownStarted)
            app!.Dispatcher.InvokeAsync(CleanupUI);
    }

    /// <summary>
    /// UI-thread-only cleanup: stop timers and end streaming on the tester message.
    /// </summary>
    private void CleanupUI()
    {
        // Stop timers first so they don't fire on a disposed object.
        try { StopTimers(); } catch (Exception ex) { DiagnosticLogger.Log("TEST_DISPOSE", $"StopTimers failed: {ex.Message}"); }

        var testerMessage = CurrentTesterMessage;
        CurrentTesterMessage = null;
        if (testerMessage is not null) testerMessage.IsStreaming = false;
    }
}
