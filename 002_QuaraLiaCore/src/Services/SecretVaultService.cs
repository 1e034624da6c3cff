using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public class SecretVaultService
{
    private readonly SettingsService _settingsService;
    private readonly AppSettings _settings;
    internal static string VaultPath = Path.Combine(AppPaths.StateRoot, "QuaraLia", "vault.json");
    private readonly object _lock = new();
    private VaultData _vault = new();
    private bool _loadFailed;

    public bool HasReceivedCloudData
    {
        get { lock (_lock) return _vault.HasReceivedCloudData; }
        set
        {
            lock (_lock)
            {
                // Setting the same value skips the disk write entirely.
                if (_vault.HasReceivedCloudData == value) return;
                var previous = _vault.HasReceivedCloudData;
                _vault.HasReceivedCloudData = value;
                try
                {
                    Save();
                }
                catch
                {
                    // Restores the old flag so memory matches the file when Save throws, including
                    // when Save refuses after a failed load.
                    _vault.HasReceivedCloudData = previous;
                    throw;
                }
            }
        }
    }

    public event Action? OnVaultChanged;

    public SecretVaultService(SettingsService settingsService, AppSettings settings)
    {
        _settingsService = settingsService;
        _settings = settings;
    }

    public void Load()
    {
        lock (_lock)
        {
            if (File.Exists(VaultPath))
            {
                try
                {
                    var json = File.ReadAllText(VaultPath);
                    // A file containing the JSON literal null deserializes to null, which is
                    // replaced by an empty vault.
                    _vault = JsonSerializer.Deserialize<VaultData>(json, JsonDefaults.Options) ?? new VaultData();
                    _loadFailed = false;
                }
                catch (JsonException ex)
                {
                    // The file is there but unparseable — treat it as corrupt and start empty.
                    CoreDiagnostics.Log("VAULT_LOAD_ERROR", $"Failed to parse vault.json, starting empty: {ex.Message}");
                    _vault = new VaultData();
                    // A corrupt file clears _loadFailed, so the next successful mutation
                    // overwrites the unparseable file with the current in-memory vault.
                    _loadFailed = false;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
                {
                    // Any other failure reading the file (sharing violation, access denied, ...)
                    // is treated as transient, not corruption: the in-memory vault is only a
                    // placeholder, so saves are refused until the file reads successfully.
                    _vault = new VaultData();
                    // While this is set, Save and GetVaultDataCopy both throw. Purge and migration
                    // are skipped so the placeholder never reaches disk or the cloud.
                    _loadFailed = true;
                    CoreDiagnostics.Log("VAULT_LOAD_IO_ERROR",
                        $"Vault read failed ({ex.GetType().Name}: {ex.Message}) — treating as transient. " +
                        "Saves are blocked until it reads successfully; vault.json was left untouched.");
                }
            }
            else
            {
                _loadFailed = false;   // first run — genuinely nothing there, empty is right
            }

            // Skip tombstone purge and migration while load has failed: the in-memory
            // list is a placeholder and must not be written over the real file.
            if (_loadFailed) return;

            // Purge runs before migration. Both can write the file, and both run inside the lock
            // so no mutation interleaves.
            PurgeStaleTombstones();
            MigrateFromSettings();
        }
    }

    /// <summary>
    /// Reloads vault data from disk without re-running migration.
    /// </summary>
    public void Reload()
    {
        lock (_lock)
        {
            if (File.Exists(VaultPath))
            {
                try
                {
                    var json = File.ReadAllText(VaultPath);
                    _vault = JsonSerializer.Deserialize<VaultData>(json, JsonDefaults.Options) ?? new VaultData();
                    _loadFailed = false;
                }
                catch (JsonException ex)
                {
                    // Corrupt file — reset to empty (mirrors Load()).
                    CoreDiagnostics.Log("VAULT_RELOAD_ERROR", $"Reload parse error, resetting to empty: {ex.Message}");
                    _vault = new VaultData();
                    _loadFailed = false;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
                {
                    // Transient read failure — keep the vault as it was.
                    CoreDiagnostics.Log("VAULT_RELOAD_IO_ERROR", $"Reload I/O error, keeping existing vault: {ex.Message}");
                }
            }
            else
            {
                // A missing file clears the vault here. Load, by contrast, leaves the in-memory
                // vault as it was.
                _vault = new VaultData();
                _loadFailed = false;
            }
        }

        OnVaultChanged?.Invoke();
    }

    // ===== Query =====

    public List<VaultEntry> GetAll()
    {
        // Tombstoned entries are excluded, and callers receive clones rather than the stored
        // instances.
        lock (_lock) return _vault.Entries.Where(e => e.DeletedAt == null).Select(e => e.Clone()).ToList();
    }

    public VaultEntry? GetById(string id)
    {
        lock (_lock) return _vault.Entries.FirstOrDefault(e => e.Id == id && e.DeletedAt == null)?.Clone();
    }

    public virtual VaultEntry? GetByName(string name)
    {
        // Names match case-insensitively. If several live entries share a name, the first in list
        // order wins.
        lock (_lock) return _vault.Entries.FirstOrDefault(e => e.DeletedAt == null && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))?.Clone();
    }

    public List<VaultEntry> GetByCategory(VaultCategory category)
    {
        lock (_lock) return _vault.Entries.Where(e => e.DeletedAt == null && e.Category == category).Select(e => e.Clone()).ToList();
    }

    public virtual string GetDecryptedValue(string id)
    {
        lock (_lock)
        {
            // Tombstones are not filtered here. An unknown id, a null value and a failed unprotect
            // all return "", so callers cannot tell these cases apart.
            var entry = _vault.Entries.FirstOrDefault(e => e.Id == id);
            if (entry?.ValueProtected == null) return "";
            return SettingsService.TryUnprotect(entry.ValueProtected, out var plain) ? plain : "";
        }
    }

    // ===== Mutation =====

    public void AddOrUpdate(VaultEntry entry)
    {
        // An empty protected value is never a legitimate secret — encryption likely failed.
        if (entry.ValueProtected != null && entry.ValueProtected.Length == 0)
            throw new InvalidOperationException(
                "Refusing to store an empty protected value — encryption likely failed.");

        lock (_lock)
        {
            var existing = _vault.Entries.FirstOrDefault(e => e.Id == entry.Id);
            if (existing != null)
            {
                // Snapshot every field the update touches so it can be restored if Save() fails.
                var oldName = existing.Name;
                var oldCategory = existing.Category;
                var oldValueProtected = existing.ValueProtected;
                var oldNotes = existing.Notes;
                var oldTags = existing.Tags;
                var oldExpires = existing.ExpiresAt;
                var oldWarn = existing.WarningDays;
                var oldDeletedAt = existing.DeletedAt;
                var oldUpdatedAt = existing.UpdatedAt;

                existing.Name = entry.Name;
                existing.Category = entry.Category;
                existing.ValueProtected = entry.ValueProtected;
                existing.Notes = entry.Notes;
                // Assigning a new list, rather than mutating the old one, keeps oldTags holding
                // the original contents for the rollback below.
                existing.Tags = entry.Tags.ToList();
                existing.ExpiresAt = entry.ExpiresAt;
                existing.WarningDays = entry.WarningDays;
                // Updating an entry by Id clears any tombstone, so re-adding a removed secret
                // brings the same row back.
                existing.DeletedAt = null; // resurrect a previously tombstoned entry
                existing.UpdatedAt = DateTime.UtcNow;
                try { Save(); }
                catch
                {
                    existing.Name = oldName;
                    existing.Category = oldCategory;
                    existing.ValueProtected = oldValueProtected;
                    existing.Notes = oldNotes;
                    existing.Tags = oldTags;
                    existing.ExpiresAt = oldExpires;
                    existing.WarningDays = oldWarn;
                    existing.DeletedAt = oldDeletedAt;
                    existing.UpdatedAt = oldUpdatedAt;
                    throw;
                }
            }
            else
            {
                entry.CreatedAt = DateTime.UtcNow;
                entry.UpdatedAt = DateTime.UtcNow;
                // Timestamps are also written onto the caller's object. The stored clone is what a
                // failed save removes, so the caller's instance is never in the list.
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

        // The event is raised after the lock is released, so handlers do not run while holding it.
        OnVaultChanged?.Invoke();
    }

    /// <summary>
    /// Replaces an existing entry's encrypted value and bumps UpdatedAt. No-op (and no event) if
    /// the entry does not exist.
    ///
    /// Throws <see cref="InvalidOperationException"/> if the value cannot be protected (DPAPI
    /// encrypt failure). In-memory state is rolled back if Save() fails so the vault does not drift
    /// from the on-disk file.
    /// </summary>
    public void SetValue(string id, string plaintext)
    {
        // Encryption happens before the lock and before the lookup, so a protect failure never
        // touches an entry. An unknown id still pays for encryption before returning.
        if (!SettingsService.TryProtect(plaintext, out var protectedValue))
            throw new InvalidOperationException(
                "Failed to encrypt secret value (DPAPI protect failed); the existing value was left unchanged.");

        lock (_lock)
        {
            var entry = _vault.Entries.FirstOrDefault(e => e.Id == id);
            // An unknown id is a silent no-op. Nothing is saved and no event is raised.
            if (entry == null) return;

            var oldProtected = entry.ValueProtected;
            var oldUpdatedAt = entry.UpdatedAt;
            entry.ValueProtected = protectedValue;
            entry.UpdatedAt = DateTime.UtcNow;

            try
            {
                Save();
            }
            catch
            {
                entry.ValueProtected = oldProtected;
                entry.UpdatedAt = oldUpdatedAt;
                throw;
            }
        }

        OnVaultChanged?.Invoke();
    }

    public bool Remove(string id)
    {
        lock (_lock)
        {
            var entry = _vault.Entries.FirstOrDefault(e => e.Id == id);
            if (entry == null) return false;

            // Snapshot everything we touch so a Save() failure can roll the tombstone back.
            var oldDeletedAt = entry.DeletedAt;
            var oldUpdatedAt = entry.UpdatedAt;
            var oldValueProtected = entry.ValueProtected;

            // Tombstone: stamp DeletedAt/UpdatedAt rather than dropping the row, so the
            // removal wins a merge against a stale copy on another device. The encrypted
            // value is destroyed as well.
            var stamp = DateTime.UtcNow;
            // One stamp for both fields keeps DeletedAt equal to UpdatedAt, so the tombstone's
            // merge timestamp is exactly its deletion time.
            entry.DeletedAt = stamp;
            entry.UpdatedAt = stamp;
            entry.ValueProtected = null;

            try
            {
                Save();
            }
            catch
            {
                entry.DeletedAt = oldDeletedAt;
                entry.UpdatedAt = oldUpdatedAt;
                entry.ValueProtected = oldValueProtected;
                throw;
            }
        }

        OnVaultChanged?.Invoke();
        return true;
    }

    // ===== Preamble Integration =====

    public string BuildPreambleSection()
    {
        List<VaultEntry> entries;
        // Entries are snapshotted under the lock, and the text is formatted after it is released.
        lock (_lock) entries = _vault.Entries.Where(e => e.DeletedAt == null).Select(e => e.Clone()).ToList();

        if (entries.Count == 0) return "";

        var sb = new StringBuilder();
        sb.AppendLine("<secret-vault>");
        sb.AppendLine("## Secret Vault");
        sb.AppendLine("Available secrets (names only — values are encrypted locally):");

        foreach (var e in entries)
        {
            var category = e.Category.ToString().ToLowerInvariant();
            var name = SanitizeForPreamble(e.Name);
            // Internal "migrated-" bookkeeping tags are hidden from the listing.
            var tags = e.Tags.Where(t => !t.StartsWith("migrated-", StringComparison.OrdinalIgnoreCase)).ToList();
            var line = $"- **{name}** [{category}]";

            if (tags.Count > 0)
                line += $" tags: {string.Join(", ", tags.Select(SanitizeForPreamble))}";

            if (e.ExpiresAt != null)
            {
                var (daysLeft, expired, _) = e.GetExpiryStatus();
                // The sign flip turns the negative remaining days of an expired entry into a
                // positive "ago" count.
                line += expired
                    ? $" ⚠ EXPIRED {-daysLeft:F0}d ago"
                    : $" expires: {e.ExpiresAt:yyyy-MM-dd} ({daysLeft:F0}d left)";
            }

            if (!string.IsNullOrEmpty(e.Notes))
            {
                var notes = SanitizeForPreamble(e.Notes);
                // The length is measured after sanitizing, so each "&" counts as five characters
                // ("&amp;"). For example, 120 sanitized characters become the first 100 plus "…".
                if (notes.Length > 100) notes = notes[..100] + "…";
                line += $" — {notes}";
            }

            sb.AppendLine(line);
        }

        sb.AppendLine();
        sb.AppendLine("These secrets are managed by the user through the QuaraLia Secret Vault UI.");
        sb.AppendLine("If a command needs a secret listed above, ask the user to provide or confirm it.");
        sb.AppendLine("</secret-vault>");
        return sb.ToString();
    }

    public string? BuildExpiredWarnings()
    {
        List<VaultEntry> entries;
        lock (_lock) entries = _vault.Entries.Where(e => e.DeletedAt == null).Select(e => e.Clone()).ToList();
        var expired = new List<string>();
        foreach (var e in entries)
        {
            var (daysLeft, isExpired, _) = e.GetExpiryStatus();
            if (isExpired) expired.Add($"{e.Name} (expired {-daysLeft:F0}d ago)");
        }
        // Returns null when nothing has expired, whereas BuildPreambleSection returns "" when the
        // vault is empty.
        if (expired.Count == 0) return null;
        return $"<expired-secrets>The following secrets are expired and should NOT be used: {string.Join(", ", expired)}. Ask the user to update them in Settings > Secret Vault.</expired-secrets>";
    }

    // ===== Migration =====

    private void MigrateFromSettings()
    {
        var migrated = false;

        // Migrate SSH password
        if (!string.IsNullOrEmpty(_settings.SshMasterPasswordProtected) &&
            !_vault.Entries.Any(e => e.Category == VaultCategory.Ssh && e.Tags.Contains("migrated-ssh", StringComparer.OrdinalIgnoreCase)))
        {
            _vault.Entries.Add(new VaultEntry
            {
                Name = "SSH Master Password",
                Category = VaultCategory.Ssh,
                ValueProtected = _settings.SshMasterPasswordProtected,
                Tags = ["ssh", "server", "migrated-ssh"],
                Notes = "Migrated from settings"
            });
            migrated = true;
        }

        // Migrate API keys
        if (_settings.ApiKeys is { Count: > 0 })
        {
            foreach (var key in _settings.ApiKeys)
            {
                var tag = key.ServiceId;
                // An existing ApiKey entry with a tag equal to the ServiceId, compared
                // case-insensitively, counts as already migrated. This holds even when the user
                // added that entry by hand.
                if (_vault.Entries.Any(e => e.Category == VaultCategory.ApiKey && e.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase)))
                    continue;

                if (string.IsNullOrEmpty(key.KeyProtected))
                {
                    // An empty protected value can never be migrated — log and skip.
                    CoreDiagnostics.Log("VAULT_MIGRATION",
                        $"Skipped API key '{key.ServiceName}' — no protected value to migrate.");
                    continue;
                }

                _vault.Entries.Add(new VaultEntry
                {
                    Name = key.ServiceName,
                    Category = VaultCategory.ApiKey,
                    ValueProtected = key.KeyProtected,
                    Tags = [key.ServiceId],
                    Notes = "Migrated from API Keys",
                    ExpiresAt = key.ExpiresAt,
                    WarningDays = key.WarningDays
                });
                migrated = true;
            }
        }

        // If the vault write fails, settings must keep the originals. Otherwise the secrets would
        // exist only in the unsaved in-memory list. The added entries stay in memory, and a later
        // successful Save persists them.
        if (migrated && !TrySave())
        {
            // vault.json write failed — do NOT touch settings, or the original secrets would be lost.
            return;
        }

        // Clean up settings fields only after the vault is durably persisted
        var cleaned = false;
        // Any entry tagged "migrated-ssh" counts as proof of migration, whatever its category.
        if (!string.IsNullOrEmpty(_settings.SshMasterPasswordProtected) &&
            _vault.Entries.Any(e => e.Tags.Contains("migrated-ssh", StringComparer.OrdinalIgnoreCase)))
        {
            _settings.SshMasterPasswordProtected = null;
            cleaned = true;
        }
        if (_settings.ApiKeys is { Count: > 0 })
        {
            var migratedServiceIds = _vault.Entries
                .Where(e => e.Category == VaultCategory.ApiKey)
                .SelectMany(e => e.Tags)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The list is cleared only when every key has a matching ApiKey tag. A key skipped for
            // having no protected value has no such tag, so it keeps the whole list in settings,
            // unless some other ApiKey entry carries its ServiceId as a tag.
            if (_settings.ApiKeys.All(k => migratedServiceIds.Contains(k.ServiceId)))
            {
                _settings.ApiKeys.Clear();
                cleaned = true;
            }
        }

        if (cleaned)
        {
            // A failed settings save is only logged. On the next Load the tag checks skip the
            // already-migrated secrets, so nothing is duplicated and this cleanup runs again.
            try { _settingsService.Save(_settings); }
            catch (Exception ex) { CoreDiagnostics.Log("VAULT_MIGRATION", $"Failed to save settings after migration cleanup: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Removes tombstones older than 90 days. Never purges a non-deleted entry, and
    /// persists only when something was actually removed.
    /// </summary>
    private void PurgeStaleTombstones()
    {
        // Tombstones are kept for 90 days. For example, an entry deleted 91 days ago is dropped,
        // but one deleted 89 days ago survives so a late-syncing device still sees the deletion.
        var cutoff = DateTime.UtcNow.AddDays(-90);
        var before = _vault.Entries.Count;
        _vault.Entries.RemoveAll(e => e.DeletedAt.HasValue && e.DeletedAt.Value < cutoff);
        // The file is written only when something was dropped. A failed write leaves the purge
        // applied only in memory.
        if (_vault.Entries.Count != before)
            TrySave();
    }

    // ===== Persistence =====

    private void Save()
    {
        // A load failed, so in-memory state is an empty placeholder, not the user's real vault —
        // refuse to overwrite vault.json with it.
        if (_loadFailed)
        {
            CoreDiagnostics.Log("VAULT_SAVE_BLOCKED",
                "Save refused — vault.json failed to load and in-memory state is a placeholder. " +
                "Refusing to overwrite the on-disk vault; this mutation is rejected.");
            throw new InvalidOperationException(
                "vault.json could not be read, so the in-memory vault is an empty placeholder. " +
                "Refusing to overwrite the on-disk vault; retry once the file is readable again.");
        }

        var json = JsonSerializer.Serialize(_vault, JsonDefaults.Options);
        FileHelper.AtomicWrite(VaultPath, json);
    }

    /// <summary>
    /// Save wrapper for migration/cleanup paths: returns false instead of throwing when the
    /// vault file cannot be written, logging the failure.
    /// </summary>
    private bool TrySave()
    {
        try { Save(); return true; }
        catch (Exception ex) { CoreDiagnostics.Log("VAULT_SAVE_ERROR", $"TrySave failed: {ex.Message}"); return false; }
    }

    private static string SanitizeForPreamble(string input)
    {
        // "&" must be escaped first. If it ran after the other replacements, "<" would become
        // "&lt;" and then "&amp;lt;". Markdown markers are stripped and newlines flattened so each
        // entry stays on one "- **name**" line.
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

    public static string VaultFilePath => VaultPath;

    // ===== Cloud sync merge =====

    /// <summary>Applies vault data from cloud. Merge by Id, cloud wins on timestamp conflict.</summary>
    public void ApplyCloudData(VaultData cloudVault)
    {
        // A null vault or null entry list returns early without raising the change event.
        if (cloudVault?.Entries == null) return;

        lock (_lock)
        {
            // Grouping first keeps ToDictionary from throwing when the local list holds duplicate
            // Ids. Only the first entry of each Id is merged, and any later duplicates are left
            // untouched.
            var localById = _vault.Entries
                .GroupBy(e => e.Id)
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var cloudEntry in cloudVault.Entries)
            {
                if (localById.TryGetValue(cloudEntry.Id, out var localEntry))
                {
                    // Ties go to the cloud because the comparison is >=. The cloud's DeletedAt is
                    // copied as well, so a tombstone from another device hides the entry here, and
                    // a null DeletedAt from a newer cloud copy brings a locally deleted entry
                    // back.
                    if (cloudEntry.UpdatedAt >= localEntry.UpdatedAt)
                    {
                        localEntry.Name = cloudEntry.Name;
                        localEntry.Category = cloudEntry.Category;
                        // Only overwrite a value with a non-empty one; keep the local value
                        // rather than replacing a good secret with "".
                        localEntry.ValueProtected = string.IsNullOrEmpty(cloudEntry.ValueProtected)
                            ? localEntry.ValueProtected
                            : cloudEntry.ValueProtected;
                        localEntry.Notes = cloudEntry.Notes;
                        localEntry.Tags = cloudEntry.Tags.ToList();
                        localEntry.ExpiresAt = cloudEntry.ExpiresAt;
                        localEntry.WarningDays = cloudEntry.WarningDays;
                        localEntry.DeletedAt = cloudEntry.DeletedAt;
                        // The cloud's timestamp is kept rather than the current time, so both
                        // copies now compare equal.
                        localEntry.UpdatedAt = cloudEntry.UpdatedAt;
                        // A tombstone drops the encrypted value entirely.
                        if (cloudEntry.DeletedAt.HasValue)
                            localEntry.ValueProtected = null;
                    }
                }
                else
                {
                    // An empty protected value can never decrypt — log and skip it.
                    if (cloudEntry.ValueProtected is { Length: 0 })
                    {
                        CoreDiagnostics.Log("VAULT_APPLY_SKIP",
                            $"Skipped cloud entry '{cloudEntry.Name}' with an empty protected value (encryption likely failed on the sending device).");
                        continue;
                    }
                    // Only an empty string is skipped. A cloud entry with a null value is still
                    // added.
                    _vault.Entries.Add(cloudEntry.Clone());
                }
            }

            // A failed write is logged, not thrown. The merged entries stay in memory and the
            // change event still fires. When the load has failed, this is always the outcome,
            // because Save refuses to write.
            try { Save(); }
            catch (Exception ex) { CoreDiagnostics.Log("VAULT_APPLY_ERROR", $"Failed to persist cloud vault merge: {ex.Message}"); }
        }

        OnVaultChanged?.Invoke();
    }

    /// <summary>Returns a deep copy of vault data for cloud collection.</summary>
    public VaultData GetVaultDataCopy()
    {
        lock (_lock)
        {
            // Handing over the placeholder would send an empty list to cloud sync as though it
            // were this device's real vault.
            if (_loadFailed)
            {
                CoreDiagnostics.Log("VAULT_COLLECT_BLOCKED",
                    "Vault collect refused — vault.json failed to load and in-memory state is a placeholder. " +
                    "Refusing to hand it to cloud sync.");
                throw new InvalidOperationException(
                    "vault.json could not be read, so the in-memory vault is an empty placeholder. " +
                    "Refusing to hand it to cloud sync; retry once the file is readable again.");
            }
            return new VaultData
            {
                Version = _vault.Version,
                Entries = _vault.Entries.Select(e => e.Clone()).ToList()
            };
        }
    }
}
