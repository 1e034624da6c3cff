/*
 * Appends one compact JSON line per vault event to a file per UTC day, and deletes day files older
 * than a week whenever an instance is constructed. Both logging methods build an anonymous object,
 * serialize it, and append it under the instance lock. They create the directory first so that a
 * missing folder doesn't block writes. Write failures are caught and sent to the diagnostic logger
 * instead of reaching the caller.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaraLia.Services;

/// <summary>
/// Writes JSONL audit entries for Secret Vault operations:
/// - Allowlist changes (actions, origins and hosts before and after)
/// - Secret value accesses (never logging the value itself)
/// Rolling daily files under %APPDATA%\QuaraLia\audit\ — pruned to 7 days on startup.
/// </summary>
public class SecretVaultAuditService
{
    /// <summary>
    /// The default location is the roaming application-data folder. Tests can pass another folder
    /// through the internal constructor.
    /// </summary>
    private static readonly string DefaultAuditDir = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "QuaraLia",
        "audit");

    /// <summary>
    /// Indentation is off so that each serialized entry fits on a single line, which the
    /// one-entry-per-line file format depends on.
    /// </summary>
    private static readonly JsonSerializerOptions CompactJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented        = false,
    };

    private const string FilePrefix = "secret-vault-";
    private readonly string _auditDir;
    /// <summary>
    /// The lock belongs to the instance, so it serializes appends only within one service object.
    /// Two instances pointed at the same folder do not share it.
    /// </summary>
    private readonly object _lock = new();

    public SecretVaultAuditService() : this(DefaultAuditDir) { }

    /// <summary>Test seam — lets unit tests point the audit dir at a temp folder.</summary>
    internal SecretVaultAuditService(string auditDir)
    {
        _auditDir = auditDir;
        // Pruning happens only here, once per constructed instance, and never during later writes.
        PurgeOldLogs();
    }

    public void LogAllowlistChanged(string secretName, string secretId, AllowlistChangeRecord before, AllowlistChangeRecord after)
    {
        try
        {
            // The time is read once so the entry's ts and the file it lands in always name the
            // same UTC day, even for a write made just before midnight.
            var now = DateTime.UtcNow;
            var entry = new
            {
                ts        = now.ToString("o"),
                kind      = "secret-allowlist-changed",
                secretId,
                secretName,
                before    = new { actions = before.Actions, origins = before.Origins, hosts = before.Hosts },
                after     = new { actions = after.Actions, origins = after.Origins, hosts = after.Hosts },
                actor     = "user",
            };

            var line = JsonSerializer.Serialize(entry, CompactJson);
            var logPath = Path.Combine(_auditDir, $"{FilePrefix}{now:yyyy-MM-dd}.jsonl");

            lock (_lock)
            {
                // The directory is created on every write because the purge returns early when the
                // folder is missing and nothing else creates it.
                Directory.CreateDirectory(_auditDir);
                File.AppendAllText(logPath, line + "\n");
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("VAULT_AUDIT", $"Failed to write audit log: {ex.Message}");
        }
    }

    public void LogSecretAccessed(string secretName, string secretId, string action)
    {
        try
        {
            var now = DateTime.UtcNow;
            // Only the secret's id, name and the action name are recorded. The secret's value is
            // never passed in.
            var entry = new
            {
                ts        = now.ToString("o"),
                kind      = "secret-value-accessed",
                secretId,
                secretName,
                action,
                actor     = "user",
            };

            var line = JsonSerializer.Serialize(entry, CompactJson);
            var logPath = Path.Combine(_auditDir, $"{FilePrefix}{now:yyyy-MM-dd}.jsonl");

            lock (_lock)
            {
                Directory.CreateDirectory(_auditDir);
                File.AppendAllText(logPath, line + "\n");
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("VAULT_AUDIT", $"Failed to write audit log: {ex.Message}");
        }
    }

    /// <summary>
    /// Deletes audit log files older than 7 days.
    /// </summary>
    private void PurgeOldLogs()
    {
        try
        {
            if (!Directory.Exists(_auditDir)) return;

            // The comparison below is strict, so a file dated exactly on the cutoff is kept. With
            // today as day D, files for D-7 through D survive, which is eight day files.
            var cutoff = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-7);

            foreach (var path in Directory.GetFiles(_auditDir, $"{FilePrefix}*.jsonl"))
            {
                var stem = Path.GetFileNameWithoutExtension(path); // "secret-vault-yyyy-MM-dd"
                // A name no longer than the prefix gives null and is skipped. Names whose
                // remainder isn't an exact yyyy-MM-dd date are also left untouched.
                var datePart = stem.Length > FilePrefix.Length ? stem[FilePrefix.Length..] : null;

                if (datePart != null && DateOnly.TryParseExact(datePart, "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var fileDate))
                {
                    if (fileDate < cutoff)
                    {
                        // A failed delete is ignored so one locked file doesn't stop the rest of
                        // the loop.
                        try { File.Delete(path); } catch { }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("VAULT_AUDIT", $"Failed to purge old audit logs: {ex.Message}");
        }
    }
}
