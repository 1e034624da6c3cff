using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcTeam;

public class SecretaryClassifierTests
{
    /// <summary>A router with no model assigned to the role: every call goes to the Claude fallback, as the real one does.</summary>
    private sealed class FallbackOnlyRouter : LlmRoleRouter
    {
        public override async Task<string?> GenerateWithFallbackAsync(string role, string prompt, string? system = null,
            Func<Task<string?>>? claudeFallback = null, CancellationToken ct = default) =>
            claudeFallback == null ? null : await claudeFallback();
    }

    private static Call Classify(string modelReply) => new(modelReply);

    internal sealed class Call
    {
        public string? Prompt;
        public string? System;
        public IReadOnlyList<SecretaryFinding> Findings;

        public Call(string modelReply)
        {
            var classifier = new SecretaryClassifier(new FallbackOnlyRouter(), new RolePromptService(),
                (prompt, system, ct) => { Prompt = prompt; System = system; return Task.FromResult(modelReply); });
            var request = new SecretaryClassifyRequest("chat-1", 10, 14, new[]
            {
                new ChatMessage { Role = MessageRole.User, Text = "after the release, add csv export", Seq = 11 },
                new ChatMessage { Role = MessageRole.Assistant, Text = "noted, I will do it once #42 is done", Seq = 12 },
            });
            Findings = classifier.ClassifyAsync(request).GetAwaiter().GetResult();
        }
    }

    [Fact]
    public void Delta_IsClassifiedIntoTypedFindings()
    {
        var call = Classify("Found these:\n```json\n[" +
            "{\"type\": \"backlog\", \"debtText\": \"add csv export\", \"confidence\": 1.7}," +
            "{\"type\": \"deferred-commitment\", \"debtText\": \"do it once #42 is done\", \"preconditionKind\": \"backlog-done\", \"preconditionRef\": \"f42\"}," +
            "{\"type\": \"user-todo\", \"debtText\": \"review the spec\", \"retirement_signal\": \"spec approved\"}," +
            "{\"type\": \"gossip\", \"debtText\": \"not a debt type\"}," +
            "{\"type\": \"backlog\", \"debtText\": \"   \"}" +
            "]\n```");

        Assert.Contains("[МЕНЕДЖЕР] after the release, add csv export", call.Prompt);
        Assert.Equal(new[] { SecretaryDebtType.Backlog, SecretaryDebtType.DeferredCommitment, SecretaryDebtType.UserTodo },
            call.Findings.Select(f => f.Type));
        Assert.All(call.Findings, f => Assert.Equal(("chat-1", 10L, 14L), (f.ChatId, f.FromSeq, f.ToSeq)));
        Assert.Equal(1.0, call.Findings[0].Confidence);
        Assert.False(string.IsNullOrEmpty(call.Findings[0].DedupKey));
        Assert.Equal((SecretaryPreconditionKind.BacklogDone, "f42"), (call.Findings[1].PreconditionKind, call.Findings[1].PreconditionRef));
        Assert.Equal("spec approved", call.Findings[2].RetirementSignal);
    }

    [Fact]
    public void RolePrompt_IsSent_AndNamesEachTypeTheParserReads()
    {
        var types = new[] { "user-todo", "backlog", "answer-draft", "deferred-commitment" };
        var call = Classify("[" + string.Join(",", types.Select(t => $"{{\"type\": \"{t}\", \"debtText\": \"x\"}}")) + "]");

        Assert.All(types.Concat(new[] { "debtText", "retirementSignal", "preconditionKind", "backlog-done", "todo-closed" }),
            name => Assert.Contains($"\"{name}\"", call.System));
        Assert.Equal(4, call.Findings.Select(f => f.Type).Distinct().Count());
    }

    [Theory]
    [InlineData("[{\"type\": \"deferred-commitment\", \"debtText\": \"later\", \"preconditionKind\": \"todo-closed\"}]", 1)]
    [InlineData("no debts here", 0)]
    [InlineData("[{\"type\": \"backlog\", \"debtText\": \"x\",]", 0)]
    public void PreconditionWithoutReference_IsManual_AndUnreadableRepliesGiveNothing(string reply, int count)
    {
        var findings = Classify(reply).Findings;

        Assert.Equal(count, findings.Count);
        if (count == 1)
            Assert.Equal((SecretaryPreconditionKind.Manual, (string?)null), (findings[0].PreconditionKind, findings[0].PreconditionRef));
    }
}
