/*
 * Loads token usage records for the chat session and filters them by scope and time range. It then
 * turns them into either per-record-type rows with token and EUR cost averages and p95s, or
 * per-machine/per-account attribution rows, which may be merged with replies pulled from fleet
 * peers. The index setters and the three commands start LoadAsync, which cancels the previous load
 * and runs LoadInternal on a thread-pool thread. LoadInternal computes everything away from the UI
 * thread and publishes the observable properties together in one RunOnUI callback. That callback
 * re-checks cancellation, so a superseded load does not overwrite newer results.
 */
using System.Runtime.CompilerServices;

using QuaraLia.Infrastructure;
using QuaraLia.Core.Services;
using QuaraLia.Core.Models;
using QuaraLia.Services;

namespace QuaraLia.ViewModels;

public partial class TokenStatsViewModel : ViewModelBase
{
    /// <summary>
    /// Supplies the services (TokenStats, CostCalculator, UsageRatio, FleetStats,
    /// OwnMachineIdProvider) and the CurrentChatId and WorkingDirectory that the scope filter and
    /// the fleet request read.
    /// </summary>
    private readonly ChatSessionViewModel _session;
    /// <summary>
    /// Token source of the most recent load. LoadAsync cancels and disposes the previous one before
    /// replacing it, so a load that is still running sees its own token as cancelled.
    /// </summary>
    private CancellationTokenSource? _loadCts;

    // ── Observable state ──────────────────────────────────────────────────

    private string _calibrationStatus = "NotCalibrated";
    private bool _isLoading;
    private string _calibrationMessage = "";
    private decimal? _totalCostEur;
    private decimal? _totalCostUsd;
    private long? _totalTokens;
    private List<TokenStatsRow> _rows = new();
    private List<TokenAttributionRow> _attributionRows = new();
    private TokenStatsGrouping _selectedGrouping;
    private bool _isPartialView;
    private string _partialViewNotice = "";
    private bool _isFleetPulling;
    private TokenStatsScope _selectedScope;
    /// <summary>
    /// Defaults to All, so a load before any range is chosen uses LoadAll rather than LoadRange.
    /// </summary>
    private TokenStatsTimeRange _selectedTimeRange = TokenStatsTimeRange.All;
    private string _catalogDateText = "";
    private string? _errorMessage;

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public string CalibrationStatus
    {
        get => _calibrationStatus;
        // Also notifies the flags and cost texts derived from the status string; the cost texts
        // show "—" while calibrating even when totals exist.
        private set
        {
            SetProperty(ref _calibrationStatus, value);
            OnPropertyChanged(nameof(IsCalibrating));
            OnPropertyChanged(nameof(IsNotCalibrated));
            OnPropertyChanged(nameof(TotalCostEurText));
            OnPropertyChanged(nameof(TotalCostUsdText));
        }
    }

    /// <summary>
    /// The strings match because LoadInternal sets CalibrationStatus from the enum's ToString(), so
    /// CalibrationStatus.Calibrating becomes "Calibrating".
    /// </summary>
    public bool IsCalibrating => CalibrationStatus == "Calibrating";
    public bool IsNotCalibrated => CalibrationStatus == "NotCalibrated";

    public string CalibrationMessage
    {
        get => _calibrationMessage;
        private set => SetProperty(ref _calibrationMessage, value);
    }

    public decimal? TotalCostEur
    {
        get => _totalCostEur;
        private set
        {
            SetProperty(ref _totalCostEur, value);
            OnPropertyChanged(nameof(TotalCostEurText));
        }
    }

    public decimal? TotalCostUsd
    {
        get => _totalCostUsd;
        private set
        {
            SetProperty(ref _totalCostUsd, value);
            OnPropertyChanged(nameof(TotalCostUsdText));
        }
    }

    public long? TotalTokens
    {
        get => _totalTokens;
        private set
        {
            SetProperty(ref _totalTokens, value);
            OnPropertyChanged(nameof(TotalTokensText));
        }
    }

    /// <summary>
    /// A null total and the Calibrating state both give "—"; otherwise 3.5m renders as "€3.50",
    /// with the decimal separator taken from the current culture.
    /// </summary>
    public string TotalCostEurText =>
        CalibrationStatus == "Calibrating" ? "—" :
        TotalCostEur?.ToString("€0.00") ?? "—";

