namespace QuaraLia.Core.Models;

/// <summary>
/// Input to the closure pass.
/// </summary>
public sealed record SecretaryClosureRequest(
    string ChatId,
    long FromSeq,
    long ToSeq,
    IReadOnlyList<ChatMessage> Messages,
    IReadOnlyList<SecretaryFinding> OpenFindings);

/// <summary>
/// A single closure signal emitted by the LLM.
/// </summary>
public sealed record SecretaryClosureSignal(
    string FindingId,
    SecretaryClosureOutcome Outcome,
    string Reason,
    double Confidence,
    SecretaryClosureEvidence? Evidence = null);

/// <summary>
/// Input to the classify pass.
/// </summary>
public sealed record SecretaryClassifyRequest(
    string ChatId,
    long FromSeq,
    long ToSeq,
    IReadOnlyList<ChatMessage> Messages);
