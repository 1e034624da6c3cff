using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// This runs the per-chat debt pass in a fixed order: observation gate, deferred-commitment
/// monitor, staleness gate, then the new-message delta. The delta goes through prefilter and budget
/// check to either one classify call or capped cold slices. Passes for one chat started through
/// OnTurnCompleted never overlap.
/// </summary>
public class SecretaryService : IDisposable
{
    private readonly ChatHistoryService _history;
    private readonly SecretaryCursorStore _cursors;
    private readonly SecretaryJournalService _journal;
    private readonly Func<SecretaryClassifyRequest, CancellationToken, Task<IReadOnlyList<SecretaryFinding>>> _classifier;
    private readonly Func<SecretaryClosureRequest, CancellationToken, Task<IReadOnlyList<SecretaryClosureSignal>>>? _closureClassifier;
    private readonly Func<SecretaryFinding, bool>? _completeMaterializedItem;
    private readonly Func<SecretaryFinding, string, bool>? _cancelMaterializedProposal;
    /// <summary>
    /// Executor soft-dedup seam: when this returns <c>false</c> the executor gate does not fire
    /// at all — no candidate split, no model call, no journal close. Read each adjudication, never
    /// captured, so toggling it takes effect mid-session without a restart.
    /// </summary>
    private readonly Func<bool> _autoCancelEnabled;
    /// <summary>
    /// Volatile, so a Stop on one thread is seen by OnTurnCompleted on any other.
    /// </summary>
    private volatile bool _stopped;
    private readonly Func<bool>? _observationEnabled;
    private readonly Action<bool>? _setObservationEnabled;
    private readonly SecretaryDebtWriter? _debtWriter;
    private readonly SecretaryColdCatchUpStore? _coldStore;
    /// <summary>
    /// Assigned once at host composition (<see cref="SetDeferredCommitmentMonitor"/>) and READ on
    /// every pass after that. <c>volatile</c>: that single published reference is the entire
    /// cross-thread contract, so the host-wiring thread's write is guaranteed visible to the
    /// background-loop thread reading <c>_deferredMonitor</c> in <c>ProcessTurnAsync</c>.
    /// </summary>
    private volatile DeferredCommitmentMonitor? _deferredMonitor;
    /// <summary>
    /// Staleness-recheck candidate seam — the executor gate. Given the chat id, returns the open
    /// task-proposal findings plus their crash-bounded overlap candidates (<see
    /// cref="StaleProposalCandidates"/>) computed under the store's lock: the host supplies this, the
    /// service owns when it runs — after the deferred-commitment monitor and at every turn-completion
    /// pass, BEFORE the classifier is consulted. Null = staleness recheck disabled, zero surface.
    /// </summary>
    private readonly Func<string, IReadOnlyList<StaleProposalCandidates>>? _stalenessCandidates;
    /// <summary>
    /// Staleness-recheck stage-2 seam — the model recheck over the crash-bounded candidates. Null or
    /// a null result mean exactly nothing retired. Also consulted for capable job-converted TODOs.
    /// </summary>
    private readonly Func<SecretaryStalenessRequest, CancellationToken, Task<IReadOnlyList<SecretaryStalenessVerdict>>>? _stalenessClassifier;
    /// <summary>
    /// Second materializer port for the SAME periodic recheck boundary. It selects only task-converted
    /// TODO rows that carry a model-authored recheck capability; the service still merges them into
    /// the existing two-stage stale-review path instead of adding a timer or second runner.
    /// </summary>
    private readonly Func<string, IReadOnlyList<StaleProposalCandidates>>? _stalenessTodoCandidates;
    /// <summary>
    /// TODO retirement port: atomically records the superseding WORK link and removes the OPEN TODO
    /// using the row-owned exact remover. Returns false on any identity/owner drift; the service then
    /// skips the journal close exactly as it does for proposals.
    /// </summary>
    private readonly Func<SecretaryFinding, string, bool>? _retireMaterializedTodo;

    /// <summary>
    /// This is the default debt lifetime. A finding returned without ExpiresAt gets the current UTC
    /// time plus 30 days.
    /// </summary>
    private const int DebtTtlDays = 30;
    /// <summary>
    /// This caps classified cold slices per pass. A backlog needing more slices spreads over
    /// several passes.
    /// </summary>
    internal const int MaxColdSlicesPerPass = 4;

    public SecretaryService(
        ChatHistoryService history,
        SecretaryCursorStore cursors,
        SecretaryJournalService journal,
        Func<SecretaryClassifyRequest, CancellationToken, Task<IReadOnlyList<SecretaryFinding>>>? classifier = null,
        Func<bool>? observationEnabled = null,
        Action<bool>? setObservationEnabled = null,
        SecretaryDebtWriter? debtWriter = null,
        Func<SecretaryClosureRequest, CancellationToken, Task<IReadOnlyList<SecretaryClosureSignal>>>? closureClassifier = null,
        Func<SecretaryFinding, bool>? completeMaterializedItem = null,
        SecretaryColdCatchUpStore? coldStore = null,
        Func<SecretaryFinding, string, bool>? cancelMaterializedProposal = null,
        Func<bool>? autoCancelEnabled = null,
        Func<string, IReadOnlyList<StaleProposalCandidates>>? stalenessCandidates = null,
        Func<SecretaryStalenessRequest, CancellationToken, Task<IReadOnlyList<SecretaryStalenessVerdict>>>? stalenessClassifier = null,
        Func<string, IReadOnlyList<StaleProposalCandidates>>? stalenessTodoCandidates = null,
        Func<SecretaryFinding, string, bool>? retireMaterializedTodo = null)
    {
        _history = history;
        _cursors = cursors;
        _journal = journal;
        // A missing classifier returns no findings. Prefiltered windows then journal nothing, and
        // the cursor still advances past them.
        _classifier = classifier ?? ((_, _) => Task.FromResult<IReadOnlyList<SecretaryFinding>>(Array.Empty<SecretaryFinding>()));
        // Null ⇒ always-on: keeps the unit-test seam (ctor without the seam) on the pre-v0.8 path.
        _observationEnabled = observationEnabled ?? (() => true);
        _setObservationEnabled = setObservationEnabled;
        _debtWriter = debtWriter;
        _closureClassifier = closureClassifier;
        _completeMaterializedItem = completeMaterializedItem;
        _coldStore = coldStore;
        _cancelMaterializedProposal = cancelMaterializedProposal;
        // Without this seam, the staleness gate runs whenever a candidate seam is wired.
        _autoCancelEnabled = autoCancelEnabled ?? (() => true);
        _stalenessCandidates = stalenessCandidates;
        _stalenessClassifier = stalenessClassifier;
        _stalenessTodoCandidates = stalenessTodoCandidates;
        _retireMaterializedTodo = retireMaterializedTodo;
    }

    /// <summary>
    /// This binds classify, closure and staleness to one classifier instance. Through this
    /// constructor, the closure pass and the stage-2 recheck are always wired.
    /// </summary>
    public SecretaryService(
        ChatHistoryService history,
        SecretaryCursorStore cursors,
        SecretaryJournalService journal,
        SecretaryClassifier classifier,
        Func<bool>? observationEnabled = null,
        Action<bool>? setObservationEnabled = null,
        SecretaryDebtWriter? debtWriter = null,
        Func<SecretaryFinding, bool>? completeMaterializedItem = null,
        SecretaryColdCatchUpStore? coldStore = null,
        Func<SecretaryFinding, string, bool>? cancelMaterializedProposal = null,
        Func<bool>? autoCancelEnabled = null,
        Func<string, IReadOnlyList<StaleProposalCandidates>>? stalenessCandidates = null,
        Func<string, IReadOnlyList<StaleProposalCandidates>>? stalenessTodoCandidates = null,
        Func<SecretaryFinding, string, bool>? retireMaterializedTodo = null)
        : this(history, cursors, journal, classifier.ClassifyAsync, observationEnabled, setObservationEnabled, debtWriter, classifier.ClassifyClosuresAsync, completeMaterializedItem, coldStore, cancelMaterializedProposal, autoCancelEnabled, stalenessCandidates, classifier.ClassifyStalenessAsync, stalenessTodoCandidates, retireMaterializedTodo)
    {
    }

