/*
 * Serves a read of selected application settings and a single-key update over the mesh, using a
 * SettingsService that this class creates itself. An update runs in three stages: the key is
 * checked against a fixed ordinal allowlist, the value is type- and range-checked outside any
 * lock, and only then is the write gate taken. Inside the gate, settings are reloaded, the one
 * field is assigned and the whole object is saved. Register must run before either command can be
 * handled.
 */
using System.Text.Json;
using System.Threading.Tasks;
using QuaraLia.Core.Services;
using QuaraLia.Core.Models;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// v1.3.72 — Mesh dispatcher for settings.get/settings.update.
/// Reads/writes AppSettings via SettingsService.
/// </summary>
public sealed class MeshSettingsService : IDisposable
{
    /// <summary>
    /// Created by this class, not injected; its WriteGate is what serializes the updates below.
    /// </summary>
    private readonly SettingsService _settings;

    /// <summary>
    /// The optional directory override is passed straight to SettingsService.
    /// </summary>
    public MeshSettingsService(string? settingsDirOverride = null)
    {
        _settings = new SettingsService(settingsDirOverride);
    }

    public void Register(MeshRouter router)
    {
        // Until Register runs, the router has no handler for either settings command.
        router.Register("settings.get", HandleSettingsGet);
        router.Register("settings.update", HandleSettingsUpdate);
    }

    private Task<object?> HandleSettingsGet(MeshCommandFrame command, MeshConnectionContext ctx)
    {
        // Loaded on every call; this class caches nothing between requests.
        var settings = _settings.Load(true);
        return Task.FromResult<object?>(new
        {
            remoteAccessEnabled = settings.RemoteAccessEnabled,
            reviewerEnabled = settings.ReviewerEnabled,
            autoApprovePlans = settings.AutoApprovePlans,
            reviewAutoRetries = settings.ReviewAutoRetries,
            autoConfirmPlanMode = settings.AutoConfirmPlanMode,
            voiceInputEnabled = settings.VoiceInputEnabled,
            spellCheckLanguage = settings.SpellCheckLanguage,
            cloudSyncEnabled = settings.CloudSyncEnabled,
            updateChannel = settings.UpdateChannel,
            // v2.1.42: reports the new-project parent folder (full path). An unset
            // (null) setting means the built-in default root — return that, never
            // the bare null, so remote callers always see a usable absolute path.
            newProjectsRoot = PathHelper.EffectiveNewProjectsRoot(settings.NewProjectsRoot),
        });
    }

