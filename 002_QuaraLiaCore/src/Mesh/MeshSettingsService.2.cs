/*
 * Serves two mesh commands over the local settings store: a read that returns nine fields, and a
 * write that changes exactly one whitelisted key per call. Register must be called with a router
 * to wire them up. An update checks the key, then the value's JSON type and range, before it takes
 * the lock. Only then does it load, assign and save, so a rejected request never touches stored
 * settings.
 */
using System.Collections.Generic;
using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Whitelisted settings bridge for the Mesh.
/// Only the four knobs below are remote-updatable.
/// </summary>
public sealed class MeshSettingsService : IDisposable
{
    /// Whitelist of remote-updatable setting keys; everything else (RemoteAccessEnabled, TeamRules,
    /// RobotPathOverrides, FeatureFlags, launcher state, …) is explicitly off-limits.
    private static readonly HashSet<string> UpdatableSettingsKeys = new(StringComparer.Ordinal)
    {
        nameof(AppSettings.ReviewerEnabled),
        nameof(AppSettings.AutoApprovePlans),
        nameof(AppSettings.ReviewAutoRetries),
        nameof(AppSettings.AutoConfirmPlanMode),
    };

    /// <summary>
    /// Every load and save goes through this store; the optional directory override is handed
    /// straight to it.
    /// </summary>
    private readonly SettingsService _settings;
    /// `Load()` returns a per-call defaults-on-missing instance; guard the read-modify-write.
    private readonly object _settingsLock = new();

    public MeshSettingsService(string? settingsDirOverride = null)
    {
        _settings = new SettingsService(settingsDirOverride);
    }

    public void Register(MeshRouter router)
    {
        // 'settings.get' returns the updatable keys plus read-only fields (RemoteAccessEnabled,
        // VoiceInputEnabled, SpellCheckLanguage, CloudSyncEnabled, UpdateChannel); only the
        // whitelisted keys can be changed through 'settings.update'.
        router.Register("settings.get", HandleSettingsGet);
        router.Register("settings.update", HandleSettingsUpdate);
    }

    /// <summary>
    /// Reads through Load without taking _settingsLock. The anonymous object's property names
    /// become the field names in the reply, and fields outside the whitelist here are report-only.
    /// </summary>
    private Task<object?> HandleSettingsGet(MeshCommandFrame command, MeshConnectionContext ctx)
    {
        var s = _settings.Load();
        return Task.FromResult<object?>(new
        {
            s.RemoteAccessEnabled,
            s.ReviewerEnabled,
            s.AutoApprovePlans,
            s.ReviewAutoRetries,
            s.AutoConfirmPlanMode,
            s.VoiceInputEnabled,
            s.SpellCheckLanguage,
            s.CloudSyncEnabled,
            s.UpdateChannel,
        });
    }

    private Task<object?> HandleSettingsUpdate(MeshCommandFrame command, MeshConnectionContext ctx)
    {
        // A key sent as a non-string JSON value reads as null and gets "Missing key". The
        // whitelist compares ordinally, so "reviewerEnabled" is rejected even though
        // "ReviewerEnabled" is allowed.
        var key = OptionalString(command.Params, "key");
        if (string.IsNullOrEmpty(key))
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, "Missing key");
        if (!UpdatableSettingsKeys.Contains(key))
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, $"Key not allowed: {key}");

        // "value" may be present with any JSON kind at this point; the per-key switch below
        // decides whether that kind fits.
        if (command.Params is not { ValueKind: JsonValueKind.Object } p || !p.TryGetProperty("value", out var raw))
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, "Missing value");

        // Only the nullable that matches the key's branch gets set. The assignment switch inside
        // the lock relies on that pairing when it uses the null-forgiving Value.
        bool? boolValue = null;
        int? intValue = null;
        switch (key)
        {
            case nameof(AppSettings.ReviewerEnabled):
            case nameof(AppSettings.AutoApprovePlans):
            case nameof(AppSettings.AutoConfirmPlanMode):
                // Only literal JSON true/false passes; the string "true" or the number 1 is
                // rejected.
                if (raw.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    throw new MeshErrorException(MeshErrorCodes.InvalidParams, $"Expected boolean value for {key}");
                boolValue = raw.GetBoolean();
                break;
            case nameof(AppSettings.ReviewAutoRetries):
                // The value must be a JSON number that fits Int32 with no fraction, so 3.5 or 1e12
                // fails here. The range check then accepts 0 and 50 but rejects -1 and 51.
                if (raw.ValueKind != JsonValueKind.Number || !raw.TryGetInt32(out int iv))
                    throw new MeshErrorException(MeshErrorCodes.InvalidParams, $"Expected numeric value for {key}");
                if (iv < 0 || iv > 50)
                    throw new MeshErrorException(MeshErrorCodes.InvalidParams, "ReviewAutoRetries must be between 0 and 50");
                intValue = iv;
                break;
        }

        // Serialises load-assign-save within this instance, so two concurrent updates to different
        // keys do not overwrite each other's change with a stale copy.
        lock (_settingsLock)
        {
            // When the load fails, the method throws before Save, so nothing is written from that
            // request.
            if (!_settings.TryLoad(out var settings, out var loadError))
                throw new MeshErrorException(MeshErrorCodes.Internal, $"Settings could not be read: {loadError}");
            switch (key)
            {
                case nameof(AppSettings.ReviewerEnabled): settings.ReviewerEnabled = boolValue!.Value; break;
                case nameof(AppSettings.AutoApprovePlans): settings.AutoApprovePlans = boolValue!.Value; break;
                case nameof(AppSettings.AutoConfirmPlanMode): settings.AutoConfirmPlanMode = boolValue!.Value; break;
                case nameof(AppSettings.ReviewAutoRetries): settings.ReviewAutoRetries = intValue!.Value; break;
            }
            _settings.Save(settings);
        }

        return Task.FromResult<object?>(new { ok = true });
    }

    private static string? OptionalString(JsonElement? @params, string name)
    {
        if (@params is { ValueKind: JsonValueKind.Object } p &&
            p.TryGetProperty(name, out var v) &&
            v.ValueKind == JsonValueKind.String)
            return v.GetString();
        return null;
    }

    public void Dispose() { /* SettingsService holds no unmanaged resources */ }
}
