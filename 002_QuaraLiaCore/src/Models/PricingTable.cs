namespace QuaraLia.Core.Models;

/// <summary>
/// Hardcoded USD prices per million tokens for Claude models.
/// As of 2026-05-03.
/// </summary>
public static class PricingTable
{
    /// <summary>
    /// Keys match case-insensitively, and aliases like "opus" repeat the full ids' prices. Entries
    /// follow Price order: input 5.00 gives writes of 6.25 (1.25x) and 10.00 (2x), and reads of
    /// 0.50 (0.1x).
    /// </summary>
    private static readonly Dictionary<string, Price> _prices = new(StringComparer.OrdinalIgnoreCase)
    {
        // Opus 4.7 – $5/$25
        ["claude-opus-4-7"] = new(5.00m, 6.25m, 10.00m, 0.50m, 25.00m),
        ["opus"] = new(5.00m, 6.25m, 10.00m, 0.50m, 25.00m),

        // Opus 4.6 – $5/$25
        ["claude-opus-4-6"] = new(5.00m, 6.25m, 10.00m, 0.50m, 25.00m),

        // Sonnet 4.6 / 4.5 – $1/$5
        ["claude-sonnet-4-6"] = new(1.00m, 1.25m, 2.00m, 0.10m, 5.00m),
        ["sonnet"] = new(1.00m, 1.25m, 2.00m, 0.10m, 5.00m),
        ["claude-sonnet-4-5"] = new(1.00m, 1.25m, 2.00m, 0.10m, 5.00m),

        // Haiku 4.5 – $0.25/$1.25
        ["claude-haiku-4-5"] = new(0.25m, 0.3125m, 0.50m, 0.025m, 1.25m),
        ["haiku"] = new(0.25m, 0.3125m, 0.50m, 0.025m, 1.25m),
        ["claude-3-5-haiku"] = new(0.25m, 0.3125m, 0.50m, 0.025m, 1.25m),

        // Sonnet 3.5 (latest) – $3/$15
        ["claude-3-5-sonnet"] = new(3.00m, 3.75m, 6.00m, 0.30m, 15.00m),

        // Opus 3 – $15/$75
        ["claude-3-opus"] = new(15.00m, 18.75m, 30.00m, 1.50m, 75.00m),
    };

    /// <summary>
    /// Per-model prices: input, cache-write (5m and 1h), cache-read, output, in USD.
    /// </summary>
    public record Price(
        decimal InputUsd,
        decimal CacheWrite5mUsd,
        decimal CacheWrite1hUsd,
        decimal CacheReadUsd,
        decimal OutputUsd);

    /// <summary>
    /// As-of date for the hardcoded prices.
    /// </summary>
    public static DateTime CatalogDate => new(2026, 5, 3);

    /// <summary>
    /// All hardcoded prices (read-only view).
    /// </summary>
    public static IReadOnlyDictionary<string, Price> All => _prices;

    /// <summary>
    /// Returns the price for a model ID. Unknown models get zero-cost and a log
    /// warning so users see the gap instead of a silent $0 on a new or third-party model.
    /// </summary>
    public static Price GetPrice(string modelId)
    {
        // Returns a zero price rather than throwing, so costs come out as $0.
        if (string.IsNullOrEmpty(modelId))
        {
            CoreDiagnostics.Log("PRICING_FALLBACK", "modelId is null/empty, using zero-cost");
            return new Price(0, 0, 0, 0, 0);
        }

        if (_prices.TryGetValue(modelId, out var price))
            return price;

        // Only retried when a suffix was removed, so an unchanged id isn't looked up twice.
        var stripped = StripDateSuffix(modelId);
        if (stripped.Length != modelId.Length && _prices.TryGetValue(stripped, out var strippedPrice))
            return strippedPrice;

        // The substring fallback applies only to ids starting with "claude".
        if (modelId.StartsWith("claude", StringComparison.OrdinalIgnoreCase))
        {
            // Longest keys go first, so "claude-3-5-haiku-x" matches "claude-3-5-haiku", not
            // "haiku".
            foreach (var key in _prices.OrderByDescending(k => k.Key.Length))
            {
                if (modelId.Contains(key.Key, StringComparison.OrdinalIgnoreCase))
                    return key.Value;
            }
        }

        CoreDiagnostics.Log("PRICING_FALLBACK",
            $"No price found for model '{modelId}', using zero-cost (non-Claude model)");
        return new Price(0, 0, 0, 0, 0);
    }

    /// <summary>
    /// Strips only a dash plus exactly eight digits with something before it: "x-12345678" becomes
    /// "x", and "x-1234567a" stays unchanged.
    /// </summary>
    private static string StripDateSuffix(string modelId)
    {
        // Strip trailing -YYYYMMDD (e.g. claude-sonnet-4-20260514 -> claude-sonnet-4)
        if (modelId.Length > 9 && modelId[^9] == '-')
        {
            for (var i = modelId.Length - 8; i < modelId.Length; i++)
            {
                if (!char.IsDigit(modelId[i])) return modelId;
            }
            return modelId[..^9];
        }
        return modelId;
    }
}
