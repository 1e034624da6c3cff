using QuaraLia.Core.Models;
using System.Collections.Generic;
using System.Windows.Media;

namespace QuaraLia.Services;

/// <summary>The chip's badge content — the text, a brush resource key, and whether
/// the unreachable marker is shown; no WPF button type leaks into it.</summary>
public readonly record struct ActivityBadge(string Text, string BrushKey, bool ShowUnreachableMarker);

/// <summary>One host's group of activity rows with its reachability label and color.</summary>
public sealed class HostActivityGroup
{
    public string HostName { get; init; } = "";
    public string StateText { get; init; } = "";
    /// <summary>
    /// Gray stays until a caller supplies a reachability brush.
    /// </summary>
    public Brush StateBrush { get; init; } = Brushes.Gray;
    /// <summary>
    /// This defaults to false, so a group built without setting it shows the unknown block whatever
    /// Items holds.
    /// </summary>
    public bool IsReachable { get; init; }
    public IReadOnlyList<HostActivityRow> Items { get; init; } = System.Array.Empty<HostActivityRow>();
    public string UnknownText { get; init; } = "";

    // Three mutually exclusive display modes, exposed as plain bool properties so XAML
    // can bind the same block to a ListBox instead of a Value-to-Converter/Style.
    public bool ShowUnknown => !IsReachable;
    /// <summary>
    /// Items.Count is read directly, so Items must not be null. The empty default covers
    /// initializers that omit it.
    /// </summary>
    public bool ShowEmpty => IsReachable && Items.Count == 0;
    public bool ShowItems => IsReachable && Items.Count > 0;
}

public sealed class HostActivityRow { public string Text { get; init; } = ""; }

/// <summary>One resolved verdict row — ActionLabel/Reason are plain display strings; DotBrush
/// colors the status dot.</summary>
public sealed class SafetyVerdictRow
{
    public string ActionLabel { get; init; } = "";
    public string Reason { get; init; } = "";
    public Brush DotBrush { get; init; } = Brushes.Gray;
}
