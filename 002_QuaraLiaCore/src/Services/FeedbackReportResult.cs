namespace QuaraLia.Core.Services;

/// <summary>The feedback server's answer to a submitted report: its issue id, "new" or "duplicate", and whether the sender was verified.</summary>
public sealed record FeedbackReportResult(string? IssueId, string Status, bool Duplicate, bool Verified);