    /// <summary>
    /// Host composition (the desktop's <c>App.WireServices</c>) wires the background finding-materializer
    /// here AFTER this service is constructed — the monitor delivers through the team notifier, which
    /// is built after the secretary. Null stays the default so
    /// every pre-existing test (store/cursor/journal surface) is unaffected.
    /// </summary>
    public void SetDeferredCommitmentMonitor(DeferredCommitmentMonitor? monitor)
        => _deferredMonitor = monitor;

    /// <summary>Live read of the persisted observation setting (false = dormant, resources idle).</summary>
    public bool IsObservationEnabled => _observationEnabled?.Invoke() ?? true;

    /// <summary>
    /// Immutable construction-time observation write seam for this process. The live background
    /// trigger reads the same provider, but the provider is never mutated: the only honest
    /// post-construction answer is that the change takes effect on the next process start.
    /// </summary>
    public bool SetObservationEnabled(bool enabled)
    {
        _setObservationEnabled?.Invoke(enabled);
        CoreDiagnostics.Log("SECRETARY", $"observation set enabled={enabled} (restartRequired=false)");
        return false;
    }

    /// <summary>Writer ON but exact pass telemetry unavailable ⇒ honest 'telemetry unavailable'.</summary>
    internal bool PassStatsUnsynchronized => _debtWriter?.StatsUnsynchronized == true;

    /// <summary>Latest exact completed writer pass for UI/status — never derived from the debt snapshot.</summary>
    internal QuaraLia.Core.Models.SecretaryPassStats? PassStats => _debtWriter?.ReadStats();

    internal SecretaryColdCatchUpStore? ColdCatchUp => _coldStore;
    internal SecretaryCursorStore Cursors => _cursors;
    internal SecretaryJournalService Journal => _journal;

    /// <summary>
    /// Hot-wired backfill (v1.2.7). TRUE once a writer+classifier host can construct the writer
    /// path — the process-lifetime setting poller then treats OFF→ON as the backfill trigger
    /// moment for the chat currently open, with no restart. False only for host-less/test
    /// constructions (always-on ctor without the setter) and the editor stub — never a
    /// persisted writer flag at CONSTRUCTION time: a write of the flag after construction still
    /// belongs to the poller, which is exactly what makes the hot trigger possible.
    /// </summary>
    public bool CanSetObservationEnabled => _setObservationEnabled != null;

    /// <summary>
    /// Single-flight bookkeeping. Each in-flight per-chat pass
    /// carries a "rerun requested" flag: a trigger that arrives while a pass is running does NOT
    /// start a second concurrent pass against the same not-yet-advanced cursor — it sets the flag;
    /// the running pass loops once more for the newest delta (which by then contains everything
    /// that arrived during its own classify) before releasing the slot. Two triggers, one delta,
    /// two classifier calls was the original symptom.
    /// Guarded by a lock (not <see cref="ConcurrentDictionary"/>) so set-add + run + flag check
    /// form one atomic unit.
    /// </summary>
    private readonly object _flightLock = new();
    /// <summary>
    /// This holds one running pass loop per chat. Entries are added and removed only under
    /// _flightLock.
    /// </summary>
    private readonly Dictionary<string, Task> _inFlight = new(StringComparer.Ordinal);
    private readonly HashSet<string> _rerunRequested = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _lifecycleCts = new();
    /// <summary>
    /// Staleness-recheck STAMP, in memory, one per finding — the finding id whose crash-bounded overlap
    /// candidates the model was last asked about, together with WHAT those candidates were (the
    /// fingerprint hashes the candidate task ids and their overlap scores). A proposal is
    /// re-submitted to the stage-2 model exactly when its candidate fingerprint differs from the
    /// stamp (new candidates crossed the bar) or its finding id is unseen (a fresh proposal) — so a
    /// turn with no new candidates stays fully dormant. Entries are pruned when their own chat runs
    /// and the proposal no longer carries candidates. Per-chat, bare-Guid ids —
    /// cross-chat reuse is impossible.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string ChatId, string Fingerprint)> _stalenessAdjudicated = new(StringComparer.Ordinal);
    /// <summary>
    /// Codex-found rendezvous: the (proposal, finding, reason) triples whose proposal was ALREADY
    /// cancelled by the writer's reap-join but whose journal close did not take — retried on every
    /// LATER staleness pass that still carries the proposal (or until the session is released), so the
    /// debt cannot be stranded by ONE unlucky close call. Per-chat bare-Guid ids; session-bounded.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string ChatId, string Reason)> _stalenessCloseRetry = new(StringComparer.Ordinal);
    /// <summary>
    /// Fire-and-forget: the task is discarded, so pass faults are caught inside the flight.
    /// Triggers after Stop are dropped, and passes already running see the cancelled lifecycle
    /// token.
    /// </summary>
    public void OnTurnCompleted(string chatId)
    {
        if (_stopped)
            return;
        _ = OnTurnCompletedAsync(chatId, _lifecycleCts.Token);
    }

    internal Task OnTurnCompletedAsync(string chatId, CancellationToken ct = default)
    {
        // Blank chat ids never start a flight.
        if (string.IsNullOrWhiteSpace(chatId))
            return Task.CompletedTask;
        lock (_flightLock)
        {
            if (_inFlight.TryGetValue(chatId, out var running))
            {
                // This is a set, not a counter. Any number of triggers during one pass collapse
                // into a single extra pass, which reads the whole newest delta anyway. Returning
                // the running task lets a caller await the flight including that rerun.
                _rerunRequested.Add(chatId);
                return running;
            }
            // The flight is registered under the same lock that its clean exit takes, so a
            // retiring flight can never remove a newer flight's entry and no two drains of one
            // chat ever run concurrently.
            var flight = Task.Run(() => RunSingleFlightAsync(chatId, ct));
            _inFlight[chatId] = flight;
            return flight;
        }
    }

