using System;
using System.Collections.Generic;

namespace QuaraLia.Core.Models;

/// <summary>
/// Result of scanning one project's reserved directory for junction-based leaks.
/// </summary>
public record ProjectScanResult
{
    /// <summary>
    /// Defaults to an empty array so an unset result never exposes null findings.
    /// </summary>
    public IReadOnlyList<ResourceLeakFinding> Findings { get; init; } = Array.Empty<ResourceLeakFinding>();
    public bool ScanIncomplete { get; init; }
    public ScanIncompleteReason ScanIncompleteReason { get; init; }
    public int VisitedDirectoryCount { get; init; }
}
