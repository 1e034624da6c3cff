using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Secretary debt journal. One JSON file (journal.json), bounded at <see cref="MaxActiveEntries"/>
/// active findings — the debt view is itself bounded.
///
/// Dedup: a new finding whose (chat, DedupKey) matches an Open, unarchived entry MERGES into it
/// (wider seq range, max confidence, refreshed TTL) instead of duplicating — repeated
/// sweeps of the same conversation must not multiply the badge. Findings of type
/// <see cref="SecretaryDebtType.DeferredCommitment"/> additionally merge SEMANTICALLY: a new finding
/// whose debt reads the same under <see cref="SecretaryProposalOverlap.Tokenize"/> (≥60% overlap)
/// as an existing Open one merges into it, repairing keys that drifted because different
/// call-sites sanitized the quote differently (e.g. "3pm" → "3 pm"). Every other type keeps the
/// strict dedup.
///
/// Lifecycle: Open findings age out by TTL; Closed findings age out <see cref="ClosedGraceWindow"/>
/// after they were closed (the grace window gives the dashboard chip a visible "closed" beat
/// before the debt leaves the view); anything beyond the active cap is archived. Archived
/// findings are kept up to <see cref="MaxArchivedEntries"/>; beyond that the oldest (by creation)
/// are dropped from the store.
///
/// Writes are write-through and the file is reloaded under <see cref="CrossProcessStoreLock"/> before
/// mutating, so peer processes are never clobbered.
/// In-memory state is derived from the reloaded snapshot: if the reload fails, the in-memory
/// state is left untouched and the write is refused, because writing a
/// stale copy over a valid-but-modified file would erase every peer's concurrent mutation.
/// </summary>
public class SecretaryJournalService
{
    private readonly string _dir;
    private readonly string _path;
    private readonly object _lock = new();

    // Bounds the live store. Archived findings beyond MaxArchivedEntries are dropped, oldest first.
    private const int MaxActiveEntries = 100;
    private const int MaxArchivedEntries = 400;

    /// <summary>How long a Closed finding stays in the view before it is swept.</summary>
    internal static readonly TimeSpan ClosedGraceWindow = TimeSpan.FromDays(7);

    // ── Reopen lifetime ──
    // A reopened debt's ExpiresAt is never left in the past (it would re-archive on the spot and the
    // "reopen" would be invisible). When it has expired, the debt gets its original lifetime again,
    // anchored at the reopen instant; a non-positive original lifetime or one larger than
    // MaxReopenLifetime falls back to ReopenFallbackLifetime instead, so a reopened debt never
    // lingers for an absurd original TTL.
    private static readonly TimeSpan ReopenFallbackLifetime = TimeSpan.FromDays(7);
    private static readonly TimeSpan MaxReopenLifetime = TimeSpan.FromDays(3650); // 10 years

    // Archive sweep cadence: the expensive work (expire → overflow prune → serialize → atomic
    // write) runs in List() at most once per interval, not on every poll. Expiry overshoot is
    // bounded by the interval — state-changing paths (Add/Close/Reopen/Mark…)
    // still sweep synchronously, so only a no-op poll ever consults the throttle.
    private static readonly TimeSpan ArchiveCheckInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// DateTime.MinValue makes the first throttled check due immediately.
    /// </summary>
    private DateTime _lastArchiveCheck = DateTime.MinValue;

    /// <summary>
    /// Test seam: when non-null and returning true, ReloadLocked throws
    /// an IOException on file reads, and transient read failures take exactly one same-operation
    /// retry before reporting failure. Null in production: zero behaviour change.
    /// </summary>
    internal Func<bool>? ReadFaultHookForTests;

    /// <summary>
    /// Test seam: when non-null and returning true, PersistJson throws an IOException instead of
    /// writing — proves that a failed persist rolls the in-memory mutation back.
    /// Null in production: zero behaviour change.
    /// </summary>
    internal Func<bool>? WriteFaultHookForTests;

    private static readonly string DefaultDir = Path.Combine(AppPaths.StateRoot, "QuaraLia", "secretary");

    private List<SecretaryFinding> _findings = new();
    private readonly CrossProcessStoreLock _storeLock;

