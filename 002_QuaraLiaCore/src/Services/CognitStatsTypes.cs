/*
 * Records holding the data that CognitStatsReport renders: one for aggregate statistics per role
 * and cognit, and one for a single call.
 */
namespace QuaraLia.Core.Services;

/// <summary>
/// The ratio fields are fractions that Pct turns into whole percentages. CognitId is not rendered.
/// </summary>
public sealed record CognitStatRow(
    string Role,
    string CognitId,
    string CognitLabel,
    int Calls,
    long P50Ms,
    long P90Ms,
    double OkRatio,
    double OverBudgetRatio,
    double ClaudeFallbackRatio,
    double ErrorRatio,
    double TransportUnavailableRatio,
    int CallsWithTokens,
    long SumPromptTokens,
    long SumCompletionTokens,
    double AvgPromptTokens,
    double AvgCompletionTokens);

/// <summary>
/// A null token count prints as a dash.
/// </summary>
public sealed record CognitCallRow(
    DateTime TimestampUtc,
    string Role,
    string CognitId,
    string CognitLabel,
    long DurationMs,
    CognitCallOutcome Outcome,
    int? PromptTokens,
    int? CompletionTokens);
