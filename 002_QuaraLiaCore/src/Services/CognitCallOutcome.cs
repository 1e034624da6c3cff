namespace QuaraLia.Core.Services;

/// <summary>How one routed cognit (LLM role) call ended, as recorded in the call ledger.</summary>
public enum CognitCallOutcome
{
    /// <summary>The routed endpoint answered within budget.</summary>
    Ok,
    /// <summary>The endpoint answered, but past the role's time budget.</summary>
    OverBudget,
    /// <summary>The call went to the next endpoint in the chain.</summary>
    Fallback,
    /// <summary>The chain ended at the Claude CLI.</summary>
    ClaudeFallback,
    /// <summary>The endpoint failed with an error.</summary>
    Error,
    /// <summary>The mesh node serving the role was offline.</summary>
    MeshNodeOffline,
    /// <summary>No transport could carry the call.</summary>
    TransportUnavailable,
    /// <summary>An answer arrived after its caller had moved on (queue-level, no cognit).</summary>
    LateAnswer,
}
