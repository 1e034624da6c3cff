using System.Collections.Concurrent;

namespace QuaraLia.Core.Services;

/// <summary>
/// Tracks in-flight Haiku commit-message generations (global activity) so
/// the UI header can show an alive dot + tooltip for the whole generation
/// window — including the pre-call summarisation pass. The cognit model's
/// own <c>IsBusy</c> flag is set only for the provider round-trip, which
/// leaves a blind zone where the commit button is spinning but nothing else
/// in the header signals "work in progress".
///
/// One tracker instance is shared between the host service (open via the
/// host's commit service) and <c>ChatViewModel</c> (subscribe / read). The
/// tracker is Core-only and has zero UI / host references.
/// </summary>
public sealed class CommitMessageActivityTracker
{
    /// <summary>
    /// Entries are keyed by a fresh per-generation token, so two generations with the same label
    /// are counted separately.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _inFlight = new();

    /// <summary>
    /// Marks a generation start. The returned scope MUST be disposed
    /// exactly once when generation ends (success, fallback, or error).
    /// Passing <paramref name="label"/> lets the tooltip enumerate the
    /// in-flight generations.
    /// </summary>
    public IDisposable BeginGeneration(string label)
    {
        var token = Guid.NewGuid().ToString("N");
        // A null label is stored as empty, so SnapshotLabels never yields null.
        _inFlight[token] = label ?? string.Empty;
        // The event is raised after the entry is added, so a handler reading Count already sees
        // the new generation.
        RaiseChanged();
        return new Scope(this, token);
    }

    /// <summary>Number of currently in-flight generations.</summary>
    public int Count => _inFlight.Count;

    /// <summary>Snapshot of the labels currently in flight (may be empty).</summary>
    public IReadOnlyList<string> SnapshotLabels() => _inFlight.Values.ToArray();

    /// <summary>
    /// Fired on every generation start and end — the dot can flip again on
    /// a back-to-back generation. UI subscribes scoped to its session
    /// lifetime; detach when the view goes away.
    /// </summary>
    public event Action? OnChanged;

    private void RaiseChanged()
    {
        // Handlers run synchronously on whichever thread starts or ends a generation.
        try { OnChanged?.Invoke(); }
        catch { /* a broken subscriber must not break the tracker */ }
    }

    private void End(string token)
    {
        // The event fires only when an entry was actually removed, so each generation produces
        // exactly one end notification.
        if (_inFlight.TryRemove(token, out _))
            RaiseChanged();
    }

    private sealed class Scope : IDisposable
    {
        private readonly CommitMessageActivityTracker _owner;
        private readonly string _token;
        private int _disposed;

        public Scope(CommitMessageActivityTracker owner, string token)
        {
            _owner = owner;
            _token = token;
        }

        public void Dispose()
        {
            // Interlocked.Exchange makes any second Dispose, even a concurrent one, a no-op, so
            // End runs at most once per scope.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _owner.End(_token);
        }
    }
}
