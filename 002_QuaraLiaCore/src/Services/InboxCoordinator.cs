using System;
using System.Collections.Generic;
using System.Linq;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Read-time multicast facade over the inbox sources.
///
/// The sources stay physically independent — the teams-notifier file, the
/// sub-chat file and the in-memory queue each keep their own write path. This
/// coordinator does NOT merge storage; it presents list/cancel/dismiss operations
/// plus one suppression rule that span every source at once.
///
/// Why: a read of only the chat's own in-memory queue leaves a queued sub-chat /
/// `#question-for-alino` escalation invisible to and undismissable through the
/// typed API. This one coordinator gives every exposure the same all-sources
/// list/cancel/suppress without changing any source's storage.
///
/// Thread safety: the late-bound removers/listers/lookup delegates are
/// <c>volatile</c> — wired once, then only read.
/// Every method degrades per-source: a failing source is skipped and logged,
/// never fails the whole operation.
/// </summary>
public sealed class InboxCoordinator
{
    private const string Tag = "INBOX_COORD";

    private readonly TeamCompletionNotifierService _teamNotifier;
    private volatile Func<string, Func<InboxCorrelation, bool>, int>? _subChatRemover;
    private volatile Func<string, IChatSession?>? _sessionLookup;
    private volatile Func<Func<InboxCorrelation, bool>, int>? _subChatAnyChatRemover;
    private volatile Func<string, Func<InboxCorrelation, bool>, int>? _subChatInMemoryEscalationRemover;
    private volatile Func<string, IReadOnlyList<InboxItem>>? _subChatLister;
    private volatile Func<string, IReadOnlyCollection<string>, int>? _subChatIdRemover;
    private volatile Func<IReadOnlyCollection<string>, int>? _subChatIdAnyChatRemover;
    private volatile Func<IReadOnlyList<InboxItem>>? _subChatAllLister;
    // FEATURE-STATUS READ GATE. Late-bound snapshot of the
    // backlog → its CURRENT lifecycle status. Applied to EVERY inbound listing (ListPending +
    // ListAllPending) so the inbound of a DONE / CANCELLED feature is EXCLUDED at READ time, even
    // when the row itself never got a supersede marker. Read-time only, never a destructive delete.
    // Null ⇒ unwired ⇒ fail-open (every row passes through unchanged).
    private volatile Func<IReadOnlyDictionary<string, FeatureStatus>?>? _backlogStatusSnapshot;

    /// <summary>
    /// Only the notifier is required. Every other source is wired later and is skipped while null.
    /// </summary>
    public InboxCoordinator(TeamCompletionNotifierService teamNotifier)
    {
        ArgumentNullException.ThrowIfNull(teamNotifier);
        _teamNotifier = teamNotifier;
    }

    /// <summary>Late-binds the NON-destructive ALL-chat sub-chat remover used by
    /// <see cref="SuppressAnswered"/>. The predicate it receives is scoped to the answered
    /// escalation session and question.</summary>
    public void SetSubChatAnyChatRemover(Func<Func<InboxCorrelation, bool>, int>? remover)
    {
        _subChatAnyChatRemover = remover;
    }

    /// <summary>Late-binds the destructive in-memory peer of the AnyChat
    /// file sweep. The file sweep cannot reach a pending escalation that still lives in the
    /// child's in-memory sub-chat queue, so this explicit, escalation-scoped operation does.</summary>
    public void SetSubChatInMemoryEscalationRemover(Func<string, Func<InboxCorrelation, bool>, int>? remover)
    {
        _subChatInMemoryEscalationRemover = remover;
    }

    public void SetSubChatRemover(Func<string, Func<InboxCorrelation, bool>, int>? remover)
    {
        _subChatRemover = remover;
    }

    /// <summary>
    /// Late-binds the in-memory session lookup. Null ⇒ no in-memory
    /// source ⇒ the coordinator degrades to the two file sources.
    /// </summary>
    public void SetSessionLookup(Func<string, IChatSession?>? lookup)
    {
        _sessionLookup = lookup;
    }

    /// <summary>
    /// Late-binds the ALL-chat sub-chat lister used by
    /// <see cref="ListAllPending"/> to lift the list-read's own-chatId scoping.
    /// </summary>
    public void SetSubChatAllLister(Func<IReadOnlyList<InboxItem>>? lister)
    {
        _subChatAllLister = lister;
    }

