using System.IO;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Services;

/// <summary>
/// Pluggable storage for Secretary conversations. This surface lets
/// <see cref="SecretaryConversationManager"/> snapshot the Secretary's
/// conversation — and reload it on next open — without depending on the
/// concrete file layout or JSON format <see cref="SecretaryConversationStore"/>
/// happens to use.
/// </summary>
public interface ISecretaryConversationStore
{
    /// <summary>
    /// Returns the previously saved transcript for <paramref name="chatId"/>,
    /// or an empty list if none exists (or <paramref name="chatId"/> is
    /// invalid).
    /// </summary>
    IReadOnlyList<SecretaryTurn> Load(string chatId);

    /// <summary>
    /// Writes <paramref name="turns"/> — a snapshot of
    /// <see cref="SecretarySession.SnapshotTranscript"/> — durably for
    /// <paramref name="chatId"/>. Invalid ids are a no-op.
    /// </summary>
    void Save(string chatId, IReadOnlyList<SecretaryTurn> turns);
}

/// <summary>
/// Durable per-chat Secretary conversation store — one flat JSON array of
/// <see cref="SecretaryTurn"/> per chat, under
/// <c>{AppPaths.StateRoot}/QuaraLia/secretary-conversations/{chatId}.json</c>.
/// </summary>
public sealed class SecretaryConversationStore : ISecretaryConversationStore
{
    private readonly string _dir;
    private readonly object _fileLock = new();

    public SecretaryConversationStore(string? rootDir = null)
    {
        _dir = rootDir ?? Path.Combine(AppPaths.StateRoot, "QuaraLia", "secretary-conversations");
        // A failure here throws from the constructor, whereas failures during Save are swallowed.
        Directory.CreateDirectory(_dir);
    }

    public IReadOnlyList<SecretaryTurn> Load(string chatId)
    {
        if (!IsValidId(chatId))
            return [];

        var (state, turns) = ReadExisting(Path.Combine(_dir, $"{chatId}.json"));
        // Absent and unreadable files both load as an empty list; only Save treats them
        // differently.
        return state != ExistingState.Present ? new List<SecretaryTurn>() : turns!;
    }

    public void Save(string chatId, IReadOnlyList<SecretaryTurn> turns)
    {
        if (!IsValidId(chatId))
            return;

        var path = Path.Combine(_dir, $"{chatId}.json");
        try
        {
            // Read, compare and write under one lock, so two saves through this instance cannot
            // both pass the checks against the same old file.
            lock (_fileLock)
            {
                var (state, existing) = ReadExisting(path);
                // An unparseable file is left untouched. Every later save for this chat is refused
                // in the same way until that file parses again or is removed.
                if (state == ExistingState.Unreadable)
                {
                    DiagnosticLogger.Log("SECRETARY_STORE",
                        $"Refused to overwrite unreadable transcript for {chatId} — durable copy kept");
                    return;
                }
                // Shrink guard: an incoming list shorter than the one on disk is dropped. For
                // example, with 12 turns saved and 10 incoming, the 12 are kept. Equal or longer
                // lists overwrite.
                if (state == ExistingState.Present && turns.Count < existing!.Count)
                {
                    DiagnosticLogger.Log("SECRETARY_STORE",
                        $"Refused to shrink transcript for {chatId} ({existing.Count} on disk, {turns.Count} incoming) — durable copy kept");
                    return;
                }

                var json = JsonSerializer.Serialize(turns, JsonDefaults.Options);
                FileHelper.AtomicWrite(path, json);
            }
        }
        catch
        {
            // Persistence failures must not block the session/caller.
        }
    }

    private enum ExistingState { Absent, Present, Unreadable }

    /// <summary>
    /// Classifies what's on disk at <paramref name="path"/> rather than
    /// conflating "nothing there yet" with "there's a file but it won't
    /// parse" — <see cref="Save"/> must tell those apart, since the former
    /// is a legitimate fresh-start write and the latter would silently
    /// destroy the only copy of a real transcript if it proceeded.
    /// </summary>
    private static (ExistingState state, List<SecretaryTurn>? turns) ReadExisting(string path)
    {
        if (!File.Exists(path))
            return (ExistingState.Absent, null);
        try
        {
            var json = File.ReadAllText(path);
            return (ExistingState.Present,
                JsonSerializer.Deserialize<List<SecretaryTurn>>(json, JsonDefaults.Options) ?? new List<SecretaryTurn>());
        }
        catch
        {
            return (ExistingState.Unreadable, null);
        }
    }

    private static bool IsValidId(string? id)
    {
        // Only letters, digits, '-' and '_', under 256 characters. An id cannot contain a path
        // separator or '.', so the file always lands directly in _dir.
        if (string.IsNullOrEmpty(id) || id.Length >= 256)
            return false;
        return id.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');
    }
}
