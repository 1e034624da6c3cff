namespace QuaraLia.Core.Services;

/// <summary>
/// Installs the Claude CLI the way it is published: the npm package <see cref="PackageName"/>, installed
/// globally (<c>npm install -g</c>) with the <c>npm</c> found on PATH. Installing again brings it to the
/// newest version.
/// </summary>
public sealed class NpmClaudeCliInstaller : IClaudeCliInstaller
{
    public const string PackageName = "@anthropic-ai/claude-code";

    /// <summary>Bounded under the callers' 10-minute wait (NodeMethods.InstallDependencyClientBudget).</summary>
    private const int InstallTimeoutSeconds = 540;

    private readonly string _npmPath;

    public NpmClaudeCliInstaller(string npmPath = "npm")
    {
        _npmPath = npmPath;
    }

    /// <summary>Installed when npm exits 0; any other end is Failed with npm's own message.</summary>
    public async Task<NodeDependencyResult> InstallAsync(Action<string>? log, CancellationToken ct)
    {
        log?.Invoke($"cli-install: {_npmPath} install -g {PackageName}");
        try
        {
            var output = await ClaudeCliOneShotRunner.RunAsync(_npmPath, new[] { "install", "-g", PackageName }, "",
                ClaudeCliInstallSupport.NeutralWorkingDirectory ?? Environment.CurrentDirectory,
                InstallTimeoutSeconds, "claude cli install", ct).ConfigureAwait(false);
            return new NodeDependencyResult(NodeDependencyOutcome.Installed, "", output.Trim());
        }
        catch (ClaudeCliExitException exit)
        {
            return new NodeDependencyResult(NodeDependencyOutcome.Failed, "",
                $"npm exited with code {exit.ExitCode}: {(string.IsNullOrWhiteSpace(exit.Stderr) ? exit.Stdout : exit.Stderr).Trim()}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new NodeDependencyResult(NodeDependencyOutcome.Failed, "", ex.Message);
        }
    }
}
