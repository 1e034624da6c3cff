namespace QuaraLia.Core.Services;

/// <summary>
/// Sends one usage-discovery ping (a minimal request that refreshes the token and the usage
/// headers). True when the ping went through.
/// </summary>
public interface IUsagePingExecutor
{
    Task<bool> ExecuteAsync(CancellationToken ct);
}
