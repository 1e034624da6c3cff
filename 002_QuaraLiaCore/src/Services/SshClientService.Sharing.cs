using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public partial class SshClientService
{
    /// <summary>
    /// Share an SSH connection with a platform user, server-side first.
    /// <para>
    /// Server CRUD is single-endpoint: create a specific share. The local list is never pushed.
    /// After success, the local connection is persisted with the recipient's user ID added to
    /// SharedWithUserIds (taken from the server's response when available).
    /// </para>
    /// <para>
    /// Why no preceding GET: POST /connections/{id}/shares already returns the
    /// SshConnectionDto with the updated SharedWith list, so that response is used
    /// as the source of truth. If the recipient user ID cannot be read from it, fall back to GET
    /// /connections/{id}/shares to resolve the recipient user ID.
    /// </para>
    /// </summary>
    public async Task ShareConnectionAsync(string targetUserEmail, string connectionId, CancellationToken ct = default)
    {
        // Checked before any request, so nothing is sent without a signed-in cloud session.
        if (_cloudAuth is not { IsAuthenticated: true })
            throw new InvalidOperationException("Cloud authentication required to share connections");

        // Local and server IDs can differ; the share URLs use the server ID, while the local list
        // is searched by connectionId.
        var serverConnectionId = ResolveServerConnectionId(connectionId);

        var shareBody = JsonSerializer.Serialize(new { targetUserEmail }, JsonDefaults.Options);
        var createReq = _cloudAuth.CreateAuthenticatedRequest(HttpMethod.Post, $"{SshApiBase}/connections/{serverConnectionId}/shares");
        createReq.Content = new StringContent(shareBody, System.Text.Encoding.UTF8, "application/json");
        var createResp = await ShareHttp.SendAsync(createReq, ct);
        await EnsureShareApiSuccessAsync(createResp, ct);

        // POST returns the updated SshConnectionDto — use its SharedWith list
        // directly as the source of truth instead of a race-prone GET.
        var createJson = await createResp.Content.ReadAsStringAsync(ct);
        string? targetUserId = null;
        try
        {
            var createdDto = JsonSerializer.Deserialize<SshConnectionDto>(createJson, JsonDefaults.Options);
            // Recipient is matched by exact, case-sensitive e-mail equality; a server that changes
            // the case of the address falls through to the GET.
            targetUserId = createdDto?.SharedWith?.FirstOrDefault(e => e.UserEmail == targetUserEmail)?.UserId;
        }
        catch (JsonException)
        {
            // Parse best-effort; fall through to GET.
        }

        if (string.IsNullOrEmpty(targetUserId))
        {
            // POST didn't give us the user ID (server returned a DTO we couldn't parse,
            // or the recipient was missing from its SharedWith list). Fall back to GET.
            var getReq = _cloudAuth.CreateAuthenticatedRequest(HttpMethod.Get, $"{SshApiBase}/connections/{serverConnectionId}/shares");
            var getResp = await ShareHttp.SendAsync(getReq, ct);
            await EnsureShareApiSuccessAsync(getResp, ct);
            var getJson = await getResp.Content.ReadAsStringAsync(ct);
            var shares = JsonSerializer.Deserialize<List<SshConnectionShareEntry>>(getJson, JsonDefaults.Options) ?? new List<SshConnectionShareEntry>();
            targetUserId = shares.FirstOrDefault(s => s.UserEmail == targetUserEmail)?.UserId;
        }

        if (string.IsNullOrEmpty(targetUserId))
        {
            // Server accepted the POST but neither response body nor the follow-up
            // GET could give us a recipient user ID. Surface a warning trace and
            // skip the local mutation instead of throwing.
            System.Diagnostics.Trace.TraceWarning(
                $"[SshClient] ShareConnectionAsync: share for '{targetUserEmail}' succeeded server-side but no recipient user ID could be resolved (POST body + GET /shares both empty); skipping local tracking.");
        }
        else
        {
            string json;
            lock (_lock)
            {
                // The connection can be removed while the HTTP calls are awaited, so it is looked
                // up again here, under the lock, using the local ID rather than the server one.
                var conn = _connections.FirstOrDefault(c => c.Id == connectionId)
                    ?? throw new InvalidOperationException(
                        $"Connection '{connectionId}' was deleted after share was created server-side. The share exists on the server but could not be saved locally.");
                conn.SharedWithUserIds ??= new List<string>();
                // Already tracked locally (for example a repeated share to the same user): return
                // without re-serializing or writing the file, so a duplicate ID is never added.
                if (conn.SharedWithUserIds.Contains(targetUserId))
                    return;
                conn.SharedWithUserIds.Add(targetUserId);
                // Serialize while still holding the lock so the snapshot matches the list just
                // changed; only the resulting string leaves the lock.
                SerializeConnections(out json);
            }
            // Disk write happens outside the lock so file I/O does not block other callers of
            // _lock.
            FlushJson(ConnectionsPath, json);
        }
    }
}
