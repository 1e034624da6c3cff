/*
 * Keeps in-memory lists of cognits and role assignments, seeded from AppSettings and guarded by
 * one lock, and hands callers copies rather than its own objects. Each mutator edits the lists
 * under the lock, then calls Persist and raises Changed after releasing it. Reload only swaps in
 * new settings and raises Changed. Persist runs on the UI dispatcher, reposting itself from other
 * threads, and writes snapshots of both lists back into the settings before saving.
 */
using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Abstractions;

namespace QuaraLia.Core.Services;

public class CognitRegistry
{
    private readonly SettingsService _settingsService;
    private AppSettings _settings;
    private readonly IUiDispatcher _ui;
    private readonly object _lock = new object();
    private readonly List<Cognit> _cognits;
    private readonly List<RoleAssignment> _roleAssignments;

    /// <summary>
    /// Raised outside the lock on the thread that made the change, so handlers may call back into
    /// the registry.
    /// </summary>
    public event Action Changed;

    public CognitRegistry(
        SettingsService settingsService,
        AppSettings settings,
        IUiDispatcher ui)
    {
        _settingsService = settingsService;
        _settings = settings;
        _ui = ui;
        // Entries are copied, so the registry's objects are separate from those in the settings
        // lists.
        _cognits = settings.Cognits != null
            ? [.. settings.Cognits.Select(CopyCognit)]
            : [];
        _roleAssignments = settings.RoleAssignments != null
            ? [.. settings.RoleAssignments.Select(CopyRole)]
            : [];
    }

    public void Reload(AppSettings settings)
    {
        lock (_lock)
        {
            _settings = settings;
            _cognits.Clear();
            // A null or empty list leaves the registry empty.
            if (settings.Cognits is { Count: > 0 })
                _cognits.AddRange(settings.Cognits.Select(CopyCognit));

            _roleAssignments.Clear();
            if (settings.RoleAssignments is { Count: > 0 })
                _roleAssignments.AddRange(settings.RoleAssignments.Select(CopyRole));
        }
        Changed?.Invoke();
    }

    public IReadOnlyList<Cognit> GetAll()
    {
        lock (_lock)
        {
            // Each call returns fresh copies; changing one has no effect until it is passed to
            // Update.
            return _cognits.Select(CopyCognit).ToList().AsReadOnly();
        }
    }

    public Cognit GetById(string id)
    {
        lock (_lock)
        {
            var cognit = _cognits.FirstOrDefault(c => c.Id == id);
            return cognit != null ? CopyCognit(cognit) : null;
        }
    }

    public Cognit GetByProviderAndModel(string providerId, string modelId)
    {
        // Looks up only the id that Cognit.ComputeId derives from the pair, so a cognit stored
        // under some other id is not found.
        var id = Cognit.ComputeId(providerId, modelId);
        return GetById(id);
    }

    public bool Add(Cognit cognit)
    {
        lock (_lock)
        {
            // A missing id is filled in on the caller's own object, so the caller sees it after
            // the call.
            if (string.IsNullOrEmpty(cognit.Id))
                cognit.Id = Cognit.ComputeId(cognit.ProviderId, cognit.ModelId);
            var existing = _cognits.FirstOrDefault(c => c.Id == cognit.Id);
            if (existing != null)
            {
                // Same id with a different provider or model is logged as a collision; either way
                // the existing entry is kept and false returned.
                if (existing.ProviderId != cognit.ProviderId || existing.ModelId != cognit.ModelId)
                    CoreDiagnostics.Log("COGNIT_REGISTRY",
                        $"HASH COLLISION: id '{cognit.Id}' — existing={existing.ProviderId}:{existing.ModelId}, new={cognit.ProviderId}:{cognit.ModelId}");
                else
                    CoreDiagnostics.Log("COGNIT_REGISTRY", $"Duplicate id '{cognit.Id}' — Add() ignored");
                return false;
            }
            _cognits.Add(CopyCognit(cognit));
        }
        Persist();
        Changed?.Invoke();
        return true;
    }

    public void Update(Cognit cognit)
    {
        lock (_lock)
        {
            var idx = _cognits.FindIndex(c => c.Id == cognit.Id);
            // An unknown id is ignored, with no save and no Changed event.
            if (idx < 0) return;
            _cognits[idx] = CopyCognit(cognit);
        }
        Persist();
        Changed?.Invoke();
    }

