using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Process-wide seam for the <c>anomaly.report</c> RPC. The client-side service
/// is instance-scoped, the host handler is a static dispatch, so the handler
/// reaches the SHARED singleton store (the one <c>anomaly.stats</c> reads) rather
/// than a fresh instance pointed at the same file.
/// </summary>
public static class AnomalyReportCommand
{
    /// <summary>Production seam: resolve the shared singleton store. Logic is
    /// local-first only, so there is no bridge path to pass through.</summary>
    private static AnomalyStatsStore ResolveStore()
    {
        // The per-test override wins over the default override. Both null means a store built with
        // a null directory.
        var dir = StoreDirOverrideForTests ?? DefaultStoreDirOverrideForTests;
        lock (_storeGate)
        {
            // The cached store is replaced only when the directory string changes, so every caller
            // with the same directory shares one instance.
            if (_cachedStore is null || !string.Equals(_cachedStoreDir, dir, StringComparison.Ordinal))
            {
                _cachedStore = new AnomalyStatsStore(dir);
                _cachedStoreDir = dir;
            }
            return _cachedStore;
        }
    }

    internal static string? StoreDirOverrideForTests;

    internal static string? DefaultStoreDirOverrideForTests;

    private static AnomalyStatsStore? _cachedStore;

    private static string? _cachedStoreDir;

    private static readonly object _storeGate = new();

    /// <summary>Allowed values of the <c>source</c> field. A misspelled caller
    /// must be rejected rather than stored as a lookalike source.</summary>
    public static readonly IReadOnlySet<string> AllowedSources = new HashSet<string>(StringComparer.Ordinal)
    {
        "pwa",
    };

    /// <summary>Parses a pre-read PWA payload. Returns window-new vs window-repeat.</summary>
    public static bool ParseAndMerge(JsonElement payload)
    {
        // All validation runs before the store is resolved, so a rejected payload writes nothing.
        if (payload.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("anomaly.report requires a JSON object payload.");

        var runId = OptionalString(payload, "runId");
        if (string.IsNullOrWhiteSpace(runId))
            throw new ArgumentException("anomaly.report requires a non-empty 'runId'.");
        // Length is checked before the character scan, so an oversized runId is rejected without
        // scanning it.
        if (runId.Length > MaxRunIdLength)
            throw new ArgumentException(
                $"anomaly.report 'runId' must be at most {MaxRunIdLength} characters.");
        // Restrict runId to a conservative charset. Without this an untrusted
        // caller could smuggle control characters (newline, NUL, …) into the
        // JSONL key, which a future text/grep consumer of the dump would then
        // misparse — a forgery/ghost-row hazard on the local-first dump.
        if (!runId.All(IsRunIdChar))
            throw new ArgumentException(
                "anomaly.report 'runId' may contain only letters, digits, '-', '_', '.' and ':'.");

        var source = OptionalString(payload, "source");
        if (string.IsNullOrWhiteSpace(source))
            throw new ArgumentException("anomaly.report requires a non-empty 'source'.");
        // The comparison is ordinal, so "PWA" is rejected.
        if (!AllowedSources.Contains(source))
            throw new ArgumentException(
                $"anomaly.report 'source' must be one of: {string.Join(", ", AllowedSources)}.");

        if (!payload.TryGetProperty("absolute", out var absoluteEl) ||
            absoluteEl.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("anomaly.report requires an 'absolute' counters object.");

        // A missing, fractional or out-of-range counter reads as 0. Negatives clamp to 0. Example:
        // 2000000000 becomes 1000000000.
        var absolute = ReadCounters(absoluteEl);

        // Optional 'previous' absolutes so the tool can recover per-window deltas.
        // CLAMP previous against the current absolutes so the previous values
        // can never exceed the run's reported absolutes on any axis, which
        // defends the local-first store from acausal callers.
        AnomalyCounters? previous = null;
        // A 'previous' that is absent or not an object is ignored rather than rejected.
        if (payload.TryGetProperty("previous", out var previousEl) &&
            previousEl.ValueKind == JsonValueKind.Object)
            previous = ReadCounters(previousEl).Min(absolute);

        var startedUtc = OptionalDateTime(payload, "startedUtc");
        // A missing or unparseable startedUtc falls back to the current time instead of failing
        // the report.
        var start = startedUtc ?? DateTime.UtcNow;

        var store = ResolveStore();
        return store.MergeRun(runId, start, absolute, previous, source);
    }

    /// <summary>
    /// Counter-axis ceiling. Every counter read from a payload is clamped to
    /// the range 0..<see cref="MaxCounterValue"/> at the host boundary, so the
    /// persisted JSONL and the dump stay on a single comparable contract.
    /// </summary>
    internal const long MaxCounterValue = 1_000_000_000L;

    /// <summary>Maximum accepted length for the client-supplied <c>runId</c>.
    /// Caller-side identifiers are short, so this is a defensive cap against
    /// multi-megabyte JSONL rows.</summary>
    internal const int MaxRunIdLength = 128;

    private static bool IsRunIdChar(char c)
    {
        // char.IsLetterOrDigit accepts non-ASCII letters and digits too, for example 'é'.
        return char.IsLetterOrDigit(c) || c is '-' or '_' or '.' or ':';
    }

    private static string? OptionalString(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.String)
            return null;
        return prop.GetString();
    }

    private static long Bounded(JsonElement obj, string name)
    {
        if (obj.TryGetProperty(name, out var prop) &&
            prop.ValueKind == JsonValueKind.Number &&
            prop.TryGetInt64(out var v))
            return Math.Clamp(v, 0, MaxCounterValue);
        return 0;
    }

    /// <summary>Reads an absolute <see cref="AnomalyCounters"/> from a JSON
    /// object, applying the <see cref="MaxCounterValue"/> ceiling per axis so
    /// the host never accepts a value it could not represent faithfully.</summary>
    private static AnomalyCounters ReadCounters(JsonElement obj) =>
        new(
            Ticks: Bounded(obj, "ticks"),
            Hits: Bounded(obj, "hits"),
            Distinct: Bounded(obj, "distinct"),
            UiHits: Bounded(obj, "uiHits"),
            ContextHits: Bounded(obj, "contextHits"),
            DiskHits: Bounded(obj, "diskHits"),
            ConfirmedHits: Bounded(obj, "confirmedHits"),
            UnconfirmedHits: Bounded(obj, "unconfirmedHits"));

    private static DateTime? OptionalDateTime(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.String)
            return null;
        if (!prop.TryGetDateTime(out var dt))
            return null;
        // A timestamp without Z or an offset parses as unspecified and is shifted from the
        // machine's local time.
        return dt.ToUniversalTime();
    }
}
