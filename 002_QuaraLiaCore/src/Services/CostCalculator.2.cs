/*
 * Turns a token usage record into a cost in US dollars from per-model prices, and into euros at a
 * fixed rate; the older methods price a token total at one flat rate.
 */
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public class CostCalculator
{
    public decimal ComputeUsd(TokenUsageRecord r, string modelId)
    {
        // An explicit modelId wins over the model stored on the record.
        PricingTable.Price p = PricingTable.GetPrice(modelId ?? r.Model);
        // Prices are per million tokens: 2,000 input tokens at 3 give 2,000 × 3 / 1,000,000 =
        // 0.006.
        return (r.InputTokens * p.InputUsd
            + r.CacheCreationTokens * p.CacheWrite5mUsd
            + r.CacheReadTokens * p.CacheReadUsd
            + r.OutputTokens * p.OutputUsd) / 1_000_000m;
    }

    public decimal ComputeEur(TokenUsageRecord r, string modelId)
    {
        return ComputeUsd(r, modelId) * UsdToEurRate;
    }

    [Obsolete("Use ComputeUsd with TokenUsageRecord for per-model pricing")]
    public decimal TokensToUsd(long totalTokens, string? model = null)
    {
        return (decimal)totalTokens * 3.0M / 1_000_000M;
    }

    [Obsolete("Use ComputeEur with TokenUsageRecord for per-model pricing")]
    public decimal UsdToEur(decimal usd)
        => usd * UsdToEurRate;

    [Obsolete("Use ComputeEur with TokenUsageRecord for per-model pricing")]
    public decimal TokensToEur(long totalTokens, string? model = null)
        => UsdToEur(TokensToUsd(totalTokens, model));

    public const decimal UsdToEurRate = 0.92m;
}
