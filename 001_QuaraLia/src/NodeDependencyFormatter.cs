using QuaraLia.Core.Services;

namespace QuaraLia;

/// <summary>
/// Turns the <see cref="NodeDependencyReport"/> a node returns into the rows the
/// Dependencies tab renders, and turns a read failure from a node that does not serve the
/// method into a clear "not supported" row rather than an error or a blank.
/// </summary>
public static class NodeDependencyFormatter
{
    /// <summary>The words for "nothing is installed".</summary>
    public const string CliMissingLine = "Claude CLI: not installed";

    /// <summary>
    /// The neutral, non-error row for a node that cannot report its dependencies.
    /// </summary>
    public const string UnsupportedHeadline = "This node's build cannot report its dependencies";

    /// <summary>
    /// Rendered when the outcome carries a value this client does not know.
    /// </summary>
    public const string OutcomeSentinel = "Unknown outcome — no rendering";

    /// <summary>Node's dependency report, as the rows the tab renders.</summary>
    public static NodeDependencyView Build(NodeDependencyReport report)
    {
        // There is no null check on either part, so the report must carry both ClaudeCli and Node.
        var cli = report.ClaudeCli;
        var node = report.Node;

        // State is always Reported here. A missing CLI or Node.js is a normal answer, not a read
        // failure.
        return new NodeDependencyView(
            State: NodeDependencyReadState.Reported,
            Headline: "Claude Code dependencies",
            CliLine: FormatCliLine(cli),
            LoginLine: $"Auth: {cli.AuthReason}",
            NodeLine: FormatNodeLine(node),
            // Install is offered only when the CLI is missing.
            InstallOffered: !cli.Present);
    }

    /// <summary>
    /// The node answered but does not serve the dependency method.
    /// </summary>
    public static NodeDependencyView Unsupported() => new(
        State: NodeDependencyReadState.Unsupported,
        Headline: UnsupportedHeadline,
        CliLine: "",
        LoginLine: "",
        NodeLine: "",
        InstallOffered: false);

    /// <summary>
    /// The node could not be read — distinct from <see cref="Unsupported"/>.
    /// <paramref name="reason"/> becomes the headline.
    /// </summary>
    public static NodeDependencyView Unavailable(string reason) => new(
        State: NodeDependencyReadState.Unavailable,
        Headline: reason,
        CliLine: "",
        LoginLine: "",
        NodeLine: "",
        InstallOffered: false);

    /// <summary>
    /// A failed read → the view. UNKNOWN_METHOD/METHOD_UNAVAILABLE are
    /// <see cref="Unsupported"/>; every other code is <see cref="Unavailable"/> with a reason.
    /// </summary>
    public static NodeDependencyView MapReadError(string code) => code switch
    {
        "UNKNOWN_METHOD" or "METHOD_UNAVAILABLE" => Unsupported(),
        _ => Unavailable(MapTransportReason(code))
    };

    /// <summary>Maps a transport-level error code to a clear "unavailable" reason.</summary>
    static string MapTransportReason(string code) => code switch
    {
        "MACHINE_OFFLINE" => "node offline",
        _ => "unavailable"
    };

    /// <summary>
    /// The words the install/update UI shows for each outcome.
    /// </summary>
    public static string DescribeOutcome(NodeDependencyOutcome outcome) => outcome switch
    {
        NodeDependencyOutcome.Installed => "Installed",
        NodeDependencyOutcome.Updated => "Updated",
        NodeDependencyOutcome.AlreadyUpToDate => "Already up to date — nothing to do",
        NodeDependencyOutcome.Unsupported => "Not supported on this node",
        NodeDependencyOutcome.Failed => "Failed",
        // An outcome this client does not know.
        _ => OutcomeSentinel
    };

    /// <summary>
    /// Always returns exactly one non-empty line; Present alone decides between the two forms.
    /// </summary>
    static string FormatCliLine(ClaudeCliInfo cli)
    {
        // When the CLI is absent, Version and InstallMethod are ignored even if they are set.
        if (!cli.Present) return CliMissingLine;

        // Blank or whitespace-only fields get placeholders, e.g. Version "1.2.3" with an empty
        // InstallMethod gives "Claude CLI: 1.2.3 (installed via unknown)".
        var version = string.IsNullOrWhiteSpace(cli.Version) ? "unknown version" : cli.Version;
        var method = string.IsNullOrWhiteSpace(cli.InstallMethod) ? "unknown" : cli.InstallMethod;
        return $"Claude CLI: {version} (installed via {method})";
    }

    static string FormatNodeLine(NodeRuntimeInfo node)
    {
        // When Node.js is absent, Version is ignored.
        if (!node.Present) return "Node.js: not present";

        // A Version of " " renders as "Node.js: present (unknown version)".
        var version = string.IsNullOrWhiteSpace(node.Version) ? "unknown version" : node.Version;
        return $"Node.js: present ({version})";
    }
}

/// <summary>
/// The rows for one render of the Dependencies tab.
/// </summary>
public readonly record struct NodeDependencyView(
    NodeDependencyReadState State,
    string Headline,
    string CliLine,
    string LoginLine,
    string NodeLine,
    bool InstallOffered);
