using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Answers one inbound guest question by running a real, file-capable turn on the project's
/// own chat. Kept separate from the host
/// so the orchestration is unit-testable and the documented
/// TakeSnapshot→ask→ComputeChanges
/// (→DeliverAnswerToOwnerChat→DeliverChangeToOwnerChat)→DropSnapshot ordering is pinned by
/// tests rather than left to read-the-code-and-trust-it.
///
/// Every cross-concern dependency is injected: the backend factory, project-dir resolution,
/// the four snapshot/diff/delivery callbacks, the ignore probe, the clock, and the turn
/// timeout.
/// </summary>
public sealed class GuestTurnService
{
    private const string LogCategory = "GUEST";

    private readonly Func<string, bool, ICliChatBackend> _guestBackendFactory;
    private readonly Func<string, string> _resolveProjectDir;
    private readonly Func<GuestQuestion, CancellationToken, Task<GuestSnapshot>> _takeSnapshot;
    private readonly Func<GuestQuestion, GuestSnapshot, CancellationToken, Task> _dropSnapshot;
    private readonly GuestAnswerNotice _deliverAnswerToOwnerChat;
    private readonly Func<string, string, IReadOnlyCollection<string>, CancellationToken, Task<IReadOnlyList<string>>> _computeChanges;
    private readonly GuestChangeNotice _deliverChangeToOwnerChat;
    private readonly Func<string, string, CancellationToken, Task<bool>>? _isPathIgnored;
    private readonly Func<DateTime> _clock;
    private readonly TimeSpan _turnTimeout;

    public GuestTurnService(
        Func<string, bool, ICliChatBackend> guestBackendFactory,
        Func<string, string> resolveProjectDir,
        Func<GuestQuestion, CancellationToken, Task<GuestSnapshot>> takeSnapshot,
        Func<GuestQuestion, GuestSnapshot, CancellationToken, Task> dropSnapshot,
        GuestAnswerNotice deliverAnswerToOwnerChat,
        Func<string, string, IReadOnlyCollection<string>, CancellationToken, Task<IReadOnlyList<string>>> computeChanges,
        GuestChangeNotice deliverChangeToOwnerChat,
        Func<DateTime> clock,
        TimeSpan turnTimeout,
        Func<string, string, CancellationToken, Task<bool>>? isPathIgnored = null)
    {
        _guestBackendFactory = guestBackendFactory;
        _resolveProjectDir = resolveProjectDir;
        _takeSnapshot = takeSnapshot;
        _dropSnapshot = dropSnapshot;
        _deliverAnswerToOwnerChat = deliverAnswerToOwnerChat;
        _computeChanges = computeChanges;
        _deliverChangeToOwnerChat = deliverChangeToOwnerChat;
        _isPathIgnored = isPathIgnored;
        _clock = clock;
        _turnTimeout = turnTimeout;
    }

    /// <summary>The <see cref="GuestAnswerRunner.AnswerProvider"/> the host wires — a thin
    /// method-group shim so the host's call site is one line.</summary>
    public Func<GuestQuestion, CancellationToken, Task<string?>> AnswerProvider => AnswerAsync;

