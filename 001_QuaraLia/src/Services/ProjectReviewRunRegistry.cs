using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Services;

/// <summary>
/// Shared per-project registry of <see cref="ProjectReviewService"/> instances. Every chat
/// that resolves to the same project shares one instance, and at most one chat at a time
/// holds the in-process claim for a given <c>(kind, project)</c>.
/// </summary>
internal sealed class ProjectReviewRunRegistry
{
    private readonly Func<AuditKind, string, ProjectReviewService> _serviceFactory;
    private readonly object _lock = new();
    private readonly Dictionary<(AuditKind Kind, string Key), ProjectReviewService> _services = new();
    private readonly HashSet<(AuditKind Kind, string Key)> _claimed = new();

    public ProjectReviewRunRegistry(Func<AuditKind, string, ProjectReviewService> serviceFactory)
    {
        _serviceFactory = serviceFactory;
    }

    /// <summary>
    /// Claim the in-process slot for a review of <paramref name="kind"/> against
    /// <paramref name="projectPath"/> and return the shared service. Returns
    /// <c>false</c> if a sibling chat is already running for the same <c>(kind,
    /// project)</c>; on success the caller MUST pair with one <see cref="Release"/>
    /// call in a <c>finally</c>.
    /// </summary>
    public bool TryClaim(AuditKind kind, string projectPath, out ProjectReviewService service)
    {
        // Entries are keyed by the canonical path, but the factory receives the path exactly as
        // the first caller passed it.
        var key = (kind, PathHelper.CanonicalPathKeySafe(projectPath));
        lock (_lock)
        {
            // The shared service is returned even when the claim fails. Services are never
            // removed, so one stays per distinct (kind, project).
            service = GetOrCreate(key, projectPath);
            if (_claimed.Contains(key)) return false;
            _claimed.Add(key);
            return true;
        }
    }

    public void Release(AuditKind kind, string projectPath)
    {
        var key = (kind, PathHelper.CanonicalPathKeySafe(projectPath));
        // This does not check who claimed the slot. Removing a key that is not claimed does
        // nothing.
        lock (_lock) _claimed.Remove(key);
    }

    /// <summary>True while some chat holds the in-process claim for this <c>(kind, project)</c>.</summary>
    public bool IsActive(AuditKind kind, string projectPath)
    {
        var key = (kind, PathHelper.CanonicalPathKeySafe(projectPath));
        lock (_lock) return _claimed.Contains(key);
    }

    /// <summary>True while ANY chat holds an in-process claim.</summary>
    public bool AnyActive()
    {
        lock (_lock) return _claimed.Count > 0;
    }

    /// <summary>
    /// Callers must hold _lock, because the Dictionary has no synchronization of its own.
    /// </summary>
    private ProjectReviewService GetOrCreate((AuditKind Kind, string Key) key, string projectPath)
    {
        if (!_services.TryGetValue(key, out var svc))
        {
            svc = _serviceFactory(key.Kind, projectPath);
            _services[key] = svc;
        }
        return svc;
    }
}