    /// <summary>
    /// Late-binds the sub-chat source lister. Null ⇒ the sub-chat source does
    /// not exist ⇒ it never appears in a listing.
    /// </summary>
    public void SetSubChatLister(Func<string, IReadOnlyList<InboxItem>>? lister)
    {
        _subChatLister = lister;
    }

    /// <summary>
    /// Late-binds the ALL-chat sub-chat id remover used by the dismiss-by-id path.
    /// A caller's view spans its own sub-chat AND sub-chats opened by
    /// agents it spawned, so the id predicate cannot be chat-scoped. The chat-bound
    /// cancel keeps <see cref="SetSubChatIdRemover"/>.
    /// </summary>
    public void SetSubChatIdAnyChatRemover(Func<IReadOnlyCollection<string>, int>? remover)
    {
        _subChatIdAnyChatRemover = remover;
    }

    /// <summary>
    /// Late-binds the sub-chat id-shaped remover — drops the
    /// sub-chat queue entries whose durable <c>id</c> is in the supplied set.
    /// </summary>
    public void SetSubChatIdRemover(Func<string, IReadOnlyCollection<string>, int>? remover)
    {
        _subChatIdRemover = remover;
    }

    /// <summary>
    /// Late-binds the backlog-status snapshot the READ GATE uses. Null ⇒ no gate ⇒
    /// fail-open (every inbound row passes through unchanged).
    /// </summary>
    public void SetBacklogStatusSnapshot(Func<IReadOnlyDictionary<string, FeatureStatus>?>? snapshot)
    {
        _backlogStatusSnapshot = snapshot;
    }

    /// <summary>
    /// The READ GATE predicate. True ⇒ the feature's CURRENT
    /// lifecycle status excludes its inbound from a READ.
    /// • Only <c>Done</c> / <c>Cancelled</c> are answered/completed/superseded — nothing is still
    ///   active on the feature, so its whole inbound is stale → excluded.
    /// • <c>Planning</c> is PRE-dispatch; the feature still needs an agent loop, so it is NOT suppressed.
    /// • <c>AwaitingUser</c> is only the neutral wait state. It suppresses nothing, exactly
    ///   like <c>PlanReady</c> or <c>PlanApproved</c>.
    /// • <c>Queued</c> still needs an agent loop.</summary>
    internal static bool SuppressesQueuedInbound(FeatureStatus status) => status switch
    {
        // Only DONE / CANCELLED are "answered/completed/superseded" → EXCLUDE.
        // These TWO arms and the closed non-suppressing set below are the ONLY arms in this switch
        // — no catch-all: a future FeatureStatus member must be classified explicitly, never
        // silently passed through as non-suppressing.
        FeatureStatus.Done or FeatureStatus.Cancelled => true,
        // No-suppress arms: pre-dispatch (Planning / PlanningFailed), the waiting states (Queued,
        // AwaitingUser, PlanReady, PlanApproved), active work (InProgress) and Paused — each still
        // needs an agent loop or a human answer.
        FeatureStatus.Queued => false,
        FeatureStatus.Planning => false,
        FeatureStatus.PlanningFailed => false,
        FeatureStatus.AwaitingUser => false,
        FeatureStatus.PlanReady => false,
        FeatureStatus.PlanApproved => false,
        FeatureStatus.InProgress => false,
        FeatureStatus.Paused => false,
    };

    /// <summary>
    /// Applies the READ GATE to a materialised inbound list: removes every row whose
    /// <c>featureId</c> maps to a SUPPRESSING status, and every row whose <c>featureId</c> has no
    /// snapshot entry. A row with NO <c>featureId</c> (chat ask0, unaddressed escalation) is ALWAYS
    /// kept — it is not tied to a backlog feature. Fails open on a null snapshot or any throw: the
    /// read still succeeds, never a destructive delete.
    /// </summary>
    private List<InboxItem> ApplyReadGate(List<InboxItem> items)
    {
        // Each late-bound delegate is read once into a local, so a concurrent rewire cannot turn
        // it null between the check and the call.
        Func<IReadOnlyDictionary<string, FeatureStatus>?>? snapReader = _backlogStatusSnapshot;
        IReadOnlyDictionary<string, FeatureStatus>? snap;
        try
        {
            snap = snapReader?.Invoke();
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(Tag, $"Backlog-status snapshot failed, read gate fails open: {ex.Message}");
            snap = null;
        }

        // An empty snapshot is not null, so it still gates: every row with a FeatureId is then
        // dropped.
        if (snap is null)
        {
            return items; // unwired / failed → pass-through, unchanged
        }

        // SuppressesQueuedInbound has no discard arm, so a status it does not classify throws
        // SwitchExpressionException. That throw is caught, logged and the read still returns.
        try
        {
            // Filters the caller's list in place and returns the same instance. Example: with
            // snapshot {F1: InProgress, F2: Done}, rows for F1 stay, while rows for F2 and for an
            // unlisted F3 go. Rows with no FeatureId always stay.
            items.RemoveAll(item =>
                !string.IsNullOrEmpty(item.FeatureId)
                && (!snap.TryGetValue(item.FeatureId, out FeatureStatus status) || SuppressesQueuedInbound(status)));
        }
        catch (Exception ex)
        {
            // The read still succeeds.
            CoreDiagnostics.Log(Tag, $"Read gate filter threw, fails open: {ex.Message}");
        }
        return items;
    }

