/*
 * Keeps an in-memory list of per-phase test entries, each keyed while active by feature id plus
 * phase id, and moves each entry from Pending to Running, optionally through Fixing, and on to
 * Passed, Failed or Cancelled. Every read and write of the list happens under one lock. Readers
 * get clones, so later changes to the stored entries never reach them. Each change raises
 * OnQueueChanged only after the lock is released, so subscriber code never runs while holding it.
 */
namespace QuaraLia.Core.Services;

/// <summary>
/// Pending, Running and Fixing count as active for matching; Passed, Failed and Cancelled are
/// terminal, and only terminal entries are listed as completed or pruned.
/// </summary>
public enum TestQueueStatus
{
    Pending,
    Running,
    Fixing,
    Passed,
    Failed,
    Cancelled
}

public class TestQueueEntry
{
    public string FeatureId { get; set; } = "";
    public string FeatureTitle { get; set; } = "";
    public string PhaseId { get; set; } = "";
    public string PhaseTitle { get; set; } = "";
    public TestQueueStatus Status { get; set; } = TestQueueStatus.Pending;
    /// <summary>
    /// Defaults to 0 here, but Enqueue passes 1 unless told otherwise.
    /// </summary>
    public int TestRound { get; set; } = 0;
    public DateTime EnqueuedAt { get; set; } = DateTime.UtcNow;
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? ReportPath { get; set; }

    /// <summary>Return a deep copy safe for rendering outside the lock.</summary>
    public TestQueueEntry Clone() => new()
    {
        FeatureId = FeatureId,
        FeatureTitle = FeatureTitle,
        PhaseId = PhaseId,
        PhaseTitle = PhaseTitle,
        Status = Status,
        TestRound = TestRound,
        EnqueuedAt = EnqueuedAt,
        StartedAt = StartedAt,
        CompletedAt = CompletedAt,
        ReportPath = ReportPath,
    };
}

/// <summary>
/// Tracks which phases are waiting for browser testing, currently being tested, or done.
/// Sequential: one test at a time (browser/agent constraint).
/// </summary>
public class TestQueueService
{
    /// <summary>
    /// Guards _entries and every field of the entries it holds; nothing outside this class sees the
    /// stored instances.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<TestQueueEntry> _entries = new();

    /// <summary>
    /// Carries no payload, so subscribers re-read state, for example through GetSnapshot.
    /// </summary>
    public event Action? OnQueueChanged;

    /// <summary>Returns a snapshot of queue state, safe for concurrent rendering.</summary>
    public List<TestQueueEntry> GetSnapshot()
    {
        lock (_lock) return _entries.Select(e => e.Clone()).ToList();
    }

    public int PendingCount
    {
        get { lock (_lock) return _entries.Count(e => e.Status == TestQueueStatus.Pending); }
    }

    public TestQueueEntry? ActiveEntry
    {
        get
        {
            // Returns the first active entry found; a Pending entry is not reported as active.
            lock (_lock) return _entries.FirstOrDefault(e => e.Status is TestQueueStatus.Running or TestQueueStatus.Fixing)?.Clone();
        }
    }

    public List<TestQueueEntry> CompletedEntries
    {
        get
        {
            // Ordered newest first by CompletedAt, the same order PruneCompleted uses to choose
            // which entries to keep.
            lock (_lock)
                return _entries
                    .Where(e => e.Status is TestQueueStatus.Passed or TestQueueStatus.Failed or TestQueueStatus.Cancelled)
                    .OrderByDescending(e => e.CompletedAt)
                    .Select(e => e.Clone())
                    .ToList();
        }
    }

    public TestQueueEntry Enqueue(string featureId, string featureTitle, string phaseId, string phaseTitle, int testRound = 1)
    {
        bool changed = false;
        TestQueueEntry entry;
        // An existing active entry for the same feature and phase is reused rather than
        // duplicated; its titles are left unchanged, and only TestRound may be updated.
        lock (_lock)
        {
            // Prevent duplicates — update testRound on existing entry
            var existing = _entries.FirstOrDefault(e => e.FeatureId == featureId && e.PhaseId == phaseId
                && e.Status is TestQueueStatus.Pending or TestQueueStatus.Running or TestQueueStatus.Fixing);
            if (existing != null)
            {
                if (existing.TestRound != testRound) { existing.TestRound = testRound; changed = true; }
                entry = existing;
            }
            else
            {
                entry = new TestQueueEntry
                {
                    FeatureId = featureId,
                    FeatureTitle = featureTitle,
                    PhaseId = phaseId,
                    PhaseTitle = phaseTitle,
                    TestRound = testRound,
                };
                _entries.Add(entry);
                changed = true;
            }
        }
        // Re-enqueueing with an unchanged round raises no event.
        if (changed) OnQueueChanged?.Invoke();
        // The stored entry stays private; the caller gets a copy.
        return entry.Clone();
    }

