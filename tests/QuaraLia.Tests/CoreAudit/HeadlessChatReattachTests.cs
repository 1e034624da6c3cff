using System.Reflection;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;
using QuaraLia.Tests.Mesh;

namespace QuaraLia.Tests.CoreAudit;

public sealed class HeadlessChatReattachTests : TempDirTest
{
    /// <summary>The desktop's daemon connection, carried straight to the daemon's router and event hub.</summary>
    private sealed class RouterConnection : ISharedHeadlessConnection
    {
        private readonly MeshRouter _router;
        private readonly MeshConnectionContext _context = new() { IsAuthenticated = true, AuthKind = MeshAuthKind.LoopbackPaired };
        private volatile bool _down;
        /// <summary>The next chat.send drops the link and fails with a transport error.</summary>
        public bool DropOnChatSend;
        public readonly TaskCompletionSource LostWhileDown = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public RouterConnection(MeshRouter router, MeshEventHub hub)
        {
            _router = router;
            hub.Subscribe(_context, f =>
            {
                if (_down) LostWhileDown.TrySetResult();
                else OnEvent?.Invoke(new HeadlessEventFrame
                {
                    Method = f.Method, Seq = f.Seq, Corr = f.Corr, SessionId = f.SessionId,
                    Payload = JsonSerializer.SerializeToElement(f.Payload, JsonDefaults.CompactOptions),
                });
                return Task.CompletedTask;
            });
        }

        public bool IsConnected => !_down;
        public event Action<HeadlessEventFrame>? OnEvent;
        public event Action<Exception>? OnDisconnected;
        public event Action? OnReconnected;
        public event Action? OnGaveUp { add { } remove { } }

        public async Task<JsonElement> SendCommandAsync(string method, JsonElement? @params, CancellationToken ct = default, string? frameId = null, string? idem = null)
        {
            if (DropOnChatSend && method == "chat.send") { DropOnChatSend = false; Drop(); throw new IOException("dropped"); }
            var result = await _router.DispatchAsync(new MeshCommandFrame
            {
                Id = frameId ?? Guid.NewGuid().ToString("N"), Method = method, Params = @params, Idem = idem,
            }, _context);
            return JsonSerializer.SerializeToElement(result, JsonDefaults.CompactOptions);
        }

        public void Drop() { _down = true; OnDisconnected?.Invoke(new IOException("dropped")); }
        public void Restore() { _down = false; OnReconnected?.Invoke(); }
    }

    /// <summary>A CLI backend that holds a pre-edit copy of every file.</summary>
    public class SnapshotBackend : MeshChatServiceTests.RecordingBackend
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name == "GetFileSnapshot" ? "before:" + args![0]
            : method.Name == "RunOneShotAsync" ? Task.FromResult("answer:" + args![0])
            : base.Invoke(method, args);
    }

    [Fact]
    public async Task FileSnapshotAndOneShot_ComeBackFromTheDaemonsSession()
    {
        var cli = DispatchProxy.Create<ICliChatBackend, SnapshotBackend>();
        var calls = ((MeshChatServiceTests.RecordingBackend)(object)cli).Calls;
        var router = new MeshRouter();
        var hub = new MeshEventHub();
        using var chat = MeshChatService.CreateWithCliOptions(new MachineIdentity { MachineId = "m1" }, hub, _ => cli);
        chat.Register(router);
        using var backend = new HeadlessChatBackend(new RouterConnection(router, hub), Dir, "claude", null, null);

        Assert.True(backend.SendMessage("hello"));
        for (int i = 0; i < 200 && !calls.Any(c => c.Method == "SendMessage"); i++) await Task.Delay(10);

        Assert.Equal("before:a.txt", await Task.Run(() => backend.GetFileSnapshot("a.txt")));
        Assert.Equal("answer:ping", await backend.RunOneShotAsync("ping"));
    }

    [Fact]
    public async Task EventMissedWhileTheLinkWasDown_IsReplayedFromTheDaemonsSnapshot()
    {
        var cli = DispatchProxy.Create<ICliChatBackend, MeshChatServiceTests.RecordingBackend>();
        var calls = ((MeshChatServiceTests.RecordingBackend)(object)cli).Calls;
        var router = new MeshRouter();
        var hub = new MeshEventHub();
        using var chat = MeshChatService.CreateWithCliOptions(new MachineIdentity { MachineId = "m1" }, hub, _ => cli);
        chat.Register(router);
        var connection = new RouterConnection(router, hub);
        using var backend = new HeadlessChatBackend(connection, Dir, "claude", null, null);
        var changed = new List<string>();
        var second = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        backend.OnFileChanged += f => { lock (changed) changed.Add(f); if (f == "b.txt") second.TrySetResult(); };

        Assert.True(backend.SendMessage("hello"));
        for (int i = 0; i < 200 && !calls.Any(c => c.Method == "SendMessage"); i++) await Task.Delay(10);
        var fileChanged = (Action<string>)calls.First(c => c.Method == "add_OnFileChanged").Args[0]!;
        fileChanged("a.txt");
        for (int i = 0; i < 200 && changed.Count == 0; i++) await Task.Delay(10);

        connection.Drop();
        fileChanged("b.txt");
        await connection.LostWhileDown.Task.WaitAsync(TimeSpan.FromSeconds(5));
        connection.Restore();
        await second.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(new[] { "a.txt", "b.txt" }, changed);
    }

    [Fact]
    public async Task SendThatFailsAsTheLinkDrops_IsDeliveredOnceTheLinkIsBack()
    {
        var cli = DispatchProxy.Create<ICliChatBackend, MeshChatServiceTests.RecordingBackend>();
        var calls = ((MeshChatServiceTests.RecordingBackend)(object)cli).Calls;
        var router = new MeshRouter();
        var hub = new MeshEventHub();
        using var chat = MeshChatService.CreateWithCliOptions(new MachineIdentity { MachineId = "m1" }, hub, _ => cli);
        chat.Register(router);
        var connection = new RouterConnection(router, hub) { DropOnChatSend = true };
        using var backend = new HeadlessChatBackend(connection, Dir, "claude", null, null);
        // The drop raises the first stall, the stashed turn the second.
        int stalls = 0;
        var stashed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        backend.OnStreamStalled += _ => { if (Interlocked.Increment(ref stalls) == 2) stashed.TrySetResult(); };

        Assert.True(backend.SendMessage("hello"));
        await stashed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        connection.Restore();
        for (int i = 0; i < 500 && !calls.Any(c => c.Method == "SendMessage"); i++) await Task.Delay(10);

        Assert.Contains(calls, c => c.Method == "SendMessage" && ((string)c.Args[0]!).Contains("hello"));
    }
}
