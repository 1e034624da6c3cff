namespace QuaraLia.Core.Services;

/// <summary>
/// Read-only "bad to total" derivation over the metrics snapshot.
/// </summary>
/// <param name="Calls">Number of snapshot records in scope.</param>
/// <param name="Overruns">Subset of records served as over-budget.</param>
/// <param name="ClaudeFallbacks">Subset served by the Claude fallback while Cognit was assigned.</param>
/// <param name="Errors">Subset of terminal queue errors.</param>
/// <param name="BadRatio">
/// <c>(overruns + claudeFallbacks + errors) / calls</c>; <c>0</c> when
/// <paramref name="Calls"/> is <c>0</c>.
/// </param>
internal readonly record struct CognitMetricsSlice(
    int Calls,
    int Overruns,
    int ClaudeFallbacks,
    int Errors,
    double BadRatio);
