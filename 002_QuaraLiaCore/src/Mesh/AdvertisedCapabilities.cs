using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>The capability set this node advertises. Readers see an immutable snapshot; writers replace it
/// under a lock and then raise <see cref="Changed"/>.</summary>
public sealed class AdvertisedCapabilities
{
    /// <summary>
    /// Volatile so readers on any thread see the latest snapshot without taking _writeGate. Reads
    /// never block behind a writer.
    /// </summary>
    private volatile Snapshot _current;
    private readonly object _writeGate = new();

    public AdvertisedCapabilities(IReadOnlyList<string> capabilities, string? degradedNote = null,
        NodeDependencyReport? dependencies = null, string? teamPipelineReason = null)
    {
        // With no reason given, the snapshot starts with the wire form of
        // TeamPipelineReason.Unknown, so TeamPipelineReason is never null.
        _current = new Snapshot(capabilities, degradedNote, dependencies,
            teamPipelineReason ?? TeamPipelineReasonWire.ToWire(TeamPipelineReason.Unknown));
    }

    public Snapshot Current => _current;

    public event Action? Changed;

    /// <summary>Replaces capabilities, note and dependencies; a null reason keeps the current one.</summary>
    public void Set(IReadOnlyList<string> capabilities, string? degradedNote, NodeDependencyReport? dependencies,
        string? teamPipelineReason = null)
    {
        Update(current => new Snapshot(capabilities, degradedNote, dependencies,
            teamPipelineReason ?? current.TeamPipelineReason));
    }

    public Snapshot Update(Func<Snapshot, Snapshot> mutate)
    {
        ArgumentNullException.ThrowIfNull(mutate);
        Snapshot next;
        lock (_writeGate)
        {
            // mutate runs inside the lock against the latest snapshot, so concurrent updates are
            // never lost. If mutate returns null, it throws and _current stays as it was.
            next = mutate(_current) ?? throw new InvalidOperationException("Capability mutate returned no snapshot.");
            _current = next;
        }
        // Raised outside the lock, so handlers can read Current or call Update. With concurrent
        // writers, a handler may see a newer snapshot than this call returns.
        Changed?.Invoke();
        return next;
    }

    public sealed record Snapshot(
        IReadOnlyList<string> Capabilities,
        string? DegradedNote,
        NodeDependencyReport? Dependencies,
        string TeamPipelineReason);
}
