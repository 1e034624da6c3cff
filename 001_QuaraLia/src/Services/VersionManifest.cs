/*
 * Positional records carry release data: a manifest can key several assets, each pairing a URL
 * with a Sha256 string.
 */
using System.Collections.Generic;

namespace QuaraLia.Services;

public record VersionInfo(
    string Version,
    string DownloadUrl,
    string Sha256,
    string ReleaseNotes
);

/// <summary>
/// Assets may be null, so callers must check it before looking up an asset key.
/// </summary>
public record VersionManifest(
    string Version,
    Dictionary<string, VersionAsset>? Assets,
    string ReleaseNotes,
    string PublishedAt
);

public record VersionAsset(
    string Url,
    string Sha256
);
