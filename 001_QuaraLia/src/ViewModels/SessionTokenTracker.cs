/*
 * Holds token usage as per-model display text, plus totals for the last 24 hours, all time, per
 * model and turn count.
 */
using System.Collections.Generic;

namespace QuaraLia.ViewModels;

public record ModelTokenDisplay(string Model, string InputText, string OutputText, string CacheReadText, string CacheCreationText);

/// <summary>
/// Every property is required, so each initializer must set all four.
/// </summary>
public class TokenAggregation
{
    public required TokenBlock Last24h { get; init; }
    public required TokenBlock AllTime { get; init; }
    public required List<ModelTokenRow> ByModel { get; init; }
    public required int TurnCount { get; init; }
}
