using System.IO;
using QuaraLia.Core.Services;

namespace QuaraLia.Services;

/// <summary>
/// Checks what the desktop needs to work: the Claude Code CLI and its sign-in, Git, the project
/// folder, and the developer knowledge base's required articles.
/// </summary>
public class HealthCheckService
{
    private readonly ClaudeCodeDependencyService _dependencies;
    private readonly DevKbService? _devKb;

    public HealthCheckService(ClaudeCodeDependencyService dependencies, DevKbService? devKb)
    {
        _dependencies = dependencies;
        _devKb = devKb;
    }

    public async Task<IReadOnlyList<HealthCheckResult>> RunAsync(string? workingDirectory)
    {
        var results = new List<HealthCheckResult>();
        var cli = _dependencies.GetStatus();
        results.Add(new HealthCheckResult("Claude Code CLI", cli.IsInstalled, cli.IsInstalled ? cli.ExePath : "Not found on PATH"));
        bool signedIn = _dependencies.IsAuthenticated();
        results.Add(new HealthCheckResult("Anthropic sign-in", signedIn, signedIn ? "Signed in" : "Not signed in"));
        bool git = await _dependencies.IsGitInstalledAsync();
        results.Add(new HealthCheckResult("Git", git, git ? "Installed" : "Not found on PATH"));
        if (!string.IsNullOrEmpty(workingDirectory))
        {
            bool exists = Directory.Exists(workingDirectory);
            results.Add(new HealthCheckResult("Project folder", exists, exists ? workingDirectory : $"{workingDirectory} does not exist"));
        }
        if (_devKb != null)
        {
            try
            {
                int required = _devKb.GetRequiredArticles().Count;
                results.Add(new HealthCheckResult("Knowledge base", true, $"{required} required article(s)"));
            }
            catch (Exception ex)
            {
                results.Add(new HealthCheckResult("Knowledge base", false, ex.Message));
            }
        }
        return results;
    }
}