    public void Remove(string id)
    {
        lock (_lock)
        {
            var removed = _cognits.RemoveAll(c => c.Id == id);
            if (removed == 0) return;
            // Role assignments pointing at the removed id are dropped too.
            _roleAssignments.RemoveAll(r => r.CognitId == id);
        }
        Persist();
        Changed?.Invoke();
    }

    public void ReplaceCognit(string oldId, Cognit newCognit)
    {
        lock (_lock)
        {
            if (string.IsNullOrEmpty(newCognit.Id))
                newCognit.Id = Cognit.ComputeId(newCognit.ProviderId, newCognit.ModelId);
            // Keeping oldId is allowed; only a clash with another cognit throws, before anything
            // is changed.
            if (newCognit.Id != oldId && _cognits.Any(c => c.Id == newCognit.Id))
                throw new InvalidOperationException($"A cognit with id '{newCognit.Id}' already exists.");
            // Roles are collected before removal and retargeted afterwards, so assignments follow
            // the cognit to its new id. The new entry goes to the end of the list and is added
            // even when oldId did not exist.
            var oldRoles = _roleAssignments.Where(r => r.CognitId == oldId).ToList();
            _cognits.RemoveAll(c => c.Id == oldId);
            _cognits.Add(CopyCognit(newCognit));
            foreach (var role in oldRoles)
                role.CognitId = newCognit.Id;
        }
        Persist();
        Changed?.Invoke();
    }

    public void RemoveByProvider(string providerId)
    {
        lock (_lock)
        {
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
        {
            return [.. _roleAssignments
                .Where(r => r.CognitId == cognitId)
                .Select(r => r.Role)];
        }
    }

    public RoleAssignment GetRoleAssignment(string role)
    {
        lock (_lock)
        {
            // Role names match without regard to case, so "Chat" and "chat" name the same slot.
            var ra = _roleAssignments.FirstOrDefault(r => string.Equals(r.Role, role, StringComparison.OrdinalIgnoreCase));
            return ra != null ? CopyRole(ra) : null;
        }
    }

    public void SetRoleAssignment(string role, string cognitId)
    {
        lock (_lock)
        {
            var entry = new RoleAssignment { Role = role, CognitId = cognitId };
            // An existing role keeps its position and gets the new entry; otherwise one is
            // appended. cognitId is not checked against the list.
            var idx = _roleAssignments.FindIndex(r => string.Equals(r.Role, role, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
                _roleAssignments[idx] = entry;
            else
                _roleAssignments.Add(entry);
        }
        Persist();
        Changed?.Invoke();
    }

    public void ClearRoleAssignment(string role)
    {
        lock (_lock)
        {
            var removed = _roleAssignments.RemoveAll(r => string.Equals(r.Role, role, StringComparison.OrdinalIgnoreCase));
            if (removed == 0) return;
        }
        Persist();
        Changed?.Invoke();
    }

    private void Persist()
    {
        // With no UI dispatcher available, nothing is saved.
        if (!_ui.IsAvailable)
            return;
        if (!_ui.CheckAccess())
        {
            // The save happens later on the UI thread and reads whatever the lists hold at that
            // time.
            _ui.Post(Persist);
            return;
        }

        AppSettings settingsCopy;
        List<Cognit> cognitsCopy;
        List<RoleAssignment> rolesCopy;
        lock (_lock)
        {
            settingsCopy = _settings;
            // Empty lists are stored as null rather than as empty lists.
            cognitsCopy = _cognits.Count > 0 ? [.. _cognits.Select(CopyCognit)] : null;
            rolesCopy = _roleAssignments.Count > 0 ? [.. _roleAssignments.Select(CopyRole)] : null;
        }

        // The settings object itself is written to outside the lock, then passed to Save.
        settingsCopy.Cognits = cognitsCopy;
        settingsCopy.RoleAssignments = rolesCopy;
        _settingsService.Save(settingsCopy);
    }

    /// <summary>
    /// Only the fields listed here are carried into the new Cognit.
    /// </summary>
    private static Cognit CopyCognit(Cognit c)
    {
        return new Cognit
        {
            Id = c.Id,
            Name = c.Name,
            ProviderId = c.ProviderId,
            ModelId = c.ModelId,
            Temperature = c.Temperature,
            MaxTokens = c.MaxTokens,
            SystemPromptOverride = c.SystemPromptOverride
        };
    }

    private static RoleAssignment CopyRole(RoleAssignment r)
    {
        return new RoleAssignment { Role = r.Role, CognitId = r.CognitId };
    }
}
