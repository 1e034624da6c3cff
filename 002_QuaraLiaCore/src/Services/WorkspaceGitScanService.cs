using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services
{
    /// <summary>
    /// Background status snapshot for every GIT-TAB row, so the list can be
    /// sorted by pending work instead of just recency. A row is included only
    /// when it has pending work; clean and non-repo rows are left out.
    ///
    /// Safety: an unreachable path can stall git or a filesystem check for a
    /// long time. On top of the blacklist, every path resolve and every git
    /// probe has a hard timeout, and a path or repo whose previous attempt is
    /// still blocked is skipped instead of started again. Cached results are
    /// served until they expire; concurrent callers join one running pass.
    /// </summary>
    public class WorkspaceGitScanService
    {
        // Outer backstop per probe.
        private static readonly TimeSpan DefaultPerRepoTimeout = TimeSpan.FromSeconds(130);

        // How long a finished result stays warm before the next request
        // starts a new pass.
        private static readonly TimeSpan DefaultCacheTtl = TimeSpan.FromSeconds(30);

        /// <summary>
        /// This limits the number of resolves or probes that run at the same time within one pass.
        /// </summary>
        private const int DefaultMaxConcurrency = 4;

        // Cap on the SYNCHRONOUS path checks — Directory.Exists and the git
        // root lookup can block on an unreachable share or a cloud-sync
        // placeholder folder. A timed-out check skips the entry and is
        // remembered until it releases.
        private static readonly TimeSpan DefaultResolveTimeout = TimeSpan.FromSeconds(5);

        private readonly Func<IReadOnlyList<ProjectInfo>> _projectsProvider;
        private readonly Func<string, bool> _isBlacklisted;

        // Seams for the synchronous path checks above.
        private readonly Func<string, bool> _pathExists;
        private readonly Func<string, string?> _findGitRoot;

        // One status read for a repo root: branch, dirty count, unpushed
        // count and whether the dirty count is approximate.
        private readonly Func<string, CancellationToken, Task<(string? branch, int? dirty, int? unpushed, bool approximate)>> _statusProbe;
        private readonly Func<DateTime> _utcNow;
        private readonly TimeSpan _cacheTtl;
        private readonly TimeSpan _perRepoTimeout;
        private readonly TimeSpan _resolveTimeout;
        private readonly int _maxConcurrency;

        // Cache state. _cached is only replaced by a completed scan.
        // _inFlight makes concurrent callers join one pass instead of each
        // starting their own.
        private WorkspaceGitScanResult? _cached;
        private DateTime _cachedUntil;
        private Task<WorkspaceGitScanResult>? _inFlight;

        // Counter used to stamp each started pass.
        private long _scanSeq;

        // Stamp of the pass that currently owns _inFlight. A pass only
        // clears the in-flight state when it still owns it.
        private long _inFlightId;

        // Whether the current in-flight pass is queued behind a predecessor.
        // A forced caller joins a queued pass instead of chaining another
        // one behind it. Written under _lock.
        private bool _inFlightQueued;

        // Paths whose resolve is still blocked after its timeout. The resolve
        // is synchronous and cannot be cancelled, so without this set every
        // later scan would park more pool threads on the same dead paths.
        private readonly ConcurrentDictionary<string, byte> _orphanedResolves =
            new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        // Repo roots whose probe is still running after its timeout. The set
        // empties as the probes release.
        private readonly ConcurrentDictionary<string, byte> _orphanedProbes =
            new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        private readonly object _lock = new object();

        /// <summary>
        /// The app's scan: real path checks, git status through <paramref name="git"/> (its
        /// counts are exact), the wall clock and the default TTL, timeouts and concurrency.
        /// </summary>
        public WorkspaceGitScanService(Func<IReadOnlyList<ProjectInfo>> projectsProvider, Func<string, bool> isBlacklisted, GitService git)
            : this(projectsProvider, isBlacklisted, Directory.Exists, GitAggregate.FindGitRoot,
                async (root, _) => { var (branch, dirty, unpushed) = await git.GetStatusAsync(root).ConfigureAwait(false); return (branch, dirty, unpushed, false); },
                () => DateTime.UtcNow, DefaultCacheTtl, DefaultPerRepoTimeout, DefaultMaxConcurrency)
        {
        }

        internal WorkspaceGitScanService(
            Func<IReadOnlyList<ProjectInfo>> projectsProvider,
            Func<string, bool> isBlacklisted,
            Func<string, bool> pathExists,
            Func<string, string?> findGitRoot,
            Func<string, CancellationToken, Task<(string? branch, int? dirty, int? unpushed, bool approximate)>> statusProbe,
            Func<DateTime> utcNow,
            TimeSpan cacheTtl,
            TimeSpan perRepoTimeout,
            int maxConcurrency,
            TimeSpan? resolveTimeout = null)
        {
            _projectsProvider = projectsProvider;
            _isBlacklisted = isBlacklisted;
            _pathExists = pathExists;
            _findGitRoot = findGitRoot;
            _statusProbe = statusProbe;
            _utcNow = utcNow;
            _cacheTtl = cacheTtl;
            _perRepoTimeout = perRepoTimeout;
            _resolveTimeout = resolveTimeout ?? DefaultResolveTimeout;
            // SemaphoreSlim requires a positive maximum count, so zero or negative values become
            // one slot.
            _maxConcurrency = maxConcurrency < 1 ? 1 : maxConcurrency;
        }

        /// <summary>
        /// Serves a copy of the cache while it is fresh. forceRefresh bypasses the cache, and ct
        /// only ends this caller's wait.
        /// </summary>
        public async Task<WorkspaceGitScanResult> ScanAsync(CancellationToken ct = default, bool forceRefresh = false)
        {
            Task<WorkspaceGitScanResult> scan;
            lock (_lock)
            {
                // Fresh cache: answer on the spot.
                if (!forceRefresh && _cached != null && _utcNow() < _cachedUntil)
                    return Snapshot(_cached);

                // One pass at a time: a caller joins the running pass instead
                // of queueing a second one right behind it.
                if (_inFlight == null)
                    scan = _inFlight = StartScan(null);
                else if (forceRefresh && !_inFlightQueued)
                    // A forced caller chains a new pass behind a running one;
                    // a pass that is already queued is joined instead.
                    scan = _inFlight = StartScan(_inFlight);
                else
                    scan = _inFlight;
            }

            // Cancelling only stops this caller's wait, never the shared pass
            // that other callers may be waiting on.
            return Snapshot(await scan.WaitAsync(ct).ConfigureAwait(false));
        }

        /// <summary>
        /// Must be called while holding _lock: _scanSeq, _inFlightId and _inFlightQueued are
        /// updated here without any other synchronisation.
        /// </summary>
        private Task<WorkspaceGitScanResult> StartScan(Task<WorkspaceGitScanResult>? predecessor)
        {
            var id = ++_scanSeq;
            _inFlightId = id;
            _inFlightQueued = predecessor != null;
            // Task.Run keeps the pass off the caller's thread, so its own lock blocks wait until
            // the caller has stored the task in _inFlight. A pass that finishes at once, for
            // example with no projects, still finds itself as owner and clears the slot instead of
            // leaving a completed task there.
            return Task.Run(async () =>
            {
                // Behind a predecessor, this pass waits for it to finish
                // before running its own scan.
                if (predecessor != null)
                {
                    // The predecessor's outcome is ignored; this pass always runs its own scan
                    // afterwards.
                    try { await predecessor.ConfigureAwait(false); }
                    catch { /* a failed predecessor publishes nothing */ }

                    lock (_lock)
                    {
                        // The predecessor is consumed; a forced caller may
                        // chain behind this pass from here.
                        if (_inFlightId == id) _inFlightQueued = false;
                    }
                }

                try { return await RunScanAsync().ConfigureAwait(false); }
                finally
                {
                    // Clear the slot ONLY if this pass still owns it, so a
                    // late finish does not clobber a newer pass.
                    lock (_lock)
                    {
                        // Both flags are cleared together, so the next forced caller starts a
                        // fresh pass rather than joining a finished one.
                        if (_inFlightId == id) { _inFlight = null; _inFlightQueued = false; }
                    }
                }
            });
        }

        /// <summary>
        /// Each caller gets its own row objects, so changing a returned row never alters the cache
        /// or another caller's result.
        /// </summary>
        private static WorkspaceGitScanResult Snapshot(WorkspaceGitScanResult source)
        {
            var projects = new List<ProjectGitStatus>();
            projects.AddRange(source.Select(r => new ProjectGitStatus
            {
                Path = r.Path,
                Name = r.Name,
                Branch = r.Branch,
                DirtyCount = r.DirtyCount,
                DirtyCountIsApproximate = r.DirtyCountIsApproximate,
                UnpushedCount = r.UnpushedCount,
                LastOpened = r.LastOpened,
                IsActiveProject = r.IsActiveProject
            }));
            return new WorkspaceGitScanResult(projects.AsReadOnly(), source.SkippedCount);
        }

        // Failure-free results expire at full TTL, failure-tainted ones at a
        // quarter, so a transient failure is retried sooner.
        private static TimeSpan DegradedTtl(TimeSpan ttl) =>
            TimeSpan.FromTicks(ttl.Ticks / 4);

        private async Task<WorkspaceGitScanResult> RunScanAsync()
        {
            // ONE tally for the whole pass: probe skips AND blocked resolves
            // arrive from concurrent workers.
            var tally = new ScanTally();
            // One gate is shared by resolves and probes. All resolves finish before any probe
            // starts, so each phase can use every slot.
            using var gate = new SemaphoreSlim(_maxConcurrency, _maxConcurrency);

            List<Candidate> candidates = await BuildCandidatesAsync(gate, tally).ConfigureAwait(false);

            WorkspaceGitScanResult result;
            // ProbeAsync turns every failure into null, so WhenAll does not fault because of one
            // repo.
            var probed = await Task.WhenAll(
                candidates.Select(c => ProbeAsync(c, gate, tally))).ConfigureAwait(false);

            // Only repos with pending work are shown.
            var survivors = probed
                .Where(r => r != null)
                .Select(r => r!)
                .Where(r => (r.DirtyCount ?? 0) > 0 || (r.UnpushedCount ?? 0) > 0)
                .ToList();

            // Pending first, most recently opened after, then by path.
            survivors.Sort((a, b) =>
            {
                // Sorting is descending by pending count and by LastOpened, then ascending by
                // ordinal path, so the order is deterministic.
                int byPending = b.PendingCount.CompareTo(a.PendingCount);
                if (byPending != 0) return byPending;
                int byRecency = b.LastOpened.CompareTo(a.LastOpened);
                if (byRecency != 0) return byRecency;
                return string.Compare(a.Path, b.Path, StringComparison.Ordinal);
            });

            // Task.WhenAll has already completed every worker, so this count is final.
            result = new WorkspaceGitScanResult(survivors, Volatile.Read(ref tally.Skipped));

            // Record the result and its expiry together under the lock.
            lock (_lock)
            {
                _cached = result;
                // A pass with fresh failures is kept for only a quarter of
                // the TTL.
                _cachedUntil = _utcNow() + (Volatile.Read(ref tally.FreshFailures) > 0
                    ? DegradedTtl(_cacheTtl)
                    : _cacheTtl);
            }

            return result;
        }

        private async Task<List<Candidate>> BuildCandidatesAsync(SemaphoreSlim gate, ScanTally tally)
        {
            // Every entry is resolved concurrently, and entries INSIDE one
            // repo are merged onto the repository ROOT instead of probing the
            // repo several times.
            var resolved = await Task.WhenAll(
                (_projectsProvider() ?? new List<ProjectInfo>()).Select(p => ResolveAsync(p, gate, tally))).ConfigureAwait(false);

            // Roots match case-insensitively. The first entry seen for a root fixes its place in
            // the list, before the final sort.
            var byRoot = new Dictionary<string, Candidate>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            foreach (var c in resolved)
            {
                if (c == null) continue;
                var candidate = c.Value;
                var root = candidate.Root;
                if (byRoot.TryGetValue(root, out var existing))
                    byRoot[root] = Merge(existing, candidate);
                else
                {
                    byRoot[root] = candidate;
                    order.Add(root);
                }
            }

            return order.Select(r =>
            {
                var merged = byRoot[r];
                // A root entry keeps the name its project entry gave it.
                if (merged.IsRootEntry) return merged;
                // Probed at the ROOT but no entry is the root itself: the row
                // is named after the root folder.
                var name = Path.GetFileName(merged.Root);
                // For a drive root such as C:\ the file name is empty, so the row takes the full
                // root path as its name. D:\src\app becomes "app".
                return merged with { Name = string.IsNullOrEmpty(name) ? merged.Root : name };
            }).ToList();
        }

        // Resolves a project entry to its repository root. The synchronous
        // path checks run under a timeout race; an abandoned check is tracked
        // in _orphanedResolves until it releases on its own. Returns null when
        // the entry is blacklisted, missing, not in a repo, failed or timed out.
        private async Task<Candidate?> ResolveAsync(ProjectInfo p, SemaphoreSlim gate, ScanTally tally)
        {
            // A null project or an empty path is dropped without being counted as a skip.
            // Blacklisted entries are not counted either.
            var path = p?.Path;
            try
            {
                if (string.IsNullOrEmpty(path)) return null;
                if (_isBlacklisted(path)) return null;   // blacklisted entries are never scanned
            }
            catch (Exception ex)
            {
                // One bad project must not fail the pass.
                CoreDiagnostics.Log("GIT_SCAN", $"Blacklist check failed, skipping entry {path}: {ex.Message}");
                tally.SkipFresh();
                return null;
            }

            if (_orphanedResolves.ContainsKey(path!))
            {
                // A previous scan detached from this path and its thread is
                // still parked inside — starting another resolve would just
                // park one more thread on a dead path.
                CoreDiagnostics.Log("GIT_SCAN", $"Previous path resolve is still blocked, not starting another, skipping entry: {path}");
                tally.SkipStalled();
                return null;
            }

            // The gate is taken only after the orphan check, so a stalled path never holds one of
            // the slots.
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Race the synchronous path checks against the resolve
                // timeout.
                using var timeoutCts = new CancellationTokenSource();
                // Task.Run is needed because both checks are synchronous. The timeout can only
                // abandon this task; it cannot stop it.
                var resolveTask = Task.Run(() =>
                    _pathExists(path!) ? _findGitRoot(path!) : null);
                // The delay shares timeoutCts so that a fast resolve can cancel its timer.
                var budget = Task.Delay(_resolveTimeout, timeoutCts.Token);
                if (await Task.WhenAny(resolveTask, budget).ConfigureAwait(false) != resolveTask)
                {
                    // Track BEFORE observing, so later scans skip this path
                    // until the blocked check releases.
                    _orphanedResolves[path!] = 0;
                    // Observe also runs when the check faults, so the path leaves the set however
                    // the blocked call ends.
                    Observe(resolveTask, () => { _orphanedResolves.TryRemove(path!, out _); });
                    CoreDiagnostics.Log("GIT_SCAN",
                        $"Path resolve timed out after {_resolveTimeout.TotalSeconds:0.#}s " +
                        $"(unreachable share or offline placeholder?), skipping entry: {path}");
                    tally.SkipFresh();
                    return null;
                }
                // The resolve won the race; this cancels only the pending delay.
                timeoutCts.Cancel();

                string? root = await resolveTask.ConfigureAwait(false);
                // An entry that is missing or not inside a repo is dropped without being counted
                // as a skip.
                if (string.IsNullOrEmpty(root)) return null;

                // Trimming makes "C:\repo\" and "C:\repo" the same key. A drive root keeps its
                // separator.
                root = Path.TrimEndingDirectorySeparator(root!);
                // This tells whether the entry is the repo root or a folder inside it. Merge and
                // the later naming step both depend on it.
                var rootIsEntry = string.Equals(Path.TrimEndingDirectorySeparator(path!), root, StringComparison.OrdinalIgnoreCase);
                // Without a project name, the row falls back to the repo root path.
                return new Candidate(root, string.IsNullOrEmpty(p!.Name) ? root : p.Name!, p.LastOpened, rootIsEntry);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("GIT_SCAN", $"Path resolve failed, skipping entry {path}: {ex.Message}");
                tally.SkipFresh();
                return null;
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>Combines two candidates for the same repository root, preferring the entry that
        /// is the root itself (`IsRootEntry`), else the existing one — and keeping the most
        /// recent activity.</summary>
        private static Candidate Merge(Candidate existing, Candidate incoming)
        {
            // When both or neither entry is the root itself, the earlier entry in provider order
            // wins. LastOpened is always the later of the two.
            var rootEntry = existing.IsRootEntry != incoming.IsRootEntry
                ? (existing.IsRootEntry ? existing : incoming)
                : existing;
            var lastOpened = existing.LastOpened >= incoming.LastOpened ? existing.LastOpened : incoming.LastOpened;
            return rootEntry with { LastOpened = lastOpened };
        }

        private async Task<ProjectGitStatus?> ProbeAsync(Candidate candidate, SemaphoreSlim gate, ScanTally tally)
        {
            if (_orphanedProbes.ContainsKey(candidate.Root))
            {
                // A previous scan detached from this root and its probe is
                // still running — skipping keeps probes from piling up on the
                // same dead root.
                CoreDiagnostics.Log("GIT_SCAN", $"Previous probe is still running, not starting another, skipping repo: {candidate.Root}");
                tally.SkipStalled();
                return null;
            }

            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Race the probe against the per-repo timeout.
                using var timeoutCts = new CancellationTokenSource();
                // The probe is invoked directly, so the timeout only covers work done after it has
                // returned its task.
                var probeTask = _statusProbe(candidate.Root, timeoutCts.Token);
                var budget = Task.Delay(_perRepoTimeout, timeoutCts.Token);
                if (await Task.WhenAny(probeTask, budget).ConfigureAwait(false) != probeTask)
                {
                    // Cancel the probe, then track it until it finishes.
                    timeoutCts.Cancel();
                    // The root is tracked after cancelling. A probe that honours the token
                    // releases soon and removes itself from the set.
                    _orphanedProbes[candidate.Root] = 0;
                    Observe(probeTask, () => { _orphanedProbes.TryRemove(candidate.Root, out _); });
                    CoreDiagnostics.Log("GIT_SCAN", $"Probe timed out after {_perRepoTimeout.TotalSeconds:0.#}s, skipping repo: {candidate.Root}");
                    tally.SkipFresh();
                    return null;
                }
                // The probe has already completed here, so cancelling only frees the delay timer.
                timeoutCts.Cancel();

                (string? branch, int? dirty, int? unpushed, bool approximate) read;
                // A faulted or cancelled probe is counted as a fresh skip, not rethrown.
                try { read = await probeTask.ConfigureAwait(false); }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log("GIT_SCAN", $"Probe failed, skipping repo {candidate.Root}: {ex.Message}");
                    tally.SkipFresh();
                    return null;
                }

                var branch = read.branch;
                var dirty = read.dirty;
                var unpushed = read.unpushed;
                var approximate = read.approximate;

                // null branch = git failed / not a readable repo: skip it.
                if (branch == null)
                {
                    CoreDiagnostics.Log("GIT_SCAN", $"Probe could not read repo (git failed or not a readable repo), skipping: {candidate.Root}");
                    tally.SkipFresh();
                    return null;
                }

                // A probe can succeed while having read only part of the
                // status. When a count is missing and the other shows nothing
                // pending, the row cannot be proven clean, so it is skipped; a
                // row whose known count shows pending work still shows.
                if ((dirty == null || unpushed == null) && (dirty ?? 0) + (unpushed ?? 0) == 0)
                {
                    CoreDiagnostics.Log("GIT_SCAN",
                        $"Probe read only part of the status (dirty=" +
                        $"{(dirty.HasValue ? dirty.Value.ToString() : "?")}, " +
                        $"unpushed={(unpushed.HasValue ? unpushed.Value.ToString() : "?")}) — " +
                        $"cannot prove clean, skipping: {candidate.Root}");
                    tally.SkipFresh();
                    return null;
                }

                return new ProjectGitStatus
                {
                    Path = candidate.Root,
                    Name = candidate.Name,
                    Branch = branch!,
                    DirtyCount = dirty,
                    DirtyCountIsApproximate = approximate,
                    UnpushedCount = unpushed,
                    LastOpened = candidate.LastOpened
                };
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("GIT_SCAN", $"Probe failed, skipping repo {candidate.Root}: {ex.Message}");
                tally.SkipFresh();
                return null;
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// CancellationToken.None and the default scheduler make the continuation run for every
        /// outcome, on the thread pool.
        /// </summary>
        private static void Observe(Task task, Action? whenDone = null)
        {
            task.ContinueWith(
                t =>
                {
                    // Reading Exception marks a faulted task as observed.
                    _ = t.Exception;            // observe so no stray UnobservedTaskException
                    whenDone?.Invoke();
                },
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
        }

        // A project entry resolved onto a repository root.
        private readonly record struct Candidate(string Root, string Name, DateTime LastOpened, bool IsRootEntry);

        // Skip counter shared by concurrent workers. Only skips are counted,
        // not entries that simply are not repos.
        private sealed class ScanTally
        {
            /// <summary>
            /// These are public fields so that Interlocked and Volatile can take them by ref.
            /// </summary>
            public int Skipped;

            // The fresh subset of SKIPS only — stalled paths re-skip on every
            // later scan, so they stay out of the failure backoff that
            // shortens the next cache TTL.
            public int FreshFailures;

            /// <summary>
            /// A fresh skip counts toward both totals; a stalled skip counts only toward Skipped.
            /// </summary>
            public void SkipFresh()
            {
                System.Threading.Interlocked.Increment(ref Skipped);
                System.Threading.Interlocked.Increment(ref FreshFailures);
            }

            public void SkipStalled() => System.Threading.Interlocked.Increment(ref Skipped);
        }
    }
}
