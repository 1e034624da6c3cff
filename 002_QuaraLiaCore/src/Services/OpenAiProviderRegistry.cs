/*
 * Keeps a lock-guarded in-memory list of OpenAI provider configurations, seeded from app settings.
 * Every read and write goes through CopyProvider, so callers never hold the stored instances. Add,
 * Update and Remove change the list under the lock, write a copy back into the settings object and
 * save it. Afterwards they raise Changed outside the lock. Reload swaps in new settings without
 * saving.
 */
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public class OpenAiProviderRegistry
{
    private readonly SettingsService _settingsService;
    private AppSettings _settings;
    private readonly List<OpenAiProvider> _providers;
    /// <summary>
    /// Guards _providers and _settings; Changed is always invoked after the lock is released, so
    /// handlers run without it held.
    /// </summary>
    private readonly object _lock = new();

    public event Action? Changed;

    public OpenAiProviderRegistry(SettingsService settingsService, AppSettings settings)
    {
        _settingsService = settingsService;
        _settings = settings;
        // A null provider list in settings becomes an empty list.
        _providers = settings.OpenAiProviders?.Select(CopyProvider).ToList() ?? new();
    }

    public void Reload(AppSettings settings)
    {
        lock (_lock)
        {
            _settings = settings;
            _providers.Clear();
            if (settings.OpenAiProviders is { Count: > 0 })
            {
                _providers.AddRange(settings.OpenAiProviders.Select(CopyProvider));
            }
        }
        Changed?.Invoke();
    }

    public IReadOnlyList<OpenAiProvider> GetAll()
    {
        lock (_lock) return _providers.Select(CopyProvider).ToList().AsReadOnly();
    }

    public IReadOnlyList<OpenAiProvider> GetEnabled()
    {
        lock (_lock) return _providers.Where(p => p.Enabled).Select(CopyProvider).ToList().AsReadOnly();
    }

    public OpenAiProvider? GetById(string id)
    {
        lock (_lock)
        {
            var p = _providers.FirstOrDefault(p => p.Id == id);
            return p == null ? null : CopyProvider(p);
        }
    }

    /// <summary>
    /// Field-by-field shallow copy; a provider property not listed here is dropped on every read
    /// and save.
    /// </summary>
    private static OpenAiProvider CopyProvider(OpenAiProvider p) => new()
    {
        Id = p.Id,
        Name = p.Name,
        ApiEndpoint = p.ApiEndpoint,
        ApiKeySecretName = p.ApiKeySecretName,
        DefaultModelId = p.DefaultModelId,
        Temperature = p.Temperature,
        MaxTokens = p.MaxTokens,
        Enabled = p.Enabled,
        AllowPrivateNetwork = p.AllowPrivateNetwork,
        MachineId = p.MachineId
    };

    public bool Add(OpenAiProvider provider)
    {
        lock (_lock)
        {
            // A missing Id is filled with a new GUID on the caller's own object, so the caller can
            // read the assigned Id afterwards.
            if (string.IsNullOrEmpty(provider.Id)) provider.Id = Guid.NewGuid().ToString();
            // A duplicate returns false without saving or raising Changed.
            if (_providers.Any(p => p.Id == provider.Id))
            {
                CoreDiagnostics.Log("PROVIDER_REGISTRY", $"Duplicate id '{provider.Id}' — Add() ignored");
                return false;
            }
            _providers.Add(CopyProvider(provider));
            Persist();
        }
        Changed?.Invoke();
        return true;
    }

    public bool Update(OpenAiProvider provider)
    {
        lock (_lock)
        {
            var idx = _providers.FindIndex(p => p.Id == provider.Id);
            // An unknown Id returns false with nothing saved.
            if (idx < 0) return false;
            _providers[idx] = CopyProvider(provider);
            Persist();
        }
        Changed?.Invoke();
        return true;
    }

    public void Remove(string id)
    {
        lock (_lock)
        {
            // Removes every entry with this Id; when none match, nothing is saved and Changed is
            // not raised.
            if (_providers.RemoveAll(p => p.Id == id) == 0) return;
            Persist();
        }
        Changed?.Invoke();
    }

    private void Persist()
    {
        // An empty list is stored as null, which the constructor and Reload both read back as
        // empty.
        _settings.OpenAiProviders = _providers.Count > 0
            ? _providers.Select(CopyProvider).ToList()
            : null;
        _settingsService.Save(_settings);
    }
}
