using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Secretary. Watches the journal's OPEN DEFERRED-COMMITMENT ledger and,
/// the moment a registered commitment's precondition holds, re-injects its debt text into the source
/// chat as a clearly-marked system notice — turning "Обещал к v1.N" plus a checked-off TODO into an
/// observed event instead of a silence.
///
/// ONE SWEEP PER PASS. <see cref="RunPass"/> enters <c>_sweepLock</c> without blocking, so a pass that
/// fires while another one is still running is skipped — otherwise the two could deliver the same
/// condition twice. The probe per commitment is an EXACT-MATCH lookup (backlog state / todo status),
/// not a scan.
///
/// THE COMPLETION RULE. A commitment is settled when its TYPED precondition holds, or — absent a typed
/// ref — when its satisfied flag is already set. THIS TIMER proves nothing about the debt: it only
/// notices the event.
///
/// DELIVERY. A satisfied commitment is handed to the delivery delegate under its deterministic delivery
/// id; only the first <see cref="MaxTurnTriggeringPerPass"/> deliveries of a pass may trigger a turn.
/// The ledger delivered-mark is written only when the delegate reports success, so an undelivered
/// notice stays open and is retried next pass. When the birth chat is gone, the commitment becomes a
/// secretary-owned todo in the project inbox instead.
/// </summary>
public sealed class DeferredCommitmentMonitor
{
    private readonly SecretaryJournalService _journal;
    private readonly Func<string, bool> _isBacklogDone;
    private readonly Func<string, bool> _isTodoClosedOrAbsent;
    private readonly Func<string, bool> _chatExists;
    private readonly Func<string, string?> _chatIdToProjectPath;
    private readonly DeferredCommitmentDelivery _deliverToChat;
    /// <summary>Fallback for a commitment whose birth chat has closed: one deterministic secretary todo in
    /// the project inbox, returning the todo id (or null when the project is unresolvable / the tab could
    /// not spawn, in which case the ref un-gates and delivery retries).</summary>
    private readonly Func<SecretaryFinding, string?> _deliverAsUserTodo;
    /// <summary>
    /// Only stamps the time handed to the delivery delegate. Injectable so tests can fix it.
    /// </summary>
    private readonly Func<DateTime> _clock;

    /// <summary>A pass delivers at most this many TURN-TRIGGERING notices; further satisfied commitments
    /// in the same pass are delivered with turn-triggering off. Deterministic cap, no time race.</summary>
    public const int MaxTurnTriggeringPerPass = 3;
    /// <summary>
    /// Per instance: it only keeps passes of this monitor from overlapping.
    /// </summary>
    private readonly object _sweepLock = new();

    public DeferredCommitmentMonitor(
        SecretaryJournalService journal,
        Func<string, bool> isBacklogDone,
        Func<string, bool> isTodoClosedOrAbsent,
        Func<string, bool> chatExists,
        Func<string, string?> chatIdToProjectPath,
        DeferredCommitmentDelivery deliverToChat,
        Func<SecretaryFinding, string?> deliverAsUserTodo,
        Func<DateTime>? clock = null)
    {
        _journal = journal;
        _isBacklogDone = isBacklogDone;
        _isTodoClosedOrAbsent = isTodoClosedOrAbsent;
        _chatExists = chatExists;
        _chatIdToProjectPath = chatIdToProjectPath;
        _deliverToChat = deliverToChat;
        _deliverAsUserTodo = deliverAsUserTodo;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>The deterministic delivery id for a commitment — `secdc-{commitmentId}`. Used as the
    /// durable source id / dedupe key on delivery and underlies the per-commitment delivered-ref that
    /// keeps the sweep from re-delivering one satisfied commitment.</summary>
    public static string DeterministicDeliveryId(string commitmentId) => "secdc-" + commitmentId;

    /// <summary>
    /// One pass over the open deferred-commitment ledger. Cheap when it is empty (the common case — most
    /// workers never defer); per open entry it runs one probe — precondition + chat-exists —
    /// and, only when the precondition holds, one delivery and one journaled delivered-mark.
    /// </summary>
    public void RunPass()
    {
        // An overlapping pass returns at once rather than waiting, so it is dropped, not queued.
        if (!System.Threading.Monitor.TryEnter(_sweepLock)) return;
        try { RunPassLocked(); }
        finally { System.Threading.Monitor.Exit(_sweepLock); }
    }

    private void RunPassLocked()
    {
        // Entries without an id are skipped, because the delivery id and the delivered-mark both
        // key on it. Ordered oldest first, so the earliest commitments get the turn-triggering
        // slots.
        var open = _journal.ListOpenDeferredCommitments()
            .Where(f => !f.DeliveredAt.HasValue && !string.IsNullOrEmpty(f.Id))
            .OrderBy(f => f.CreatedAt)
            .ToList();
        if (open.Count == 0) return;

        var turnTriggeringThisPass = 0;
        foreach (var f in open)
        {
            // Unsatisfied commitments are left untouched and re-probed next pass.
            if (!IsSatisfied(f)) continue;
            var deliveryId = DeterministicDeliveryId(f.Id);
            // Per-commitment try: a failing delivery or mark is logged and the rest of the pass
            // continues. The failed commitment stays open.
            try
            {
                if (SafeChatExists(f.ChatId))
                {
                    // Counted only after a successful turn-triggering delivery. With five
                    // satisfied commitments all delivered, the first three trigger a turn and the
                    // last two do not. A failed delivery uses no slot.
                    var turnTrigger = turnTriggeringThisPass < MaxTurnTriggeringPerPass;
                    // Null when the lookup throws or finds nothing, and passed to the delegate as
                    // is.
                    var projectPath = SafeProjectPath(f.ChatId);
                    if (_deliverToChat(f.ChatId, BuildDeliveryText(f), _clock(), deliveryId, turnTrigger, projectPath))
                    {
                        // Marked only after the delegate reports success. If marking throws, the
                        // next pass delivers again under the same deliveryId.
                        _journal.MarkDelivered(f.Id, deliveryId);
                        if (turnTrigger) turnTriggeringThisPass++;
                    }
                }
                else
                {
                    // Birth chat is gone: deliver as a secretary-owned todo in the project inbox so the
                    // commitment still reaches the user instead of silently aging out.
                    HandleChatGone(f);
                }
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SECRETARY_DEFERRED",
                    $"delivery failed for commitment {f.Id}: {ex.Message}");
            }
        }
    }

