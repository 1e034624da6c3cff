/*
 * Immutable result records for storage operations; each carries an Ok flag and a NotPremium flag
 * beside its own payload, such as usage totals, a page of objects, a share link or stored
 * identifiers.
 */
using System;
using System.Collections.Generic;

namespace QuaraLia.Core.Services;

public sealed record StorageUsageResult(bool Ok, bool NotPremium, long UsedBytes, long? LimitBytes, string StorageKind, string Reason);
public sealed record StorageListResult(bool Ok, bool NotPremium, IReadOnlyList<StorageObject> Items, string? NextCursor, string? Reason);
public sealed record StorageShareResult(bool Ok, bool NotPremium, string? ShareUrl, DateTime? ExpiresAt, string? Reason);
public sealed record StorageActionResult(bool Ok, bool NotPremium, string Reason);
public sealed record StoragePutResult(bool Ok, bool NotPremium, bool OverCapacity, string? Id, string? Key, string Reason);
