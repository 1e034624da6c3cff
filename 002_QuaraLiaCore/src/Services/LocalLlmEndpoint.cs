namespace QuaraLia.Core.Services;

/// <summary>
/// An OpenAI-compatible <c>/v1</c> endpoint plus the policy for whether a
/// private (LAN or loopback) host is acceptable for it.
/// </summary>
/// <param name="BaseUrl">Base URL of the endpoint.</param>
/// <param name="ApiKey">Bearer token, or empty for an unauthenticated local server.</param>
/// <param name="AllowPrivateNetwork">
/// True when a LAN or loopback host is permitted; false for a public endpoint.
/// </param>
public sealed record LocalLlmEndpoint(string BaseUrl, string ApiKey, bool AllowPrivateNetwork);
