/*
 * Serves token-usage statistics to remote callers. Register binds five method names to private
 * handlers. Each handler reads optional values from the command's JSON params, loads records from
 * the shared TokenUsageStatsService, filters and aggregates them, and returns an anonymous object
 * as an already completed task. The cost and percentile handlers require chatId and accept both or
 * neither of from/to, defaulting to the last 30 days; the estimate handler always looks back 90
 * days. Cost fields are filled only when a CostCalculator was supplied, and ratio percentages only
 * when the provider yields a service; otherwise they come back null.
 */
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using System.Text.Json;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Exposes token usage statistics as remote RPC methods.
/// Registered methods: stats.byMachine, stats.byAccount, stats.cost,
/// stats.percentiles, stats.estimateNextStep.
/// </summary>
public sealed class MeshStatsService : IDisposable
{
    /// <summary>
    /// Required source of records for every handler, and of the MachineIdProvider reported by the
    /// byMachine and byAccount handlers.
    /// </summary>
    private readonly TokenUsageStatsService _stats;
    /// <summary>
    /// Optional; when null, every USD and EUR field in the responses is null instead of zero.
    /// </summary>
    private readonly CostCalculator? _costCalculator;
    /// <summary>
    /// Invoked afresh on each percentiles or estimate request, so each call uses whatever service
    /// the provider returns at that moment.
    /// </summary>
    private readonly Func<UsageRatioService>? _ratioProvider;

    /// <summary>
    /// Leaves both cost calculation and usage ratios switched off.
    /// </summary>
    public MeshStatsService(TokenUsageStatsService stats)
        : this(stats, null, null) { }

    public MeshStatsService(
        TokenUsageStatsService stats,
        CostCalculator? costCalculator,
        Func<UsageRatioService>? ratioProvider)
    {
        // Only stats is mandatory; the other two dependencies may be null and are checked at each
        // use.
        _stats = stats ?? throw new ArgumentNullException(nameof(stats));
        _costCalculator = costCalculator;
        _ratioProvider = ratioProvider;
    }

    /// <summary>
    /// Handlers can be reached only after this call; each is looked up by the exact name string
    /// given here.
    /// </summary>
    public void Register(MeshRouter router)
    {
        router.Register("stats.byMachine", HandleByMachine);
        router.Register("stats.byAccount", HandleByAccount);
        router.Register("stats.cost", HandleCost);
        router.Register("stats.percentiles", HandlePercentiles);
        router.Register("stats.estimateNextStep", HandleEstimateNextStep);
    }

    // --- stats.byMachine ---

    private Task<object?> HandleByMachine(MeshCommandFrame command, MeshConnectionContext ctx)
    {
        // The byMachine and byAccount handlers read fromUtc/toUtc, while the cost and percentile
        // handlers read from/to.
        var fromUtc = ParseOptionalDate(command.Params, "fromUtc");
        var toUtc = ParseOptionalDate(command.Params, "toUtc");
        // Either bound may be omitted; LoadStatsWindow decides how the window is applied.
        var records = LoadStatsWindow(_stats, fromUtc, toUtc);
        var list = _stats.GetByMachine(records);
        // When no provider is set, currentMachineId is null in the response.
        var machineId = _stats.MachineIdProvider?.Invoke();
        return Task.FromResult<object?>(new { machines = list, currentMachineId = machineId });
    }

    // --- stats.byAccount ---

    private Task<object?> HandleByAccount(MeshCommandFrame command, MeshConnectionContext ctx)
    {
        var fromUtc = ParseOptionalDate(command.Params, "fromUtc");
        var toUtc = ParseOptionalDate(command.Params, "toUtc");
        var records = LoadStatsWindow(_stats, fromUtc, toUtc);
        var list = _stats.GetByAccount(records);
        var machineId = _stats.MachineIdProvider?.Invoke();
        return Task.FromResult<object?>(new { accounts = list, currentMachineId = machineId });
    }

    // --- Helpers ---

