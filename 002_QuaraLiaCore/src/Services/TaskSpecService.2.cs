/*
 * Keeps one task spec per chat id, stored as a JSON file under the user's application-data folder
 * and held in an in-memory cache of at most about 200 entries. Each public method works under a
 * single lock and reads through GetTaskLocked, which checks the cache first and then the disk.
 * Callers receive clones, so they cannot change cached objects outside the lock. Each write builds
 * a new TaskSpec, checks item counts, aligns the checklist flags, and serializes and size-checks
 * the result in SaveToDiskValidated before it replaces the cache entry. Done and Abandoned are
 * terminal: they block updates, let CreateTask replace the task, and make it eligible for cleanup
 * after 30 days.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using TaskStatus = QuaraLia.Core.Models.TaskStatus;

namespace QuaraLia.Core.Services;

public class TaskSpecService
{
    /// <summary>
    /// Measured in UTF-8 bytes of the serialized JSON (524,288 bytes) and checked only in
    /// SaveToDiskValidated.
    /// </summary>
    private const int MaxJsonBytes = 512 * 1024; // 512 KB
    /// <summary>
    /// An entry evicted past this count stays on disk and is reloaded on its next access by
    /// GetTaskLocked.
    /// </summary>
    private const int MaxCacheSize = 200;

    /// <summary>
    /// GetFilePath tests every chat id against this pattern before it builds a path.
    /// </summary>
    internal static Regex SafeChatId => Infrastructure.Validation.ChatIdPattern;

    /// <summary>
    /// Static, so all instances share this folder, but each instance has its own cache and lock.
    /// </summary>
    private static readonly string TasksDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaraLia", "tasks");

    private readonly object _lock = new();
    private readonly Dictionary<string, TaskSpec> _cache = new();

    public TaskSpec? GetTask(string chatId)
    {
        // Null or empty ids return null here instead of throwing. An id that fails the format
        // check still throws, from GetFilePath, when it is not cached.
        if (string.IsNullOrEmpty(chatId)) return null;
        lock (_lock)
        {
            var task = GetTaskLocked(chatId);
            // Lists are copied by CloneTask, so a caller can edit them without touching the cached
            // task.
            return task != null ? CloneTask(task) : null;
        }
    }

    public TaskSpec CreateTask(string chatId, string title, string goal, Action<TaskSpec>? initializer = null)
    {
        if (string.IsNullOrEmpty(chatId)) throw new ArgumentException("chatId is required");
        if (string.IsNullOrEmpty(title)) throw new ArgumentException("title is required");

        TaskSpec result;
        lock (_lock)
        {
            var existing = GetTaskLocked(chatId);
            // Only a non-terminal task blocks creation. A Done or Abandoned task is overwritten,
            // because the new one is saved to the same file.
            if (existing != null && existing.Status is not (TaskStatus.Done or TaskStatus.Abandoned))
                throw new InvalidOperationException(
                    $"Chat already has an active task '{existing.Title}' [{existing.Status}]. " +
                    "Complete or abandon it first.");

            var task = new TaskSpec
            {
                ChatId = chatId,
                Title = Truncate(title, 200),
                Goal = goal,
            };

            // The initializer may set any field. The lines below then restore the chat id, status
            // and title length that the service depends on.
            initializer?.Invoke(task);

            // Enforce invariants after initializer — prevent ID/state forgery
            task.ChatId = chatId;          // Path traversal prevention: filename derived from caller-owned chatId
            task.Status = TaskStatus.Draft;
            // Truncate passes null through, so `?? ""` keeps Title non-null. A 250-character title
            // is cut to its first 200 characters.
            task.Title = Truncate(task.Title, 200) ?? "";

            // Nothing has been saved or cached yet, so these throws leave the disk and the cache
            // as they were.
            if (task.UseCases.Count > 100)
                throw new InvalidOperationException($"useCases exceeds max 100 items ({task.UseCases.Count} provided)");
            if (task.AcceptanceCriteria.Count > 100)
                throw new InvalidOperationException($"acceptanceCriteria exceeds max 100 items ({task.AcceptanceCriteria.Count} provided)");
            if (task.Checklist.Count > 100)
                throw new InvalidOperationException($"checklist exceeds max 100 items ({task.Checklist.Count} provided)");

            // Align ChecklistDone with Checklist — array contract: parallel to checklist items
            if (task.ChecklistDone.Count > task.Checklist.Count)
                task.ChecklistDone = task.ChecklistDone.Take(task.Checklist.Count).ToList();
            while (task.ChecklistDone.Count < task.Checklist.Count)
                task.ChecklistDone.Add(false);

            // Saving comes before caching, so a size or IO failure leaves the cache holding the
            // previous task, if there was one.
            SaveToDiskValidated(chatId, task);
            _cache[chatId] = task;
            EvictIfOverLimit();
            result = task;
        }

        // The caller gets a copy, and the cached instance stays private to the service.
        return CloneTask(result);
    }

    /// <summary>
    /// Atomic mutation: applies mutator to a CLONE of the stored task, then validates
    /// and replaces the stored copy ONLY if all validation succeeds.
    /// Ensures partial mutations do not persist on validation failure.
    /// </summary>
    public bool UpdateTask(string chatId, Action<TaskSpec> mutator)
    {
        // Throws when no task exists or the task is terminal. In every other case it returns true,
        // or lets the exception from the mutator, validation or save propagate.
        if (string.IsNullOrEmpty(chatId)) throw new ArgumentException("chatId is required");

        lock (_lock)
        {
            var existing = GetTaskLocked(chatId);
            if (existing == null) throw new InvalidOperationException("No task found for this chat");
            if (existing.Status is TaskStatus.Done or TaskStatus.Abandoned)
                throw new InvalidOperationException($"Cannot update a {existing.Status} task");

            // Clone first — mutate the clone, not the stored object
            var candidate = CloneTask(existing);
            // The mutator runs inside the lock. Any exception it throws escapes before the save,
            // so the cache and file stay as they were.
            mutator(candidate);

            // This is set after the mutator runs, so a mutator cannot choose its own UpdatedAt.
            candidate.UpdatedAt = DateTime.UtcNow;
            candidate.Title = Truncate(candidate.Title, 200) ?? "";

            // Validate array counts on the CLONE
            if (candidate.UseCases.Count > 100)
                throw new InvalidOperationException($"useCases exceeds max 100 items ({candidate.UseCases.Count} provided)");
            if (candidate.AcceptanceCriteria.Count > 100)
                throw new InvalidOperationException($"acceptanceCriteria exceeds max 100 items ({candidate.AcceptanceCriteria.Count} provided)");
            if (candidate.Checklist.Count > 100)
                throw new InvalidOperationException($"checklist exceeds max 100 items ({candidate.Checklist.Count} provided)");

            // If validation passes, replace the stored copy (reconcile ChecklistDone on clone first)
            if (candidate.ChecklistDone.Count > candidate.Checklist.Count)
                candidate.ChecklistDone = candidate.ChecklistDone.Take(candidate.Checklist.Count).ToList();
            while (candidate.ChecklistDone.Count < candidate.Checklist.Count)
                candidate.ChecklistDone.Add(false);

            // Serialize + size check BEFORE replacing stored object
            SaveToDiskValidated(chatId, candidate);
            // The file and the cache key both use the chatId argument, not candidate.ChatId.
            _cache[chatId] = candidate;         // Only replace stored copy after full validation
            EvictIfOverLimit();
        }

        return true;
    }

    /// <summary>
    /// Throws if no task exists. Returns false, changing nothing, if the task is already Done or
    /// Abandoned.
    /// </summary>
    public bool CompleteTask(string chatId)
    {
        if (string.IsNullOrEmpty(chatId)) throw new ArgumentException("chatId is required");
        TaskSpec task;

        lock (_lock)
        {
            var existing = GetTaskLocked(chatId);
            if (existing == null) throw new InvalidOperationException("No task found for this chat");
            task = existing;

            if (task.Status is TaskStatus.Done or TaskStatus.Abandoned)
                return false;

            // Changes go to a copy, so if the save throws, the cached task keeps its old status.
            task = CloneTask(task);
            task.Status = TaskStatus.Done;
            // Only completion sets CompletedAt. AbandonTask leaves it unchanged.
            task.CompletedAt = DateTime.UtcNow;
            task.UpdatedAt = DateTime.UtcNow;
            SaveToDiskValidated(chatId, task);
            _cache[chatId] = task;
        }

        return true;
    }

    public bool AbandonTask(string chatId)
    {
        if (string.IsNullOrEmpty(chatId)) throw new ArgumentException("chatId is required");
        TaskSpec task;

        lock (_lock)
        {
            var existing = GetTaskLocked(chatId);
            if (existing == null) throw new InvalidOperationException("No task found for this chat");
            task = existing;

            if (task.Status is TaskStatus.Done or TaskStatus.Abandoned)
                return false;

            task = CloneTask(task);
            task.Status = TaskStatus.Abandoned;
            task.UpdatedAt = DateTime.UtcNow;
            SaveToDiskValidated(chatId, task);
            _cache[chatId] = task;
        }

        return true;
    }

    public bool DeleteTask(string chatId)
    {
        // Returns true even when no file existed. The cache entry is removed before the delete, so
        // a failed delete returns false with the task already out of the cache. A badly formatted
        // id throws from GetFilePath.
        if (string.IsNullOrEmpty(chatId)) return false;
        lock (_lock)
        {
            _cache.Remove(chatId);
            var path = GetFilePath(chatId);
            if (File.Exists(path))
            {
                try { File.Delete(path); }
                catch { return false; }
            }
        }
        return true;
    }

    /// <summary>
    /// Remove task files in terminal status (Done/Abandoned) whose updatedAt and last write time
    /// are older than the retention period. Other tasks are never cleaned regardless of age.
    /// Also evicts cached terminal tasks that are stale per the same age criteria.
    /// </summary>
    public void CleanupOldTasks()
    {
        try
        {
            if (!Directory.Exists(TasksDir)) return;
            // The retention period is 30 days before the current UTC time.
            var cutoff = DateTime.UtcNow.AddDays(-30);

            // Evict cached terminal tasks older than cutoff (same criteria as disk cleanup)
            lock (_lock)
            {
                var staleChatIds = _cache
                    .Where(kv => kv.Value.Status is TaskStatus.Done or TaskStatus.Abandoned
                        && kv.Value.UpdatedAt < cutoff)
                    .Select(kv => kv.Key)
                    .ToList();
                foreach (var key in staleChatIds)
                    _cache.Remove(key);
            }

            // Each file has its own try block, so an unreadable or unparsable file is kept and the
            // loop moves on. The lock is taken only for short cache checks and is not held during
            // file IO.
            foreach (var file in Directory.GetFiles(TasksDir, "*.json"))
            {
                try
                {
                    var chatId = Path.GetFileNameWithoutExtension(file);

                    // Determine expiry — prefer cache (lock for dictionary access)
                    bool isExpired;
                    lock (_lock)
                    {
                        isExpired = _cache.TryGetValue(chatId, out var cachedTask)
                            && cachedTask.Status is TaskStatus.Done or TaskStatus.Abandoned
                            && cachedTask.UpdatedAt < cutoff;
                    }

                    // A task whose chat id is in the cache is never deleted here. Only uncached
                    // files are read and judged by their JSON content.
                    if (!isExpired)
                    {
                        // Protect if actively cached
                        lock (_lock)
                        {
                            if (_cache.ContainsKey(chatId)) continue;
                        }

                        // The file name without its extension is taken as the chat id, matching
                        // the names GetFilePath produces.
                        var task = JsonSerializer.Deserialize<TaskSpec>(File.ReadAllText(file), Infrastructure.JsonDefaults.ReadOptions);
                        isExpired = task != null
                            && task.Status is TaskStatus.Done or TaskStatus.Abandoned
                            && task.UpdatedAt < cutoff;
                    }

                    if (isExpired)
                    {
                        // Protect if actively cached (may be re-saved)
                        lock (_lock)
                        {
                            if (_cache.ContainsKey(chatId)) continue;
                        }

                        // Both dates must be past the cutoff. A task whose UpdatedAt is 40 days
                        // old but whose file was written 10 days ago is kept.
                        if (File.GetLastWriteTimeUtc(file) < cutoff)
                            File.Delete(file);
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// The caller must hold _lock. Returns the cached object itself, not a clone. An unreadable
    /// file gives null, so it looks like no task, and CreateTask will overwrite it.
    /// </summary>
    private TaskSpec? GetTaskLocked(string chatId)
    {
        if (_cache.TryGetValue(chatId, out var cached)) return cached;

        var disk = LoadFromDisk(chatId);
        if (disk != null)
        {
            _cache[chatId] = disk;
            EvictIfOverLimit();
        }
        return disk;
    }

    private void EvictIfOverLimit()
    {
        // With 203 entries of which 1 is terminal, that one is removed first, then the 2 entries
        // with the oldest UpdatedAt are removed, even if they are active.
        if (_cache.Count <= MaxCacheSize) return;
        // 1. Evict terminal (Done/Abandoned) tasks first — oldest first
        var toEvict = _cache
            .Where(kv => kv.Value.Status is TaskStatus.Done or TaskStatus.Abandoned)
            .OrderBy(kv => kv.Value.UpdatedAt)
            .Select(kv => kv.Key)
            .Take(_cache.Count - MaxCacheSize)
            .ToList();
        foreach (var key in toEvict)
            _cache.Remove(key);

        // 2. If still over limit, evict oldest by updatedAt
        if (_cache.Count <= MaxCacheSize) return;
        var activeEvict = _cache
            .OrderBy(kv => kv.Value.UpdatedAt)
            .Select(kv => kv.Key)
            .Take(_cache.Count - MaxCacheSize)
            .ToList();
        foreach (var key in activeEvict)
            _cache.Remove(key);
    }

    /// <summary>
    /// An invalid chat id throws from GetFilePath before the try. Read and parse errors return
    /// null.
    /// </summary>
    private TaskSpec? LoadFromDisk(string chatId)
    {
        var path = GetFilePath(chatId);
        if (!File.Exists(path)) return null;
        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<TaskSpec>(json, Infrastructure.JsonDefaults.ReadOptions);
        }
        catch { return null; }
    }

    /// <summary>
    /// Serialize first, reject >512KB BEFORE writing to disk — preserves invariant:
    /// a file exceeding the cap is never created on disk.
    /// </summary>
    private void SaveToDiskValidated(string chatId, TaskSpec task)
    {
        Directory.CreateDirectory(TasksDir);
        // Writes use JsonDefaults.Options, while reads use JsonDefaults.ReadOptions.
        var json = JsonSerializer.Serialize(task, JsonDefaults.Options);
        var byteLength = System.Text.Encoding.UTF8.GetByteCount(json);

        // A 600,000-byte result exceeds 524,288 and throws with the message "512KB limit". No file
        // is written, and callers update the cache only after this returns.
        if (byteLength > MaxJsonBytes)
            throw new InvalidOperationException(
                $"Task spec exceeds {MaxJsonBytes / 1024}KB limit ({byteLength} bytes). " +
                "Trim content before updating.");

        FileHelper.AtomicWrite(GetFilePath(chatId), json);
    }

    /// <summary>
    /// The four lists get new list instances. Every other listed property is assigned as-is, and
    /// only the properties listed here carry over.
    /// </summary>
    private static TaskSpec CloneTask(TaskSpec source)
    {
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
            CompletedAt = source.CompletedAt,
        };
    }

    private static string GetFilePath(string chatId)
    {
        // The id is checked before it is combined into a path, so the file is always chatId plus
        // ".json" directly inside TasksDir.
        if (!SafeChatId.IsMatch(chatId))
            throw new ArgumentException("Invalid chatId format: '" + chatId + "'");
        return Path.Combine(TasksDir, chatId + ".json");
    }

    private static string? Truncate(string? value, int maxLength)
    {
        if (value == null) return null;
        // Length and Substring count UTF-16 code units, not characters as displayed.
        return value.Length > maxLength ? value.Substring(0, maxLength) : value;
    }
}
