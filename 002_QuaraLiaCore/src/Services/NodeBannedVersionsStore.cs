using System.Text.Json;
using System.Text.Json.Serialization;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

/// <summary>
/// On-disk shape of the node version ban list kept by
/// <see cref="NodeBannedVersionsStore"/>. Stored at
/// <see cref="NodeBannedVersionsStore.DefaultFilePath"/> under the app's
/// mutable-state root (<see cref="AppPaths.StateRoot"/>) so it survives
/// host restarts and re-installs.
/// </summary>
/// <remarks>
/// File shape: <c>{ "Versions": [ "0.3.0", "0.4.1", ... ] }</c>. The
/// file is append-only by design — versions never come off the ban
/// list except by operator hand-edit.
/// </remarks>
public sealed class NodeBannedVersionsFile
{
    [JsonPropertyName("Versions")]
    public List<string> Versions { get; set; } = new();
}

/// <summary>
/// Persistent ban store for node-failed-versions.json.
///
/// <para><b>Semantics.</b> A version that had to be abandoned is routed
/// through <see cref="RecordFailed"/> — the store appends the version
/// if not already present. <see cref="ReadBanned"/> returns the current
/// list.</para>
///
/// <para><b>No clearing path.</b> Banned versions stay banned until
/// the operator hand-edits the file.</para>
/// </summary>
public sealed class NodeBannedVersionsStore
{
    private readonly string _filePath;

    /// <summary>Default JSON path on disk, under the app state root, so it survives host restarts and re-installs.</summary>
    public static string DefaultFilePath =>
        Path.Combine(AppPaths.StateRoot, "QuaraLia", "node-failed-versions.json");

    public NodeBannedVersionsStore(string? filePath = null)
    {
        // A null, empty or whitespace-only path falls back to DefaultFilePath, so the
        // parameterless constructor and an unset setting both use the shared state location.
        _filePath = string.IsNullOrWhiteSpace(filePath) ? DefaultFilePath : filePath;
    }

    private readonly object _lock = new();


    /// <summary>
    /// Mark a release as already-attempted-and-abandoned. No strike counter:
    /// the FIRST failure adds the version to the ban list. Returns
    /// true when the version is now (or was already) banned, false
    /// when the JSON write fails.
    /// </summary>
    public bool RecordFailed(string version)
    {
        // Blank input is refused before any disk access, so a blank entry is never written to the
        // list.
        if (string.IsNullOrWhiteSpace(version))
            return false;
        // Matching and storage both use the trimmed text, so " 0.4.1 " and "0.4.1" count as one
        // ban.
        var trimmed = version.Trim();

        // Either we already have it in the list, or we try to add it.
        // A failed write returns false.
        try
        {
            lock (_lock)
            {
                var file = LoadLocked();
                // The match ignores case, so "V1.0" after "v1.0" is already banned and the first
                // spelling stored stays on disk.
                if (file.Versions.Any(v => string.Equals(v, trimmed, StringComparison.OrdinalIgnoreCase)))
                    return true; // already banned; nothing to do.
                file.Versions.Add(trimmed);
                // The in-memory add is thrown away if the write fails; the next call reloads from
                // disk and tries the whole file again.
                return PersistLocked(file);
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Cheap synchronous read of the ban list.
    /// Falls back to "no banned versions" when the
    /// file is missing or unreadable.
    /// </summary>
    public IReadOnlyList<string> ReadBanned()
    {
        try
        {
            lock (_lock)
            {
                // Blank entries from a hand-edited file are hidden from readers but kept on disk.
                return LoadLocked().Versions
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .ToList();
            }
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private NodeBannedVersionsFile LoadLocked()
    {
        try
        {
            // A missing or empty file counts as an empty list rather than an error. A corrupt file
            // also loads as empty, so the next successful RecordFailed replaces it with a list
            // holding only the new version.
            if (!File.Exists(_filePath)) return new NodeBannedVersionsFile();
            var text = File.ReadAllText(_filePath);
            if (string.IsNullOrWhiteSpace(text)) return new NodeBannedVersionsFile();
            var doc = JsonSerializer.Deserialize<NodeBannedVersionsFile>(text, JsonDefaults.ReadOptions);
            if (doc is null) return new NodeBannedVersionsFile();
            // An explicit JSON null for Versions overrides the property
            // initializer and would make every LINQ over this list throw.
            doc.Versions = doc.Versions?.Where(v => v is not null).ToList() ?? new List<string>();
            return doc;
        }
        catch (Exception ex) when (ex is not (IOException or UnauthorizedAccessException))
        {
            // Corrupt — start fresh. Read errors propagate so callers do not overwrite the list.
            return new NodeBannedVersionsFile();
        }
    }

    private bool PersistLocked(NodeBannedVersionsFile file)
    {
        var serialized = JsonSerializer.Serialize(file, JsonDefaults.Options);
        try
        {
            // Persisting rewrites the whole list each time, not just the new entry.
            FileHelper.AtomicWrite(_filePath, serialized);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The ban-list write failed (transient AV/backup lock) —
            // log it and report false; a later RecordFailed will retry the
            // full file.
            CoreDiagnostics.Log(
                "NODE_BAN_WRITE_RETRY",
                $"node-failed-versions write failed ({ex.GetType().Name}); update not persisted");
            return false;
        }
    }
}
