using System.Text.Json;

namespace QuaraLia.Core.Mesh;

/// <summary>A non-command push frame from the headless server, handed to the consumer as-is.</summary>
public readonly struct HeadlessEventFrame
{
    public string Method { get; init; }
    /// <summary>
    /// Seq is 0 when the frame has no int64 "seq"; Payload is a default element when "payload" is
    /// absent.
    /// </summary>
    public long Seq { get; init; }
    public string? Corr { get; init; }
    public string? SessionId { get; init; }
    public JsonElement Payload { get; init; }
}
