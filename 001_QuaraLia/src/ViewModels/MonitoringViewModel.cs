namespace QuaraLia.ViewModels;

/// <summary>Une ligne de la synthèse tokens (par type d'enregistrement).</summary>
public record TokenStatsRow(
    string RecordType,
    int Count,
    long AvgTokens,
    long P95Tokens,
    decimal? AvgEur,
    decimal? P95Eur,
    double? AvgSessionPct,
    double? P95SessionPct,
    double? AvgWeeklyPct,
    double? P95WeeklyPct);

/// <summary>Une ligne de l'attribution tokens (par Assignation ou type).</summary>
public record TokenAttributionRow(
    string GroupLabel,
    bool IsAttributed,
    int TurnCount,
    long TotalInput,
    long TotalOutput,
    long TotalCacheRead,
    long TotalCacheCreation,
    long TotalTokens,
    string? SourceNode = null)
{
    /// <summary>Label à afficher dans le tableau WPF.</summary>
    public string DisplayLabel => IsAttributed
        ? GroupLabel
        : SourceNode != null ? $"UNATTRIBUTED @ {SourceNode}" : "UNATTRIBUTED";
}
