using System;
using System.Linq;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public partial class SettingsService
{
    /// <summary>
    /// Instance lock: it serialises callers sharing this SettingsService only, not other instances
    /// on the same file.
    /// </summary>
    private readonly object _orchestratorLock = new();

    /// <summary>Execute a read operation on the orchestrator project list under the
    /// orchestrator lock and return the value produced by the callback.</summary>
    public T WithOrchestratorLock<T>(AppSettings settings, Func<List<string>, T> reader)
    {
        // Only the callback runs under the lock; a list reference it returns is no longer guarded
        // afterwards.
        lock (_orchestratorLock)
            return reader(settings.OrchestratorActiveProjects);
    }

    /// <summary>Limit-Pause list variant of WithOrchestratorLock.</summary>
    public T WithOrchestratorLimitPauseLock<T>(AppSettings settings, Func<List<OrchestratorLimitPause>, T> reader)
    {
        lock (_orchestratorLock)
            return reader(settings.OrchestratorLimitPauses);
    }

    /// <summary>Acquire the orchestrator lock, reload from disk, apply mutator, save.
    /// Callers can mutate a list in-place (.Add/.Remove); the new list reference is propagated back.
    /// If the reload fails, the caller's settings are used instead.</summary>
    public virtual void UpdateOrchestratorProjects(AppSettings settings, Func<List<string>, bool> mutator)
    {
        lock (_orchestratorLock)
        {
            AppSettings disk;
            // Reload so the mutation applies to the latest saved list, not a stale copy that would
            // drop entries saved by another caller.
            if (!TryLoad(out disk, out var loadError))
            {
                CoreDiagnostics.Log("SETTINGS_ERROR", $"UpdateOrchestratorProjects: Load() failed, using caller state: {loadError}");
                disk = settings;
            }
            // Returning true requests a save; in-place edits made before returning false stay only
            // in the reloaded copy, or in the caller's list when the reload failed. An absent list
            // is created here, so its first entry can be added.
            if (mutator(disk.OrchestratorActiveProjects ??= new()))
            {
                Save(disk);
                // Only this list is copied back; the caller's other fields keep their older
                // values.
                if (!ReferenceEquals(disk, settings))
                    settings.OrchestratorActiveProjects = disk.OrchestratorActiveProjects;
            }
        }
    }

    /// <summary>Limit-Pause variant of UpdateOrchestratorProjects.</summary>
    public virtual void UpdateOrchestratorLimitPauses(AppSettings settings, Func<List<OrchestratorLimitPause>, bool> mutator)
    {
        // Shares _orchestratorLock with the projects variant because both rewrite the whole
        // settings file.
        lock (_orchestratorLock)
        {
            AppSettings disk;
            if (!TryLoad(out disk, out var loadError))
            {
                CoreDiagnostics.Log("SETTINGS_ERROR", $"UpdateOrchestratorLimitPauses: Load() failed, using caller state: {loadError}");
                disk = settings;
            }
            if (mutator(disk.OrchestratorLimitPauses ??= new()))
            {
                Save(disk);
                if (!ReferenceEquals(disk, settings))
                    settings.OrchestratorLimitPauses = disk.OrchestratorLimitPauses;
            }
        }
    }
}
