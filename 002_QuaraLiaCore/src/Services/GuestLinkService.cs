/*
 * Result records for creating, regenerating and listing guest links, each pairing an Ok flag with
 * a nullable Reason.
 */
using System.Security.Cryptography;

namespace QuaraLia.Core.Services;

public sealed record GuestLinkCreateResult(bool Ok, int Id, string Token, string Url, DateTime? ExpiresAt, string? Reason);
public sealed record GuestLinkRegenerateResult(bool Ok, string Token, string Url, DateTime? ExpiresAt, string? Reason);
/// <summary>
/// StatusCode defaults to null when omitted.
/// </summary>
public sealed record GuestLinkListResult(bool Ok, IReadOnlyList<GuestLinkInfo>? Links, string? Reason, int? StatusCode = null);
