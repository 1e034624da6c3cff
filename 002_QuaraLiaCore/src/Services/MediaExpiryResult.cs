/*
 * Immutable media expiry outcome record; the days and applied time are nullable.
 */
namespace QuaraLia.Core.Services;

public sealed record MediaExpiryResult(
    bool Ok,
    int? ExpiryDays,
    DateTime? AppliedAt,
    string Reason,
    bool ValidationFailed);
