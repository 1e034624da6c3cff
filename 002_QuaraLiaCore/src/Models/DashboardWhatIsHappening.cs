namespace QuaraLia.Core.Models;

/// <summary>
/// The dashboard's "What's happening" block for one project: up to three lines each of the tasks
/// running now, queued next, closed in the last 24 hours and stuck, each list with its own total.
/// </summary>
public sealed record DashboardWhatIsHappening(
    IReadOnlyList<DashboardActivityLine> Now, CountFigure NowTotal,
    IReadOnlyList<DashboardActivityLine> Queued, CountFigure QueuedTotal,
    IReadOnlyList<DashboardActivityLine> Closed, CountFigure ClosedTotal,
    IReadOnlyList<DashboardActivityLine> Stuck, CountFigure StuckTotal)
{
    /// <summary>The block when the project's tasks could not be read: no lines, every total unknown.</summary>
    public static DashboardWhatIsHappening AllUnknown { get; } = new(
        Array.Empty<DashboardActivityLine>(), CountFigure.Unknown,
        Array.Empty<DashboardActivityLine>(), CountFigure.Unknown,
        Array.Empty<DashboardActivityLine>(), CountFigure.Unknown,
        Array.Empty<DashboardActivityLine>(), CountFigure.Unknown);
}
