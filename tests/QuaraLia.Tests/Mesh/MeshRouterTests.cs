using System.Text.Json;
using System.Threading.Channels;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Tests.Mesh;

/// <summary>ANTHROPIC_BASE_URL is process-wide: the tests that set it run one at a time.</summary>
[CollectionDefinition("AnthropicBaseUrl")]
public sealed class AnthropicBaseUrlCollection { }

[Collection("AnthropicBaseUrl")]
public class MeshRouterTests
{
    private static readonly MeshConnectionContext Paired = new() { IsAuthenticated = true, AuthKind = MeshAuthKind.Normal };

    internal static Task<MeshResultFrame> Send(MeshRouter router, string method, object? @params = null,
        MeshConnectionContext? connection = null, string? idem = null) =>
        router.DispatchAsync(new MeshCommandFrame
        {
            Id = "c1",
            Method = method,
            Params = @params is null ? null : JsonSerializer.SerializeToElement(@params, JsonDefaults.CompactOptions),
            Idem = idem,
        }, connection ?? Paired);

    /// <summary>The result's data as the transports put it on the wire.</summary>
    internal static JsonElement Data(MeshResultFrame result) =>
        JsonSerializer.SerializeToElement(result.Data, JsonDefaults.CompactOptions);

    /// <summary>Events the hub delivers to a paired connection.</summary>
    internal static (ChannelReader<MeshEventFrame> Events, IDisposable Subscription) Subscribe(MeshEventHub hub)
    {
        var events = Channel.CreateUnbounded<MeshEventFrame>();
        return (events.Reader, hub.Subscribe(new MeshConnectionContext { IsAuthenticated = true }, f => events.Writer.WriteAsync(f).AsTask()));
    }

