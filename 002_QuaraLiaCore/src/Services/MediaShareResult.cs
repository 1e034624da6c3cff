/*
 * Immutable media share outcome record; the URL and expiry time are nullable.
 */
namespace QuaraLia.Core.Services;

public sealed record MediaShareResult(
    bool Ok,
    string? ShareUrl,
    DateTime? ExpiresAt,
    string Reason);
