/*
 * Immutable record of one stored item's identifiers, content type, size, origin and sharing.
 */
namespace QuaraLia.Core.Services;

public sealed record StorageObject(
    string Id,
    string Key,
    string Name,
    string ContentType,
    long SizeBytes,
    DateTime CreatedAt,
    string Origin,
    bool IsShared);
