/*
 * Performs a one-time automatic install of the Claude CLI on a daemon node when the feature is
 * enabled and the boot dependency report shows the CLI missing. RunAsync installs through the
 * injected installer, re-probes the node's dependencies, and passes the new report to the apply
 * callback. After a successful install it also passes a reason mapper; after a failed one it
 * passes an error message. Cancellation during the install ends the run without re-probing or
 * applying.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Core.Services;

public sealed class DaemonCliBootstrapInstaller
{
    private readonly bool _enabled;
    private readonly NodeDependencyReport _bootReport;
    private readonly IClaudeCliInstaller _installer;
    private readonly Func<CancellationToken, Task<NodeDependencyReport>> _reprobe;
    private readonly Action<NodeDependencyReport, string?, Func<string, string>?> _apply;
    private readonly Action<string>? _log;

    public DaemonCliBootstrapInstaller(
        bool enabled,
        NodeDependencyReport bootReport,
        IClaudeCliInstaller installer,
        Func<CancellationToken, Task<NodeDependencyReport>> reprobe,
        Action<NodeDependencyReport, string?, Func<string, string>?> apply,
        Action<string>? log = null)
    {
        _enabled = enabled;
        _bootReport = bootReport ?? throw new ArgumentNullException(nameof(bootReport));
        _installer = installer ?? throw new ArgumentNullException(nameof(installer));
        _reprobe = reprobe ?? throw new ArgumentNullException(nameof(reprobe));
        _apply = apply ?? throw new ArgumentNullException(nameof(apply));
        _log = log;
    }

    /// <summary>
    /// The reason mapper applied after a successful install: only the NoRunnableCli reason is
    /// rewritten to CliInstalledRestartPending; any other current reason is kept.
    /// </summary>
    internal static string RestartPendingReason(string cur) =>
        cur == TeamPipelineReasonWire.ToWire(TeamPipelineReason.NoRunnableCli)
            ? TeamPipelineReasonWire.ToWire(TeamPipelineReason.CliInstalledRestartPending)
            : cur;

    public async Task RunAsync(CancellationToken ct)
    {
        if (!_enabled)
        {
            _log?.Invoke("cli-install: AutoInstallClaudeCli is off — skipping self-install.");
            return;
        }
        if (_bootReport.ClaudeCli.Present)
        {
            _log?.Invoke("cli-install: Claude CLI already present — no self-install needed.");
            return;
        }

        NodeDependencyResult result;
        try
        {
            _log?.Invoke("cli-install: no Claude CLI found — installing it now (one-shot).");
            result = await _installer.InstallAsync(_log, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Returning here skips the re-probe, so apply is never called and no failure is
            // recorded.
            _log?.Invoke("cli-install: install cancelled by shutdown.");
            return;
        }
        catch (Exception ex)
        {
            // Any other install exception becomes a Failed result, so the re-probe and apply still
            // run.
            result = new NodeDependencyResult(NodeDependencyOutcome.Failed, null, ex.Message);
        }

        // The node is re-probed whatever the outcome, so apply sees its actual state; an exception
        // from the re-probe propagates out of RunAsync.
        var after = await _reprobe(ct).ConfigureAwait(false);

        // Only the Installed outcome counts as success; any other outcome takes the failure
        // branch.
        if (result.Outcome == NodeDependencyOutcome.Installed)
        {
            _log?.Invoke(NodeDependencyProbe.ShouldAdvertiseChat(after)
                ? "cli-install: Claude CLI installed and usable — re-advertising chat; pipeline pending restart."
                : "cli-install: Claude CLI installed but not signed in — chat still withheld (run `claude` to sign in); pipeline dependency fixed, restart pending.");
            // The message is null and the mapper is set, so a NoRunnableCli reason becomes
            // CliInstalledRestartPending and any other reason stays as it is.
            _apply(after, null, RestartPendingReason);
        }
        else
        {
            _log?.Invoke("cli-install: install FAILED — " + result.Message);
            _apply(after, "Automatic Claude CLI install was ATTEMPTED and FAILED: " + result.Message + " The node has no runnable CLI; install it manually or via node.installDependency.", null);
        }
    }
}
