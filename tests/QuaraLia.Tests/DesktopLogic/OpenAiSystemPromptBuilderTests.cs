using QuaraLia.Core.Models;
using QuaraLia.Core.Services.Tools;
using QuaraLia.Models;
using QuaraLia.Services.Tools;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

public class OpenAiSystemPromptBuilderTests
{
    [Fact]
    public void Manager_prompt_credits_the_model_creator_lists_the_tools_and_orders_the_sections()
    {
        var prompt = OpenAiSystemPromptBuilder.Build(
            "openrouter/glm-5.1", DefaultToolset.Create(), providerName: "OpenRouter",
            workingDirectory: "C:/proj", currentChatId: "chat-1", imlApiPath: "C:/bin/iml-api",
            claudeMdProject: "  project rules  ", claudeMdGlobal: "global rules",
            sshSection: "## SSH\nhost-a", contextSummary: "earlier talk");

        Assert.Contains("You are **glm-5.1 (by Z.AI), served via OpenRouter**", prompt);
        Assert.Contains("- Current chatId: `chat-1`", prompt);
        Assert.Contains("- **Read**: ", prompt);
        Assert.Contains("- **WebSearch**: ", prompt);
        Assert.Contains("Run `iml-api --help`", prompt);
        Assert.DoesNotContain("Executor agent", prompt);
        var order = new[] { "# Project Instructions (CLAUDE.md)\n\nproject rules", "## SSH\nhost-a", "# Global Coding Rules", "# Earlier Conversation Summary\n\nearlier talk" }
            .Select(s => prompt.ReplaceLineEndings("\n").IndexOf(s, StringComparison.Ordinal)).ToList();
        Assert.DoesNotContain(-1, order);
        Assert.Equal(order.OrderBy(i => i), order);
    }

    [Fact]
    public void Executor_prompt_gets_the_allowed_commands_of_its_trust_profile_and_no_global_rules_or_summary()
    {
        string Exec(TrustProfile? p) => OpenAiSystemPromptBuilder.Build(
            "qwen3-coder", new ToolRegistry(), imlApiPath: "iml", claudeMdGlobal: "global rules",
            contextSummary: "earlier talk", role: RoleScope.Executor, trustProfile: p);

        var readOnly = Exec(TrustProfile.ReadOnly);
        Assert.Contains("You are **qwen3-coder (by Alibaba)**", readOnly);
        Assert.Contains("Executor agent", readOnly);
        Assert.Contains("Allowed commands: file.read, file.list.", readOnly);
        Assert.DoesNotContain("global rules", readOnly);
        Assert.DoesNotContain("earlier talk", readOnly);
        Assert.DoesNotContain("# Environment", readOnly);
        Assert.Contains("Allowed commands: file.read, file.write, file.list, secret.use.", Exec(TrustProfile.ExecutorWithSecret));
        Assert.Contains("Allowed commands: file.read, file.write, file.list.", Exec(null));
    }

    [Fact]
    public void Only_a_prompt_over_ninety_thousand_chars_is_cut_and_never_inside_a_surrogate_pair()
    {
        var registry = new ToolRegistry();
        var baseLength = OpenAiSystemPromptBuilder.Build("m", registry, contextSummary: "x").Length;
        // Pad the summary so that an emoji straddles the 90000-char cut.
        var summary = new string('a', 90000 - baseLength) + "😀" + new string('b', 500);

        var cut = OpenAiSystemPromptBuilder.Build("m", registry, contextSummary: summary);
        var underBudget = OpenAiSystemPromptBuilder.Build("m", registry, contextSummary: new string('a', 89000 - baseLength));

        Assert.EndsWith("a\n\n[...system prompt truncated to fit context budget...]", cut);
        Assert.Equal(89999 + "\n\n[...system prompt truncated to fit context budget...]".Length, cut.Length);
        Assert.DoesNotContain("truncated", underBudget);
        Assert.True(underBudget.Length > 80000);
    }
}