    public string TotalCostUsdText =>
        CalibrationStatus == "Calibrating" ? "—" :
        TotalCostUsd?.ToString("$0.00") ?? "—";

    /// <summary>
    /// N0 groups thousands by culture with no decimals, e.g. 1234567 becomes "1,234,567" under
    /// en-US; zero records give "0", not "—".
    /// </summary>
    public string TotalTokensText =>
        TotalTokens?.ToString("N0") ?? "—";

    public List<TokenStatsRow> Rows
    {
        get => _rows;
        private set => SetProperty(ref _rows, value);
    }

    public List<TokenAttributionRow> AttributionRows
    {
        get => _attributionRows;
        private set => SetProperty(ref _attributionRows, value);
    }

    public TokenStatsGrouping SelectedGrouping
    {
        get => _selectedGrouping;
        set => SetProperty(ref _selectedGrouping, value);
    }

    /// <summary>
    /// Index bridge for an index-based selector, cast straight to the enum.
    /// </summary>
    public int SelectedGroupingIndex
    {
        get => (int)_selectedGrouping;
        set
        {
            // Writing back the same index returns early, so no reload is started.
            if ((int)_selectedGrouping == value) return;
            SelectedGrouping = (TokenStatsGrouping)value;
            OnPropertyChanged(nameof(SelectedGroupingIndex));
            // Reset partial-view state when switching modes
            IsPartialView = false;
            PartialViewNotice = "";
            OnPropertyChanged(nameof(IsByRecordType));
            OnPropertyChanged(nameof(IsAttributionView));
            // The returned task is discarded; failures are caught inside LoadInternal's try block
            // and shown through ErrorMessage.
            LoadAsync();
        }
    }

    public bool IsPartialView
    {
        get => _isPartialView;
        private set => SetProperty(ref _isPartialView, value);
    }

    /// <summary>
    /// Exact complement of IsAttributionView and consistent with IsPartialGrouping, so exactly one
    /// of the two views is flagged at a time.
    /// </summary>
    public bool IsByRecordType => _selectedGrouping == TokenStatsGrouping.ByRecordType;

    public bool IsAttributionView => _selectedGrouping != TokenStatsGrouping.ByRecordType;

    public string PartialViewNotice
    {
        get => _partialViewNotice;
        private set => SetProperty(ref _partialViewNotice, value);
    }

    /// <summary>
    /// True while a fleet stats pull is in flight.
    /// </summary>
    public bool IsFleetPulling
    {
        get => _isFleetPulling;
        private set => SetProperty(ref _isFleetPulling, value);
    }

    public TokenStatsScope SelectedScope
    {
        get => _selectedScope;
        set => SetProperty(ref _selectedScope, value);
    }

    /// <summary>
    /// Unlike the grouping index, this leaves the partial-view flags alone; the next load's publish
    /// step overwrites them anyway.
    /// </summary>
    public int SelectedScopeIndex
    {
        get => (int)_selectedScope;
        set
        {
            if ((int)_selectedScope == value) return;
            SelectedScope = (TokenStatsScope)value;
            OnPropertyChanged(nameof(SelectedScopeIndex));
            LoadAsync();
        }
    }

    public TokenStatsTimeRange SelectedTimeRange
    {
        get => _selectedTimeRange;
        set => SetProperty(ref _selectedTimeRange, value);
    }

    /// <summary>
    /// Same pattern as the scope index: an equal value is ignored, a new one is stored and a reload
    /// starts.
    /// </summary>
    public int SelectedTimeRangeIndex
    {
        get => (int)_selectedTimeRange;
        set
        {
            if ((int)_selectedTimeRange == value) return;
            SelectedTimeRange = (TokenStatsTimeRange)value;
            OnPropertyChanged(nameof(SelectedTimeRangeIndex));
            LoadAsync();
        }
    }

    public string CatalogDateText
    {
        get => _catalogDateText;
        private set => SetProperty(ref _catalogDateText, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            SetProperty(ref _errorMessage, value);
            OnPropertyChanged(nameof(HasError));
        }
    }

    /// <summary>
    /// True for any non-empty message; a load clears it with null when it starts and on success.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    // ── Commands ──────────────────────────────────────────────────────────

