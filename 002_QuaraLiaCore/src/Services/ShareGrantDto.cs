namespace QuaraLia.Core.Services;

/// <summary>
/// One shared chat as seen by a user: the grant's mode and status,
/// its timestamps and the parties involved.
/// </summary>
public record ShareGrant(
    int Id,
    string ChatId,
    ShareMode Mode,
    ShareStatus Status,
    DateTime? CreatedAt,
    DateTime? RevokedAt,
    string? Title,
    string? RecipientEmail,
    string? OwnerEmail,
    string? CopiedChatId);

/// <summary>Result of creating a share.</summary>
public sealed record ShareCreateResult(
    bool Ok,
    ShareGrant? Grant,
    string? Reason);

/// <summary>Result of listing shares.</summary>
public sealed record ShareListResult(
    bool Ok,
    IReadOnlyList<ShareGrant> Grants,
    string? Reason);

/// <summary>
/// Result of accept / decline / revoke. The Reason field carries
/// the error reason when Ok is false.
/// </summary>
public sealed record ShareActionResult(bool Ok, string? Reason);
