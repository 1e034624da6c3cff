using QuaraLia.Core.Services;
using QuaraLia.Models;
using QuaraLia.Services;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// TabHostViewModel.RefreshAiScriptTrustNotice evaluates once per session and shows BuildText when Show is set.
public class AiScriptTrustNoticeTests
{
    private static readonly KnownProject[] Projects = { new("app", "/proj/app", null) };

    private static DeployScriptDefinition Script(string project, bool ai = true, bool verified = false) =>
        new() { Name = "deploy-" + project, Command = "npm run build", Project = project, AiGenerated = ai, Verified = verified };

    [Fact]
    public void Only_unconfirmed_ai_scripts_count_and_an_unresolvable_owner_is_flagged()
    {
        var scripts = new[]
        {
            Script("app"), Script("gone"), Script("app", verified: true), Script("app", ai: false),
        };

        Assert.Equal(new AiScriptTrustNotice(true, 2, 1), AiScriptTrustNoticePolicy.Evaluate(scripts, Projects, alreadyShown: false));
        Assert.Equal(new AiScriptTrustNotice(false, 2, 1), AiScriptTrustNoticePolicy.Evaluate(scripts, Projects, alreadyShown: true));
        Assert.Equal(new AiScriptTrustNotice(false, 0, 0), AiScriptTrustNoticePolicy.Evaluate(null!, Projects, alreadyShown: false));
    }

    [Fact]
    public void The_text_is_singular_for_one_script_and_names_the_flagged_ones()
    {
        Assert.Equal("1 AI-generated deploy script needs a one-time confirmation before it can run — remote runs from the phone or PWA are blocked until then.",
            AiScriptTrustNoticePolicy.BuildText(1, 0));
        Assert.Equal("3 AI-generated deploy scripts need a one-time confirmation before they can run — remote runs from the phone or PWA are blocked until then."
            + " 1 of them look like they reach outside their own project (marked ⚠).",
            AiScriptTrustNoticePolicy.BuildText(3, 1));
    }
}
