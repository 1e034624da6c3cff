namespace QuaraLia.Core.Services;

/// <summary>
/// What the milestone monitor needs of the cognit call ledger: a notification per recorded call,
/// a per-cognit metrics snapshot, and the milestone/auto-retire markers.
/// </summary>
internal interface ICognitCallLedgerSeam
{
    /// <summary>Raised with the cognit id after each recorded call.</summary>
    event Action<string>? CallRecorded;

    CognitMetricsSnapshot? ReadSnapshot(string cognitId);

    void MarkMilestoneNotified(string cognitId);

    void RecordAutoRetireReason(string cognitId, string reason);

    void MarkAutoRetired(string cognitId);
}