    /// <summary>Lists the pending inbound items of every chat, read-gated.</summary>
    public IReadOnlyList<InboxItem> ListAllPending()
    {
        // The notifier is always read. A throwing source loses only its own rows, and the other
        // sources still contribute.
        var merged = new List<InboxItem>();
        try { merged.AddRange(_teamNotifier.ListAllPending()); }
        catch (Exception ex) { CoreDiagnostics.Log(Tag, $"Team-notifier list-all failed: {ex.Message}"); }
        // The disk-sweep — ALL chats' sub-chat inbox-files.
        Func<IReadOnlyList<InboxItem>>? allLister = _subChatAllLister;
        if (allLister is not null)
        {
            try { merged.AddRange(allLister()); }
            catch (Exception ex) { CoreDiagnostics.Log(Tag, $"Sub-chat list-all failed: {ex.Message}"); }
        }
        return ApplyReadGate(merged);
    }

    /// <summary>
    /// Read filter: ONLY items whose <see cref="InboxItem.ChatId"/> is empty —
    /// escalations not addressed to any chat, across EVERY chat's sources.
    /// </summary>
    public IReadOnlyList<InboxItem> ListUnaddressed() => [.. ListAllPending().Where(static i => string.IsNullOrEmpty(i.ChatId))];

    /// <summary>
    /// Dismiss-by-id across the notifier and sub-chat sources, with an empty chatId so
    /// ONLY unaddressed (ChatId-empty) items are targeted.
    /// </summary>
    public int DismissUnaddressed(string id)
    {
        // A null or empty id removes nothing and touches no source.
        if (string.IsNullOrEmpty(id)) return 0;
        var one = new HashSet<string>(StringComparer.Ordinal) { id };
        // The count is summed over sources, so an id held by both the notifier and the sub-chat
        // file counts twice.
        int removed = 0;
        // Chat-bound leg is "" by construction, so the unaddressed guard holds on every source.
        try { removed += _teamNotifier.RemoveByIds("", one); }
        catch (Exception ex) { CoreDiagnostics.Log(Tag, $"Team-notifier dismiss failed for id={id}: {ex.Message}"); }
        Func<string, IReadOnlyCollection<string>, int>? subChat = _subChatIdRemover;
        if (subChat is not null)
        {
            try { removed += subChat("", one); }
            catch (Exception ex) { CoreDiagnostics.Log(Tag, $"Sub-chat dismiss failed for id={id}: {ex.Message}"); }
        }
        if (removed > 0) CoreDiagnostics.Log(Tag, $"Dismissed {removed} unaddressed inbox item(s) for id={id}");
        return removed;
    }

    /// <summary>
    /// DELETES an item by its <c>id</c> across the notifier source (any chat) AND the
    /// sub-chat queue (any chat).
    /// </summary>
    public int DismissById(string id)
    {
        if (string.IsNullOrEmpty(id)) return 0;
        var one = new HashSet<string>(StringComparer.Ordinal) { id };
        int removed = 0;
        // Unlike DismissUnaddressed, this reaches rows of any chat, addressed or not; no in-memory
        // queue is touched.
        try { removed += _teamNotifier.RemoveByIdAnyChat(one); }
        catch (Exception ex) { CoreDiagnostics.Log(Tag, $"Team-notifier dismiss-by-id failed for id={id}: {ex.Message}"); }
        Func<IReadOnlyCollection<string>, int>? subChat = _subChatIdAnyChatRemover;
        if (subChat is not null)
        {
            try { removed += subChat(one); }
            catch (Exception ex) { CoreDiagnostics.Log(Tag, $"Sub-chat dismiss-by-id failed for id={id}: {ex.Message}"); }
        }
        if (removed > 0) CoreDiagnostics.Log(Tag, $"Dismissed {removed} inbox item(s) by id={id}");
        return removed;
    }

