using System.Text.Json;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Core-side command dispatcher contract (kept free of ASP.NET) bridging the
/// <see cref="ControlPlaneServer"/> to the oneshot spawn path: the
/// Admin-side GatewayMeshModule's M2 methods implement it, registered once at startup so
/// both WS and relay transports dispatch identically (plan §4.5/§10.1). The connection
/// context is passed through explicitly — NO Core-global connection state (gate blocker 5).
/// </summary>
public delegate Task<object?> MeshCommandHandler(MeshCommandFrame command,
    MeshConnectionContext connection);

/// <summary>
/// Wire-level error code strings sent to peers; both sides match on the exact text, so renaming one
/// breaks older peers.
/// </summary>
public static class MeshErrorCodes
{
    public const string Unauthorized = "UNAUTHORIZED";
    public const string MachineOffline = "MACHINE_OFFLINE";
    public const string CapabilityMissing = "CAPABILITY_MISSING";
    public const string UnknownMethod = "UNKNOWN_METHOD";
    public const string AclDenied = "ACL_DENIED";
    public const string SessionPoisoned = "SESSION_POISONED";
    public const string RateLimited = "RATE_LIMITED";
    public const string FrameTooLarge = "FRAME_TOO_LARGE";
    /// <summary>
    /// Returned when a second answer arrives for a question that was already resolved.
    /// </summary>
    public const string QuestionAlreadyAnswered = "QUESTION_ALREADY_ANSWERED";
    public const string SnapshotRequired = "SNAPSHOT_REQUIRED";
    public const string UpdateFailed = "UPDATE_FAILED";
    public const string InvalidParams = "INVALID_PARAMS";
    public const string Internal = "INTERNAL";
    public const string BrowserOffline = "BROWSER_OFFLINE";
    public const string BrowserTimeout = "BROWSER_TIMEOUT";
}

/// <summary>Frame `type` discriminators (plan §4.5).</summary>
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
