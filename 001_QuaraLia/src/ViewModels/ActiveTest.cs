/*
 * Holds one tester session's service, sub-chat item, streaming message and timers, and tears them
 * down through Dispose: the service stops on the calling thread, then timers and the message are
 * cleared on the UI dispatcher.
 */
using QuaraLia.Core.Services;

namespace QuaraLia.ViewModels
{
    /// <summary>
    /// Tester session state. One Test = one ActiveTest instance.
    /// Implements IDisposable for guaranteed cleanup on every exit path.
    /// </summary>
    internal class ActiveTest : IDisposable
    {
        /// <summary>
        /// Set to 1 by the first Dispose; IsDisposed reads it.
        /// </summary>
        private int _disposed;

        public QaTesterService? TesterService { get; set; }
        public SubChatItemViewModel? SubChatItem { get; set; }
        public MessageViewModel? CurrentTesterMessage { get; set; }
        public System.Windows.Threading.DispatcherTimer? TimeoutTimer { get; set; }
        public System.Windows.Threading.DispatcherTimer? NudgeTimer { get; set; }
        public bool IsCancelled { get; set; }

        // Chat isolation: snapshot of changed files at test start
        public List<string> ChangedFilesSnapshot { get; init; } = new();

        public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

        public void StopTimers()
        {
            NudgeTimer?.Stop();
            TimeoutTimer?.Stop();
        }

        public void Dispose()
        {
            // Only the first caller swaps 0 to 1 and runs teardown; later calls return at once.
            if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0)
                return;

            var svc = TesterService;
            // Handlers are detached before Stop, then the field is nulled.
            svc?.DetachEvents();
            svc?.Stop();
            TesterService = null;

            var app = System.Windows.Application.Current;
            // On the UI thread cleanup runs at once; otherwise it is queued, or skipped when the
            // dispatcher is missing or shutting down.
            if (app?.Dispatcher?.CheckAccess() == true)
            {
                CleanupUI();
                return;
            }

            var dispatcher = app?.Dispatcher;
            if (dispatcher != null && !dispatcher.HasShutdownStarted)
            {
                app!.Dispatcher.InvokeAsync(CleanupUI);
            }
        }

        private void CleanupUI()
        {
            // A timer failure is logged so the message below is still released.
            try { StopTimers(); } catch (Exception ex) { QuaraLia.Services.DiagnosticLogger.Log("TEST_DISPOSE", $"StopTimers failed: {ex.Message}"); }

            var tester = CurrentTesterMessage;
            CurrentTesterMessage = null;
            if (tester != null) tester.IsStreaming = false;
        }
    }
}
