/*
 * Keeps a case-insensitive map from validated aliases to a kind and an id, mirrored in a JSON file
 * that other processes may also write. Resolve and List answer from the in-memory map under a
 * local lock. Assign and Remove take the local lock, then a cross-process file lock, re-read the
 * file, change that fresh copy, write it atomically and adopt it as the new map. ReloadIfChanged
 * refreshes memory only when the file's last-write time differs from the stamp of the last reload.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

public class AliasRegistryService
{
    private static readonly string DefaultPersistPath = Path.Combine(AppPaths.StateRoot, "QuaraLia", "aliases.json");
    /// <summary>
    /// Applied to lowercased keys, it allows 2 to 64 characters: a letter or digit at each end,
    /// with up to 62 letters, digits or hyphens between them. So "a" and "-ab" fail, while "ab" and
    /// "my-alias" pass.
    /// </summary>
    private static readonly Regex AliasPattern = new(@"^[a-z0-9][a-z0-9\-]{0,62}[a-z0-9]$", RegexOptions.Compiled);
    /// <summary>
    /// When set, this replaces the default file; GetStoreLock binds the cached lock to whichever
    /// path is in effect at its first use.
    /// </summary>
    internal string? PersistPathOverride;
    private string EffectivePersistPath => PersistPathOverride ?? DefaultPersistPath;

    private readonly object _lock = new();
    private Dictionary<string, AliasRecord> _aliases = new(StringComparer.OrdinalIgnoreCase);
    // See AppStateStore._lastLoadedWriteTicks (-1 sentinel, content-only check).
    private long _lastLoadedWriteTicks = -1;
    private CrossProcessStoreLock? _storeLock;

    private CrossProcessStoreLock GetStoreLock() =>
        _storeLock ?? (_storeLock = new CrossProcessStoreLock(EffectivePersistPath, "ALIAS"));

    // True after a bounded cross-process lock timeout on this store.
    public bool Unsynchronized => _storeLock?.Unsynchronized ?? false;

    public void ReloadIfChanged()
    {
        try
        {
            var path = EffectivePersistPath;
            if (!File.Exists(path)) return;
            // The stamp is read before Load runs. If a write lands in between, the stored stamp is
            // older than the loaded content, so the next call simply reloads again.
            long ticks = File.GetLastWriteTimeUtc(path).Ticks;
            lock (_lock) { if (ticks == _lastLoadedWriteTicks) return; }
            Load();
            lock (_lock) { _lastLoadedWriteTicks = ticks; }
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("ALIAS_RELOAD", "Failed: " + ex.Message);
        }
    }

    public void Assign(string alias, AliasKind kind, string id)
    {
        ValidateAlias(alias);
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("Id cannot be empty.", nameof(id));

        // Keys are stored lowercased, so "My-Alias" and "my-alias" name the same entry.
        var key = alias.ToLowerInvariant();

        lock (_lock)
        {
            using var _ = GetStoreLock().Acquire();
            // The file read under the cross-process lock is authoritative; an unreadable store
            // aborts the assign without touching memory.
            if (!TryReloadLocked(out var disk))
                throw new InvalidOperationException(
                    $"Alias store is temporarily unreadable; '{key}' was not assigned.");
            // Memory takes the disk copy before the duplicate check, so even a rejected assign
            // picks up other processes' changes.
            _aliases = new Dictionary<string, AliasRecord>(disk, StringComparer.OrdinalIgnoreCase);
            // An existing alias is never overwritten; it must be removed first.
            if (disk.ContainsKey(key))
                throw new InvalidOperationException($"Alias '{key}' is already assigned to {disk[key].Kind} '{disk[key].Id}'");

            disk[key] = new AliasRecord
            {
                Alias = key,
                Kind = kind,
                Id = id,
                CreatedAt = DateTime.UtcNow
            };
            // Save failures are logged and rethrown. Memory then keeps the map last read from
            // disk, without the new alias.
            WriteLocked(disk);
            // Memory adopts the new map only after WriteLocked returned without throwing.
            _aliases = disk;
        }
    }

    /// <summary>
    /// Only validation, conflict and unreadable-store errors become false plus a message; any other
    /// exception from the save propagates.
    /// </summary>
    public bool TryAssign(string alias, AliasKind kind, string id, out string? error)
    {
        try
        {
            Assign(alias, kind, id);
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            error = ex.Message;
            return false;
        }
    }

    public AliasRecord? Resolve(string alias)
    {
        if (string.IsNullOrWhiteSpace(alias)) return null;
        var key = alias.ToLowerInvariant();
        lock (_lock)
        {
            // Answers from memory only, so changes made by another process show up after
            // ReloadIfChanged or a write on this instance.
            return _aliases.GetValueOrDefault(key);
        }
    }

    public List<AliasRecord> List(AliasKind? filter = null)
    {
        lock (_lock)
        {
            if (filter is null)
                return _aliases.Values.ToList();
            return _aliases.Values.Where(a => a.Kind == filter).ToList();
        }
    }

    public bool Remove(string alias)
    {
        if (string.IsNullOrWhiteSpace(alias)) return false;
        var key = alias.ToLowerInvariant();
        lock (_lock)
        {
            using var _ = GetStoreLock().Acquire();
            // An unreadable store reports false, the same as an unknown alias, and leaves memory
            // unchanged.
            if (!TryReloadLocked(out var disk)) return false;
            var removed = disk.Remove(key);
            if (removed) WriteLocked(disk);
            // The fresh disk copy replaces memory even when nothing was removed.
            _aliases = disk;
            return removed;
        }
    }

    public void Load()
    {
        try
        {
            if (!File.Exists(EffectivePersistPath)) return;
            var json = File.ReadAllText(EffectivePersistPath);
            var list = JsonSerializer.Deserialize<List<AliasRecord>>(json, JsonDefaults.ReadOptions);
            if (list is null) return;
            var dict = new Dictionary<string, AliasRecord>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in list)
            {
                // Blank aliases are dropped, invalid ones are logged and skipped, and of two
                // records with the same lowercased key the later one wins.
                if (string.IsNullOrWhiteSpace(r.Alias)) continue;
                var key = r.Alias.ToLowerInvariant();
                if (!AliasPattern.IsMatch(key)) { CoreDiagnostics.Log("ALIAS_LOAD", $"Skipped invalid alias: '{r.Alias}'"); continue; }
                dict[key] = r with { Alias = key };
            }
            // The map is swapped only after the whole file parses; on any failure the previous map
            // stays.
            lock (_lock) { _aliases = dict; }
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("ALIAS_LOAD", "Failed: " + ex.Message);
        }
    }

    // Caller must already hold _lock.
    private bool TryReloadLocked(out Dictionary<string, AliasRecord> dict)
    {
        dict = new Dictionary<string, AliasRecord>(StringComparer.OrdinalIgnoreCase);
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // A missing file or a JSON null yields an empty map and success, so the first
                // Assign starts from an empty store.
                if (!File.Exists(EffectivePersistPath)) return true;
                var json = File.ReadAllText(EffectivePersistPath);
                var list = JsonSerializer.Deserialize<List<AliasRecord>>(json, JsonDefaults.ReadOptions);
                if (list is null) return true;
                foreach (var r in list)
                {
                    if (string.IsNullOrWhiteSpace(r.Alias)) continue;
                    var key = r.Alias.ToLowerInvariant();
                    if (!AliasPattern.IsMatch(key)) { CoreDiagnostics.Log("ALIAS_LOAD", $"Skipped invalid alias: '{r.Alias}'"); continue; }
                    dict[key] = r with { Alias = key };
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An IO or access error is retried once after 100 ms, and a second failure returns
                // false. Other errors, such as malformed JSON, fail at once.
                if (attempt == 0) { Thread.Sleep(100); continue; }
                CoreDiagnostics.Log("ALIAS_RELOAD", "Reload unavailable (transient): " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("ALIAS_RELOAD", "Reload failed: " + ex.Message);
                return false;
            }
        }
    }

    private void WriteLocked(Dictionary<string, AliasRecord> dict)
    {
        try
        {
            // The records are written as a list, the same shape Load and TryReloadLocked read
            // back.
            var json = JsonSerializer.Serialize(dict.Values.ToList(), JsonDefaults.Options);
            FileHelper.AtomicWrite(EffectivePersistPath, json);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("ALIAS_SAVE", "Failed: " + ex.Message);
            throw;
        }
    }

    private static void ValidateAlias(string alias)
    {
        if (string.IsNullOrWhiteSpace(alias))
            throw new ArgumentException("Alias cannot be empty or whitespace.", nameof(alias));
        var key = alias.ToLowerInvariant();
        if (!AliasPattern.IsMatch(key))
            throw new ArgumentException($"Alias '{alias}' is invalid. Must be 2–64 characters, kebab-case (lowercase alphanumeric and hyphens, cannot start or end with hyphen).", nameof(alias));
    }
}
