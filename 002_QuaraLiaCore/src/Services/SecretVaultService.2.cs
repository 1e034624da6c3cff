/*
 * Keeps named secrets in a JSON file under the user's application data folder, holding each value
 * only in the protected form made by SettingsService.Protect. One lock guards the in-memory
 * VaultData; entry reads return Clone results, and AddOrUpdate, SetValue and Remove change the
 * stored entry, write the whole file and put the old fields back if the write throws. Deletions
 * are soft: Remove leaves a timestamped tombstone, which cloud merges compare by UpdatedAt and
 * which Load purges after 90 days. Load reads the file, purges, then moves secrets left in
 * AppSettings into the vault. AddOrUpdate, SetValue, Remove, ApplyCloudData and Reload raise
 * OnVaultChanged once the lock is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public class SecretVaultService
{
    /// <summary>
    /// Resolves to the roaming application data folder plus QuaraLia\vault.json; it is fixed once
    /// per process, and VaultFilePath exposes the same value.
    /// </summary>
    private static readonly string VaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "QuaraLia", "vault.json");

    private readonly SettingsService _settingsService;
    private readonly AppSettings _settings;
    /// <summary>
    /// Guards _vault and every entry inside it; Save does not lock, so each caller of Save or
    /// TrySave already holds this lock.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Replaced wholesale by Load and Reload, so code must not keep a reference to an old VaultData
    /// across those calls.
    /// </summary>
    private VaultData _vault = new();

    public bool HasReceivedCloudData
    {
        get { lock (_lock) return _vault.HasReceivedCloudData; }
        // An unchanged value returns early and writes nothing; if Save throws, the new value stays
        // in memory and the exception reaches the caller.
        set
        {
            lock (_lock)
            {
                if (_vault.HasReceivedCloudData == value) return;
                _vault.HasReceivedCloudData = value;
                Save();
            }
        }
    }

    /// <summary>Fires after the vault is reloaded or changed, so UI siblings can refresh.</summary>
    public event Action? OnVaultChanged;

    public SecretVaultService(SettingsService settingsService, AppSettings settings)
    {
        _settingsService = settingsService;
        _settings = settings;
    }

    /// <summary>
    /// On a missing file the current _vault is kept and purge and migration still run; on a parse
    /// failure they run against the empty vault.
    /// </summary>
    public void Load()
    {
        lock (_lock)
        {
            if (File.Exists(VaultPath))
            {
                try
                {
                    var json = File.ReadAllText(VaultPath);
                    _vault = JsonSerializer.Deserialize<VaultData>(json, JsonDefaults.Options) ?? new VaultData();
                }
                catch (JsonException ex)
                {
                    // Like Reload, a parse failure resets to an empty vault. The
                    // next Save then overwrites the file on disk.
                    CoreDiagnostics.Log("VAULT_LOAD_ERROR", $"Failed to parse vault.json, starting empty: {ex.Message}");
                    _vault = new VaultData();
                }
                catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
                {
                    // I/O error (lock, antivirus, network blip): keep existing state and skip purge
                    // and migration so the file on disk is not written over.
                    CoreDiagnostics.Log("VAULT_LOAD_IO_ERROR", $"Load I/O error, keeping existing vault: {ex.Message}");
                    return;
                }
            }

            // 1. Purge stale tombstones older than 90 days
            PurgeStaleTombstones();

            // 2. Migrate from settings (one-time, idempotent via tags)
            MigrateFromSettings();
        }
    }

    /// <summary>
    /// Unlike Load, a missing file empties the vault, and neither purge nor migration runs here.
    /// </summary>
    public void Reload()
    {
        lock (_lock)
        {
            if (!File.Exists(VaultPath))
            {
                _vault = new VaultData();
            }
            else
            {
                try
                {
                    var json = File.ReadAllText(VaultPath);
                    _vault = JsonSerializer.Deserialize<VaultData>(json, JsonDefaults.Options) ?? new VaultData();
                }
                catch (JsonException ex)
                {
                    // Genuine corruption — safe to discard
                    CoreDiagnostics.Log("VAULT_RELOAD_ERROR", $"Reload parse error, resetting to empty: {ex.Message}");
                    _vault = new VaultData();
                }
                catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
                {
                    // I/O error (lock, antivirus, network blip) — preserve existing state
                    CoreDiagnostics.Log("VAULT_RELOAD_IO_ERROR", $"Reload I/O error, keeping existing vault: {ex.Message}");
                }
            }
        }
        // Raised on every path, including the I/O error path where the vault is unchanged, and
        // only after the lock is released, so handlers run without holding it.
        OnVaultChanged?.Invoke();
    }

    /// <summary>Returns all non-deleted entries with deep-copied inner Tags.</summary>
    public List<VaultEntry> GetAll()
    {
        lock (_lock)
        {
            return _vault.Entries
                .Where(e => e.DeletedAt == null)
                .Select(e => e.Clone())
                .ToList();
        }
    }

    /// <summary>
    /// Ids are compared exactly; a tombstone with a matching id yields null, the same as an unknown
    /// id.
    /// </summary>
    public VaultEntry? GetById(string id)
    {
        lock (_lock)
        {
            return _vault.Entries.FirstOrDefault(e => e.Id == id && e.DeletedAt == null)?.Clone();
        }
    }

    /// <summary>
    /// Case-insensitive, so "api" and "API" match the same entry; if several live entries share a
    /// name, the first in list order wins.
    /// </summary>
    public virtual VaultEntry? GetByName(string name)
    {
        lock (_lock)
        {
            return _vault.Entries.FirstOrDefault(e =>
                e.DeletedAt == null && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))?.Clone();
        }
    }

    public List<VaultEntry> GetByCategory(VaultCategory category)
    {
        lock (_lock)
        {
            return _vault.Entries
                .Where(e => e.DeletedAt == null && e.Category == category)
                .Select(e => e.Clone())
                .ToList();
        }
    }

    public virtual string GetDecryptedValue(string id)
    {
        lock (_lock)
        {
            // This lookup does not skip tombstones, but Remove clears their ValueProtected, so a
            // removed entry still yields "".
            var entry = _vault.Entries.FirstOrDefault(e => e.Id == id);
            // An unknown id, a missing value and any failure in Unprotect all yield "", so callers
            // cannot tell the three cases apart.
            if (entry?.ValueProtected == null) return "";
            try
            {
                return SettingsService.Unprotect(entry.ValueProtected);
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>Add or update entry. Auto-saves. Exception-safe: rolls back on save failure.</summary>
    public void AddOrUpdate(VaultEntry entry)
    {
        lock (_lock)
        {
            // The match includes tombstones, so updating a removed id brings it back: DeletedAt is
            // reset to null below.
            var existing = _vault.Entries.FirstOrDefault(e => e.Id == entry.Id);
            if (existing != null)
            {
                // Snapshot all mutable fields before mutation for rollback
                var prevName = existing.Name;
                var prevCategory = existing.Category;
                var prevValueProtected = existing.ValueProtected;
                var prevNotes = existing.Notes;
                // Safe to restore by reference, because the update below assigns a new list
                // instead of changing this one.
                var prevTags = existing.Tags;
                var prevExpiresAt = existing.ExpiresAt;
                var prevWarningDays = existing.WarningDays;
                var prevDeletedAt = existing.DeletedAt;
                var prevUpdatedAt = existing.UpdatedAt;

                existing.Name = entry.Name;
                existing.Category = entry.Category;
                existing.ValueProtected = entry.ValueProtected;
                existing.Notes = entry.Notes;
                // A new list keeps the stored entry from sharing the caller's Tags list.
                existing.Tags = new List<string>(entry.Tags);
                existing.ExpiresAt = entry.ExpiresAt;
                existing.WarningDays = entry.WarningDays;
                // CreatedAt is left alone on update, so a revived tombstone keeps its original
                // creation time.
                existing.DeletedAt = null;
                existing.UpdatedAt = DateTime.UtcNow;

                // If Save throws, the snapshot is written back field by field and the exception is
                // rethrown, so memory matches the file as it was before the call.
                try { Save(); }
                catch
                {
                    existing.Name = prevName;
                    existing.Category = prevCategory;
                    existing.ValueProtected = prevValueProtected;
                    existing.Notes = prevNotes;
                    existing.Tags = prevTags;
                    existing.ExpiresAt = prevExpiresAt;
                    existing.WarningDays = prevWarningDays;
                    existing.DeletedAt = prevDeletedAt;
                    existing.UpdatedAt = prevUpdatedAt;
                    throw;
                }
            }
            else
            {
                // The caller's own object receives these timestamps, but the vault stores only its
                // Clone, so later changes to the caller's object do not reach the vault.
                entry.CreatedAt = DateTime.UtcNow;
                entry.UpdatedAt = DateTime.UtcNow;
                var stored = entry.Clone();
                _vault.Entries.Add(stored);
                try { Save(); }
                catch
                {
                    _vault.Entries.Remove(stored);
                    throw;
                }
            }
        }
        OnVaultChanged?.Invoke();
    }

    /// <summary>Set encrypted value for an existing entry. Auto-saves.</summary>
    public void SetValue(string id, string plaintext)
    {
        // Encrypt OUTSIDE the lock to avoid holding the lock during CPU-bound work
        var encrypted = SettingsService.Protect(plaintext);
        lock (_lock)
        {
            var entry = _vault.Entries.FirstOrDefault(e => e.Id == id);
            // An unknown id returns silently with no save and no event, after the value has
            // already been encrypted.
            if (entry == null) return;
            var prevProtected = entry.ValueProtected;
            var prevUpdatedAt = entry.UpdatedAt;
            entry.ValueProtected = encrypted;
            entry.UpdatedAt = DateTime.UtcNow;
            try { Save(); }
            catch
            {
                entry.ValueProtected = prevProtected;
                entry.UpdatedAt = prevUpdatedAt;
                throw;
            }
        }
        OnVaultChanged?.Invoke();
    }

    /// <summary>Soft-delete: mark deleted and clear value. Auto-saves.</summary>
    public bool Remove(string id)
    {
        lock (_lock)
        {
            var entry = _vault.Entries.FirstOrDefault(e => e.Id == id);
            // Returns false only for an unknown id; removing an existing tombstone again resets
            // DeletedAt to now and returns true, which restarts its 90-day purge window.
            if (entry == null) return false;
            var prevDeletedAt = entry.DeletedAt;
            var prevUpdatedAt = entry.UpdatedAt;
            var prevProtected = entry.ValueProtected;
            var now = DateTime.UtcNow;
            entry.DeletedAt = now;
            entry.UpdatedAt = now;
            // Clear the encrypted value — tombstone only needs the name + id for LWW
            entry.ValueProtected = null;
            try { Save(); }
            catch
            {
                entry.DeletedAt = prevDeletedAt;
                entry.UpdatedAt = prevUpdatedAt;
                entry.ValueProtected = prevProtected;
                throw;
            }
        }
        OnVaultChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Build the preamble section listing available secret names (never values).
    /// Returns a plain-text XML-wrapped block, or "" if vault is empty.
    /// </summary>
    public string BuildPreambleSection()
    {
        // GetAll takes and releases the lock itself, so this method reads a snapshot and later
        // changes do not affect the text being built.
        var all = GetAll(); // copies + excludes deleted
        if (all.Count == 0) return "";

        var sb = new StringBuilder();
        sb.AppendLine("<secret-vault>");
        sb.AppendLine("## Secret Vault");
        sb.AppendLine("Available secrets (names only — values are encrypted locally):");

        foreach (var entry in all)
        {
            // Uses the enum member name in lower case, so VaultCategory.ApiKey prints as [apikey].
            var catLabel = entry.Category.ToString().ToLowerInvariant();
            var name = SanitizeForPreamble(entry.Name);
            // Example: name "DB*Pass" in category Ssh gives "- **DBPass** [ssh]", because
            // SanitizeForPreamble strips the asterisk.
            var line = $"- **{name}** [{catLabel}]";

            // Tags (exclude internal migration tags)
            var userTags = entry.Tags.Where(t => !t.StartsWith("migrated-", StringComparison.OrdinalIgnoreCase)).ToList();
            if (userTags.Count > 0)
                line += $" tags: {string.Join(", ", userTags.Select(SanitizeForPreamble))}";

            // Expiry
            if (entry.ExpiresAt.HasValue)
            {
                // daysLeft is negated for expired entries, so a daysLeft of -3 prints "EXPIRED 3d
                // ago".
                var (daysLeft, isExpired, _) = entry.GetExpiryStatus();
                line += isExpired
                    ? $" ⚠ EXPIRED {-daysLeft}d ago"
                    : $" expires: {entry.ExpiresAt.Value:yyyy-MM-dd} ({daysLeft}d left)";
            }

            // Notes (truncated)
            if (!string.IsNullOrEmpty(entry.Notes))
            {
                var notesSafe = SanitizeForPreamble(entry.Notes);
                // The cut is applied after escaping, so an entity such as &amp; can be split at
                // character 100.
                if (notesSafe.Length > 100) notesSafe = notesSafe[..100] + "…";
                line += $" — {notesSafe}";
            }

            sb.AppendLine(line);
        }

        sb.AppendLine();
        sb.AppendLine("These secrets are managed by the user through the QuaraLia Secret Vault UI.");
        sb.AppendLine("If a command needs a secret listed above, ask the user to provide or confirm it.");
        sb.AppendLine("</secret-vault>");

        return sb.ToString();
    }

    /// <summary>Build a warning string for any expired entries; returns null if none expired.</summary>
    public string? BuildExpiredWarnings()
    {
        var all = GetAll();
        var expired = new List<string>();
        foreach (var entry in all)
        {
            // Every live entry goes through GetExpiryStatus, whether or not ExpiresAt is set, and
            // only its isExpired flag decides inclusion.
            var (daysLeft, isExpired, _) = entry.GetExpiryStatus();
            if (isExpired) expired.Add($"{entry.Name} (expired {-daysLeft}d ago)");
        }
        // Null rather than "" signals that no warning block is needed.
        if (expired.Count == 0) return null;
        return $"<expired-secrets>The following secrets are expired and should NOT be used: {string.Join(", ", expired)}. Ask the user to update them in Settings > Secret Vault.</expired-secrets>";
    }

    /// <summary>
    /// One-time migration: copy SSH master password (and legacy API keys) into vault.
    /// Idempotent via "migrated-*" tag guards. After successful migration, strips the
    /// migrated values from AppSettings and saves settings again.
    /// </summary>
    private void MigrateFromSettings()
    {
        // Runs only inside Load, under _lock, after tombstones are purged.
        var changed = false;

        // SSH master password migration
        if (!string.IsNullOrEmpty(_settings.SshMasterPasswordProtected))
        {
            // The guard needs both the Ssh category and the migrated-ssh tag, so an SSH entry the
            // user made by hand does not count as migrated.
            var alreadyMigrated = _vault.Entries.Any(e =>
                e.Category == VaultCategory.Ssh &&
                e.Tags.Contains("migrated-ssh", StringComparer.OrdinalIgnoreCase));

            if (!alreadyMigrated)
            {
                _vault.Entries.Add(new VaultEntry
                {
                    Name = "SSH Master Password",
                    Category = VaultCategory.Ssh,
                    ValueProtected = _settings.SshMasterPasswordProtected,
                    Tags = new List<string> { "ssh", "server", "migrated-ssh" },
                    Notes = "Migrated from settings"
                });
                changed = true;
            }
        }

        // Legacy API keys migration
        if (_settings.ApiKeys?.Count > 0)
        {
            foreach (var key in _settings.ApiKeys)
            {
                // Each legacy key is matched by its ServiceId among the tags of ApiKey entries, so
                // a second Load adds no duplicates.
                var alreadyMigrated = _vault.Entries.Any(e =>
                    e.Category == VaultCategory.ApiKey &&
                    e.Tags.Contains(key.ServiceId, StringComparer.OrdinalIgnoreCase));

                if (!alreadyMigrated)
                {
                    _vault.Entries.Add(new VaultEntry
                    {
                        Name = key.ServiceName,
                        Category = VaultCategory.ApiKey,
                        ValueProtected = key.KeyProtected,
                        Tags = new List<string> { key.ServiceId },
                        Notes = "Migrated from API Keys",
                        ExpiresAt = key.ExpiresAt,
                        WarningDays = key.WarningDays
                    });
                    changed = true;
                }
            }
        }

        // Only save+cleanup if something changed AND save succeeds
        if (changed && !TrySave()) return;

        // Only after SUCCESSFUL save: strip settings and persist settings.
        // Migration is complete when PER-ITEM provenance confirms each setting was stored in the vault.
        var neededCleanup = false;
        // When nothing was added this cleanup still runs, so values left in settings after an
        // earlier failed settings save are cleared on a later Load.
        if (!string.IsNullOrEmpty(_settings.SshMasterPasswordProtected))
        {
            // Unlike the guard above, this check ignores category: any entry tagged migrated-ssh
            // lets the setting be cleared.
            var sshMigrated = _vault.Entries.Any(e =>
                e.Tags.Contains("migrated-ssh", StringComparer.OrdinalIgnoreCase));
            if (sshMigrated)
            {
                _settings.SshMasterPasswordProtected = null;
                neededCleanup = true;
            }
        }

        var apiKeys = _settings.ApiKeys;
        if (apiKeys != null && apiKeys.Count > 0)
        {
            // Collects every tag of every ApiKey entry, not only ServiceId tags; matching ignores
            // case.
            var migratedServiceIds = _vault.Entries
                .Where(e => e.Category == VaultCategory.ApiKey)
                .SelectMany(e => e.Tags)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Only clear settings.ApiKeys when ALL keys are confirmed in the vault.
            if (_settings.ApiKeys.All(k => migratedServiceIds.Contains(k.ServiceId)))
            {
                _settings.ApiKeys.Clear();
                neededCleanup = true;
            }
        }

        if (neededCleanup)
        {
            // A failed settings save is only logged; the in-memory AppSettings has already been
            // cleared, and the vault already holds the values.
            try { _settingsService.Save(_settings); }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("VAULT_MIGRATION", $"Failed to save settings after migration cleanup: {ex.Message}");
            }
        }
    }

    /// <summary>Remove tombstones (entries with DeletedAt) older than 90 days.</summary>
    private void PurgeStaleTombstones()
    {
        // Example: a tombstone deleted 100 days ago is removed, one deleted 89 days ago stays.
        var cutoff = DateTime.UtcNow.AddDays(-90);
        var originalCount = _vault.Entries.Count;
        // The file is written only when something was removed; a failed write is logged and the
        // purge stays in memory.
        _vault.Entries.RemoveAll(e => e.DeletedAt.HasValue && e.DeletedAt.Value < cutoff);
        if (_vault.Entries.Count != originalCount)
            TrySave();
    }

    /// <summary>
    /// Writes the whole vault, tombstones included, on every call; exceptions propagate to the
    /// caller.
    /// </summary>
    private void Save()
    {
        var json = JsonSerializer.Serialize(_vault, JsonDefaults.Options);
        FileHelper.AtomicWrite(VaultPath, json);
    }

    /// <summary>
    /// Used where a failed write must not abort the surrounding work: a false result is logged and
    /// left to the caller.
    /// </summary>
    private bool TrySave()
    {
        try { Save(); return true; }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("VAULT_SAVE_ERROR", $"TrySave failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Ampersand is replaced first so the entities added afterwards are not escaped again; example:
    /// "a&lt;b &amp; *c*" becomes "a&amp;lt;b &amp;amp; c".
    /// </summary>
    private static string SanitizeForPreamble(string input)
    {
        // Escape XML special chars and strip markdown formatting chars that could break the preamble
        return input
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;")
            .Replace("*", "")
            .Replace("`", "")
            .Replace("#", "")
            .Replace("\n", " ")
            .Replace("\r", "");
    }

    /// <summary>Returns the on-disk path to vault.json.</summary>
    public static string VaultFilePath => VaultPath;

    /// <summary>
    /// Apply vault data received via cloud sync.
    /// Merges per-entry using LWW (Last Write Wins) via UpdatedAt.
    /// </summary>
    public void ApplyCloudData(VaultData cloudVault)
    {
        lock (_lock)
        {
            // Grouping by Id before ToDictionary avoids a duplicate-key exception when the local
            // list holds the same id twice; only the first such entry takes part in the merge.
            var localById = _vault.Entries
                .GroupBy(e => e.Id)
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var cloudEntry in cloudVault.Entries)
            {
                // Local entries missing from the cloud data are kept; the cloud can remove an
                // entry only by sending its tombstone.
                if (localById.TryGetValue(cloudEntry.Id, out var localEntry))
                {
                    // Ties go to the cloud copy; example: local UpdatedAt 10:00 and cloud 10:05
                    // means every field below is overwritten, while cloud 09:55 leaves the local
                    // entry untouched.
                    if (cloudEntry.UpdatedAt >= localEntry.UpdatedAt)
                    {
                        localEntry.Name = cloudEntry.Name;
                        localEntry.Category = cloudEntry.Category;
                        // A cloud entry without a value keeps the local encrypted value instead of
                        // erasing it.
                        localEntry.ValueProtected = cloudEntry.ValueProtected ?? localEntry.ValueProtected;
                        localEntry.Notes = cloudEntry.Notes;
                        localEntry.Tags = new List<string>(cloudEntry.Tags);
                        localEntry.ExpiresAt = cloudEntry.ExpiresAt;
                        localEntry.WarningDays = cloudEntry.WarningDays;
                        localEntry.DeletedAt = cloudEntry.DeletedAt;
                        localEntry.UpdatedAt = cloudEntry.UpdatedAt;

                        // A cloud tombstone always clears the value, overriding the fallback
                        // above.
                        if (cloudEntry.DeletedAt != null)
                            localEntry.ValueProtected = null;
                    }
                }
                else
                {
                    _vault.Entries.Add(cloudEntry.Clone());
                }
            }

            // A failed write is only logged: the merged state stays in memory and the event below
            // still fires.
            try { Save(); }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("VAULT_APPLY_ERROR", $"Failed to persist cloud vault merge: {ex.Message}");
            }
        }

        OnVaultChanged?.Invoke();
    }

    /// <summary>Get a deep copy of the raw VaultData for cloud sync.</summary>
    public VaultData GetVaultDataCopy()
    {
        // Unlike GetAll, tombstones are included, so deletions can travel to the cloud side of the
        // LWW merge.
        lock (_lock)
        {
            return new VaultData
            {
                Version = _vault.Version,
                Entries = _vault.Entries.Select(e => e.Clone()).ToList()
            };
        }
    }
}