    /// <summary>The birth chat is absent. Try the user-todo fallback; when it succeeds the commitment is
    /// delivered (so it stops being retried); when it cannot (no project scope yet — an in-flight send) the
    /// ref is left to retry next pass.</summary>
    private void HandleChatGone(SecretaryFinding f)
    {
        var todoId = _deliverAsUserTodo(f);
        if (todoId != null)
        {
            var refKey = $"todo:{todoId}";
            var reason = $"chat-gone: birth chat '{f.ChatId}' absent — delivered as secretary todo {todoId}";
            _journal.MarkDelivered(f.Id, $"{refKey} ({reason})");
            CoreDiagnostics.Log("SECRETARY_DEFERRED", reason);
        }
        else
        {
            CoreDiagnostics.Log("SECRETARY_DEFERRED",
                $"chat-gone: birth chat '{f.ChatId}' absent for commitment {f.Id} but no project scope yet — left for retry");
        }
    }

    /// <summary>Whether a commitment's precondition holds now. The two probes are exact-match (backlog
    /// state / todo status), never a scan of prose content; any other kind uses the finding's own
    /// satisfied flag. Defensive: a throwing probe counts as unsatisfied (retried next pass).</summary>
    private bool IsSatisfied(SecretaryFinding f)
    {
        try {
            // Typed kinds with an empty ref never count as satisfied. Other kinds fall back to the
            // stored flag.
            return f.PreconditionKind switch
            {
                SecretaryPreconditionKind.BacklogDone =>
                    !string.IsNullOrEmpty(f.PreconditionRef) && _isBacklogDone(f.PreconditionRef),
                SecretaryPreconditionKind.TodoClosed =>
                    !string.IsNullOrEmpty(f.PreconditionRef) && _isTodoClosedOrAbsent(f.PreconditionRef),
                _ => f.PreconditionSatisfied,
            };
        } catch (Exception ex) {
            // A throwing probe counts as unsatisfied and is retried next pass.
            CoreDiagnostics.Log("SECRETARY_DEFERRED", $"precondition check failed for {f.Id}: {ex.Message}");
            return false;
        }
    }

    private bool SafeChatExists(string chatId)
    {
        try { return _chatExists(chatId); }
        catch (Exception ex) { CoreDiagnostics.Log("SECRETARY_DEFERRED", $"chat-exists probe failed for '{chatId}': {ex.Message}"); return false; }
    }

    private string? SafeProjectPath(string chatId)
    {
        // Any failure yields null.
        try { return _chatIdToProjectPath(chatId); } catch { return null; }
    }

    /// <summary>
    /// A fixed header line, then the commitment's debt text unchanged.
    /// </summary>
    private static string BuildDeliveryText(SecretaryFinding f)
        => "⏳→✅ Отложенное обязательство, условие которого теперь выполнено:\n" + f.DebtText;

    // ---- Glue builders ----

    /// <summary>Build the backlog exact-match probe: an id/tag ref resolves to a feature whose status is
    /// <see cref="FeatureStatus.Done"/>. <see cref="BacklogService.GetFeatureById"/> indexes feature AND
    /// bug ids (BugItem normalized to Feature), so this covers both without scanning raw markdown.</summary>
    public static Func<string, bool> BacklogDoneCheck(BacklogService backlog)
        => refId => !string.IsNullOrEmpty(refId) &&
                    backlog.GetFeatureById(refId)?.Status == FeatureStatus.Done;

