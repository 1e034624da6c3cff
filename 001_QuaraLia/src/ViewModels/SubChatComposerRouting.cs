namespace QuaraLia.ViewModels;

/// <summary>
/// Routing for the input-box composer keys while the selected chat tab is a
/// read-only-ended sub-chat.
///
/// Formerly, pressing Escape in the composer with a READ ONLY
/// sub-chat selected did nothing — the per-sub-chat tab view kept the user on
/// their last view forever. Root cause: <c>InputTextBox.InterceptKeys</c> was
/// hard-coded to dispatch to the MAIN <c>ChatTabViewModel</c>'s
/// <c>StopCommand</c>, which doesn't know about the per-tab read-only state.
/// This helper pins down the per-mode rule so both <c>KeyBindingsService</c>
/// and <c>InputTextBox</c> route the keys the same way (DRY).
///
/// <para><b>Why a separate helper:</b> the rule has to stay agreed between
/// the two consumers (the IInputElement that intercepts the keystroke and the
/// service that handles the binding fallback). A private helper inlined into
/// each would drift; this immutable static class is the single source of
/// truth.</para>
/// </summary>
internal static class SubChatComposerRouting
{
    /// <summary>Outcome of resolving a Send through the composer's sub-chat-aware path.</summary>
    public enum SendRoute
    {
        /// <summary>No sub-chat selected — existing main-chat send pipeline.</summary>
        MainPipeline,

        /// <summary>Selected sub-chat is a live session — forward to <c>SendMessageToSession</c>.</summary>
        SubChatSession,

        /// <summary>Selected sub-chat is awaiting a reply — route through the escalation-response hook.</summary>
        EscalationResponse,

        /// <summary>Selected sub-chat has no active session AND is not awaiting a reply —
        /// the per-sub-chat tab view is READ-ONLY. Composer must surface a hint and
        /// drop, NEVER route into any new-conversation path.</summary>
        DropReadOnly,
    }

    /// <summary>Outcome of resolving an Escape through the composer's sub-chat-aware path.</summary>
    public enum EscapeRoute
    {
        /// <summary>No sub-chat selected — Escape goes to the MAIN chat's busy-stop pipeline.</summary>
        MainChat,

        /// <summary>Selected sub-chat is a <c>Review</c> sub-chat — Escape cancels the
        /// whole convergence loop via <c>RequestCancel</c>.</summary>
        CancelReviewSubChat,

        /// <summary>Selected sub-chat is non-Review (script failure resolution, user task,
        /// investigation) — Escape terminates just that sub-chat via
        /// <see cref="QuaraLia.ViewModels.SubChatItemViewModel"/>'s <c>RequestSoftStop</c>.</summary>
        StopSubChatSession,
    }

    /// <summary>
    /// Resolve a composer Send against the selected sub-chat tab's surface
    /// form. Branches purely off <paramref name="selected"/> — the composer
    /// passes in whatever <c>ChatTabViewModel.SelectedSubChat</c> currently
    /// resolves to and the helper picks the matching path. A null selected
    /// sub-chat ⇒ the existing main-chat pipeline.
    /// </summary>
    public static SendRoute ClassifySend(QuaraLia.ViewModels.SubChatItemViewModel? selected)
        => selected switch
        {
            // Selected sub-chat with no live session but awaiting a reply ⇒ escalation response.
            { ActiveSession: null, IsAwaitingReply: true } => SendRoute.EscalationResponse,
            // Selected sub-chat with no live session AND not awaiting ⇒ read-only contract.
            { ActiveSession: null } => SendRoute.DropReadOnly,
            // Selected sub-chat IS a live session ⇒ per-tab session-message path.
            { ActiveSession: not null } => SendRoute.SubChatSession,
            // No sub-chat selected ⇒ existing main chat send.
            null => SendRoute.MainPipeline,
        };

    /// <summary>
    /// Resolve a composer Escape against the selected sub-chat tab's surface
    /// form. Review sub-chats cancel the convergence loop on Escape;
    /// any other selected sub-chat terminates just that sub-chat.
    /// </summary>
    public static EscapeRoute ClassifyEscape(QuaraLia.ViewModels.SubChatItemViewModel? selected)
        => selected switch
        {
            // Selected sub-chat is a Review convergence ⇒ cancel the whole loop.
            { IsReview: true } => EscapeRoute.CancelReviewSubChat,
            // Selected sub-chat is non-Review ⇒ terminate just that sub-chat.
            not null => EscapeRoute.StopSubChatSession,
            // No sub-chat selected ⇒ existing main chat busy-stop.
            null => EscapeRoute.MainChat,
        };

    /// <summary>The exact placeholder the read-only composer hint surfaces.</summary>
    public const string ReadOnlyHint =
        "This sub-chat has no active session — its transcript is read-only.";

    /// <summary>
    /// True when the composer may forward a send: no sub-chat is selected, or the
    /// selected sub-chat has a live session or is awaiting a reply.
    ///
    /// <para>Unlike <see cref="BlocksAttachment"/> (which blocks regardless of
    /// sub-chat state), this gate clears when the selected sub-chat is a true
    /// escalation — the user-task composer exists to type a reply on an
    /// escalating user task.</para>
    /// </summary>
    public static bool ComposerEnabled(QuaraLia.ViewModels.SubChatItemViewModel? selected) =>
        selected is null || selected.ActiveSession != null || selected.IsAwaitingReply;

    /// <summary>
    /// The hint the input box surfaces. Empty string when the
    /// composer is enabled.
    /// </summary>
    public static string ComposerHint(QuaraLia.ViewModels.SubChatItemViewModel? selected) =>
        ComposerEnabled(selected) ? "" : ReadOnlyHint;

    /// <summary>
    /// True when the composer's attachment paths must NOT forward — selected
    /// sub-chat tab is not MAIN (any sub-chat). The
    /// per-sub-chat tab views are READ-ONLY by design; attachments have no
    /// per-sub-chat destination so they're parked-and-dropped.
    ///
    /// <para>Unlike <see cref="ComposerEnabled"/> — unconditional
    /// block, NOT gated on session presence. An escalating sub-chat's status
    /// composer exists for typing the reply only; attaching there has no
    /// supported destination.</para>
    /// </summary>
    public static bool BlocksAttachment(QuaraLia.ViewModels.SubChatItemViewModel? selected) =>
        selected != null;
}
