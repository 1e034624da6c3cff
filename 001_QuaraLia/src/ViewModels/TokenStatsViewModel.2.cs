/*
 * Loads token usage records from the session's stats service on a background task, narrows them by
 * the selected time range and scope, and groups them by record type into rows. Each row carries
 * token and EUR cost averages and 95th-percentile values. Results are pushed to bindable
 * properties through RunOnUI. Every LoadAsync call cancels the previous run through the shared
 * `_loadCts`. Cancellation checks between stages, and again inside the UI callback, stop a
 * superseded run from overwriting newer results. Changing the scope or time-range index, or
 * running any of the three commands, starts a new load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;
using QuaraLia.Services;

namespace QuaraLia.ViewModels
{
    public class TokenStatsViewModel : ViewModelBase
    {
        private readonly ChatSessionViewModel _session;
        /// <summary>
        /// Source for the most recent load only; LoadAsync cancels and replaces it, so any earlier
        /// run sees its token cancelled and stops publishing.
        /// </summary>
        private CancellationTokenSource? _loadCts;

        private bool _isLoading;
        /// <summary>
        /// Starts as "NotCalibrated", so IsNotCalibrated is true and the cost texts are not forced
        /// to "—" before the first load finishes.
        /// </summary>
        private string _calibrationStatus = "NotCalibrated";
        private string _calibrationMessage = "";
        private decimal? _totalCostEur;
        private decimal? _totalCostUsd;
        private long? _totalTokens;
        private List<TokenStatsRow> _rows = new();
        private TokenStatsScope _selectedScope;
        private TokenStatsTimeRange _selectedTimeRange = TokenStatsTimeRange.All;
        private string _catalogDateText = "";
        private string? _errorMessage;

        // ── Properties ─────────────────────────────────────────

        public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }

        /// <summary>Calibration status: "NotCalibrated", "Calibrating", or "Calibrated".</summary>
        public string CalibrationStatus
        {
            get => _calibrationStatus;
            private set
            {
                // IsCalibrating, IsNotCalibrated and both cost texts are computed from this status
                // and have no fields of their own, so their change notifications are raised here
                // by hand.
                SetProperty(ref _calibrationStatus, value);
                OnPropertyChanged(nameof(IsCalibrating));
                OnPropertyChanged(nameof(IsNotCalibrated));
                OnPropertyChanged(nameof(TotalCostEurText));
                OnPropertyChanged(nameof(TotalCostUsdText));
            }
        }

        public bool IsCalibrating => CalibrationStatus == "Calibrating";
        public bool IsNotCalibrated => CalibrationStatus == "NotCalibrated";

        /// <summary>User-facing calibration message.</summary>
        public string CalibrationMessage
        {
            get => _calibrationMessage;
            private set { SetProperty(ref _calibrationMessage, value); }
        }

        /// <summary>
        /// Each total's setter also notifies its derived text property so bound labels refresh with
        /// the value.
        /// </summary>
        public decimal? TotalCostEur { get => _totalCostEur; private set { SetProperty(ref _totalCostEur, value); OnPropertyChanged(nameof(TotalCostEurText)); } }
        public decimal? TotalCostUsd { get => _totalCostUsd; private set { SetProperty(ref _totalCostUsd, value); OnPropertyChanged(nameof(TotalCostUsdText)); } }
        public long?    TotalTokens { get => _totalTokens; private set { SetProperty(ref _totalTokens, value); OnPropertyChanged(nameof(TotalTokensText)); } }

        /// <summary>
        /// Display-ready cost text: "—" when calibrating, "€X.XX" when calibrated, etc.
        /// </summary>
        public string TotalCostEurText => IsCalibrating ? "—" : (TotalCostEur.HasValue ? TotalCostEur.Value.ToString("€0.00") : "—");
        /// <summary>
        /// While calibrating, the text is "—" even if a total is known; otherwise a value such as
        /// 1.5m formats with two decimals, giving "$1.50".
        /// </summary>
        public string TotalCostUsdText => IsCalibrating ? "—" : (TotalCostUsd.HasValue ? TotalCostUsd.Value.ToString("$0.00") : "—");
        /// <summary>
        /// "N0" adds group separators and no decimals; for example, 12345 becomes "12,345" under a
        /// culture that uses commas.
        /// </summary>
        public string TotalTokensText => TotalTokens.HasValue ? TotalTokens.Value.ToString("N0") : "—";

        public List<TokenStatsRow> Rows { get => _rows; private set => SetProperty(ref _rows, value); }

        public TokenStatsScope SelectedScope
        {
            get => _selectedScope;
            set => SetProperty(ref _selectedScope, value);
        }

        /// <summary>
        /// Lets a selector bind by position; the int is cast straight to the enum. Selecting the
        /// same index returns early, so it does not reload; any other index updates the scope,
        /// notifies this property and starts a load that is not awaited.
        /// </summary>
        public int SelectedScopeIndex
        {
            get => (int)_selectedScope;
            set
            {
                if ((int)_selectedScope == value) return;
                SelectedScope = (TokenStatsScope)value;
                OnPropertyChanged(nameof(SelectedScopeIndex));
                // The task is discarded; LoadInternal catches its own exceptions and reports them
                // through ErrorMessage.
                _ = LoadAsync();
            }
        }

        /// <summary>Selected time range for filtering records.</summary>
        public TokenStatsTimeRange SelectedTimeRange
        {
            get => _selectedTimeRange;
            set => SetProperty(ref _selectedTimeRange, value);
        }

        /// <summary>
        /// Same pattern as SelectedScopeIndex: an unchanged index is ignored, and a new one sets
        /// the range and reloads.
        /// </summary>
        public int SelectedTimeRangeIndex
        {
            get => (int)_selectedTimeRange;
            set
            {
                if ((int)_selectedTimeRange == value) return;
                SelectedTimeRange = (TokenStatsTimeRange)value;
                OnPropertyChanged(nameof(SelectedTimeRangeIndex));
                _ = LoadAsync();
            }
        }

        public string CatalogDateText { get => _catalogDateText; private set => SetProperty(ref _catalogDateText, value); }

        public string? ErrorMessage { get => _errorMessage; private set { SetProperty(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); } }
        /// <summary>
        /// True for any non-empty message; the ErrorMessage setter raises its notification.
        /// </summary>
        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
        public RelayCommand RefreshCommand { get; }
        public RelayCommand ScopeChangedCommand { get; }
        public RelayCommand TimeRangeChangedCommand { get; }

        // ── Ctor ───────────────────────────────────────────────

        public TokenStatsViewModel(ChatSessionViewModel session)
        {
            _session = session;

            // All three commands do the same thing, a fresh LoadAsync whose task is dropped.
            RefreshCommand = new RelayCommand(() => _ = LoadAsync());
            ScopeChangedCommand = new RelayCommand(() => _ = LoadAsync());
            TimeRangeChangedCommand = new RelayCommand(() => _ = LoadAsync());
        }

        // ── Load ───────────────────────────────────────────────

        public Task LoadAsync()
        {
            // The old source is cancelled before it is disposed, so a run still in flight sees
            // cancellation rather than continuing to publish.
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            var cts = new CancellationTokenSource();
            _loadCts = cts;
            var ct = cts.Token;

            // The token is captured per call, so a later LoadAsync swaps `_loadCts` without
            // changing the token this run checks.
            return Task.Run(() => LoadInternal(ct));
        }

        private void LoadInternal(CancellationToken ct)
        {
            // Bound properties are only touched through RunOnUI, even though this method runs on a
            // pool thread.
            RunOnUI(() => { IsLoading = true; ErrorMessage = null; });

            try
            {
                var stats = _session.Services.TokenStats;
                // Without the stats service the load stops with an error; Rows and totals from any
                // earlier load stay as they were.
                if (stats == null)
                {
                    RunOnUI(() => { ErrorMessage = "Token stats service unavailable"; IsLoading = false; });
                    return;
                }

                var costCalc = _session.Services.CostCalculator;
                var ratioService = _session.Services.UsageRatio;
                // The from/to pair is computed for every range but only used by LoadRange; All
                // goes through LoadAll instead.
                var (from, to) = GetDateRange(_selectedTimeRange);

                var records = _selectedTimeRange == TokenStatsTimeRange.All
                    ? stats.LoadAll()
                    : stats.LoadRange(from, to);

                // An early return leaves IsLoading to the newer run, which has already set it to
                // true.
                if (ct.IsCancellationRequested) return;

                // Filter by scope
                records = FilterByScope(records);

                // An empty filtered list sums to 0, so TotalTokensText shows "0", not "—", once
                // loaded.
                var totalTokens = records.Sum(r => r.TotalTokens);

                if (ct.IsCancellationRequested) return;

                // Compute per-record type percentile stats, including pct-of-limit.
                var percentileDict = ratioService != null
                    ? stats.GetPercentilesWithPctByRecordType(records, ratioService)
                    : null;

                var rows = new List<TokenStatsRow>();

                if (percentileDict != null)
                {
                    foreach (var kvp in percentileDict)
                    {
                        decimal? costAvg = null, costP95 = null;
                        if (costCalc != null)
                        {
                            // The percentile dictionary holds token and percentage figures only,
                            // so costs are recomputed from the matching records. They are sorted
                            // ascending because GetDecimalPercentile expects sorted input.
                            var typeRecords = records.Where(r => r.RecordType == kvp.Key).ToList();
                            var costs = typeRecords.Select(r => costCalc.ComputeEur(r, r.Model)).OrderBy(v => v).ToList();
                            if (costs.Count > 0)
                            {
                                costAvg = costs.Average();
                                costP95 = GetDecimalPercentile(costs, 0.95);
                            }
                        }

                        // Avg and P95 are truncated to long by the cast; for example, 1234.9
                        // becomes 1234.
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
                        // Tokens are sorted ascending for GetPercentileValue. GroupBy yields no
                        // empty groups, so the count check only guards the percentile call.
                        var tokenValues = group.Select(r => (double)r.TotalTokens).OrderBy(t => t).ToList();
                        if (tokenValues.Count == 0) continue;

                        decimal? costAvg = null, costP95 = null;

                        if (costCalc != null)
                        {
                            var costs = group.Select(r => costCalc.ComputeEur(r, r.Model)).OrderBy(v => v).ToList();
                            if (costs.Count > 0)
                            {
                                costAvg = costs.Average();
                                costP95 = GetDecimalPercentile(costs, 0.95);
                            }
                        }

                        var avg = tokenValues.Average();
                        var p95 = GetPercentileValue(tokenValues, 0.95);

                        // This path has no usage ratio service, so the four percent-of-limit
                        // columns are left null.
                        rows.Add(new TokenStatsRow(
                            group.Key.ToString(),
                            tokenValues.Count,
                            (long)avg,
                            (long)p95,
                            costAvg,
                            costP95,
                            null,  // AvgSessionPct
                            null,  // P95SessionPct
                            null,  // AvgWeeklyPct
                            null)); // P95WeeklyPct
                    }
                }

                if (ct.IsCancellationRequested) return;

                // Compute totals from available records
                decimal? totalEur = null;
                decimal? totalUsd = null;

                // Totals stay null when there is no cost calculator or no records, which makes
                // both cost texts show "—".
                if (costCalc != null && records.Count > 0)
                {
                    totalEur = records.Sum(r => costCalc.ComputeEur(r, r.Model));
                    totalUsd = records.Sum(r => costCalc.ComputeUsd(r, r.Model));
                }

                // Calibration status
                string calibrationStatus;
                string calibrationMsg;
                if (ratioService != null)
                {
                    // The status string is the enum name; the message is empty when Ready and a
                    // generic notice for any status besides Calibrating.
                    calibrationStatus = ratioService.Status.ToString();
                    calibrationMsg = ratioService.Status switch
                    {
                        QuaraLia.Core.Models.CalibrationStatus.Calibrating => "Calibrating: collecting usage data…",
                        QuaraLia.Core.Models.CalibrationStatus.Ready => "",
                        _ => "Not calibrated yet"
                    };
                }
                else
                {
                    // A missing ratio service is reported as NotCalibrated, with its own message.
                    calibrationStatus = "NotCalibrated";
                    calibrationMsg = "Usage ratio service unavailable";
                }

                // The catalog date is rendered as yyyy-MM-dd.
                var catalogDate = $"Pricing catalog: {PricingTable.CatalogDate:yyyy-MM-dd}";

                RunOnUI(() =>
                {
                    // This is checked again on the UI thread, because a newer load may start
                    // between queueing this callback and running it; a stale result is then
                    // dropped whole.
                    if (ct.IsCancellationRequested) return;
                    Rows = rows;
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
                // A cancelled run ends silently, so a superseded load never shows an error; other
                // failures log the exception message and show a generic one.
                if (ct.IsCancellationRequested) return;
                DiagnosticLogger.Log("TOKEN_STATS_LOAD", ex.Message);
                RunOnUI(() => { ErrorMessage = "Failed to load token stats"; IsLoading = false; });
            }
        }

        // ── Filtering ──────────────────────────────────────────

        private List<TokenUsageRecord> FilterByScope(List<TokenUsageRecord> records)
        {
            // ThisChat with no current chat id yields an empty list rather than all records.
            // ThisProject matches ProjectPath to the working directory ignoring case. Any other
            // scope returns the input list unchanged.
            return _selectedScope switch
            {
                TokenStatsScope.ThisChat => string.IsNullOrEmpty(_session.CurrentChatId)
                    ? new List<TokenUsageRecord>()
                    : records.Where(r => r.ChatId == _session.CurrentChatId).ToList(),
                TokenStatsScope.ThisProject => records.Where(r =>
                    string.Equals(r.ProjectPath, _session.WorkingDirectory, StringComparison.OrdinalIgnoreCase)).ToList(),
                _ => records
            };
        }

        // ── Time range ─────────────────────────────────────────

        private static (DateTime from, DateTime to) GetDateRange(TokenStatsTimeRange range)
        {
            // All bounds are UTC. Today starts at midnight UTC of the current date, while
            // Last7Days and Last30Days are rolling spans ending now.
            var now = DateTime.UtcNow;
            return range switch
            {
                TokenStatsTimeRange.Today => (now.Date, now),
                TokenStatsTimeRange.Last7Days => (now.AddDays(-7), now),
                TokenStatsTimeRange.Last30Days => (now.AddDays(-30), now),
                _ => (DateTime.MinValue, now)
            };
        }

        // ── Helpers ────────────────────────────────────────────

        private static double GetPercentileValue(List<double> sortedValues, double percentile)
        {
            // Uses the nearest-rank rule on ascending input: index = ceil(p·n) − 1, clamped to the
            // list. For n=10 and p=0.95, ceil(9.5) − 1 = 9, the largest value. An empty list gives
            // 0, and a single value returns itself.
            if (sortedValues.Count == 0) return 0;
            if (sortedValues.Count == 1) return sortedValues[0];
            var index = (int)Math.Ceiling(percentile * sortedValues.Count) - 1;
            return sortedValues[Math.Max(0, Math.Min(index, sortedValues.Count - 1))];
        }

        /// <summary>
        /// Same nearest-rank rule as GetPercentileValue, for decimal costs; it also requires
        /// ascending input.
        /// </summary>
        private static decimal GetDecimalPercentile(List<decimal> sortedValues, double percentile)
        {
            if (sortedValues.Count == 0) return 0m;
            if (sortedValues.Count == 1) return sortedValues[0];
            var index = (int)Math.Ceiling(percentile * sortedValues.Count) - 1;
            return sortedValues[Math.Max(0, Math.Min(index, sortedValues.Count - 1))];
        }
    }
}