    /// <summary>
    /// Build the todo exact-match probe: a ref resolves to a registered todo id whose current status is
    /// no longer "open". An id that no todo carries any more counts as SATISFIED — intentionally: a
    /// commitment waiting on a hard-deleted todo self-closes instead of leaking forever. A ref that is not
    /// a todo id never satisfies.
    /// </summary>
    public static Func<string, bool> TodoClosedOrAbsentCheck(TodoStorageService todos)
        => refId => IsTodoClosedOrAbsent(todos, refId);

    private static bool IsTodoClosedOrAbsent(TodoStorageService todos, string refId)
    {
        if (string.IsNullOrEmpty(refId) || !Guid.TryParse(refId, out var id)) return false; // not a todo-closed ref

        foreach (var (_, table) in todos.LoadAll())
        foreach (var t in table)
        {
            if (t.Id != id) continue;
            // Any status other than "open", in any casing, counts as closed.
            return !string.Equals(t.Status, "open", StringComparison.OrdinalIgnoreCase);
        }
        return true; // a genuinely absent id satisfies (todo deleted)
    }

    /// <summary>
    /// Chat-gone fallback: when the commitment's birth chat no longer exists, the event would
    /// otherwise be lost. Deliver it as a secretary-owned TODO in the birth chat's project inbox — the
    /// channel that remains when the source chat is gone. Returns the todo id (which the monitor folds into
    /// the durable delivered-ref), or null when the source chat is unknown or its project path is not yet
    /// resolvable (an in-flight send) — the caller leaves the ref unsatisfied and retries next pass.
    /// Dedupes by a stable commitment marker so a re-pass does not stack duplicate todos.
    /// </summary>
    public static Func<SecretaryFinding, string?> SecretaryTodoFallback(
        ProjectTodoReader todos, Func<string, string?> chatIdToProjectPath)
        => f =>
        {
            // A null ChatId is resolved as an empty string.
            var projectPath = chatIdToProjectPath(f.ChatId ?? "");
            // Unresolvable project: nothing is written, and null makes the monitor retry.
            if (string.IsNullOrEmpty(projectPath)) return null;

            // Stable marker — keeps the todo debt-written (createdBy=secretary) AND lets a re-pass find the
            // existing todo instead of adding a duplicate. Truncated so the cap never strips the marker.
            var marker = FallbackTodoMarker(f.Id);
            var existing = todos.ListForProject(projectPath)
                .FirstOrDefault(t => string.Equals(t.CreatedBy, "secretary", StringComparison.Ordinal)
                                     && t.Text is not null && t.Text.Contains(marker, StringComparison.Ordinal));
            if (existing is not null) return existing.Id.ToString();

            var tabId = SecretaryDebtWriter.SecretaryTabId(projectPath);
            var added = todos.Add(FallbackTodoText(f.DebtText, marker),
                tabId: tabId, chatId: f.ChatId ?? "", projectPath, createdBy: "secretary");
            // Null when the add fails, so the commitment is retried.
            return added?.Id.ToString();
        };

    /// <summary>
    /// Write-authority gate. The deferred-commitment monitor runs in EVERY process's periodic
    /// sweep (the StateOnly/writer split), but the secretary-TODO fallback is a
    /// ProjectTodoWriter mutation: in a non-write-owner process it would spawn a
    /// conflict-renamed todo copy, and its <c>ChatTabService.SecretaryTabFallback</c> step can promote
    /// <c>StatusOnly</c>→<c>Normal</c> as a write side-effect. Only the write-owner
    /// process may attempt it — a non-owner defers (returns null <b>without</b> consuming the
    /// inner provider, so its project-path resolver is not invoked either), leaving the ref
    /// unsatisfied for retry once that process becomes the owner. The inner delegate must be
    /// side-effect free when it returns null.
    /// </summary>
    public static Func<SecretaryFinding, string?> WriteAuthorityGated(
        Func<bool> isWriteOwner, Func<SecretaryFinding, string?> inner)
        => f => isWriteOwner() ? inner(f) : null;

    /// <summary>The stable per-commitment marker stamped into a secretary-created fallback todo so a
    /// re-pass can tell "already created" from "needs creation". Mirrors
    /// <see cref="DeterministicDeliveryId"/> so the todo correlates back to the journal finding.</summary>
    internal static string FallbackTodoMarker(string commitmentId) => $"[ref:{DeterministicDeliveryId(commitmentId)}]";

    /// <summary>The fallback todo body: the commitment's own debt text with the stable marker appended,
    /// capped at 500 so truncation never strips the marker used for dedupe.</summary>
    private static string FallbackTodoText(string debtText, string marker)
    {
        // For a 12-character commitment id, the marker is 24 characters and the suffix 25, leaving
        // 475 for the debt text. A 600-character debt keeps its first 475 characters, and the
        // result is exactly 500.
        var suffix = "\n" + marker;
        var room = 500 - suffix.Length;
        // Only reached when the marker alone is 499 characters or more. The text is then the
        // marker cut to 500.
        if (room <= 0) return marker[..Math.Min(marker.Length, 500)];
        var body = debtText.Length > room ? debtText[..room] : debtText;
        return body + suffix;
    }
}
