using QuaraLia.Core.Services;

namespace QuaraLia.Services;

/// <summary>
/// The usage-discovery ping as one minimal tool-free Claude CLI turn: the CLI refreshes the
/// sign-in token on its way and the answer carries the usage headers, so the next usage fetch
/// reads fresh data. True when the CLI answered.
/// </summary>
public sealed class ClaudeCliUsagePingExecutor : IUsagePingExecutor
{
    private readonly Func<string?> _claudeExePath;

    /// <param name="claudeExePath">Read at each ping, so a CLI located later is used.</param>
    public ClaudeCliUsagePingExecutor(Func<string?> claudeExePath) => _claudeExePath = claudeExePath;

    public async Task<bool> ExecuteAsync(CancellationToken ct)
    {
        var cli = new ClaudeCliService { ClaudeExePath = _claudeExePath() ?? "claude" };
        return !string.IsNullOrEmpty(await cli.RunOneShotAsync("Reply with OK.", null, ct).ConfigureAwait(false));
    }
}