    public RelayCommand RefreshCommand { get; }
    /// <summary>
    /// These only reload and read the already stored selection, because the SelectedScope and
    /// SelectedTimeRange setters themselves start no load.
    /// </summary>
    public RelayCommand ScopeChangedCommand { get; }
    public RelayCommand TimeRangeChangedCommand { get; }

    /// <summary>
    /// The constructor loads nothing; a caller has to invoke LoadAsync or a command to fill the
    /// view.
    /// </summary>
    public TokenStatsViewModel(ChatSessionViewModel session)
    {
        _session = session;

        RefreshCommand = new RelayCommand(() => LoadAsync());
        ScopeChangedCommand = new RelayCommand(() => LoadAsync());
        TimeRangeChangedCommand = new RelayCommand(() => LoadAsync());
    }

    // ── Load ──────────────────────────────────────────────────────────────

    public Task LoadAsync()
    {
        // Cancel any in-flight load
        _loadCts?.Cancel();
        // Cancel comes before Dispose so the superseded LoadInternal sees its token as cancelled
        // at its next check.
        _loadCts?.Dispose();

        // Held in a local so the lambda keeps this load's token even after a later call replaces
        // _loadCts.
        var cts = new CancellationTokenSource();
        _loadCts = cts;

        // The store reads and aggregation in LoadInternal are synchronous, so Task.Run keeps them
        // off the caller's thread.
        return Task.Run(() => LoadInternal(cts.Token));
    }

