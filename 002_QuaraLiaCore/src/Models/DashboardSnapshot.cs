namespace QuaraLia.Core.Models;

/// <summary>One build of the secretary dashboard: a row per project and the UTC time it was built.</summary>
public sealed record DashboardSnapshot(IReadOnlyList<DashboardProjectRow> Projects, DateTime BuiltAtUtc);
