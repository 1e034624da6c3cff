using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services
{
    /// <summary>
    /// Multi-bot "general" chat.
    ///
    /// A project's general chat is keyed by its id <c>gen-{hash(normalized project path)}</c>,
    /// so any caller that only knows a project path resolves to the SAME conversation.
    /// The "Global" sentinel keeps the id <c>gen-global</c> and no project binding.
    ///
    /// Nothing here renders or launches a chat.
    /// </summary>
    public class GeneralChatService
    {
        /// <summary>
        /// This id also starts with "gen-", so IsGeneralChatId is true for it.
        /// </summary>
        public const string GlobalId = "gen-global";

        private readonly ChatHistoryService _history;

        /// <summary>
        /// One gate per chat id. The history store has no in-memory cache of its
        /// own, so two concurrent writers would each Load → mutate → Save and the
        /// last writer could drop the other's record. Creation of a general chat's
        /// record is serialised through its gate.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _locks = new();

        /// <summary>Ids whose on-disk record is known to exist (fast path).</summary>
        private readonly HashSet<string> _ensured = new(StringComparer.Ordinal);
        /// <summary>
        /// _ensured is a plain HashSet shared across threads, so every read and write of it goes
        /// through this lock.
        /// </summary>
        private readonly object _ensuredLock = new();

        public GeneralChatService(ChatHistoryService history)
        {
            _history = history;
        }

        // ── Id derivation ──

        /// <summary>
        /// Derives the general-chat id for a project path. A null/blank path (the
        /// Global sentinel) maps to <see cref="GlobalId"/>. Normalisation makes the
        /// same project reached by a bot (relative-ish, different case/separators)
        /// and by the UI (absolute, whatever's in the tree) resolve to the SAME id —
        /// otherwise the left-panel "General — X" section and a bot would point at
        /// two different conversations for one project.
        /// </summary>
        public static string GeneralChatId(string? projectPath)
        {
            // Null, empty and whitespace-only paths all map to Global.
            if (string.IsNullOrWhiteSpace(projectPath))
                return GlobalId;
            var norm = NormalizePath(projectPath);
            // The hex string is 64 lower-case chars and only the first 24 are kept, giving a
            // 28-char id. Changing the normalisation or the length changes every id, and existing
            // records would no longer be found.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(norm))).ToLowerInvariant();
            return "gen-" + hash[..24];
        }

        /// <summary>
        /// The general-chat id for <paramref name="projectPath"/> without creating
        /// anything. A null/blank path maps to <see cref="GlobalId"/>.
        /// </summary>
        public string TryGetId(string? projectPath)
            => GeneralChatId(projectPath);

        /// <summary>True when <paramref name="id"/> is a general-chat id (one of ours).</summary>
        public bool IsGeneralId(string? id)
            => IsGeneralChatId(id);

        /// <summary>Static twin of <see cref="IsGeneralId"/> — "gen-" prefix.</summary>
        public static bool IsGeneralChatId(string? id)
            => !string.IsNullOrEmpty(id) && id.StartsWith("gen-", StringComparison.Ordinal);

        // ── Section / lifecycle ──

        /// <summary>
        /// Metadata the UI needs to render the general-chat section in the left panel
        /// and nothing else: its current label and the unread count. The
        /// general chat is NOT a project tab — the section is independent of tabs.
        /// </summary>
        public GeneralChatSection DescribeSection(string? projectPath)
        {
            var id = GeneralChatId(projectPath);
            var entry = _history.Load(id);
            // A non-empty stored title wins. Otherwise the default label is computed here but not
            // saved.
            var title = string.IsNullOrEmpty(entry?.Title) ? "General — " + LeafName(projectPath) : entry!.Title!;
            var unread = entry?.UnreadSystemCount ?? 0;
            // ProjectPath is returned as given, not normalised, and blank becomes null, matching
            // what ResolveOrCreateId stores.
            return new GeneralChatSection(id, title, string.IsNullOrWhiteSpace(projectPath) ? null : projectPath, unread);
        }

        /// <summary>
        /// Ensures the general-chat record exists — IDEMPOTENT, never clobbers an
        /// existing record. A missing record is created with the default
        /// "General — X" title, bound to the project path (none for Global).
        /// </summary>
        public string ResolveOrCreateId(string? projectPath)
        {
            var id = GeneralChatId(projectPath);

            // This fast path avoids taking the per-id gate once the record is known to exist.
            lock (_ensuredLock)
            {
                if (_ensured.Contains(id))
                    return id;
            }

            // Under a race GetOrAdd may build an extra object, but all callers receive the same
            // stored gate.
            var gate = _locks.GetOrAdd(id, _ => new object());
            lock (gate)
            {
                // Check again after acquiring the gate, because another caller may have created
                // the record while this one waited.
                lock (_ensuredLock)
                {
                    if (_ensured.Contains(id))
                        return id;
                }

                // Existence check inside the same gate as the save, so two callers
                // never both create the record.
                var existing = _history.Load(id);
                // An existing record is left untouched, including its title and project path.
                if (existing == null)
                {
                    var entry = new ChatHistoryEntry
                    {
                        Id = id,
                        ProjectPath = string.IsNullOrWhiteSpace(projectPath) ? null : projectPath,
                        Title = "General — " + LeafName(projectPath),
                        IsGeneral = true
                    };
                    _history.Save(entry);
                }

                // The id is marked only after Save returns. If Save throws, the id stays unmarked
                // and the next call retries.
                lock (_ensuredLock)
                    _ensured.Add(id);
            }
            return id;
        }

        /// <summary>Makes the path absolute, unifies separators to '\' and lower-cases it.</summary>
        private static string NormalizePath(string path)
        {
            // Trimming first keeps surrounding spaces from producing a different hash. If
            // GetFullPath throws, the fallback hashes the path as given, which may not match its
            // absolute form.
            var trimmed = path.Trim();
            try
            {
                return QuaraLia.Core.Infrastructure.PathHelper
                    .NormalizePath(Path.GetFullPath(trimmed).Replace('/', '\\'))
                    .ToLowerInvariant();
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
            {
                return QuaraLia.Core.Infrastructure.PathHelper
                    .NormalizePath(trimmed.Replace('/', '\\'))
                    .ToLowerInvariant();
            }
        }

        private static string LeafName(string? projectPath)
        {
            if (string.IsNullOrWhiteSpace(projectPath)) return "Global";
            // Trailing separators are removed so that "C:\proj\" yields "proj". When GetFileName
            // returns empty, the trimmed path itself is used.
            var trimmed = projectPath.Trim().TrimEnd('\\', '/');
            var leaf = Path.GetFileName(trimmed);
            return string.IsNullOrEmpty(leaf) ? trimmed : leaf;
        }

        public readonly record struct GeneralChatSection(string ChatId, string Title, string? ProjectPath, int UnreadCount);
    }
}
