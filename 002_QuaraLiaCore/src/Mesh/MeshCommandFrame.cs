using System.Text.Json;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// A <c>command</c> frame: the caller's request for one method, answered by a
/// <see cref="MeshResultFrame"/> carrying the same <see cref="Id"/>. Side-effect commands carry an
/// <see cref="Idem"/> key so a retry is answered from the router's idempotency cache.
/// </summary>
public sealed class MeshCommandFrame
{
    public int V { get; set; } = 1;
    public string Kind { get; set; } = MeshFrameKind.Command;
    public string Id { get; set; } = "";
    public string Method { get; set; } = "";
    public JsonElement? Params { get; set; }
    public string? Idem { get; set; }
    /// <summary>Target machine id on relayed commands.</summary>
    public string? To { get; set; }
    public string? From { get; set; }
    public string? ProfileId { get; set; }
}
