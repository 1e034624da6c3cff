using System;
using System.Collections.Concurrent;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;
/// <summary>
/// Calculate API costs from token usage based on per-model pricing
/// </summary>
public class CostCalculator
{
    /// <summary>
    /// Get cost in USD for token usage with specific model
    /// </summary>
    public decimal ComputeUsd(TokenUsageRecord r, string modelId)
    {
        // A null modelId falls back to the model stored on the record.
        var price = PricingTable.GetPrice(modelId ?? r.Model);
        // Prices are per million tokens, and cache creation uses the 5-minute write rate. Example:
        // 1,000 input at 3 plus 500 output at 15 gives (3,000 + 7,500) / 1,000,000 = 0.0105 USD.
        return ((decimal)r.InputTokens * price.InputUsd +
                (decimal)r.CacheCreationTokens * price.CacheWrite5mUsd +
                (decimal)r.CacheReadTokens * price.CacheReadUsd +
                (decimal)r.OutputTokens * price.OutputUsd) / 1_000_000m;
    }

    /// <summary>
    /// Get cost in EUR for token usage with specific model
    /// </summary>
    public decimal ComputeEur(TokenUsageRecord r, string modelId)
    {
        // Uses the fixed rate below: 1.00 USD gives 0.92 EUR.
        return ComputeUsd(r, modelId) * UsdToEurRate;
    }

    /// <summary>
    /// Get cost in USD for total token count (DEPRECATED - use TokenUsageRecord with model)
    /// </summary>
    [Obsolete("Use ComputeUsd with TokenUsageRecord for per-model pricing")]
    public decimal TokensToUsd(long totalTokens, string? model = null)
    {
        // Flat fallback rate for backward compatibility
        return totalTokens * 3.0m / 1_000_000m;
    }

    /// <summary>
    /// Get cost in EUR (DEPRECATED - use ComputeEur)
    /// </summary>
    [Obsolete("Use ComputeEur with TokenUsageRecord for per-model pricing")]
    public decimal UsdToEur(decimal usd)
    {
        return usd * UsdToEurRate;
    }

    /// <summary>
    /// Get cost in EUR for total token count (DEPRECATED)
    /// </summary>
    [Obsolete("Use ComputeEur with TokenUsageRecord for per-model pricing")]
    public decimal TokensToEur(long totalTokens, string? model = null)
    {
        return UsdToEur(TokensToUsd(totalTokens, model));
    }

    /// <summary>
    /// Current USD to EUR conversion rate (update as needed)
    /// </summary>
    public const decimal UsdToEurRate = 0.92m;
}
