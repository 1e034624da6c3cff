using System.Text.Json;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;

namespace QuaraLia.Headless;

internal static partial class Program
{
    /// <summary>
    /// <c>node.installDependency</c>, as the machines window sends it: <c>{ dependency: "claudeCli", action:
    /// "install" | "update" }</c>. The installer runs, the node is probed again and what it may advertise is
    /// applied; the answer is the outcome, the CLI version the probe now finds and the installer's message.
    /// Another dependency is Unsupported.
    /// </summary>
    internal static void RegisterInstallDependency(MeshRouter router, IClaudeCliInstaller installer,
        TeamPipelineProbes probes, Action<NodeDependencyReport, string?, Func<string, string>?> apply)
    {
        router.Register(NodeMethods.InstallDependency, new MeshCommandHandler(async (command, connection) =>
        {
            string? Param(string name) => command.Params is { ValueKind: JsonValueKind.Object } p
                && p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var action = Param("action");
            if (action is not ("install" or "update"))
                throw new MeshErrorException("INVALID_PARAMS", "action must be 'install' or 'update'.");
            if (Param("dependency") != "claudeCli")
                return new { outcome = nameof(NodeDependencyOutcome.Unsupported), version = (string?)null, message = "This node installs only the Claude CLI (claudeCli)." };

            var result = await installer.InstallAsync(HeadlessFileLog.Echo, connection.ConnectionAborted).ConfigureAwait(false);
            var after = await probes.ProbeAsync(CancellationToken.None).ConfigureAwait(false);
            // As after the boot-time self-install: a CLI that now runs leaves the pipeline pending a restart.
            apply(after, null, result.Outcome != NodeDependencyOutcome.Installed ? null : DaemonCliBootstrapInstaller.RestartPendingReason);
            var outcome = result.Outcome == NodeDependencyOutcome.Installed && action == "update" ? NodeDependencyOutcome.Updated : result.Outcome;
            return new { outcome = outcome.ToString(), version = after.ClaudeCli.Version, message = result.Message };
        }));
    }

    /// <summary>
    /// The one-shot self-install at start (<see cref="DaemonCliBootstrapInstaller"/>): when host.json's
    /// autoInstallClaudeCli is on and the probe finds no Claude CLI, it installs one in the background, probes
    /// again and applies the new report.
    /// </summary>
    internal static void StartCliBootstrapInstall(HostConfig config, IClaudeCliInstaller installer, TeamPipelineProbes probes,
        Action<NodeDependencyReport, string?, Func<string, string>?> apply, CancellationToken shutdown)
    {
        _ = Task.Run(async () => await new DaemonCliBootstrapInstaller(config.AutoInstallClaudeCli,
                await probes.ProbeAsync(shutdown).ConfigureAwait(false), installer, probes.ProbeAsync, apply, HeadlessFileLog.Echo)
            .RunAsync(shutdown).ConfigureAwait(false));
    }
}
