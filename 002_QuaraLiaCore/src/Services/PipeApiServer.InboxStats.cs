/*
 * Serves the inbox and token-usage statistics requests of the pipe API. Each handler takes the
 * request's JSON params element and returns an anonymous object for the response. The inbox
 * handlers validate their ids and call the InboxCoordinator, marshalling the call through the UI
 * dispatcher when one is available and otherwise running it on the calling thread. The stats
 * handlers load TokenUsageRecords from the stats service for a date window, narrow them by chat,
 * project, record type or model, and derive sums, percentiles, costs and usage-limit ratios. Cost
 * and ratio figures come back null when the optional cost calculator or usage ratio service is
 * absent. The file also holds static settings shared across the class, a chat-session adapter and
 * the ProjectScope result struct.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Security.Principal;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using QuaraLia.Core.Abstractions;
using System.Runtime.InteropServices;
using System.Collections.Immutable;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using TaskStatus = QuaraLia.Core.Models.TaskStatus;

namespace QuaraLia.Core.Services;

public sealed partial class PipeApiServer : IDisposable
{
    /// <summary>inbox.list: pending InboxItems for a single chat via the coordinator.</summary>
    private async Task<object?> HandleInboxList(JsonElement p)
    {
        // The coordinator is checked before any parameter, so a missing coordinator is reported
        // even when the params are also invalid.
        var coordinator = _inboxCoordinator
            ?? throw new InvalidOperationException("InboxCoordinator not available");
        var chatId = GetString(p, "chatId")
            ?? throw new ArgumentException("chatId is required");
        // Parsing and reformatting with "D" gives one canonical form for the coordinator. Braced,
        // unhyphenated or upper-case GUID text all become the lower-case 36-character hyphenated
        // string.
        if (!Guid.TryParse(chatId, out var chatGuid))
            throw new ArgumentException("chatId must be a valid GUID");
        chatId = chatGuid.ToString("D");

        // The field is copied once so the null check and the call use the same dispatcher
        // instance.
        var dispatcher = _uiDispatcher;
        IReadOnlyList<InboxItem> items;
        // When a dispatcher is available, the coordinator is read on the UI thread. Otherwise the
        // call runs directly on the pipe thread.
        if (dispatcher != null && dispatcher.IsAvailable)
        {
            items = await dispatcher.InvokeAsync(() => coordinator.ListPending(chatId));
        }
        else
        {
            items = coordinator.ListPending(chatId);
        }

        // The list is wrapped so the response serializes as an object with an items property, not
        // a bare array.
        return new { items };
    }

    /// <summary>inbox.cancel: cancels specific inbox items by id.</summary>
    private async Task<object?> HandleInboxCancel(JsonElement p)
    {
        var coordinator = _inboxCoordinator
            ?? throw new InvalidOperationException("InboxCoordinator not available");
        var chatId = GetString(p, "chatId")
            ?? throw new ArgumentException("chatId is required");
        if (!Guid.TryParse(chatId, out var chatGuid))
            throw new ArgumentException("chatId must be a valid GUID");
        chatId = chatGuid.ToString("D");

        // An empty id list is rejected here, so the coordinator is never called with nothing to
        // cancel.
        var ids = GetStringArray(p, "ids");
        if (ids.Count == 0)
            throw new ArgumentException("ids is required (non-empty array of inbox item ids)");

        var dispatcher = _uiDispatcher;
        int cancelled;
        if (dispatcher != null && dispatcher.IsAvailable)
        {
            // The result is the count the coordinator reports as cancelled, which may be fewer
            // than the ids sent.
            cancelled = await dispatcher.InvokeAsync(() => coordinator.CancelByIds(chatId, ids));
        }
        else
        {
            cancelled = coordinator.CancelByIds(chatId, ids);
        }

        return new { cancelled };
    }

    /// <summary>inbox.listAll: all pending InboxItems across all chats.</summary>
    private async Task<object?> HandleInboxListAll(JsonElement p)
    {
        var coordinator = _inboxCoordinator
            ?? throw new InvalidOperationException("InboxCoordinator not available");

        var dispatcher = _uiDispatcher;
        IReadOnlyList<InboxItem> items;
        if (dispatcher != null && dispatcher.IsAvailable)
        {
            // The only difference from inbox.list is that no chatId is read, so pending items of
            // every chat are returned.
            items = await dispatcher.InvokeAsync(() => coordinator.ListAllPending());
        }
        else
        {
            items = coordinator.ListAllPending();
        }

        return new { items };
    }

    /// <summary>inbox.dismiss: removes items by ID from their inbox.</summary>
    private async Task<object?> HandleInboxDismiss(JsonElement p)
    {
        var coordinator = _inboxCoordinator
            ?? throw new InvalidOperationException("InboxCoordinator not available");
        // No chatId is taken; each id is dismissed from whichever inbox holds it.
        var ids = GetStringArray(p, "ids");
        if (ids.Count == 0)
            throw new ArgumentException("ids is required (non-empty array of inbox item ids)");

        var dispatcher = _uiDispatcher;
        int dismissed;
        if (dispatcher != null && dispatcher.IsAvailable)
        {
            // The loop matches DismissIds but runs inside one dispatcher invocation, so every
            // dismissal happens in a single UI-thread turn instead of one turn per id.
            dismissed = await dispatcher.InvokeAsync(() =>
            {
                var count = 0;
                foreach (var id in ids)
                    count += coordinator.DismissById(id);
                return count;
            });
        }
        else
        {
            dismissed = DismissIds(coordinator, ids);
        }

        return new { dismissed };
    }

    /// <summary>
    /// Evaluated once, when the type initializes. The name is the fixed prefix followed by whatever
    /// GetUserIdentifier returns.
    /// </summary>
    public static readonly string PipeName = $"QuaraLia_API_{GetUserIdentifier()}";
    /// <summary>
    /// Responses use camelCase property names, and enums are written as camelCase strings, so
    /// FeatureStatus.PlanApproved serializes as "planApproved".
    /// </summary>
    private static readonly JsonSerializerOptions CompactJson = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };
    /// <summary>
    /// Cloning detaches the element from its JsonDocument, so this shared empty object stays
    /// readable for the life of the process.
    /// </summary>
    private static readonly JsonElement EmptyParamsObject = JsonDocument.Parse("{}").RootElement.Clone();
    private static readonly Dictionary<string, BacklogFeature> EmptyProjectLookup = new(StringComparer.Ordinal);
    private static readonly FeatureStatus[] AllowedApiStatuses =
    [
        FeatureStatus.Queued,
        FeatureStatus.Paused,
        FeatureStatus.Cancelled,
        FeatureStatus.PlanApproved
    ];
    /// <summary>
    /// Matching ignores case, so "Executor" and "executor" are both accepted.
    /// </summary>
    private static readonly HashSet<string> AllowedRoles = new(StringComparer.OrdinalIgnoreCase)
    {
        "executor", "analyst", "manager", "default"
    };
    private static readonly string LogsDir = Path.Combine(
        AppPaths.LocalStateRoot, "QuaraLia", "logs");
    private static readonly HashSet<string> ValidMouseButtons = new(StringComparer.OrdinalIgnoreCase)
    {
        "left", "right", "middle"
    };

    /// <summary>
    /// Per-project stats locks.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _statsLocks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Requires "case-" followed by one to five digits: "case-42" matches, while "case-123456" and
    /// "Case-1" do not.
    /// </summary>
    private static readonly Regex CaseIdRegex = new(@"^case-\d{1,5}$", RegexOptions.Compiled);
    /// <summary>
    /// Letters, digits and hyphens only; the + rejects an empty string, and spaces or underscores
    /// fail.
    /// </summary>
    private static readonly Regex VariantRegex = new(@"^[a-zA-Z0-9\-]+$", RegexOptions.Compiled);

    /// <summary>Dismisses inbox items by ID list. Returns the count of items actually removed.</summary>
    internal static int DismissIds(InboxCoordinator coordinator, IReadOnlyList<string> ids)
    {
        var dismissed = 0;
        foreach (var id in ids)
        {
            // DismissById returns a count, so the total reflects items actually removed; ids that
            // match nothing add zero.
            dismissed += coordinator.DismissById(id);
        }
        return dismissed;
    }

    /// <summary>Adapter: wraps IChatSession to implement IContextReadSession and IContextWriteSession.</summary>
    internal sealed class ChatSessionWriteAdapter : IContextWriteSession, IContextReadSession
    {
        private readonly IChatSession _session;
        public ChatSessionWriteAdapter(IChatSession session) => _session = session;

        /// <summary>
        /// Each read builds a new list of new snapshot objects from the current messages, including
        /// archived ones. A list obtained earlier does not reflect later SetArchived calls.
        /// </summary>
        public IReadOnlyList<IContextMessage> ContextMessages =>
            _session.Messages.Select(m => (IContextMessage)new ContextMessageSnapshot(m.Role, m.Text, m.IsArchived)).ToList();
        public string RunningContextSummary => _session.RunningContextSummary;
        public int LastSummarizedIndex => _session.LastSummarizedIndex;
        public string WorkingDirectory => _session.WorkingDirectory;
        public string CurrentChatId => _session.CurrentChatId;
        /// <summary>
        /// The index is into the full Messages list. An index outside 0..Count-1 is ignored without
        /// error.
        /// </summary>
        public void SetArchived(int fullIndex, bool archived) { var msgs = _session.Messages; if (fullIndex >= 0 && fullIndex < msgs.Count) msgs[fullIndex].IsArchived = archived; }
        public void UpdateRunningContextSummary(string summary, int newLastSummarizedIndex) => _session.UpdateRunningContextSummary(summary, newLastSummarizedIndex);
        public void MarkContextDigestDirty() => _session.MarkContextDigestDirty();
        /// <summary>
        /// Always saves the open tabs too.
        /// </summary>
        public void SaveChatHistory() => _session.SaveChatHistory(persistTabs: true);
        /// <summary>
        /// Intentionally does nothing for this adapter.
        /// </summary>
        public void RestartCliAfterArchive() { }
        public void AddThinkingEvent(ThinkingEvent evt) => _session.AddThinkingEvent(evt);
        /// <summary>
        /// Thinking events are flattened in message order, skipping messages that report none.
        /// </summary>
        public IReadOnlyList<ThinkingEvent> SnapshotThinkingEvents() => _session.Messages.Where(m => m.HasThinkingEvents).SelectMany(m => m.ThinkingEvents).ToList();
    }

    /// <summary>
    /// Result of resolving which project the API should target for a request.
    /// </summary>
    internal readonly partial struct ProjectScope
    {
        /// <summary>True when a project was successfully identified.</summary>
        public bool IsResolved { get; }

        /// <summary>The resolved project path (null when not resolved).</summary>
        public string? WorkingDirectory { get; }

        /// <summary>Human-readable explanation when unresolved or in daemon-only mode.</summary>
        public string? Reason { get; }

        /// <summary>True when the host runs without a main window (headless daemon).</summary>
        public bool DaemonHost { get; }

        /// <summary>True when the UI dispatcher is unavailable.</summary>
        public bool DispatcherUnavailable { get; }

        /// <summary>
        /// The constructor is private, so scopes are built only through factory methods; Resolved
        /// sets no reason and clears both host flags.
        /// </summary>
        private ProjectScope(bool resolved, string? workingDirectory, string? reason, bool daemonHost, bool dispatcherUnavailable)
        {
            IsResolved = resolved;
            WorkingDirectory = workingDirectory;
            Reason = reason;
            DaemonHost = daemonHost;
            DispatcherUnavailable = dispatcherUnavailable;
        }

        /// <summary>Creates a resolved scope for the given working directory.</summary>
        public static ProjectScope Resolved(string workingDirectory) =>
            new(true, workingDirectory, null, false, false);

    }

    /// <summary>
    /// Parses an optional ISO 8601 date string from the request payload.
    /// Returns null if the property is null, empty, or missing.
    /// Throws ArgumentException if the value cannot be parsed.
    /// </summary>
    internal static DateTime? ParseOptionalDate(JsonElement p, string propertyName)
    {
        // No params, a missing property, JSON null or empty string all mean "no bound". Any other
        // non-string kind, such as a number, is rejected.
        if (p.ValueKind != JsonValueKind.Object || !p.TryGetProperty(propertyName, out var dateEl) || dateEl.ValueKind == JsonValueKind.Null)
            return null;

        // Numbers, booleans, arrays and objects reach this check and are rejected.
        if (dateEl.ValueKind != JsonValueKind.String)
            throw new ArgumentException($"'{propertyName}' must be a string date (ISO 8601)");

        var dateStr = dateEl.GetString();
        // An empty string is treated the same as a missing bound.
        if (string.IsNullOrEmpty(dateStr))
            return null;

        // RoundtripKind keeps the zone the text carries: a trailing Z yields a Utc kind, and text
        // without zone information yields Unspecified.
        if (!DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var result))
            throw new ArgumentException($"Invalid date format for '{propertyName}': {dateStr}");

        return result;
    }

    /// <summary>stats.percentiles: returns p95 / p99 token and cost percentiles per TokenUsageRecordType group.</summary>
    internal Task<object?> HandleStatsPercentiles(JsonElement p)
    {
        // TryGetProperty throws if params is not a JSON object, and GetString throws if chatId is
        // present but not a string.
        var chatId = p.TryGetProperty("chatId", out var chatIdEl) ? chatIdEl.GetString() : null;
        if (string.IsNullOrEmpty(chatId))
            throw new ArgumentException("chatId is required");

        string? projectPath = p.TryGetProperty("projectPath", out var projectEl) ? projectEl.GetString() : null;

        var fromDate = ParseOptionalDate(p, "from");
        var toDate = ParseOptionalDate(p, "to");
        // The bounds go together: supplying only "from" or only "to" is an error, while supplying
        // neither falls back to the default window.
        if (fromDate.HasValue != toDate.HasValue)
            throw new ArgumentException("Both 'from' and 'to' are required when filtering by date");

        var stats = _tokenUsageStats;
        if (stats == null)
            throw new InvalidOperationException("TokenUsageStatsService not available");

        var costCalc = _costCalculator;
        var ratioSvc = _usageRatioService;

        // The default window is the 30 days ending now.
        var fromUtc = fromDate ?? DateTime.UtcNow.AddDays(-30);
        var toUtc = toDate ?? DateTime.UtcNow;

        var records = stats.LoadRange(fromUtc, toUtc);
        // chatId is compared ordinally and as given, without the GUID normalisation the inbox
        // handlers apply, so it must match the stored ChatId form exactly.
        records = [.. records.Where(r => r.ChatId == chatId)];
        if (!string.IsNullOrEmpty(projectPath))
            records = [.. records.Where(r => string.Equals(r.ProjectPath, projectPath, StringComparison.OrdinalIgnoreCase))];

        // Each RecordType present in the filtered records becomes one entry; a type with no
        // records in the window is omitted rather than reported with zeros.
        var groups = records.GroupBy(r => r.RecordType).Select(g =>
        {
            // Values are sorted ascending, so the index from GetPercentileIndex picks the token
            // count at that rank.
            var sorted = g.Select(r => TokenUsageStatsService.RecordInputTokens(r)).OrderBy(v => v).ToList();
            int n = sorted.Count;
            long p95val = n == 0 ? 0L : sorted[TokenUsageStatsService.GetPercentileIndex(n, 0.95)];
            long p99val = n == 0 ? 0L : sorted[TokenUsageStatsService.GetPercentileIndex(n, 0.99)];

            decimal? p95Dollar = null, p99Dollar = null;
            if (costCalc != null && n > 0)
            {
                var tokens = sorted.ToList();
                // The dollar list reuses the sorted token values, and every value is priced with
                // the Model of the group's first record.
                var dollars = tokens.Select(t => TokenUsageStatsService.ComputeCost(t, costCalc, g.First().Model)).OrderBy(d => d).ToList();
                p95Dollar = dollars.Count > 0 ? dollars[TokenUsageStatsService.GetPercentileIndex(n, 0.95)] : 0m;
                p99Dollar = dollars.Count > 0 ? dollars[TokenUsageStatsService.GetPercentileIndex(n, 0.99)] : 0m;
            }

            // Project % of 5h Session / % of Weekly Limit for p95 and p99
            var p95Session = ratioSvc?.GetSessionPercent(p95val);
            var p95Weekly = ratioSvc?.GetWeeklyPercent(p95val);
            var p99Session = ratioSvc?.GetSessionPercent(p99val);
            var p99Weekly = ratioSvc?.GetWeeklyPercent(p99val);

            return new
            {
                recordType = g.Key.ToString(),
                n,
                p95 = p95val,
                p99 = p99val,
                p95Dollar,
                p99Dollar,
                p95PctSession = p95Session,
                p95PctWeekly = p95Weekly,
                p99PctSession = p99Session,
                p99PctWeekly = p99Weekly
            };
        }).ToList();

        // Calibration diagnostics
        var calibrationInfo = ratioSvc == null
            ? new { status = "NotCalibrated", message = "Usage ratio service not available" }
            : new { status = ratioSvc.Status.ToString(), message = ratioSvc.StatusMessage };

        // The "o" format writes the window bounds as round-trip ISO 8601 text, including the
        // DateTime kind.
        return Task.FromResult<object?>(new { chatId, projectPath, from = fromUtc.ToString("o"), to = toUtc.ToString("o"), percentiles = groups, calibration = calibrationInfo });
    }

    /// <summary>stats.cost: monetary cost estimation per record type with optional project filter.
    /// Combines token usage data with CostCalculator rates.</summary>
    internal Task<object?> HandleStatsCost(JsonElement p)
    {
        var chatId = p.TryGetProperty("chatId", out var chatIdEl) ? chatIdEl.GetString() : null;
        if (string.IsNullOrEmpty(chatId))
            throw new ArgumentException("chatId is required");

        string? projectPath = p.TryGetProperty("projectPath", out var projectEl) ? projectEl.GetString() : null;

        var fromDate = ParseOptionalDate(p, "from");
        var toDate = ParseOptionalDate(p, "to");
        if (fromDate.HasValue != toDate.HasValue)
            throw new ArgumentException("Both 'from' and 'to' are required when filtering by date");

        var stats = _tokenUsageStats;
        if (stats == null)
            throw new InvalidOperationException("TokenUsageStatsService not available");

        var fromUtc = fromDate ?? DateTime.UtcNow.AddDays(-30);
        var toUtc = toDate ?? DateTime.UtcNow;

        var records = stats.LoadRange(fromUtc, toUtc);
        // As in stats.percentiles, chatId must match the stored ChatId exactly.
        records = [.. records.Where(r => r.ChatId == chatId)];
        if (!string.IsNullOrEmpty(projectPath))
            records = [.. records.Where(r => string.Equals(r.ProjectPath, projectPath, StringComparison.OrdinalIgnoreCase))];

        var costCalc = _costCalculator;

        // Despite the variable name, this is a sum of input tokens per RecordInputTokens, not a
        // count of records.
        var totalRows = records.Sum(r => TokenUsageStatsService.RecordInputTokens(r));
        // Costs are null, not zero, when no cost calculator is available. Fresh (entity) and cached
        // (generic) input tokens are priced separately, each with the record's own model.
        decimal? totalEntityCost = costCalc == null ? null : records.Sum(r => TokenUsageStatsService.ComputeCost(r.InputTokens, costCalc, r.Model));
        decimal? totalGenericCost = costCalc == null ? null : records.Sum(r => TokenUsageStatsService.ComputeCost((r.CacheReadTokens + r.CacheCreationTokens), costCalc, r.Model));

        // Per record type, records is the record count, and inputTokens is the token sum that the
        // overall total also uses.
        var byRecordType = records.GroupBy(r => r.RecordType).Select(g =>
        {
            long rows = g.Sum(r => TokenUsageStatsService.RecordInputTokens(r));
            decimal? entityCost = costCalc == null ? null : g.Sum(r => TokenUsageStatsService.ComputeCost(r.InputTokens, costCalc, r.Model));
            decimal? genericCost = costCalc == null ? null : g.Sum(r => TokenUsageStatsService.ComputeCost((r.CacheReadTokens + r.CacheCreationTokens), costCalc, r.Model));
            return new { recordType = g.Key.ToString(), records = g.Count(), inputTokens = rows, entityCost, genericCost };
        }).ToList();

        // Grouping is by the exact Model string, so models differing only in case form separate
        // groups. Each group is priced with its key.
        var byModel = records.GroupBy(r => r.Model).Select(g =>
        {
            long tokens = g.Sum(r => TokenUsageStatsService.RecordInputTokens(r));
            decimal? entityCost = costCalc == null ? null : g.Sum(r => TokenUsageStatsService.ComputeCost(r.InputTokens, costCalc, g.Key));
            decimal? genericCost = costCalc == null ? null : g.Sum(r => TokenUsageStatsService.ComputeCost((r.CacheReadTokens + r.CacheCreationTokens), costCalc, g.Key));
            return new { model = g.Key, inputTokens = tokens, entityCost, genericCost };
        }).ToList();

        return Task.FromResult<object?>(new
        {
            chatId, projectPath,
            from = fromUtc.ToString("o"), to = toUtc.ToString("o"),
            totalInputTokens = totalRows,
            totalEntityCost,
            totalGenericCost,
            byRecordType,
            byModel
        });
    }

    /// <summary>stats.estimateNextStep: P95 estimate for the next step plus projected usage percentages.</summary>
    internal Task<object?> HandleStatsEstimateNextStep(JsonElement p)
    {
        string? recordType = p.TryGetProperty("recordType", out var typeEl) ? typeEl.GetString() : null;
        if (string.IsNullOrEmpty(recordType))
            throw new ArgumentException("recordType is required");

        // The parse ignores case, so "summary" and "Summary" match the same member. Enum.TryParse
        // also accepts numeric text.
        if (!Enum.TryParse<TokenUsageRecordType>(recordType, ignoreCase: true, out var parsedType))
            throw new ArgumentException($"Invalid recordType: {recordType}");

        string? modelFilter = p.TryGetProperty("model", out var modelEl) ? modelEl.GetString() : null;

        var stats = _tokenUsageStats ?? throw new InvalidOperationException("TokenUsageStatsService not available");
        // A fixed 90-day lookback is used with no chat or project filter, so the estimate draws on
        // every chat's records of this type.
        var cutoff = DateTime.UtcNow.AddDays(-90);
        var records = stats.LoadRange(cutoff, DateTime.UtcNow)
            .Where(r => r.RecordType == parsedType).ToList();
        // The model filter ignores case, unlike the byModel grouping in stats.cost.
        if (!string.IsNullOrEmpty(modelFilter))
            records = [.. records.Where(r => string.Equals(r.Model, modelFilter, StringComparison.OrdinalIgnoreCase))];

        var sortedInputTokens = records.Select(r => TokenUsageStatsService.RecordInputTokens(r)).OrderBy(v => v).ToList();
        int n = sortedInputTokens.Count;
        int idx = TokenUsageStatsService.GetPercentileIndex(n, 0.95);
        // A negative index from GetPercentileIndex yields 0 tokens instead of an out-of-range
        // read.
        long p95Value = idx >= 0 ? sortedInputTokens[idx] : 0L;

        // Dollar P95
        var costCalc = _costCalculator;
        decimal? p95Dollar = null;
        if (costCalc != null && n > 0)
        {
            // Each record is priced with its own model, and the costs are sorted on their own. The
            // p95 dollar figure therefore need not come from the same record as p95Tokens.
            var dollarValues = records.Select(r => TokenUsageStatsService.ComputeCost(TokenUsageStatsService.RecordInputTokens(r), costCalc, r.Model))
                .OrderBy(v => v).ToList();
            int dIdx = TokenUsageStatsService.GetPercentileIndex(n, 0.95);
            p95Dollar = dIdx >= 0 ? dollarValues[dIdx] : 0m;
        }

        // Projected usage % from P95
        var ratioSvc = _usageRatioService;
        var sessionPercent = ratioSvc?.GetSessionPercent(p95Value);
        var weeklyPercent = ratioSvc?.GetWeeklyPercent(p95Value);
        // Same calibration shape as in stats.percentiles, so clients can parse both responses
        // alike.
        var calibrationInfo = ratioSvc == null
            ? new { status = "NotCalibrated", message = "Usage ratio service not available" }
            : new { status = ratioSvc.Status.ToString(), message = ratioSvc.StatusMessage };

        return Task.FromResult<object?>(new
        {
            recordType = parsedType.ToString(),
            model = modelFilter,
            sampleSize = n,
            p95Tokens = p95Value,
            p95Dollar,
            projectedSessionPercent = sessionPercent,
            projectedWeeklyPercent = weeklyPercent,
            calibration = calibrationInfo
        });
    }

    /// <summary>
    /// Loads the record snapshot for stats.byMachine / stats.byAccount.
    /// Uses the range loader when both bounds are given; otherwise loads all
    /// records and applies whichever bound was supplied.
    /// </summary>
    private static List<TokenUsageRecord> LoadStatsWindow(TokenUsageStatsService stats, DateTime? from, DateTime? to)
    {
        // With both bounds, LoadRange receives them exactly as given, times included.
        if (from.HasValue && to.HasValue)
            return stats.LoadRange(from.Value, to.Value);

        // With one bound or none, every record is loaded; with none, the whole history is
        // returned.
        var filtered = stats.LoadAll();
        // One-sided bounds compare calendar dates only. A "to" bound at any time of day therefore
        // keeps all records from that day.
        if (from.HasValue)
            filtered = [.. filtered.Where(r => r.Timestamp.Date >= from.Value.Date)];
        if (to.HasValue)
            filtered = [.. filtered.Where(r => r.Timestamp.Date <= to.Value.Date)];
        return filtered;
    }

    /// <summary>stats.byMachine: per-machine aggregation.</summary>
    internal Task<object?> HandleStatsByMachine(JsonElement p)
    {
        var stats = _tokenUsageStats ?? throw new InvalidOperationException("TokenUsageStatsService not available");
        // These handlers read "fromUtc" and "toUtc", not "from" and "to". Unlike the other stats
        // handlers, they accept a single bound.
        var fromUtc = ParseOptionalDate(p, "fromUtc");
        var toUtc = ParseOptionalDate(p, "toUtc");
        var summaries = stats.GetByMachine(LoadStatsWindow(stats, fromUtc, toUtc));
        // When the stats service has no MachineIdProvider, currentMachineId is null in the
        // response.
        var currentMachineId = stats.MachineIdProvider?.Invoke();
        return Task.FromResult<object?>(new { summaries, currentMachineId });
    }

    /// <summary>stats.byAccount: per-account aggregation.</summary>
    internal Task<object?> HandleStatsByAccount(JsonElement p)
    {
        var stats = _tokenUsageStats ?? throw new InvalidOperationException("TokenUsageStatsService not available");
        var fromUtc = ParseOptionalDate(p, "fromUtc");
        var toUtc = ParseOptionalDate(p, "toUtc");
        // The window is loaded the same way as in stats.byMachine, so both views cover the same
        // records for the same params.
        var summaries = stats.GetByAccount(LoadStatsWindow(stats, fromUtc, toUtc));
        var currentMachineId = stats.MachineIdProvider?.Invoke();
        return Task.FromResult<object?>(new { summaries, currentMachineId });
    }
}
