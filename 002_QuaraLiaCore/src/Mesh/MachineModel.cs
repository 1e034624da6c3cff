using QuaraLia.Core.Infrastructure;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Durable machine identity: minted once, persisted next to the mesh token
/// store, reused on every restart. <c>PairingTokenStore.SaveAllowlistEntry</c> keys
/// trusted clients by this value; the operator-console mints it in the join link.
/// Deliberately a new <c>m-&lt;12hex&gt;</c> form, not the legacy <c>Environment.MachineName</c>
/// fallback — two lab machines sharing a DNS name must stay distinct.
/// </summary>
public sealed class MachineIdentity
{
    public string MachineId { get; set; } = "";
    public string DisplayName { get; set; } = "";

    public static MachineIdentity LoadOrCreate(string meshDataDir)
    {
        var path = Path.Combine(meshDataDir, "machine.json");
        if (File.Exists(path))
        {
            // The read sits outside the try, so I/O errors propagate. Only malformed JSON leads to
            // re-minting.
            var json = File.ReadAllText(path);
            try
            {
                var existing = JsonSerializer.Deserialize<MachineIdentity>(json, JsonDefaults.ReadOptions);
                // A null, empty or whitespace MachineId counts as no identity. The non-null
                // assertion holds because that check passed.
                if (!string.IsNullOrWhiteSpace(existing?.MachineId)) return existing!;
                CoreDiagnostics.Log("MESH", "machine.json has no machineId; re-minting identity.");
            }
            catch (JsonException ex)
            {
                // The corrupt file is overwritten below with the newly minted identity.
                CoreDiagnostics.Log("MESH", "machine.json corrupt, re-minting identity: " + ex.Message);
            }
        }

        // "N" format is 32 hex digits with no hyphens. The first 12 give ids like
        // "m-3f2a9c0b41de".
        var identity = new MachineIdentity
        {
            MachineId = "m-" + Guid.NewGuid().ToString("N")[..12],
            DisplayName = Environment.MachineName,
        };
        // The directory may not exist on first run, so it is created before the write.
        Directory.CreateDirectory(meshDataDir);
        FileHelper.AtomicWrite(path, JsonSerializer.Serialize(identity, JsonDefaults.Options));
        return identity;
    }

    /// <summary>
    /// Read the already-minted identity WITHOUT minting a new one if the file is absent: the
    /// enrolment success reply needs the machine id for reconciliation, but
    /// enrolment may run on a machine that never minted its identity, so the minting path stays
    /// owned by <see cref="LoadOrCreate"/> and this stays side-effect-free.
    /// </summary>
    public static MachineIdentity? TryLoad(string meshDataDir)
    {
        var path = Path.Combine(meshDataDir, "machine.json");
        // An absent file gives null. This path never creates the directory or the file.
        if (!File.Exists(path)) return null;
        var json = File.ReadAllText(path);
        try
        {
            var existing = JsonSerializer.Deserialize<MachineIdentity>(json, JsonDefaults.ReadOptions);
            // This uses the same blank-id rule as LoadOrCreate, but returns null instead of
            // re-minting.
            return string.IsNullOrWhiteSpace(existing?.MachineId) ? null : existing;
        }
        catch (JsonException)
        {
            // Malformed JSON gives null. I/O errors from the read above still propagate.
            return null;
        }
    }

    public MachineDescriptor BuildDescriptor(
        IReadOnlyList<string> capabilities,
        bool teamPipeline = false,
        string? degradedNote = null,
        string? teamPipelineReason = null,
        IReadOnlyList<MeshProjectDescriptor>? projects = null,
        string? scannedRoot = null,
        string? projectsNote = null,
        QuaraLia.Core.Services.NodeRollbackEvent? lastRollback = null) => new()
        {
            MachineId = MachineId,
            DisplayName = DisplayName,
            Os = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux",
            HeadlessVersion = (System.Reflection.Assembly.GetEntryAssembly()
                ?? System.Reflection.Assembly.GetExecutingAssembly()).GetName().Version?.ToString(3) ?? "0.0.0",
            Protocol = new MeshProtocolRange { Min = 1, Max = 1 },
            Capabilities = capabilities.ToList(),
            TeamPipeline = teamPipeline,
            TeamPipelineReason = teamPipelineReason
                ?? TeamPipelineReasonWire.ToWire(teamPipeline
                    ? TeamPipelineReason.Eligible
                    : TeamPipelineReason.Unknown),
            DegradedNote = degradedNote,
            Projects = projects != null ? projects.ToList() : [],
            ScannedRoot = scannedRoot,
            ProjectsNote = projectsNote,
            LastRollback = lastRollback,
        };
}

