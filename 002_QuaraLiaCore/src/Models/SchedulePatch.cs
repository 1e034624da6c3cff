namespace QuaraLia.Core.Models;

/// <summary>
/// Immutable set of optional edits to a schedule; each parameter defaults to null, so a patch names
/// only the fields it supplies.
/// </summary>
public sealed record SchedulePatch(
    string? Prompt = null,
    string? Notes = null,
    string? Alias = null,
    DateTime? NextFireAtUtc = null,
    int? IntervalSeconds = null,
    ScheduleTarget? Target = null,
    string? TargetChatId = null,
    string? Command = null,
    string? CommandWorkingDirectory = null,
    int? CommandTimeoutSeconds = null,
    bool? AllowWriteTools = null,
    bool? Enabled = null);
