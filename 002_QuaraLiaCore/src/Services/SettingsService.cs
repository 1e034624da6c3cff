/*
 * Loads, migrates and saves the settings JSON file in a configurable directory. TryLoad returns
 * defaults for a missing file. Otherwise it reads with retries, deserializes through the
 * source-generated context, and cleans the failed-version lists. It then moves a plain SSH master
 * password into its protected field and applies numbered migration steps in order, persisting them
 * with one save. When reading fails, it keeps a .corrupt copy of the file and returns defaults
 * with LastLoadFailed set. WriteGate exposes one semaphore per settings path for callers to
 * coordinate with. Save does not acquire it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public partial class SettingsService
{
    /// <summary>
    /// Must equal the last migration step's version. Fresh and fallback settings are stamped with
    /// it, so they skip every step.
    /// </summary>
    internal const int CurrentSettingsVersion = 9;

    /// <summary>
    /// This counts the first read too, so at most three back-off sleeps (20, 40 and 80 ms) happen
    /// before the last failure propagates.
    /// </summary>
    private const int MaxReadAttempts = 4;

    /// <summary>
    /// The dictionary is static and keyed by path ignoring case, so separate instances on the same
    /// settings path share one semaphore.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> WriteGates =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly string SettingsDir;
    private readonly string SettingsPath;

    public SettingsService(string? settingsDirOverride = null)
    {
        // Without an override, the file lives in a QuaraLia folder under AppPaths.StateRoot.
        SettingsDir = settingsDirOverride ?? Path.Combine(AppPaths.StateRoot, "QuaraLia");
        SettingsPath = Path.Combine(SettingsDir, "settings.json");
    }

    public string SettingsFilePath => SettingsPath;

    /// <summary>
    /// The count of 1 makes this a mutual-exclusion gate. Created gates stay in the dictionary for
    /// the life of the process.
    /// </summary>
    public SemaphoreSlim WriteGate => WriteGates.GetOrAdd(SettingsFilePath, _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// Reset at the start of every TryLoad, so it reflects only the most recent load.
    /// </summary>
    public bool LastLoadFailed { get; private set; }

    public string? LastLoadError { get; private set; }

    public AppSettings Load(bool persistMigrations = true)
    {
        // On failure TryLoad already set settings to defaults, so the same value is returned
        // either way. Only the log line differs.
        if (TryLoad(out var settings, out var err, persistMigrations)) return settings;
        CoreDiagnostics.Log("SETTINGS_ERROR", $"Failed to load settings, returning defaults: {err}");
        return settings;
    }

    public bool TryLoad(out AppSettings settings, out string? error, bool persistMigrations = true)
        => TryLoad(out settings, out error, out _, persistMigrations);

    public bool TryLoad(out AppSettings settings, out string? error,
        out IReadOnlyList<string> retiredExecutorAssignments,
        bool persistMigrations = true)
    {
        error = null;
        retiredExecutorAssignments = Array.Empty<string>();
        LastLoadFailed = false;
        LastLoadError = null;
        // A missing file counts as success. Defaults are returned without writing the file, and
        // LastLoadFailed stays false.
        if (!File.Exists(SettingsPath))
        {
            settings = new AppSettings { SettingsVersion = CurrentSettingsVersion };
            return true;
        }
        try
        {
            var raw = ReadAllTextWithRetry(SettingsPath);
            // A JSON literal null yields a fresh AppSettings instead of null.
            settings = JsonSerializer.Deserialize(raw, AppSettingsJsonContext.Default.AppSettings) ?? new AppSettings();
            // Drop blank/whitespace failed-version entries.
            settings.FailedCliVersions = settings.FailedCliVersions?.Where(v => !string.IsNullOrWhiteSpace(v)).ToList()
                                         ?? new List<string>();
            settings.FailedUpdateVersions = settings.FailedUpdateVersions?.Where(v => !string.IsNullOrWhiteSpace(v)).ToList()
                                            ?? new List<string>();
            bool migrated = false;
            // A plain SSH master password found in the raw JSON is stored in its protected form.
            using var doc = JsonDocument.Parse(raw);
            // Both camelCase and PascalCase spellings are accepted. If protecting fails, the step
            // is silently skipped and migrated stays unchanged.
            if (doc.RootElement.TryGetProperty("sshMasterPassword", out var smEl)
                || doc.RootElement.TryGetProperty("SshMasterPassword", out smEl))
            {
                if (smEl.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(smEl.GetString()))
                {
                    if (TryProtect(smEl.GetString()!, out var smProt))
                    {
                        settings.SshMasterPasswordProtected = smProt;
                        migrated = true;
                    }
                }
            }
            // Each step runs only when the stored version is below its number, so old files pass
            // through every later step. Example: ReviewAutoRetries 3 at version 0 becomes 5 here,
            // then 22 at step 2 because 5 is at most 5.
            if (settings.SettingsVersion < 1)
            {
                if (settings.ReviewAutoRetries == 3) settings.ReviewAutoRetries = 5;
                settings.SettingsVersion = 1;
                migrated = true;
            }
            if (settings.SettingsVersion < 2)
            {
                if (settings.ReviewAutoRetries <= 5) settings.ReviewAutoRetries = 22;
                // Example: a timeout of 600 becomes 660 here, and step 5 then raises that exact
                // 660 to 1800.
                if (settings.ReviewTimeoutSeconds <= 600) settings.ReviewTimeoutSeconds = 660;
                settings.SettingsVersion = 2;
                migrated = true;
            }
            if (settings.SettingsVersion < 3)
            {
                if (settings.ReviewAutoRetries == 11) settings.ReviewAutoRetries = 22;
                settings.SettingsVersion = 3;
                migrated = true;
            }
            if (settings.SettingsVersion < 4)
            {
                // This step only advances the version number.
                settings.SettingsVersion = 4;
                migrated = true;
            }
            if (settings.SettingsVersion < 5)
            {
                if (settings.ReviewTimeoutSeconds == 660)
                    settings.ReviewTimeoutSeconds = 1800;
                settings.SettingsVersion = 5;
                migrated = true;
            }
            // From v6 the developer/reviewer roles execute their phase, so a leftover CognitId assignment
            // on those roles is cleared and the role falls back to its default.
            if (settings.SettingsVersion < 6)
            {
                // The retired entries are returned through the out parameter even when
                // persistMigrations is false. Only the log depends on persisting.
                var retired = new List<string>();
                foreach (var ra in settings.RoleAssignments ?? new List<RoleAssignment>())
                    if (ra.CognitId != null
                        && (string.Equals(ra.Role, "developer", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(ra.Role, "reviewer", StringComparison.OrdinalIgnoreCase)))
                    {
                        retired.Add($"{ra.Role}->{ra.CognitId}"); // log the ROLE and the clobbered CLI, never more
                        ra.CognitId = null;
                    }
                if (retired.Count > 0)
                    retiredExecutorAssignments = retired;
                if (retired.Count > 0 && persistMigrations)
                    CoreDiagnostics.Log("SETTINGS", "Cognit-executor migration: the developer/reviewer roles now EXECUTE their phase with tools, "
                        + $"so pre-existing (previously inert) assignments were pinned back to Claude — [{string.Join(", ", retired)}]. "
                        + "Re-assign them in Settings to opt in.");
                settings.SettingsVersion = 6;
                migrated = true;
            }

            if (settings.SettingsVersion < 7)
            {
                var kept = settings.FailedCliVersions
                    .Where(e => !string.IsNullOrWhiteSpace(e) && e.Contains('@'))
                    .ToList();
                if (kept.Count != settings.FailedCliVersions.Count)
                {
                    if (persistMigrations)
                        CoreDiagnostics.Log("SETTINGS",
                            $"CLI blacklist migration: cleared {settings.FailedCliVersions.Count - kept.Count} beta CLI version(s). "
                            + "Launch-failure entries are indistinguishable from genuine ones in this encoding, "
                            + "so genuinely-bad betas are cleared too and will re-blacklist themselves on retry.");
                    settings.FailedCliVersions = kept;
                }
                settings.SettingsVersion = 7;
                migrated = true;
            }
            if (settings.SettingsVersion < 8)
            {
                // Only the exact value 2 is rewritten. Any other stored value is left alone.
                if (settings.MaxParallelTeamProjects == 2)
                    settings.MaxParallelTeamProjects = 0;
                settings.SettingsVersion = 8;
                migrated = true;
            }

            // Reserved headroom defaults move from 10/5 to 8/2; only the exact prior defaults migrate,
            // other values are never touched.
            if (settings.SettingsVersion < 9)
            {
                if (settings.ReservedSessionPct == 10)
                    settings.ReservedSessionPct = 8;
                if (settings.ReservedWeeklyPct == 5)
                    settings.ReservedWeeklyPct = 2;
                settings.SettingsVersion = 9;
                migrated = true;
            }

            // All migrations above are persisted by a single save.
            if (migrated && persistMigrations)
            {
                try
                {
                    Save(settings);
                }
                catch (Exception saveEx)
                {
                    // The migrated values stay in effect for this process; the write is retried on the next load.
                    CoreDiagnostics.Log("SETTINGS_ERROR",
                        $"settings.json read and migrated, but writing the migration back failed " +
                        $"({saveEx.GetType().Name}: {saveEx.Message}); the migrated values are in effect for " +
                        $"this process and the write is retried on the next load.");
                }
            }
            // Returns true even when writing the migration back failed.
            return true;
        }
        catch (Exception ex)
        {
            // The error text holds only the exception type name and message.
            error = $"{ex.GetType().Name}: {ex.Message}";
            LastLoadFailed = true;
            LastLoadError = error;
            // A failed load falls back to in-memory defaults, and the next Save would then overwrite the
            // stored settings with defaults. Preserve the unreadable file as a .corrupt backup so it can be recovered.
            try
            {
                var backup = SettingsPath + ".corrupt";
                // An existing backup is never replaced, so the current unreadable file gets no
                // copy in that case.
                if (File.Exists(backup))
                {
                    CoreDiagnostics.Log("SETTINGS",
                        $"settings.json could not be read; an earlier backup at {backup} is kept as-is (it is the older, more likely intact copy) and NOT replaced.");
                }
                else
                {
                    // File.Copy without overwrite. A failure here, for example a backup created in
                    // the meantime, falls through to the log below.
                    File.Copy(SettingsPath, backup);
                    CoreDiagnostics.Log("SETTINGS",
                        $"settings.json could not be read; backed up to {backup} before defaults are used (the next Save would otherwise overwrite it).");
                }
            }
            catch (Exception backupEx)
            {
                CoreDiagnostics.Log("SETTINGS_ERROR",
                    $"settings.json could not be read AND could not be backed up ({backupEx.GetType().Name}: {backupEx.Message}); a later Save may overwrite it with defaults.");
            }
            // The fallback is stamped with the current version, so saving it later never triggers
            // migrations again.
            settings = new AppSettings { SettingsVersion = CurrentSettingsVersion };
            return false;
        }
    }

    private static string ReadAllTextWithRetry(string path)
    {
        // Retries IOException and UnauthorizedAccessException with a short doubling back-off
        // while the file still exists.
        for (int i = 1; ; i++)
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && i < MaxReadAttempts && File.Exists(path))
            {
                // Back-off doubles per attempt: 20 ms after the first failure, then 40, then 80.
                Thread.Sleep(20 * (1 << (i - 1)));
            }
        }
    }

    /// <summary>
    /// Serializes the whole object and replaces the file through FileHelper.AtomicWrite. Exceptions
    /// propagate to the caller.
    /// </summary>
    public virtual void Save(AppSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, AppSettingsJsonContext.Default.AppSettings);
        FileHelper.AtomicWrite(SettingsPath, json);
    }

    /// <summary>
    /// The normalized executor internal-iteration cap. The accepted range is 1..1000;
    /// anything outside it ⇒ default 200.
    /// </summary>
    public static int GetCognitExecutorMaxIterations(AppSettings settings)
    {
        // A null settings argument throws ArgumentNullException instead of defaulting.
        ArgumentNullException.ThrowIfNull(settings);
        var n = settings.CognitExecutorMaxIterations;
        // Example: 0 or 1001 gives 200, while 1 and 1000 are returned unchanged.
        return (n >= 1 && n <= 1000) ? n : 200;
    }
}
