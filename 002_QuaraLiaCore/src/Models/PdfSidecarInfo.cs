/*
 * Plain settable metadata for a PDF and its sidecar, with non-null defaults except the optional
 * outline path.
 */
using System;

namespace QuaraLia.Core.Models;

/// <summary>Metadata describing a PDF and its sidecar data.</summary>
public sealed class PdfSidecarInfo
{
    public string SidecarPath { get; set; } = "";
    public string ContentHash { get; set; } = "";
    public int PageCount { get; set; }
    public bool HasTextLayer { get; set; }
    public string? OutlinePath { get; set; }
    /// <summary>
    /// Defaults to an empty array rather than null, so callers can iterate it without a null check.
    /// </summary>
    public int[] GraphicsPages { get; set; } = Array.Empty<int>();
}
