/*
 * Builds the one-line banner text that summarizes incomplete leak scans. Up to three projects are
 * named by their last path segment, each with a short reason, and the rest are counted, then an
 * undercount warning is appended. With no scan list, the flag picks a generic message or empty
 * text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QuaraLia.Core.Models;

/// <summary>
/// A project whose leak scan failed or did not complete.
/// </summary>
public record ResourceLeakIncompleteScan
{
    public required string ProjectPath { get; init; }
    public required bool Failed { get; init; }
    public ScanIncompleteReason Reason { get; init; }
    public int VisitedDirectoryCount { get; init; }
    public string? FailureMessage { get; init; }
    
    /// <summary>
    /// Ends every banner built from a non-empty list.
    /// </summary>
    private const string Undercount = ", so this list may be an undercount.";

    public static string FormatIncompleteBanner(IReadOnlyList<ResourceLeakIncompleteScan>? scans, bool anyIncomplete)
    {
        if (scans is null || scans.Count == 0)
            return anyIncomplete
                ? "Scan incomplete — part of this sweep did not complete, so this list may be an undercount."
                : "";

        var items = scans
            .Take(3)
            .Select(s => $"{Leaf(s.ProjectPath)} ({ReasonText(s)})");
        var head = "Scan incomplete — " + string.Join(", ", items);
        // With five scans, three are named and this gives ", and 2 more".
        var over = scans.Count - 3;
        if (over > 0)
            head += $", and {over} more";
        return head + Undercount;
    }

    private static string ReasonText(ResourceLeakIncompleteScan scan)
    {
        // A failed scan reports failure whatever its Reason holds.
        if (scan.Failed)
            return "scan failed";
        return scan.Reason switch
        {
            ScanIncompleteReason.NodeBudget => "node budget",
            ScanIncompleteReason.TimeBudget => "time budget",
            ScanIncompleteReason.DepthCap => "depth cap",
            _ => "incomplete",
        };
    }

    private static string Leaf(string path)
    {
        // A whitespace-only path is returned unchanged, and null becomes empty text.
        if (string.IsNullOrWhiteSpace(path)) return path ?? "";
        var p = path.Trim();
        // Trailing separators are trimmed first so "repo/app/" yields "app"; if no name remains,
        // the trimmed path is shown instead.
        var name = Path.GetFileName(p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return string.IsNullOrEmpty(name) ? p : name;
    }
}