    private static DateTime? ParseOptionalDate(JsonElement? @params, string propertyName)
    {
        // Missing or non-object params, a missing property, JSON null and an empty string all mean
        // "no bound"; only a non-string value or an unparsable string throws.
        if (@params is not { ValueKind: JsonValueKind.Object } p ||
            !p.TryGetProperty(propertyName, out var element))
        {
            return null;
        }

        if (element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (element.ValueKind != JsonValueKind.String)
        {
            throw new MeshErrorException("INVALID_PARAMS",
                $"'{propertyName}' must be a string date (ISO 8601)");
        }

        var value = element.GetString();
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        // RoundtripKind keeps zone information: a trailing Z gives DateTimeKind.Utc, and a value
        // without a zone stays Unspecified.
        if (!DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var date))
        {
            throw new MeshErrorException("INVALID_PARAMS",
                $"Invalid date format for '{propertyName}': {value}");
        }

        return date;
    }

    private static List<TokenUsageRecord> LoadStatsWindow(
        TokenUsageStatsService stats,
        DateTime? from, DateTime? to)
    {
        // Only when both bounds are present is the storage range query used; a single bound loads
        // everything and filters in memory.
        if (from.HasValue && to.HasValue)
        {
            return stats.LoadRange(from.Value, to.Value);
        }

        var all = stats.LoadAll();
        if (from.HasValue)
        {
            // Comparison is by calendar date, so time of day is ignored: a from of 15:30 still
            // keeps a record stamped 09:00 on the same day.
            all = all.Where(r => r.Timestamp.Date >= from.Value.Date).ToList();
        }

        if (to.HasValue)
        {
            all = all.Where(r => r.Timestamp.Date <= to.Value.Date).ToList();
        }

        return all;
    }

    /// <summary>
    /// A non-string value such as a number yields null rather than an error, unlike
    /// ParseOptionalDate.
    /// </summary>
    private static string? GetParamString(JsonElement? @params, string name)
    {
        if (@params is not { ValueKind: JsonValueKind.Object } p)
        {
            return null;
        }

        return p.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;
    }

    // --- stats.cost ---

