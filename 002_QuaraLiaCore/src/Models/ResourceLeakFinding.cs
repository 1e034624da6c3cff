namespace QuaraLia.Core.Models;

/// <summary>
/// One detected resource leak. Path-based signals carry path/detail;
/// process-based signals carry the process attribution.
/// </summary>
public record ResourceLeakFinding
{
    public required ResourceLeakSignal Signal { get; init; }
    public required string ProjectPath { get; init; }
    public required string ProjectName { get; init; }
    /// <summary>
    /// Which of these optional fields get set depends on Signal, so consumers must expect nulls.
    /// </summary>
    public string? OffendingPath { get; init; }
    public string? Detail { get; init; }
    public string? Code { get; init; }
    public int? Pid { get; init; }
    public string? ProcessName { get; init; }
    public TimeSpan? Age { get; init; }
    public double? CpuSeconds { get; init; }

}
