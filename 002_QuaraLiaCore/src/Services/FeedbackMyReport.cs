namespace QuaraLia.Core.Services;

/// <summary>
/// One of the user's own reports as the feedback server lists it: its status, the release it
/// shipped in, and the sortable cursor the inbox poller keeps its watermark by.
/// </summary>
public sealed record FeedbackMyReport(
    string Id,
    string? Title,
    string Status,
    string? ShippedInVersion,
    DateTime? ResolvedAt,
    string Cursor);
