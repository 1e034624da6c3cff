using System.Text.Json;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Core-side command dispatcher contract (kept free of ASP.NET) bridging the
/// <see cref="ControlPlaneServer"/> to the oneshot spawn path: the
/// Admin-side GatewayMeshModule's methods implement it, registered once at startup so
/// both WS and relay transports dispatch identically. The connection
/// context is passed through explicitly — NO Core-global connection state.
/// </summary>
public delegate Task<object?> MeshCommandHandler(MeshCommandFrame command,
    MeshConnectionContext connection);

/// <summary>Frame `type` discriminators.</summary>
public static class MeshFrameKind
{
    /// <summary>
    /// Values of the frame type field; a frame carrying any other value is not one of these three
    /// kinds.
    /// </summary>
    public const string Command = "command";
    public const string Result = "result";
    public const string Event = "event";
}
