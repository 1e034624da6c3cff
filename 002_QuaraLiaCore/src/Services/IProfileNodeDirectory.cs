namespace QuaraLia.Core.Services;

/// <summary>The roster of nodes registered to the signed-in profile (the provider home-machine picker's source).</summary>
public interface IProfileNodeDirectory
{
    Task<IReadOnlyList<ProfileNode>> GetNodesAsync(CancellationToken ct = default);
}
