namespace QuaraLia.Core.Services;

/// <summary>
/// Outcome of a standalone <c>depends_on</c> declaration call: whether it was
/// accepted, whether the declared list changed, the reason reported, and the
/// resulting dependency list.
/// </summary>
public readonly record struct SetDependenciesResult(
    bool Accepted,
    bool Changed,
    string Reason,
    IReadOnlyList<string> DependsOn);
