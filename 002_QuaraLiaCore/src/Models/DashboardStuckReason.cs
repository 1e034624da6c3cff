namespace QuaraLia.Core.Models;

public enum DashboardStuckReason
{
    Paused,
    PlanningFailed,
    BlockedByDependency
}
