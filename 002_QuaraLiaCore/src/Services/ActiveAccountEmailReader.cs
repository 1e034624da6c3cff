using System.IO;
using System.Text.Json;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Services;

/// <summary>
/// Reads the persisted active account email straight from the settings file without
/// constructing the full settings, so the low-level diagnostics logger can stamp the
/// current account email on its log lines.
/// </summary>
public sealed class ActiveAccountEmailReader
{
    /// <summary>Default cache lifetime.</summary>
    public static readonly TimeSpan DefaultCacheTtl = TimeSpan.FromSeconds(2);

    private readonly string _settingsPath;
    private readonly TimeSpan _cacheTtl;
    private readonly object _cacheLock = new();
    private string? _cachedEmail;
    private DateTime _cachedWriteUtc;
    private long _cachedLength = -1;
    private DateTime _cachedAtUtc;

    /// <summary>
    /// With no settings service given, a fresh one is built only to learn the settings file path. A
    /// null TTL falls back to DefaultCacheTtl.
    /// </summary>
    public ActiveAccountEmailReader(SettingsService? settingsService = null, TimeSpan? cacheTtl = null)
    {
        _settingsPath = (settingsService ?? new SettingsService(null)).SettingsFilePath;
        _cacheTtl = cacheTtl ?? DefaultCacheTtl;
    }

    /// <summary>
    /// Returns null when the file is missing, unreadable or malformed, or the email is absent or
    /// blank. Every failure is caught, so this never throws.
    /// </summary>
    public string? Read()
    {
        try
        {
            FileInfo fi = new FileInfo(_settingsPath);
            if (!fi.Exists)
                return null;

            // An unchanged file inside the TTL window is served from cache; a write, or the
            // window expiring, forces a fresh read so account switches still surface.
            DateTime writeUtc = fi.LastWriteTimeUtc;
            long length = fi.Length;
            DateTime now = DateTime.UtcNow;
            lock (_cacheLock)
            {
                // All three must hold: same length, same write time, and cached less than the TTL
                // ago. _cachedLength starts at -1, which no real file length matches, so the first
                // call always reads the file.
                if (_cachedLength == length &&
                    _cachedWriteUtc == writeUtc &&
                    now - _cachedAtUtc < _cacheTtl)
                {
                    return _cachedEmail;
                }
            }

            string? email = null;
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(_settingsPath)))
            {
                if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("activeAccountEmail", out JsonElement emailElem) &&
                    emailElem.ValueKind == JsonValueKind.String)
                {
                    email = emailElem.GetString();
                }
            }

            // Whitespace-only values count as absent, and a null result is cached like any other.
            if (string.IsNullOrWhiteSpace(email))
                email = null;

            // The cache is keyed on the length and write time sampled before parsing. A write
            // after that sample changes them, so the next call reads the file again.
            lock (_cacheLock)
            {
                _cachedEmail = email;
                _cachedWriteUtc = writeUtc;
                _cachedLength = length;
                _cachedAtUtc = now;
            }
            return email;
        }
        catch
        {
            return null;
        }
    }
}
