/*
 * Keeps a single rollback record as JSON, at a supplied path or under the app state root. Record
 * normalizes its arguments into a NodeRollbackEvent and saves it. Each save replaces the previous
 * file through an atomic write, and Load reads it back. Save and Load share a per-instance lock,
 * and both report failure through their return value rather than by throwing IO errors.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

/// <summary>
/// Persisted record of why the node's last self-update attempt was rolled back.
/// </summary>
public sealed class NodeRollbackEvent
{
    public string FromVersion { get; set; } = "";
    public string Reason { get; set; } = "";
    /// <summary>
    /// Omitted from the JSON when null; Record turns a blank ToVersion into null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ToVersion { get; set; }
    public DateTime TimestampUtc { get; set; }
}

public sealed class NodeRollbackEventStore
{
    public static string DefaultFilePath => Path.Combine(
        AppPaths.StateRoot, "QuaraLia",
        "node-last-rollback.json");

    private readonly string _filePath;
    /// <summary>Per-instance lock.</summary>
    private readonly object _lock = new();

    public NodeRollbackEventStore(string? filePath = null)
    {
        // A null or blank path falls back to DefaultFilePath.
        _filePath = string.IsNullOrWhiteSpace(filePath) ? DefaultFilePath : filePath;
    }

    /// <summary>Best-effort; swallows IO/permission faults.</summary>
    public bool Save(NodeRollbackEvent ev)
    {
        if (ev is null) return false;
        lock (_lock)
        {
            try
            {
                var json = JsonSerializer.Serialize(ev, JsonDefaults.Options);
                FileHelper.AtomicWrite(_filePath, json);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                CoreDiagnostics.Log(
                    "NODE_ROLLBACK_EVENT_WRITE_RETRY",
                    $"node-last-rollback write failed ({ex.GetType().Name}); not persisted");
                return false;
            }
        }
    }

    public bool Record(string? fromVersion, string? toVersion, string reason, DateTime nowUtc) => Save(new()
    {
        FromVersion = fromVersion ?? "",
        ToVersion = string.IsNullOrWhiteSpace(toVersion) ? null : toVersion,
        Reason = reason ?? "",
        TimestampUtc = nowUtc.ToUniversalTime(),
    });

    /// <summary>Returns null on missing/corrupt/unreadable. Never throws.</summary>
    public NodeRollbackEvent? Load()
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(_filePath)) return null;
                var json = File.ReadAllText(_filePath);
                // An empty or whitespace-only file is treated as missing.
                if (string.IsNullOrWhiteSpace(json)) return null;
                return JsonSerializer.Deserialize<NodeRollbackEvent>(json, JsonDefaults.ReadOptions);
            }
            catch
            {
                return null;
            }
        }
    }
}
