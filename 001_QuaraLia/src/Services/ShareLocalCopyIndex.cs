/*
 * Stores a map from grant id to local chat id as a JSON file. Every call re-reads the file from
 * disk under one static lock, so there is no in-memory cache to go stale. A missing, unreadable or
 * null-content file loads as an empty map.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Services;

/// <summary>
/// Maps a share grant id to the id of the local chat that holds its copy, kept as a
/// small JSON map under the state root. Best-effort: read and write failures are
/// swallowed.
/// </summary>
public static class ShareLocalCopyIndex
{
    /// <summary>
    /// The path is rebuilt from the state root on each access rather than cached.
    /// </summary>
    static string FilePath => Path.Combine(AppPaths.StateRoot, "QuaraLia", "share-local-copies.json");

    static readonly object _lock = new();

    public static string? Resolve(int grantId)
    {
        lock (_lock)
        {
            // A stored blank or whitespace value is treated the same as a missing key.
            return Load().TryGetValue(Key(grantId), out var shape) && !string.IsNullOrWhiteSpace(shape)
                ? shape
                : null;
        }
    }

    public static void Record(int grantId, string localChatId)
    {
        // Blank chat ids are never stored, so Resolve cannot receive one from this method.
        if (string.IsNullOrWhiteSpace(localChatId)) return;
        lock (_lock)
        {
            try
            {
                var map = Load();
                // The file is not rewritten when the stored id already matches by ordinal
                // comparison.
                if (map.TryGetValue(Key(grantId), out var existing)
                    && string.Equals(existing, localChatId, StringComparison.Ordinal)) return;
                map[Key(grantId)] = localChatId;
                var file = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                FileHelper.AtomicWrite(file, JsonSerializer.Serialize(map, JsonDefaults.Options));
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("SHARE", $"Could not record the local share copy index: {ex.GetType().Name}");
            }
        }
    }

    /// <summary>
    /// The invariant culture keeps keys locale-independent, so grant 42 is always stored as "42".
    /// </summary>
    static string Key(int grantId) => grantId.ToString(CultureInfo.InvariantCulture);

    static Dictionary<string, string> Load()
    {
        try
        {
            var file = FilePath;
            if (!File.Exists(file))
                return new Dictionary<string, string>(StringComparer.Ordinal);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(file), JsonDefaults.ReadOptions)
                ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }
}