    /// <summary>
    /// The single-flight owner: runs passes for <paramref name="chatId"/> until the dirty flag
    /// goes low THIS pass (the re-check and the entry's clean exit are one atomic unit under the
    /// lock, so no rerun request is ever lost and no request ever spawns a concurrent runner).
    /// Exception-safe: a thrown pass is logged by the caller's own guard, and the finally keeps
    /// the single-flight slot honest.
    /// </summary>
    private async Task RunSingleFlightAsync(string chatId, CancellationToken ct)
    {
        while (true)
        {
            try
            {
                // An exception ends only this pass. The rerun check below still runs, so a queued
                // trigger is served even after a fault or a cancellation.
                await ProcessTurnAsync(chatId, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is a normal cooperative stop — it must not masquerade as a
                // classifier fault in SECRETARY diagnostics.
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SECRETARY", $"OnTurnCompleted pass failed for chat {chatId}: {ex.Message}");
            }
            lock (_flightLock)
            {
                if (_rerunRequested.Remove(chatId))
                    continue; // a drain arrived mid-pass — reprocess the newest delta, same flight
                _inFlight.Remove(chatId); // clean exit is atomic with the re-check: no lost update
            }
            break;
        }
    }

    /// <summary>
    /// This public entry is not serialized itself; only OnTurnCompletedAsync keeps one pass per
    /// chat. It returns the findings journalled this pass, and an empty list on every skip path.
    /// </summary>
    public async Task<IReadOnlyList<SecretaryFinding>> ProcessTurnAsync(string chatId, CancellationToken ct = default)
    {
        // Master switch (default OFF): real chats add NOTHING — no delta read, no cursor move,
        // no prefilter/model work. Observation data only exists after explicit opt-in.
        if (_observationEnabled?.Invoke() == false)
        {
            CoreDiagnostics.Log("SECRETARY", $"skip (observation disabled) chat={chatId}");
            return Array.Empty<SecretaryFinding>();
        }

        // The background finding-materializer runs FIRST on every
        // turn-completion pass — independent of anything below (its own delta + cursor, per-PROFILE
        // catch-up that stays live while an observed chat is open, no model path, runs even when the
        // writer is off). One bounded slice per observation-enabled profile, carried delta-first and
        // least-recently-examined across the configured cardinality. v2.1.148: RunPass() decides its
        // OWN request-control — the lastWorked match (HandleChatData/CreateNewChat) intentionally does
        // NOT call this, so it acts on opening a chat but no longer burns an incomplete catch-up
        // budget there; DeferredCommitmentMonitorTests pins that decision.
        if (_deferredMonitor is { } deferredMonitor)
        {
            try
            {
                // This runs synchronously and without the pass token, so cancellation cannot
                // interrupt it.
                deferredMonitor.RunPass();
            }
            catch (Exception monitorEx)
            {
                // Never propagates into the secretary pass — the writer/observation path below is
                // independent of whether this materializer ever observes a write.
                CoreDiagnostics.Log("SECRETARY", $"deferred-commitment monitor failed chat={chatId}: {monitorEx.Message}");
            }
        }

        // Staleness recheck (v2.1.155): the executor gate — BETWEEN the deferred-commitment monitor
        // (which may have minted a fresh rendezvous finding this very pass should judge) and the
        // classifier path below (so a retired proposal never reaches classification, and — since it
        // carries no CreatedAt — never blocks the deferred monitor's fresh-commitment guard against
        // minting a replacement). Near-zero surface: a pure local word-overlap read when no TODO is
        // open, a no-op when nothing overlaps.
        if (_stalenessCandidates is not null && _autoCancelEnabled())
        {
            try
            {
                await ApplyStalenessRecheckAsync(chatId, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Rethrown to the flight loop, which swallows it. All cursor work below is skipped
                // for this pass.
                throw; // cooperative stop is not a recheck fault
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SECRETARY", $"staleness recheck failed chat={chatId}: {ex.Message}");
            }
        }

        var cursor = _cursors.GetCursor(chatId);
        var maxSeq = _history.GetMaxSeq(chatId);
        // Nothing new, so cursor and cold row are left untouched.
        if (maxSeq <= cursor)
        {
            // Legitimate idle poll (no new seq) — INFO, not warning (daily-triage fix: the cadence
            // was burying real health/throttle signals under ~54k skip lines).
            CoreDiagnostics.Log("SECRETARY", $"skip (nothing new: maxSeq={maxSeq} cursor={cursor}) chat={chatId}");
            return Array.Empty<SecretaryFinding>();
        }

        var delta = _history.GetMessagesSince(chatId, cursor);
        if (delta.Count == 0)
        {
            // The delta scan enumerated a TRAILING body-unreadable window: new seqs exist but no
            // readable message does. The cursor advances past them; an in-progress cold catch-up
            // cannot certify the readable frontier, so the unread tail is DISCLOSED as a skipped
            // span before the row completes, and REMAINDER math and the COMPLETE summary surface
            // it exactly like narrow pre-fix gaps.
            var emptyColdEntry = _coldStore?.TryGet(chatId);
            if (emptyColdEntry is { InProgress: true })
            {
                // A span is disclosed only when the examined frontier is below target. A frontier
                // already at target completes without one.
                if (emptyColdEntry.ExaminedToSeq < emptyColdEntry.TargetMaxSeq)
                {
                    _coldStore!.RecordSkippedSpan(chatId, emptyColdEntry.ExaminedToSeq, emptyColdEntry.TargetMaxSeq,
                        SecretaryColdSpanReason.ClassifierFaultedSlice);
                }
                _coldStore!.Complete(chatId);
                CoreDiagnostics.Log("SECRETARY", $"cold catch-up COMPLETE (empty delta at cursor={cursor}, highwater={maxSeq} — trailing body unreadable, unread [{emptyColdEntry.ExaminedToSeq},{emptyColdEntry.TargetMaxSeq}] disclosed) chat={chatId}");
            }
            // This runs with or without a cold row, so seqs whose bodies are unreadable are passed
            // over for good and never read again.
            _cursors.AdvanceCursor(chatId, maxSeq);
            return Array.Empty<SecretaryFinding>();
        }
        // This is the highest readable seq, which can sit below maxSeq. The cursor moves only this
        // far, so the seqs above it are looked at again on the next pass.
        var toSeq = delta.Max(m => m.Seq);

        // Two-stage backlog handling. Normal bounded turn-completion work is prefiltered BEFORE
        // cursor advance. A large backlog enters once in cold catch-up mode: every window preserves
        // the cursor transaction so an interrupted pass re-enumerates instead of skipping material.
        var coldEntry = _debtWriter is not null && _coldStore is not null ? _coldStore.TryGet(chatId) : null;
        var continuingCold = coldEntry is { InProgress: true };
        // PRE-FIX-SKIP COVERAGE (v2.1.166): when this delta window is passing classification
        // (cold-in-progress OR in the normal prefilter path below), any overlapping PreFixSkipAdvanced
        // span rendezvous clears by COVERAGE. Captured once, cleared below only on the honest
        // advance paths (never on cancel/skip/input-breach where no coverage claim is made).
        var hasPreFixSpan = coldEntry is not null && coldEntry.SkippedSpans.Any(s => s.Reason == SecretaryColdSpanReason.PreFixSkipAdvanced);
        // A continuing cold walk bypasses the prefilter. Every slice of the backlog goes to the
        // model whether or not it carries a signal.
        if (!continuingCold && !Prefilter(delta))
        {
            // No signal (or writer visibly OFF) — normal path advances the cursor past it.
            _cursors.AdvanceCursor(chatId, toSeq);
            // Only a SUCCESSFUL advance-past-window earns clearance; cancel/skip/input-breach
            // branches below never clear (they make no classified-observation claim).
            if (hasPreFixSpan)
                _coldStore?.ClearPreFixSpanCovered(chatId, cursor, toSeq);
            return Array.Empty<SecretaryFinding>();
        }

        // Input budget: a crossed cursor may exceed the bound — but ONLY the writer path
        // (cold catch-up) may skip. The plain no-writer path (test profiles without an INPUT
        // dir) preserves the pre-v0.8 always-classify contract exactly.
        var chars = 0;
        // Only non-empty user and assistant text is counted. Cold slicing and the deferred
        // remainder count the same way, so the three budget decisions agree on what a character
        // is.
        foreach (var m in delta)
        {
            if (m is not null && !string.IsNullOrEmpty(m.Text) && (m.Role == MessageRole.User || m.Role == MessageRole.Assistant))
            {
                chars += m.Text.Length;
            }
        }
        // A crossed chat whose cold entry is missing/complete would grow the first cold entry
        // only by per-pass bounded slices forever (re-crossed before it completes) — the FIRST
        // entry into cold mode is the whole backlog, not the first slice.
        var enterColdCatchUp = continuingCold || (_debtWriter is not null && _coldStore is not null && cursor == 0 && _debtWriter.ExceedsInputBudget(chars));

        if (!enterColdCatchUp && _debtWriter is not null && _debtWriter.ExceedsInputBudget(chars))
        {
            _debtWriter.RecordInputBudgetBreach(chars);
            CoreDiagnostics.Log("SECRETARY", $"skip classify (input budget: {chars} chars) — cursor advanced chat={chatId}");
            // This window never reaches the model. The cursor moves past it and only the breach
            // count records the loss.
            _cursors.AdvanceCursor(chatId, toSeq);
            return Array.Empty<SecretaryFinding>();
        }

        if (enterColdCatchUp)
        {
            // A continuing walk is flagged as resumed so completion can disclose a shortfall. A
            // first entry never does.
            return await ProcessColdCatchUpAsync(chatId, cursor, maxSeq, delta, _coldStore!, resumedWalk: continuingCold, ct).ConfigureAwait(false);
        }

        CoreDiagnostics.Log("SECRETARY", $"prefilter passed (seq {cursor}->{toSeq}, {delta.Count} msg) — classifying chat={chatId}");
        var classified = false;
        try
        {
            var recorded = await ClassifySliceAsync(chatId, cursor, toSeq, delta, ct).ConfigureAwait(false);
            classified = true;
            return recorded;
        }
        finally
        {
            // Cancellation (host-close) DISCARDS the pass: no cursor advance on a cancelled pass,
            // so the window is reclassified next time.
            if (!ct.IsCancellationRequested)
            {
                // A classifier fault that is not a cancellation also lands here with the token
                // live. The window is advanced past and not re-offered, and the exception then
                // reaches the flight's log.
                _cursors.AdvanceCursor(chatId, toSeq);
                // Coverage clears ONLY on an honest full-classification advance — a classifier
                // fault leaves classified false, so no coverage claim and no clear fires.
                if (classified && hasPreFixSpan)
                {
                    _coldStore?.ClearPreFixSpanCovered(chatId, cursor, toSeq);
                }
            }
        }
    }

    /// <summary>
    /// Classify one window and materialize its accepted findings. This is also called per CAPPED
    /// SLICE during the cross-pass catch-up, so each slice is its own
    /// classify → journal → materialize flush.
    /// </summary>
    private async Task<IReadOnlyList<SecretaryFinding>> ClassifySliceAsync(
        string chatId, long fromSeq, long sliceToSeq, IReadOnlyList<ChatMessage> sliceMsgs, CancellationToken ct,
        bool materializeNow = true)
    {
        var recorded = new List<SecretaryFinding>();
        var dropped = 0;

        var request = new SecretaryClassifyRequest(chatId, fromSeq, sliceToSeq, sliceMsgs);
        foreach (var finding in await _classifier(request, ct).ConfigureAwait(false))
        {
            // Classifier-supplied values win, and only empty or zero fields get defaults. A
            // finding with FromSeq 0 gets the slice's lower bound, which is the exclusive cursor
            // value rather than the seq of its first message.
            if (string.IsNullOrEmpty(finding.ChatId)) finding.ChatId = chatId;
            if (finding.FromSeq == 0) finding.FromSeq = fromSeq;
            if (finding.ToSeq == 0) finding.ToSeq = sliceToSeq;
            if (finding.CreatedAt == default) finding.CreatedAt = DateTime.UtcNow;
            if (finding.ExpiresAt == default) finding.ExpiresAt = DateTime.UtcNow.AddDays(DebtTtlDays);

            // Null means the journal refused the finding. It is counted, but neither returned nor
            // materialized.
            var stored = _journal.AddFinding(finding);
            if (stored is null)
            {
                // Static-bar drop: the journal already logged the typed 'finding dropped'
                // reason. Surfaced here too so a healthy-pipeline drop cannot masquerade as a
                // clean "nothing said" pass.
                dropped++;
                continue;
            }
            recorded.Add(stored);
        }

        // Cold slices pass false, so one pass materializes once, after all its slices.
        if (materializeNow)
            MaterializeRecorded(chatId, recorded);

        // The auto-close pass runs only after the findings are journalled. A malformed or absent
        // proof keeps the debt OPEN. The closure window is this slice's span, so nothing here can
        // resolve a debt against a window it did not actually see.
        if (_closureClassifier is not null)
        {
            try
            {
                // This runs even when the slice recorded nothing. It covers every open debt of the
                // chat, including debts from earlier slices and passes.
                await ApplyAutoCloseAsync(chatId, fromSeq, sliceToSeq, sliceMsgs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw; // cooperative stop — the caller's finally advances past the slice
            }
            catch (Exception ex)
            {
                // Fail-quiet: a closure fault leaves debts OPEN (journal rolled back on any
                // partial close) and never faults the pass or blocks materialization.
                CoreDiagnostics.Log("SECRETARY", $"auto-close pass failed chat={chatId}: {ex.Message}");
            }
        }

        CoreDiagnostics.Log("SECRETARY",
            dropped == 0
                ? $"classified {recorded.Count} finding(s) chat={chatId}"
                : $"classified {recorded.Count} finding(s) chat={chatId} — {dropped} NOT journalled (see SECRETARY_JOURNAL)");
        return recorded;
    }

    private void MaterializeRecorded(string chatId, IReadOnlyList<SecretaryFinding> recorded)
    {
        if (_debtWriter is null || recorded.Count == 0)
            return;
        try
        {
            _debtWriter.MaterializePass(recorded);
        }
        catch (Exception ex)
        {
            // Fail-quiet: the debt already sits in the journal and the unified view surfaces it —
            // materialization is the INFORMER arm, never the source of the debt itself.
            CoreDiagnostics.Log("SECRETARY", $"debt writer failed chat={chatId}: {ex.Message}");
        }
    }

    /// <summary>
    /// AUTO-CLOSE PASS (v2.1.157) — one extra model call over the open debts of this chat,
    /// carried in the SAME slice window. A returned signal is a RECOMMENDATION: it must name an
    /// open debt, carry a reason, an auto-closable outcome and a confidence no lower than the
    /// debt's recorded bar before <see cref="SecretaryJournalService.Close"/> is asked to close it.
    /// <c>deferred-commitment</c> is refused outright: delivery of the named alternative is the
    /// ONLY thing that pays a rendezvous debt off. Any fault leaves debts OPEN.
    /// </summary>
    private async Task ApplyAutoCloseAsync(
        string chatId, long fromSeq, long toSeq, IReadOnlyList<ChatMessage> delta, CancellationToken ct)
    {
        // Closed and archived debts are never offered to the closure model, so a signal naming one
        // fails the lookup below.
        var open = _journal.List(chatId)
            .Where(f => f.Status == SecretaryFindingStatus.Open && !f.IsArchived)
            .ToList();
        if (open.Count == 0)
            return;

        var request = new SecretaryClosureRequest(chatId, fromSeq, toSeq, delta, open);
        var signals = await _closureClassifier!(request, ct).ConfigureAwait(false);
        if (signals is null || signals.Count == 0)
            return;

        var byId = new Dictionary<string, SecretaryFinding>(StringComparer.Ordinal);
        foreach (var o in open)
        {
            // Findings without an id cannot be named by a signal and are never auto-closed. With
            // duplicate ids, the later finding wins the slot.
            if (!string.IsNullOrEmpty(o.Id))
                byId[o.Id] = o;
        }
        foreach (var signal in signals)
        {
            if (signal is null)
                continue;
            if (signal.Outcome is not (SecretaryClosureOutcome.Done or SecretaryClosureOutcome.NotAchievable))
            {
                CoreDiagnostics.Log("SECRETARY", $"auto-close refused (outcome '{signal.Outcome}' not auto-closable) id={signal.FindingId} chat={chatId}");
                continue;
            }
            if (string.IsNullOrWhiteSpace(signal.Reason))
            {
                CoreDiagnostics.Log("SECRETARY", $"auto-close refused (empty reason) id={signal.FindingId} chat={chatId}");
                continue;
            }
            if (string.IsNullOrEmpty(signal.FindingId) || !byId.TryGetValue(signal.FindingId, out var debt))
            {
                CoreDiagnostics.Log("SECRETARY", $"auto-close refused (no such OPEN debt for this chat) id={signal.FindingId} chat={chatId}");
                continue;
            }
            // The deferred bucket is never resolved by a chat/model verdict — only delivery pays it.
            if (debt.Type == SecretaryDebtType.DeferredCommitment)
            {
                CoreDiagnostics.Log("SECRETARY", $"auto-close refused (deferred-commitment is paid by delivery, never auto-closed) id={signal.FindingId} chat={chatId}");
                continue;
            }
            // Model-invented confidence: a closure the model was LESS sure about than the debt's
            // own recorded bar (the static observation bar never adapts; SECRETARY.md) stays open.
            if (signal.Confidence < debt.Confidence)
            {
                CoreDiagnostics.Log("SECRETARY", $"auto-close refused (confidence {signal.Confidence:0.###} < record bar {debt.Confidence:0.###}) id={signal.FindingId} chat={chatId}");
                continue;
            }

            // Without model-supplied evidence, the closure is evidenced by this pass's window.
            var evidence = signal.Evidence
                ?? new SecretaryClosureEvidence(chatId, fromSeq, toSeq, null);
            if (!_journal.Close(debt.Id, signal.Outcome, signal.Reason, evidence))
            {
                CoreDiagnostics.Log("SECRETARY", $"auto-close did not take (journal refused/rolled back — see SECRETARY_JOURNAL) id={signal.FindingId} chat={chatId}");
                continue;
            }
            // DONE also completes the debt's linked item. It runs only AFTER the journal close
            // committed, and its failure is logged while the debt stays honestly closed.
            CoreDiagnostics.Log("SECRETARY", $"auto-closed {signal.Outcome} id={signal.FindingId} chat={chatId}");
            // NotAchievable closes the debt only and leaves its linked item as it is. A
            // materialized kind of None or an unwired completion seam skips the item too.
            if (signal.Outcome == SecretaryClosureOutcome.Done
                && debt.MaterializedKind != SecretaryMaterializedKind.None
                && _completeMaterializedItem is not null)
            {
                try
                {
                    if (_completeMaterializedItem(debt))
                        CoreDiagnostics.Log("SECRETARY", $"auto-close completed linked {debt.MaterializedKind} {debt.MaterializedItemId} id={signal.FindingId}");
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log("SECRETARY", $"auto-close linked-item completion failed (debt stays closed) id={signal.FindingId}: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// CROSS-PASS COLD CATCH-UP (v2.1.83): the writer walks the delta in capped slices resumed
    /// across passes. At most <see cref="MaxColdSlicesPerPass"/> slices are classified per pass;
    /// pure per-pass budget exhaustion only DEFERS (RecordColdCatchUpDeferred) — the remainder is
    /// re-offered next pass and the cursor never skips material. A faulted slice is passed over
    /// (cursor and examined frontier advance) and disclosed as a skipped span. Findings are
    /// materialized once for the pass, after the slices ran.
    /// </summary>
    private async Task<IReadOnlyList<SecretaryFinding>> ProcessColdCatchUpAsync(
        string chatId, long cursor, long maxSeq, IReadOnlyList<ChatMessage> delta, SecretaryColdCatchUpStore coldStore, bool resumedWalk, CancellationToken ct)
    {
        coldStore.Begin(chatId, maxSeq);

        // Chunk the delta into capped slices, delta-first and in durable sequence order. Every
        // slice is classified (cap = per-PASS budget, not a per-backlog amputation).
        var ordered = delta.Where(m => m is not null).OrderBy(m => m.Seq).ToList();
        var slices = new List<(long FromSeq, long ToSeq, List<ChatMessage> Msgs)>();
        var curr = new List<ChatMessage>();
        var sliceChars = 0;
        long sliceFrom = cursor;
        foreach (var m in ordered)
        {
            var mc = (!string.IsNullOrEmpty(m.Text) && (m.Role == MessageRole.User || m.Role == MessageRole.Assistant)) ? m.Text.Length : 0;
            // The `curr.Count > 0` guard keeps slices non-empty: a message that alone crosses the
            // budget still forms its own slice and is sent whole. With a budget crossed by 120
            // chars but not by 90, messages of 60, 30 and 30 chars become the slices [60, 30] and
            // [30].
            if (curr.Count > 0 && _debtWriter!.ExceedsInputBudget(sliceChars + mc))
            {
                slices.Add((sliceFrom, curr[^1].Seq, curr));
                // Slices chain on exclusive lower bounds like the cursor. The first starts at the
                // cursor and each next one at the previous slice's last seq, so (cursor, a] and
                // (a, b] cover the delta with no gap or overlap.
                sliceFrom = curr[^1].Seq;
                curr = new List<ChatMessage>();
                sliceChars = 0;
            }
            curr.Add(m);
            sliceChars += mc;
        }
        if (curr.Count > 0)
            slices.Add((sliceFrom, curr[^1].Seq, curr));

        CoreDiagnostics.Log("SECRETARY", $"cold catch-up: {slices.Count} slice(s) queued (cursor={cursor} target={maxSeq}) — classifying up to {MaxColdSlicesPerPass} chat={chatId}");

        var allRecorded = new List<SecretaryFinding>();
        var processed = 0;
        try
        {
            foreach (var slice in slices)
            {
                // At most MaxColdSlicesPerPass slices reach the classifier per pass. Each may add
                // an auto-close call when open debts exist and a closure classifier is wired, so a
                // pass makes up to twice that many model calls.
                if (processed >= MaxColdSlicesPerPass)
                    break; // remainder deferred by pure budget — re-offered next pass
                processed++;
                try
                {
                    var recordedSlice = await ClassifySliceAsync(chatId, slice.FromSeq, slice.ToSeq, slice.Msgs, ct, materializeNow: false).ConfigureAwait(false);
                    // Cursor and frontier move per finished slice. A cancellation mid-pass
                    // therefore keeps the slices already done, and the next pass re-enumerates
                    // only from there.
                    _cursors.AdvanceCursor(chatId, slice.ToSeq);
                    coldStore.AdvanceExamined(chatId, slice.ToSeq);
                    allRecorded.AddRange(recordedSlice);
                }
                catch (OperationCanceledException)
                {
                    throw; // the Finally materializes across any already-classified slices
                }
                catch (Exception ex)
                {
                    // Content-isolated, but ACCOUNTED: the slice is passed over (cursor AND
                    // examined-frontier advance) rather than the whole catch-up wedging behind one
                    // poison slice, and its span is disclosed as a skipped span in the journal —
                    // never silent enumeration loss.
                    _cursors.AdvanceCursor(chatId, slice.ToSeq);
                    coldStore.AdvanceExamined(chatId, slice.ToSeq);
                    coldStore.RecordSkippedSpan(chatId, slice.FromSeq, slice.ToSeq, SecretaryColdSpanReason.ClassifierFaultedSlice);
                    CoreDiagnostics.Log("SECRETARY", $"cold catch-up: classifier faulted on slice {slice.FromSeq}->{slice.ToSeq}, passing over it chat={chatId}: {ex.Message}");
                }
            }
        }
        finally
        {
            // This also runs on cancellation, so findings from slices that finished are
            // materialized even when the pass stops early.
            MaterializeRecorded(chatId, allRecorded);
        }

        var activeAfter = coldStore.TryGet(chatId);
        // The row may already be gone. In that case this falls back to the pass's own starting
        // cursor and target.
        var examinedAfter = activeAfter?.ExaminedToSeq ?? cursor;
        var targetAfter = activeAfter?.TargetMaxSeq ?? maxSeq;
        // Completion also fires when every queued slice ran this pass, even with the frontier
        // below target; that happens when the newest seqs have no readable body. Example: target
        // 500, last readable seq 480, all slices done. The row completes, and on a resumed walk
        // the span 480 to 500 is first disclosed as skipped.
        if (examinedAfter >= targetAfter || processed >= slices.Count)
        {
            // Completion disclosure (v2.1.167): a resumed walk whose READABLE frontier stopped
            // short of its original target records the remainder as a gap span, then drops the
            // row. A normal first walk that reached target does NOT gap-disclose.
            if (resumedWalk && examinedAfter < targetAfter)
            {
                coldStore.RecordSkippedSpan(chatId, examinedAfter, targetAfter, SecretaryColdSpanReason.ClassifierFaultedSlice);
                CoreDiagnostics.Log("SECRETARY", $"cold catch-up: readable frontier stopped at {examinedAfter} short of target {targetAfter} on a RESUMED walk — unread [{examinedAfter},{targetAfter}] disclosed chat={chatId}");
            }
            coldStore.Complete(chatId);
            CoreDiagnostics.Log("SECRETARY", $"cold catch-up COMPLETE (examined={examinedAfter} target={targetAfter} slices={slices.Count} processed={processed}) chat={chatId}");
        }
        else
        {
            // Remainder exists and a later pass must resume — record the walk frontier on the row.
            coldStore.RecordDeferredFrontier(chatId, examinedAfter, targetAfter);
            // This sums as long so a very large backlog cannot overflow the count. Only messages
            // beyond the frontier are counted.
            var remainderChars = ordered
                .Where(m => m.Seq > examinedAfter && !string.IsNullOrEmpty(m.Text)
                            && (m.Role == MessageRole.User || m.Role == MessageRole.Assistant))
                .Sum(m => (long)m.Text.Length);
            _debtWriter?.RecordColdCatchUpDeferred(remainderChars);
            CoreDiagnostics.Log("SECRETARY", $"cold catch-up deferred (examined={examinedAfter} target={targetAfter} remainingChars={remainderChars}) chat={chatId}");
        }
        return allRecorded;
    }

    /// <summary>
    /// Prefilter vocab: Cyrillic-first surface forms, with ASCII alternates as fallback for
    /// Latin-typed operator text.
    /// </summary>
    private static readonly string[] SignalPhrases =
    {
        // Defer / commitment phrases — the operator-meaningful part of these is Cyrillic; the
        // ASCII alternates are kept as fallback for Latin-typed operator text.
        "не заводил", "не завёл", "не завел", "не завожу", "не буду заводить", "не стал заводить",
        "если решите", "если решишь", "если захотите", "если захочешь", "если понадобится",
        "если решите когда-нибудь", "когда-нибудь", "стоило бы", "надо будет", "нужно будет",
        "после деплоя", "после приёмки", "после приемки", "положить", "положи ", "закинуть",
        "переменную окружения", "env-переменн", "требует ответа", "ждёт ответа", "ждет ответа",
        "эскалац", "escalat"
    };

    /// <summary>Env-variable / path shape, matched against the lower-cased message text.</summary>
    private static readonly Regex EnvSignal = new(
        @"(/etc/|\.env\b|[a-z][a-z0-9]*__[a-z0-9_]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// LOCAL PREFILTER: true only when the delta carries a plausible finding-signal. False means
    /// the window is dismissed WITHOUT a model call — it cost zero inference. False for an empty
    /// delta. Signal = a commitment/defer phrase or an env-variable/path shape in a user or
    /// assistant message — precision, not recall: the model remains the final judge of any
    /// prefiltered window.
    /// </summary>
    public static bool Prefilter(IReadOnlyList<ChatMessage> delta)
    {
        if (delta is null || delta.Count == 0) return false;
        foreach (var m in delta)
        {
            if (m is null) continue;
            if (m.Role != MessageRole.User && m.Role != MessageRole.Assistant) continue;
            if (string.IsNullOrWhiteSpace(m.Text)) continue;
            // Text is lower-cased invariantly and compared ordinally. The phrases are all lower
            // case, so they match whatever casing the writer used.
            var lower = m.Text.ToLowerInvariant();
            foreach (var p in SignalPhrases)
            {
                if (lower.Contains(p, StringComparison.Ordinal)) return true;
            }
            // The regex sees the lower-cased text, so its lower-case classes cover mixed-case
            // input. It matches "/etc/", ".env" ending at a word boundary, or a double-underscore
            // identifier such as "app__db_host".
            if (EnvSignal.IsMatch(lower)) return true;
        }
        return false;
    }

    // ── STALENESS RECHECK (v2.1.155) — the executor gate ──────────────────────────────────────────
    // When an operator prompt supersedes work the agent already carries as an open task-proposal,
    // a strict time-window can never close it: the next pass's window starts PAST the stale row.
    // This gate judges it on its own turn: word-overlap (crash-bounded, no seq) selects CANDIDATE
    // superseding tasks; a conservative model stage-2 judges the pair; a verified verdict retires the
    // proposal with a journalled reason — never a silent delete. Work that simply never surfaced
    // just expires on the ordinary TTL — nothing self-generates new work from this gate.

    /// <summary>
    /// The staleness gate: gather candidates (cheap, local) → at most one stage-2 model call naming
    /// the survivors → retire each verified-superseded proposal through the port. Stamps the
    /// candidate fingerprints once the model answered so unchanged candidates are not re-litigated;
    /// a changed candidate fingerprint is a genuine re-submit.
    /// </summary>
    private async Task ApplyStalenessRecheckAsync(string chatId, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var proposals = (_stalenessCandidates!(chatId) ?? Array.Empty<StaleProposalCandidates>())
            .Concat(_stalenessTodoCandidates?.Invoke(chatId) ?? Array.Empty<StaleProposalCandidates>())
            .ToList();
        if (proposals.Count == 0)
            return;
        var scans = new List<StaleProposalCandidates>();
        var activeProposalIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in proposals)
        {
            // Entries without a proposal id are dropped before they count as active, so any memos
            // keyed on them get pruned.
            if (s is null || s.Proposal is null || string.IsNullOrEmpty(s.Proposal.Id)) continue;
            // This is recorded before the stand-down check. A stood-down proposal still counts as
            // carried, which keeps its pending close retry from being pruned below.
            activeProposalIds.Add(s.Proposal.Id);
            if (s.StandDown)
            {
                // The materialized proposal is already terminal/gone, so no candidate can ever
                // matter again. Clear this finding's stamp WITHOUT a model call.
                _stalenessAdjudicated.TryRemove(s.Proposal.Id, out _);
                CoreDiagnostics.Log("SECRETARY", $"staleness stand-down (proposal {s.Proposal.MaterializedItemId} gone/cancelled/promoted) " +
                    $"finding={s.Proposal.Id} chat={chatId}");
                // A pending close retry for an already-cancelled proposal is resolved HERE, from
                // this continuing pass, while the proposal is still carried.
                RetryPendingJournalClose(chatId, s.Proposal);
                continue;
            }
            if (s.Candidates is not null && s.Candidates.Count > 0)
            {
                foreach (var c in s.Candidates)
                {
                    CoreDiagnostics.Log("SECRETARY", $"staleness candidate (proposal {s.Proposal.MaterializedItemId} finding={s.Proposal.Id} " +
                        $"~ task {c.TaskId} overlap={c.Score:0.###}) chat={chatId}");
                }
                scans.Add(s);
            }
        }
        // Only proposals that carry candidates keep a stamp. A proposal carried with no candidates
        // loses its stamp, so candidates that appear later are always judged fresh.
        var activeProposals = new HashSet<string>(scans.Select(s => s.Proposal.Id), StringComparer.Ordinal);
        // Bounded per-chat session memos are pruned only when their own chat runs, never as a
        // service-wide sweep: a stamp goes once its proposal carries no candidates, a close retry
        // once its proposal is no longer carried at all.
        foreach (var entry in _stalenessAdjudicated)
        {
            if (string.Equals(entry.Value.ChatId, chatId, StringComparison.Ordinal) &&
                !activeProposals.Contains(entry.Key))
            {
                _stalenessAdjudicated.TryRemove(entry.Key, out _);
            }
        }
        foreach (var entry in _stalenessCloseRetry)
        {
            if (string.Equals(entry.Value.ChatId, chatId, StringComparison.Ordinal) &&
                !activeProposalIds.Contains(entry.Key))
            {
                _stalenessCloseRetry.TryRemove(entry.Key, out _);
            }
        }
        if (scans.Count == 0)
            return; // plain turn / no word-overlap — stage-2 (and its model call) never ran
        // Without a stage-2 model or any retire port, the gate stops here after pruning and stamps
        // nothing.
        if (_stalenessClassifier is null || (_cancelMaterializedProposal is null && _retireMaterializedTodo is null))
            return;

        var fingerprints = new Dictionary<string, string>(StringComparer.Ordinal);
        var pending = new List<StaleProposalCandidates>();
        var unjudgedHere = 0;
        foreach (var scan in scans)
        {
            // Fingerprint over the PURE-OVERLAP candidates (set + scores).
            var fp = CandidateFingerprint(scan);
            fingerprints[scan.Proposal.Id] = fp;
            if (_stalenessAdjudicated.TryGetValue(scan.Proposal.Id, out var adjudicated) &&
                string.Equals(adjudicated.Fingerprint, fp, StringComparison.Ordinal))
            {
                continue; // this exact candidate set was already judged by the model — the verdict
                          // stands. A proposal whose candidate fingerprint DIFFERS (new task crossed
                          // the bar, or the proposal id is fresh) is fully re-judged.
            }
            if (pending.Count >= 8)
            {
                // NEVER send more survivors than the stage-2 prompt carries. Carry-forward: the
                // proposal is NOT stamped and is judged on a later pass.
                unjudgedHere++;
                continue;
            }
            pending.Add(scan);
        }
        if (pending.Count == 0)
        {
            CoreDiagnostics.Log("SECRETARY", $"staleness stage-2 skipped (candidate sets unchanged since the last verdict, {scans.Count} proposal(s)) chat={chatId}");
            return;
        }
        // Belt-and-braces for the cap above: anything SelectSubmittable's own (more
        // conservative) sendability notion might still drop from the prompt carries forward too.
        var carriedIds = SecretaryClassifier.SelectSubmittableProposals(new SecretaryStalenessRequest(chatId, pending));
        if (carriedIds.Count < pending.Count)
        {
            var carried = new HashSet<string>(carriedIds, StringComparer.Ordinal);
            unjudgedHere += pending.Count - carriedIds.Count;
            pending = pending.Where(s => carried.Contains(s.Proposal.Id)).ToList();
        }
        if (unjudgedHere > 0)
        {
            CoreDiagnostics.Log("SECRETARY", $"staleness stage-2 submission capped to what the prompt carries " +
                $"({pending.Count} submitted, {unjudgedHere} proposal(s) deferred UNJUDGED to a later pass) chat={chatId}");
        }
        if (pending.Count == 0)
            return;

        IReadOnlyList<SecretaryStalenessVerdict>? verdicts;
        try
        {
            verdicts = await _stalenessClassifier(new SecretaryStalenessRequest(chatId, pending), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Model/seam fault — nothing is stamped, nothing retires; the candidates are judged on a
            // later pass. The debt stays alive meanwhile.
            CoreDiagnostics.Log("SECRETARY", $"staleness stage-2 model call failed (nothing retired) chat={chatId}: {ex.Message}");
            return;
        }
        // Null differs from an empty list. An empty answer still stamps every pending set below as
        // judged, with nothing retired.
        if (verdicts is null)
        {
            // The seam's own unavailable contract: nothing is stamped, so the candidate sets ride
            // along to the next pass that HAS a model — never "judged, nothing to retire".
            CoreDiagnostics.Log("SECRETARY", $"staleness stage-2 got no answer from the model seam ({pending.Count} proposal(s) left UNJUDGED, " +
                $"nothing stamped — they ride to a later pass) chat={chatId}");
            return;
        }

        var byFinding = new Dictionary<string, SecretaryStalenessVerdict>(StringComparer.Ordinal);
        var contradicted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var v in verdicts)
        {
            // Once a finding is contradicted, every later verdict for it is ignored too, even one
            // that agrees with either side.
            if (v is null || string.IsNullOrEmpty(v.FindingId) || contradicted.Contains(v.FindingId)) continue;
            if (byFinding.TryGetValue(v.FindingId, out var prior))
            {
                if (prior.Disposition != v.Disposition ||
                    !string.Equals(prior.SupersedingTaskId, v.SupersedingTaskId, StringComparison.Ordinal))
                {
                    // A CONTRADICTORY pair for one proposal: no retire may fire off EITHER side.
                    // Both dropped; the debt stays alive.
                    byFinding.Remove(v.FindingId);
                    contradicted.Add(v.FindingId);
                    CoreDiagnostics.Log("SECRETARY", $"staleness stage-2 verdict contradicts itself ('{prior.Disposition}'→'{prior.SupersedingTaskId}' " +
                        $"then '{v.Disposition}'→'{v.SupersedingTaskId}' for the same proposal — both dropped, left " +
                        $"alive) finding={v.FindingId} chat={chatId}");
                    continue;
                }
                continue; // an exact duplicate verdict — first one governs
            }
            byFinding[v.FindingId] = v;
        }
        // Stamp EVERY judged candidate set BEFORE the per-proposal retirement checks: the model was
        // asked and answered, so the same candidates are not submitted again.
        foreach (var scan in pending)
        {
            var finding = scan.Proposal;
            _stalenessAdjudicated[finding.Id] = (chatId, fingerprints[finding.Id]);

            var taskIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in scan.Candidates)
            {
                if (c is not null && !string.IsNullOrEmpty(c.TaskId)) taskIds.Add(c.TaskId);
            }
            if (!byFinding.TryGetValue(finding.Id, out var verdict))
            {
                CoreDiagnostics.Log("SECRETARY", $"staleness stage-2 returned NO verdict for this proposal (left alive, memo stamped — the " +
                    $"model WAS asked) finding={finding.Id} proposal={finding.MaterializedItemId} chat={chatId}");
                continue;
            }
            if (verdict.Disposition == SecretaryStalenessDisposition.StillRelevant)
            {
                CoreDiagnostics.Log("SECRETARY", $"staleness stage-2 declined (still-relevant, left alive) finding={finding.Id} " +
                    $"proposal={finding.MaterializedItemId} chat={chatId}");
                continue;
            }
            if (string.IsNullOrWhiteSpace(verdict.Reason))
            {
                CoreDiagnostics.Log("SECRETARY", $"staleness stage-2 refused (empty reason) finding={finding.Id} chat={chatId}");
                continue;
            }
            // The superseding task must be one of this proposal's own candidates. A task id taken
            // from another proposal's list is refused.
            if (string.IsNullOrEmpty(verdict.SupersedingTaskId) || !taskIds.Contains(verdict.SupersedingTaskId))
            {
                CoreDiagnostics.Log("SECRETARY", $"staleness stage-2 refused (verdict names unknown task '{verdict.SupersedingTaskId}') " +
                    $"finding={finding.Id} chat={chatId}");
                continue;
            }
            if (verdict.Confidence < finding.Confidence)
            {
                CoreDiagnostics.Log("SECRETARY", $"staleness stage-2 refused (confidence {verdict.Confidence:0.###} < record bar {finding.Confidence:0.###}) " +
                    $"finding={finding.Id} chat={chatId}");
                continue;
            }

            // The same reason text goes to the retire port, the journal close and any pending
            // retry, so item and debt carry one explanation.
            var reason = (verdict.Disposition == SecretaryStalenessDisposition.Duplicate ? "дубликат задачи " : "замещено задачей ")
                + $"{verdict.SupersedingTaskId}: {verdict.Reason}";
            var isTodo = finding.MaterializedKind == SecretaryMaterializedKind.Todo;
            var kind = isTodo ? "todo" : "proposal";
            var retire = isTodo ? _retireMaterializedTodo : _cancelMaterializedProposal;
            if (retire is null)
            {
                CoreDiagnostics.Log("SECRETARY", $"staleness stage-2 refused ({kind} retire seam not wired — left alive) " +
                    $"finding={finding.Id} {kind}={finding.MaterializedItemId} chat={chatId}");
                continue;
            }
            bool retired;
            try
            {
                // The item is retired before the debt closes. If the close then fails, the item is
                // already gone, and only the journal close is retried later.
                retired = retire(finding, reason);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SECRETARY", $"staleness stage-2 retire seam threw (debt stays open) finding={finding.Id} {kind} chat={chatId}: {ex.Message}");
                continue;
            }
            if (!retired)
            {
                // The item raced into a non-retirable state between the gather read and now —
                // the item and the debt stay ALIVE. Nothing was removed, so no journal entry.
                CoreDiagnostics.Log("SECRETARY", $"staleness stage-2 refused ({kind} not retirable — raced into a non-retirable state) " +
                    $"finding={finding.Id} {kind}={finding.MaterializedItemId} chat={chatId}");
                continue;
            }

            // Close the debt — NOT_ACHIEVABLE, the cancellation branch that writes no completion
            // event (the row no longer exists, so there is nothing to complete).
            var evidence = new SecretaryClosureEvidence(chatId, finding.FromSeq, finding.ToSeq, Quote: null);
            if (!_journal.Close(finding.Id, SecretaryClosureOutcome.NotAchievable, reason, evidence))
            {
                // The cancel LANDED while the journal close did not take — park the verified
                // closure as a PENDING RE-PROOF: every later staleness pass that still carries the
                // proposal retries the journal close ALONE (no second cancel, no second model
                // call), so the debt cannot be stranded by one unlucky close call.
                _stalenessCloseRetry[finding.Id] = (chatId, reason);
                CoreDiagnostics.Log("SECRETARY", $"staleness stage-2 cancelled the proposal but the journal close did not take " +
                    $"(see SECRETARY_JOURNAL — will retry on a later pass) finding={finding.Id} chat={chatId}");
                continue;
            }
            // The stamp is removed on success, so nothing stays memoised for a closed debt.
            _stalenessAdjudicated.TryRemove(finding.Id, out _);
            CoreDiagnostics.Log("SECRETARY", $"staleness stage-2 RETIRED ({kind} {finding.MaterializedItemId} finding={finding.Id} " +
                $"{verdict.Disposition} by task {verdict.SupersedingTaskId} confidence={verdict.Confidence:0.###}) chat={chatId}");
        }

    }

    /// <summary>
    /// Pending-close-retry drain: a proposal already cancelled by an earlier pass whose journal
    /// close did not take is closed HERE, from a later staleness pass that still carries it as
    /// stood down — the source finding cannot be stranded because ONE close call lost a
    /// lock/disk race.
    /// </summary>
    private void RetryPendingJournalClose(string chatId, SecretaryFinding proposal)
    {
        if (!_stalenessCloseRetry.TryGetValue(proposal.Id, out var pending))
            return;
        // A retry parked for another chat is never closed from here.
        if (!string.Equals(pending.ChatId, chatId, StringComparison.Ordinal))
            return;
        try
        {
            var evidence = new SecretaryClosureEvidence(chatId, proposal.FromSeq, proposal.ToSeq, Quote: null);
            // A refused close keeps the entry. It is tried again on each later pass that still
            // carries the proposal stood down, until its own chat's pass prunes it.
            if (!_journal.Close(proposal.Id, SecretaryClosureOutcome.NotAchievable, pending.Reason, evidence))
                return;
            _stalenessCloseRetry.TryRemove(proposal.Id, out _);
            CoreDiagnostics.Log("SECRETARY", $"staleness stage-2 journal close RETRIED and took (debt closed against an already-cancelled " +
                $"proposal {proposal.MaterializedItemId}) finding={proposal.Id} chat={chatId}");
        }
        catch (Exception ex)
        {
            // A faulting pending close retry never faults the pass — the entry KEEPS retrying.
            CoreDiagnostics.Log("SECRETARY", $"staleness pending journal close retry threw (entry kept for a later pass) " +
                $"finding={proposal.Id} chat={chatId}: {ex.Message}");
        }
    }

    /// <summary>
    /// The judged CONTENT of a staleness scan — its overlap candidate task ids and scores (set +
    /// score), nothing else, sorted so the fingerprint is order-independent.
    /// </summary>
    private static string CandidateFingerprint(StaleProposalCandidates scan)
    {
        var parts = new List<string>();
        if (scan.Candidates is not null)
        {
            foreach (var c in scan.Candidates)
            {
                if (c is null || string.IsNullOrEmpty(c.TaskId)) continue;
                // Scores are rounded to three places in invariant culture, so a score change below
                // that precision leaves the fingerprint and the stamp unchanged. Example:
                // candidates t2 at 0.6667 and t1 at 0.5 give "t1:0.5|t2:0.667". An empty or null
                // candidate list gives an empty fingerprint.
                parts.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{c.TaskId}:{c.Score:0.###}"));
            }
        }
        // Sorting makes the fingerprint independent of the order candidates arrive in.
        parts.Sort(StringComparer.Ordinal);
        return string.Join('|', parts);
    }

    /// <summary>
    /// This only logs. OnTurnCompleted accepts triggers whether or not Start ran.
    /// </summary>
    public void Start()
    {
        CoreDiagnostics.Log("SECRETARY", "started (observation trigger armed)");
    }

    public void Stop()
    {
        if (_stopped)
            return;
        _stopped = true;
        // Cancel reaches in-flight passes through the lifecycle token handed to each flight.
        try { _lifecycleCts.Cancel(); } catch { /* idempotent teardown owns correctness */ }
        CoreDiagnostics.Log("SECRETARY", "stopped");
    }

    public void Dispose()
    {
        Stop();
        // Stop runs first, so flights see cancellation before the source is disposed.
        try { _lifecycleCts.Dispose(); } catch { /* idempotent teardown owns correctness */ }
        GC.SuppressFinalize(this);
    }
}
