/*
 * Keeps an append-only audit trail of secret-vault events, writing one compact camelCase JSON
 * object per line to a file for each UTC day under an audit directory. Construction first deletes
 * day files older than seven days. Each logging method builds its record, then appends it to the
 * day file while holding a shared lock, so writes from several threads on one instance stay on
 * separate lines. Any failure is sent to the diagnostic logger instead of being thrown to the
 * caller.
 */
using System.IO;
using System.Text.Json;

namespace QuaraLia.Services;

public record AllowlistChangeRecord(List<string> Actions, List<string> Origins, List<string> Hosts);

public class SecretVaultAuditService
{
    private static readonly string DefaultAuditDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaraLia", "audit");

    /// <summary>
    /// Non-indented output keeps each record on a single line, which the one-record-per-line .jsonl
    /// layout needs.
    /// </summary>
    private static readonly JsonSerializerOptions CompactJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    private const string FilePrefix = "secret-vault-";

    private readonly string _auditDir;
    private readonly object _lock = new();

    public SecretVaultAuditService()
        : this(DefaultAuditDir) { }

    /// <summary>
    /// Lets a caller choose the directory; the purge runs here, before any record is written.
    /// </summary>
    internal SecretVaultAuditService(string auditDir)
    {
        _auditDir = auditDir;
        PurgeOldLogs();
    }

    public void LogAllowlistChanged(string secretName, string secretId,
        AllowlistChangeRecord before, AllowlistChangeRecord after)
    {
        try
        {
            // One timestamp feeds both the ts field and the file name, so a record written near
            // midnight goes into the file for the date shown in its ts.
            var now = DateTime.UtcNow;
            var record = JsonSerializer.Serialize(
                new
                {
                    ts = now.ToString("o"),
                    @event = "secret-allowlist-changed",
                    secretId,
                    secretName,
                    before = new { actions = before.Actions, origins = before.Origins, hosts = before.Hosts },
                    after = new { actions = after.Actions, origins = after.Origins, hosts = after.Hosts },
                    actor = "user",
                },
                CompactJson);
            var path = Path.Combine(_auditDir, $"{FilePrefix}{now:yyyy-MM-dd}.jsonl");
            lock (_lock)
            {
                // The directory is created on every write, so a write still succeeds if the
                // directory is missing.
                Directory.CreateDirectory(_auditDir);
                File.AppendAllText(path, record + "\n");
            }
        }
        catch (System.Exception ex)
        {
            DiagnosticLogger.Log("VAULT_AUDIT", $"Failed to write audit log: {ex.Message}");
        }
    }

    public void LogSecretAccessed(string secretName, string secretId, string action)
    {
        try
        {
            var now = DateTime.UtcNow;
            var record = JsonSerializer.Serialize(
                new
                {
                    ts = now.ToString("o"),
                    @event = "secret-value-accessed",
                    secretId,
                    secretName,
                    action,
                    actor = "user",
                },
                CompactJson);
            var path = Path.Combine(_auditDir, $"{FilePrefix}{now:yyyy-MM-dd}.jsonl");
            lock (_lock)
            {
                Directory.CreateDirectory(_auditDir);
                File.AppendAllText(path, record + "\n");
            }
        }
        catch (System.Exception ex)
        {
            DiagnosticLogger.Log("VAULT_AUDIT", $"Failed to write audit log: {ex.Message}");
        }
    }

    private void PurgeOldLogs()
    {
        try
        {
            if (!Directory.Exists(_auditDir)) return;
            // Files dated strictly before today minus seven days are deleted, so the file for the
            // cutoff day and every later one are kept.
            var cutoff = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-7);
            foreach (var file in Directory.GetFiles(_auditDir, $"{FilePrefix}*.jsonl"))
            {
                var stem = Path.GetFileNameWithoutExtension(file);
                // A name that is only the prefix gives null, and a suffix that fails to parse as a
                // date is left in place.
                var dateStr = stem.Length > FilePrefix.Length ? stem[FilePrefix.Length..] : null;
                if (dateStr != null && DateOnly.TryParse(dateStr, out var fileDate) && fileDate < cutoff)
                {
                    // A failed delete is ignored so the other files are still checked.
                    try { File.Delete(file); } catch { }
                }
            }
        }
        catch (System.Exception ex)
        {
            DiagnosticLogger.Log("VAULT_AUDIT", $"Failed to purge old audit logs: {ex.Message}");
        }
    }
}