    private async Task LoadInternal(CancellationToken ct)
    {
        // Observable properties are only changed inside RunOnUI callbacks, never directly from
        // this worker thread.
        RunOnUI(() => { IsLoading = true; ErrorMessage = null; });

        try
        {
            // A missing stats service ends the load with an error message and leaves the previous
            // rows in place.
            var stats = _session.Services.TokenStats;
            if (stats == null)
            {
                RunOnUI(() => { ErrorMessage = "Token stats service unavailable"; IsLoading = false; });
                return;
            }

            var costCalc = _session.Services.CostCalculator;
            var ratioService = _session.Services.UsageRatio;
            // The grouping is read once, so this load builds one kind of rows throughout; a later
            // change starts a new load that cancels this one.
            var grouping = _selectedGrouping;
            // from and to are also computed for All (MinValue to now), because the fleet request
            // below passes them on.
            var (from, to) = GetDateRange(_selectedTimeRange);

            // The All range loads every record rather than asking for MinValue to now.
            var records = _selectedTimeRange == TokenStatsTimeRange.All
                ? stats.LoadAll()
                : stats.LoadRange(from, to);

            // Cancelled loads return without clearing IsLoading; the newer load that cancelled
            // them resets it when it publishes.
            if (ct.IsCancellationRequested) return;

            // Scope is applied before the totals, so token and cost totals cover the same records
            // as the rows.
            records = FilterByScope(records);

            var totalTokens = records.Sum(r => r.TotalTokens);

            if (ct.IsCancellationRequested) return;

            var rows = new List<TokenStatsRow>();
            List<TokenAttributionRow>? attributionRows = null;
            FleetMergeResult? fleet = null;

            // Machine and account groupings fill attributionRows and leave rows empty; the
            // record-type grouping does the reverse.
            if (IsPartialGrouping(grouping))
            {
                // Machine/account grouping: the local rows, merged with the fleet's replies when
                // the mesh is there to ask.
                attributionRows = BuildAttributionRows(grouping, stats, records);
                // Without a fleet service, fleet stays null and the published view is local-only,
                // with IsPartialView false.
                var fanout = _session.Services.FleetStats;
                if (fanout != null)
                {
                    // The finally block resets the pull flag even when the pull throws or is
                    // cancelled; the exception then reaches the outer catch.
                    RunOnUI(() => IsFleetPulling = true);
                    try
                    {
                        var (chatId, projectPath) = FleetScopeArgs();
                        // A missing provider or null id becomes "", which PullFleetMergeAsync
                        // replaces with the "local" sentinel.
                        fleet = await PullFleetMergeAsync(fanout, grouping, attributionRows,
                            _session.Services.OwnMachineIdProvider?.Invoke() ?? "", chatId, projectPath, from, to, ct);
                    }
                    finally
                    {
                        RunOnUI(() => IsFleetPulling = false);
                    }
                }
            }
            else
            {
                // Compute per-record type percentile stats, including pct-of-limit.
                var percentileDict = ratioService != null
                    ? stats.GetPercentilesWithPctByRecordType(records, ratioService)
                    : null;

                // With no ratio service the dictionary is null and the fallback computes token
                // percentiles here without pct-of-limit columns.
                if (percentileDict != null)
                {
                    foreach (var kvp in percentileDict)
                    {
                        // Cost stats re-filter the full record list for each record type, since
                        // the percentile dictionary holds token figures only.
                        var (costAvg, costP95) = CostStats(records.Where(r => r.RecordType == kvp.Key), costCalc);
                        // The casts to long truncate, so an average of 1234.9 tokens is shown as
                        // 1234.
                        rows.Add(new TokenStatsRow(
                            kvp.Key.ToString(),
                            kvp.Value.SampleCount,
                            (long)kvp.Value.Avg,
                            (long)kvp.Value.P95,
                            costAvg,
                            costP95,
                            kvp.Value.AvgSessionPct,
                            kvp.Value.P95SessionPct,
                            kvp.Value.AvgWeeklyPct,
                            kvp.Value.P95WeeklyPct));
                    }
                }
                else
                {
                    // Fallback: tokens only, no pct-of-limit
                    foreach (var group in records.GroupBy(r => r.RecordType))
                    {
                        // Sorted ascending because GetPercentileValue expects sorted input; a
                        // GroupBy group is never empty, so Average cannot fail here.
                        var tokenValues = group.Select(r => (double)r.TotalTokens).OrderBy(t => t).ToList();
                        var (costAvg, costP95) = CostStats(group, costCalc);
                        rows.Add(new TokenStatsRow(
                            group.Key.ToString(),
                            tokenValues.Count,
                            (long)tokenValues.Average(),
                            (long)GetPercentileValue(tokenValues, 0.95),
                            costAvg,
                            costP95,
                            null, null, null, null));
                    }
                }
            }

            if (ct.IsCancellationRequested) return;

            // Totals stay null, shown as "—", when there is no cost calculator or no record.
            decimal? totalEur = null;
            decimal? totalUsd = null;
            // An empty record list keeps the totals null, so they show "—" instead of "€0.00".
            if (costCalc != null && records.Count > 0)
            {
                // Each record is priced with its own Model, so mixed-model histories sum correctly
                // in both currencies.
                totalEur = records.Sum(r => costCalc.ComputeEur(r, r.Model));
                totalUsd = records.Sum(r => costCalc.ComputeUsd(r, r.Model));
            }

            var calibrationStatus = ratioService?.Status.ToString() ?? "NotCalibrated";
            var calibrationMsg = ratioService == null
                ? "Usage ratio service unavailable"
                : ratioService.Status switch
                {
                    QuaraLia.Core.Models.CalibrationStatus.Calibrating => "Calibrating: collecting usage data…",
                    QuaraLia.Core.Models.CalibrationStatus.Ready => "",
                    _ => "Not calibrated yet"
                };

            // Formatted as yyyy-MM-dd from the pricing table's catalog date.
            var catalogDate = $"Pricing catalog: {PricingTable.CatalogDate:yyyy-MM-dd}";

            RunOnUI(() =>
            {
                // Re-checked on the UI thread: a newer load may have started since.
                if (ct.IsCancellationRequested) return;
                // All results are assigned in one callback, so bindings never see rows from one
                // load with totals from another.
                Rows = rows;
                // Merged fleet rows replace the local attribution rows; in record-type mode both
                // are null and an empty list is published.
                AttributionRows = fleet != null ? fleet.Rows.ToList() : attributionRows ?? new();
                IsPartialView = fleet?.IsPartial ?? false;
                PartialViewNotice = fleet?.Notice ?? "";
                TotalTokens = totalTokens;
                TotalCostEur = totalEur;
                TotalCostUsd = totalUsd;
                ErrorMessage = null;
                CalibrationStatus = calibrationStatus;
                CalibrationMessage = calibrationMsg;
                CatalogDateText = catalogDate;
                IsLoading = false;
            });
        }
        catch (Exception ex)
        {
            // A load superseded by a newer one ends silently.
            if (ct.IsCancellationRequested) return;
            // Only the exception message is logged; the user sees a generic error.
            DiagnosticLogger.Log("TOKEN_STATS_LOAD", ex.Message);
            // Rows and totals from the previous successful load stay visible beside the error.
            RunOnUI(() => { ErrorMessage = "Failed to load token stats"; IsLoading = false; });
        }
    }

