using System.Text.Json.Serialization;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Link state for the relay connection, shown to the user and driving reconnect decisions.
/// </summary>
public enum RelayLinkStatus
{
    Disconnected,
    Connecting,
    Connected,
    /// <summary>
    /// Terminal for automatic reconnects: after a 4003 close only a reconnect-token path may
    /// restore the link.
    /// </summary>
    Revoked,             // 4003 — stop reconnect, reconnect-token only path
    /// <summary>The relay answered that the mesh is not available to this profile.</summary>
    MeshUnavailable,
    /// <summary>Enrolled but waiting for the owner to approve the machine.</summary>
    PendingApproval,
    /// <summary>No relay configured or the link switched off; nothing to connect.</summary>
    Disabled,
}
