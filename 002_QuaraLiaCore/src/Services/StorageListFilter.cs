/*
 * Immutable record of six optional listing criteria, each defaulting to null.
 */
namespace QuaraLia.Core.Services;

public sealed record StorageListFilter(
    string? Prefix = null,
    string? Type = null,
    string? From = null,
    string? To = null,
    string? Sort = null,
    string? Query = null);
