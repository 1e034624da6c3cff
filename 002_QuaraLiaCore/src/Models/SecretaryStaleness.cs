namespace QuaraLia.Core.Models;

/// <summary>
/// A batch of staleness candidates — one proposal's open findings paired with
/// the TaskItems the secretary already proposed for them. The analysis LLM
/// reviews the batch and returns one <see cref="SecretaryStalenessVerdict"/>
/// per finding. <paramref name="ChatId"/> scopes the LLM call's session pool.
/// </summary>
public sealed record SecretaryStalenessRequest(
    string ChatId,
    IReadOnlyList<StaleProposalCandidates> Proposals);

/// <summary>
/// One open finding's retirement verdict. Mirrors the pattern-retirement
/// "no verdict means keep" contract: a finding the LLM omits, times out on, or
/// emits an unparseable body for yields no verdict and stays open.
/// <paramref name="SupersedingTaskId"/> is the TaskItem that absorbs the
/// finding's scope when the disposition is a retirement the LLM can name —
/// null when the disposition does not precede a task (refusal) or names none.
/// </summary>
public sealed record SecretaryStalenessVerdict(
    string FindingId,
    SecretaryStalenessDisposition Disposition,
    string? SupersedingTaskId,
    double Confidence,
    string Reason);