/// <summary>
/// Answer to <c>machine.describe</c>; console shape in
/// <c>../../docs/multi-machine-mesh.md</c>. <c>Online</c> always
/// <c>true</c> on a live read.
/// </summary>
public sealed class MachineDescriptor
{
    public string MachineId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// BuildDescriptor only ever sets "windows", "macos" or "linux".
    /// </summary>
    public string Os { get; set; } = "";
    public string HeadlessVersion { get; set; } = "";
    public MeshProtocolRange Protocol { get; set; } = new();
    public List<string> Capabilities { get; set; } = [];
    /// <summary>Legacy TeamPipeline Roadmap readiness: <c>team.run</c> and <c>plan.route</c>
    /// are present on the wire. The card reports this as "Team Pipeline ready: yes/no".</summary>
    public bool TeamPipeline { get; set; }
    /// <summary>Stable <see cref="QuaraLia.Core.Mesh.TeamPipelineReason"/> wire code for the console tooltip.</summary>
    public string TeamPipelineReason { get; set; } = TeamPipelineReasonWire.ToWire(QuaraLia.Core.Mesh.TeamPipelineReason.Unknown);
    /// <summary>Non-null degradation note from the extended capability probe;
    /// omitted off the wire when null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DegradedNote { get; set; }
    /// <summary>Project/repo directories discovered one level under the configured scan root
    /// (SUPERSEDING the mesh spec's earlier arbitrary-path prohibition).
    /// Console shape in <c>../../docs/multi-machine-mesh.md</c>.</summary>
    public List<MeshProjectDescriptor> Projects { get; set; } = [];
    /// <summary>The root that was scanned, or omitted off the wire when no scan ran
    /// (no root configured, or rejected by path containment).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ScannedRoot { get; set; }
    /// <summary>Non-null explanation when <see cref="Projects"/> is empty by design or by
    /// failure — never a silent empty list. A configured scan root that no longer
    /// exists surfaces here as its own note, not a bare empty list or a <c>describe</c> failure.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProjectsNote { get; set; }
    /// <summary>The node's most recent <c>Rollback</c> entry from its own
    /// <c>headless-update.log</c>, or omitted off the wire when the
    /// node has never rolled back or its log is absent. This is an observed "Rolled back" signal,
    /// never an owner pause. Supplementary presentational data only — never a
    /// protocol/readiness input, exactly like <see cref="ScannedRoot"/>/<see cref="ProjectsNote"/>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public QuaraLia.Core.Services.NodeRollbackEvent? LastRollback { get; set; }
    /// <summary>Always <c>true</c> in a live response — the field exists so the wire shape
    /// matches what the console card reads and nothing else.</summary>
    public bool Online { get; set; } = true;
}

/// <summary>
/// The defaults equal the 1..1 range that BuildDescriptor always sends.
/// </summary>
public sealed class MeshProtocolRange
{
    public int Min { get; set; } = 1;
    public int Max { get; set; } = 1;
}

/// <summary>
/// One project/repo directory on the node, one level under its configured scan root.
/// Presence of <see cref="IsRepo"/>&#160;= Git metadata only — never implies any
/// app/stack convention.
/// </summary>
public sealed class MeshProjectDescriptor
{
    /// <summary>Full absolute path on the node — display/identity only, never used to build a
    /// write target (node-authoritative paths stay owner-bound).</summary>
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsRepo { get; set; }
    /// <summary>
    /// Branch and GitRemote are left out of the JSON when null, not written as null. TechStack is
    /// always written, possibly empty.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Branch { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GitRemote { get; set; }
    public List<string> TechStack { get; set; } = [];
}