    /// <summary>Average and p95 cost (EUR) of the records, or nulls without a cost calculator.</summary>
    private static (decimal? Avg, decimal? P95) CostStats(IEnumerable<TokenUsageRecord> records, CostCalculator? costCalc)
    {
        // Nulls here render as missing cost columns rather than zero cost.
        if (costCalc == null) return (null, null);
        // Sorted ascending because GetDecimalPercentile expects sorted input.
        var costs = records.Select(r => costCalc.ComputeEur(r, r.Model)).OrderBy(v => v).ToList();
        // An empty set gives nulls; otherwise e.g. costs [1, 2, 3] give an average of 2 and a p95
        // of 3 under the nearest-rank rule.
        return costs.Count == 0 ? (null, null) : (costs.Average(), GetDecimalPercentile(costs, 0.95));
    }

    // ── Fleet merge orchestration (PURE, off-UI-thread) ───────────────────

    /// <summary>
    /// Resolve the session-level fleet scope arguments. chatId/projectPath map
    /// the Chat/Project scope to a request; null (service default) covers the
    /// All* scopes. Pure lookup of the VM's scope.
    /// </summary>
    private (string? chatId, string? projectPath) FleetScopeArgs()
        => _selectedScope switch
        {
            TokenStatsScope.ThisChat => (string.IsNullOrEmpty(_session.CurrentChatId) ? null : _session.CurrentChatId, null),
            TokenStatsScope.ThisProject => (null, string.IsNullOrEmpty(_session.WorkingDirectory) ? null : _session.WorkingDirectory),
            _ => (null, null),
        };

    /// <summary>
    /// Sentinel <c>machine_id</c> for the own-machine reply when the session
    /// has none configured. Only used if no real machine_id is set.
    /// </summary>
    private const string LocalSelfNodeId = "local";

    /// <summary>Sentinel DisplayName for the own-machine reply.</summary>
    private const string LocalSelfDisplayName = "This machine";

    /// <summary>
    /// Pull the fleet peers (off the UI thread via the async fanout) and merge
    /// them with the local-only rows with the own machine as the first reply.
    ///
    /// Returns <c>null</c> when:
    ///   - the grouping is neither by machine nor by account, or
    ///   - fleet stats are unsupported (no fanout).
    /// </summary>
    public static async Task<FleetMergeResult?> PullFleetMergeAsync(
        IFleetStatsFanout fleetStats,
        TokenStatsGrouping grouping,
        IReadOnlyList<TokenAttributionRow> localRows,
        string ownMachineId,
        string? chatId,
        string? projectPath,
        DateTime from,
        DateTime to,
        CancellationToken ct)
    {
        // The record-type grouping has no fleet view, so the method returns null and the caller
        // keeps local rows.
        if (grouping != TokenStatsGrouping.ByMachine && grouping != TokenStatsGrouping.ByAccount)
            return null;

        if (fleetStats is null)
            return null; // Fleet stats unsupported — no-op.

        // The own machine's reply wraps the local rows, labelled with the given id or "local" when
        // none is set.
        var self = new NodeStatsReply(
            string.IsNullOrEmpty(ownMachineId) ? LocalSelfNodeId : ownMachineId,
            LocalSelfDisplayName,
            localRows);

        // ConfigureAwait(false) leaves the continuation on the pool; the caller publishes the
        // result through RunOnUI.
        var (replies, unobserved) = await fleetStats.PullAsync(
            grouping, chatId, projectPath, from, to, ct).ConfigureAwait(false);

        // The own reply goes first, before the peer replies, and the list is sized for it plus all
        // peers.
        var all = new List<NodeStatsReply>(1 + replies.Count) { self };
        all.AddRange(replies);

        // The merge result carries the rows, IsPartial and Notice that LoadInternal publishes; the
        // unobserved peers are passed along for it.
        return FleetTokenStats.Merge(grouping, all, unobserved);
    }

    /// <summary>
    /// Whether a grouping mode is an attribution grouping that may show a
    /// partial (fleet) view; by-record-type views never do.
    /// </summary>
    public static bool IsPartialGrouping(TokenStatsGrouping grouping) =>
        grouping != TokenStatsGrouping.ByRecordType;

