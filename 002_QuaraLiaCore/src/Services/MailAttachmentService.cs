namespace QuaraLia.Core.Services;

/// <summary>
/// Result of downloading a mail attachment.
/// </summary>
/// <param name="Ok">Whether the download succeeded.</param>
/// <param name="NotPremium">
/// Premium 契約が無い時に true。
/// </param>
/// <param name="MediaId">Server-side media ID.</param>
/// <param name="FileName">Original file name.</param>
/// <param name="ContentType">MIME content type.</param>
/// <param name="Size">File size in bytes.</param>
/// <param name="Reason">Error reason if failed.</param>
public sealed record MailStoreAttachmentResult(
    bool Ok,
    bool NotPremium = false,
    Guid MediaId = default,
    string? FileName = null,
    string? ContentType = null,
    long Size = 0,
    string? Reason = null);

/// <summary>
/// Result of store-bin operations (delete/permanent delete/restore/empty trash).
/// </summary>
/// <param name="Ok">Whether the operation succeeded.</param>
/// <param name="NotPremium">Premium 契約が無い時に true。</param>
/// <param name="MessageId">完了通知の MessageId。</param>
/// <param name="Reason">Error reason if failed.</param>
public sealed record MailActionResult(
    bool Ok,
    bool NotPremium = false,
    string? MessageId = null,
    string? Reason = null);
