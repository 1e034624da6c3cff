using System.Linq;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Services;

/// <summary>
/// Concrete <see cref="ICognitCallLedgerSeam"/> over the real
/// <see cref="CognitCallLedger"/> + marker store. Keeps the decision calculators in
/// <c>QuaraLia.Core.Tests</c> testable without booting the Worker-targeted Queue library
/// into the test project.
/// </summary>
internal sealed class CognitCallLedgerSeam : ICognitCallLedgerSeam, IDisposable
{
    private readonly CognitCallLedger _ledger;
    private readonly CognitMilestoneMarkerStore _markers;
    private readonly Func<DateTime> _clock;
    private int _disposed;

    /// <inheritdoc />
    public event Action<string>? CallRecorded;

    /// <param name="clock"> UTC wall clock; injectable for the 366-day retention boundary test. </param>
    public CognitCallLedgerSeam(
        CognitCallLedger ledger,
        CognitMilestoneMarkerStore markers,
        Func<DateTime>? clock = null)
    {
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _markers = markers ?? throw new ArgumentNullException(nameof(markers));
        _clock = clock ?? (static () => DateTime.UtcNow);
        // Dispose removes this handler. Until then the ledger's event holds a reference to this
        // seam.
        _ledger.CallRecorded += OnLedgerCallRecorded;
    }

    private void OnLedgerCallRecorded(string cognitId) => CallRecorded?.Invoke(cognitId);

    public CognitMetricsSnapshot? ReadSnapshot(string cognitId)
    {
        if (string.IsNullOrEmpty(cognitId)) { return null; }
        var nowUtc = _clock();
        // This matches the ledger's 366-day horizon. LoadSince still clamps the window against the
        // ledger's own clock, not this one.
        var since = nowUtc.ToUniversalTime().AddDays(-CognitCallLedger.MaxLookbackDays);
        var all = _ledger.LoadSince(since);
        // LateAnswer has an empty CognitId and is queue-level; TransportUnavailable has
        // no claimant -- neither belongs in a per-Cognit metrics slice.
        var mine = all
            .Where(r => string.Equals(r.CognitId, cognitId, StringComparison.Ordinal))
            .Where(r => r.Outcome != CognitCallOutcome.LateAnswer)
            .Where(r => r.Outcome != CognitCallOutcome.TransportUnavailable)
            .ToList();
        // Null means no records for this Cognit. It is distinct from a snapshot of zero counts.
        if (mine.Count == 0) { return null; }

        var total = mine.Count;
        // Each record has one Outcome, so it lands in at most one bucket. Other outcomes count
        // only toward the total.
        var overruns = mine.Count(r => r.Outcome == CognitCallOutcome.OverBudget);
        var fallbacks = mine.Count(r => r.Outcome == CognitCallOutcome.ClaudeFallback);
        var errors = mine.Count(r => r.Outcome == CognitCallOutcome.Error);
        var marker = _markers.Read(cognitId);
        return new CognitMetricsSnapshot(
            total,
            overruns,
            fallbacks,
            errors,
            marker.MilestoneAlreadyNotified,
            marker.AlreadyAutoRetired);
    }

    public void MarkMilestoneNotified(string cognitId) => _markers.MarkMilestoneNotified(cognitId);

    public void RecordAutoRetireReason(string cognitId, string reason) =>
        _markers.RecordAutoRetireReason(cognitId, reason);

    public void MarkAutoRetired(string cognitId) => _markers.MarkAutoRetired(cognitId);

    public void Dispose()
    {
        // Only the first caller unsubscribes, even if Dispose races on several threads. Later
        // calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) { return; }
        _ledger.CallRecorded -= OnLedgerCallRecorded;
    }
}
