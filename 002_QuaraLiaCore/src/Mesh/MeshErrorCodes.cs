namespace QuaraLia.Core.Mesh;

/// <summary>
/// Symbolic error codes. Stable strings on the wire, independent of message text —
/// the relay and the app render their own user-facing wording.
/// </summary>
public static class MeshErrorCodes
{
    /// <summary>
    /// Peers match these values exactly, so changing a string breaks any peer that still expects
    /// the old one.
    /// </summary>
    public const string Unauthorized = "UNAUTHORIZED";
    public const string MachineOffline = "MACHINE_OFFLINE";
    public const string CapabilityMissing = "CAPABILITY_MISSING";
    public const string UnknownMethod = "UNKNOWN_METHOD";
    public const string AclDenied = "ACL_DENIED";
    public const string SessionPoisoned = "SESSION_POISONED";
    public const string RateLimited = "RATE_LIMITED";
    public const string FrameTooLarge = "FRAME_TOO_LARGE";
    public const string QuestionAlreadyAnswered = "QUESTION_ALREADY_ANSWERED";
    public const string SnapshotRequired = "SNAPSHOT_REQUIRED";
    public const string UpdateFailed = "UPDATE_FAILED";
    public const string InvalidParams = "INVALID_PARAMS";
    public const string Internal = "INTERNAL";

    // Browser-host codes
    public const string BrowserOffline = "BROWSER_OFFLINE";
    public const string BrowserTimeout = "BROWSER_TIMEOUT";
    public const string ChatOpenElsewhere = "CHAT_OPEN_ELSEWHERE";

    // Chat resilience codes
    public const string MethodUnavailable = "METHOD_UNAVAILABLE";
    public const string ScriptNotVerified = "SCRIPT_NOT_VERIFIED";
    public const string ChatPartiallyUnreadable = "CHAT_PARTIALLY_UNREADABLE";

    /// <summary>Which codes the caller's policy should treat as retryable.</summary>
    public static bool IsRetryableHostError(string code) =>
        code is MachineOffline or BrowserTimeout or Internal;
}

/// <summary>
/// Thrown by feature handlers to answer a command with a wire-mappable error. The message is
/// for humans and is never parsed.
/// </summary>
public sealed class MeshErrorException(string code, string message, bool retryable = false, object? details = null)
    : Exception(message)
{
    public string Code { get; } = code;
    /// <summary>
    /// Defaults to false. escalation.respond rethrows retryable errors unchanged and turns the rest
    /// into the dead-session message.
    /// </summary>
    public bool Retryable { get; } = retryable;
    public object? Details { get; } = details;
}
