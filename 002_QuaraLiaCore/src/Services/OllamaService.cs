/*
 * Streams text generation and chat replies from a model server over HTTP, using either a loopback
 * endpoint or an optional relay endpoint. Configure validates both endpoints and publishes them
 * together as one immutable record, which later readers snapshot. A 30-second health timer probes
 * only the local endpoint, updates the shared availability flag and raises OnAvailabilityChanged
 * when that flag flips. Each request uses the local endpoint while the last probe succeeded,
 * otherwise the relay, whose client refuses to connect when DNS yields any private address. The
 * streaming methods parse newline-delimited JSON chunks, and their non-streaming forms join the
 * chunks into one string.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Linq;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public partial class OllamaService : IDisposable
{
    public event Action<bool>? OnAvailabilityChanged;
    public event Action<string>? OnError;

    /// <summary>
    /// Counts a configured relay as available without ever probing it; only the local side depends
    /// on the health check.
    /// </summary>
    public bool IsAvailable => _localAvailable || (_config.UseRelay && !string.IsNullOrEmpty(_config.RelayEndpoint));
    public string? LocalEndpoint => _config.LocalEndpoint;
    public string? RelayEndpoint => _config.RelayEndpoint;
    public bool UseRelay => _config.UseRelay;

    /// <summary>
    /// Invalid endpoints become null instead of throwing. Local availability is reset to false
    /// until the next probe succeeds, and subscribers hear false only if it had been true. The
    /// timer is not restarted here, so StartHealthCheck must be called again to probe a new local
    /// endpoint.
    /// </summary>
    public void Configure(OllamaSettings? settings)
    {
        var old = _localAvailable;
        _localAvailable = false;
        
        var local = ValidateEndpoint(settings?.LocalEndpoint, localOnly: true);
        var remote = ValidateEndpoint(settings?.RelayEndpoint, localOnly: false);
        
        // Replacing the whole record in one assignment lets readers that copy _config see
        // endpoints and the relay flag from the same Configure call.
        _config = new OllamaConfig(local, remote, settings?.UseRelay ?? false);
        
        if (old)
        {
            OnAvailabilityChanged?.Invoke(false);
        }
    }

    private static string? ValidateEndpoint(string? endpoint, bool localOnly = false)
    {
        if (string.IsNullOrWhiteSpace(endpoint)) return null;
        
        // Callers append paths such as "/api/tags", so a trailing slash would produce a double
        // slash.
        endpoint = endpoint.TrimEnd('/');
        
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) ||
            (uri.Scheme != "http" && uri.Scheme != "https"))
        {
            return null;
        }

        if (localOnly)
        {
            if (uri.Host is not ("localhost" or "127.0.0.1" or "::1"))
            {
                return null;
            }
        }
        else
        {
            // This checks only the host text; hostnames that resolve to private addresses are
            // caught later by the relay client's ConnectCallback.
            if (QuaraLia.Core.Mesh.PrivateNetworkGuard.IsPrivateHost(uri.Host))
            {
                return null;
            }
        }

        return endpoint;
    }

    private static bool IsPrivateAddress(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();

        Span<byte> bytes = stackalloc byte[16];
        // An address that cannot be written out is treated as private, so the connection is
        // refused.
        if (!ip.TryWriteBytes(bytes, out var n)) return true;
        if (n == 4)
        {
            if (bytes[0] == 0 || bytes[0] == 10) return true;
            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;
            if (bytes[0] == 192 && bytes[1] == 168) return true;
            if (bytes[0] == 169 && bytes[1] == 254) return true;
            if (bytes[0] == 127) return true;
            return false;
        }

        return ip.Equals(IPAddress.IPv6Loopback)
            || ip.IsIPv6LinkLocal
            || ip.IsIPv6SiteLocal
            || bytes[0] == 0xFC || bytes[0] == 0xFD;
    }

    /// <summary>
    /// With no local endpoint, any running timer is stopped. Otherwise the first probe runs
    /// immediately and then every 30 seconds.
    /// </summary>
    public void StartHealthCheck()
    {
        if (string.IsNullOrEmpty(_config.LocalEndpoint))
        {
            StopHealthCheck();
            return;
        }
        
        var newTimer = new Timer(HealthCheckCallback, null, TimeSpan.Zero, TimeSpan.FromSeconds(30));
        // Swapping the new timer in and disposing the previous one means repeated calls leave
        // exactly one timer running.
        Interlocked.Exchange(ref _healthTimer, newTimer)?.Dispose();
    }

    public void StopHealthCheck()
    {
        Interlocked.Exchange(ref _healthTimer, null)?.Dispose();
    }

    /// <summary>
    /// The volatile fields are written by Configure and the timer callback and read by request
    /// threads. _disposed is an int so that Interlocked can set it once.
    /// </summary>
    private volatile OllamaConfig _config = new(null, null, false);
    private volatile bool _localAvailable;
    private Timer? _healthTimer;
    private int _disposed;

    private sealed record OllamaConfig(string? LocalEndpoint, string? RelayEndpoint, bool UseRelay);

    /// <summary>
    /// Static and shared by every instance. The infinite timeout lets long streams run, and shorter
    /// limits come from per-call cancellation tokens.
    /// </summary>
    private static readonly HttpClient LocalHttp = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        UseCookies = false,
    })
    {
        Timeout = Timeout.InfiniteTimeSpan
    };

    private static readonly HttpClient RelayHttp = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        ConnectTimeout = TimeSpan.FromSeconds(15),
        UseCookies = false,
        ConnectCallback = async (context, ct) =>
        {
            var addrs = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, ct);
            // A single private address among the results blocks the whole host.
            if (addrs.Any(IsPrivateAddress))
                throw new HttpRequestException("Relay endpoint resolved to private IP — blocked (SSRF guard)");

            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(addrs, context.DnsEndPoint.Port, ct);
                // The stream takes ownership of the socket. On a failed connect the catch disposes
                // the socket before rethrowing.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch { socket.Dispose(); throw; }
        },
    })
    {
        Timeout = Timeout.InfiniteTimeSpan
    };

    private static readonly JsonSerializerOptions JsonOptions = new();

    /// <summary>
    /// Because this is async void, every failure is caught inside, and probes are capped at 5
    /// seconds. Disposal is checked again after the await so the event is not raised once Dispose
    /// has run. Subscriber exceptions are logged rather than allowed to escape onto the timer
    /// thread.
    /// </summary>
    private async void HealthCheckCallback(object? state)
    {
        if (Volatile.Read(ref _disposed) != 0) return;

        var cfg = _config;
        if (string.IsNullOrEmpty(cfg.LocalEndpoint)) return;

        var wasAvailable = _localAvailable;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var response = await LocalHttp.GetAsync($"{cfg.LocalEndpoint}/api/tags", cts.Token);
            _localAvailable = response.IsSuccessStatusCode;
        }
        catch
        {
            _localAvailable = false;
        }

        if (Volatile.Read(ref _disposed) != 0) return;

        if (wasAvailable != _localAvailable)
        {
            CoreDiagnostics.Log("OLLAMA_HEALTH", $"Availability changed: {_localAvailable}");
            try
            {
                OnAvailabilityChanged?.Invoke(_localAvailable);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("OLLAMA_HEALTH", $"Subscriber error: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Throws when neither side is usable. In the async iterators this surfaces only on the first
    /// MoveNextAsync, because nothing runs before enumeration starts.
    /// </summary>
    private (string endpoint, HttpClient client) GetEffectiveEndpointAndClient()
    {
        var cfg = _config;
        if (_localAvailable && !string.IsNullOrEmpty(cfg.LocalEndpoint))
            return (cfg.LocalEndpoint, LocalHttp);

        if (cfg.UseRelay && !string.IsNullOrEmpty(cfg.RelayEndpoint))
            return (cfg.RelayEndpoint, RelayHttp);

        throw new InvalidOperationException("Ollama is not available (local offline, relay disabled or not configured)");
    }

    /// <summary>
    /// Reading headers first lets the body be consumed line by line as the server produces it.
    /// Unparseable lines are skipped. Enumeration ends at a Done chunk, at the end of the body, or
    /// on cancellation.
    /// </summary>
    public async IAsyncEnumerable<string> GenerateStreamAsync(
        string model,
        string prompt,
        string? system = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var (endpoint, client) = GetEffectiveEndpointAndClient();
        
        var request = new OllamaGenerateRequest
        {
            Model = model,
            Prompt = prompt,
            System = system,
            Stream = true
        };

        var json = JsonSerializer.Serialize(request, JsonOptions);
        
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{endpoint}/api/generate")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };

        using var response = await client.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);

        while (!ct.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(ct);
            if (line == null) break;
            // Cancellation is checked before each read and also interrupts a pending
            // ReadLineAsync through ct.
            if (string.IsNullOrEmpty(line)) continue;

            OllamaStreamChunk? chunk;
            try
            {
                chunk = JsonSerializer.Deserialize<OllamaStreamChunk>(line);
            }
            catch { continue; }

            var text = chunk?.Response;
            if (!string.IsNullOrEmpty(text))
            {
                // A chunk that carries both text and Done yields its text before the loop stops.
                yield return text;
            }

            if (chunk?.Done == true)
            {
                yield break;
            }
        }
    }

    /// <summary>
    /// Exceptions from endpoint selection, HTTP status or cancellation propagate to the caller
    /// unchanged.
    /// </summary>
    public async Task<string> GenerateAsync(string model, string prompt, string? system = null, CancellationToken ct = default)
    {
        var sb = new StringBuilder();
        await foreach (var chunk in GenerateStreamAsync(model, prompt, system, ct))
        {
            sb.Append(chunk);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The system prompt, when given, becomes the first message of a new list, so the caller's list
    /// is not modified.
    /// </summary>
    public async IAsyncEnumerable<string> ChatStreamAsync(
        string model,
        List<OllamaMessage> messages,
        string? system = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var (endpoint, client) = GetEffectiveEndpointAndClient();
        
        var allMessages = new List<OllamaMessage>();
        if (!string.IsNullOrEmpty(system))
        {
            allMessages.Add(new OllamaMessage { Role = "system", Content = system });
        }
        allMessages.AddRange(messages);
        
        var request = new OllamaChatRequest
        {
            Model = model,
            Messages = allMessages,
            Stream = true
        };

        var json = JsonSerializer.Serialize(request, JsonOptions);
        
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{endpoint}/api/chat")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };

        using var response = await client.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);

        while (!ct.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(ct);
            if (line == null) break;
            if (string.IsNullOrEmpty(line)) continue;

            OllamaStreamChunk? chunk;
            try
            {
                chunk = JsonSerializer.Deserialize<OllamaStreamChunk>(line);
            }
            catch { continue; }

            // Chat chunks carry their text under Message.Content, whereas generate chunks use
            // Response.
            var text = chunk?.Message?.Content;
            if (!string.IsNullOrEmpty(text))
            {
                yield return text;
            }

            if (chunk?.Done == true)
            {
                yield break;
            }
        }
    }

    /// <summary>
    /// Concatenates the streamed chat fragments in order. Failures propagate as in GenerateAsync.
    /// </summary>
    public async Task<string> ChatAsync(string model, List<OllamaMessage> messages, string? system = null, CancellationToken ct = default)
    {
        var sb = new StringBuilder();
        await foreach (var chunk in ChatStreamAsync(model, messages, system, ct))
        {
            sb.Append(chunk);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Combines a 10-second cap with the caller's token. Any failure, including having no usable
    /// endpoint, is reported through OnError and returns an empty list rather than throwing.
    /// </summary>
    public async Task<List<string>> ListModelsAsync(CancellationToken ct = default)
    {
        try
        {
            var (endpoint, client) = GetEffectiveEndpointAndClient();
            
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(10));
            
            var response = await client.GetAsync($"{endpoint}/api/tags", cts.Token);
            response.EnsureSuccessStatusCode();
            
            var json = await response.Content.ReadAsStringAsync(cts.Token);
            var result = JsonSerializer.Deserialize<OllamaTagsResponse>(json);
            
            return result?.Models.Select(m => m.Name).ToList() ?? new List<string>();
        }
        catch (Exception ex)
        {
            OnError?.Invoke($"Failed to list models: {ex.Message}");
            return new List<string>();
        }
    }

    public async Task<bool> TestConnectionAsync(string? endpoint = null, bool isLocal = true, CancellationToken ct = default)
    {
        // A supplied endpoint is validated under the rules chosen by isLocal, and one that fails
        // validation returns false without any request being made.
        var url = endpoint != null ? ValidateEndpoint(endpoint, localOnly: isLocal) : _config.LocalEndpoint;
        if (string.IsNullOrEmpty(url))
            return false;
        var client = isLocal ? LocalHttp : RelayHttp;
        
        // A 5-second probe whose result does not touch _localAvailable, so it never changes which
        // endpoint requests use.
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(5));
            var response = await client.GetAsync($"{url}/api/tags", cts.Token);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The exchange makes repeat calls no-ops. The static HTTP clients are shared and are left
    /// open.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        StopHealthCheck();
    }
}
