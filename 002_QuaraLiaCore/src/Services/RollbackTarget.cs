using System.IO.Compression;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

/// <summary>
/// What stepping down to last known good would accomplish on this machine: nothing,
/// a local or network version, or a full reinstall.
/// </summary>
public sealed record RollbackTarget
{
    /// <summary>
    /// The factories set Version only for LocalOrNetworkVersion and InstallerUrl only for
    /// FullReinstall.
    /// </summary>
    public RollbackTargetKind Kind { get; init; }
    /// <summary>LocalOrNetworkVersion: the version being stepped to.</summary>
    public string? Version { get; init; }
    /// <summary>FullReinstall: the installer asset the notice links to.</summary>
    public string? InstallerUrl { get; init; }
    /// <summary>
    /// Reason defaults to "" so consumers never see null.
    /// </summary>
    public string Reason { get; init; } = "";

    public static RollbackTarget NoTarget(string reason) =>
        new() { Kind = RollbackTargetKind.None, Reason = reason };

    public static RollbackTarget LocalOrNetwork(string version, string reason) =>
        new()
        {
            Kind = RollbackTargetKind.LocalOrNetworkVersion,
            Version = version,
            Reason = reason,
        };

    /// <summary>
    /// installerUrl may be null. The kind is still FullReinstall.
    /// </summary>
    public static RollbackTarget Reinstall(string? installerUrl, string reason) =>
        new()
        {
            Kind = RollbackTargetKind.FullReinstall,
            InstallerUrl = installerUrl,
            Reason = reason,
        };
}