    public SecretaryJournalService(string? dirOverride = null)
    {
        _dir = dirOverride ?? DefaultDir;
        _path = Path.Combine(_dir, "journal.json");
        // Lock waits are bounded at 5 seconds. How an unresolved wait is handled is surfaced
        // through Unsynchronized.
        _storeLock = new CrossProcessStoreLock(_path, "SECRETARY_JOURNAL", 5);
        Load();
    }

    public string JournalPath => _path;

    /// <summary>True once a write hit a lock wait that could not be honestly resolved: the
    /// mutation was refused rather than applied against a possibly-concurrent writer.</summary>
    public bool Unsynchronized => _storeLock.Unsynchronized;

    /// <summary>
    /// Adds a finding, or merges it into an existing Open one with the same dedup key.
    /// Returns the resulting (possibly merged) finding, or null when the write itself could not
    /// be made durable — the failed mutation is rolled back, so the caller must never
    /// assume the debt exists unless this is non-null.
    /// </summary>
    public SecretaryFinding? AddFinding(SecretaryFinding finding)
    {
        // The in-process lock is always taken before the cross-process one, in every entry point,
        // so both are acquired in one fixed order.
        lock (_lock)
        using (_storeLock.Acquire())
        {
            // Reloading before the dedup search lets a finding merge into rows written by peer
            // processes.
            if (!ReloadLocked())
            {
                CoreDiagnostics.Log("SECRETARY_JOURNAL", "Journal unreadable — finding NOT recorded (writing our stale copy would erase peer findings).");
                return null;
            }
            // Sweeping first keeps an expired row from being chosen as a merge target and having
            // its TTL refreshed.
            ArchiveExpiredLocked();

            var existing = _findings.FirstOrDefault(f =>
                !f.IsArchived
                && f.Status == SecretaryFindingStatus.Open
                && string.Equals(f.ChatId, finding.ChatId, StringComparison.Ordinal)
                && string.Equals(f.DedupKey, finding.DedupKey, StringComparison.Ordinal)
                && !string.IsNullOrEmpty(finding.DedupKey));

            // The semantic match is tried only when no exact key match exists. An incoming finding
            // with an empty DedupKey never matches exactly, so it can merge only through this
            // path, and only as a DeferredCommitment.
            existing ??= FindSemanticMergeTarget(finding);

            if (existing != null)
            {
                // Merge widens and never narrows. For example, existing seq 10–20 plus incoming
                // 15–30 gives 10–30. Confidence and ExpiresAt only rise, and RetirementSignal is
                // filled only when empty. The incoming object's Id and CreatedAt are not kept: the
                // caller gets back the existing row.
                existing.FromSeq = Math.Min(existing.FromSeq, finding.FromSeq);
                existing.ToSeq = Math.Max(existing.ToSeq, finding.ToSeq);
                existing.Confidence = Math.Max(existing.Confidence, finding.Confidence);
                if (finding.ExpiresAt > existing.ExpiresAt) existing.ExpiresAt = finding.ExpiresAt;
                if (string.IsNullOrWhiteSpace(existing.RetirementSignal) && !string.IsNullOrWhiteSpace(finding.RetirementSignal))
                    existing.RetirementSignal = finding.RetirementSignal;
                if (!PersistJson(SerializeLocked()))
                {
                    // Rollback reloads from disk, which also undoes the merge changes made to the
                    // existing row in memory.
                    DiscardUnpersistedMutationLocked();
                    CoreDiagnostics.Log("SECRETARY_JOURNAL", $"Merge FAILED to persist (finding dropped): key={finding.DedupKey} chat={finding.ChatId}");
                    return null;
                }
                return existing;
            }

            if (string.IsNullOrEmpty(finding.Id))
                finding.Id = Guid.NewGuid().ToString("N")[..12];

            // Head insertion keeps _findings newest-first, and EnforceActiveCapLocked uses that
            // order to pick what to archive.
            _findings.Insert(0, finding);
            // When 100 active rows already exist, the row at the tail of the active set is
            // archived, never the new one at the head.
            EnforceActiveCapLocked();

            if (!PersistJson(SerializeLocked()))
            {
                DiscardUnpersistedMutationLocked();
                CoreDiagnostics.Log("SECRETARY_JOURNAL", $"Add FAILED to persist (finding dropped): key={finding.DedupKey} chat={finding.ChatId}");
                return null;
            }
            return finding;
        }
    }

