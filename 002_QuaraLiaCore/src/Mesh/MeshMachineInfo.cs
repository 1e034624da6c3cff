namespace QuaraLia.Core.Mesh;

/// <summary>One machine in the mesh, as returned by <c>GET /mesh/v1/machines</c>.
/// Mirrors the broker's MachineInfo dict: MachineId, Descriptor, Online,
/// CreatedAt, LastSeenAt, LastSeenFrom, RevokedAt, ApprovalStatus, EnrolledVia,
/// PairingMintedBy. Same normalisation as MeshSessionInfo — snake-case keys
/// routed to PascalCase by MeshCommandClient, absent keys default to "" /
/// null so the consumer never has to drop to Dictionary&lt;string, object&gt;.
/// ApprovalStatus is the new field; the broker emits "approved" for every
/// machine while the require_approval flag is off so callers don't have to
/// feature-flag the rendering — old brokers that don't emit ApprovalStatus
/// still deserialise to null.</summary>
public sealed record MeshMachineInfo
{
    public string MachineId { get; set; } = "";
    public string Descriptor { get; set; } = "";
    /// <summary>
    /// An absent key leaves this false, so a machine whose presence the broker omits reads as
    /// offline.
    /// </summary>
    public bool Online { get; set; }
    /// <summary>
    /// Timestamps stay as the broker's raw strings; nothing here parses them, so any format
    /// handling falls to the consumer.
    /// </summary>
    public string? CreatedAt { get; set; }
    public string? LastSeenAt { get; set; }
    public string? LastSeenFrom { get; set; }
    public string? RevokedAt { get; set; }
    public string? ApprovalStatus { get; set; }
    public string? EnrolledVia { get; set; }
    public string? PairingMintedBy { get; set; }
}
