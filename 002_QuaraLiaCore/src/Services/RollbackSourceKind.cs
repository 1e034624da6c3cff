namespace QuaraLia.Core.Services;

/// <summary>Where a rollback's build comes from.</summary>
public enum RollbackSourceKind
{
    LocalCache,
    Network,
}
