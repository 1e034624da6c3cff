/*
 * Holds an update until the app is idle, then hands the package path and version to the apply
 * callback. Arm or SetPackage stores the package and subscribes to the aggregator's busy-change
 * event. While work is busy the quiet timer is stopped, and when work goes idle it is started. The
 * timer tick checks busyness again before it disarms and applies. RequestDefer arms with only a
 * version, so no timer starts until SetPackage supplies a path. Cancel and the tick both end in
 * Disarm, which clears the pending state and unsubscribes.
 */
using QuaraLia.Core.Abstractions;

namespace QuaraLia.Services;

public sealed class DeferredUpdateController
{
	private readonly IActivityAggregator _aggregator;
	private readonly IPeriodicTimerFactory _timerFactory;
	private readonly Action<string /*path*/, string? /*version*/> _applyCallback;

	private static readonly TimeSpan QuietWindow = TimeSpan.FromSeconds(30);

	/// <summary>
	/// The timer is created on first start and then reused, and its Tick handler is attached only
	/// once.
	/// </summary>
	private IPeriodicTimer? _quietTimer;
	/// <summary>
	/// This flag keeps repeated arming from attaching OnBusyChanged more than once.
	/// </summary>
	private bool _subscribed;
	private string? _pendingPath;
	private string? _pendingVersion;

	public DeferredUpdateController(
		IActivityAggregator aggregator,
		IPeriodicTimerFactory timerFactory,
		Action<string /*path*/, string? /*version*/> applyCallback)
	{
		_aggregator = aggregator;
		_timerFactory = timerFactory;
		_applyCallback = applyCallback;
	}

	public bool IsArmed { get; private set; }
	public string StatusText { get; private set; } = "";

	public event Action? OnStateChanged;

	public void RequestDefer(string version)
	{
		// Any earlier package is dropped here. StartQuietTimer returns early until SetPackage
		// provides a new path.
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

	public void SetPackage(string path, string? version)
	{
		if (IsArmed)
		{
			_pendingPath = path;
			if (version is not null)
			{
				_pendingVersion = version;
			}

			if (!_aggregator.IsAnythingBusy)
			{
				StartQuietTimer();
			}

			return;
		}

		Arm(path, version);
	}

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
			StartQuietTimer();
		}
	}

	public void Cancel()
	{
		// When already fully idle, this skips Disarm and raises no OnStateChanged.
		if (!IsArmed && _pendingPath is null && !_subscribed)
		{
			return;
		}

		Disarm();
		RaiseChanged();
	}

	private void OnBusyChanged()
	{
		if (!IsArmed)
		{
			return;
		}

		if (_aggregator.IsAnythingBusy)
		{
			StopQuietTimer();
		}
		else
		{
			StartQuietTimer();
		}
	}

	private void StartQuietTimer()
	{
		if (_pendingPath is null)
		{
			return;
		}

		if (_quietTimer is null)
		{
			_quietTimer = _timerFactory.Create(QuietWindow);
			_quietTimer.Tick += OnQuietTimerTick;
		}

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
		// The timer is stopped first so the tick does not fire again while the update is pending
		// or being applied.
		_quietTimer?.Stop();

		if (!IsArmed)
		{
			return;
		}

		// Busyness is recomputed before deciding. If work is still busy, the timer stays stopped
		// until OnBusyChanged reports idle and restarts it.
		_aggregator.Recompute();
		if (_aggregator.IsAnythingBusy)
		{
			return;
		}

		// Path and version are read before Disarm clears them. Listeners see the disarmed state
		// before the callback runs.
		var path = _pendingPath;
		var version = _pendingVersion;
		Disarm();
		RaiseChanged();

		if (path is not null)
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
