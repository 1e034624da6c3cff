namespace QuaraLia.Core.Services;

/// <summary>
/// What a node may advertise given its dependency report: chat needs a Claude CLI that is installed
/// and signed in; without one the node keeps its other capabilities and says why chat is missing.
/// </summary>
public static class NodeDependencyProbe
{
    public const string ChatCapability = "chat";

    /// <summary>True when the Claude CLI is present and reports no sign-in problem.</summary>
    public static bool ShouldAdvertiseChat(NodeDependencyReport report) =>
        report.ClaudeCli.Present && string.IsNullOrEmpty(report.ClaudeCli.AuthReason);

    /// <summary>
    /// The capabilities to advertise after a fresh probe: the current set with chat put back (in its
    /// place in <paramref name="fullSet"/>) or taken out, and the note that explains a withheld chat.
    /// </summary>
    public static (IReadOnlyList<string> Capabilities, string? Note) RecomputeOnReadvertise(
        NodeDependencyReport fresh, IReadOnlyList<string> current, IReadOnlyList<string> fullSet)
    {
        var chat = ShouldAdvertiseChat(fresh);
        var capabilities = fullSet
            .Where(c => c == ChatCapability ? chat : current.Contains(c))
            .ToList();
        string? note = chat ? null
            : !fresh.ClaudeCli.Present ? "Claude CLI is not installed on this node; chat is not offered."
            : $"Claude CLI is not signed in on this node ({fresh.ClaudeCli.AuthReason}); chat is not offered.";
        return (capabilities, note);
    }
}
