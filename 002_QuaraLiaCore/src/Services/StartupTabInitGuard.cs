namespace QuaraLia.Core.Services;

using QuaraLia.Core.Models;

/// <summary>
/// The single wrapped entry point for constructing a restored tab at
/// startup. `new PersistentMcpTabController(session, tab, settings)` does
/// synchronous disk I/O (transcript LoadAll, storage-entry LoadAll +
/// ReconcileWithOnDisk + SaveAll); we've seen one tab's repeated load/save AV'd
/// at 0xc0000005 with no managed exception, silently terminating the whole process
/// and leaving the updater steering loop thinking a healthy app had crashed.
///
/// Catching and continuing leaves that tab's UI half-built, but the app still
/// starts.
/// </summary>
public static class StartupTabInitGuard
{
    /// <returns>
    /// True if initialization threw and the tab was broken/cleared so startup
    /// continued; false on a clean init.
    /// </returns>
    public static bool RunGuarded(
        AppSettings settings,
        ChatTabEntry tab,
        Action initTab,
        Action<string>? log)
    {
        ArgumentNullException.ThrowIfNull(tab);
        ArgumentNullException.ThrowIfNull(initTab);

        // Only managed exceptions are caught. A native access violation ends a .NET process
        // without reaching this catch.
        try
        {
            initTab();
            // A clean init leaves ChatId untouched.
            return false;
        }
        catch (Exception ex)
        {
            // Clear ChatId too, not just the runtime controller/UI half: a thin
            // or locked transcript re-throws the same way on a LATER cold launch
            // every time (CreateProjectChatController -> ResumeChat ->
            // thin-skip -> fatal LoadAll) -- the original poison-launch
            // loop. Clearing it forces reuse-by-name, so a future launch binds
            // to whatever chat is now current for this project instead of
            // immediately re-hitting the same corrupt file. The next user
            // turn appends a fresh marker, repairing the file going forward.
            tab.ChatId = null;
            // Logging is optional; the message includes the full exception text with its stack
            // trace.
            log?.Invoke($"Tab init failed; cleared ChatId to recover and continued. {ex}");
            return true;
        }
    }
}
