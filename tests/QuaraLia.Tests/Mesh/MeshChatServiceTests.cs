using System.Reflection;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Tests.Headless;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

[Collection("FakeCliScripts")]
public sealed class MeshChatServiceTests : TempDirTest
{
    /// <summary>The CLI backend seen from the session: every call succeeds and is recorded.</summary>
    public class RecordingBackend : DispatchProxy
    {
        public List<(string Method, object?[] Args)> Calls { get; } = [];

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            lock (Calls) Calls.Add((method!.Name, args ?? []));
            var type = method.ReturnType;
            if (type == typeof(bool)) return true;
            if (type == typeof(Task)) return Task.CompletedTask;
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }

    [Fact]
    public async Task NewSessionThenSend_DeliversTheTextToTheCliAndListsTheSession()
    {
        var backend = DispatchProxy.Create<ICliChatBackend, RecordingBackend>();
        var router = new MeshRouter();
        using var chat = MeshChatService.CreateWithCliOptions(new MachineIdentity { MachineId = "m1" }, new MeshEventHub(), _ => backend);
        chat.Register(router);

        var sessionId = Data(await Send(router, "chat.newSession", new { workingDirectory = Dir })).GetProperty("sessionId").GetString();
        var send = await Send(router, "chat.send", new { sessionId, text = "hello there" });
        var listed = Data(await Send(router, "chat.listSessions")).GetProperty("sessions");

        Assert.True(send.Ok, send.Error?.Message);
        var calls = ((RecordingBackend)(object)backend).Calls;
        Assert.Contains(calls, c => c.Method == "SendMessage" && ((string)c.Args[0]!).Contains("hello there"));
        Assert.Contains(listed.EnumerateArray(), s => s.GetProperty("id").GetString() == sessionId);
    }

    [Fact]
    public async Task TeamSession_IsSavedWithItsTeamRole()
    {
        var history = new ChatHistoryService(historyDir: Path.Combine(Dir, "history"));
        var router = new MeshRouter();
        var chatId = Guid.NewGuid().ToString();
        using (var chat = MeshChatService.CreateWithCliOptions(new MachineIdentity { MachineId = "m1" }, new MeshEventHub(),
            _ => DispatchProxy.Create<ICliChatBackend, RecordingBackend>(), history))
        {
            chat.Register(router);
            var sessionId = Data(await Send(router, "chat.newSession", new { workingDirectory = Dir, chatId, teamRole = "dev" })).GetProperty("sessionId").GetString();
            await Send(router, "chat.send", new { sessionId, text = "implement the phase" });
        }

        Assert.Equal("dev", history.Load(chatId)?.TeamRole);
    }

    [Fact]
    public async Task RebuildContext_OnASessionWithoutChatId_StartsAFreshCliConversation()
    {
        if (OperatingSystem.IsWindows()) return;
        // A stand-in `claude`: logs the arguments of each start and answers every message in one conversation.
        var script = DaemonProcess.WriteFakeClaude(Dir, """
            echo "$@" >> "$(dirname "$0")/starts.txt"
            while read line; do
              echo '{"type":"result","is_error":false,"result":"ok","session_id":"conv-1","usage":{"input_tokens":1,"output_tokens":1}}'
            done
            """);
        var hub = new MeshEventHub();
        var (events, subscription) = Subscribe(hub);
        using var _ = subscription;
        var router = new MeshRouter();
        using var chat = MeshChatService.CreateWithCliOptions(new MachineIdentity { MachineId = "m1" }, hub,
            o => new ClaudeCliBackend(o.WorkingDirectory, script, dangerouslySkipPermissions: true));
        chat.Register(router);
        var sessionId = Data(await Send(router, "chat.newSession", new { workingDirectory = Dir })).GetProperty("sessionId").GetString();

        await Send(router, "chat.send", new { sessionId, text = "one" });
        await NextEvent(events, "message.completed");
        await Send(router, "chat.rebuildContext", new { sessionId });
        await Send(router, "chat.send", new { sessionId, text = "two" });
        await NextEvent(events, "message.completed");

        var starts = File.ReadAllLines(Path.Combine(Dir, "starts.txt"));
        Assert.Equal(2, starts.Length);
        Assert.DoesNotContain("--resume", starts[1]);
    }

    [Fact]
    public async Task CliQuestion_IsPublishedAndItsAnswerGoesBackToTheCli()
    {
        var backend = DispatchProxy.Create<ICliChatBackend, RecordingBackend>();
        var calls = ((RecordingBackend)(object)backend).Calls;
        var hub = new MeshEventHub();
        var (events, subscription) = Subscribe(hub);
        using var _ = subscription;
        var router = new MeshRouter();
        using var chat = MeshChatService.CreateWithCliOptions(new MachineIdentity { MachineId = "m1" }, hub, _ => backend);
        chat.Register(router);
        await Send(router, "chat.newSession", new { workingDirectory = Dir });

        var raise = (Action<string, string, string, JsonElement>)calls.First(c => c.Method == "add_OnControlRequest").Args[0]!;
        raise("req-1", "AskUserQuestion", "tu-1", JsonSerializer.SerializeToElement(new { questions = new[] { new { question = "Which db?" } } }));
        var asked = await NextEvent(events, "ask.user.question");
        var answer = await Send(router, "chat.answerQuestion", new { questionId = "req-1", answers = new Dictionary<string, string> { ["Which db?"] = "sqlite" } });

        Assert.Equal("req-1", JsonSerializer.SerializeToElement(asked.Payload).GetProperty("questionId").GetString());
        Assert.True(answer.Ok, answer.Error?.Message);
        var response = calls.Last(c => c.Method == "SendControlResponse").Args;
        Assert.Equal(("req-1", "allow"), ((string)response[0]!, (string)response[1]!));
        Assert.Contains("sqlite", (string)response[2]!);
    }

