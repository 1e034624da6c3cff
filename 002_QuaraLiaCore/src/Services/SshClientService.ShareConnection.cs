/*
 * Shares a saved SSH connection with another user through the cloud API, then records the
 * recipient's user ID on the local connection and saves the connection list. The recipient ID
 * comes from the POST response if it parses and matches; otherwise a follow-up GET of the share
 * list is searched, and if neither yields one, local tracking is skipped. Local changes are made
 * under _lock, while the file write runs after the lock is released, using JSON serialized inside
 * it.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Renci.SshNet;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public partial class SshClientService : IDisposable
{
    public async Task ShareConnectionAsync(string targetUserEmail, string connectionId, CancellationToken ct)
    {
        // Reading _cloudAuth once keeps the null check and the later requests on the same
        // instance, even if the field is reassigned meanwhile.
        var cloud = _cloudAuth;
        if (cloud == null || !cloud.IsAuthenticated)
        {
            throw new InvalidOperationException("Cloud authentication required to share connections");
        }
        // Share URLs use the server-side ID, while the local lookup further down still matches on
        // the caller's connectionId.
        var serverId = ResolveServerConnectionId(connectionId);

        var shareRequest = JsonSerializer.Serialize(new { userEmail = targetUserEmail }, JsonDefaults.Options);

        var request = cloud.CreateAuthenticatedRequest(
            HttpMethod.Post,
            $"{SshApiBase}/connections/{serverId}/shares");
        request.Content = new StringContent(shareRequest, Encoding.UTF8, "application/json");

        var response = await ShareHttp.SendAsync(request, ct);
        await EnsureShareApiSuccessAsync(response, ct);
        var shareSnippet = await response.Content.ReadAsStringAsync(ct);
        string? recipientUserId = null;
        // An unparseable body is not treated as a failure, since the share already succeeded, so
        // the empty catch falls through to the list lookup.
        try
        {
            var shareDto = JsonSerializer.Deserialize<SshConnectionDto>(shareSnippet, JsonDefaults.Options);
            recipientUserId = shareDto?.SharedWith?.FirstOrDefault(s =>
                string.Equals(s.Email, targetUserEmail, StringComparison.OrdinalIgnoreCase))?.UserId;
        }
        catch (JsonException) { }

        if (string.IsNullOrEmpty(recipientUserId))
        {
            var listShareRequest = cloud.CreateAuthenticatedRequest(
                HttpMethod.Get,
                $"{SshApiBase}/connections/{serverId}/shares");
            var listShareResponse = await ShareHttp.SendAsync(listShareRequest, ct);
            await EnsureShareApiSuccessAsync(listShareResponse, ct);
            var listPayload = await listShareResponse.Content.ReadAsStringAsync(ct);
            var entries = JsonSerializer.Deserialize<List<SshConnectionShareEntry>>(listPayload, JsonDefaults.Options)
                ?? new List<SshConnectionShareEntry>();
            recipientUserId = entries
                .FirstOrDefault(s => string.Equals(s.Email, targetUserEmail, StringComparison.OrdinalIgnoreCase))?.UserId;
        }

        // Returning here leaves the server-side share in place with no local record.
        if (string.IsNullOrEmpty(recipientUserId))
        {
            Trace.TraceWarning(
                $"[SshClient] ShareConnectionAsync: share for '{targetUserEmail}' succeeded server-side but no recipient user ID could be resolved (POST body + GET /shares both empty); skipping local tracking.");
            return;
        }

        string json;
        lock (_lock)
        {
            var connection = _connections.FirstOrDefault(c => c.Id == connectionId)
                ?? throw new InvalidOperationException(
                    $"Connection '{connectionId}' was deleted after share was created server-side. The share exists on the server but could not be saved locally.");

            connection.SharedWithUserIds ??= new List<string>();
            // A recipient who is already listed returns early, so nothing is serialized or
            // written.
            if (connection.SharedWithUserIds.Contains(recipientUserId))
            {
                return;
            }
            connection.SharedWithUserIds.Add(recipientUserId);
            SerializeConnections(out json);
        }
        // The file is written outside the lock so other threads are not blocked during disk I/O.
        FlushJson(ConnectionsPath, json);
    }
}