    /// <summary>
    /// Build local-only attribution rows for the machine/account grouping (no
    /// fleet). Pure function of the grouping + local stats.
    /// </summary>
    public static List<TokenAttributionRow> BuildAttributionRows(
        TokenStatsGrouping grouping,
        TokenUsageStatsService stats,
        List<TokenUsageRecord> records)
    {
        var attributionRows = new List<TokenAttributionRow>();
        // Any other grouping, such as ByRecordType, returns an empty list.
        switch (grouping)
        {
            case TokenStatsGrouping.ByMachine:
                // Each machine group becomes one row labelled by its machine id, with its
                // attribution flag and token totals copied as they are.
                foreach (var m in stats.GetByMachine(records))
                    attributionRows.Add(new TokenAttributionRow(
                        GroupLabel: m.MachineId,
                        IsAttributed: m.IsAttributed,
                        TurnCount: m.TurnCount,
                        TotalInput: m.TotalInput,
                        TotalOutput: m.TotalOutput,
                        TotalCacheRead: m.TotalCacheRead,
                        TotalCacheCreation: m.TotalCacheCreation,
                        TotalTokens: m.TotalTokens));
                break;
            case TokenStatsGrouping.ByAccount:
                // Same mapping by account, labelled with the account email.
                foreach (var a in stats.GetByAccount(records))
                    attributionRows.Add(new TokenAttributionRow(
                        GroupLabel: a.AccountEmail,
                        IsAttributed: a.IsAttributed,
                        TurnCount: a.TurnCount,
                        TotalInput: a.TotalInput,
                        TotalOutput: a.TotalOutput,
                        TotalCacheRead: a.TotalCacheRead,
                        TotalCacheCreation: a.TotalCacheCreation,
                        TotalTokens: a.TotalTokens));
                break;
        }
        return attributionRows;
    }

    // ── Scope filter ──────────────────────────────────────────────────────

    private List<TokenUsageRecord> FilterByScope(List<TokenUsageRecord> records)
    {
        // ThisChat with no current chat id yields no records rather than every record.
        return _selectedScope switch
        {
            TokenStatsScope.ThisChat => string.IsNullOrEmpty(_session.CurrentChatId)
                ? new List<TokenUsageRecord>()
                : records.Where(r => r.ChatId == _session.CurrentChatId).ToList(),
            TokenStatsScope.ThisProject => records.Where(r =>
                string.Equals(r.ProjectPath, _session.WorkingDirectory,
                    StringComparison.OrdinalIgnoreCase)).ToList(),
            _ => records, // AllHistory / AllProjects / AllMachines
        };
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    private static (DateTime from, DateTime to) GetDateRange(TokenStatsTimeRange range)
    {
        // Ranges are in UTC, so Today starts at UTC midnight, not local midnight.
        var now = DateTime.UtcNow;
        return range switch
        {
            TokenStatsTimeRange.Today => (now.Date, now),
            TokenStatsTimeRange.Last7Days => (now.AddDays(-7), now),
            TokenStatsTimeRange.Last30Days => (now.AddDays(-30), now),
            _ => (DateTime.MinValue, now),
        };
    }

    private static double GetPercentileValue(List<double> sortedValues, double percentile)
    {
        // An empty list gives 0 and a single value is its own percentile.
        if (sortedValues.Count == 0) return 0;
        if (sortedValues.Count == 1) return sortedValues[0];
        // Nearest-rank rule: for 10 sorted values, ceil(0.95 * 10) - 1 = 9 selects the largest;
        // the clamp keeps any percentile inside the list.
        int index = (int)Math.Ceiling(percentile * sortedValues.Count) - 1;
        return sortedValues[Math.Max(0, Math.Min(index, sortedValues.Count - 1))];
    }

    /// <summary>
    /// Same nearest-rank rule for decimals, used for EUR costs sorted ascending by CostStats.
    /// </summary>
    private static decimal GetDecimalPercentile(List<decimal> sortedValues, double percentile)
    {
        if (sortedValues.Count == 0) return 0;
        if (sortedValues.Count == 1) return sortedValues[0];
        int index = (int)Math.Ceiling(percentile * sortedValues.Count) - 1;
        return sortedValues[Math.Max(0, Math.Min(index, sortedValues.Count - 1))];
    }
}
