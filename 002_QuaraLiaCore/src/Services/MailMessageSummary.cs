namespace QuaraLia.Core.Services;

/// <summary>
/// One inbox row of a mail list. The fields after HasAttachments stay null when the cloud omits them.
/// </summary>
public sealed record MailMessageSummary(
    string Uid, string? From, string? Subject, DateTime? Date, bool Seen, bool HasAttachments,
    string? FromName = null, string? Preview = null, DateTime? DeleteAfterUtc = null, int? RetentionDaysLeft = null);
