namespace QuaraLia.Core.Abstractions;

using QuaraLia.Core.Models;

/// <summary>
/// Embedding-free semantic experience memory (no Qdrant / no embedding model).
/// Core callers resolve the per-project index path (.quaralia/experience-vectors.lance)
/// from workingDirectory; indexing is Core-side, search is the hot path consulted by
/// prompt injection.
/// </summary>
public interface IVectorMemory
{
    /// <summary>True once the engine bootstrapped successfully; false = degraded mode.</summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Sync experience_cases rows in the project ProjectDb into the vector index.
    /// Idempotent; failures are logged, never thrown.
    /// </summary>
    void IndexExperienceCases(string workingDirectory);

    /// <summary>Semantic k-NN; empty list when unavailable or nothing relevant.</summary>
    List<VectorSearchResult> Search(string projectPath, string query, int topK = 10,
        string? sourceTypeFilter = null);
}