    /// <summary>
    /// Answers one inbound guest question with a real, file-capable turn.
    /// Degrades to a read+web turn with no
    /// snapshot when the project isn't a git repo: the guest still gets an answer, just
    /// without file writes — the <see cref="GuestSubChatToolPolicy"/> snapshot-live predicate
    /// reports false in that case.
    /// </summary>
    public async Task<string?> AnswerAsync(GuestQuestion q, CancellationToken ct)
    {
        // A blank chat id means there is no chat to run on. Null is the "no answer" result for
        // every failure path below, so callers handle one shape.
        if (string.IsNullOrWhiteSpace(q.ChatId)) return null;

        string projectDir;
        // Resolver failures are logged by exception type only. The message text never reaches the
        // log.
        try { projectDir = _resolveProjectDir(q.ChatId); }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "guest turn: resolveProjectDir threw (" + ex.GetType().Name + ")");
            return null;
        }
        // Returning here happens before any snapshot exists, so there is nothing to drop.
        if (string.IsNullOrWhiteSpace(projectDir)) return null;

        // Baseline snapshot BEFORE the prompt. A non-git project (or a corrupt .git/config,
        // or any other baseline failure) just means no write baseline — degrade to read+web,
        // don't fail the whole turn.
        GuestSnapshot? snapshot;
        try { snapshot = await _takeSnapshot(q, ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory,
                $"guest turn for link {q.LinkId} seq {q.Seq}: takeSnapshot threw ({ex.GetType().Name}) — degrading to read+web");
            snapshot = null;
        }
        // This one flag drives both the backend factory's mode and whether the tool policy allows
        // writes at all.
        bool snapshotLive = snapshot is not null;
        if (!snapshotLive)
            CoreDiagnostics.Log(LogCategory,
                $"guest turn for link {q.LinkId} seq {q.Seq}: writes unavailable (not a git repo or snapshot failed) — read+web only");

        // A null question text is wrapped as an empty string, so the turn still runs with the
        // guest's name and the nonce.
        string nonce = GuestTurnFormatter.NewNonce();
        string wrappedText = GuestTurnFormatter.WrapQuestion(q.GuestName, q.Text ?? "", nonce);

        // Boxed so the policy's predicate and the finally block share one field.
        // Volatile.Read/Write need a field reference, which StrongBox provides.
        var snapshotLiveBox = new System.Runtime.CompilerServices.StrongBox<bool>(snapshotLive);
        // Stays null until construction succeeds, so the finally only disposes a session that
        // exists.
        MeshSubChatSession? session = null;
        try
        {
            ICliChatBackend backend;
            try
            {
                backend = _guestBackendFactory(projectDir, snapshotLive);

                // RunContinuationsAsynchronously keeps TrySetResult in the OnTerminal handler from
                // running the rest of this method inline on the session's thread.
                var terminal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                Func<string, bool>? isPathIgnored = null;
                if (snapshotLive && _isPathIgnored is not null)
                {
                    string probeDir = projectDir;
                    isPathIgnored = resolvedPath =>
                    {
                        // The policy's predicate is synchronous, so the async probe is blocked on
                        // here. A cancelled ct that surfaces as an exception lands in the catch
                        // and denies the write.
                        try { return _isPathIgnored(probeDir, resolvedPath, ct).GetAwaiter().GetResult(); }
                        catch (Exception ex)
                        {
                            // Fail closed: a probe that can't give a clean answer denies the
                            // write rather than assuming allowed.
                            CoreDiagnostics.Log(LogCategory,
                                $"guest turn for link {q.LinkId} seq {q.Seq}: isPathIgnored threw ({ex.GetType().Name}) — denying the write (fail-closed)");
                            return true;
                        }
                    };
                }
                // The snapshot-live flag is cleared in the finally below so the policy denies
                // Write/Edit from then on. Volatile read: the predicate may run on another
                // thread than this turn's.
                var guestPolicy = new GuestSubChatToolPolicy(
                    snapshotLivePredicate: () => Volatile.Read(in snapshotLiveBox.Value),
                    isPathIgnored: isPathIgnored);
                // The id is derived from link and seq, e.g. link "L1" seq 7 gives
                // "guest-turn:L1:7".
                session = new MeshSubChatSession(
                    subChatId: $"guest-turn:{q.LinkId}:{q.Seq}",
                    title: "Guest answer turn",
                    workingDirectory: projectDir,
                    backend: backend,
                    allowWriteTools: snapshotLive,
                    parentChatId: q.ChatId,
                    role: "guest",
                    clock: _clock,
                    policy: guestPolicy);
                // Subscribed before Start so a terminal event raised during Start is not missed.
                session.OnTerminal += _ => terminal.TrySetResult(true);
                session.Start(wrappedText);

                // The linked source ends the wait on either caller cancellation or the turn
                // timeout. ct.IsCancellationRequested tells the two apart. The session itself is
                // disposed in the finally.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(_turnTimeout);
                try { await terminal.Task.WaitAsync(timeoutCts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException)
                {
                    string why = ct.IsCancellationRequested ? "cancelled" : "timed out";
                    CoreDiagnostics.Log(LogCategory,
                        $"guest turn for link {q.LinkId} seq {q.Seq}: {why}");
                    return null;
                }

                // Only a Completed session yields an answer. Any other status returns null and
                // sends no change card.
                if (session.Status != SubChatItemStatus.Completed)
                {
                    CoreDiagnostics.Log(LogCategory,
                        $"guest turn for link {q.LinkId} seq {q.Seq}: ended {session.StatusString()}");
                    return null;
                }

                // Takes the last assistant message with non-empty text. Empty assistant messages
                // are skipped.
                string? answer = session.MessagesSnapshot().LastOrDefault(m =>
                        m.Role == MessageRole.Assistant && m.Text.Length > 0)?.Text;
                if (string.IsNullOrWhiteSpace(answer)) return null;

                // Deliver BEFORE the drop (drop-after-deliver ordering).
                string answerIdempotencyKey = $"guest-answer:{q.LinkId}:{q.Seq}";
                // The key is built from link and seq, e.g. "guest-answer:L1:7", so the same
                // question always maps to the same key.
                _deliverAnswerToOwnerChat(q, answer, answerIdempotencyKey);

                // If the turn snapshotted AND recorded written files, fetch the diff and
                // deliver a change card.
                if (snapshot is not null)
                {
                    // Only paths the policy recorded during this turn are diffed against the
                    // snapshot's commit.
                    var recordedPaths = guestPolicy.RecordedWritePaths;
                    if (recordedPaths.Count > 0)
                    {
                        IReadOnlyList<string> changedFiles;
                        // A diff failure only drops the change card. The answer was already
                        // delivered and is still returned.
                        try { changedFiles = await _computeChanges(projectDir, snapshot.CommitSha, recordedPaths, ct).ConfigureAwait(false); }
                        catch (Exception ex)
                        {
                            CoreDiagnostics.Log(LogCategory,
                                $"guest turn for link {q.LinkId} seq {q.Seq}: computeChanges threw ({ex.GetType().Name}) — no change card");
                            changedFiles = Array.Empty<string>();
                        }
                        // An empty changed-files list sends no card.
                        if (changedFiles.Count > 0)
                            _deliverChangeToOwnerChat(q, changedFiles, snapshot,
                                $"guest-change:{q.LinkId}:{q.Seq}");
                    }
                }
                return answer;
            }
            catch (Exception ex)
            {
                // Any other throw, including from the backend factory, session setup or a delivery
                // callback, ends with null after logging.
                CoreDiagnostics.Log(LogCategory,
                    $"guest turn for link {q.LinkId} seq {q.Seq} failed: {ex.GetType().Name}");
                return null;
            }
        }
        finally
        {
            // Clear the snapshot-live flag FIRST, then dispose the session, so no write is
            // allowed while the snapshot is being dropped.
            Volatile.Write(ref snapshotLiveBox.Value, false);
            // Disposed after the flag is cleared and before the drop, so the session is gone while
            // the snapshot is released.
            session?.Dispose();
            if (snapshot is not null)
            {
                // CancellationToken.None means the snapshot is still dropped when the caller has
                // already cancelled ct.
                try { await _dropSnapshot(q, snapshot, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log(LogCategory,
                        $"guest turn for link {q.LinkId} seq {q.Seq}: dropSnapshot threw ({ex.GetType().Name})");
                }
            }
        }
    }
}
