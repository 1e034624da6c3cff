/*
 * Immutable records for media listings: metadata for each item, and a page of items with a
 * next-page token.
 */
namespace QuaraLia.Core.Services;

public sealed record MediaListItem(
    Guid MediaId,
    string ContentType,
    long SizeBytes,
    string OriginChatId,
    DateTime CreatedAt);

public sealed record MediaListPage(
    IReadOnlyList<MediaListItem> Items,
    string NextPageToken);
