using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Headless;

internal static partial class Program
{
    /// <summary>
    /// Returns a process exit code: 0 when the token is stored, 1 for a missing token, a missing
    /// relay URL or a failed enrollment. Unlike redeem, there is no fallback relay and host.json is
    /// never written.
    /// </summary>
    private static async Task<int> RunEnrollAsync(
        HostConfig config,
        MachineIdentity identity,
        ILocalSecretProtector meshProtector,
        string meshDataDir)
    {
        // The environment variable wins over stdin; see ReadEnrollJwt.
        var jwt = ReadEnrollJwt();
        if (string.IsNullOrWhiteSpace(jwt))
        {
            HeadlessFileLog.Echo("enroll: no token provided — pipe the profile JWT on stdin or set QUARALIA_ENROLL_TOKEN.");
            return 1;
        }

        var relayUrl = config.Relay.Url;
        if (string.IsNullOrWhiteSpace(relayUrl))
        {
            HeadlessFileLog.Echo("enroll: relay url is not configured — set \"relay\": { \"url\": \"https://…\" } in host.json.");
            return 1;
        }

        var pairingStore = new MachineTokenStore(meshDataDir, meshProtector);
        var result = await MeshEnrollClient.EnrollAsync(
            relayUrl, jwt, identity, pairingStore, meshDataDir);
        if (result.Success)
        {
            HeadlessFileLog.Echo(
                $"enroll: machine {result.MachineId} enrolled under profile {result.ProfileId}; token stored.");
            return 0;
        }

        HeadlessFileLog.Echo(
            $"enroll: failed — {result.Error}");
        return 1;
    }

    /// <summary>
    /// Returns 0 once the code is redeemed and the token is stored, even when host.json cannot be
    /// updated; returns 1 only when the redeem itself fails.
    /// </summary>
    private static async Task<int> RunRedeemAsync(
        HostConfig config,
        MachineIdentity identity,
        ILocalSecretProtector meshProtector,
        string meshDataDir,
        string code,
        bool configFromDisk)
    {
        // host.json may predate relay enrollment, so fall back to the public relay rather than failing
        // on a missing or non-HTTP(S) Url.
        var relayUrl = Uri.TryCreate(config.Relay.Url, UriKind.Absolute, out var configuredRelayUri)
                       && (configuredRelayUri.Scheme == Uri.UriSchemeHttp || configuredRelayUri.Scheme == Uri.UriSchemeHttps)
            ? config.Relay.Url
            : "https://relay.example";

        var pairingStore = new MachineTokenStore(meshDataDir, meshProtector);
        var result = await MeshRedeemClient.RedeemAsync(
            relayUrl, code, identity, pairingStore, meshDataDir);
        if (result.Success)
        {
            // Enroll onto the relay that issued the code, then arm it, so the daemon connects on its
            // next launch.
            config.Relay.Url = relayUrl;
            config.Relay.Enabled = true;
            if (configFromDisk)
            {
                config.Save(meshDataDir);
                HeadlessFileLog.Echo(
                    $"enroll: machine {result.MachineId} enrolled under profile {result.ProfileId}; token stored, relay enabled.");
            }
            else
            {
                // host.json could not be read, so `config` holds defaults — saving it would overwrite
                // every other setting in host.json. The token is already stored.
                HeadlessFileLog.Echo(
                    $"enroll: machine {result.MachineId} enrolled under profile {result.ProfileId}; token stored.");
                HeadlessFileLog.Echo(
                    "enroll: host.json is unreadable — relay settings NOT written. Fix host.json, then set \"relay\": { \"url\": \"" + relayUrl + "\", \"enabled\": true }.");
            }

            return 0;
        }

        HeadlessFileLog.Echo(
            $"enroll: failed — {result.Error}");
        return 1;
    }

    /// <summary>
    /// Only the second argument is read; args[0] is never treated as a code. An argument that is
    /// missing, null or whitespace falls through to QUARALIA_ENROLL_CODE, and both sources are
    /// trimmed.
    /// </summary>
    internal static string? ResolveEnrollCode(string[] args)
    {
        var fromArgs = args.Length > 1 ? args[1]?.Trim() : null;
        if (!string.IsNullOrWhiteSpace(fromArgs))
        {
            return fromArgs;
        }

        var fromEnvironment = Environment.GetEnvironmentVariable("QUARALIA_ENROLL_CODE")?.Trim();
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
        {
            return fromEnvironment;
        }

        return null;
    }

    /// <summary>
    /// Stdin is read only when redirected, because ReadToEnd on an interactive console blocks until
    /// end of input. Whitespace-only input counts as no token.
    /// </summary>
    private static string? ReadEnrollJwt()
    {
        var fromEnvironment = Environment.GetEnvironmentVariable("QUARALIA_ENROLL_TOKEN")?.Trim();
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
        {
            return fromEnvironment;
        }

        if (Console.IsInputRedirected)
        {
            var piped = Console.In.ReadToEnd()?.Trim();
            if (!string.IsNullOrWhiteSpace(piped))
            {
                return piped;
            }
        }

        return null;
    }

    /// <summary>
    /// Any failure, including cancellation, is logged and swallowed so startup continues without
    /// the synced history.
    /// </summary>
    internal static async Task RunStartupChatSyncAsync(ChatSyncEngine engine, CancellationToken ct)
    {
        try
        {
            await engine.SyncChatHistoryAsync(ct);
        }
        catch (Exception ex)
        {
            HeadlessFileLog.Echo($"chatsync: startup sync failed — {ex.Message}");
        }
    }

    /// <summary>
    /// The token is captured once. Each call builds a new request because an HttpRequestMessage
    /// cannot be sent twice.
    /// </summary>
    internal static Func<HttpMethod, string, HttpRequestMessage> MachineTokenAuthBuilder(string token) =>
        (method, url) =>
        {
            var req = new HttpRequestMessage(method, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return req;
        };

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void TryAttachParentConsole()
    {
        // With WinExe output, Windows may start the process without an inherited console.
        // If the parent is PowerShell/cmd, AttachConsole makes stdout/stderr usable again
        // without allocating a second console window when no parent console exists.
        try
        {
            // AttachConsole returns false when there is no parent console or one is already
            // attached; the standard streams are then left as they are.
            if (!AttachConsole(ATTACH_PARENT_PROCESS))
            {
                return;
            }

            // The standard streams are reopened after attaching. AutoFlush makes each write show
            // up without an explicit Flush.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
        }
        catch
        {
            // Best-effort only; the app can still write to its log directory.
        }
    }
}