    private Task<object?> HandleCost(MeshCommandFrame command, MeshConnectionContext ctx)
    {
        // An empty string counts as missing.
        var chatId = GetParamString(command.Params, "chatId");
        if (string.IsNullOrEmpty(chatId))
        {
            throw new MeshErrorException("INVALID_PARAMS", "chatId is required");
        }

        var projectPath = GetParamString(command.Params, "projectPath");
        var from = ParseOptionalDate(command.Params, "from");
        var to = ParseOptionalDate(command.Params, "to");

        // Exactly one bound supplied is rejected; supplying none falls back to the defaults below.
        if ((from.HasValue) != (to.HasValue))
        {
            throw new MeshErrorException("INVALID_PARAMS",
                "Both 'from' and 'to' are required when filtering by date");
        }

        // The default window is the 30 days ending now, in UTC.
        DateTime cutoff = from ?? DateTime.UtcNow.AddDays(-30);
        DateTime until = to ?? DateTime.UtcNow;

        var records = _stats.LoadRange(cutoff, until);
        // chatId must match exactly (ordinal), while projectPath below is compared ignoring case.
        records = records.Where(r => r.ChatId == chatId).ToList();
        if (!string.IsNullOrEmpty(projectPath))
        {
            records = records.Where(r => r.ProjectPath.Equals(projectPath, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        var costCalc = _costCalculator;
        // Casting each count to long before summing keeps large totals from overflowing an int
        // sum.
        long totalTokens = records.Sum(r => (long)r.TotalTokens);
        // Each record is priced with its own model, so mixed-model chats are summed correctly.
        decimal? totalUsd = costCalc is null ? null : records.Sum(r => costCalc.ComputeUsd(r, r.Model));
        decimal? totalEur = costCalc is null ? null : records.Sum(r => costCalc.ComputeEur(r, r.Model));

        // The enum key is sent as its name string via ToString.
        var byType = records.GroupBy(r => r.RecordType)
            .Select(g =>
            {
                long tokens = g.Sum(r => (long)r.TotalTokens);
                return new
                {
                    recordType = g.Key.ToString(),
                    count = g.Count(),
                    totalTokens = tokens,
                    usd = costCalc is null ? null : (decimal?)g.Sum(r => costCalc.ComputeUsd(r, r.Model)),
                    eur = costCalc is null ? null : (decimal?)g.Sum(r => costCalc.ComputeEur(r, r.Model)),
                };
            })
            .ToList();

        // Records with a null Model are grouped under "unknown", but the cost calls still receive
        // the null model.
        var byModel = records.GroupBy(r => r.Model ?? "unknown")
            .Select(g => new
            {
                model = g.Key,
                totalTokens = g.Sum(r => (long)r.TotalTokens),
                usd = costCalc is null ? null : (decimal?)g.Sum(r => costCalc.ComputeUsd(r, r.Model)),
                eur = costCalc is null ? null : (decimal?)g.Sum(r => costCalc.ComputeEur(r, r.Model)),
            })
            .ToList();

        // The echoed bounds use round-trip "o" format and show the defaults when the caller sent
        // none.
        return Task.FromResult<object?>(new
        {
            chatId,
            projectPath,
            from = cutoff.ToString("o"),
            to = until.ToString("o"),
            totalTokens,
            totalUsd,
            totalEur,
            byType,
            byModel,
        });
    }

    // --- stats.percentiles ---

    private Task<object?> HandlePercentiles(MeshCommandFrame command, MeshConnectionContext ctx)
    {
        var chatId = GetParamString(command.Params, "chatId");
        if (string.IsNullOrEmpty(chatId))
        {
            throw new MeshErrorException("INVALID_PARAMS", "chatId is required");
        }

        var projectPath = GetParamString(command.Params, "projectPath");
        var from = ParseOptionalDate(command.Params, "from");
        var to = ParseOptionalDate(command.Params, "to");

        if ((from.HasValue) != (to.HasValue))
        {
            throw new MeshErrorException("INVALID_PARAMS",
                "Both 'from' and 'to' are required when filtering by date");
        }

        var costCalc = _costCalculator;
        var ratioSvc = _ratioProvider?.Invoke();

        DateTime cutoff = from ?? DateTime.UtcNow.AddDays(-30);
        DateTime until = to ?? DateTime.UtcNow;

        var records = _stats.LoadRange(cutoff, until);
        records = records.Where(r => r.ChatId == chatId).ToList();
        if (!string.IsNullOrEmpty(projectPath))
        {
            records = records.Where(r => r.ProjectPath.Equals(projectPath, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        var stats = records.GroupBy(r => r.RecordType)
            .Select(g =>
            {
                // Sorting ascending lets the percentile index pick the value at that rank; a
                // negative index is treated as no data and yields 0.
                var tokens = g.OrderBy(r => r.TotalTokens).Select(r => (long)r.TotalTokens).ToList();
                int count = tokens.Count;
                // The mean is truncated to a long: token counts 100 and 101 give 100.5, reported
                // as 100.
                var mean = count > 0 ? (long)tokens.Average() : 0;
                int p95Idx = TokenUsageStatsService.GetPercentileIndex(count, 0.95);
                var p95 = p95Idx >= 0 ? (long)tokens[p95Idx] : 0;

                decimal? costEur = null;
                decimal? costEurP95 = null;
                if (costCalc is not null)
                {
                    // Costs are sorted on their own, so the p95 cost need not come from the same
                    // record as the p95 token count.
                    var eurs = g.Select(r => costCalc.ComputeEur(r, r.Model)).OrderBy(c => c).ToList();
                    costEur = count > 0 ? eurs.Average() : 0m;
                    int eurP95Idx = TokenUsageStatsService.GetPercentileIndex(count, 0.95);
                    costEurP95 = eurP95Idx >= 0 ? eurs[eurP95Idx] : 0m;
                }

                return new
                {
                    recordType = g.Key.ToString(),
                    count,
                    mean,
                    p95,
                    meanCostEur = costEur,
                    p95CostEur = costEurP95,
                    meanSessionPercent = ratioSvc?.GetSessionPercent(mean),
                    p95SessionPercent = ratioSvc?.GetSessionPercent(p95),
                    meanWeeklyPercent = ratioSvc?.GetWeeklyPercent(mean),
                    p95WeeklyPercent = ratioSvc?.GetWeeklyPercent(p95),
                };
            })
            .ToList();

        return Task.FromResult<object?>(new
        {
            chatId,
            projectPath,
            from = cutoff.ToString("o"),
            to = until.ToString("o"),
            stats,
            ratioStatus = ratioSvc is null
                ? new { status = "NotCalibrated", statusMessage = "Usage ratio service not available" }
                : new { status = ratioSvc.Status.ToString(), statusMessage = ratioSvc.StatusMessage },
        });
    }

    // --- stats.estimateNextStep ---

    private Task<object?> HandleEstimateNextStep(MeshCommandFrame command, MeshConnectionContext ctx)
    {
        var recordTypeStr = GetParamString(command.Params, "recordType");
        if (string.IsNullOrEmpty(recordTypeStr))
        {
            throw new MeshErrorException("INVALID_PARAMS", "recordType is required");
        }

        // Case is ignored, and Enum.TryParse also accepts a numeric string, which then matches
        // records by that underlying value.
        if (!Enum.TryParse<TokenUsageRecordType>(recordTypeStr, ignoreCase: true, out var recordType))
        {
            throw new MeshErrorException("INVALID_PARAMS", $"Invalid recordType: {recordTypeStr}");
        }

        var model = GetParamString(command.Params, "model");

        // This handler takes no date parameters; its history is always the last 90 days.
        var records = _stats.LoadRange(DateTime.UtcNow.AddDays(-90), DateTime.UtcNow)
            .Where(r => r.RecordType == recordType)
            .ToList();

        if (!string.IsNullOrEmpty(model))
        {
            // string.Equals handles records with a null Model, which never match a non-empty
            // filter.
            records = records.Where(r => string.Equals(r.Model, model, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        var tokens = records.OrderBy(r => r.TotalTokens).Select(r => (long)r.TotalTokens).ToList();
        int count = tokens.Count;
        int p95Idx = TokenUsageStatsService.GetPercentileIndex(count, 0.95);
        // The estimate is the 95th-percentile token count of matching history, and 0 when there is
        // none.
        var p95 = p95Idx >= 0 ? tokens[p95Idx] : 0L;

        decimal? costEur95 = null;
        var costCalc = _costCalculator;
        var ratioSvc = _ratioProvider?.Invoke();
        // The count check leaves p95CostEur null, not 0, when no history matches.
        if (costCalc is not null && count > 0)
        {
            var projCosts = records.Select(r => costCalc.ComputeEur(r, r.Model))
                .OrderBy(c => c).ToList();
            int costP95Idx = TokenUsageStatsService.GetPercentileIndex(count, 0.95);
            costEur95 = costP95Idx >= 0 ? projCosts[costP95Idx] : 0m;
        }

        return Task.FromResult<object?>(new
        {
            recordType = recordType.ToString(),
            model,
            estimatedTokens = p95,
            p95Tokens = p95,
            p95CostEur = costEur95,
            p95SessionPercent = ratioSvc?.GetSessionPercent(p95),
            p95WeeklyPercent = ratioSvc?.GetWeeklyPercent(p95),
            ratioStatus = ratioSvc is null
                ? new { status = "NotCalibrated", statusMessage = "Usage ratio service not available" }
                : new { status = ratioSvc.Status.ToString(), statusMessage = ratioSvc.StatusMessage },
        });
    }

    /// <summary>
    /// Holds nothing that needs releasing.
    /// </summary>
    public void Dispose()
    {
    }
}
