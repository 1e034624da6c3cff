using QuaraLia.Core.Models;
using QuaraLia.Services;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// Nothing in the desktop constructs the router yet; a project review is meant to deliver its
// queued/failed text through DeliverTerminal.
public class ProjectReviewTerminalRouterTests
{
    [Fact]
    public void The_queued_text_goes_to_the_notifying_chat_with_the_work_dir()
    {
        var sent = new List<(string, string, string)>();
        var fallback = new List<string>();
        var router = new ProjectReviewTerminalRouter("chat-1", "/repo", (c, t, w) => sent.Add((c, t, w)), fallback.Add);

        router.DeliverTerminal(ProjectReviewTerminalRouter.ComposeQueuedText(7, false, AuditKind.Security));

        Assert.Equal(new[] { ("chat-1", "Security Audit is queued. Track progress in the Team tab.", "/repo") }, sent);
        Assert.Empty(fallback);
    }

    [Fact]
    public void Without_a_chat_id_the_text_goes_to_the_fallback()
    {
        var fallback = new List<string>();
        var router = new ProjectReviewTerminalRouter("", "/repo", (_, _, _) => throw new InvalidOperationException(), fallback.Add);

        router.DeliverTerminal("done");

        Assert.Equal(new[] { "done" }, fallback);
    }

    [Fact]
    public void A_truncated_discovery_is_queued_as_partial_with_the_recovered_module_count()
    {
        var text = ProjectReviewTerminalRouter.ComposeQueuedText(12, true);

        Assert.StartsWith("Partial Project Review is queued — only 12 modules were recovered", text);
    }
}
