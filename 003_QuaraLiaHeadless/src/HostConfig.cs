using System.Text.Json;
using QuaraLia.Core;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Services;

namespace QuaraLia.Headless;

/// <summary>
/// The headless node's *persisted* configuration — the port it listens on and
/// the operator policy flags the daemon applies at startup — stored as
/// <c>host.json</c> in the daemon data directory. Every property is optional,
/// so a partial file just overrides what it names.
/// </summary>
public sealed class HostConfig
{
    /// <summary>
    /// Used whenever host.json is absent or rejected.
    /// </summary>
    public const int DefaultPort = 47815;

    /// <summary>The loopback WebSocket port this node listens on.</summary>
    public int Port { get; set; } = DefaultPort;

    /// <summary>Whether the host-exec (shell) mesh endpoints are enabled.</summary>
    public bool NodeExecEnabled { get; set; } = true;

    /// <summary>Whether the host may install/upgrade the Claude CLI when missing.</summary>
    public bool AutoInstallClaudeCli { get; set; } = true;

    /// <summary>Relay endpoint advertised by this node.</summary>
    public RelayConfig Relay { get; set; } = new();

    /// <summary>Base address of the cloud API (mail, media, chat sync), e.g. <c>http://127.0.0.1:N/api</c>;
    /// absent, each cloud client keeps its own address.</summary>
    public string? CloudBaseUrl { get; set; }

    /// <summary>Local LLM runner settings.</summary>
    public LocalLlmConfig LocalLlm { get; set; } = new();

    /// <summary>Operator override of the resolved `claude` executable (full path).</summary>
    public string? ClaudeExePath { get; set; }

    /// <summary>Whether the team pipeline is enabled.</summary>
    public bool TeamPipelineEnabled { get; set; }

    /// <summary>Operator policy gate for the Secretary observation pipeline.
    /// Default OFF.</summary>
    public bool SecretaryObservationEnabled { get; set; }

    /// <summary>Dispatch and child-supervision diagnostics for the team pipeline.</summary>
    public bool TeamDispatchVerboseDiagnostics { get; set; }

    /// <summary>Reads the observation flag from the host.json INSIDE
    /// <paramref name="meshDataDir"/> (the same file <see cref="LoadOrCreate(string)"/>
    /// uses), without any of its defaulting.</summary>
    public static bool ReadSecretaryObservationEnabled(string meshDataDir) =>
        SecretaryDaemonFlag.ReadEnabled(Path.Combine(meshDataDir, "host.json"));

    /// <summary>
    /// Loads host.json from the daemon data directory. A missing file gets a
    /// default config written and used; an unreadable file or an out-of-range
    /// port falls back to defaults. Never throws on bad file content.
    /// </summary>
    public static HostConfig LoadOrCreate(string meshDataDir) =>
        LoadOrCreate(meshDataDir, out _);

    /// <summary>
    /// Same load-or-create, plus whether the config now on disk is the one in
    /// use: true for a file read as written and for a freshly written default,
    /// false for every fallback branch (unreadable file, out-of-range port).
    /// </summary>
    public static HostConfig LoadOrCreate(string meshDataDir, out bool fromDisk)
    {
        var path = Path.Combine(meshDataDir, "host.json");
        if (File.Exists(path))
        {
            try
            {
                var onDisk = JsonSerializer.Deserialize<HostConfig>(File.ReadAllText(path), JsonDefaults.ReadOptions);
                // Port must be 1..65535. Port 0, or anything above 65535, rejects the whole file.
                // For example, {"port":0,"nodeExecEnabled":false} also loses the exec flag and
                // returns all defaults.
                if (onDisk != null && onDisk.Port is > 0 and < 65536)
                {
                    // An explicit JSON null for relay or localLlm would leave the nested object
                    // null. Both are restored so callers can dereference them.
                    onDisk.Relay ??= new RelayConfig();
                    onDisk.LocalLlm ??= new LocalLlmConfig();
                    fromDisk = true;
                    return onDisk;
                }
                CoreDiagnostics.Log("MESH", "host.json has an out-of-range port; using defaults.");
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("MESH", $"host.json unreadable, using defaults: {ex.Message}");
            }
            // A rejected file is left as it is on disk. fromDisk false tells the caller the
            // defaults in use differ from it.
            fromDisk = false;
            return new HostConfig();
        }

        // Only the missing-file branch writes to disk. An existing file is never overwritten here.
        var defaults = new HostConfig();
        Directory.CreateDirectory(meshDataDir);
        FileHelper.AtomicWrite(path, JsonSerializer.Serialize(defaults, JsonDefaults.Options));
        fromDisk = true;
        return defaults;
    }

    /// <summary>Persists this config into the daemon data directory.</summary>
    public void Save(string meshDataDir)
    {
        Directory.CreateDirectory(meshDataDir);
        FileHelper.AtomicWrite(Path.Combine(meshDataDir, "host.json"),
            JsonSerializer.Serialize(this, JsonDefaults.Options));
    }

    public sealed class RelayConfig
    {
        public string? Url { get; set; }
        public bool Enabled { get; set; }
    }

    /// <summary>Local LLM runner config. <see cref="Enabled"/> defaults OFF.</summary>
    public sealed class LocalLlmConfig
    {
        public bool Enabled { get; set; }
        public string? BaseUrl { get; set; }
        public string? ApiKey { get; set; }
        public bool AllowPrivateNetwork { get; set; } = true;
        /// <summary>
        /// Timeout is in seconds: 600 is 10 minutes. The response cap of 8 * 1024 * 1024 is 8 MiB.
        /// </summary>
        public int RequestTimeoutSeconds { get; set; } = 600;
        public int MaxResponseBytes { get; set; } = 8 * 1024 * 1024;
    }
}