    [Fact]
    public async Task ChatIdThatNamesNoFile_TheDebouncedSaveFailsButTheHostLives()
    {
        var backend = DispatchProxy.Create<ICliChatBackend, RecordingBackend>();
        var router = new MeshRouter();
        using var chat = MeshChatService.CreateWithCliOptions(new MachineIdentity { MachineId = "m1" }, new MeshEventHub(), _ => backend,
            new ChatHistoryService(null, Path.Combine(Dir, "history")));
        chat.Register(router);

        var sessionId = Data(await Send(router, "chat.newSession", new { workingDirectory = Dir, chatId = "my chat!" })).GetProperty("sessionId").GetString();
        await Send(router, "chat.send", new { sessionId, text = "hi" });
        await Task.Delay(1500); // past the 750 ms debounce: the save runs, and throws, on the timer's thread

        Assert.True((await Send(router, "chat.listSessions")).Ok);
    }

    /// <summary>A stand-in `claude` that logs its stdin lines to stdin.txt; it answers an interrupt with an error
    /// result and every user message after the first with "pong".</summary>
    private string FakeClaude()
    {
        return DaemonProcess.WriteFakeClaude(Dir, """
            n=0
            while read -r line; do
              echo "$line" >> "$(dirname "$0")/stdin.txt"
              case "$line" in
                *'"interrupt"'*) echo '{"type":"result","subtype":"error_during_execution","is_error":true,"session_id":"f1"}' ;;
                *'"type":"user"'*) n=$((n+1)); [ $n -gt 1 ] && echo '{"type":"result","is_error":false,"result":"pong","session_id":"f1"}' ;;
              esac
            done
            """);
    }

    [Fact]
    public async Task SetModel_ReachesTheRunningCli()
    {
        if (OperatingSystem.IsWindows()) return;
        var script = FakeClaude();
        var router = new MeshRouter();
        using var chat = MeshChatService.CreateWithCliOptions(new MachineIdentity { MachineId = "m1" }, new MeshEventHub(),
            o => new ClaudeCliBackend(o.WorkingDirectory, script));
        chat.Register(router);
        var sessionId = Data(await Send(router, "chat.newSession", new { workingDirectory = Dir })).GetProperty("sessionId").GetString();
        await Send(router, "chat.send", new { sessionId, text = "hi" });

        Assert.True((await Send(router, "chat.setModel", new { sessionId, model = "opus" })).Ok);

        var stdin = Path.Combine(Dir, "stdin.txt");
        for (int i = 0; i < 100 && !(File.Exists(stdin) && File.ReadAllText(stdin).Contains("set_model")); i++) await Task.Delay(50);
        Assert.Contains("\"subtype\":\"set_model\",\"model\":\"opus\"", File.ReadAllText(stdin));
    }

    [Fact]
    public async Task AfterCancel_TheInterruptedTurnsResultDoesNotAnswerTheNextSend()
    {
        if (OperatingSystem.IsWindows()) return;
        var script = FakeClaude();
        var hub = new MeshEventHub();
        var (events, subscription) = Subscribe(hub);
        using var _ = subscription;
        var router = new MeshRouter();
        using var chat = MeshChatService.CreateWithCliOptions(new MachineIdentity { MachineId = "m1" }, hub,
            o => new ClaudeCliBackend(o.WorkingDirectory, script));
        chat.Register(router);
        var sessionId = Data(await Send(router, "chat.newSession", new { workingDirectory = Dir })).GetProperty("sessionId").GetString();

        await Send(router, "chat.send", new { sessionId, text = "long task" });
        await Send(router, "chat.cancel", new { sessionId });
        await Send(router, "chat.send", new { sessionId, text = "next" });

        var completed = await NextEvent(events, "message.completed");
        Assert.Equal("pong", JsonSerializer.SerializeToElement(completed.Payload).GetProperty("text").GetString());
    }

    [Fact]
    public async Task FinishedTurn_IsRecordedAsTheChatsUserTurn()
    {
        var backend = DispatchProxy.Create<ICliChatBackend, RecordingBackend>();
        var router = new MeshRouter();
        using var stats = new TokenUsageStatsService(Path.Combine(Dir, "stats"));
        using var chat = MeshChatService.CreateWithCliOptions(new MachineIdentity { MachineId = "m1" }, new MeshEventHub(), _ => backend);
        chat.TokenStats = stats;
        chat.Register(router);
        await Send(router, "chat.newSession", new { workingDirectory = Dir, chatId = "c-1" });

        var complete = (Action<ResultData>)((RecordingBackend)(object)backend).Calls.Last(c => c.Method == "add_OnCompleted").Args[0]!;
        complete(new ResultData("cli-1", "m", 40, 9, 0, 0, 0, 0, 0, 0, 0, false, null, "done"));
        stats.Flush();

        var record = Assert.Single(stats.LoadAll());
        Assert.Equal(("c-1", TokenUsageRecordType.UserTurn, 40, 9), (record.ChatId, record.RecordType, record.InputTokens, record.OutputTokens));
    }
}