    /// <summary>
    /// Cross-call-site semantic merge: call-sites sanitize a commitment quote differently
    /// ("3pm" vs "3 pm"), so two paths could key-drift into two identical-looking debts.
    /// When an incoming finding's DebtText reads the same as an existing Open one in the same
    /// chat, it merges into that row instead. Deliberately conservative: only DeferredCommitment
    /// findings are folded semantically, and only at an overlap score of at least 0.6.
    /// </summary>
    private SecretaryFinding? FindSemanticMergeTarget(SecretaryFinding finding)
    {
        if (finding.Type != SecretaryDebtType.DeferredCommitment)
            return null;

        var incoming = SecretaryProposalOverlap.Tokenize(finding.DebtText);
        SecretaryFinding? best = null;
        double bestScore = 0;

        foreach (var candidate in _findings)
        {
            if (candidate.IsArchived
                || candidate.Status != SecretaryFindingStatus.Open
                || !string.Equals(candidate.ChatId, finding.ChatId, StringComparison.Ordinal)
                || candidate.Type != finding.Type)
                continue;

            var score = SecretaryProposalOverlap.Score(SecretaryProposalOverlap.Tokenize(candidate.DebtText), incoming);
            // Score is never computed against archived, non-Open, other-chat or other-type rows,
            // because those are skipped above.
            if (score < 0.6) continue;

            // Prefer the strongest match; on a tie prefer the OLDER debt so the merged row keeps
            // its original createdAt (a sweep must never refresh a commitment's identity).
            if (best == null || score > bestScore || (score == bestScore && candidate.CreatedAt < best.CreatedAt))
            {
                best = candidate;
                bestScore = score;
            }
        }

        return best;
    }

    /// <summary>
    /// Lists raw journal entries, newest first. Deliberately does NOT filter by status: Closed
    /// rows within the grace window are returned too, so the UI can show its "closed" chip beat.
    /// </summary>
    public List<SecretaryFinding> List(string? chatId = null, bool includeArchived = false)
    {
        lock (_lock)
        using (_storeLock.Acquire())
        {
            var archivedAt = _lastArchiveCheck;
            // When reload fails, no sweep runs and the in-memory list is returned as it stands.
            var json = ReloadLocked() ? ArchiveExpiredIfDueLocked() : null;
            if (json != null && !PersistJson(json))
            {
                DiscardUnpersistedMutationLocked();
                // Restores the throttle timestamp so the next List() tries the sweep again at once
                // instead of waiting out ArchiveCheckInterval.
                _lastArchiveCheck = archivedAt;
                CoreDiagnostics.Log("SECRETARY_JOURNAL", "Archive sweep FAILED to persist (rolled back).");
            }
            // Filtering and ordering happen on the reloaded list, so peer writes made since the
            // last call are visible.
            return _findings
                .Where(f => includeArchived || !f.IsArchived)
                .Where(f => chatId == null || string.Equals(f.ChatId, chatId, StringComparison.Ordinal))
                .OrderByDescending(f => f.CreatedAt)
                .ToList();
        }
    }