    /// <summary>The next event of the given method, skipping others; fails after 5 s.</summary>
    internal static async Task<MeshEventFrame> NextEvent(ChannelReader<MeshEventFrame> events, string method)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        MeshEventFrame frame;
        do frame = await events.ReadAsync(cts.Token); while (frame.Method != method);
        return frame;
    }

    /// <summary>A free loopback port for a test's own HTTP peer.</summary>
    internal static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A loopback listener on a free port; retried, since another process may take the port first.</summary>
    internal static (System.Net.HttpListener Listener, int Port) StartListener()
    {
        for (int attempt = 0; ; attempt++)
        {
            var port = FreePort();
            var listener = new System.Net.HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
                return (listener, port);
            }
            catch (System.Net.HttpListenerException) when (attempt < 5)
            {
                listener.Close();
            }
        }
    }

    /// <summary>Answers the listener's next request with the JSON <paramref name="reply"/> gives for its path; returns the request body.</summary>
    internal static Task<string> ServeJsonOnce(System.Net.HttpListener listener, Func<string, string> reply) => Task.Run(async () =>
    {
        var ctx = await listener.GetContextAsync();
        var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
        var bytes = System.Text.Encoding.UTF8.GetBytes(reply(ctx.Request.Url!.AbsolutePath));
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
        return body;
    });

    /// <summary>Points ANTHROPIC_BASE_URL at a loopback port until disposed (tests of the "AnthropicBaseUrl" collection).</summary>
    internal sealed class AnthropicBaseUrl : IDisposable
    {
        private readonly string? _old = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL");
        public AnthropicBaseUrl(int port) => Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", $"http://127.0.0.1:{port}");
        public void Dispose() => Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", _old);
    }

    /// <summary>
    /// The central mesh channel from machine "me" to one online node, "node", whose router answers;
    /// the result comes back through JSON as a client reads it off the wire.
    /// </summary>
    internal sealed class RouterChannel(MeshRouter router) : IMeshClientChannel
    {
        public IReadOnlyList<MeshMachineInfo> Machines { get; } = [new MeshMachineInfo { MachineId = "node", Online = true }];
        public string? LocalMachineId => "me";
        public RelayLinkStatus LinkStatus => RelayLinkStatus.Connected;
        public event Action<MeshEventFrame>? EventReceived { add { } remove { } }
        public event Action<RelayLinkStatus>? LinkStatusChanged { add { } remove { } }
        public event Action? MachinesChanged { add { } remove { } }

        public async Task<MeshResultFrame?> SendCommandAsync(string? method, string machineId, object? @params, TimeSpan timeout, CancellationToken ct) =>
            JsonSerializer.Deserialize<MeshResultFrame>(
                JsonSerializer.SerializeToUtf8Bytes(await Send(router, method!, @params), JsonDefaults.CompactOptions), JsonDefaults.ReadOptions);
    }

    [Fact]
    public async Task UnknownMethod_AnswersUnknownMethodErrorFrame()
    {
        var result = await Send(new MeshRouter(), "nope.nothing");

        Assert.False(result.Ok);
        Assert.Equal("c1", result.Id);
        Assert.Equal(MeshErrorCodes.UnknownMethod, result.Error!.Code);
    }

    [Fact]
    public async Task UnpairedConnection_IsRefusedBeforeTheHandlerRuns()
    {
        var router = new MeshRouter();
        var ran = false;
        router.Register("x.do", (_, _) => { ran = true; return Task.FromResult<object?>(null); });

        var result = await Send(router, "x.do", connection: new MeshConnectionContext());

        Assert.Equal(MeshErrorCodes.Unauthorized, result.Error!.Code);
        Assert.False(ran);
    }

    [Fact]
    public async Task RepeatedIdem_ReplaysTheFirstResultWithoutRunningAgain()
    {
        var router = new MeshRouter();
        var runs = 0;
        router.Register("x.do", (_, _) => Task.FromResult<object?>(++runs));

        await Send(router, "x.do", idem: "k1");
        var replay = await Send(router, "x.do", idem: "k1");

        Assert.Equal(1, runs);
        Assert.Equal(1, Data(replay).GetInt32());
    }

    [Fact]
    public async Task HandlerError_BecomesItsCodedFailureFrame()
    {
        var router = new MeshRouter();
        router.Register("x.do", (_, _) => throw new MeshErrorException(MeshErrorCodes.RateLimited, "slow down", retryable: true));

        var result = await Send(router, "x.do");

        Assert.Equal(MeshErrorCodes.RateLimited, result.Error!.Code);
        Assert.True(result.Error.Retryable);
    }

    [Fact]
    public async Task UsageGet_AnswersTheFetchedUtilization()
    {
        var router = new MeshRouter();
        using var usage = new MeshUsageService(() => "token", _ => Task.FromResult<(double, double, double)?>((0.5, 0.25, 0.1)));
        usage.Register(router);

        var data = Data(await Send(router, "usage.get"));

        Assert.Equal(0.5, data.GetProperty("sessionUtilization").GetDouble());
        Assert.Equal(0.25, data.GetProperty("weeklyUtilization").GetDouble());
    }

    [Fact]
    public async Task UsageGet_FetchesFromAnthropicBaseUrlWhenSet()
    {
        var (listener, port) = StartListener();
        using var _ = listener;
        using var baseUrl = new AnthropicBaseUrl(port);
        var router = new MeshRouter();
        using var usage = new MeshUsageService(() => "token");
        usage.Register(router);
        var served = ServeJsonOnce(listener, path => path == "/api/oauth/usage" ? "{\"five_hour\": {\"utilization\": 42}}" : "{}");

        var data = Data(await Send(router, "usage.get"));

        Assert.Equal(42, data.GetProperty("sessionUtilization").GetDouble());
    }

    [Fact]
    public async Task BrowserStatus_ReportsTheAttachedExtension()
    {
        var router = new MeshRouter();
        using var browser = new MeshBrowserService();
        browser.Register(router);

        await Send(router, "browser.attach", new { client = "firefox", version = "1.2" });
        var data = Data(await Send(router, "browser.status"));

        Assert.True(data.GetProperty("connected").GetBoolean());
        Assert.Equal("firefox", data.GetProperty("client").GetString());
    }
}
