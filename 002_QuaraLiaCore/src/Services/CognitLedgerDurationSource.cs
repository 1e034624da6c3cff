namespace QuaraLia.Core.Services;

/// <summary>
/// The live road-builder observation source: durations out of the shared Cognit call ledger,
/// and late-answer records appended to it.
/// Telemetry never decides; a lost record is lost history, never a failed route.
/// </summary>
public sealed class CognitLedgerDurationSource : IRoleCallDurationSource
{
    private readonly CognitCallLedger _ledger;
    private readonly Func<DateTime> _clock;

    public CognitLedgerDurationSource(CognitCallLedger ledger, Func<DateTime>? clock = null)
    {
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _clock = clock ?? (static () => DateTime.UtcNow);
    }

    public IReadOnlyList<TimeSpan> RecentDurations(
        string machineId, string model, DateTime nowUtc, TimeSpan window)
    {
        // Late-answer records may carry a null MachineId or Model. Blank ids here would match
        // nothing useful, so they return an empty sample.
        if (string.IsNullOrEmpty(machineId) || string.IsNullOrEmpty(model)) { return Array.Empty<TimeSpan>(); }

        var found = new List<TimeSpan>();
        // A window longer than 366 days is silently clamped by LoadSince.
        foreach (var record in _ledger.LoadSince(nowUtc - window))
        {
            // These two outcomes stay out of the duration sample. LateAnswer records are kept, so
            // a late answer's full elapsed time does count.
            if (record.Outcome == CognitCallOutcome.OverBudget
                || record.Outcome == CognitCallOutcome.TransportUnavailable)
            {
                continue;
            }
            if (!string.Equals(record.MachineId, machineId, StringComparison.Ordinal)
                || !string.Equals(record.Model, model, StringComparison.Ordinal))
            {
                continue;
            }
            found.Add(TimeSpan.FromMilliseconds(record.DurationMs));
        }
        return found;
    }

    public void Record(RoleTarget target, TimeSpan elapsed)
    {
        // A late answer records its duration plus the road that actually served it.
        // No claimant: the Cognit id stays empty.
        var record = new CognitCallRecord
        {
            TimestampUtc = _clock(),
            Role = RoleTarget.CognitRole,
            CognitId = string.Empty,
            DurationMs = (long)elapsed.TotalMilliseconds,
            Outcome = CognitCallOutcome.LateAnswer,
            MachineId = string.IsNullOrEmpty(target.MachineId) ? null : target.MachineId,
            Model = string.IsNullOrEmpty(target.Model) ? null : target.Model,
        };
        // Ledger.Record already logs and swallows save failures, and its false result is ignored
        // here. This catch covers anything thrown outside that save block.
        try { _ledger.Record(record); }
        catch (Exception ex) { CoreDiagnostics.Log("LLM_ROUTER", "Late-answer ledger write failed: " + ex.Message); }
    }
}