    public SecretaryFinding? TryGet(string id)
    {
        lock (_lock)
        using (_storeLock.Acquire())
        {
            // The reload result is ignored. On failure the lookup runs against whatever is in
            // memory.
            ReloadLocked();
            return _findings.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// Goes through List(), so this call can also trigger and persist a due archive sweep.
    /// </summary>
    public List<SecretaryFinding> ListOpenDeferredCommitments() =>
        List(chatId: null).Where(f => f.Type == SecretaryDebtType.DeferredCommitment && f.Status == SecretaryFindingStatus.Open).ToList();

    /// <summary>
    /// Resolve a debt. <paramref name="reason"/> is REQUIRED: a mark without its why would teach
    /// the user nothing about the secretary's judgment. Empty reasons are a caller bug — returns
    /// false and logs.
    /// </summary>
    public bool Close(
        string id,
        SecretaryClosureOutcome outcome,
        string reason,
        SecretaryClosureEvidence? evidence = null) // optional transcript anchor for review
    {
        // Checked before any lock or file I/O, so an empty reason never touches the store.
        if (string.IsNullOrWhiteSpace(reason))
        {
            CoreDiagnostics.Log("SECRETARY_JOURNAL", $"Close refused (empty reason): id={id}");
            return false;
        }

        return Mutate(id, f =>
        {
            // Archived is checked before the current Status, so a retired row that is still
            // (stale-)Open can never be revived into a "Closed" state.
            if (f.IsArchived)
            {
                CoreDiagnostics.Log("SECRETARY_JOURNAL", $"Close refused (debt is archived — history): id={id}");
                return false;
            }

            // An already-Closed debt does NOT silently absorb a different verdict: a mutation that
            // would change the recorded outcome is a reopen-then-close, never an overwrite.
            if (f.Status == SecretaryFindingStatus.Closed)
            {
                CoreDiagnostics.Log("SECRETARY_JOURNAL", $"Close refused (already closed — reopen first to change the verdict): id={id}");
                return false;
            }

            f.Status = SecretaryFindingStatus.Closed;
            f.ClosureOutcome = outcome;
            f.ClosureReason = reason;
            // Optional transcript anchor pinned at Close time.
            f.ClosureEvidenceChatId = evidence?.ChatId;
            f.ClosureEvidenceFromSeq = evidence?.FromSeq;
            f.ClosureEvidenceToSeq = evidence?.ToSeq;
            f.ClosureEvidenceQuote = evidence?.Quote;
            f.ClosedAt = DateTime.UtcNow;
            return true;
        });
    }

    /// <summary>
    /// Reopen a Closed debt whose closure turned out wrong — the corrective path that makes a
    /// close no longer an irreversible silent discard. Identity-preserving: no new row is created.
    /// Requires a non-empty reason, like Close. Leaves the debt Open, unarchived, with Close
    /// outcome/evidence cleared and ClosureReason replaced by the reopen reason. Refused when the
    /// debt was already delivered, or when a live row already covers the same (chat, DedupKey).
    /// </summary>
    public bool Reopen(string id, string reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            CoreDiagnostics.Log("SECRETARY_JOURNAL", $"Reopen refused (empty reason): id={id}");
            return false;
        }

        return Mutate(id, f =>
        {
            // Reopen is exclusive to a Closed debt; an already-Open row needs no reopening.
            if (f.Status != SecretaryFindingStatus.Closed)
            {
                CoreDiagnostics.Log("SECRETARY_JOURNAL", $"Reopen refused (debt is not Closed): id={id}");
                return false;
            }
            // Once delivered, a debt stays closed. The delivery slot is owned by the first
            // MarkDelivered.
            if (f.DeliveredAt.HasValue)
            {
                CoreDiagnostics.Log("SECRETARY_JOURNAL", $"Reopen refused (commitment already delivered as '{f.DeliveryId}'): id={id}");
                return false;
            }

            // A live (Open, non-archived) debt already covering this chat+key means the commitment
            // was re-stated and a new row was created. Reopening this older duplicate
            // would create a second actionable open debt for the same thing — refuse.
            if (!string.IsNullOrEmpty(f.DedupKey)
                && _findings.Any(o => !ReferenceEquals(o, f) && !o.IsArchived
                    && o.Status == SecretaryFindingStatus.Open
                    && string.Equals(o.ChatId, f.ChatId, StringComparison.Ordinal)
                    && string.Equals(o.DedupKey, f.DedupKey, StringComparison.Ordinal)))
            {
                CoreDiagnostics.Log("SECRETARY_JOURNAL",
                    $"Reopen refused (an active Open entry already covers key={f.DedupKey} chat={f.ChatId}): id={id}");
                return false;
            }

            f.Status = SecretaryFindingStatus.Open;
            // Nothing here checks IsArchived, so an archived Closed row is also unarchived by a
            // reopen, unlike Close, which refuses archived rows.
            f.IsArchived = false;

            // Preserve a live lifetime: a closed debt's ExpiresAt has often passed, and a debt that
            // stays expired re-archives on the spot — the reopen would be invisible. The original
            // lifetime is reused, anchored at the reopen instant, unless it is non-positive or
            // exceeds MaxReopenLifetime, in which case ReopenFallbackLifetime applies.
            var now = DateTime.UtcNow;
            // A reopened debt that has not yet expired keeps its current ExpiresAt unchanged.
            if (f.ExpiresAt <= now)
            {
                // Example: created on day 0 with ExpiresAt on day 14 gives a 14-day lifetime, so a
                // reopen on day 30 expires on day 44. An ExpiresAt before CreatedAt, or a span
                // over 3650 days, gets 7 days instead.
                var lifetime = f.ExpiresAt - f.CreatedAt;
                var baseline = lifetime > TimeSpan.Zero && lifetime <= MaxReopenLifetime
                    ? lifetime
                    : ReopenFallbackLifetime;
                f.ExpiresAt = now + baseline;
            }

            f.ClosureOutcome = SecretaryClosureOutcome.None;
            f.ClosedAt = null;
            f.ClosureEvidenceChatId = null;
            f.ClosureEvidenceFromSeq = null;
            f.ClosureEvidenceToSeq = null;
            f.ClosureEvidenceQuote = null;
            // After a reopen, ClosureReason holds the reopen reason, not a closure reason.
            f.ClosureReason = reason;

            // Requeue at the head so the debt is visible again on the next List().
            var idx = _findings.FindIndex(o => ReferenceEquals(o, f));
            if (idx >= 0)
                _findings.RemoveAt(idx);
            _findings.Insert(0, f);

            // Reopen adds an active row, so the cap can archive the oldest active tail here.
            EnforceActiveCapLocked();
            return true;
        });
    }

    /// <summary>
    /// Binds a debt to the secondary secretary product (todo / backlog) it materialized into.
    /// Deliberately separate from <see cref="MarkDelivered"/>: that path closes the debt as
    /// delivered, and overloading its closure outcome would mislabel the debt's reason. The link
    /// only EXPLAINS where the material went.
    /// </summary>
    public bool MarkMaterialized(string id, SecretaryMaterializedKind kind, string itemId)
    {
        return Mutate(id, f =>
        {
            // kind == None is forbidden: without a kind being set, the non-null itemId stored here
            // would be silently ignored. Fail-closed at the store so every caller shares it.
            if (kind == SecretaryMaterializedKind.None || string.IsNullOrWhiteSpace(itemId))
            {
                CoreDiagnostics.Log("SECRETARY_JOURNAL", $"MarkMaterialized refused (empty link: kind={kind} itemId='{itemId}'): id={id}");
                return false;
            }

            // Idempotent exact-link-only: a different route/item means "attached elsewhere,
            // Reopen first", never a silent overwrite.
            if (f.MaterializedKind != SecretaryMaterializedKind.None
                && (f.MaterializedKind != kind
                    || !string.Equals(f.MaterializedItemId, itemId, StringComparison.Ordinal)))
            {
                CoreDiagnostics.Log("SECRETARY_JOURNAL",
                    $"MarkMaterialized refused (already linked to {f.MaterializedKind}:{f.MaterializedItemId}, " +
                    $"asked for {kind}:{itemId}): id={id}");
                return false;
            }

            f.MaterializedKind = kind;
            f.MaterializedItemId = itemId;
            // TTL countdown starts at the FIRST link, never reset on repeats.
            f.MaterializedAt ??= DateTime.UtcNow;
            return true;
        });
    }

    /// <summary>
    /// Deferred-commitment monitor latch: marks a commitment's declared precondition as
    /// satisfied. Refused unless the target is an Open, unarchived DeferredCommitment AND its
    /// PreconditionKind is not a structural one — a structural kind is resolved by the monitor
    /// from the backlog/todo store, never through this setter.
    /// </summary>
    public bool MarkPreconditionSatisfied(string id)
    {
        return Mutate(id, f =>
        {
            if (f.Type != SecretaryDebtType.DeferredCommitment)
            {
                CoreDiagnostics.Log("SECRETARY_JOURNAL", $"Satisfy refused (not a deferred commitment — type={f.Type}): id={id}");
                return false;
            }
            if (f.IsArchived)
            {
                CoreDiagnostics.Log("SECRETARY_JOURNAL", $"Satisfy refused (debt is archived — history): id={id}");
                return false;
            }
            if (f.Status != SecretaryFindingStatus.Open)
            {
                CoreDiagnostics.Log("SECRETARY_JOURNAL", $"Satisfy refused (debt is not Open — the monitor only sweeps open commitments): id={id}");
                return false;
            }
            // Structural precondition kinds are refused here whatever their satisfaction state.
            if (f.PreconditionKind is SecretaryPreconditionKind.RelayTaskDone or SecretaryPreconditionKind.BacklogDone)
            {
                CoreDiagnostics.Log("SECRETARY_JOURNAL", $"Satisfy refused (precondition {f.PreconditionKind} ref={f.PreconditionRef} is structural — " +
                    $"the monitor resolves it from the backlog/todo store, never from this latch): id={id}");
                return false;
            }
            f.PreconditionSatisfied = true;
            return true;
        });
    }

    /// <summary>
    /// Marks a debt as delivered (e.g. a due commitment that was surfaced), carrying
    /// <paramref name="deliveryId"/> so a restart can tell a delivered commitment from one whose
    /// delivery was never confirmed.
    ///
    /// Idempotent slot-wise: the FIRST successful write owns DeliveredAt/DeliveryId; a duplicate
    /// call returns false instead of silently overwriting the slot. An already-Closed debt keeps
    /// its original closure; an Open debt is closed as Done.
    /// </summary>
    public bool MarkDelivered(string id, string deliveryId)
    {
        return Mutate(id, f =>
        {
            // Archived rows are history: their delivery provenance is never rewritten.
            if (f.IsArchived)
            {
                CoreDiagnostics.Log("SECRETARY_JOURNAL", $"MarkDelivered refused (debt is archived — history): id={id}");
                return false;
            }

            if (f.DeliveredAt.HasValue)
            {
                CoreDiagnostics.Log("SECRETARY_JOURNAL", $"MarkDelivered refused (already delivered as '{f.DeliveryId}'): id={id}");
                return false;
            }

            f.DeliveredAt = DateTime.UtcNow;
            f.DeliveryId = deliveryId;

            // Untouched for an already-Closed debt: the first Close's moment anchors the grace
            // window and its verdict stands.
            if (f.Status != SecretaryFindingStatus.Closed)
            {
                f.Status = SecretaryFindingStatus.Closed;
                f.ClosureOutcome = SecretaryClosureOutcome.Done;
                f.ClosureReason = "delivered: " + deliveryId;
                // The grace window for a debt closed by delivery starts at the delivery instant.
                f.ClosedAt = f.DeliveredAt;
            }
            return true;
        });
    }

    /// <summary>
    /// Loads the file, archives expired/overflow entries, applies <paramref name="mutate"/> to the
    /// reloaded finding, and persists. The whole read-modify-write is serialized
    /// cross-process via <see cref="CrossProcessStoreLock"/>.
    /// </summary>
    private bool Mutate(string id, Func<SecretaryFinding, bool> mutate)
    {
        lock (_lock)
        using (_storeLock.Acquire())
        {
            // Refuse rather than write back a stale copy when the file cannot be read safely.
            if (!ReloadLocked())
            {
                CoreDiagnostics.Log("SECRETARY_JOURNAL", "Journal unreadable — mutation NOT applied (writing our stale copy would erase peer findings): id=" + id);
                return false;
            }
            // Remembered so that a lookup miss can still roll back a sweep that changed the
            // reloaded snapshot.
            var archived = ArchiveExpiredLocked();
            var finding = _findings.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.Ordinal));
            if (finding == null)
            {
                // An archive rewrite is work already done on the reloaded snapshot. It must be
                // covered by the same in-memory rollback as a failed product mutation, otherwise a
                // later successful write can make a non-durable archive sweep real.
                if (archived) DiscardUnpersistedMutationLocked();
                return false;
            }

            bool changed;
            try
            {
                // The lambda runs under both locks and may read or reorder _findings, as Reopen
                // does.
                changed = mutate(finding);
            }
            catch
            {
                // Exceptions propagate, but no archive sweep from this Mutate call may
                // ride along with a mutation that was never committed.
                DiscardUnpersistedMutationLocked();
                throw;
            }
            // A refused mutation persists nothing, including any archive changes made above by
            // ArchiveExpiredLocked.
            if (!changed)
            {
                // Takes the archive rewrite with it.
                DiscardUnpersistedMutationLocked();
                return false;
            }
            if (!PersistJson(SerializeLocked()))
            {
                DiscardUnpersistedMutationLocked();
                CoreDiagnostics.Log("SECRETARY_JOURNAL", "Mutation FAILED to persist (rolled back): id=" + id);
                return false;
            }
            // On success, memory and file hold the same snapshot, so no reload is needed
            // afterwards.
            return true;   // write-through: the in-memory graph IS the file
        }
    }

    /// <summary>
    /// Caps the active (non-archived) set at <see cref="MaxActiveEntries"/> by archiving the
    /// overflow. Called from Add and Reopen — the paths that produce new active state.
    /// ArchiveExpiredIfDueLocked deliberately does NOT enforce this, keeping the hot read path
    /// to an in-memory throttle plus a linear expiry scan.
    /// </summary>
    private void EnforceActiveCapLocked()
    {
        // Example: 103 active rows means the last 3 in list order are archived. Rows that are
        // already archived are not counted.
        var nonArchived = _findings.Where(f => !f.IsArchived).ToList();
        if (nonArchived.Count <= MaxActiveEntries) return;
        // nonArchived is in _findings order (newest-first), so the tail is the oldest overflow —
        // archive in place, never reorder.
        foreach (var overflow in nonArchived.Skip(MaxActiveEntries))
            overflow.IsArchived = true;
    }

    /// <summary>
    /// Opportunistic archive sweep: entries past TTL, Closed entries more than
    /// <see cref="ClosedGraceWindow"/> after <c>ClosedAt</c>, and — when the archived
    /// set outgrows <see cref="MaxArchivedEntries"/> — drops the oldest archived. Returns true if it
    /// changed anything so callers persist.
    /// </summary>
    private bool ArchiveExpiredLocked()
    {
        var now = DateTime.UtcNow;
        var graceCutoff = now - ClosedGraceWindow;
        var changed = false;
        foreach (var f in _findings)
        {
            if (f.IsArchived) continue;
            // A row is archived at the exact instant ExpiresAt is reached, not after it.
            var expired = f.ExpiresAt <= now;
            var closedPastGrace = f.Status == SecretaryFindingStatus.Closed
                && f.ClosedAt is { } closedAt && closedAt <= graceCutoff;
            if (expired || closedPastGrace)
            {
                f.IsArchived = true;
                changed = true;
            }
        }

        // Counted after this sweep's new archivals, so a single sweep can both archive and prune.
        if (_findings.Count(f => f.IsArchived) > MaxArchivedEntries)
        {
            // Rebuilds the list with every active row first, in its existing order, followed by
            // the archived rows sorted newest-created first and cut to MaxArchivedEntries. For
            // example, 405 archived rows lose the 5 with the oldest CreatedAt. Archived rows end
            // up after active ones whatever their earlier position.
            _findings = _findings.Where(f => !f.IsArchived)
                .Concat(_findings.Where(f => f.IsArchived).OrderByDescending(f => f.CreatedAt).Take(MaxArchivedEntries))
                .ToList();
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Throttled wrapper for the read path (<see cref="List"/>): the expensive work (expiry sweep
    /// + overflow prune + JSON serialize) runs at most once per <see cref="ArchiveCheckInterval"/>.
    /// Returns the JSON to persist, or null when nothing changed or the sweep was not due.
    /// Every state-changing path still sweeps synchronously (Add/Close/Reopen/Mark…).
    /// </summary>
    private string? ArchiveExpiredIfDueLocked()
    {
        var now = DateTime.UtcNow;
        // With _lastArchiveCheck at DateTime.MinValue, the first List() after construction always
        // sweeps.
        if (now - _lastArchiveCheck < ArchiveCheckInterval)
            return null;
        // The timestamp advances even when the sweep changes nothing, so a no-op sweep still holds
        // off the next one for the full interval.
        _lastArchiveCheck = now;
        if (!ArchiveExpiredLocked())
            return null;
        return SerializeLocked();
    }

    private void Load()
    {
        lock (_lock)
        {
            // Temp cleanup happens only here, once at construction, not on each reload.
            FileHelper.SweepAbandonedTemps(_path);
            // The result is not checked here. Every later write reloads again and refuses when the
            // reload fails.
            ReloadLocked();
        }
    }

    /// <summary>
    /// A fresh store has no previous snapshot to restore; an existing one is restored from disk.
    /// Keeping the fallback on the stack avoids retaining a second copy of the entire journal.
    /// </summary>
    private void DiscardUnpersistedMutationLocked()
    {
        // A fresh store has no file to restore from, so rolling back means an empty list.
        if (!File.Exists(_path))
        {
            _findings = new List<SecretaryFinding>();
            return;
        }

        // A reload failure during rollback also leaves an empty list rather than the unpersisted
        // state.
        if (!ReloadLocked())
        {
            _findings = new List<SecretaryFinding>();
        }
    }

    /// <summary>
    /// True when <paramref name="path"/> already has at least one <c>.corrupt-*</c> sibling
    /// whose bytes are identical to the current file. Both length AND content equality are
    /// checked — a mere "extra file exists" check would suppress a genuinely-new corrupt
    /// snapshot as "identical". Length short-circuits the read first.
    /// </summary>
    private static bool HasIdenticalQuarantine(string path)
    {
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(dir)) return false;
            // If the current file cannot be read, this returns false and a new quarantine copy is
            // attempted.
            var currentBytes = File.ReadAllBytes(path);
            foreach (var sibling in Directory.EnumerateFiles(dir, Path.GetFileName(path) + ".corrupt-*"))
            {
                try
                {
                    var info = new FileInfo(sibling);
                    // Comparing length first avoids reading siblings that cannot be equal.
                    if (info.Length != currentBytes.Length) continue;
                    if (File.ReadAllBytes(sibling).AsSpan().SequenceEqual(currentBytes)) return true;
                }
                catch
                {
                }
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    private string SerializeLocked() =>
        JsonSerializer.Serialize(_findings, SecretaryJournalJsonContext.Default.ListSecretaryFinding);

    /// <summary>Persists pre-serialized state — a failure only loses this write, not the in-memory graph.</summary>
    private bool PersistJson(string json)
    {
        try
        {
            if (WriteFaultHookForTests?.Invoke() == true)
                throw new IOException("simulated write failure (test seam)");
            FileHelper.AtomicWrite(_path, json);
            return true;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("SECRETARY_JOURNAL", "Save failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Cross-process read guard. On a clean file, replaces in-memory state with the on-disk
    /// snapshot; a missing file leaves in-memory state as it is. On a transient read failure,
    /// takes exactly one same-operation retry and then leaves in-memory state untouched (caller
    /// refuses the write). On corruption, quarantines once and resets.
    /// </summary>
    private bool ReloadLocked()
    {
        const int readRetryMs = 100;
        int attempt = 0;
        while (true)
        {
            try
            {
                // A missing file counts as success and keeps in-memory state, so a fresh store
                // writes whatever it holds in memory on its first persist.
                if (!File.Exists(_path))
                {
                    return true;
                }

                if (ReadFaultHookForTests?.Invoke() == true)
                    throw new IOException("simulated transient read failure (test seam)");
                var json = File.ReadAllText(_path);
                // Replaces the whole in-memory list with the disk snapshot. Any change that was
                // not persisted is dropped here, and the rollback in
                // DiscardUnpersistedMutationLocked relies on that.
                _findings = JsonSerializer.Deserialize(json, SecretaryJournalJsonContext.Default.ListSecretaryFinding)
                    ?? new List<SecretaryFinding>();
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Exactly one retry after readRetryMs (100 ms). A second IO or access failure
                // returns false, and callers then refuse to write.
                if (attempt == 0)
                {
                    System.Threading.Thread.Sleep(readRetryMs);
                    attempt++;
                    continue;
                }

                CoreDiagnostics.Log("SECRETARY_JOURNAL", "Reload unavailable (transient, no backup taken): " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SECRETARY_JOURNAL", "Load failed: " + ex.Message);
                try
                {
                    // Byte-for-byte duplicate guard: a later observer of the SAME corrupt
                    // content finds an existing sibling with identical content and skips the
                    // copy, while every genuinely distinct snapshot is still kept.
                    if (HasIdenticalQuarantine(_path))
                    {
                        CoreDiagnostics.Log("SECRETARY_JOURNAL", "Corrupt file already quarantined byte-for-byte — no second copy taken.");
                    }
                    else
                    {
                        // The name has millisecond resolution. With overwrite false, a name clash
                        // throws and is swallowed below, so no copy is taken.
                        var safe = _path + $".corrupt-{DateTime.UtcNow:yyyyMMddHHmmssfff}";
                        File.Copy(_path, safe, overwrite: false);
                        CoreDiagnostics.Log("SECRETARY_JOURNAL", "Corrupt file backed up to " + safe);
                    }
                }
                catch
                {
                }
                // The corrupt file is replaced by an empty list and true is returned, so the
                // caller goes ahead and its next write overwrites the corrupt file. From then on
                // the .corrupt-* copy is the only record of that content.
                _findings = new List<SecretaryFinding>();
                return true;
            }
        }
    }
}
