/*
 * Keeps a durable per-machine mesh identity in machine.json and turns it into the descriptor that
 * machine.describe returns. LoadOrCreate reuses a stored identity whose id is not blank. Otherwise
 * it mints a new id and writes it atomically, so later runs read back the same id. BuildDescriptor
 * combines that identity with the running platform, the entry assembly's version and the caller's
 * capability list. The DTO classes hold the serialized shape.
 */
using System.Reflection;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

/// <summary>Descriptor returned by machine.describe.</summary>
public sealed class MachineDescriptor
{
    public string MachineId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Os { get; set; } = "";
    public string HeadlessVersion { get; set; } = "";
    /// <summary>
    /// Defaults to the range 1..1, the same range BuildDescriptor sets explicitly.
    /// </summary>
    public MeshProtocolRange Protocol { get; set; } = new();
    public List<string> Capabilities { get; set; } = new();
    public List<MeshProjectDescriptor> Projects { get; set; } = new();
    /// <summary>
    /// Defaults to true, and BuildDescriptor does not set it, so every built descriptor reports
    /// itself online.
    /// </summary>
    public bool Online { get; set; } = true;
}

public sealed class MeshProtocolRange
{
    public int Min { get; set; } = 1;
    public int Max { get; set; } = 1;
}

/// <summary>Project as advertised in a descriptor.</summary>
public sealed class MeshProjectDescriptor
{
    public string? GitRemote { get; set; }
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> TechStack { get; set; } = new();
}

/// <summary>
/// Durable per-machine identity, persisted in <c>machine.json</c>: the mesh address
/// (<c>m-</c> + 12 hex) minted on first run and kept across restarts.
/// </summary>
public sealed class MachineIdentity
{
    public string MachineId { get; set; } = "";
    public string DisplayName { get; set; } = "";

    /// <summary>
    /// Loads <c>machine.json</c> from <paramref name="meshDataDir"/>, or mints and writes a fresh
    /// identity when the file is missing, corrupt or has no machine id.
    /// </summary>
    public static MachineIdentity LoadOrCreate(string meshDataDir)
    {
        var path = Path.Combine(meshDataDir, "machine.json");
        if (File.Exists(path))
        {
            // This read sits outside the try, so I/O errors reach the caller; only a JsonException
            // leads to re-minting.
            var json = File.ReadAllText(path);
            try
            {
                var existing = JsonSerializer.Deserialize<MachineIdentity>(json, JsonDefaults.ReadOptions);
                // A file whose machineId is missing or blank is treated like a missing file, and
                // the fresh identity overwrites it.
                if (!string.IsNullOrWhiteSpace(existing?.MachineId)) return existing!;
                CoreDiagnostics.Log("MESH", "machine.json has no machineId; re-minting identity.");
            }
            catch (JsonException ex)
            {
                CoreDiagnostics.Log("MESH", $"machine.json corrupt, re-minting identity: {ex.Message}");
            }
        }

        // The "N" format gives 32 hex digits; keeping the first 12 yields an id of "m-" plus 12
        // hex characters, 14 characters in all.
        var fresh = new MachineIdentity
        {
            MachineId = "m-" + Guid.NewGuid().ToString("N")[..12],
            DisplayName = Environment.MachineName
        };
        // On first run the data folder may not exist yet, so it is created before the write.
        Directory.CreateDirectory(meshDataDir);
        FileHelper.AtomicWrite(path, JsonSerializer.Serialize(fresh, JsonDefaults.Options));
        return fresh;
    }

    /// <summary>Descriptor for machine.describe.</summary>
    public MachineDescriptor BuildDescriptor(IReadOnlyList<string> capabilities) => new()
    {
        MachineId = MachineId,
        DisplayName = DisplayName,
        Os = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux",
        HeadlessVersion = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly())
                              .GetName().Version?.ToString(3) ?? "0.0.0",
        Protocol = new MeshProtocolRange { Min = 1, Max = 1 },
        Capabilities = capabilities.ToList()
    };
}
