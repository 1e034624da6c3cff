using System;
using System.Collections.Generic;

namespace QuaraLia.Core.Services;

/// <summary>Presigned S3 POST target: URL, form fields and expiry.</summary>
public sealed record PresignedPost(
    string Url,
    IReadOnlyDictionary<string, string> Fields,
    DateTime ExpiresAt);

/// <summary>Response of a media-upload-init call.</summary>
public sealed record MediaUploadInitResult(
    bool Ok,
    bool OverCapacity,
    string Reason,
    Guid MediaId,
    PresignedPost PresignedPost,
    DateTime? ExpiresAt,
    bool NotPremium = false);

/// <summary>Result of the S3 POST.</summary>
public sealed record S3PostResult(bool Success, int StatusCode, string Reason = null);

/// <summary>Result of a media render lookup.</summary>
public sealed record MediaRenderResult(
    bool Ok,
    byte[] Bytes,
    string ContentType,
    string Reason);
