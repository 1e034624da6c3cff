namespace QuaraLia.Core.Services;

/// <summary>
/// Observer for consecutive API overload errors (HTTP 500 / 529 or
/// an "overloaded" error string).
///
/// Two consecutive overload errors (within
/// <see cref="CooldownWindow"/>) flip the monitor into "Storming"
/// mode; any successful turn resets the counter. The UI reads
/// <see cref="IsStorming"/> to surface a banner.
/// </summary>
public sealed class OverloadMonitor
{
    public const int ConsecutiveStormThreshold = 2;
    public static readonly TimeSpan CooldownWindow = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Both the count and the timestamp are read and written only under this lock, so the check
    /// always sees a matching pair.
    /// </summary>
    private readonly object _lock = new();
    private int _consecutiveOverloads;
    private DateTime? _lastOverloadUtc;

    /// <summary>
    /// Heuristic: treat HTTP 500 / 529, or an error string of
    /// "overloaded" (case-insensitive), as an overload.
    /// </summary>
    public static bool IsOverload(int? status, string? error) =>
        status is 500 or 529 ||
        string.Equals(error, "overloaded", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Record a single overload event (500 / 529 / "overloaded").
    /// Resets the streak if the previous overload was older than
    /// <see cref="CooldownWindow"/>.
    /// </summary>
    public void RecordRetry(int? status, string? error)
        => RecordRetryAt(DateTime.UtcNow, status, error);

    /// <summary>Clock-injected overload for tests — see <see cref="RecordRetry"/>.</summary>
    internal void RecordRetryAt(DateTime nowUtc, int? status, string? error)
    {
        // Other errors neither extend nor reset the streak. Only RecordSuccess clears it.
        if (!IsOverload(status, error)) return;

        lock (_lock)
        {
            // Only a gap strictly longer than 60 seconds starts a fresh streak. Overloads at 0 s
            // and 60 s count 2, but overloads at 0 s and 61 s count 1.
            if (_lastOverloadUtc is DateTime t
                && nowUtc - t > CooldownWindow)
            {
                // Long quiet period — treat as a fresh streak.
                _consecutiveOverloads = 0;
            }

            _consecutiveOverloads++;
            _lastOverloadUtc = nowUtc;
        }
    }

    /// <summary>
    /// Any successful turn kills the streak immediately — the API works.
    /// </summary>
    public void RecordSuccess()
    {
        lock (_lock)
        {
            _consecutiveOverloads = 0;
            _lastOverloadUtc = null;
        }
    }

    /// <summary>
    /// True when at least <see cref="ConsecutiveStormThreshold"/> consecutive
    /// overloads were recorded and the last one is within
    /// <see cref="CooldownWindow"/>.
    /// </summary>
    public bool IsStorming => IsStormingAt(DateTime.UtcNow);

    /// <summary>Clock-injected storming check for tests — see <see cref="IsStorming"/>.</summary>
    internal bool IsStormingAt(DateTime nowUtc)
    {
        lock (_lock)
        {
            if (_lastOverloadUtc is not DateTime t) return false;
            // Storming lapses by itself once the last overload is more than 60 seconds old, even
            // with no success recorded. The stale count stays until the next overload resets it.
            if (nowUtc - t > CooldownWindow) return false;
            return _consecutiveOverloads >= ConsecutiveStormThreshold;
        }
    }
}
