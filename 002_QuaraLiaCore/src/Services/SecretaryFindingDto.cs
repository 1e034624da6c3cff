namespace QuaraLia.Core.Services;

/// <summary>
/// A structured pending debt extracted from a chat sub-window, together with its
/// closure, materialization, precondition and delivery state.
/// </summary>
public sealed record SecretaryFindingDto(
    string Id,
    string ChatId,
    long FromSeq,
    long ToSeq,
    string Type,
    string DebtText,
    double Confidence,
    string DedupKey,
    DateTime CreatedAt,
    DateTime ExpiresAt,
    bool IsArchived = false,
    string Status = nameof(SecretaryFindingStatus.Open),
    string? ClosureOutcome = null,
    string? ClosureReason = null,
    string? ClosureEvidenceChatId = null,
    long? ClosureEvidenceFromSeq = null,
    long? ClosureEvidenceToSeq = null,
    string? ClosureEvidenceQuote = null,
    DateTime? ClosedAt = null,
    string? MaterializedKind = null,
    string? MaterializedItemId = null,
    DateTime? MaterializedAt = null,
    string? PreconditionKind = null,
    string? PreconditionRef = null,
    bool PreconditionSatisfied = false,
    DateTime? DeliveredAt = null,
    string? DeliveryId = null,
    string? RetirementSignal = null);
