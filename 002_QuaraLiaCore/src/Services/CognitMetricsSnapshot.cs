namespace QuaraLia.Core.Services;

/// <summary>
/// A deterministic count snapshot over ledger records selected through
/// <see cref="ICognitCallLedgerSeam.ReadSnapshot"/>. There is no I/O here and no
/// process-global state; the decision evaluator turns this bag into actions.
/// </summary>
/// <param name="TotalCalls">Records in scope.</param>
/// <param name="OverrunCount">Records that ran over budget.</param>
/// <param name="ClaudeFallbackCount">Records served by the Claude fallback.</param>
/// <param name="ErrorCount">Records that ended in an error.</param>
/// <param name="MilestoneAlreadyNotified">The durable milestone-notify marker has already been consumed.</param>
/// <param name="AlreadyAutoRetired">Idempotency for the auto-retire edge; mirrors <paramref name="MilestoneAlreadyNotified"/>.</param>
internal readonly record struct CognitMetricsSnapshot(
    int TotalCalls,
    int OverrunCount,
    int ClaudeFallbackCount,
    int ErrorCount,
    bool MilestoneAlreadyNotified,
    bool AlreadyAutoRetired);
