namespace QuaraLia.ViewModels;

/// <summary>One token-count block (Input/Output/CacheRead/CacheCreation).</summary>
public record TokenBlock(long Input, long Output, long CacheRead, long CacheCreation);

/// <summary>
/// A per-model row. Model is the raw model ID string.
/// </summary>
public record ModelTokenRow(string Model, TokenBlock Totals);

/// <summary>
/// Title and status of a backlog feature.
/// </summary>
public record BacklogFeatureInfo(string Title, string Status);
