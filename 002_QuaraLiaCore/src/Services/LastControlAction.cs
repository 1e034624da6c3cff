namespace QuaraLia.Core.Services;

/// <summary>
/// The most recent project-routed apply executed in this process, by any
/// channel/source: which verb, the effective project it routed to, when, and
/// which channel drove it. Same-process read — backs the NextTurn "if the user
/// concurs" wording and the crash-reconcile reason; peers/disk never asserted
/// byte-true (only the wire flag is sent).
/// </summary>
public readonly record struct LastControlAction(
    string? Verb,
    string? Source,
    DateTime UtcTime,
    string? ProjectPath);
