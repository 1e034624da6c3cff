using System.Text.RegularExpressions;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Core.Services;

/// <summary>
/// Classifies a node-LLM inference failure: an error the node deliberately
/// answered with (a provider-side failure it relayed) is distinct from a
/// transport failure where the node never replied (connect refused, socket
/// closed, deadline elapsed).
/// </summary>
public static class NodeTransportFailureClassifier
{
    // Prefix marking an error the node itself reported. Its presence means the node DID reply.
    public const string NodeAnsweredPrefix = "node reported: ";

    /// <summary>
    /// Builds the failure string for a frame-level error reply. A <c>MACHINE_OFFLINE</c>
    /// code is NOT answer-prefixed, so <see cref="IsTransportFailure"/> treats it as a
    /// transport-class outcome. Every other frame error is prefixed so it is never
    /// mistaken for pre-reply silence.
    /// </summary>
    public static string DescribeFrameError(MeshResultError? error, string fallback)
    {
        // With no error info the fallback is returned unprefixed, so its own text decides the
        // classification.
        if (error is null) return fallback;
        var detail = string.IsNullOrWhiteSpace(error.Message) ? fallback : error.Message;
        // The code comparison is ordinal and case-sensitive. "MACHINE_OFFLINE: x" then classifies
        // as a transport failure.
        if (string.Equals(error.Code, "MACHINE_OFFLINE", StringComparison.Ordinal))
            return "MACHINE_OFFLINE: " + detail;
        return NodeAnsweredPrefix + detail;
    }

    /// <summary>
    /// Matches "HTTP" plus whitespace plus a digit: "HTTP 429" matches, "HTTP/1.1" does not.
    /// </summary>
    private static readonly Regex HttpStatus = new(
        @"HTTP\s+\d", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Transport / reachability markers. Checked only after the answered + HTTP
    // guards below, so a provider answer that merely names "offline" is excluded.
    private static readonly string[] TransportMarkers =
    [
        "MACHINE_OFFLINE", "is offline", "not connected",
        "llm.models failed", "timed out", "timeout"
    ];

    /// <summary>
    /// True iff the node provably DID NOT answer this request: a connect/close/
    /// reachability fault. FALSE when the node reached the provider and the
    /// provider answered - including any error the node relayed
    /// ("node reported: ..." prefix or an "HTTP 4xx" provider status).
    /// </summary>
    public static bool IsTransportFailure(string? error)
    {
        if (string.IsNullOrWhiteSpace(error)) return false;
        // A node-reported failure is an authoritative provider outcome - checked
        // first so nothing below can reclassify it as a transport fault.
        if (error.Contains(NodeAnsweredPrefix, StringComparison.OrdinalIgnoreCase))
            return false;
        if (HttpStatus.IsMatch(error)) return false; // the provider answered - authoritative
        foreach (var marker in TransportMarkers)
            if (error.Contains(marker, StringComparison.OrdinalIgnoreCase)) return true;
        // Text with no marker counts as an answered failure, not a transport one.
        return false;
    }
}

/// <summary>
/// Thrown on a classified-transport-failure direct node-LLM attempt. It carries
/// the role plus the underlying provider error string.
/// </summary>
public sealed class NodeTransportUnavailableException : InvalidOperationException
{
    public string Role { get; }
    public string ProviderError { get; }

    public NodeTransportUnavailableException(string role, string providerError)
        : base($"Role '{role}' provider is unreachable (node offline / breaker open): {providerError}")
    {
        Role = role;
        ProviderError = providerError;
    }
}
