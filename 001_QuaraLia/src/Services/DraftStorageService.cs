using System.IO;
using System.Text;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Services;

/// <summary>
/// Persists per-tab prompt-editor drafts so a crash or power loss doesn't lose unsent text.
/// Each draft is DPAPI-encrypted before hitting disk — the draft
/// can contain paths, snippets of code, ticket numbers, or anything else the user typed.
///
/// Files live at %APPDATA%/QuaraLia/drafts/{tabId}.dat. One file per tab. PurgeOrphans
/// clears out files left behind by tabs that no longer exist.
/// </summary>
public class DraftStorageService
{
    private static readonly string DraftsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "QuaraLia", "drafts");

    /// <summary>
    /// Per-instance lock: it orders Save, Delete and PurgeOrphans within one service object only.
    /// </summary>
    private readonly object _fileLock = new();

    public DraftStorageService()
    {
        try
        {
            // Failure is only logged, so the app still starts; drafts then just fail to load or
            // save.
            Directory.CreateDirectory(DraftsDir);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("DRAFT", $"CreateDirectory failed: {ex.Message}");
        }
    }

    /// <summary>Load the decrypted draft for a tab. Returns null if no draft exists or decryption fails.</summary>
    public string? Load(string tabId)
    {
        // Invalid IDs read as "no draft" instead of throwing.
        if (!IsValidId(tabId)) return null;
        var path = Path.Combine(DraftsDir, tabId + ".dat");
        if (!File.Exists(path)) return null;
        try
        {
            var encrypted = File.ReadAllBytes(path);
            var plain = DpapiCrypto.Unprotect(encrypted);
            // An empty decrypted draft is reported as null, so it looks the same as no draft at
            // all.
            if (plain.Length == 0) return null;
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex)
        {
            // A corrupt or undecryptable file is left in place; the next Save for the tab replaces
            // it.
            DiagnosticLogger.Log("DRAFT", $"Load failed for {tabId}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Synchronously save the encrypted draft — does not return before the file is written.
    /// If encryption yields nothing, the existing file is left untouched.
    /// </summary>
    public void Save(string tabId, string text)
    {
        if (!IsValidId(tabId)) return;
        var path = Path.Combine(DraftsDir, tabId + ".dat");
        try
        {
            // A null text makes GetBytes throw ArgumentNullException, which is caught and logged
            // below.
            var plain = Encoding.UTF8.GetBytes(text);
            var encrypted = DpapiCrypto.Protect(plain);
            if (encrypted.Length == 0)
            {
                // Don't write an empty file — prior good draft would be lost on next Load.
                DiagnosticLogger.Log("DRAFT", $"DpapiProtect returned empty for {tabId} — skipping write");
                return;
            }
            // Encryption runs outside the lock; only the file replacement is serialized.
            lock (_fileLock)
            {
                FileHelper.AtomicWriteBytes(path, encrypted);
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("DRAFT", $"Save failed for {tabId}: {ex.Message}");
        }
    }

    /// <summary>Delete a tab's draft file. Safe to call if no file exists.</summary>
    public void Delete(string tabId)
    {
        if (!IsValidId(tabId)) return;
        var path = Path.Combine(DraftsDir, tabId + ".dat");
        try
        {
            lock (_fileLock)
            {
                if (File.Exists(path)) File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("DRAFT", $"Delete failed for {tabId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Remove draft files whose tab IDs aren't in the supplied alive set, so closed tabs
    /// don't leave orphaned drafts in %APPDATA%/QuaraLia/drafts/.
    /// </summary>
    public int PurgeOrphans(IEnumerable<string> aliveTabIds)
    {
        if (!Directory.Exists(DraftsDir)) return 0;
        // Case-insensitive, so a file named TAB1.dat survives when "tab1" is alive.
        var alive = new HashSet<string>(aliveTabIds, StringComparer.OrdinalIgnoreCase);
        int removed = 0;
        foreach (var file in Directory.EnumerateFiles(DraftsDir, "*.dat"))
        {
            var id = Path.GetFileNameWithoutExtension(file);
            // Files are deleted regardless of whether their name would pass IsValidId.
            if (alive.Contains(id)) continue;
            try
            {
                lock (_fileLock) { File.Delete(file); }
                // Only successful deletes are counted; failures are logged and skipped.
                removed++;
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("DRAFT", $"PurgeOrphans delete {Path.GetFileName(file)}: {ex.Message}");
            }
        }
        return removed;
    }

    /// <summary>
    /// Tab IDs must be short and contain only safe characters before splicing into a path,
    /// to avoid traversal.
    /// </summary>
    private static bool IsValidId(string id)
    {
        // Length must be 1 to 255. char.IsLetterOrDigit also accepts non-ASCII letters and digits,
        // so "tab-01_A" passes and "../x" fails.
        if (string.IsNullOrEmpty(id) || id.Length >= 256) return false;
        // Allow alphanumerics, underscore, hyphen — guards against ".." and path separators.
        return id.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');
    }
}
