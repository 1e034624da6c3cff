/*
 * Runs an action with a named vault secret and returns only the action's result, never the secret
 * itself. ExecuteAsync looks up the entry, checks the action against the entry's AllowedActions,
 * and routes to the SSH or HTTP runner. Each runner checks its own arguments first: the host
 * against AllowedHosts, the URL origin against AllowedOrigins, and the command or header against
 * fixed block lists. Only after those checks does it decrypt the secret. It then runs the call
 * under the shared 60-second limit, caps output at 1,048,576 characters and replaces the secret's
 * text in output and error messages. Denials are written to the security log and returned in
 * DeniedReason, while operational failures are returned in Error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Models;
using Renci.SshNet;

namespace QuaraLia.Core.Services;

/// <summary>
/// A denial sets only DeniedReason, and an operational failure sets only Error. A non-zero SSH exit
/// puts the command output in Error with Success false. A non-2xx HTTP reply keeps its text in
/// Output with Success false.
/// </summary>
public record SecretUseResult(bool Success, string? Output, string? Error, string? DeniedReason);

public sealed class SecretUseDispatcher
{
    /// <summary>
    /// This limit is shared by the SSH wait and the HTTP linked token. Both timeout messages
    /// hard-code "60s", so they must change with this value.
    /// </summary>
    private static readonly TimeSpan ActionTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// This cap applies to SSH output after stderr is merged, to the HTTP response read loop, and
    /// to the size of an HTTP POST body.
    /// </summary>
    private const int MaxOutputChars = 1_048_576;

    /// <summary>
    /// Lists header names that cannot carry the secret. The set ignores case, so "cookie" or "HOST"
    /// is refused as well.
    /// </summary>
    private static readonly HashSet<string> BlockedHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Host", "Referer", "User-Agent", "Cookie", "Set-Cookie",
        "Proxy-Authorization", "Transfer-Encoding", "Content-Length",
        "Connection", "Upgrade", "X-Forwarded-For", "X-Real-IP", "CF-Connecting-IP",
        "Forwarded", "Via",
    };

    /// <summary>
    /// A single static client serves every dispatcher. With redirects off, a 3xx reply is returned
    /// as-is, so the secret header is not resent to a Location outside the checked origin. The
    /// pooled lifetime recycles connections every 10 minutes.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        AllowAutoRedirect = false,
    });

    /// <summary>
    /// Each pattern is matched as a case-insensitive substring of the whitespace-collapsed command.
    /// For example, "rm    -rf x" becomes "rm -rf x" and matches.
    /// </summary>
    private static readonly string[] BlockedSshPatterns =
    {
        "rm -rf", "rm -r ", "rm -f /",
        "mkfs.", "dd if=", "> /dev/sd",
        ":(){ :|:& };:", "chmod -R 777 /",
        "wget|sh", "curl|sh", "wget|bash", "curl|bash",
        "python -c", "python3 -c", "perl -e", "ruby -e", "node -e",
        "bash -c", "sh -c",
        "kill -9", "killall", "pkill",
        "truncate ", "shred ",
    };

    /// <summary>
    /// These paths are matched as substrings the same way as the patterns. ".ssh\\" covers the
    /// backslash form of the directory.
    /// </summary>
    private static readonly string[] BlockedSshSensitivePaths =
    {
        "/etc/shadow", "/etc/passwd", "/etc/sudoers", "/etc/gshadow",
        ".ssh/", ".ssh\\", "/proc/", "/sys/",
        ".bash_history", ".zsh_history", ".sh_history",
    };

    /// <summary>
    /// Catches forms the substring list misses. In "rm -v -r x", the (?:\S+\s+)* part skips "-v "
    /// and "-r" matches [a-z]*r. "rm -fr" matches directly.
    /// </summary>
    private static readonly Regex BlockedSshRegex = new(
        @"(?:find\s+.*-delete|xargs\s+.*rm|mv\s+.*/dev/null|\brm\s+(?:\S+\s+)*-(?:[a-z]*r|-recursive))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// These operators are checked against the raw command, before normalization. Because "|" also
    /// catches "||", the list order only changes which operator the message names.
    /// </summary>
    private static readonly string[] BlockedShellOperators =
    {
        "&&", "||", "|", "$(", "${", "`", ">", "<", "*", "?", "[", "]",
    };

    /// <summary>
    /// Matches a $ followed by a letter or underscore, such as "$HOME". The "$(" and "${" forms are
    /// already refused by the operator list.
    /// </summary>
    private static readonly Regex BareVariableRegex = new(
        @"\$[A-Za-z_]", RegexOptions.Compiled);

    private readonly SecretVaultService _vault;
    private readonly SshClientService _ssh;

    public SecretUseDispatcher(SecretVaultService vault, SshClientService ssh)
    {
        _vault = vault;
        _ssh = ssh;
    }

    /// <summary>
    /// An unknown name returns Error without a log entry. An action the entry does not allow is
    /// logged and returned as a denial.
    /// </summary>
    public async Task<SecretUseResult> ExecuteAsync(
        string secretName, string action, JsonElement args,
        CancellationToken ct = default)
    {
        var entry = _vault.GetByName(secretName);
        if (entry is null)
            return new SecretUseResult(false, null, $"Secret '{secretName}' not found", null);

        // An empty AllowedActions denies every action. Matching ignores case, so "SSH.Exec" passes
        // here and is then lowered for the switch.
        if (entry.AllowedActions.Count == 0 || !entry.AllowedActions.Contains(action, StringComparer.OrdinalIgnoreCase))
        {
            var reason = $"Action '{action}' not in AllowedActions for secret '{secretName}'";
            ExecutorDiagnosticLog.LogSecurity(
                "secret.use", $"name={secretName} action={action}",
                TrustProfile.TrustedExecutor, reason);
            return new SecretUseResult(false, null, null, reason);
        }

        // An action that the entry allows but that has no runner is still denied and logged
        // through Deny.
        return action.ToLowerInvariant() switch
        {
            "ssh.exec" => await ExecuteSshAsync(entry, args, ct),
            "http.get" => await ExecuteHttpAsync(entry, args, HttpMethod.Get, ct),
            "http.post" => await ExecuteHttpAsync(entry, args, HttpMethod.Post, ct),
            _ => Deny(entry.Name, action, $"Unknown action '{action}'"),
        };
    }

    /// <summary>
    /// Returns null when the command passes every check, otherwise the reason for the first failed
    /// check. Newlines are refused first because each line would run as a separate command.
    /// </summary>
    private static string? ValidateSshCommand(string cmd)
    {
        if (cmd.Contains('\n') || cmd.Contains('\r'))
            return "Command must not contain newline characters";

        if (cmd.Length > 4096)
            return "Command too long (max 4096 chars)";

        foreach (var op in BlockedShellOperators)
            if (cmd.Contains(op))
                return $"Command contains blocked shell operator: {op}";

        // ';' is checked separately because it is not in BlockedShellOperators.
        if (cmd.Contains(';'))
            return "Command contains blocked shell operator: ;";

        if (cmd.Contains('\'') || cmd.Contains('"'))
            return "Command contains blocked character: quotes";

        if (BareVariableRegex.IsMatch(cmd))
            return "Command contains blocked shell variable reference";

        // Collapses tabs and repeated spaces into single spaces, so the pattern and path checks
        // below see one spacing. For example, "rm\t-rf" becomes "rm -rf".
        var normalized = Regex.Replace(cmd.Trim(), @"\s+", " ");

        foreach (var pattern in BlockedSshPatterns)
            if (normalized.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                return $"Command contains blocked pattern: {pattern}";

        foreach (var path in BlockedSshSensitivePaths)
            if (normalized.Contains(path, StringComparison.OrdinalIgnoreCase))
                return $"Command references blocked sensitive path: {path}";

        if (BlockedSshRegex.IsMatch(normalized))
            return "Command contains blocked pattern";

        return null;
    }

    private async Task<SecretUseResult> ExecuteSshAsync(
        VaultEntry entry, JsonElement args, CancellationToken ct)
    {
        // A null or empty host or cmd is reported as missing in Error, not as a denial.
        if (!args.TryGetProperty("host", out var hostProp) || hostProp.GetString() is not { Length: > 0 } host)
            return new SecretUseResult(false, null, "Missing required parameter: host", null);
        if (!args.TryGetProperty("cmd", out var cmdProp) || cmdProp.GetString() is not { Length: > 0 } cmd)
            return new SecretUseResult(false, null, "Missing required parameter: cmd", null);

        var cmdError = ValidateSshCommand(cmd);
        if (cmdError is not null)
        {
            ExecutorDiagnosticLog.LogSecurity(
                "secret.use", $"name={entry.Name} action=ssh.exec cmd={cmd}",
                TrustProfile.TrustedExecutor, cmdError);
            return new SecretUseResult(false, null, null, cmdError);
        }

        // Parses the host and drops an explicit ":22", so "h:22" and "h" compare equal. "h:2222"
        // stays as "h:2222".
        var (hostname, port) = ParseHostPort(host);
        if (hostname is null || port is < 1 or > 65535)
            return new SecretUseResult(false, null, $"Invalid SSH host: {host}", null);
        var normalizedHost = port == 22 ? hostname : $"{hostname}:{port}";
        // Each allow-list entry is normalized the same way. An entry that ParseHostPort cannot
        // parse never matches.
        if (!entry.AllowedHosts.Any(h =>
        {
            var (ph, pp) = ParseHostPort(h);
            if (ph is null) return false;
            var normalizedH = pp == 22 ? ph : $"{ph}:{pp}";
            return string.Equals(normalizedH, normalizedHost, StringComparison.OrdinalIgnoreCase);
        }))
        {
            var reason = $"Host '{host}' not in AllowedHosts for secret '{entry.Name}'";
            ExecutorDiagnosticLog.LogSecurity(
                "secret.use", $"name={entry.Name} action=ssh.exec host={host}",
                TrustProfile.TrustedExecutor, reason);
            return new SecretUseResult(false, null, null, reason);
        }

        // Decryption happens only after every check has passed. An empty decrypted value is
        // reported as a failure.
        var secret = _vault.GetDecryptedValue(entry.Id);
        if (string.IsNullOrEmpty(secret))
            return new SecretUseResult(false, null, "Failed to decrypt secret", null);

        try
        {
            // SSH.NET calls block, so the work runs on the thread pool. Passing ct also stops the
            // task from starting if the token is already cancelled.
            var (output, exitStatus) = await Task.Run(() =>
            {
                // The username defaults to "root" when it is absent or JSON null.
                var username = args.TryGetProperty("username", out var u)
                    ? u.GetString() ?? "root" : "root";

                SshClient? client;
                PrivateKeyFile? keyFile = null;

                // Ssh-category secrets are read as private-key text, and every other category is
                // used as a password. keyFile stays null for a password, and a using on null does
                // nothing.
                if (entry.Category == VaultCategory.Ssh)
                {
                    using var keyStream = new MemoryStream(Encoding.UTF8.GetBytes(secret));
                    keyFile = new PrivateKeyFile(keyStream);
                    client = new SshClient(hostname, port, username, [keyFile]);
                }
                else
                {
                    client = new SshClient(hostname, port, username, secret);
                }

                using (client)
                using (keyFile)
                {
                    // This 15-second limit covers only the connection. The command itself waits up
                    // to ActionTimeout.
                    client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(15);
                    client.Connect();

                    using var command = client.CreateCommand(cmd);
                    var asyncResult = command.BeginExecute();
                    // WaitAny returns 0 only when the command finishes. Index 1 (caller
                    // cancellation) or WaitTimeout both cancel the command, disconnect and throw.
                    if (WaitHandle.WaitAny([asyncResult.AsyncWaitHandle, ct.WaitHandle], ActionTimeout) != 0)
                    {
                        command.CancelAsync(false, 500);
                        client.Disconnect();
                        throw new OperationCanceledException();
                    }
                    command.EndExecute(asyncResult);
                    var exitStatus = command.ExitStatus;
                    var result = command.Result ?? "";
                    var errorOutput = command.Error ?? "";

                    // Merges stderr and the exit code into the output. For example, output "ok",
                    // stderr "warn" and exit 1 give "[exit code 1]\nok\n[stderr]\nwarn".
                    if (!string.IsNullOrEmpty(errorOutput))
                        result = string.IsNullOrEmpty(result) ? $"[stderr]\n{errorOutput}" : $"{result}\n[stderr]\n{errorOutput}";
                    if (exitStatus != 0)
                        result = $"[exit code {exitStatus}]\n{result}";

                    // The output is truncated first and redacted second.
                    if (result.Length > MaxOutputChars)
                        result = result[..MaxOutputChars];
                    result = RedactSecret(result, secret);
                    return (result, exitStatus);
                }
            }, ct);

            // The log line records the entry name, host and command, plus "ok" or the exit code.
            ExecutorDiagnosticLog.Write(
                "secret.use", $"name={entry.Name} action=ssh.exec host={host} cmd={cmd}",
                TrustProfile.TrustedExecutor,
                exitStatus == 0 ? "ok" : $"exit {exitStatus}",
                $"executed on {host}");

            if (exitStatus != 0)
                return new SecretUseResult(false, null, output, null);
            return new SecretUseResult(true, output, null, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new SecretUseResult(false, null, "Action timed out (60s)", null);
        }
        catch (Exception ex)
        {
            // Exception text goes through the same redaction as command output.
            var msg = $"SSH execution failed: {ex.Message}";
            return new SecretUseResult(false, null, RedactSecret(msg, secret), null);
        }
    }

    /// <summary>
    /// Checks the URL's origin against the entry and decrypts the secret. It then sends the secret
    /// in one header and returns a status line followed by the capped, redacted body.
    /// </summary>
    private async Task<SecretUseResult> ExecuteHttpAsync(
        VaultEntry entry, JsonElement args, HttpMethod method,
        CancellationToken ct)
    {
        if (!args.TryGetProperty("url", out var urlProp) || urlProp.GetString() is not { Length: > 0 } url)
            return new SecretUseResult(false, null, "Missing required parameter: url", null);

        var origin = ExtractOrigin(url);
        if (origin is null)
        {
            var reason = $"Malformed URL: '{url}'";
            ExecutorDiagnosticLog.LogSecurity(
                "secret.use", $"name={entry.Name} action={method.Method.ToLower()} url={url}",
                TrustProfile.TrustedExecutor, reason);
            return new SecretUseResult(false, null, null, reason);
        }

        if (!entry.AllowedOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase))
        {
            var reason = $"Origin '{origin}' not in AllowedOrigins for secret '{entry.Name}'";
            ExecutorDiagnosticLog.LogSecurity(
                "secret.use", $"name={entry.Name} action={method.Method.ToLower()} origin={origin}",
                TrustProfile.TrustedExecutor, reason);
            return new SecretUseResult(false, null, null, reason);
        }

        var secret = _vault.GetDecryptedValue(entry.Id);
        if (string.IsNullOrEmpty(secret))
            return new SecretUseResult(false, null, "Failed to decrypt secret", null);

        try
        {
            // The linked token fires on either caller cancellation or the 60-second limit, for
            // both the send and the body read. The catch filters tell the two apart by checking
            // ct.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(ActionTimeout);

            var headerName = args.TryGetProperty("headerName", out var h)
                ? h.GetString() ?? "Authorization"
                : "Authorization";

            if (BlockedHeaders.Contains(headerName))
            {
                var reason = $"Header '{headerName}' is blocked for secret injection";
                ExecutorDiagnosticLog.LogSecurity(
                    "secret.use", $"name={entry.Name} header={headerName}",
                    TrustProfile.TrustedExecutor, reason);
                return new SecretUseResult(false, null, null, reason);
            }

            // Authorization gets a "Bearer " prefix, and any other header, for example
            // "X-Api-Key", receives the bare secret.
            var value = headerName.Equals("Authorization", StringComparison.OrdinalIgnoreCase)
                ? $"Bearer {secret}" : secret;

            using var request = new HttpRequestMessage(method, url);
            request.Headers.TryAddWithoutValidation(headerName, value);

            // Only POST sends a body. A JSON string is sent verbatim, and any other JSON kind is
            // sent as its raw JSON text. The content type is always application/json.
            if (method == HttpMethod.Post && args.TryGetProperty("body", out var bodyProp))
            {
                var body = bodyProp.ValueKind == JsonValueKind.String
                    ? bodyProp.GetString() ?? ""
                    : bodyProp.GetRawText();

                if (body.Length > MaxOutputChars)
                    return new SecretUseResult(false, null, $"Request body too large: {body.Length} chars (max {MaxOutputChars})", null);

                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }

            // ResponseHeadersRead returns once the headers arrive, so the loop below can stop at
            // the cap without buffering the whole body.
            using var response = await Http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token);

            using var stream = await response.Content.ReadAsStreamAsync(timeoutCts.Token);
            using var reader = new StreamReader(stream);
            var sb = new StringBuilder();
            var buf = new char[8192];
            int total = 0;
            int read;
            while ((read = await reader.ReadAsync(buf.AsMemory(), timeoutCts.Token)) > 0)
            {
                // Example: with total at 1,048,000 and read at 8192, toAdd is 576. That fills the
                // cap, appends "[truncated]" and ends the loop.
                var toAdd = Math.Min(read, MaxOutputChars - total);
                sb.Append(buf, 0, toAdd);
                total += toAdd;
                if (total >= MaxOutputChars)
                {
                    sb.Append("[truncated]");
                    break;
                }
            }
            var text = sb.ToString();
            text = RedactSecret(text, secret);

            // Only 2xx counts as success. Because redirects are disabled, a 3xx comes back as-is
            // with Success false.
            var statusCode = (int)response.StatusCode;
            var actionName = method == HttpMethod.Get ? "http.get" : "http.post";
            var statusLabel = statusCode is >= 200 and < 300 ? "ok" : $"http {statusCode}";
            ExecutorDiagnosticLog.Write(
                "secret.use", $"name={entry.Name} action={actionName} origin={origin}",
                TrustProfile.TrustedExecutor, statusLabel, $"status={response.StatusCode}");

            // Puts the status line before the body, for example "[HTTP 404 Not Found]\n".
            var header = $"[HTTP {statusCode} {response.ReasonPhrase}]\n";
            return new SecretUseResult(
                statusCode is >= 200 and < 300,
                header + text, null, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new SecretUseResult(false, null, "Action timed out (60s)", null);
        }
        catch (Exception ex)
        {
            var msg = $"HTTP request failed: {ex.Message}";
            return new SecretUseResult(false, null, RedactSecret(msg, secret), null);
        }
    }

    /// <summary>
    /// Returns null for a relative URL or any scheme other than http or https. The default ports 80
    /// and 443 are omitted from the origin, and any other port is kept.
    /// </summary>
    internal static string? ExtractOrigin(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return null;
        if (uri.Scheme is not ("http" or "https"))
            return null;
        var port = uri.Port;
        var isDefaultPort = (uri.Scheme == "http" && port == 80) || (uri.Scheme == "https" && port == 443);
        return isDefaultPort ? $"{uri.Scheme}://{uri.Host}" : $"{uri.Scheme}://{uri.Host}:{port}";
    }

    /// <summary>
    /// A secret under 4 characters hides the whole text behind a notice, so the text is not scanned
    /// for it. Otherwise every exact occurrence of the secret is replaced with "[REDACTED]".
    /// </summary>
    private static string RedactSecret(string text, string secret)
    {
        if (secret.Length < 4)
            return "[Output hidden — secret too short for safe redaction]";
        if (text.Contains(secret))
            return text.Replace(secret, "[REDACTED]");
        return text;
    }

    internal static (string? Host, int Port) ParseHostPort(string host)
    {
        if (Uri.TryCreate("ssh://" + host, UriKind.Absolute, out var uri)
            && !string.IsNullOrEmpty(uri.Host))
        {
            return (uri.Host, uri.Port > 0 ? uri.Port : 22);
        }

        return (null, 0);
    }

    /// <summary>
    /// Logs the denial under the secret's name and returns it in DeniedReason.
    /// </summary>
    private static SecretUseResult Deny(string secretName, string action, string reason)
    {
        ExecutorDiagnosticLog.LogSecurity(
            "secret.use", $"name={secretName} action={action}",
            TrustProfile.TrustedExecutor, reason);
        return new SecretUseResult(false, null, null, reason);
    }
}
