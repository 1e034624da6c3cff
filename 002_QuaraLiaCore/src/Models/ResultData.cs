namespace QuaraLia.Core.Models;

/// <summary>
/// The end-of-turn report a chat backend raises through OnCompleted: the CLI session id that
/// anchors a later resume, the model, the turn's token totals and the final API call's
/// context footprint (LastCall*), the error flag and the final result text.
/// </summary>
public sealed record ResultData(
    string? SessionId,
    string? Model,
    int InputTokens,
    int OutputTokens,
    int CacheReadTokens,
    int CacheCreationTokens,
    int ContextWindow,
    int LastCallInputTokens,
    int LastCallCacheReadTokens,
    int LastCallCacheCreationTokens,
    int LastCallOutputTokens,
    bool IsError,
    int? RetryTokenDelta,
    string? ResultText)
{
    /// <summary>Reasoning tokens, reported only by OpenAI-compatible providers.</summary>
    public int ReasoningTokens { get; init; }
}
