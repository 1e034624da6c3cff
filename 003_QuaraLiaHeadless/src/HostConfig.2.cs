/*
 * Loads, checks and saves the headless node settings (port, relay and an executable path) as JSON
 * in host.json under a given data directory, writing defaults when no file exists.
 */
using QuaraLia.Core;
using QuaraLia.Core.Infrastructure;
using System.IO;
using System.Text.Json;

namespace QuaraLia.Headless;

/// <summary>
/// Headless node configuration, persisted at %MESHDATA%/host.json.
/// </summary>
public sealed class HostConfig {
    public const int DefaultPort = 47815;

    /// <summary>Port the native host listens on (loopback only). Default 47815.</summary>
    public int Port { get; set; } = DefaultPort;
    public RelayConfig Relay { get; set; } = new RelayConfig();
    public string? ClaudeExePath { get; set; }

    public static HostConfig LoadOrCreate(string meshDataDir)
        => LoadOrCreate(meshDataDir, out _);

    /// <summary>Reads host.json (creating defaults). fromDisk is false when an existing file had to be discarded.</summary>
    public static HostConfig LoadOrCreate(string meshDataDir, out bool fromDisk) {
        var path = Path.Combine(meshDataDir, "host.json");
        if (File.Exists(path)) {
            try {
                var loaded = JsonSerializer.Deserialize<HostConfig>(File.ReadAllText(path), JsonDefaults.ReadOptions);
                // A file is accepted only if its port lies in 1..65535; for example, 0 or 70000
                // falls back to defaults.
                if (loaded is { Port: > 0 and < 65536 }) {
                    // Replaces a Relay that the JSON set to null, so callers can use it without a
                    // null check.
                    loaded.Relay ??= new RelayConfig();
                    fromDisk = true;
                    return loaded;
                }
                CoreDiagnostics.Log("MESH", "host.json has an out-of-range port; using defaults.");
            } catch (Exception e) {
                CoreDiagnostics.Log("MESH", $"host.json unreadable, using defaults: {e.Message}");
            }
            // The rejected file is left on disk; it is replaced only when Save writes new
            // settings.
            fromDisk = false;
            return new HostConfig();   // discarded corruption → same first-run defaults
        }
        var config = new HostConfig();
        Directory.CreateDirectory(meshDataDir);
        FileHelper.AtomicWrite(path, JsonSerializer.Serialize(config, JsonDefaults.Options));
        // A freshly created file also reports true; only a discarded existing file reports false.
        fromDisk = true;
        return config;
    }

    public void Save(string meshDataDir) {
        // Creates the directory first, so saving works even before any LoadOrCreate call.
        Directory.CreateDirectory(meshDataDir);
        FileHelper.AtomicWrite(Path.Combine(meshDataDir, "host.json"),
            JsonSerializer.Serialize(this, JsonDefaults.Options));
    }

    public sealed class RelayConfig {
        public string? Url { get; set; }
        public bool Enabled { get; set; }
    }
}
