using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Binds ownerless sub-chat history ORPHANS to a chat of their project by
/// rewriting <see cref="SubChatHistoryEntry.ParentChatId"/> in place.
///
/// The parent is the project's common chat when the common-chat resolver
/// yields one; otherwise the most recently updated chat of the project.
/// Orphans without a project path, or whose project has no chats, are left
/// untouched rather than bound to a phantom chat.
/// </summary>
public class SubChatOwnerBackfillService
{
    private readonly SubChatHistoryService _subChatHistory;
    private readonly ChatHistoryService _chatHistory;
    private readonly Func<string, string?> _commonChatResolver;

    public SubChatOwnerBackfillService(
        SubChatHistoryService subChatHistory,
        ChatHistoryService chatHistory,
        Func<string, string?>? commonChatResolver = null)
    {
        _subChatHistory = subChatHistory;
        _chatHistory = chatHistory;
        _commonChatResolver = commonChatResolver ?? (_ => null);
    }

    /// <summary>Binds every ownerless orphan to a chat of its project and
    /// returns the count rebound.</summary>
    public int BackfillOrphans()
    {
        // The orphan list is fully built before any Save rewrites history files.
        var orphans = _subChatHistory.EnumerateOrphans().ToList();
        if (orphans.Count == 0) return 0;

        // Chats without a project path cannot own anything. Grouping is case-insensitive, matching
        // the history service's own path comparisons.
        var chatsByProject = _chatHistory.ListAll()
            .Where(c => !string.IsNullOrEmpty(c.ProjectPath))
            .GroupBy(c => c.ProjectPath!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        int rebound = 0, skipped = 0;
        foreach (var (sessionId, projectPath) in orphans)
        {
            // Null means no owner could be resolved; the orphan is counted as skipped and left
            // untouched.
            var parentId = ResolveParent(projectPath, chatsByProject);
            if (parentId == null)
            {
                skipped++;
                CoreDiagnostics.Log("SUBCHAT_BACKFILL",
                    $"Left orphan '{sessionId}' untouched: project '{projectPath ?? "(none)"}' has no chats to own it");
                continue;
            }

            var entry = _subChatHistory.Load(sessionId);
            // An entry that vanished or no longer decrypts since enumeration counts as neither
            // rebound nor skipped, so the two counts can sum to less than orphans.Count.
            if (entry == null) continue;

            entry.ParentChatId = parentId;
            // This counts saves issued; Save reports write failures only to the log.
            _subChatHistory.Save(entry);
            rebound++;
        }

        CoreDiagnostics.Log("SUBCHAT_BACKFILL",
            $"Bound {rebound} ownerless sub-chat(s) to a parent; left {skipped} untouched (no chats in project); {orphans.Count} orphan(s) examined");
        return rebound;
    }

    /// <summary>Resolve the parent chat id for one orphan's project.
    /// Preference: the common chat from the resolver; otherwise the
    /// project's most recently updated chat. Null when the orphan has no
    /// project path or its project has no chats.</summary>
    private string? ResolveParent(
        string? projectPath,
        Dictionary<string, List<ChatHistorySummary>> chatsByProject)
    {
        if (string.IsNullOrEmpty(projectPath))
            return null;

        // The resolver is asked before the project's chats are checked, so its answer wins even
        // for a project absent from chatsByProject.
        var commonId = _commonChatResolver(projectPath);
        if (!string.IsNullOrEmpty(commonId)) return commonId;

        if (chatsByProject.TryGetValue(projectPath, out var chats) && chats.Count > 0)
            return chats.OrderByDescending(c => c.UpdatedAt).ThenBy(c => c.CreatedAt).First().Id;

        return null;
    }
}
