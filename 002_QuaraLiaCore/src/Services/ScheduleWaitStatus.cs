namespace QuaraLia.Core.Services;

/// <summary>
/// What the UI status line shows when work is scheduled but nothing is running yet.
/// </summary>
public sealed record ScheduleWaitStatus
{
    /// <summary>
    /// Stores both values as given. ExpectedFireAtUtc is optional.
    /// </summary>
    public ScheduleWaitStatus(IReadOnlyList<string> WaitingFor, DateTime? ExpectedFireAtUtc)
    {
        this.WaitingFor = WaitingFor;
        this.ExpectedFireAtUtc = ExpectedFireAtUtc;
    }

    public IReadOnlyList<string> WaitingFor { get; init; }

    public DateTime? ExpectedFireAtUtc { get; init; }
}
