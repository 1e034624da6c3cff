using System.Threading;
using System.Windows.Threading;
using QuaraLia.Services;

namespace QuaraLia.Infrastructure;

/// <summary>
/// Owns the startup splash window lifetime. The splash runs on its own STA
/// thread with its own Dispatcher so it is visible while the main UI thread
/// is busy starting up. If the splash fails for any reason (thread won't
/// start, window throws), we log and continue silently — the app must start
/// even if the visual polish breaks.
/// </summary>
public sealed class SplashController
{
    // Injection point: in production the factory creates a real
    // SplashWindow on a dedicated STA thread; a substitute factory can
    // return a handle that never crosses a thread boundary.
    private readonly Func<ISplashHandle> _handleFactory;
    /// <summary>
    /// Stays null when the factory throws, and Close then has nothing to close.
    /// </summary>
    private ISplashHandle? _handle;
    private bool _shown;
    private bool _closed;
    private readonly object _lock = new();

    /// <summary>
    /// Parameterless public ctor — production path. Constructs a real
    /// SplashWindow on a dedicated STA thread.
    /// </summary>
    public SplashController() : this(CreateRealHandle)
    {
    }

    /// <summary>
    /// Internal ctor that takes a supplied handle factory so a fake can be
    /// substituted without spawning any threads.
    /// </summary>
    internal SplashController(Func<ISplashHandle> handleFactory)
    {
        _handleFactory = handleFactory;
    }

    public void Show()
    {
        // The factory runs under the lock. A concurrent Close therefore waits until the handle
        // exists or the failure has been logged.
        lock (_lock)
        {
            // Show works only once. A second call, even after Close, does nothing.
            if (_shown) return;
            _shown = true;

            try
            {
                _handle = _handleFactory();
            }
            catch (Exception ex)
            {
                _handle = null;
                DiagnosticLogger.Log("splash", $"Show failed (swallowed): {ex}");
            }
        }
    }

    public void Close()
    {
        ISplashHandle? h;
        lock (_lock)
        {
            // Close before Show does nothing, and Close also works only once.
            if (!_shown || _closed) return;
            _closed = true;
            h = _handle;
        }
        // The handle is closed outside the lock, and its exceptions are logged rather than thrown.
        if (h is null) return;
        try { h.Close(); }
        catch (Exception ex) { DiagnosticLogger.Log("splash", $"Close failed (swallowed): {ex}"); }
    }

    // ===================== Production handle =====================
    private static ISplashHandle CreateRealHandle()
    {
        return new RealSplashHandle();
    }

    /// <summary>
    /// Always wraps a live SplashWindow on a dedicated STA thread owned by
    /// this class. Close() pushes a BeginInvoke onto that thread's
    /// Dispatcher that closes the window and shuts the dispatcher down.
    /// </summary>
    private sealed class RealSplashHandle : ISplashHandle
    {
        // Upper bound on how long the constructor waits for the splash
        // window to appear before returning to the caller.
        private const int ReadyTimeoutMs = 2000;

        private readonly Thread _thread;
        /// <summary>
        /// These fields are volatile because the splash thread writes them and Close reads them
        /// from the caller's thread.
        /// </summary>
        private volatile Dispatcher? _dispatcher;
        private volatile SplashWindow? _window;
        private volatile bool _closeRequested;
        private readonly ManualResetEventSlim _ready = new(false);

        public RealSplashHandle()
        {
            // A background thread, so a splash that never closes does not keep the process alive.
            _thread = new Thread(ThreadMain)
            {
                IsBackground = true,
                Name = "SplashThread",
            };
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            // Waits up to 2 s for the window to show. The result is ignored, so the constructor
            // may return while the splash is still starting.
            _ready.Wait(ReadyTimeoutMs);
        }

        private void ThreadMain()
        {
            try
            {
                _dispatcher = Dispatcher.CurrentDispatcher;

                // Install the dispatcher's SynchronizationContext on this thread
                // before any await lands, so continuations on the splash thread
                // bind to this dispatcher.
                SynchronizationContext.SetSynchronizationContext(
                    new DispatcherSynchronizationContext(_dispatcher));

                _window = new SplashWindow();
                _window.Show();
                // The waiting constructor is released only after Show, so the splash is on screen
                // when the caller continues.
                _ready.Set();

                // If Close() was called before Show() finished, close the
                // window and exit without entering the dispatcher loop.
                if (_closeRequested)
                {
                    try { _window.Close(); } catch { }
                    return;
                }

                Dispatcher.Run();
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("splash", $"Splash thread failed (swallowed): {ex}");
                // Release the waiting constructor now instead of making it run out the 2 s
                // timeout.
                _ready.Set();
            }
        }

        public void Close()
        {
            _closeRequested = true;
            var dispatcher = _dispatcher;
            // Before the dispatcher exists, Close only sets the flag. ThreadMain checks that flag
            // right after showing the window.
            if (dispatcher is null) return;
            dispatcher.BeginInvoke(new Action(() =>
            {
                // _window may be null if we're called before SplashWindow
                // was constructed — guard, close what we have, then break
                // the dispatcher loop.
                try { _window?.Close(); } catch { }
                // InvokeShutdown ends Dispatcher.Run, which lets ThreadMain return and the thread
                // exit.
                dispatcher.InvokeShutdown();
            }));
        }
    }

    /// <summary>
    /// Thin seam that lets a no-op handle replace the real SplashWindow on
    /// a dedicated STA thread. The production implementation forwards to a
    /// WPF SplashWindow running on its own Dispatcher.
    /// </summary>
    internal interface ISplashHandle
    {
        void Close();
    }
}
