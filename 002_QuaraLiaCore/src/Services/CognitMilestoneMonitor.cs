using System.Collections.Concurrent;
using System.Globalization;

namespace QuaraLia.Core.Services;

/// <summary>
/// Core-owned milestone/roster-monitoring seam on CognitCallLedger: dumb,
/// port-agnostic watcher subscribing ONLY a CallRecorded notification stream
/// — NEVER CognitCallLedger's file or mechanism — builds the
/// CognitMetricsSnapshot via the PURE CognitMilestoneEvaluator.Evaluate, and
/// reacts exactly once per milestone event per cognit.
///
/// On milestone: enqueues an UNADDRESSED inbox alert (TeamCompletionNotifierService
/// EnqueueUnaddressed) reading "Cognit &lt;id&gt; completed &lt;n&gt; calls — post-analysis
/// slice ready", marks CognitMilestoneMarker.MilestoneAlreadyNotified, and
/// nothing else. On auto-retire: expresses the same retire the Drop
/// action applies (RoleAssignmentDaemonWriter.Apply(role, cognit:null,
/// unavailable:true)), records the retire reason, enqueues an unaddressed
/// alert and marks CognitMilestoneMarker.AlreadyAutoRetired.
/// </summary>
internal sealed class CognitMilestoneMonitor : IDisposable
{
    private const string LogCategory = "COGNIT_MILESTONE";

    private readonly ICognitCallLedgerSeam _ledger;
    private readonly TeamCompletionNotifierService _notifier;
    private readonly Func<string, string?> _resolveRoleForCognit;
    private readonly string _settingsDir;
    private readonly Func<DateTime> _clock;
    private readonly RetireAction _retire;
    /// <summary>
    /// There is one gate per cognit id, so two CallRecorded events for the same cognit cannot both
    /// read an unset marker and fire twice. Different cognits still evaluate in parallel. Entries
    /// are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _cognitGates = new();
    private int _disposed;

    public CognitMilestoneMonitor(
        ICognitCallLedgerSeam ledger,
        TeamCompletionNotifierService notifier,
        Func<string, string?> resolveRoleForCognit,
        string settingsDir,
        Func<DateTime>? clock = null,
        RetireAction? retire = null)
    {
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _notifier = notifier ?? throw new ArgumentNullException(nameof(notifier));
        _resolveRoleForCognit = resolveRoleForCognit ?? throw new ArgumentNullException(nameof(resolveRoleForCognit));
        _settingsDir = settingsDir ?? throw new ArgumentNullException(nameof(settingsDir));
        _clock = clock ?? (() => DateTime.UtcNow);
        _retire = retire ?? DefaultRetire;
        // Subscribed here and removed in Dispose. EvaluateCognit runs on whatever thread raises
        // CallRecorded.
        _ledger.CallRecorded += EvaluateCognit;
    }

    private static void DefaultRetire(string settingsDir, string role) =>
        RoleAssignmentDaemonWriter.Apply(settingsDir, role, cognit: null, unavailable: true);

    /// <summary>
    /// Core of the seam — internal so seam tests can drive it directly with an
    /// injected ICognitCallLedgerSeam + TeamCompletionNotifierService + clock.
    /// </summary>
    internal void EvaluateCognit(string cognitId)
    {
        // Every exception is logged and swallowed, so a failed evaluation never propagates back
        // into the ledger's event raise.
        try
        {
            if (string.IsNullOrEmpty(cognitId))
                return;

            lock (_cognitGates.GetOrAdd(cognitId, _ => new object()))
            {
                var snapshot = _ledger.ReadSnapshot(cognitId);
                if (snapshot is null)
                    return;   // no snapshot available — quiet skip, prior state intact

                var decision = CognitMilestoneEvaluator.Evaluate(snapshot.Value);

                if (decision.RaiseMilestone)
                    RaiseMilestone(cognitId, decision.Slice);

                // Both events can occur in one evaluation, and the milestone is always handled
                // first.
                if (decision.AutoRetire)
                    AutoRetire(cognitId, decision.Slice, decision.RetireReason!);
            }
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, $"Evaluate failed for cognit '{cognitId}': {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void RaiseMilestone(string cognitId, CognitMetricsSlice slice)
    {
        // Invariant culture keeps '.' as the decimal separator, and 0.### caps it at three places:
        // a ratio of 0.33333 reads "0.333" and 0.5 reads "0.5".
        var reading = string.Create(CultureInfo.InvariantCulture,
            $"Cognit {cognitId} completed {slice.Calls} calls — post-analysis slice ready. " +
            $"Slice: {slice.Calls} calls, {slice.Overruns} overruns, {slice.ClaudeFallbacks} Claude fallbacks, " +
            $"{slice.Errors} errors, bad-ratio {slice.BadRatio:0.###}.");
        _notifier.EnqueueUnaddressed(reading, _clock(), MilestoneFeatureId(cognitId));
        // Marked only after the alert is enqueued. If enqueueing throws, the marker stays unset
        // and the next call retries.
        _ledger.MarkMilestoneNotified(cognitId);
        CoreDiagnostics.Log(LogCategory, $"Milestone raised for cognit '{cognitId}' ({slice.Calls} calls).");
    }

    private void AutoRetire(string cognitId, CognitMetricsSlice slice, string reason)
    {
        var role = _resolveRoleForCognit(cognitId);
        if (string.IsNullOrEmpty(role))
        {
            // Marker is intentionally NOT marked here: leaving
            // AlreadyAutoRetired=false means the next real CallRecorded
            // re-evaluates AutoRetire and Apply() materializes the retire once
            // a role is assigned. NEVER retire a role Apply() can't resolve.
            CoreDiagnostics.Log(LogCategory, $"Auto-retire skipped for cognit '{cognitId}': no role currently routes to it ({slice.Calls} calls, bad-ratio {slice.BadRatio.ToString("0.###", CultureInfo.InvariantCulture)}).");
            return;
        }

        // Persist the retire REASON as a side effect of the auto-retire path.
        // Set BEFORE retiring so the marker is already populated by the time
        // any surface reads it.
        _ledger.RecordAutoRetireReason(cognitId, reason);
        // If the retire throws, the reason is already stored but AlreadyAutoRetired stays false,
        // so the next call retries the whole retire.
        _retire(_settingsDir, role);
        var reading = string.Create(CultureInfo.InvariantCulture,
            $"Cognit {cognitId} auto-retired from role {role}: {reason}");
        _notifier.EnqueueUnaddressed(reading, _clock(), RetireFeatureId(cognitId));
        _ledger.MarkAutoRetired(cognitId);
        CoreDiagnostics.Log(LogCategory, $"Cognit '{cognitId}' auto-retired from role '{role}'.");
    }

    /// <summary>
    /// Feature ids differ per cognit and per event kind, e.g. "cognit-milestone-abc" and
    /// "cognit-retire-abc".
    /// </summary>
    internal static string MilestoneFeatureId(string cognitId) => "cognit-milestone-" + cognitId;
    internal static string RetireFeatureId(string cognitId) => "cognit-retire-" + cognitId;

    public void Dispose()
    {
        // Only the first Dispose unsubscribes. Later calls, from any thread, return immediately.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _ledger.CallRecorded -= EvaluateCognit;
    }

    internal delegate void RetireAction(string settingsDir, string role);
}
