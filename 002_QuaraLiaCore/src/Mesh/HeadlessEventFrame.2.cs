using System.Text.Json;

namespace QuaraLia.Core.Mesh;

/// <summary>OUTBOUND frame. headless → host (event, no id).</summary>
public readonly struct HeadlessEventFrame
{
    /// <summary>
    /// Seq orders events in the outbound stream, and Corr and SessionId are optional. As a readonly
    /// struct, a default frame has a null Method and an undefined Payload.
    /// </summary>
    public string Method { get; init; }
    public long Seq { get; init; }
    public string? Corr { get; init; }
    public string? SessionId { get; init; }
    public JsonElement Payload { get; init; }
}
