namespace QuaraLia.Core.Services;

/// <summary>
/// The head state of a stored chat, served without message bodies: the last seq handed out and
/// the running context summary with the message index it covers.
/// </summary>
public sealed record ChatHeadMeta(long LastAssignedSeq, string? RunningContextSummary, int LastSummarizedIndex);
