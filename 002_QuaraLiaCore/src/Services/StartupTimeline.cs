namespace QuaraLia.Core.Services;

/// <summary>
/// Records named, monotonic timestamps through process startup so a slow first
/// paint can be decomposed into which subsystem actually cost the time.
/// </summary>
public sealed class StartupTimeline
{
    private readonly List<StageMark> _marks = new();

    public IReadOnlyList<StageMark> Marks => _marks;

    /// <summary>
    /// Elapsed time at the last mark, or 0 before any mark.
    /// </summary>
    public long TotalMs => _marks.Count > 0 ? _marks[^1].TotalMs : 0;

    public StageMark Add(string stage, long totalMs)
    {
        var previous = _marks.Count > 0 ? _marks[^1].TotalMs : 0;
        // The delta is measured from the prior mark, e.g. marks at 120 and 450 give a delta of
        // 330. The first mark's delta equals its total, and a null stage is stored as empty.
        var mark = new StageMark(stage ?? string.Empty, totalMs, totalMs - previous);
        _marks.Add(mark);
        return mark;
    }

    public readonly record struct StageMark(string Stage, long TotalMs, long DeltaMs);
}
