/*
 * Keeps an in-memory registry of cognits and role assignments, seeded from AppSettings and guarded
 * by _lock, and hands callers copies instead of its own instances. Each mutating method changes
 * the lists under the lock, then calls Persist and raises Changed after the lock is released.
 * Persist writes copies back into the current AppSettings and saves them through SettingsService,
 * but only on the UI dispatcher thread. Reload swaps in new settings without persisting. Role
 * names are matched case-insensitively; cognit ids are matched exactly.
 */
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public class CognitRegistry
{
    private readonly SettingsService _settingsService;
    /// <summary>
    /// The settings object that Persist writes back into; Reload replaces it.
    /// </summary>
    private AppSettings _settings;
    private readonly IUiDispatcher _ui;
    private readonly List<Cognit> _cognits;
    private readonly List<RoleAssignment> _roleAssignments;
    public event Action? Changed;
    private readonly object _lock = new();

    public CognitRegistry(SettingsService settingsService, AppSettings settings, IUiDispatcher ui)
    {
        _settingsService = settingsService;
        _settings = settings;
        _ui = ui;
        // Copies are taken so that later edits to the objects in settings.Cognits do not alter the
        // registry's entries.
        _cognits = settings.Cognits != null ? settings.Cognits.Select(CopyCognit).ToList() : new List<Cognit>();
        _roleAssignments = settings.RoleAssignments != null ? settings.RoleAssignments.Select(CopyRole).ToList() : new List<RoleAssignment>();
    }

    public void Reload(AppSettings settings)
    {
        lock (_lock)
        {
            _settings = settings;
            _cognits.Clear();
            if (settings.Cognits != null && settings.Cognits.Count > 0)
                _cognits.AddRange(settings.Cognits.Select(CopyCognit));
            _roleAssignments.Clear();
            if (settings.RoleAssignments != null && settings.RoleAssignments.Count > 0)
                _roleAssignments.AddRange(settings.RoleAssignments.Select(CopyRole));
        }
        // Reload does not persist; it only notifies, and it does so after releasing _lock so
        // handlers run without holding it.
        Changed?.Invoke();
    }

    public IReadOnlyList<Cognit> GetAll()
    {
        lock (_lock)
            return _cognits.Select(CopyCognit).ToList().AsReadOnly();
    }

    public Cognit? GetById(string id)
    {
        lock (_lock)
        {
            var c = _cognits.FirstOrDefault(c => c.Id == id);
            return c is null ? null : CopyCognit(c);
        }
    }

    public Cognit? GetByProviderAndModel(string providerId, string modelId)
    {
        // This lookup only finds cognits whose id was derived by ComputeId, which Add and
        // ReplaceCognit do whenever the incoming Id is empty.
        var id = Cognit.ComputeId(providerId, modelId);
        return GetById(id);
    }

    public bool Add(Cognit cognit)
    {
        lock (_lock)
        {
            // The caller's own object gets its Id filled in here; the registry then stores a copy
            // of it.
            if (string.IsNullOrEmpty(cognit.Id))
                cognit.Id = Cognit.ComputeId(cognit.ProviderId, cognit.ModelId);

            var existing = _cognits.FirstOrDefault(c => c.Id == cognit.Id);
            if (existing is not null)
            {
                // Same id + different providerId/modelId = hash collision — warn. Same providerId+modelId = silent dedup.
                if (existing.ProviderId != cognit.ProviderId || existing.ModelId != cognit.ModelId)
                    CoreDiagnostics.Log("COGNIT_REGISTRY", $"HASH COLLISION: id '{cognit.Id}' — existing={existing.ProviderId}:{existing.ModelId}, new={cognit.ProviderId}:{cognit.ModelId}");
                else
                    CoreDiagnostics.Log("COGNIT_REGISTRY", $"Duplicate id '{cognit.Id}' — Add() ignored");
                // A duplicate or colliding id returns false without persisting or raising Changed.
                return false;
            }

            _cognits.Add(CopyCognit(cognit));
        }
        Persist();
        Changed?.Invoke();
        return true;
    }

    public bool Update(Cognit cognit)
    {
        lock (_lock)
        {
            var idx = _cognits.FindIndex(c => c.Id == cognit.Id);
            if (idx < 0)
                return false;
            // The whole entry is swapped for a copy; role assignments are left alone, and an
            // unknown id returns false with no save.
            _cognits[idx] = CopyCognit(cognit);
        }
        Persist();
        Changed?.Invoke();
        return true;
    }

    public void Remove(string id)
    {
        lock (_lock)
        {
            var removed = _cognits.RemoveAll(c => c.Id == id);
            if (removed == 0) return;
            // Assignments that point at the removed cognit are dropped too; an unknown id returns
            // before Persist, so nothing is saved.
            _roleAssignments.RemoveAll(r => r.CognitId == id);
        }
        Persist();
        Changed?.Invoke();
    }

    /// <summary>
    /// Atomically replaces a cognit that exists by <paramref name="oldId"/> with <paramref name="newCognit"/>,
    /// remapping any role assignments that pointed at oldId onto the new id.
    /// </summary>
    /// <remarks>
    /// This is the ONE path that sweeps role assignments on a cognit ID change — used by the Eject flow's
    /// create-replacement + Replace disposition. <see cref="Update"/> itself does NOT touch assignments.
    /// Throws InvalidOperationException when <paramref name="newCognit"/>.Id collides with an existing
    /// different cognit (keying caller decides how to surface that — InvalidOperationException is what
    /// EjectCognitOperation translates into EjectResult.Reason="ValidationFailed" for dialog display).
    /// Returns false when <paramref name="oldId"/> doesn't match any cognit.
    /// </remarks>
    public bool ReplaceCognit(string oldId, Cognit newCognit)
    {
        lock (_lock)
        {
            if (!_cognits.Any(c => c.Id == oldId))
                return false;
            if (string.IsNullOrEmpty(newCognit.Id))
                newCognit.Id = Cognit.ComputeId(newCognit.ProviderId, newCognit.ModelId);
            // When the new id equals oldId, the check is skipped and the call is a plain in-place
            // replacement.
            if (newCognit.Id != oldId && _cognits.Any(c => c.Id == newCognit.Id))
                throw new InvalidOperationException($"A cognit with id '{newCognit.Id}' already exists.");

            // Matches are collected before the cognit list changes, and the stored RoleAssignment
            // objects are then re-pointed in place, so roles keep their order and casing.
            var affected = _roleAssignments.Where(r => r.CognitId == oldId).ToList();
            _cognits.RemoveAll(c => c.Id == oldId);
            _cognits.Add(CopyCognit(newCognit));
            foreach (var r in affected)
                r.CognitId = newCognit.Id;
        }
        Persist();
        Changed?.Invoke();
        return true;
    }

    public void RemoveByProvider(string providerId)
    {
        lock (_lock)
        {
            // Every cognit of the provider is collected first, so their assignments can be swept
            // in the same locked step.
            var ids = _cognits.Where(c => c.ProviderId == providerId).Select(c => c.Id).ToHashSet();
            if (ids.Count == 0) return;
            _cognits.RemoveAll(c => ids.Contains(c.Id));
            _roleAssignments.RemoveAll(r => ids.Contains(r.CognitId));
        }
        Persist();
        Changed?.Invoke();
    }

    public List<string> GetRolesForCognit(string cognitId)
    {
        lock (_lock)
            return _roleAssignments
                .Where(r => r.CognitId == cognitId)
                .Select(r => r.Role)
                .ToList();
    }

    public RoleAssignment? GetRoleAssignment(string role)
    {
        lock (_lock)
        {
            // If several entries differ only in casing, the first one wins.
            var r = _roleAssignments.FirstOrDefault(r => string.Equals(r.Role, role, StringComparison.OrdinalIgnoreCase));
            return r is null ? null : CopyRole(r);
        }
    }

    public (RoleAssignment? Assignment, Cognit? Cognit) ResolveRole(string role)
    {
        lock (_lock)
        {
            var allocation = _roleAssignments.FirstOrDefault(r => string.Equals(r.Role, role, StringComparison.OrdinalIgnoreCase));
            if (allocation is null)
                return (null, null);

            var assignment = CopyRole(allocation);
            // A role that exists but has no cognit yields (assignment, null); a dangling CognitId
            // below also yields a null cognit.
            if (assignment.CognitId is null)
                return (assignment, null);

            var token = _cognits.FirstOrDefault(c => c.Id == assignment.CognitId);
            return (assignment, token is null ? null : CopyCognit(token));
        }
    }

    public void SetRoleAssignment(string role, string? cognitId)
    {
        lock (_lock)
        {
            // cognitId is not checked against the registered cognits and may be null. The stored
            // role takes the casing passed in here, replacing any earlier casing.
            var assignment = new RoleAssignment { Role = role, CognitId = cognitId };
            var idx = _roleAssignments.FindIndex(r => string.Equals(r.Role, role, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
                _roleAssignments[idx] = assignment;
            else
                _roleAssignments.Add(assignment);
        }
        Persist();
        Changed?.Invoke();
    }

    public void ClearRoleAssignment(string role)
    {
        lock (_lock)
        {
            var removed = _roleAssignments.RemoveAll(r => string.Equals(r.Role, role, StringComparison.OrdinalIgnoreCase));
            // Nothing removed means no save and no Changed event.
            if (removed == 0) return;
        }
        Persist();
        Changed?.Invoke();
    }

    private void Persist()
    {
        // With no dispatcher available, changes stay in memory only and are not saved.
        if (!_ui.IsAvailable)
            return;

        if (!_ui.CheckAccess())
        {
            // The posted call re-enters Persist on the UI thread and takes its snapshot when it
            // runs, so several posts each save the latest state.
            _ui.Post(Persist);
            return;
        }

        AppSettings settings;
        List<Cognit>? cognits;
        List<RoleAssignment>? assignments;
        lock (_lock)
        {
            settings = _settings;
            // Empty lists are saved as null rather than as empty lists.
            cognits = _cognits.Count > 0 ? _cognits.Select(CopyCognit).ToList() : null;
            assignments = _roleAssignments.Count > 0 ? _roleAssignments.Select(CopyRole).ToList() : null;
        }

        // These writes land on the shared settings object outside _lock and then go to
        // SettingsService.Save.
        settings.Cognits = cognits;
        settings.RoleAssignments = assignments;
        _settingsService.Save(settings);
    }

    /// <summary>
    /// Only the properties listed here survive a copy, and every read and store goes through these
    /// copies.
    /// </summary>
    private static Cognit CopyCognit(Cognit c) => new()
    {
        Id = c.Id,
        Name = c.Name,
        ProviderId = c.ProviderId,
        ModelId = c.ModelId,
        Temperature = c.Temperature,
        MaxTokens = c.MaxTokens,
        ContextWindowTokens = c.ContextWindowTokens,
        SystemPromptOverride = c.SystemPromptOverride
    };

    private static RoleAssignment CopyRole(RoleAssignment r) => new()
    {
        Role = r.Role,
        CognitId = r.CognitId
    };
}
