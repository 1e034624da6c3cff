namespace QuaraLia.Core.Mesh;

/// <summary>
/// Options for reaching a node's LLM. <see cref="BaseUrl"/> is the node's approved <c>/llm</c> root, for example
/// <c>http://127.0.0.1:1234/v1</c>; the transport appends only the upstream endpoint.
/// <see cref="AllowPrivateNetwork"/> permits a node that resolves to a non-public address (private, loopback,
/// link-local); it defaults to false so a node-advertised URL cannot steer the central node at internal infrastructure.
/// </summary>
public sealed record MeshLlmOptions
{
    public required string BaseUrl { get; init; }
    /// <summary>
    /// This defaults to false, so non-public addresses are refused unless enabled.
    /// </summary>
    public bool AllowPrivateNetwork { get; init; }
    /// <summary>
    /// This defaults to 120 seconds.
    /// </summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(120);
    /// <summary>
    /// An API key for transports that place it in the request URL.
    /// </summary>
    public string? ApiKey { get; init; }
    /// <summary>
    /// This defaults to 8388608 bytes, which is 8 MiB.
    /// </summary>
    public long MaxResponseBytes { get; init; } = 8 * 1024 * 1024;
}
