/*
 * Routes the final status text of a project review and composes that text. DeliverTerminal sends
 * the text to the notify-chat callback, together with the stored chat id and work directory, when
 * both an id and a callback are present; otherwise it logs the text and hands it to the fallback.
 * The static Compose methods build the messages from DisplayName. In DisplayName, Bugs (the
 * default kind) is not listed, so it reads as "Full Project Review".
 */
using QuaraLia.Core.Models;

namespace QuaraLia.Services;

/// <summary>
/// Decides where a project review's terminal chat-bubble goes: to the
/// notifying chat when one is known, otherwise to the fallback.
/// </summary>
internal sealed class ProjectReviewTerminalRouter
{
    private readonly string _notifyChatId;
    private readonly string _workDir;
    private readonly Action<string, string, string> _notifyChat;
    private readonly Action<string> _fallback;

    public ProjectReviewTerminalRouter(
        string notifyChatId, string workDir,
        Action<string, string, string> notifyChat, Action<string> fallback)
    {
        _notifyChatId = notifyChatId;
        _workDir = workDir;
        _notifyChat = notifyChat;
        _fallback = fallback;
    }

    public void DeliverTerminal(string text)
    {
        // Both conditions must hold: an empty chat id sends the text to the fallback even when a
        // chat callback was supplied.
        if (!string.IsNullOrEmpty(_notifyChatId) && _notifyChat != null)
        {
            _notifyChat(_notifyChatId, text, _workDir);
            return;
        }
        // The text is logged before the fallback runs, so an undelivered message still leaves a
        // trace.
        DiagnosticLogger.Log("REVIEW_TERMINAL_NO_CHAT", text);
        _fallback(text);
    }

    /// <summary>
    /// Human-readable name per audit kind.
    /// </summary>
    public static string DisplayName(AuditKind kind, bool partial = false) => kind switch
    {
        AuditKind.Security => partial ? "Partial Security Audit" : "Security Audit",
        AuditKind.Performance => partial ? "Partial Performance Audit" : "Performance Audit",
        AuditKind.Completeness => partial ? "Partial Completeness Audit" : "Completeness Audit",
        AuditKind.Legal => partial ? "Partial Legal Audit" : "Legal Audit",
        _ => partial ? "Partial Project Review" : "Full Project Review",
    };

    /// <summary>Terminal-text for a run that was queued.</summary>
    public static string ComposeQueuedText(int moduleCount, bool truncated, AuditKind kind = AuditKind.Bugs)
    {
        // moduleCount only appears in truncated runs; for example, Security with 7 modules gives
        // "Partial Security Audit is queued — only 7 modules were recovered…".
        if (!truncated)
            return DisplayName(kind) + " is queued. Track progress in the Team tab.";
        return DisplayName(kind, partial: true)
            + $" is queued — only {moduleCount} modules were recovered from a "
            + "truncated discovery response and some are likely MISSING. Re-run for full coverage. Track progress in the Team tab.";
    }

    /// <summary>
    /// No separator is added after error, so its own punctuation is what closes that sentence
    /// before the log hint.
    /// </summary>
    public static string ComposeErrorText(string error, AuditKind kind = AuditKind.Bugs)
        => DisplayName(kind) + " FAILED — " + error
            + " See the diagnostic log; you can re-run it from the menu.";

    public static string ComposeNoProjectText(AuditKind kind = AuditKind.Bugs)
        => DisplayName(kind) + " FAILED — no project folder is open.";

    /// <summary>Terminal-text for a start while this project's review of the same kind is already running.</summary>
    public static string ComposeAlreadyRunningText(AuditKind kind, string project)
        => $"A {DisplayName(kind)} for \"{project}\" is already in progress — its discovery/planning phase is "
            + "still running. Wait for it to finish before starting another.";
}
