using System;

namespace QuaraLia.Core.Services;

/// <summary>
/// Debounces user-initiated installer launches for the currently resolved Windows asset.
/// It is deliberately not an update cache: every Check performs a fresh metadata lookup.
/// </summary>
/// <param name="window">Minimum interval between launches. <c>null</c> uses <see cref="DefaultWindow"/>.</param>
/// <param name="now">
/// Clock source. <c>null</c> uses <see cref="DateTime.UtcNow"/> — wall-clock time is good
/// enough over a five-minute window (an NTP step skews this debounce at worst, which only
/// loosens it or fires it early). Tests inject a fake clock.
/// </param>
public sealed class InstallerLaunchCoordinator(TimeSpan? window = null, Func<DateTime>? now = null)
{
    /// <summary>Default debounce window: five minutes.</summary>
    public static readonly TimeSpan DefaultWindow = TimeSpan.FromMinutes(5);

    private readonly TimeSpan _window = window ?? DefaultWindow;
    private readonly Func<DateTime> _now = now ?? (() => DateTime.UtcNow);

    private DateTime? _lastLaunchAt;
    private readonly object _lock = new();

    /// <returns><c>true</c> if the launch may proceed; <c>false</c> if it falls within the window
    /// of the previous launch (i.e. a duplicate).</returns>
    public bool TryBeginLaunch()
    {
        // The check and the update happen under one lock, so two concurrent callers cannot both
        // pass the window.
        lock (_lock)
        {
            DateTime current = _now();
            // The comparison is strictly less-than. With a 5-minute window, a call 4m59s after the
            // last launch is refused and one at exactly 5m proceeds. A clock stepped backwards
            // gives a negative gap, which is also refused.
            if (_lastLaunchAt is { } last && current - last < _window) return false;
            // Only an accepted launch restarts the window; refused calls do not extend it.
            _lastLaunchAt = current;
            return true;
        }
    }

    /// <summary>
    /// Forgets a launch that found nothing to launch (no resolvable asset, unsafe URL,
    /// file gone before we could start it). The next Check then starts a fresh debounce
    /// window instead of being suppressed against a launch that never happened.
    /// </summary>
    public void AbortLaunch()
    {
        lock (_lock) _lastLaunchAt = null;
    }
}
