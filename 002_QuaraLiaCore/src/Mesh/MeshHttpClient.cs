namespace QuaraLia.Core.Mesh;

/// <summary>
/// The HTTP client the mesh links share for their relay calls (tickets, enroll, rotate, machine
/// list), so they reuse one connection pool, and the bounded send they all use.
/// </summary>
public static class MeshHttpClient
{
    /// <summary>No relay call waits longer than this for its response.</summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    public static HttpClient Shared { get; } = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Sends the request, cancelled by <paramref name="ct"/> or after <see cref="RequestTimeout"/>,
    /// whichever comes first.
    /// </summary>
    public static async Task<HttpResponseMessage> SendAsync(HttpClient http, HttpRequestMessage request, CancellationToken ct)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(RequestTimeout);
        return await http.SendAsync(request, timeout.Token).ConfigureAwait(false);
    }
}
