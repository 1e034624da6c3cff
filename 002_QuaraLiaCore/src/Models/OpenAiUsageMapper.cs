using QuaraLia.Core.Models;

namespace QuaraLia.Core.Models;

/// <summary>Converts <see cref="OpenAiUsage"/> to <see cref="ResultData"/>.</summary>
public static class OpenAiUsageMapper
{
    /// <summary>
    /// Maps OpenAI usage to <see cref="ResultData"/>.
    /// InputTokens = prompt - cached (normalized "fresh" tokens); CacheReadTokens = cached, capped at prompt.
    /// </summary>
    public static ResultData ToResultData(OpenAiUsage usage, string model)
    {
        ArgumentNullException.ThrowIfNull(usage);

        // Clamped to 0..prompt so fresh input never goes negative: prompt 1000 with cached 1200
        // gives cached 1000 and input 0.
        var cached = Math.Clamp(usage.CachedTokens ?? 0, 0, Math.Max(0, usage.PromptTokens));

        // Cache-write counts and the last-call context footprint are always 0 from this mapper.
        return new ResultData(
            SessionId: null,
            Model: model,
            InputTokens: Math.Max(0, usage.PromptTokens - cached),
            OutputTokens: Math.Max(0, usage.CompletionTokens),
            CacheReadTokens: cached,
            CacheCreationTokens: 0,
            ContextWindow: 0,
            LastCallInputTokens: 0,
            LastCallCacheReadTokens: 0,
            LastCallCacheCreationTokens: 0,
            LastCallOutputTokens: 0,
            IsError: false,
            RetryTokenDelta: null,
            ResultText: null)
        {
            ReasoningTokens = Math.Max(0, usage.ReasoningTokens ?? 0),
        };
    }
}
