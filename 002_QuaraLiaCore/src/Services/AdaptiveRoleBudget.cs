namespace QuaraLia.Core.Services;

/// <summary>
/// Learned role-call budget for a mesh node: twice the recent measured p90 of role-call
/// durations on that (machine, model), re-evaluated per request over a 7-day window.
/// </summary>
public sealed class AdaptiveRoleBudget
{
    private readonly IRoleCallDurationSource _source;
    private readonly Func<DateTime> _clock;

    public AdaptiveRoleBudget(IRoleCallDurationSource source, Func<DateTime>? clock = null)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// 2 × p90 of recent role-call durations on (target.MachineId, target.Model); null when
    /// the target is not a mesh node or the window holds no measurements.
    /// </summary>
    public TimeSpan? LearnedBudget(RoleTarget target)
    {
        if (target.Kind != RoleTargetKind.MeshNode || string.IsNullOrEmpty(target.MachineId) ||
            string.IsNullOrEmpty(target.Model))
        {
            return null;
        }

        // The clock is read on every call, so the 7-day window slides with each request.
        IReadOnlyList<TimeSpan> durations = _source.RecentDurations(
            target.MachineId!, target.Model!, _clock(), Window);
        if (durations == null || durations.Count == 0)
            return null;

        // For example, a p90 of 40 s gives an 80 s budget.
        return TimeSpan.FromTicks((long)(Percentile90(durations).Ticks * 2.0));
    }

    /// <summary>
    /// Nearest-rank 90th percentile: sort, rank = ceil(0.9 × count) (integer
    /// ((9 × count) + 9) / 10), clamped to [1, count]. No interpolation.
    /// </summary>
    private static TimeSpan Percentile90(IReadOnlyList<TimeSpan> durations)
    {
        var sorted = durations.OrderBy(d => d.Ticks).ToArray();
        // For example, 10 durations give rank (90 + 9) / 10 = 9, the 9th smallest. A single
        // duration gives rank 1.
        int rank = (9 * sorted.Length + 9) / 10;
        // These clamps only guard the index; an empty list never gets here because LearnedBudget
        // returns null first.
        if (rank < 1) rank = 1;
        if (rank > sorted.Length) rank = sorted.Length;
        return sorted[rank - 1];
    }

    /// <summary>The measurement window.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromDays(7);
}
