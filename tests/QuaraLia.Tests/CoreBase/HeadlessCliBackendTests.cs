using System.Collections.Concurrent;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;

namespace QuaraLia.Tests.CoreBase;

public class HeadlessCliBackendTests
{
    /// <summary>The daemon's side of the control plane: answers commands, pushes events.</summary>
    private sealed class FakeDaemon : ISharedHeadlessConnection
    {
        public readonly ConcurrentQueue<(string Method, string? Params)> Commands = new();
        public bool IsConnected => true;
        public event Action<HeadlessEventFrame>? OnEvent;
        public event Action<Exception>? OnDisconnected { add { } remove { } }
        public event Action? OnReconnected { add { } remove { } }
        public event Action? OnGaveUp { add { } remove { } }

        public Task<JsonElement> SendCommandAsync(string method, JsonElement? @params, CancellationToken ct = default, string? frameId = null, string? idem = null)
        {
            Commands.Enqueue((method, @params?.GetRawText()));
            var reply = method is "chat.newSession" or "session.resume" ? "{\"ok\":true,\"data\":{\"sessionId\":\"s1\"}}" : "{\"ok\":true}";
            return Task.FromResult(JsonDocument.Parse(reply).RootElement);
        }

        public void Push(string method, string sessionId, string payload) => OnEvent?.Invoke(new HeadlessEventFrame
        {
            Method = method, SessionId = sessionId, Payload = JsonDocument.Parse(payload).RootElement,
        });
    }

    [Fact]
    public async Task Turn_CreatesTheSession_SendsTheText_AndReportsTheDaemonsEvents()
    {
        var daemon = new FakeDaemon();
        using var backend = new HeadlessCliBackend(daemon, "/work/proj");
        var text = new List<string>();
        var done = new TaskCompletionSource<ResultData>();
        backend.OnTextDelta += text.Add;
        backend.OnCompleted += r => done.TrySetResult(r);

        Assert.True(backend.SendMessage("hello"));
        for (int i = 0; i < 200 && !daemon.Commands.Any(c => c.Method == "chat.send"); i++) await Task.Delay(10);

        Assert.Equal(new[] { "chat.newSession", "chat.send" }, daemon.Commands.Select(c => c.Method));
        Assert.Contains("/work/proj", daemon.Commands.First().Params);
        Assert.Contains("\"text\":\"hello\"", daemon.Commands.Last().Params);

        daemon.Push("text.delta", "other-session", "{\"text\":\"ignored\"}");
        daemon.Push("text.delta", "s1", "{\"text\":\"Hi\"}");
        daemon.Push("message.completed", "s1",
            "{\"cliSessionId\":\"cli-9\",\"model\":\"m\",\"text\":\"Hi\",\"usage\":{\"inputTokens\":12,\"outputTokens\":3,\"lastCallInputTokens\":7}}");

        var result = await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(new[] { "Hi" }, text);
        Assert.Equal(("cli-9", "m", 12, 3, 7, false), (result.SessionId, result.Model, result.InputTokens, result.OutputTokens, result.LastCallInputTokens, result.IsError));
        Assert.Equal("Hi", result.ResultText);
        Assert.Equal("cli-9", backend.CliSessionId);
    }

    [Fact]
    public async Task RestoredSession_StoppedBeforeItsFirstReply_IsResumedAgainByTheNextSend()
    {
        var daemon = new FakeDaemon();
        using var backend = new HeadlessCliBackend(daemon, "/work/proj");
        backend.RestoreSession("cli-7");

        Assert.True(backend.SendMessage("hello"));
        for (int i = 0; i < 200 && !daemon.Commands.Any(c => c.Method == "chat.send"); i++) await Task.Delay(10);
        await backend.StopSessionAsync();
        Assert.True(backend.SendMessage("again"));
        for (int i = 0; i < 200 && daemon.Commands.Count(c => c.Method == "chat.send") < 2; i++) await Task.Delay(10);

        Assert.Equal(new[] { "session.resume", "chat.send", "chat.endSession", "session.resume", "chat.send" }, daemon.Commands.Select(c => c.Method));
        Assert.Contains("\"cliSessionId\":\"cli-7\"", daemon.Commands.ElementAt(3).Params);
    }

    [Fact]
    public async Task ChatBackendTurn_GoesThroughTheSameDaemonSession()
    {
        var daemon = new FakeDaemon();
        using var backend = new HeadlessChatBackend(daemon, "/work/proj", "claude", null, null);
        var done = new TaskCompletionSource<ResultData>();
        backend.OnCompleted += r => done.TrySetResult(r);

        Assert.True(backend.SendMessage("hello"));
        for (int i = 0; i < 200 && !daemon.Commands.Any(c => c.Method == "chat.send"); i++) await Task.Delay(10);
        daemon.Push("message.completed", "s1", "{\"cliSessionId\":\"cli-1\",\"text\":\"done\",\"isError\":true}");

        var result = await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(new[] { "chat.newSession", "chat.send" }, daemon.Commands.Select(c => c.Method));
        Assert.Equal(("cli-1", "done", true), (result.SessionId, result.ResultText, result.IsError));
    }
}
