/*
 * Keeps a set of machine ids that persists as a JSON list of strings. The set is loaded once in
 * the constructor and rewritten in full each time a new id is added. Reads and writes share one
 * lock, and Save runs inside it, so concurrent acknowledgements never interleave file writes. Load
 * and save failures are swallowed, and an unreadable file yields an empty set.
 */
using System.IO;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Services;

public sealed class AcknowledgedMachinesStore
{
    private readonly string _path;
    private readonly HashSet<string> _ids;
    private readonly object _lock = new();

    public AcknowledgedMachinesStore(string? pathOverride = null)
    {
        _path = pathOverride ?? System.IO.Path.Combine(AppPaths.StateRoot, "QuaraLia", "acknowledged-machines.json");
        _ids = Load();
    }

    public bool IsAcknowledged(string? machineId)
    {
        if (string.IsNullOrEmpty(machineId))
            return false;
        lock (_lock)
        {
            return _ids.Contains(machineId);
        }
    }

    public void Acknowledge(string? machineId)
    {
        if (string.IsNullOrEmpty(machineId))
            return;
        lock (_lock)
        {
            // Add returns false for an id already present, so a repeat skips the disk write.
            if (!_ids.Add(machineId))
                return;
            Save();
        }
    }

    private HashSet<string> Load()
    {
        try
        {
            if (!File.Exists(_path))
                return new HashSet<string>(StringComparer.Ordinal);
            var json = File.ReadAllText(_path);
            var list = JsonSerializer.Deserialize<List<string>>(json, JsonDefaults.ReadOptions);
            // A JSON null yields an empty set; null or empty entries are dropped and duplicates
            // collapse.
            return list == null
                ? new HashSet<string>(StringComparer.Ordinal)
                : new HashSet<string>(list.Where(static id => !string.IsNullOrEmpty(id)), StringComparer.Ordinal);
        }
        catch
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }

    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(_ids.ToList(), JsonDefaults.Options);
            File.WriteAllText(_path, json);
        }
        catch
        {
            // ignore
        }
    }
}
