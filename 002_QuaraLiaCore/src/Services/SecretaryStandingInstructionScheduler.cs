using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services
{
    /// <summary>
    /// Runs secretary standing instructions on a fixed tick.
    ///
    /// Each tick, while the enabling switch is on, enumerates instructions and,
    /// for those whose interval has elapsed, runs a bounded pass off the tick
    /// thread through the <c>dueCallback</c> seam, one pass at a time per chat.
    /// The scheduler has no model or send dependency.
    ///
    /// Before the callback runs, a pass checks in order: the hard limit, the
    /// reserved-budget threshold gate, the chat's busy predicate, and the
    /// chat's activity marker. A check that stops the pass records a skip
    /// outcome and leaves the persisted marker untouched.
    /// </summary>
    public sealed class SecretaryStandingInstructionScheduler : IAsyncDisposable
    {
        /// <summary>
        /// Default tick interval. Short enough to notice a fired window
        /// promptly, long enough that 20 idle chats stay light.
        /// </summary>
        private const int DefaultTickSeconds = 60;

        /// <summary>
        /// Reason strings written into
        /// <see cref="SecretaryStandingInstruction.LastOutcome"/> when a pass
        /// acts, fails, or a pre-gate short-circuits a due instruction before
        /// invoking the callback.
        /// </summary>
        private const string OutcomeActed = "acted";
        /// <summary>
        /// Hard-limit outcomes get the limit state appended, e.g. "skip:hard-limit:LimitedSession".
        /// </summary>
        private const string OutcomeSkipHardLimit = "skip:hard-limit";
        private const string OutcomeSkipReservedBudget = "skip:reserved-budget";
        private const string OutcomeSkipBusy = "skip:busy";
        private const string OutcomeSkipMarkerUnknown = "skip:marker-unknown";
        private const string OutcomeSkipNothingHappened = "skip:nothing-happened";
        private const string OutcomeError = "error";

        private readonly SecretaryStandingInstructionStore _store;
        private readonly Func<bool> _killSwitchEnabled;
        private readonly QuaraLia.Core.Abstractions.ILimitGovernor _hardLimit;
        private readonly ILimitGovernor _reservedBudget;
        private readonly Func<string, bool> _isBusy;
        /// <summary>
        /// Null is a valid result here and means the marker is unknown.
        /// </summary>
        private readonly Func<string, long?> _activityMarker;
        private readonly Func<SecretaryStandingInstruction, CancellationToken, Task> _dueCallback;
        private readonly Func<DateTime> _utcNow;
        private readonly IPeriodicTimer _timer;

        /// <summary>
        /// volatile because ticks and StopAsync read and write it on different threads, and outside
        /// the lock.
        /// </summary>
        private volatile bool _stopped;

        // Per-tick re-entry guard. A slow tick must not overlap the next one;
        // an overlapping tick is skipped.
        private int _ticking;
        private Task? _lastTickTask;

        /// <summary>
        /// Combined parent token for all pass tasks. Cancelled by
        /// <see cref="StopAsync"/> so in-flight passes observe cooperative
        /// cancellation. Each pass gets its own
        /// <see cref="CancellationTokenSource"/> linked to this one.
        /// </summary>
        private readonly CancellationTokenSource _lifecycleCts = new();

        // Single-flight gate: one pass at a time per chat. Maps chatId to the
        // active pass task AND its per-pass linked CTS. StopAsync awaits active
        // task(s); the per-chat CTS lets CancelChatAsync cooperatively cancel one
        // chat's pass without affecting any other chat.
        private readonly object _flightLock = new();
        /// <summary>
        /// Entries are added and removed only under _flightLock. Each entry's CTS is disposed by
        /// its own pass, after the entry is removed.
        /// </summary>
        private readonly Dictionary<string, (Task Task, CancellationTokenSource Cts)> _inFlight
            = new(StringComparer.Ordinal);

        public SecretaryStandingInstructionScheduler(
            IPeriodicTimerFactory timerFactory,
            SecretaryStandingInstructionStore store,
            Func<bool> killSwitchEnabled,
            QuaraLia.Core.Abstractions.ILimitGovernor hardLimitGovernor,
            ILimitGovernor reservedBudgetGovernor,
            Func<string, bool> isBusy,
            Func<string, long?> activityMarker,
            Func<SecretaryStandingInstruction, CancellationToken, Task> dueCallback,
            Func<DateTime>? utcNow = null,
            TimeSpan? tickInterval = null)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _killSwitchEnabled = killSwitchEnabled ?? throw new ArgumentNullException(nameof(killSwitchEnabled));
            _hardLimit = hardLimitGovernor ?? throw new ArgumentNullException(nameof(hardLimitGovernor));
            _reservedBudget = reservedBudgetGovernor ?? throw new ArgumentNullException(nameof(reservedBudgetGovernor));
            _isBusy = isBusy ?? throw new ArgumentNullException(nameof(isBusy));
            _activityMarker = activityMarker ?? throw new ArgumentNullException(nameof(activityMarker));
            _dueCallback = dueCallback ?? throw new ArgumentNullException(nameof(dueCallback));
            _utcNow = utcNow ?? (() => DateTime.UtcNow);

            var interval = tickInterval ?? TimeSpan.FromSeconds(DefaultTickSeconds);
            _timer = timerFactory.Create(interval);
            // The handler is attached now, but no tick fires until Start.
            _timer.Tick += OnTick;
        }

        /// <summary>Starts the tick timer.</summary>
        public void Start() => _timer.Start();

        /// <summary>
        /// Stops the scheduler and cancels any in-flight pass tasks.
        ///
        /// Order:
        ///   1. Stop the timer so no new ticks start.
        ///   2. Cancel the lifecycle CTS so all pass callbacks receive
        ///      cooperative cancellation signals.
        ///   3. Await all active pass tasks.
        ///   4. Unsubscribe and dispose the timer, then dispose the lifecycle CTS.
        ///
        /// Because the lifecycle CTS is cancelled before the pass tasks drain,
        /// any callback that observes the cancellation token can stop before
        /// writing anything.
        /// </summary>
        public async Task StopAsync()
        {
            // Set first so a running tick stops at its next check and the slot lock refuses new
            // passes.
            _stopped = true;
            _timer.Stop();
            if (!_lifecycleCts.IsCancellationRequested)
            {
                try { _lifecycleCts.Cancel(); }
                catch (ObjectDisposedException) { }
            }
            // Snapshot active pass tasks and await them.
            Task[] passes;
            // RunTickAsync rechecks _stopped inside this lock, so every pass created before
            // _stopped was set appears in this snapshot, and none is created after.
            lock (_flightLock) { passes = _inFlight.Values.Select(e => e.Task).ToArray(); }
            if (passes.Length > 0)
            {
                try { await Task.WhenAll(passes).ConfigureAwait(false); }
                catch { /* cancellation exceptions are expected and silently absorbed here */ }
            }
            // The timer is disposed only after passes drain. The lifecycle CTS goes last because
            // each pass's linked source was created from it.
            _timer.Tick -= OnTick;
            (_timer as IDisposable)?.Dispose();
            _lifecycleCts.Dispose();
        }

        /// <summary>
        /// Async counterpart to IDisposable so composition roots can drain passes inside their finally block.
        /// </summary>
        public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

        private void OnTick()
        {
            if (_stopped) return;

            // Serialize ticks. The periodic timer keeps firing while a tick is in flight;
            // skip the tick entirely rather than nesting it.
            if (Interlocked.CompareExchange(ref _ticking, 1, 0) != 0)
                return;

            // Runs off the timer thread so slow store or governor calls cannot hold up the timer.
            // The flag is released in finally, so a failed tick does not block later ticks. The
            // tick does not await the passes it starts.
            _lastTickTask = Task.Run(async () =>
            {
                try { await RunTickAsync(_lifecycleCts.Token).ConfigureAwait(false); }
                catch (Exception ex) { CoreDiagnostics.Log("SEC_STANDING_SCHED", $"tick error: {ex.Message}"); }
                finally
                {
                    Interlocked.Exchange(ref _ticking, 0);
                }
            });
        }

        /// <summary>Blocks until the most recently started tick has finished.</summary>
        internal void TestWaitForLastTick()
        {
            var last = _lastTickTask;
            if (last is null) return;
            last.GetAwaiter().GetResult();
        }

        /// <summary>Awaits all pass tasks currently in flight.</summary>
        internal async Task TestDrainInFlightAsync()
        {
            Task[] passes;
            lock (_flightLock) { passes = _inFlight.Values.Select(e => e.Task).ToArray(); }
            if (passes.Length > 0)
            {
                try { await Task.WhenAll(passes).ConfigureAwait(false); }
                catch { /* cancellation exceptions are expected and silently absorbed here */ }
            }
        }

        private async Task RunTickAsync(CancellationToken ct)
        {
            // The switch is read once per tick. Turning it off mid-tick stops neither later rows
            // in the same loop nor passes already running.
            if (!_killSwitchEnabled()) return;
            if (_stopped || ct.IsCancellationRequested) return;

            var instructions = _store.ListAll();
            if (instructions.Count == 0) return;

            // One timestamp serves every interval check in this tick.
            var now = _utcNow();
            foreach (var inst in instructions)
            {
                if (_stopped || ct.IsCancellationRequested) return;
                if (string.IsNullOrEmpty(inst.ChatId)) continue;
                if (!inst.Enabled || inst.Paused) continue;
                if (!IsIntervalElapsed(inst, now)) continue;

                // Single-flight gate: one pass at a time per chat.
                lock (_flightLock)
                {
                    // Rechecked under the lock because StopAsync snapshots passes under this same
                    // lock. A pass is either in that snapshot or never created.
                    if (_stopped) return;
                    // A chat whose pass is still running is skipped with no recorded outcome and
                    // is reconsidered on the next tick.
                    if (_inFlight.ContainsKey(inst.ChatId)) continue;
                    // Reserve the slot; a new per-chat CTS is created and stored
                    // atomically so CancelChatAsync always finds the right token.
                    var capturedInst = inst;
                    // Linked to the lifecycle token so StopAsync cancels every pass, while this
                    // per-chat source lets CancelChatAsync cancel just one.
                    var passCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Started while the lock is held, so even a pass that finishes at once blocks
                    // in its finally until the entry below exists, and never removes the slot
                    // before it is added.
                    var task = Task.Run(() => RunPassAsync(capturedInst, passCts), CancellationToken.None);
                    _inFlight[inst.ChatId] = (task, passCts);
                }
            }
        }

        private async Task RunPassAsync(SecretaryStandingInstruction inst, CancellationTokenSource passCts)
        {
            // Never null here, because RunTickAsync skips rows with an empty ChatId.
            var chatId = inst.ChatId!;
            var ct = passCts.Token;
            try
            {
                var now = _utcNow();

                // 1. Hard limit: any non-Ok state is a machine-wide stop.
                // LimitGovernor is the single policy authority for the standing-instruction
                // secondary consumer; the scheduler only supplies its own local context
                // (chat busy, marker comparison) and writes the persisted marker.
                var hardState = SafeHardState();
                if (hardState != LimitState.Ok)
                {
                    RecordSkip(chatId, now, $"{OutcomeSkipHardLimit}:{hardState}", inst.LastActivityMarker);
                    return;
                }

                // 2. Reserved budget threshold gate. A pause result skips the pass.
                var thresholdGate = SafeThresholdGate();
                if (thresholdGate.ShouldPause)
                {
                    var gateReason = string.IsNullOrEmpty(thresholdGate.Reason)
                        ? OutcomeSkipReservedBudget
                        : $"{OutcomeSkipReservedBudget}:{thresholdGate.Reason}";
                    RecordSkip(chatId, now, gateReason, inst.LastActivityMarker);
                    return;
                }

                // 3. Busy: a busy chat is ineligible for the tick.
                if (SafeBusy(chatId))
                {
                    RecordSkip(chatId, now, OutcomeSkipBusy, inst.LastActivityMarker);
                    return;
                }

                // 4. Marker read. A failed read (null) is a skip, not an
                // invention of a marker; the persisted row stays untouched.
                var marker = SafeMarker(chatId);
                if (marker is null)
                {
                    RecordSkip(chatId, now, OutcomeSkipMarkerUnknown, inst.LastActivityMarker);
                    return;
                }

                // 5. Nothing-happened: same marker as last time means the
                // chat has not posted anything new since this instruction last
                // acted, so a re-fire would repeat the same answer.
                if (marker == inst.LastActivityMarker)
                {
                    // Compares against the tick's snapshot of the row. A row with no stored marker
                    // always differs from a read value, so its first pass goes ahead. Example:
                    // stored 42 and read 42 give skip:nothing-happened, while a read of 43 runs
                    // the callback.
                    RecordSkip(chatId, now, OutcomeSkipNothingHappened, inst.LastActivityMarker);
                    return;
                }

                try
                {
                    await _dueCallback(inst, ct).ConfigureAwait(false);
                    // Post-act marker read. If the read fails (SafeMarker returns null),
                    // fall back to the pre-act marker rather than writing null.
                    var postActMarker = SafeMarker(chatId);
                    var preservedMarker = postActMarker ?? marker;
                    _store.RecordPass(chatId, now, OutcomeActed, posted: true, preservedMarker);
                }
                catch (OperationCanceledException) when (passCts.IsCancellationRequested)
                {
                    // Pass cancelled by CancelChatAsync or StopAsync: do not write
                    // an outcome and do not consume the marker. The finally block
                    // still cleans up the slot and disposes passCts.
                    return;
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log("SEC_STANDING_SCHED", $"pass callback failed for chat {chatId}: {ex.Message}");
                    // Example outcome: "error:InvalidOperationException". A cancellation not
                    // caused by passCts also lands here. The old marker is kept, so the same
                    // activity stays eligible.
                    _store.RecordPass(chatId, now, $"{OutcomeError}:{ex.GetType().Name}", posted: false, activityMarker: inst.LastActivityMarker);
                }
            }
            catch (Exception ex)
            {
                // Reached when a skip or error RecordPass, or the clock, throws. The pass then
                // ends with only a log line and no recorded outcome.
                CoreDiagnostics.Log("SEC_STANDING_SCHED", $"pass error for chat {chatId}: {ex.Message}");
            }
            finally
            {
                // The slot is removed before passCts is disposed. A CancelChatAsync that fetched
                // the CTS just before this may hit a disposed source, which it catches.
                lock (_flightLock) { _inFlight.Remove(chatId); }
                passCts.Dispose();
            }
        }

        /// <summary>
        /// Cooperatively cancels the in-flight pass for a single chat.
        /// If no pass is in flight for the chat, returns immediately.
        /// Does NOT affect any other chat's scheduler state.
        ///
        /// The cancelled pass observes the per-chat CTS cancellation, records no
        /// outcome, and does not consume the activity marker.
        /// </summary>
        public Task CancelChatAsync(string chatId)
        {
            if (string.IsNullOrEmpty(chatId)) return Task.CompletedTask;
            Task passTask;
            CancellationTokenSource passCts;
            lock (_flightLock)
            {
                if (!_inFlight.TryGetValue(chatId, out var entry))
                    return Task.CompletedTask;
                passTask = entry.Task;
                passCts = entry.Cts;
            }
            // Cancelled outside the lock. The returned task lets the caller wait until the pass
            // has ended and freed its slot.
            try { passCts.Cancel(); }
            catch (ObjectDisposedException) { }
            return passTask;
        }

        /// <summary>
        /// Records a pre-callback skip outcome via the store.
        /// </summary>
        private void RecordSkip(
            string chatId,
            DateTime now,
            string outcome,
            long? preservedMarker)
        {
            _store.RecordPass(chatId, now, outcome, posted: false, activityMarker: preservedMarker);
        }

        /// <summary>
        /// Determines whether the instruction's interval has elapsed and the
        /// scheduler should consider running a pass for it. A null
        /// LastPassAtUtc means the instruction has never run, so the first
        /// eligible tick issues its initial pass.
        /// </summary>
        private static bool IsIntervalElapsed(SecretaryStandingInstruction inst, DateTime now)
        {
            if (inst.LastPassAtUtc is not { } last)
                return true; // Never passed: due now.
            // Example: IntervalMinutes 15 and a last pass at 10:00 make the row due on the first
            // tick at or after 10:15, so up to one tick interval late. Zero or a negative value
            // makes it due on every tick.
            return now - last >= TimeSpan.FromMinutes(inst.IntervalMinutes);
        }

        /// <summary>
        /// Wraps the hard-limit read so a governor-side exception is
        /// treated fail-closed: skip the pass and record a hard-limit outcome
        /// rather than letting an exception bubble out of the tick loop.
        /// </summary>
        private LimitState SafeHardState()
        {
            try { return _hardLimit.State; }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SEC_STANDING_SCHED", $"hard-limit read threw: {ex.Message}");
                // Any non-Open state stops the pass. This one makes the outcome read
                // "skip:hard-limit:LimitedSession".
                return LimitState.LimitedSession;
            }
        }

        /// <summary>
        /// Wraps the threshold-gate read so a governor-side exception is
        /// treated fail-closed: skip the pass and record a reserved-budget gate
        /// outcome rather than letting an exception bubble out of the tick loop.
        /// </summary>
        private LimitGateResult SafeThresholdGate()
        {
            try { return _reservedBudget.CheckThresholdGate(); }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SEC_STANDING_SCHED", $"threshold gate threw: {ex.Message}");
                // Pauses with a reason, so the outcome reads
                // "skip:reserved-budget:threshold-gate-error".
                return new LimitGateResult(true, "threshold-gate-error", null);
            }
        }

        /// <summary>
        /// Wraps the busy predicate so an exception is treated fail-closed as busy.
        /// </summary>
        private bool SafeBusy(string chatId)
        {
            try { return _isBusy(chatId); }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SEC_STANDING_SCHED", $"busy predicate threw: {ex.Message}");
                return true;
            }
        }

        /// <summary>
        /// Wraps the marker read so a provider/adapter exception is treated
        /// exactly like a clean null (skip, do not persist a new marker).
        /// </summary>
        private long? SafeMarker(string chatId)
        {
            try { return _activityMarker(chatId); }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SEC_STANDING_SCHED", $"activity marker threw: {ex.Message}");
                return null;
            }
        }
    }
}
