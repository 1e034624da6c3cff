namespace QuaraLia.Core.Mesh;

/// <summary>
/// An <c>event</c> frame pushed through the <see cref="MeshEventHub"/>. Session events carry a
/// per-session <see cref="Seq"/> so a client can resume from the last one it saw; <see cref="Corr"/>
/// names the command that caused the event.
/// </summary>
public sealed class MeshEventFrame
{
    public int V { get; set; } = 1;
    public string Kind { get; set; } = MeshFrameKind.Event;
    public string EventId { get; set; } = "";
    public long Seq { get; set; }
    public string? SessionId { get; set; }
    /// <summary>ISO-8601 UTC time the event was emitted.</summary>
    public string? Ts { get; set; }
    public string? Corr { get; set; }
    public string? From { get; set; }
    public string? ProfileId { get; set; }
    public string Method { get; set; } = "";
    public object? Payload { get; set; }
}