    private async Task<object?> HandleSettingsUpdate(MeshCommandFrame command, MeshConnectionContext ctx)
    {
        // A non-string key reads as null here and is reported as "Missing key", the same as an
        // empty one.
        var key = OptionalString(command.Params, "key");
        if (string.IsNullOrEmpty(key))
        {
            throw new MeshErrorException("INVALID_PARAMS", "Missing key");
        }

        // Explicit allowlist: only keys in UpdatableSettingsKeys may be written; authToken,
        // RemoteAccessEnabled and anything else not listed are refused.
        if (!UpdatableSettingsKeys.Contains(key))
        {
            // The comparison is ordinal, so "reviewerEnabled" or any other casing variant is
            // refused.
            throw new MeshErrorException("INVALID_PARAMS", $"Key not allowed: {key}");
        }

        // Presence is all that is checked here; an explicit JSON null passes and then fails the
        // type check for its key below.
        if (!command.Params.HasValue || command.Params.Value.ValueKind != JsonValueKind.Object
            || !command.Params.Value.TryGetProperty("value", out var valueEl))
        {
            throw new MeshErrorException("INVALID_PARAMS", "Missing value");
        }

        // Only the one variable that matches the key's branch gets set.
        bool? boolValue = null;
        int? intValue = null;
        string? stringValue = null;

        // Every allowlisted key has a case, so the value is fully validated before any lock is
        // taken.
        switch (key)
        {
            case nameof(AppSettings.ReviewerEnabled):
            case nameof(AppSettings.AutoConfirmPlanMode):
                if (valueEl.ValueKind != JsonValueKind.True && valueEl.ValueKind != JsonValueKind.False)
                    throw new MeshErrorException("INVALID_PARAMS", $"Expected boolean value for {key}");
                boolValue = valueEl.GetBoolean();
                break;

            case nameof(AppSettings.ReviewAutoRetries):
                // Range example: 0 and 50 are accepted, while 51 or -1 are rejected below.
                if (valueEl.ValueKind != JsonValueKind.Number || !valueEl.TryGetInt32(out var ri))
                    throw new MeshErrorException("INVALID_PARAMS", $"Expected numeric value for {key}");
                if (ri < 0 || ri > 50)
                    throw new MeshErrorException("INVALID_PARAMS", "ReviewAutoRetries must be between 0 and 50");
                intValue = ri;
                break;

            // v2.1.42: new-project parent folder. Validated and normalized via
            // PathHelper.ValidateNewProjectsRoot before being persisted.
            case nameof(AppSettings.NewProjectsRoot):
                if (valueEl.ValueKind != JsonValueKind.String)
                    throw new MeshErrorException("INVALID_PARAMS", $"Expected string value for {key}");
                // The normalized form returned by PathHelper is what gets stored, not the raw
                // string that was sent.
                var (ok, normalized, error) = PathHelper.ValidateNewProjectsRoot(valueEl.GetString());
                if (!ok)
                    throw new MeshErrorException("INVALID_PARAMS", error ?? "Invalid NewProjectsRoot path");
                stringValue = normalized;
                break;
        }

        // Waiting only after validation means a malformed request never holds the gate.
        await _settings.WriteGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Settings are reloaded inside the gate so the write starts from the latest saved
            // state; an unreadable file is refused rather than overwritten with defaults.
            if (!_settings.TryLoad(out var settings, out var loadError))
                throw new MeshErrorException("INTERNAL", $"Settings could not be read: {loadError}");
            // The null-forgiving operators depend on the first switch having set the matching
            // value for this same key.
            switch (key)
            {
                case nameof(AppSettings.ReviewerEnabled): settings.ReviewerEnabled = boolValue!.Value; break;
                case nameof(AppSettings.AutoConfirmPlanMode): settings.AutoConfirmPlanMode = boolValue!.Value; break;
                case nameof(AppSettings.ReviewAutoRetries): settings.ReviewAutoRetries = intValue!.Value; break;
                case nameof(AppSettings.NewProjectsRoot):
                    const string npLabel = "MESH";
                    CoreDiagnostics.Log(npLabel, $"settings.update NewProjectsRoot: '{settings.NewProjectsRoot ?? "(default)"}' -> '{stringValue ?? "(default)"}'");
                    settings.NewProjectsRoot = stringValue;
                    break;
            }
            // Save writes the whole object, so every other field is written back exactly as it was
            // just loaded.
            _settings.Save(settings);
        }
        finally
        {
            // Released in finally so a failed load or save never leaves the gate held.
            _settings.WriteGate.Release();
        }

        return new { updated = true };
    }

    /// <summary>
    /// Same lenient rule as the schedule reader: anything other than a present string yields null.
    /// </summary>
    private static string? OptionalString(JsonElement? @params, string name)
    {
        return @params.HasValue && @params.Value.ValueKind == JsonValueKind.Object
            && @params.Value.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;
    }

    /// <summary>
    /// Nothing to release; the SettingsService created here is not disposed.
    /// </summary>
    public void Dispose() { }

    /// <summary>
    /// Explicit allowlist of settings.update-writable keys.
    /// </summary>
    private static readonly HashSet<string> UpdatableSettingsKeys = new(StringComparer.Ordinal)
    {
        nameof(AppSettings.ReviewerEnabled),
        nameof(AppSettings.ReviewAutoRetries),
        nameof(AppSettings.AutoConfirmPlanMode),
        nameof(AppSettings.NewProjectsRoot),
    };
}
