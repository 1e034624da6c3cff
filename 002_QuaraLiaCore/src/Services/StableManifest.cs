namespace QuaraLia.Core.Services;

/// <summary>The Stable-channel release manifest: its version and the full setup installer.</summary>
public sealed record StableManifest(string? Version, string? SetupInstallerUrl);
