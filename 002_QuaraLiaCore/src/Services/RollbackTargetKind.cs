namespace QuaraLia.Core.Services;

/// <summary>What stepping down to last known good would do (see <see cref="RollbackTarget"/>).</summary>
public enum RollbackTargetKind
{
    None,
    LocalOrNetworkVersion,
    FullReinstall,
}
