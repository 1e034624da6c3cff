/*
 * Keeps a lock-guarded in-memory list of OpenAI-style provider entries seeded from settings, and
 * hands out copies so callers never hold the stored objects. Add, Update and Remove change the
 * list under the lock, write it back into the settings object and save it, then raise Changed
 * outside the lock. Reload replaces both the settings and the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// In-memory OpenAI-style provider registry: load from <see cref="AppSettings"/>, persist on CRUD.
/// </summary>
public class OpenAiProviderRegistry
{
    private readonly SettingsService _settingsService;
    private readonly object _lock = new();
    private AppSettings _settings;
    /// <summary>
    /// Holds private copies only; read or changed only while holding _lock.
    /// </summary>
    private readonly List<OpenAiProvider> _providers;

    public event Action? Changed;

    public OpenAiProviderRegistry(SettingsService settingsService, AppSettings settings)
    {
        _settingsService = settingsService;
        _settings = settings;
        // A null provider list in settings yields an empty registry.
        _providers = settings.OpenAiProviders != null
            ? settings.OpenAiProviders.Select(CopyProvider).ToList()
            : new List<OpenAiProvider>();
    }

    /// <summary>Replace the in-memory list from freshly loaded settings (call after hydration or manual disk read).</summary>
    public void Reload(AppSettings settings)
    {
        lock (_lock)
        {
            _settings = settings;
            _providers.Clear();
            if (settings.OpenAiProviders != null && settings.OpenAiProviders.Count > 0)
                _providers.AddRange(settings.OpenAiProviders.Select(CopyProvider));
        }

        // Raised after the lock is released, so handlers run without holding it.
        Changed?.Invoke();
    }

    public IReadOnlyList<OpenAiProvider> GetAll()
    {
        lock (_lock)
            return _providers.Select(CopyProvider).ToList().AsReadOnly();
    }

    public IReadOnlyList<OpenAiProvider> GetEnabled()
    {
        lock (_lock)
            return _providers.Where(p => p.Enabled).Select(CopyProvider).ToList().AsReadOnly();
    }

    public OpenAiProvider? GetById(string id)
    {
        lock (_lock)
        {
            var p = _providers.FirstOrDefault(x => x.Id == id);
            return p == null ? null : CopyProvider(p);
        }
    }

    /// <summary>
    /// Copies field by field; a property not listed here is dropped on every read, add, update and
    /// save.
    /// </summary>
    private static OpenAiProvider CopyProvider(OpenAiProvider p)
    {
        return new OpenAiProvider
        {
            Id = p.Id,
            Name = p.Name,
            ApiEndpoint = p.ApiEndpoint,
            ApiKeySecretName = p.ApiKeySecretName,
            DefaultModelId = p.DefaultModelId,
            Temperature = p.Temperature,
            MaxTokens = p.MaxTokens,
            Enabled = p.Enabled,
            AllowPrivateNetwork = p.AllowPrivateNetwork
        };
    }

    public void Add(OpenAiProvider provider)
    {
        lock (_lock)
        {
            // Writes the generated id back into the caller's object, so the caller can learn the
            // new id.
            if (string.IsNullOrEmpty(provider.Id))
                provider.Id = Guid.NewGuid().ToString();
            // A duplicate id leaves the list unchanged, with no save and no Changed event.
            if (_providers.Any(p => p.Id == provider.Id))
            {
                CoreDiagnostics.Log("PROVIDER_REGISTRY", $"Duplicate id '{provider.Id}' — Add() ignored");
                return;
            }

            _providers.Add(CopyProvider(provider));
            Persist();
        }

        Changed?.Invoke();
    }

    public void Update(OpenAiProvider provider)
    {
        lock (_lock)
        {
            var idx = _providers.FindIndex(p => p.Id == provider.Id);
            // An unknown id is a silent no-op: nothing is saved and no event fires.
            if (idx < 0)
                return;
            _providers[idx] = CopyProvider(provider);
            Persist();
        }

        Changed?.Invoke();
    }

    public void Remove(string id)
    {
        lock (_lock)
        {
            var removed = _providers.RemoveAll(p => p.Id == id);
            // Nothing matched, so there is no save and no event.
            if (removed == 0)
                return;
            Persist();
        }

        Changed?.Invoke();
    }

    private void Persist()
    {
        // Runs inside the caller's lock; an empty list is stored as null rather than an empty
        // list.
        _settings.OpenAiProviders = _providers.Count > 0
            ? _providers.Select(CopyProvider).ToList()
            : null;
        _settingsService.Save(_settings);
    }
}
