using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Read/write primitives on top of <see cref="TodoStorageService"/>.
///
/// The read surface is project-scoped: <see cref="ListForProject"/> merges
/// every chat tab's list and filters by the item's own stored
/// <see cref="TodoItem.ProjectPath"/> (NOT by tab currency), so a
/// background chat's list is visible while another project is active.
///
/// Per-tab files (<c>todos-{tabId}.json</c>) are the sharding key, and every
/// mutation here operates on the item's own <see cref="TodoItem.TabId"/>.
///
/// Concurrency contract: the <see cref="TodoStorageService"/> per-file tab
/// lock protects every read-modify-write (<see cref="TodoStorageService.AddItemAtomic"/>,
/// <see cref="TodoStorageService.RemoveItemAtomic"/>).
/// </summary>
public class ProjectTodoReader
{
    /// <summary>
    /// This limit applies after trimming, so surrounding whitespace does not count. Exactly 500
    /// characters is accepted.
    /// </summary>
    public const int MaxItemTextLength = 500;
    public const int MaxItemCount = 1000;

    private readonly TodoStorageService _storage;

    public ProjectTodoReader(TodoStorageService storage)
    {
        _storage = storage;
    }

    /// <summary>
    /// Load-once snapshot of every tab list, for callers about to project
    /// several tabs' items (the multi-select panel filter). Pass the result to
    /// <see cref="ListForProject"/>.
    /// </summary>
    public virtual Dictionary<string, List<TodoItem>> SnapshotAllTabs()
    {
        return _storage.LoadAll();
    }

    /// <summary>
    /// An empty projectPath returns an empty list, not every item. A supplied snapshot is changed
    /// in place, because each matched item's TabId is overwritten.
    /// </summary>
    public virtual List<TodoItem> ListForProject(
        string projectPath, IReadOnlyDictionary<string, List<TodoItem>>? preloaded = null)
    {
        if (string.IsNullOrEmpty(projectPath))
            return new List<TodoItem>();

        var result = new List<TodoItem>();
        // Reads the pre-loaded snapshot when one is given, otherwise takes a
        // fresh one via SnapshotAllTabs.
        var all = preloaded ?? SnapshotAllTabs();
        foreach (var (tabId, items) in all)
        {
            foreach (var item in items)
            {
                if (!PathKeyEquals(item.ProjectPath, projectPath))
                    continue;
                // Belt and braces: never trust a deserialized item's identity
                // over its file — the handler uses these fields verbatim.
                item.TabId = tabId;
                result.Add(item);
            }
        }
        return result;
    }

    /// <summary>
    /// How many items are stored for a chat tab. Drives the panel's
    /// "N open in queue" count next to the Send button. 0 for an empty/unknown tab.
    /// </summary>
    public int CountInTab(string tabId)
    {
        if (string.IsNullOrEmpty(tabId))
            return 0;
        return _storage.Load(tabId).Count;
    }

    /// <summary>
    /// Add an item to a chat tab's own panel. Validates the text against the
    /// 500-char cap, then delegates to
    /// <see cref="TodoStorageService.AddItemAtomic"/> which locks the tab's FILE
    /// around Load → modify → Save, so two parallel requests cannot both read
    /// the same baseline and have the second save clobber the first item.
    /// </summary>
    public TodoItem? Add(string text, string tabId, string chatId, string projectPath, string createdBy = "user")
    {
        // Null text becomes empty and is refused. Trimming happens before the length check.
        text = text?.Trim() ?? "";
        if (string.IsNullOrEmpty(text))
            return null;

        // Over-long items are refused, not truncated.
        if (text.Length > MaxItemTextLength)
            return null;

        // The tab is the sharding key — a TODO without one would
        // strand invisibly in a ghost file. Refuse up front; every caller
        // derives the tab from the calling chat.
        if (!TodoStorageService.IsValidId(tabId))
        {
            // The rejected id is logged as received, which can be null or empty.
            CoreDiagnostics.Log("TODO", $"ProjectTodoReader.Add rejected invalid tab id '{tabId}'");
            return null;
        }

        // A null chatId is stored as "", and a blank createdBy falls back to "user". projectPath
        // is stored as given, and ListForProject later filters on that value.
        var item = new TodoItem
        {
            Id = Guid.NewGuid(),
            Text = text,
            CreatedBy = string.IsNullOrWhiteSpace(createdBy) ? "user" : createdBy,
            CreatedAt = DateTime.UtcNow,
            Status = "open",
            TabId = tabId,
            ChatId = chatId ?? "",
            ProjectPath = projectPath
        };

        // The storage layer itself enforces the item cap.
        return _storage.AddItemAtomic(tabId, item, MaxItemCount);
    }

    /// <summary>"Checked" is done by simply removing the item.</summary>
    public bool Toggle(TodoItem item)
    {
        // No checked state is persisted, so a toggled item is gone and cannot be re-opened.
        return RemoveFromOwnTab(item);
    }

    public bool Delete(TodoItem item)
    {
        return RemoveFromOwnTab(item);
    }

    /// <summary>
    /// Remove from the item's own chat-tab file, ONE item at a time.
    /// </summary>
    private bool RemoveFromOwnTab(TodoItem? item)
    {
        if (item == null)
            return false;
        // Removal targets item.TabId. For items from ListForProject, that value was rewritten from
        // the file key, so the delete hits the file the item was read from.
        return _storage.RemoveItemAtomic(item.TabId, item.Id);
    }

    private static bool PathKeyEquals(string? a, string? b) =>
        a != null && b != null && PathHelper.CanonicalPathKeySafe(a) == PathHelper.CanonicalPathKeySafe(b);
}
