using QuaraLia.Core.Abstractions;

namespace QuaraLia.Services;

/// <summary>
/// Deferred-update state machine. Holds a pending installer while the app is busy
/// and applies it once every activity source has been idle for <see cref="QuietWindow"/>.
///
/// States:
///   idle (no install gated)
///   armed before download completes   — waits for <see cref="SetPackage"/>
///   armed with downloaded package      — installs after the quiet window
/// </summary>
public sealed class DeferredUpdateController
{
    // Quiet window after every activity source reports idle before the gated
    // install fires.
    private static readonly TimeSpan QuietWindow = TimeSpan.FromSeconds(30);
    private readonly IActivityAggregator _aggregator;
    private readonly IPeriodicTimerFactory _timerFactory;
    private readonly Action<string, string?> _applyCallback; // (installerPath, version?)
    private IPeriodicTimer? _quietTimer;
    /// <summary>
    /// Keeps OnBusyChanged from being added twice when RequestDefer or Arm is called again while
    /// armed.
    /// </summary>
    private bool _subscribed;
    private string? _pendingPath;
    private string? _pendingVersion;

    /// <summary>User-facing status text shown while armed (or empty when idle).</summary>
    public string StatusText { get; private set; } = "";

    /// <param name="aggregator">Activity aggregator to subscribe to while armed.</param>
    /// <param name="timerFactory">Creates the quiet-window timer.</param>
    /// <param name="applyCallback">Invoked when the controller decides to actually apply the update. The
    /// caller is responsible for running the installer and restarting the process.</param>
    public DeferredUpdateController(
        IActivityAggregator aggregator,
        IPeriodicTimerFactory timerFactory,
        Action<string, string?> applyCallback)
    {
        _aggregator = aggregator;
        _timerFactory = timerFactory;
        _applyCallback = applyCallback;
    }

    /// <summary>True while an update is being deferred.</summary>
    public bool IsArmed { get; private set; }

    /// <summary>Raised when the VM-visible state (IsArmed, StatusText) changes.</summary>
    public event Action? OnStateChanged;

    /// <summary>
    /// Arm the deferral before the installer path is known. Nothing is applied
    /// until <see cref="SetPackage"/> supplies the package.
    /// </summary>
    public void RequestDefer(string? version)
    {
        // Re-arming drops any earlier package and stops the timer, so nothing installs until a
        // fresh SetPackage.
        _pendingPath = null;
        StopQuietTimer();
        _pendingVersion = version;
        IsArmed = true;
        StatusText = "Update will install after current work finishes";
        if (!_subscribed)
        {
            _aggregator.OnBusyChanged += OnBusyChanged;
            _subscribed = true;
        }
        RaiseChanged();
    }

    /// <summary>
    /// Record the downloaded installer path while armed. If the aggregator is
    /// already idle, start the quiet window so the install can fire on the next tick.
    /// </summary>
    public void SetPackage(string path, string? version)
    {
        // A package arriving while not armed arms directly, which behaves the same as calling Arm.
        if (!IsArmed)
        {
            Arm(path, version);
            return;
        }
        _pendingPath = path;
        // A null version keeps the one given to RequestDefer.
        if (version != null) _pendingVersion = version;
        if (!_aggregator.IsAnythingBusy)
            StartQuietTimer();
    }

    /// <summary>
    /// Arm the deferral with a downloaded package. The update is applied
    /// automatically as soon as the app has been idle for <see cref="QuietWindow"/>.
    /// </summary>
    public void Arm(string path, string? version)
    {
        _pendingPath = path;
        _pendingVersion = version;
        IsArmed = true;
        StatusText = "Update will install after current work finishes";
        if (!_subscribed)
        {
            _aggregator.OnBusyChanged += OnBusyChanged;
            _subscribed = true;
        }
        RaiseChanged();
        if (!_aggregator.IsAnythingBusy)
        {
            // No busy signal at all — we still want the quiet window so work that
            // becomes busy in the meantime can suppress the install.
            StartQuietTimer();
        }
    }

    /// <summary>Drops the armed state without firing.</summary>
    public void Cancel()
    {
        // Already fully idle: return without raising OnStateChanged.
        if (!IsArmed && _pendingPath == null && !_subscribed) return;
        Disarm();
        RaiseChanged();
    }

    private void OnBusyChanged()
    {
        // Busy events that arrive after disarming are ignored.
        if (!IsArmed) return;
        if (_aggregator.IsAnythingBusy)
            StopQuietTimer();
        else
            StartQuietTimer();
    }

    private void StartQuietTimer()
    {
        // Armed without a package, the timer never starts, so busy and idle changes cannot fire an
        // install.
        if (_pendingPath == null) return; // Nothing to apply yet — wait until SetPackage lands.
        if (_quietTimer == null)
        {
            _quietTimer = _timerFactory.Create(QuietWindow);
            _quietTimer.Tick += OnQuietTimerTick;
        }
        // Stop then Start restarts the full 30 s count, so each idle transition waits a whole
        // window again. The single timer is reused.
        _quietTimer.Interval = QuietWindow;
        _quietTimer.Stop();
        _quietTimer.Start();
    }

    private void StopQuietTimer()
    {
        _quietTimer?.Stop();
    }

    private void OnQuietTimerTick()
    {
        // Stopped first so the periodic timer does not tick again while this runs or while the
        // installer starts.
        _quietTimer?.Stop();
        if (!IsArmed) return;
        // Defensive recompute before deciding the app is really idle.
        _aggregator.Recompute();
        // Still busy: stay armed, and the next idle transition restarts the window.
        if (_aggregator.IsAnythingBusy) return;

        var path = _pendingPath;
        var version = _pendingVersion;
        // Path and version are copied before Disarm clears them. State is cleared and the handler
        // removed before the callback runs.
        Disarm();
        RaiseChanged();
        if (path != null)
        {
            DiagnosticLogger.Log("UPDATE", "[C#] Quiet window elapsed — applying deferred update (force:false)");
            _applyCallback(path, version);
        }
    }

    private void Disarm()
    {
        IsArmed = false;
        StatusText = "";
        _pendingPath = null;
        _pendingVersion = null;
        StopQuietTimer();
        if (_subscribed)
        {
            _aggregator.OnBusyChanged -= OnBusyChanged;
            _subscribed = false;
        }
    }

    private void RaiseChanged() => OnStateChanged?.Invoke();
}
