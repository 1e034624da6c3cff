using System.Reflection;
using System.Text.Json;
using System.Threading.Channels;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Services;

namespace QuaraLia.Tests.DesktopServices;

public class RelayClientServiceTests
{
    private sealed class NoTabs : ITabHost
    {
        public IReadOnlyList<ISubChatItem> GlobalSubChatItems => [];
        public IChatSession? ActiveChatSession => null;
    }

    [Fact]
    public async Task A_command_frame_reaches_its_handler_and_its_response_frame_carries_the_request_id()
    {
        var dir = Directory.CreateTempSubdirectory("relay-test").FullName;
        try
        {
            var history = new ChatHistoryService(historyDir: dir);
            history.Save(new ChatHistoryEntry { Id = "chat1", Title = "First chat" });
            using var relay = new RelayClientService(new CloudAuthService(Path.Combine(dir, "auth.json")), new NoTabs(), history, new ImmediateUiDispatcher());

            var handle = typeof(RelayClientService).GetMethod("HandleIncomingMessage", BindingFlags.NonPublic | BindingFlags.Instance)!;
            await (Task)handle.Invoke(relay, ["{\"type\":\"session.list\",\"id\":\"r1\"}"])!;

            var outgoing = (Channel<string>)typeof(RelayClientService).GetField("_sendChannel", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(relay)!;
            Assert.True(outgoing.Reader.TryRead(out var json));
            var root = JsonDocument.Parse(json!).RootElement;
            var payload = root.GetProperty("payload");
            Assert.Equal("response", root.GetProperty("type").GetString());
            Assert.Equal("r1", payload.GetProperty("requestId").GetString());
            Assert.True(payload.GetProperty("success").GetBoolean());
            Assert.Equal("chat1", payload.GetProperty("data").GetProperty("sessions")[0].GetProperty("id").GetString());
        }
        finally { Directory.Delete(dir, recursive: true); }
    }

    [Fact]
    public async Task A_schedule_command_is_answered_by_the_schedule_service_on_its_mesh_router()
    {
        var dir = Directory.CreateTempSubdirectory("relay-test").FullName;
        try
        {
            using var relay = new RelayClientService(new CloudAuthService(Path.Combine(dir, "auth.json")), new NoTabs(), new ChatHistoryService(historyDir: dir), new ImmediateUiDispatcher());
            new MeshScheduleService(new ScheduleService(Path.Combine(dir, "schedules.json")), () => true,
                new TeamCompletionNotifierService(new BacklogService(Path.Combine(dir, "team")), new ImmediateUiDispatcher())).Register(relay.MeshRouter);

            var handle = typeof(RelayClientService).GetMethod("HandleIncomingMessage", BindingFlags.NonPublic | BindingFlags.Instance)!;
            await (Task)handle.Invoke(relay, ["{\"type\":\"schedule.list\",\"id\":\"r2\"}"])!;

            var outgoing = (Channel<string>)typeof(RelayClientService).GetField("_sendChannel", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(relay)!;
            var payload = JsonDocument.Parse(await outgoing.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10))).RootElement.GetProperty("payload");
            Assert.True(payload.GetProperty("success").GetBoolean(), payload.ToString());
            Assert.Equal(0, payload.GetProperty("data").GetProperty("schedules").GetArrayLength());
        }
        finally { Directory.Delete(dir, recursive: true); }
    }

    [Fact]
    public async Task A_send_to_a_chat_whose_session_lookup_throws_leaves_the_chat_free_for_the_next_send()
    {
        var dir = Directory.CreateTempSubdirectory("relay-test").FullName;
        try
        {
            using var relay = new RelayClientService(new CloudAuthService(Path.Combine(dir, "auth.json")), new NoTabs(), new ChatHistoryService(historyDir: dir), new ImmediateUiDispatcher());
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            typeof(RelayClientService).GetField("_activeCli", flags)!.SetValue(relay, new Func<IChatBackend?>(() => new InProcessChatBackend(new ClaudeCliService())));
            var firstLookup = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            typeof(RelayClientService).GetField("_sessionCliProvider", flags)!.SetValue(relay, new Func<string, Task<IChatBackend?>>(_ =>
                firstLookup.TrySetResult() ? throw new InvalidOperationException("Collection was modified") : Task.FromResult<IChatBackend?>(null)));
            var delivered = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            typeof(RelayClientService).GetField("_sendToSessionAction", flags)!.SetValue(relay,
                new Func<string, string, List<FileAttachment>?, List<MediaAttachmentRef>?, Task<(string? error, bool queued)>>((_, text, _, _) =>
                {
                    delivered.TrySetResult(text);
                    return Task.FromResult<(string? error, bool queued)>((null, false));
                }));

            var handle = typeof(RelayClientService).GetMethod("HandleIncomingMessage", flags)!;
            await (Task)handle.Invoke(relay, ["{\"type\":\"chat.send\",\"id\":\"r3\",\"payload\":{\"text\":\"first\",\"msgId\":\"m1\",\"chatId\":\"chat1\"}}"])!;
            await firstLookup.Task.WaitAsync(TimeSpan.FromSeconds(10));
            await (Task)handle.Invoke(relay, ["{\"type\":\"chat.send\",\"id\":\"r4\",\"payload\":{\"text\":\"second\",\"msgId\":\"m2\",\"chatId\":\"chat1\"}}"])!;

            Assert.Equal("second", await delivered.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally { Directory.Delete(dir, recursive: true); }
    }
}
