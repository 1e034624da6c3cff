namespace QuaraLia.Core.Services;

/// <summary>
/// Detects Anthropic API overload (HTTP <c>500</c>/<c>529</c>) and retry storms.
/// <para>
/// Incident (2026-06-17): Anthropic had a multi-day overload degradation, and QuaraLia
/// fired an unbounded parallel retry storm (320+ concurrent <c>message_start</c> in the
/// API trace), which <b>deepened</b> the overload. The app had no concept of "the upstream
/// is down", so it piled extra load on top of an already-asking-us-to-back-off server.
/// </para>
/// <para>
/// This service is the <b>core-only sensor + circuit breaker</b>. It deliberately knows
/// nothing about UI: on <c>overloaded_error</c> it only <b>flags</b> itself
/// (<see cref="IsStorming"/>); the UI layer subscribes/polls and surfaces the banner.
/// That keeps <c>QuaraLia.Core</c> headless and testable. Streak state is held only
/// in-memory (latest gate decisions are never persisted).
/// </para>
/// </summary>
public sealed class OverloadMonitor
{
    /// <summary>
    /// Window within which consecutive overload events are counted as one storm.
    /// The cooldown is measured from the last observed overload, and resets lazily on
    /// the first outside-window read (see <see cref="RecordRetryAt"/> /
    /// <see cref="IsStormingAt"/>). <c>elapsed &gt; <see cref="CooldownWindow"/></c> is strict,
    /// so an event arriving at <c>lastOverloadUtc + 60s</c> exactly still extends the same storm
    /// and only one at <c>+60s + 1 tick</c> starts a fresh count. No background
    /// ticker — polling/ticker work is forbidden, so the reset is deferred to the
    /// next observation and stays correct without a clock thread.
    /// </summary>
    public static readonly TimeSpan CooldownWindow = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Consecutive overload events within <see cref="CooldownWindow"/> that flag a
    /// storm. With ~320 parallel agents, a couple of overload responses in quick
    /// succession is already a storm: above what any single healthy request produces.
    /// </summary>
    public const int ConsecutiveStormThreshold = 2;

    // Guards _consecutiveOverloads/_lastOverloadUtc; records arrive from many threads
    // (every parallel gate, worktree rail). Plain lock — no await inside, so no
    // SemaphoreSlim needed (the SemaphoreSlim async-gate pattern exists for *async*
    // critical sections; ours is a handful of integer ops).
    private readonly object _lock = new();

    private int _consecutiveOverloads;
    private DateTime? _lastOverloadUtc;

    /// <summary>
    /// Is this API outcome an Anthropic overload (HTTP <c>500</c>/<c>529</c>, or an error
    /// equal to <c>overloaded</c>, ignoring case)?
    /// </summary>
    public static bool IsOverload(int? status, string? error)
    {
        // A null status matches neither pattern, so an attempt without a status is flagged only by
        // its error text.
        if (status is 500 or 529) return true;
        // string.Equals accepts a null error and returns false for it.
        return string.Equals(error, "overloaded", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Record an API-attempt outcome for circuit-breaker accounting.
    /// The method's contract is "is this outcome an Anthropic overload"
    /// (<see cref="IsOverload"/>): 500/529 — or an <c>overloaded</c> error — extends the
    /// current streak (starting a new one if the last overload is older than
    /// <see cref="CooldownWindow"/>). Any other outcome does nothing — including a
    /// <c>null</c>/<c>0</c> status with a non-overload error: connect-phase
    /// timeouts, DNS failures and offline responses carry the <c>0</c>/<c>null</c>
    /// sentinel yet say nothing about overload and must neither extend nor reset the streak.
    /// </summary>
    /// <param name="status">HTTP status of this attempt, or null when none was returned.</param>
    /// <param name="error">
    /// Error detail of the attempt, or null on success. An error equal to
    /// <c>overloaded</c> counts as an overload regardless of status.
    /// </param>
    public void RecordRetry(int? status, string? error)
        => RecordRetryAt(DateTime.UtcNow, status, error);

    /// <summary>Test seam: RecordRetry at an explicit clock reading.</summary>
    internal void RecordRetryAt(DateTime nowUtc, int? status, string? error)
    {
        // Non-overload outcomes return before taking the lock, so they neither extend nor reset a
        // streak.
        if (!IsOverload(status, error)) return;

        lock (_lock)
        {
            // The streak resets only here, lazily. Overloads at 0s and 60s give a count of 2,
            // which is a storm. With overloads at 0s and 61s, the second sees a gap over 60s and
            // restarts the count at 1.
            if (_lastOverloadUtc is { } last && nowUtc - last > CooldownWindow)
                _consecutiveOverloads = 0;

            // The increment and the timestamp update share one lock, so IsStormingAt never pairs a
            // new count with an old timestamp.
            _consecutiveOverloads++;
            _lastOverloadUtc = nowUtc;
        }
    }

    /// <summary>A clean, non-overload API response. Clears the storm flag.</summary>
    public void RecordSuccess()
    {
        lock (_lock)
        {
            // The timestamp is cleared as well, so the next overload starts from 1 without
            // consulting the window.
            _consecutiveOverloads = 0;
            _lastOverloadUtc = null;
        }
    }

    /// <summary>
    /// True when there are at least <see cref="ConsecutiveStormThreshold"/> consecutive
    /// overload events within <see cref="CooldownWindow"/> of each other. Once the
    /// window elapses with no new overload, reports false again (auto self-heal).
    /// </summary>
    public bool IsStorming => IsStormingAt(DateTime.UtcNow);

    /// <summary>Test seam: IsStorming at an explicit clock reading.</summary>
    internal bool IsStormingAt(DateTime nowUtc)
    {
        lock (_lock)
        {
            if (_lastOverloadUtc is not { } last) return false;
            // A stale streak reads false here, but the counter itself stays set until the next
            // overload resets it. With a count of 3 at 0s, this reads true at 60s and false at
            // 61s.
            if (nowUtc - last > CooldownWindow) return false;
            return _consecutiveOverloads >= ConsecutiveStormThreshold;
        }
    }
}
