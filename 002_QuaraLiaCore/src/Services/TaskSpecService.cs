/*
 * Persists one task spec per chat as a JSON file named after the chat id, with a bounded in-memory
 * cache in front of it. Every mutating call takes the instance lock first and then a per-file
 * cross-process lock. It then reloads that chat's cache slot from disk so that writes made by
 * another process are seen. Edits are applied to a clone, normalized, size-checked and written
 * atomically before the clone replaces the cache entry. Readers always receive clones, so callers
 * can never alter cached instances. Finished tasks older than 30 days are pruned by
 * CleanupOldTasks.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using TaskStatus = QuaraLia.Core.Models.TaskStatus;

namespace QuaraLia.Core.Services;

public class TaskSpecService
{
    /// <summary>
    /// Default location under the application state root; EffectiveTasksDir substitutes
    /// TasksDirOverride when that is set.
    /// </summary>
    private static readonly string TasksDir =
        Path.Combine(AppPaths.StateRoot, "QuaraLia", "tasks");

    internal static Regex SafeChatId => Validation.ChatIdPattern;

    /// <summary>
    /// 512 * 1024 = 524288 bytes of UTF-8 JSON, checked on every save.
    /// </summary>
    private const int MaxJsonBytes = 512 * 1024;
    /// <summary>
    /// Soft bound enforced by EvictIfOverLimit; CompleteTask and AbandonTask store entries without
    /// calling it, so the count can briefly exceed this.
    /// </summary>
    private const int MaxCacheSize  = 200;

    /// <summary>
    /// Guards _cache and orders all in-process access; mutators take it before the per-file store
    /// lock.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by chat id. Holds the instances owned by this service, which are never handed out
    /// directly.
    /// </summary>
    private readonly Dictionary<string, TaskSpec> _cache = new();

    // Per-chat store locks live longer than any single critical section; store in map.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, CrossProcessStoreLock> _storeLocks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// When non-null, every file path, directory scan and directory creation uses this folder
    /// instead of TasksDir.
    /// </summary>
    internal string? TasksDirOverride;

    private string EffectiveTasksDir => TasksDirOverride ?? TasksDir;

    /// <summary>
    /// One lock object per file path, created on first use; the map compares paths
    /// case-insensitively, and this class never removes entries.
    /// </summary>
    private CrossProcessStoreLock GetStoreLock(string filePath) =>
        _storeLocks.GetOrAdd(filePath, p => new CrossProcessStoreLock(p, "TASK_SPEC"));

    /// <summary>
    /// True when a per-chat store lock is temporarily unavailable. Callers should
    /// surface the degraded state to operators.
    /// </summary>
    public bool Unsynchronized => _storeLocks.Values.Any(static l => l.Unsynchronized);

    // ── Public API ───────────────────────────────────────────────────────

    public TaskSpec? GetTask(string chatId)
    {
        // Null or empty ids yield null rather than throwing, unlike the mutators.
        if (string.IsNullOrEmpty(chatId)) return null;
        lock (_lock)
        {
            // Served from cache without the store lock or a reload, so it may lag behind another
            // process until the next mutation reloads the slot.
            var task = GetTaskLocked(chatId);
            return task != null ? CloneTask(task) : null;
        }
    }

    public TaskSpec CreateTask(string chatId, string title, string goal, Action<TaskSpec>? initializer = null)
    {
        if (string.IsNullOrEmpty(chatId)) throw new ArgumentException("chatId is required");
        if (string.IsNullOrEmpty(title)) throw new ArgumentException("title is required");

        TaskSpec task;
        lock (_lock)
        {
            // GetFilePath throws ArgumentException for an id that fails the chat id pattern, so
            // malformed ids are rejected before any lock is acquired.
            using var xproc = GetStoreLock(GetFilePath(chatId)).Acquire();
            // A false result means the file stayed unreadable after a retry; creating anyway could
            // overwrite a task that exists but could not be read.
            if (!TryReloadCacheSlotLocked(chatId))
                throw new InvalidOperationException(
                    "Task spec for this chat is temporarily unreadable; not created. Try again.");
            var existing = GetTaskLocked(chatId);
            // Only a Done or Abandoned task may be replaced; Draft and any other status block
            // creation.
            if (existing != null && existing.Status is not (TaskStatus.Done or TaskStatus.Abandoned))
                throw new InvalidOperationException(
                    $"Chat already has an active task '{existing.Title}' [{existing.Status}]. " +
                    $"Complete or abandon it first.");

            task = new TaskSpec
            {
                ChatId = chatId,
                Title = Truncate(title, 200),
                Goal = goal
            };
            // The initializer may set any field. ChatId and Status are reassigned afterwards and
            // Title is truncated again, so it cannot change the chat, the starting status or the
            // title limit.
            initializer?.Invoke(task);
            task.ChatId = chatId;
            task.Status = TaskStatus.Draft;
            task.Title = Truncate(task.Title, 200) ?? "";
            if (task.UseCases.Count > 100) throw new InvalidOperationException($"useCases exceeds max 100 items ({task.UseCases.Count} provided)");
            if (task.AcceptanceCriteria.Count > 100) throw new InvalidOperationException($"acceptanceCriteria exceeds max 100 items ({task.AcceptanceCriteria.Count} provided)");
            if (task.Checklist.Count > 100) throw new InvalidOperationException($"checklist exceeds max 100 items ({task.Checklist.Count} provided)");
            // Keeps ChecklistDone parallel to Checklist: with 3 checklist items, 5 flags are
            // trimmed to 3, and 1 flag is padded with two false entries.
            if (task.ChecklistDone.Count > task.Checklist.Count)
                task.ChecklistDone = task.ChecklistDone.Take(task.Checklist.Count).ToList();
            while (task.ChecklistDone.Count < task.Checklist.Count) task.ChecklistDone.Add(false);
            // Saving before updating the cache means a size-limit or write failure leaves the
            // cache and the disk both unchanged.
            SaveToDiskValidated(chatId, task);
            _cache[chatId] = task;
            EvictIfOverLimit();
        }
        return CloneTask(task);
    }

    /// <summary>
    /// Atomically reads the current task, applies <paramref name="mutator"/> to a clone,
    /// and persists the result — all under a single lock.
    /// </summary>
    public bool UpdateTask(string chatId, Action<TaskSpec> mutator)
    {
        if (string.IsNullOrEmpty(chatId)) throw new ArgumentException("chatId is required");

        lock (_lock)
        {
            // Same lock order as CreateTask: instance lock, then store lock, then reload from
            // disk.
            using var xproc = GetStoreLock(GetFilePath(chatId)).Acquire();
            if (!TryReloadCacheSlotLocked(chatId))
                throw new InvalidOperationException(
                    "Task spec for this chat is temporarily unreadable; try again.");
            var task = GetTaskLocked(chatId);
            if (task == null) throw new InvalidOperationException("No task found for this chat");
            if (task.Status is TaskStatus.Done or TaskStatus.Abandoned)
                throw new InvalidOperationException($"Cannot update a {task.Status} task");

            // The mutator works on a copy, so an exception from it or from the checks below leaves
            // the cached task untouched.
            var updated = CloneTask(task);
            mutator(updated);
            updated.UpdatedAt = DateTime.UtcNow;
            // The caps and checklist normalization repeat those in CreateTask, because the mutator
            // may have changed any list.
            updated.Title = Truncate(updated.Title, 200) ?? "";
            if (updated.UseCases.Count > 100) throw new InvalidOperationException($"useCases exceeds max 100 items ({updated.UseCases.Count} provided)");
            if (updated.AcceptanceCriteria.Count > 100) throw new InvalidOperationException($"acceptanceCriteria exceeds max 100 items ({updated.AcceptanceCriteria.Count} provided)");
            if (updated.Checklist.Count > 100) throw new InvalidOperationException($"checklist exceeds max 100 items ({updated.Checklist.Count} provided)");
            if (updated.ChecklistDone.Count > updated.Checklist.Count)
                updated.ChecklistDone = updated.ChecklistDone.Take(updated.Checklist.Count).ToList();
            while (updated.ChecklistDone.Count < updated.Checklist.Count) updated.ChecklistDone.Add(false);
            SaveToDiskValidated(chatId, updated);
            _cache[chatId] = updated;
            EvictIfOverLimit();
        }
        return true;
    }

    public bool CompleteTask(string chatId)
    {
        if (string.IsNullOrEmpty(chatId)) throw new ArgumentException("chatId is required");
        lock (_lock)
        {
            using var xproc = GetStoreLock(GetFilePath(chatId)).Acquire();
            if (!TryReloadCacheSlotLocked(chatId))
                throw new InvalidOperationException(
                    "Task spec for this chat is temporarily unreadable; try again.");
            var task = GetTaskLocked(chatId);
            if (task == null) throw new InvalidOperationException("No task found for this chat");
            // Returns false instead of throwing when the task is already finished; a missing task
            // still throws.
            if (task.Status is TaskStatus.Done or TaskStatus.Abandoned) return false;
            var updated = CloneTask(task);
            updated.Status = TaskStatus.Done;
            // Only completion stamps CompletedAt; AbandonTask leaves it as it was.
            updated.CompletedAt = DateTime.UtcNow;
            updated.UpdatedAt = DateTime.UtcNow;
            SaveToDiskValidated(chatId, updated);
            _cache[chatId] = updated;
        }
        return true;
    }

    public bool AbandonTask(string chatId)
    {
        if (string.IsNullOrEmpty(chatId)) throw new ArgumentException("chatId is required");
        lock (_lock)
        {
            using var xproc = GetStoreLock(GetFilePath(chatId)).Acquire();
            if (!TryReloadCacheSlotLocked(chatId))
                throw new InvalidOperationException(
                    "Task spec for this chat is temporarily unreadable; try again.");
            var task = GetTaskLocked(chatId);
            if (task == null) throw new InvalidOperationException("No task found for this chat");
            if (task.Status is TaskStatus.Done or TaskStatus.Abandoned) return false;
            var updated = CloneTask(task);
            updated.Status = TaskStatus.Abandoned;
            updated.UpdatedAt = DateTime.UtcNow;
            SaveToDiskValidated(chatId, updated);
            _cache[chatId] = updated;
        }
        return true;
    }

    public bool DeleteTask(string chatId)
    {
        if (string.IsNullOrEmpty(chatId)) return false;
        lock (_lock)
        {
            var filePath = GetFilePath(chatId);
            using var xproc = GetStoreLock(filePath).Acquire();
            // The cache entry is dropped before the delete is attempted, so a false return leaves
            // the file on disk and the slot empty; the next read reloads it.
            _cache.Remove(chatId);
            // A missing file counts as success, so deleting twice returns true both times.
            if (File.Exists(filePath))
            {
                try { File.Delete(filePath); }
                catch { return false; }
            }
        }
        return true;
    }

    /// <summary>Cleans up old completed/abandoned task files.</summary>
    public void CleanupOldTasks()
    {
        try
        {
            if (!Directory.Exists(EffectiveTasksDir)) return;
            // Finished tasks last updated more than 30 days ago are eligible.
            var cutoff = DateTime.UtcNow.AddDays(-30);

            lock (_lock)
            {
                // First pass drops stale finished entries from the cache so that the file pass
                // below treats those chats as uncached.
                var cacheKeysToRemove = _cache
                    .Where(kv => kv.Value.Status is TaskStatus.Done or TaskStatus.Abandoned && kv.Value.UpdatedAt < cutoff)
                    .Select(kv => kv.Key)
                    .ToList();
                foreach (var key in cacheKeysToRemove)
                    _cache.Remove(key);
            }

            foreach (var file in Directory.GetFiles(EffectiveTasksDir, "*.json"))
            {
                try
                {
                    // The chat id is taken from the file name, matching the "{chatId}.json" form
                    // written by GetFilePath.
                    var chatId = Path.GetFileNameWithoutExtension(file);
                    bool isOldCompletedInCache;
                    lock (_lock)
                    {
                        isOldCompletedInCache = _cache.TryGetValue(chatId, out var cached) &&
                            cached.Status is TaskStatus.Done or TaskStatus.Abandoned && cached.UpdatedAt < cutoff;
                    }
                    if (!isOldCompletedInCache)
                    {
                        // Any chat still cached is skipped entirely, whatever its status.
                        lock (_lock) { if (_cache.ContainsKey(chatId)) continue; }
                        var task = JsonSerializer.Deserialize<TaskSpec>(File.ReadAllText(file), JsonDefaults.ReadOptions);
                        isOldCompletedInCache = task != null &&
                            task.Status is TaskStatus.Done or TaskStatus.Abandoned && task.UpdatedAt < cutoff;
                    }
                    if (isOldCompletedInCache)
                    {
                        // Re-checked because another thread may have loaded the chat since the
                        // first check.
                        lock (_lock) { if (_cache.ContainsKey(chatId)) continue; }
                        using var cleanupXproc = GetStoreLock(file).Acquire();
                        // Deletion also requires the file's own write time to be older than the
                        // cutoff, so a file rewritten recently survives even if its UpdatedAt
                        // field is old.
                        if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file);
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    // ── Helpers ──────────────────────────────────────────────────────────

    /// <summary>Caller must hold <see cref="_lock"/>.</summary>
    private TaskSpec? GetTaskLocked(string chatId)
    {
        // Returns the cached instance itself, so callers must clone it before exposing or editing
        // it.
        if (_cache.TryGetValue(chatId, out var cached))
            return cached;

        var task = LoadFromDisk(chatId);
        if (task != null)
        {
            _cache[chatId] = task;
            // The newly loaded entry can itself be evicted if everything else in the cache is
            // newer.
            EvictIfOverLimit();
        }
        return task;
    }

    /// <summary>
    /// Invalidates / refreshes the in-memory slot for <paramref name="chatId"/>
    /// using the file on disk. Caller must already hold both the instance
    /// <c>_lock</c> and the per-chat cross-process store lock.
    /// </summary>
    private bool TryReloadCacheSlotLocked(string chatId)
    {
        // Ids that fail the pattern never map to a file, so the slot is just cleared.
        if (!SafeChatId.IsMatch(chatId))
        {
            _cache.Remove(chatId);
            return true;
        }

        var filePath = GetFilePath(chatId);
        const int maxAttempts = 2;
        // Two attempts in total: an IO or access error on attempt 0 sleeps 100 ms and retries, and
        // a second failure logs and returns false.
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    _cache.Remove(chatId);
                    return true;
                }

                var json = File.ReadAllText(filePath);
                var task = JsonSerializer.Deserialize<TaskSpec>(json, JsonDefaults.ReadOptions);
                // A file that deserializes to null clears the slot, as a missing file does.
                if (task != null) _cache[chatId] = task;
                else _cache.Remove(chatId);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt == 0) { Thread.Sleep(100); continue; }
                CoreDiagnostics.Log("TASK_SPEC", $"Reload unavailable for '{chatId}' (transient): {ex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                // Parse errors are not retried. The slot is cleared and true is returned, so
                // GetTaskLocked falls back to LoadFromDisk, which also returns null; the chat then
                // behaves as if it had no task.
                CoreDiagnostics.Log("TASK_SPEC", $"Reload parse failed for '{chatId}': {ex.Message}");
                _cache.Remove(chatId);
                return true;
            }
        }
        return true;
    }

    private void EvictIfOverLimit()
    {
        if (_cache.Count <= MaxCacheSize) return;
        // Two passes. With 203 entries, 2 of them finished, the first pass removes both finished
        // entries in order of oldest UpdatedAt. The count is then 201, so the second pass removes
        // the single oldest remaining entry of any status.
        var evictCount = _cache.Count - MaxCacheSize;
        var toEvict = _cache
            .Where(kv => kv.Value.Status is TaskStatus.Done or TaskStatus.Abandoned)
            .OrderBy(kv => kv.Value.UpdatedAt)
            .Select(kv => kv.Key)
            .Take(evictCount)
            .ToList();
        foreach (var key in toEvict)
            _cache.Remove(key);

        if (_cache.Count <= MaxCacheSize) return;
        evictCount = _cache.Count - MaxCacheSize;
        toEvict = _cache
            .OrderBy(kv => kv.Value.UpdatedAt)
            .Select(kv => kv.Key)
            .Take(evictCount)
            .ToList();
        foreach (var key in toEvict)
            _cache.Remove(key);
    }

    /// <summary>
    /// Returns null for an unmatched id, a missing file or any read or parse error, so corrupt
    /// files look like absent tasks.
    /// </summary>
    private TaskSpec? LoadFromDisk(string chatId)
    {
        if (!SafeChatId.IsMatch(chatId)) return null;
        var path = GetFilePath(chatId);
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<TaskSpec>(File.ReadAllText(path), JsonDefaults.ReadOptions); }
        catch { return null; }
    }

    /// <summary>Writes task to disk. Caller must hold <see cref="_lock"/>.</summary>
    private void SaveToDiskValidated(string chatId, TaskSpec task)
    {
        // Creates the tasks folder on first save; CreateDirectory does nothing if it already
        // exists.
        Directory.CreateDirectory(EffectiveTasksDir);
        var json = JsonSerializer.Serialize(task, JsonDefaults.Options);
        var byteCount = Encoding.UTF8.GetByteCount(json);
        // Measured in UTF-8 bytes rather than characters, so multi-byte text reaches the limit
        // sooner.
        if (byteCount > MaxJsonBytes)
            throw new InvalidOperationException(
                $"Task spec exceeds {MaxJsonBytes / 1024}KB limit ({byteCount} bytes). Trim content before updating.");
        // The path is recomputed here, so the chat id pattern is checked again at write time.
        FileHelper.AtomicWrite(GetFilePath(chatId), json);
    }

    private static TaskSpec CloneTask(TaskSpec source)
    {
        // The four lists are copied with ToList, so adding to or removing from them cannot touch
        // the source; all other members are assigned directly.
        return new TaskSpec
        {
            Id = source.Id,
            ChatId = source.ChatId,
            Title = source.Title,
            Status = source.Status,
            Goal = source.Goal,
            UseCases = source.UseCases.ToList(),
            Contracts = source.Contracts,
            Specifications = source.Specifications,
            Prototype = source.Prototype,
            Proposal = source.Proposal,
            Plan = source.Plan,
            AcceptanceCriteria = source.AcceptanceCriteria.ToList(),
            Checklist = source.Checklist.ToList(),
            ChecklistDone = source.ChecklistDone.ToList(),
            Notes = source.Notes,
            CreatedAt = source.CreatedAt,
            UpdatedAt = source.UpdatedAt,
            CompletedAt = source.CompletedAt
        };
    }

    private string GetFilePath(string chatId)
    {
        // The id becomes a file name under the tasks folder, so anything that fails the shared
        // chat id pattern is refused here.
        if (!SafeChatId.IsMatch(chatId))
            throw new ArgumentException($"Invalid chatId format: '{chatId}'");
        return Path.Combine(EffectiveTasksDir, $"{chatId}.json");
    }

    /// <summary>Truncates <paramref name="value"/> to a maximum of <paramref name="maxLength"/> characters.</summary>
    private static string? Truncate(string? value, int maxLength)
    {
        if (value is null) return null;
        // Cuts by UTF-16 code units; with maxLength 200, a 250-character title keeps its first
        // 200.
        return value.Length > maxLength ? value[..maxLength] : value;
    }
}
