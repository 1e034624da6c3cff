using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace QuaraLia.Tests.Headless;

/// <summary>
/// Runs the daemon (QuaraLia.Headless.dll, as `dotnet run` would) in a child process whose
/// application-data folders point at a temp folder, with host.json set to a free loopback port.
/// </summary>
public sealed class DaemonProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public string Root { get; }
    public int Port { get; }
    public string Token { get; } = "";
    public string Output { get { lock (_output) return _output.ToString(); } }
    public Process Process => _process;

    public DaemonProcess() : this("") { }

    /// <summary><paramref name="hostJsonExtra"/> is appended to host.json's members (after <c>"autoInstallClaudeCli":false</c>, so no
    /// test installs the CLI unless it asks), e.g. <c>,"teamPipelineEnabled":true</c>;
    /// <paramref name="beforeStart"/> gets the data root before the daemon starts; <paramref name="environment"/> is
    /// set in the daemon's environment.</summary>
    internal DaemonProcess(string hostJsonExtra, Action<string>? beforeStart = null,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        Root = Directory.CreateTempSubdirectory("quaralia-headless-").FullName;
        beforeStart?.Invoke(Root);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var meshDir = Path.Combine(Root, "config", "QuaraLia", "mesh");
        Directory.CreateDirectory(meshDir);
        File.WriteAllText(Path.Combine(meshDir, "host.json"), $"{{\"port\":{Port},\"autoInstallClaudeCli\":false{hostJsonExtra}}}");

        _process = Start(Root, environment, []);
        var ready = new TaskCompletionSource();
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (_output) _output.AppendLine(e.Data);
            if (e.Data.StartsWith("Ctrl+C to stop.")) ready.TrySetResult();
        };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        if (!ready.Task.Wait(TimeSpan.FromSeconds(60)))
            throw new InvalidOperationException("daemon did not start:\n" + Output);

        var marker = "token (store it in the client): ";
        var line = Output.Split('\n').First(l => l.Contains(marker));
        Token = line[(line.IndexOf(marker, StringComparison.Ordinal) + marker.Length)..].Trim();
    }

    /// <summary>Starts the daemon dll with the given arguments and data root; output is redirected.</summary>
    public static Process Start(string root, params string[] args) => Start(root, null, args);

    internal static Process Start(string root, IReadOnlyDictionary<string, string>? environment, string[] args)
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "QuaraLia.Headless.dll");
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
        };
        info.ArgumentList.Add(dll);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["HOME"] = root;
        info.Environment["XDG_CONFIG_HOME"] = Path.Combine(root, "config");
        info.Environment["XDG_DATA_HOME"] = Path.Combine(root, "data");
        info.Environment.Remove("QUARALIA_ENROLL_CODE");
        info.Environment.Remove("QUARALIA_ENROLL_TOKEN");
        info.Environment.Remove("QUARALIA_UNDER_LAUNCHD");
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
            info.Environment[name] = value;
        var process = Process.Start(info)!;
        process.StandardInput.Close();
        return process;
    }

    public async Task<ClientWebSocket> ConnectAsync()
    {
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{Port}/ws"), CancellationToken.None);
        return socket;
    }

    /// <summary>Sends one command frame and returns the result frame with the same id.</summary>
    public static async Task<JsonElement> CallAsync(ClientWebSocket socket, string method, object? @params = null)
    {
        var id = Guid.NewGuid().ToString("N");
        var frame = JsonSerializer.SerializeToUtf8Bytes(new { kind = "command", v = 1, id, method, @params });
        await socket.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None);
        return await ReceiveAsync(socket, reply => reply.TryGetProperty("kind", out var kind) && kind.GetString() == "result"
            && reply.GetProperty("id").GetString() == id);
    }

    /// <summary>Reads frames until one matches <paramref name="match"/> (30 s at most) and returns it.</summary>
    public static async Task<JsonElement> ReceiveAsync(ClientWebSocket socket, Func<JsonElement, bool> match)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        while (true)
        {
            var buffer = new MemoryStream();
            var chunk = new byte[16 * 1024];
            WebSocketReceiveResult received;
            do
            {
                received = await socket.ReceiveAsync(chunk, cts.Token);
                buffer.Write(chunk, 0, received.Count);
            } while (!received.EndOfMessage);
            var reply = JsonDocument.Parse(buffer.ToArray()).RootElement;
            if (match(reply))
                return reply;
        }
    }

    public void Dispose()
    {
        try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); } catch { }
        _process.WaitForExit(10_000);
        _process.Dispose();
        try { Directory.Delete(Root, recursive: true); } catch { }
    }

    /// <summary>Writes an executable stand-in <c>claude</c> script with the given shell body into the folder.</summary>
    internal static string WriteFakeClaude(string dir, string body)
    {
        var script = Path.Combine(dir, "claude");
        File.WriteAllText(script, ("#!/bin/sh\n" + body + "\n").Replace("\r\n", "\n"));
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return script;
    }
}