    /// <summary>Lists the pending inbound items of one chat across the notifier file, the sub-chat
    /// file and the in-memory queue, read-gated. An empty chatId lists nothing.</summary>
    public IReadOnlyList<InboxItem> ListPending(string chatId)
    {
        // An empty chatId returns nothing rather than everything; ListAllPending is the all-chats
        // read.
        if (string.IsNullOrEmpty(chatId)) return Array.Empty<InboxItem>();

        var merged = new List<InboxItem>();
        try { merged.AddRange(_teamNotifier.ListPending(chatId)); }
        catch (Exception ex) { CoreDiagnostics.Log(Tag, $"Team-notifier list failed for chatId={chatId}: {ex.Message}"); }

        Func<string, IReadOnlyList<InboxItem>>? subChatLister = _subChatLister;
        if (subChatLister is not null)
        {
            try { merged.AddRange(subChatLister(chatId)); }
            catch (Exception ex) { CoreDiagnostics.Log(Tag, $"Sub-chat list failed for chatId={chatId}: {ex.Message}"); }
        }

        // A chat with no live session just adds no in-memory rows.
        Func<string, IChatSession?>? sessionLookup = _sessionLookup;
        if (sessionLookup is not null)
        {
            try
            {
                IChatSession? session = sessionLookup(chatId);
                if (session is not null) merged.AddRange(session.SnapshotQueuedInbox());
            }
            catch (Exception ex) { CoreDiagnostics.Log(Tag, $"In-memory list failed for chatId={chatId}: {ex.Message}"); }
        }

        // Rows are concatenated without de-duplication, so an item held by several sources is
        // listed once per source.
        return ApplyReadGate(merged);
    }

    /// <summary>
    /// Cancels queued INBOUND items by id across every source. Sources that no
    /// longer hold an id no-op; a missing chat session only skips the in-memory source.
    /// </summary>
    public int CancelByIds(string chatId, IReadOnlyCollection<string> ids)
    {
        // Unlike SuppressAnswered, an empty chatId is a no-op here, because cancel is always
        // chat-bound.
        if (string.IsNullOrEmpty(chatId) || ids is null || ids.Count == 0) return 0;
        // A caller's HashSet is reused with whatever comparer it was built with. Any other
        // collection is copied into an ordinal set.
        var idSet = ids as HashSet<string> ?? new HashSet<string>(ids, StringComparer.Ordinal);

        int removed = 0;
        try { removed += _teamNotifier.RemoveByIds(chatId, idSet); }
        catch (Exception ex) { CoreDiagnostics.Log(Tag, $"Team-notifier cancel failed for chatId={chatId}: {ex.Message}"); }

        Func<string, IReadOnlyCollection<string>, int>? subChat = _subChatIdRemover;
        if (subChat is not null)
        {
            try { removed += subChat(chatId, idSet); }
            catch (Exception ex) { CoreDiagnostics.Log(Tag, $"Sub-chat cancel failed for chatId={chatId}: {ex.Message}"); }
        }

        try
        {
            // The null-conditional reads the field once, so a lookup unwired meanwhile only skips
            // the in-memory source.
            IChatSession? session = _sessionLookup?.Invoke(chatId);
            if (session is not null) removed += session.RemoveQueuedByIds(idSet);
        }
        catch (Exception ex) { CoreDiagnostics.Log(Tag, $"In-memory cancel failed for chatId={chatId}: {ex.Message}"); }

        if (removed > 0)
            CoreDiagnostics.Log(Tag, $"Cancelled {removed} queued inbound item(s) for chatId={chatId}");
        return removed;
    }

