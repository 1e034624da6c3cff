namespace QuaraLia.Core.Services;

/// <summary>Installs the Claude CLI on this node.</summary>
public interface IClaudeCliInstaller
{
    Task<NodeDependencyResult> InstallAsync(Action<string>? log, CancellationToken ct);
}
