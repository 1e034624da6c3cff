using System;

namespace QuaraLia.Core.Models;

/// <summary>
/// Persisted cloud control-plane state.
/// </summary>
public class CloudAuthState
{
    /// <summary>Short-lived JWT issued by the cloud service.</summary>
    public string? JwtToken { get; set; }

    /// <summary>Email as the identity provider returned it (null if not provided).</summary>
    public string? UserEmail { get; set; }

    /// <summary>User id claim — local id / tenant key.</summary>
    public string? UserId { get; set; }

    /// <summary>Best-known display name.</summary>
    public string? DisplayName { get; set; }

    /// <summary>When the cached JWT expires.</summary>
    public DateTime? TokenExpiresAt { get; set; }

    /// <summary>Last time we successfully synced.</summary>
    public DateTime? LastSyncAt { get; set; }

    /// <summary>
    /// Push-relay key returned by the server. Distinct from <see cref="JwtToken"/> and
    /// stored separately rather than recomputed.
    /// </summary>
    public string? RelayKey { get; set; }
}