    /// <summary>
    /// Suppresses inbound items already answered,
    /// so an escalation answered later drops out of the pending
    /// surface on every source, not only the owner's in-memory queue.
    ///
    /// For the chat's notifier, sub-chat and in-memory sources the match is
    /// <see cref="BuildMatch"/>. The any-chat sub-chat sweep and the in-memory
    /// escalation remover match on <see cref="InboxCorrelation.EscalationSessionId"/> +
    /// <see cref="InboxCorrelation.QuestionId"/> and only run when the answer carries
    /// an escalation session id. Null ⇒ no-op.
    /// </summary>
    public int SuppressAnswered(string chatId, InboxCorrelation? answered)
    {
        if (answered is null) return 0;
        // The broad match (FeatureId or QuestionId) is used only on the chat-bound legs. Across
        // all chats it would reach every chat's rows for the same feature, so the any-chat legs
        // below use the narrower session-and-question match. Example: answered {FeatureId F1,
        // QuestionId q2} removes a candidate carrying F1 or q2. With FeatureId null and QuestionId
        // empty it removes nothing.
        Func<InboxCorrelation, bool> match = BuildMatch(answered);

        int removed = 0;
        // With no chatId only the two escalation legs can run; the log below calls this a chatless
        // drain.
        bool hasChat = !string.IsNullOrEmpty(chatId);

        if (hasChat)
        {
            try { removed += _teamNotifier.RemovePending(chatId, match); }
            catch (Exception ex) { CoreDiagnostics.Log(Tag, $"Team-notifier suppression failed for chatId={chatId}: {ex.Message}"); }
        }

        Func<string, Func<InboxCorrelation, bool>, int>? subChatRemover = _subChatRemover;
        if (hasChat && subChatRemover is not null)
        {
            try { removed += subChatRemover(chatId, match); }
            catch (Exception ex) { CoreDiagnostics.Log(Tag, $"Sub-chat suppression failed for chatId={chatId}: {ex.Message}"); }
        }

        // The AnyChat file sweep. A caller-OWNED escalation whose durable
        // inbox-file row lives under a DIFFERENT chat's dir (the callee opened in a new chat) must
        // suppress here too — fired on EVERY owner answer, keyed on the escalation session id and
        // question id.
        Func<Func<InboxCorrelation, bool>, int>? subChatAnyChat = _subChatAnyChatRemover;
        // Both QuestionIds are compared with ==, so when both are null the escalation session id
        // alone decides the match.
        if (subChatAnyChat is not null && !string.IsNullOrEmpty(answered.EscalationSessionId))
        {
            InboxCorrelation anchor = answered;
            try { removed += subChatAnyChat(c => c is not null
                && c.EscalationSessionId == anchor.EscalationSessionId
                && c.QuestionId == anchor.QuestionId); }
            catch (Exception ex) { CoreDiagnostics.Log(Tag, $"Sub-chat any-chat suppression failed for sessionId={answered.EscalationSessionId}: {ex.Message}"); }
        }

        Func<string, Func<InboxCorrelation, bool>, int>? inMemoryEscalation =
            _subChatInMemoryEscalationRemover;
        // Runs in addition to the file sweep above with the same predicate; removals from both add
        // to the total.
        if (inMemoryEscalation is not null && !string.IsNullOrEmpty(answered.EscalationSessionId))
        {
            InboxCorrelation anchor = answered;
            try
            {
                removed += inMemoryEscalation(answered.EscalationSessionId, c => c is not null
                    && c.EscalationSessionId == anchor.EscalationSessionId
                    && c.QuestionId == anchor.QuestionId);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(Tag,
                    $"Sub-chat in-memory suppression failed for sessionId={answered.EscalationSessionId}: {ex.Message}");
            }
        }

        // The in-memory queue is cleared last, with the same broad match as the notifier and the
        // sub-chat file.
        if (hasChat)
        {
            try
            {
                IChatSession? session = _sessionLookup?.Invoke(chatId);
                if (session is not null) removed += session.RemoveQueuedByCorrelation(match);
            }
            catch (Exception ex) { CoreDiagnostics.Log(Tag, $"In-memory suppression failed for chatId={chatId}: {ex.Message}"); }
        }

        if (removed > 0)
            CoreDiagnostics.Log(Tag, $"Suppressed {removed} already-answered inbound item(s) for chatId={(hasChat ? chatId : "- (chatless drain)")} (featureId={answered.FeatureId ?? "-"}, questionId={answered.QuestionId})");
        return removed;
    }

    /// <summary>
    /// The matcher used by <see cref="SuppressAnswered"/>: a candidate matches when it carries the
    /// answered (non-null) <see cref="InboxCorrelation.FeatureId"/>, or the answered (non-empty)
    /// <see cref="InboxCorrelation.QuestionId"/>.
    /// </summary>
    internal static Func<InboxCorrelation, bool> BuildMatch(InboxCorrelation answered) =>
        candidate => candidate is not null
                     && ((answered.FeatureId is not null && candidate.FeatureId == answered.FeatureId)
                         || (!string.IsNullOrEmpty(answered.QuestionId)
                             && candidate.QuestionId == answered.QuestionId));
}
