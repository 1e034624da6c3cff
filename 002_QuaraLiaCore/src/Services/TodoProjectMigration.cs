using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// One-time migration that stamps every todo's <see cref="TodoItem.ProjectPath"/>
/// from its (optional) ChatId / TabId so the project filter can bucket todos across
/// chats and tabs.
///
/// Resolution: direct ChatId lookup against the chat archive first, falling back to
/// TabId → settings-tab → Path / ChatId. The run is guarded by a cross-process lock
/// sentinel so only one process migrates at a time.
/// </summary>
public static class TodoProjectMigration
{
    private static readonly string DefaultTodosDir = Path.Combine(AppPaths.StateRoot, "QuaraLia", "todos");

    /// <summary>
    /// Sibling filename of the todo store that the cross-process migration gate uses.
    /// </summary>
    private const string MigrationLockSentinelName = ".todo-migration";

    /// <param name="todosDirOverride">
    /// Test seam — pass an isolated dir to assert the migration logic without
    /// touching the real todos directory.
    /// </param>
    public static int Run(ChatHistoryService chatHistory, AppSettings settings, string? todosDirOverride = null)
    {
        var todosDir = todosDirOverride ?? DefaultTodosDir;
        // A missing directory means there is nothing to migrate; no lock is taken and 0 is
        // returned.
        if (!Directory.Exists(todosDir)) return 0;

        IDisposable? migrationGate;
        try
        {
            var lk = new CrossProcessStoreLock(Path.Combine(todosDir, MigrationLockSentinelName), "TODO_MIGRATION");
            // A busy or failed gate skips the run entirely rather than waiting, and the caller
            // gets 0, exactly as when nothing needed stamping.
            if (!lk.TryAcquire(out migrationGate))
            {
                CoreDiagnostics.Log("TODO_MIGRATION", $"another process is migrating or the lock is unavailable — skipping this run for '{Path.Combine(todosDir, MigrationLockSentinelName)}'");
                return 0;
            }
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("TODO_MIGRATION", $"Could not take the migration gate for '{Path.Combine(todosDir, MigrationLockSentinelName)}': {ex.Message}");
            return 0;
        }

        // Disposing the gate at the end of this block releases it for other processes on both the
        // return path and the exception path.
        using (migrationGate)
        {
            try
        {
            var todoStorage = new TodoStorageService(todosDir);
            var chatToProject = BuildChatLookup(chatHistory);
            var tabToEntry = BuildTabLookup(settings);

            var stamped = 0;
            foreach (var file in Directory.GetFiles(todosDir, "*.json"))
            {
                // The file name stem is the tab id later passed to Save, so stems that IsValidId
                // rejects are skipped here instead of being read.
                var tabId = Path.GetFileNameWithoutExtension(file);
                if (!TodoStorageService.IsValidId(tabId)) continue;

                string text;
                try { text = File.ReadAllText(file); }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log("TODO_MIGRATION", $"Skipped unreadable {Path.GetFileName(file)}: {ex.Message}");
                    continue;
                }

                // Already at v2 — nothing to do.
                if (SchemaVersionAtLeast2(text)) continue;

                TodoFile? doc;
                try { doc = JsonSerializer.Deserialize<TodoFile>(text, JsonDefaults.ReadOptions); }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log("TODO_MIGRATION", $"Skipped unparseable {Path.GetFileName(file)}: {ex.Message}");
                    continue;
                }

                var items = doc?.Items;
                // Files with no items are left untouched, so they stay below version 2 and are
                // re-read on every run.
                if (items is null || items.Count == 0) continue;

                foreach (var item in items)
                {
                    var path = Resolve(item, chatToProject, tabToEntry);
                    // Items that resolve to nothing keep whatever ProjectPath they had. The file
                    // is still saved, so those items are not retried on later runs.
                    if (!string.IsNullOrEmpty(path))
                        item.ProjectPath = path;
                }

                // Persist via the normal save path so the write is locked + atomic.
                try { todoStorage.Save(tabId, items); stamped++; }
                catch (Exception ex) { CoreDiagnostics.Log("TODO_MIGRATION", $"Save failed for {tabId}: {ex.Message}"); }
            }

            // stamped counts files saved, not items. A Save that throws, for example over its
            // 1000-item limit, is logged and not counted.
            if (stamped > 0)
                CoreDiagnostics.Log("TODO_MIGRATION", $"Stamped ProjectPath onto {stamped} todo file(s).");
            return stamped;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("TODO_MIGRATION", $"Migration failed: {ex.Message}");
            return 0;
        }
        }
    }

    private static Dictionary<string, string> BuildChatLookup(ChatHistoryService chatHistory)
    {
        // Chat ids match case-insensitively, and TryAdd keeps the first summary when ids repeat;
        // chats with no project path are left out.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        List<ChatHistorySummary> all;
        try { all = chatHistory.ListAll(); }
        catch (Exception ex)
        {
            // Returning an empty map here leaves only the tab-based resolution in Resolve.
            CoreDiagnostics.Log("TODO_MIGRATION", $"ListAll failed, chatId resolution disabled: {ex.Message}");
            return map;
        }
        foreach (var entry in all)
            if (!string.IsNullOrEmpty(entry.Id) && !string.IsNullOrEmpty(entry.ProjectPath))
                map.TryAdd(entry.Id, entry.ProjectPath!);
        return map;
    }

    private static Dictionary<string, ChatTabEntry> BuildTabLookup(AppSettings settings)
    {
        // Tab ids match case-sensitively, unlike chat ids. Null tabs and blank ids are skipped,
        // and the first tab with a given id wins.
        var map = new Dictionary<string, ChatTabEntry>(StringComparer.Ordinal);
        var tabs = settings.OpenChatTabs;
        if (tabs is null) return map;
        foreach (var tab in tabs)
            if (tab is not null && !string.IsNullOrEmpty(tab.TabId))
                map.TryAdd(tab.TabId, tab);
        return map;
    }

    private static string? Resolve(TodoItem item, Dictionary<string, string> chatToProject, Dictionary<string, ChatTabEntry> tabToEntry)
    {
        // Resolution order is the item's own ChatId, then its tab's Path, then the tab's ChatId
        // through the chat map. Example: an item with no ChatId and TabId t1, whose tab has an
        // empty Path and ChatId c2 mapped to a project, gets c2's project path. If nothing
        // matches, null leaves the item unchanged.
        if (!string.IsNullOrEmpty(item.ChatId)
            && chatToProject.TryGetValue(item.ChatId, out var byChat)
            && !string.IsNullOrEmpty(byChat))
            return byChat;

        if (!string.IsNullOrEmpty(item.TabId) && tabToEntry.TryGetValue(item.TabId, out var entry))
        {
            if (!string.IsNullOrEmpty(entry.Path)) return entry.Path;
            if (!string.IsNullOrEmpty(entry.ChatId) && chatToProject.TryGetValue(entry.ChatId, out var byEntryChat) && !string.IsNullOrEmpty(byEntryChat))
                return byEntryChat;
        }
        return null;
    }

    private static bool SchemaVersionAtLeast2(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Only an integer schemaVersion on an object root counts. A missing property, a string
            // "2", a fraction, or JSON that fails to parse all return false, so such files go on
            // to full deserialization, where a parse failure is logged.
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("schemaVersion", out var sv)
                && sv.ValueKind == JsonValueKind.Number
                && sv.TryGetInt32(out var v))
            {
                return v >= 2;
            }
        }
        catch { }
        return false;
    }
}
