using QuaraLia.Core.Services;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

public class NodeDependencyFormatterTests
{
    [Fact]
    public void A_missing_cli_ignores_its_version_and_offers_install()
    {
        var view = NodeDependencyFormatter.Build(new NodeDependencyReport(
            new ClaudeCliInfo(false, "1.2.3", "npm", "not logged in"), new NodeRuntimeInfo(true, " ")));

        Assert.Equal(new NodeDependencyView(NodeDependencyReadState.Reported, "Claude Code dependencies",
            NodeDependencyFormatter.CliMissingLine, "Auth: not logged in", "Node.js: present (unknown version)", true), view);
    }

    [Fact]
    public void A_present_cli_fills_blank_fields_with_placeholders_and_offers_no_install()
    {
        var view = NodeDependencyFormatter.Build(new NodeDependencyReport(
            new ClaudeCliInfo(true, "1.2.3", "", "logged in"), new NodeRuntimeInfo(false, "22.0")));

        Assert.Equal("Claude CLI: 1.2.3 (installed via unknown)", view.CliLine);
        Assert.Equal("Node.js: not present", view.NodeLine);
        Assert.False(view.InstallOffered);
    }

    [Theory]
    [InlineData("UNKNOWN_METHOD", NodeDependencyReadState.Unsupported, NodeDependencyFormatter.UnsupportedHeadline)]
    [InlineData("MACHINE_OFFLINE", NodeDependencyReadState.Unavailable, "node offline")]
    [InlineData(null, NodeDependencyReadState.Unavailable, "unavailable")]
    public void A_read_failure_is_unsupported_only_for_a_node_without_the_method(string? code, NodeDependencyReadState state, string headline)
    {
        var view = NodeDependencyFormatter.MapReadError(code!);

        Assert.Equal((state, headline, false), (view.State, view.Headline, view.InstallOffered));
    }

    [Theory]
    [InlineData(NodeDependencyOutcome.AlreadyUpToDate, "Already up to date — nothing to do")]
    [InlineData(NodeDependencyOutcome.Unknown, NodeDependencyFormatter.OutcomeSentinel)]
    public void Outcomes_read_as_words_and_an_unknown_one_as_the_sentinel(NodeDependencyOutcome outcome, string text) =>
        Assert.Equal(text, NodeDependencyFormatter.DescribeOutcome(outcome));
}