    public void MarkRunning(string featureId, string phaseId)
    {
        lock (_lock)
        {
            // A Pending, Running or Fixing entry moves to Running, so a retest after Fixing goes
            // through here. StartedAt is overwritten each time.
            var entry = _entries.FirstOrDefault(e => e.FeatureId == featureId && e.PhaseId == phaseId
                && e.Status is TestQueueStatus.Pending or TestQueueStatus.Running or TestQueueStatus.Fixing);
            if (entry == null) return;
            entry.Status = TestQueueStatus.Running;
            entry.StartedAt = DateTime.UtcNow;
        }
        OnQueueChanged?.Invoke();
    }

    /// <summary>
    /// Marks phase as currently being fixed (Fixing status). Distinct from Running so the UI
    /// can show "Test failed — fixing and will retest" instead of stuck at "Testing...".
    /// </summary>
    public void MarkFixing(string featureId, string phaseId)
    {
        lock (_lock)
        {
            // Only a Running entry can become Fixing; calls for any other state are ignored
            // without an event.
            var entry = _entries.FirstOrDefault(e => e.FeatureId == featureId && e.PhaseId == phaseId
                && e.Status == TestQueueStatus.Running);
            if (entry == null) return;
            entry.Status = TestQueueStatus.Fixing;
        }
        OnQueueChanged?.Invoke();
    }

    public void MarkCompleted(string featureId, string phaseId, TestQueueStatus status, string? reportPath = null)
    {
        lock (_lock)
        {
            // A Pending entry cannot be completed directly; it must be marked running first, or
            // the call does nothing.
            var entry = _entries.FirstOrDefault(e => e.FeatureId == featureId && e.PhaseId == phaseId
                && e.Status is TestQueueStatus.Running or TestQueueStatus.Fixing);
            if (entry == null) return;
            // The status is stored as given, and ReportPath is replaced even when null.
            entry.Status = status;
            entry.CompletedAt = DateTime.UtcNow;
            entry.ReportPath = reportPath;
        }
        OnQueueChanged?.Invoke();
    }

    /// <summary>Updates the test round number for a pending, running or fixing entry (e.g. round advanced).</summary>
    public void UpdateTestRound(string featureId, string phaseId, int testRound)
    {
        bool changed = false;
        lock (_lock)
        {
            var entry = _entries.FirstOrDefault(e => e.FeatureId == featureId && e.PhaseId == phaseId
                && e.Status is TestQueueStatus.Pending or TestQueueStatus.Running or TestQueueStatus.Fixing);
            // Raises the event only when the round actually differs.
            if (entry != null && entry.TestRound != testRound)
            {
                entry.TestRound = testRound;
                changed = true;
            }
        }
        if (changed) OnQueueChanged?.Invoke();
    }

    public void RemoveFeature(string featureId)
    {
        int removed;
        // Removes entries of every status for the feature, including active ones.
        lock (_lock) { removed = _entries.RemoveAll(e => e.FeatureId == featureId); }
        if (removed > 0) OnQueueChanged?.Invoke();
    }

    public void Clear()
    {
        bool hadEntries;
        // Clearing an already empty queue raises no event.
        lock (_lock) { hadEntries = _entries.Count > 0; _entries.Clear(); }
        if (hadEntries) OnQueueChanged?.Invoke();
    }

    /// <summary>Remove completed/failed/cancelled entries older than the given duration, beyond the newest maxKeep.</summary>
    public void PruneCompleted(TimeSpan maxAge, int maxKeep = 50)
    {
        lock (_lock)
        {
            var completedEntries = _entries
                .Where(e => e.Status is TestQueueStatus.Passed or TestQueueStatus.Failed or TestQueueStatus.Cancelled)
                .OrderByDescending(e => e.CompletedAt)
                .ToList();
            // Below or at the keep limit nothing is pruned, whatever the entries' age.
            if (completedEntries.Count <= maxKeep)
                return;

            var cutoff = DateTime.UtcNow - maxAge;
            // Only entries past the newest maxKeep and completed before the cutoff go. For
            // example, with 60 completed entries, maxKeep 50 and maxAge one hour, the 10 oldest
            // are candidates and only those completed over an hour ago are removed.
            var toRemove = completedEntries.Skip(maxKeep)
                .Where(e => e.CompletedAt is { } completedAt && completedAt < cutoff)
                .ToList();
            if (toRemove.Count <= 0)
                return;
            // Removal is by reference, since the candidates are the stored instances themselves.
            foreach (var entry in toRemove) _entries.Remove(entry);
        }
        OnQueueChanged?.Invoke();
    }
}
