using System.Text.RegularExpressions;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// The node's own prerequisite probes, composed into one <see cref="NodeDependencyReport"/>: the
/// Claude CLI the host runs (<c>&lt;cli&gt; --version</c>) and the Node.js runtime on PATH
/// (<c>node --version</c>). Each probe runs for real on every call, bounded by a short timeout.
/// </summary>
public sealed partial class TeamPipelineProbes
{
    private const int VersionTimeoutSeconds = 5;

    private readonly string _claudeExePath;

    public TeamPipelineProbes(string claudeExePath)
    {
        _claudeExePath = claudeExePath;
    }

    [GeneratedRegex(@"\d+\.\d+\.\d+")]
    private static partial Regex VersionRegex();

    public NodeDependencyReport Probe() => ProbeAsync(CancellationToken.None).GetAwaiter().GetResult();

    public async Task<NodeDependencyReport> ProbeAsync(CancellationToken ct)
    {
        var cli = RunVersionAsync(_claudeExePath, ct);
        var node = RunVersionAsync("node", ct);
        var (cliPresent, cliVersion) = await cli.ConfigureAwait(false);
        var (nodePresent, nodeVersion) = await node.ConfigureAwait(false);
        // The install method and the sign-in state are not probed: nothing on the node records them.
        return new NodeDependencyReport(
            new ClaudeCliInfo(cliPresent, cliVersion, InstallMethod: null, AuthReason: null),
            new NodeRuntimeInfo(nodePresent, nodeVersion));
    }

    /// <summary>Present when <c>&lt;exe&gt; --version</c> exits 0 in time; the version is the first x.y.z it prints.</summary>
    private static async Task<(bool Present, string? Version)> RunVersionAsync(string exePath, CancellationToken ct)
    {
        try
        {
            var output = await ClaudeCliOneShotRunner.RunAsync(exePath, new[] { "--version" }, "",
                Environment.CurrentDirectory, VersionTimeoutSeconds, "dependency probe", ct).ConfigureAwait(false);
            var match = VersionRegex().Match(output);
            return (true, match.Success ? match.Value : null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH", $"dependency probe: '{exePath} --version' failed: {ex.Message}");
            return (false, null);
        }
    }
}
