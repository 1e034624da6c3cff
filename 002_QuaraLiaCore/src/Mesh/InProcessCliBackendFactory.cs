using QuaraLia.Core.Abstractions; // HeadlessCliBackend

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Chooses the chat backend. App-layer sites construct an <c>ICliChatBackend</c> by calling
/// <see cref="Create"/> instead of <c>new ClaudeCliBackend(...)</c>. With no provider wired,
/// or when the provider's connection is missing or not connected, this returns the in-process
/// backend. The selection outcome and its reason are logged; this never throws into its caller
/// on a faulting provider.
/// </summary>
public static class InProcessCliBackendFactory
{
    /// <summary>Delegate the app wires once at startup to hand out the shared headless connection.</summary>
    public static Func<ISharedHeadlessConnection>? HeadlessConnectionProvider { get; set; }

    /// <summary>
    /// Returns a ready <c>ICliChatBackend</c> for the given Claude Code parameters —
    /// <c>HeadlessCliBackend</c> when a connected headless connection exists, otherwise a fresh
    /// <c>ClaudeCliBackend</c>. Argument shape is unchanged from the old
    /// <c>new ClaudeCliBackend(...)</c> construction sites.
    /// </summary>
    public static ICliChatBackend Create(
        string? workingDir, string? claudeExePath, string? model,
        bool dangerouslySkipPermissions, IReadOnlyList<string>? disallowedTools,
        string? systemPrompt, bool appendSystemPrompt = true)
    {
        // Null unless a provider exists and returns a connection without throwing.
        ISharedHeadlessConnection? connection = null;
        string reason;
        try
        {
            var provider = HeadlessConnectionProvider;
            if (provider is null)
            {
                reason = "no headless provider wired (stable channel / flag off)";
            }
            else
            {
                // The provider is called on every Create, so the gate is evaluated fresh each
                // time.
                connection = provider();
                if (connection is null) { reason = "gate closed (provider returned null)"; }
                else { reason = connection.IsConnected ? "connected" : "headless connection not connected"; }
            }
        }
        catch (Exception ex)
        {
            connection = null;
            reason = $"gate eval threw ({ex.Message}) — fell back";
            CoreDiagnostics.Log("HEADLESS", $"CLI backend gate eval threw: {ex.Message} — falling back to in-process.");
        }

        var wd = workingDir ?? "(none)";
        // IsConnected is read again here, so a connection that dropped since the reason was
        // computed still falls back, though the logged reason may say "connected".
        if (connection is not null && connection.IsConnected)
        {
            CoreDiagnostics.Log("HEADLESS", $"CLI backend -> HEADLESS (loopback host) for wd='{wd}' — {reason}.");
            return new HeadlessCliBackend(
                connection, workingDir, claudeExePath, model,
                dangerouslySkipPermissions, disallowedTools, systemPrompt, appendSystemPrompt);
        }
        CoreDiagnostics.Log("HEADLESS", $"CLI backend -> in-process for wd='{wd}' — {reason}.");
        return new ClaudeCliBackend(
            workingDir, claudeExePath, model,
            dangerouslySkipPermissions, disallowedTools, systemPrompt, appendSystemPrompt);
    }
}
