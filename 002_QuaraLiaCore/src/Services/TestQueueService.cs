/*
 * Keeps an in-memory, lock-guarded list of test runs keyed by feature id and phase id. Each run
 * moves from Pending through Running, and optionally Fixing, to a final status that MarkCompleted
 * sets. Enqueue reuses an existing Pending, Running or Fixing entry for the same pair instead of
 * adding a second one, and finished entries stay as history until they are pruned or removed.
 * Readers return Clone() results rather than the stored objects, and each change raises
 * OnQueueChanged after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaraLia.Core.Services;

public class TestQueueService
{
    /// <summary>
    /// Raised with no arguments after a change, outside the lock; calls that return early without
    /// changing anything do not raise it.
    /// </summary>
    public event Action? OnQueueChanged;

    private readonly object _lock = new();
    /// <summary>
    /// Entries stay in insertion order, so the FirstOrDefault lookups below pick the oldest
    /// matching entry.
    /// </summary>
    private readonly List<TestQueueEntry> _entries = new();

    public List<TestQueueEntry> GetSnapshot()
    {
        lock (_lock)
            return _entries.Select(e => e.Clone()).ToList();
    }

    public int PendingCount
    {
        get { lock (_lock) return _entries.Count(e => e.Status == TestQueueStatus.Pending); }
    }

    /// <summary>
    /// Returns the queue entry currently being tested/fixed, or null.
    /// </summary>
    public TestQueueEntry? ActiveEntry
    {
        // If several entries are Running or Fixing, the earliest added one is returned.
        get { lock (_lock) return _entries.FirstOrDefault(e => e.Status is TestQueueStatus.Running or TestQueueStatus.Fixing)?.Clone(); }
    }

    /// <summary>
    /// Returns completed entries (Passed/Fixed/FixedVerified/Failed/Error), most recent first.
    /// </summary>
    public List<TestQueueEntry> CompletedEntries
    {
        get
        {
            // Entries with equal CompletedAt keep insertion order, because OrderByDescending is a
            // stable sort.
            lock (_lock)
                return _entries.Where(e => e.Status is TestQueueStatus.Passed or TestQueueStatus.Fixed or TestQueueStatus.FixedVerified or TestQueueStatus.Failed or TestQueueStatus.Error)
                    .OrderByDescending(e => e.CompletedAt)
                    .Select(e => e.Clone())
                    .ToList();
        }
    }

    public TestQueueEntry Enqueue(string featureId, string featureTitle, string phaseId, string phaseTitle, int testRound = 1)
    {
        var changed = false;
        TestQueueEntry entry;
        lock (_lock)
        {
            // Only active entries are deduplicated. Once a pair has completed, enqueuing it again
            // adds a new entry, and the finished one remains as history.
            var existing = _entries.FirstOrDefault(e => e.FeatureId == featureId && e.PhaseId == phaseId
                && e.Status is TestQueueStatus.Pending or TestQueueStatus.Running or TestQueueStatus.Fixing);
            if (existing is not null)
            {
                // Example: a Pending entry at round 1, re-enqueued with round 2, is updated to 2
                // and the event fires. Titles are not refreshed, and re-enqueuing with round 1
                // changes nothing and raises nothing.
                if (existing.TestRound != testRound)
                {
                    existing.TestRound = testRound;
                    changed = true;
                }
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
                    TestRound = testRound
                };
                _entries.Add(entry);
                changed = true;
            }
        }

        if (changed) OnQueueChanged?.Invoke();
        return entry.Clone();
    }

    public void MarkRunning(string featureId, string phaseId)
    {
        lock (_lock)
        {
            // This also matches Running and Fixing entries, so calling it on a Fixing entry sets
            // it back to Running and resets StartedAt.
            var entry = _entries.FirstOrDefault(e => e.FeatureId == featureId && e.PhaseId == phaseId && e.Status is TestQueueStatus.Pending or TestQueueStatus.Running or TestQueueStatus.Fixing);
            if (entry is null) return;
            entry.Status = TestQueueStatus.Running;
            entry.StartedAt = DateTime.UtcNow;
        }
        OnQueueChanged?.Invoke();
    }

    public void MarkFixing(string featureId, string phaseId)
    {
        lock (_lock)
        {
            // Only a Running entry can move to Fixing; a Pending or unknown pair is ignored
            // silently.
            var entry = _entries.FirstOrDefault(e => e.FeatureId == featureId && e.PhaseId == phaseId && e.Status == TestQueueStatus.Running);
            if (entry is null) return;
            entry.Status = TestQueueStatus.Fixing;
        }
        OnQueueChanged?.Invoke();
    }

    public void MarkCompleted(string featureId, string phaseId, TestQueueStatus status, string? reportPath = null)
    {
        lock (_lock)
        {
            // A still-Pending entry is not matched, so completing a pair that never ran does
            // nothing; the caller's status is stored as given.
            var entry = _entries.FirstOrDefault(e => e.FeatureId == featureId && e.PhaseId == phaseId && e.Status is TestQueueStatus.Running or TestQueueStatus.Fixing);
            if (entry is null) return;
            entry.Status = status;
            entry.CompletedAt = DateTime.UtcNow;
            entry.ReportPath = reportPath;
        }
        OnQueueChanged?.Invoke();
    }

    public void UpdateTestRound(string featureId, string phaseId, int testRound)
    {
        var changed = false;
        lock (_lock)
        {
            var entry = _entries.FirstOrDefault(e => e.FeatureId == featureId && e.PhaseId == phaseId
                && e.Status is TestQueueStatus.Pending or TestQueueStatus.Running or TestQueueStatus.Fixing);
            if (entry is not null && entry.TestRound != testRound)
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
        // Removes every entry for the feature across all phases and statuses, including history.
        lock (_lock) { removed = _entries.RemoveAll(e => e.FeatureId == featureId); }
        if (removed > 0) OnQueueChanged?.Invoke();
    }

    public void Clear()
    {
        bool hadEntries;
        lock (_lock) { hadEntries = _entries.Count > 0; _entries.Clear(); }
        if (hadEntries) OnQueueChanged?.Invoke();
    }

    public void PruneCompleted(TimeSpan maxAge, int maxKeep = 50)
    {
        lock (_lock)
        {
            var completed = _entries.Where(e => e.Status is TestQueueStatus.Passed or TestQueueStatus.Fixed or TestQueueStatus.FixedVerified or TestQueueStatus.Failed or TestQueueStatus.Error)
                .OrderByDescending(e => e.CompletedAt).ToList();
            // Nothing is pruned until completed entries exceed maxKeep. The newest maxKeep entries
            // are always kept, and of the rest only those older than maxAge are removed. Example:
            // with maxKeep 50 and 60 completed, only the 10 oldest are candidates, and any of them
            // completed within maxAge stay.
            if (completed.Count <= maxKeep) return;
            var cutoff = DateTime.UtcNow - maxAge;
            var toRemove = completed.Skip(maxKeep).Where(e => e.CompletedAt < cutoff).ToList();
            if (toRemove.Count == 0) return;
            foreach (var e in toRemove) _entries.Remove(e);
        }
        OnQueueChanged?.Invoke();
    }
}
