namespace QuaraLia.Services;

/// <summary>One line of the health check: what was checked, whether it passed, and the detail.</summary>
public sealed record HealthCheckResult(string Name, bool Passed, string Detail);
