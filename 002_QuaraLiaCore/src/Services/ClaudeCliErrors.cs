using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;

namespace QuaraLia.Core.Services;

/// <summary>
/// Shared classification for one-shot CLI failures.
/// </summary>
internal static class ClaudeCliErrors
{
    /// <summary>
    /// The message text we classify on: the CLI's stderr for process failures, or the
    /// exception's own message for everything else.
    /// </summary>
    private static string DiagnosticText(Exception ex) =>
        ex is ClaudeCliExitException exEx ? exEx.Stderr : ex.Message;

    /// <summary>True when the exception (or any inner exception) matches the pattern.</summary>
    private static bool MessageMatches(Exception ex, Regex pattern)
    {
        // Walks the inner-exception chain, so a CLI failure wrapped by a caller still classifies.
        // For a ClaudeCliExitException only its stderr is matched, not its message.
        for (Exception? cur = ex; cur != null; cur = cur.InnerException)
        {
            if (pattern.IsMatch(DiagnosticText(cur))) return true;
        }
        return false;
    }

    /// <summary>
    /// A bare 429 never counts; it must sit next to "too many requests" or an
    /// HTTP/status/error/code marker. "HTTP error 429" and "status code: 429" match; "processed 429
    /// files" does not.
    /// </summary>
    private static readonly Regex RateLimit429 = new(
        @"\b429\b\W{0,4}too\s+many\s+requests|too\s+many\s+requests\W{0,4}\b429\b|" +
        @"\bhttps?\b\W{0,3}(?:(?:status|error|code)\W{0,3}){0,2}\b429\b|\bstatus\s+code\b\W{0,3}\b429\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Phrase markers demand an "exceeded/reached/exhausted" verb near the limit/quota noun,
    /// so that plain configuration text mentioning rate limits or usage limits does not
    /// classify as rate-limit exhaustion.
    /// </summary>
    private static readonly Regex RateLimitPhrase = new(
        @"rate[ _-]?limit[ _-]?(?:error|exceeded)|" +
        @"\b(?:rate|usage)[ _-]?limit\b.{0,40}?\b(?:exceed(?:ed|s)?|reach(?:ed)?|hit)\b|" +
        @"\b(?:exceed(?:ed|s)?|reach(?:ed)?|hit|over)\b.{0,40}?\b(?:rate|usage)[ _-]?limit\b|" +
        @"\bquota\b.{0,40}?\b(?:exceed(?:ed|s)?|exhaust(?:ed)?|reach(?:ed)?)\b|" +
        @"\b(?:exceed(?:ed|s)?|exhaust(?:ed)?|reach(?:ed)?|out\s+of|over)\b.{0,40}?\bquota\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal static bool IsRateLimitError(Exception ex) =>
        MessageMatches(ex, RateLimitPhrase) || MessageMatches(ex, RateLimit429);

    /// <summary>
    /// True for failures worth retrying: our own timeouts, transient network phrases, or
    /// network/IO errors. Cancellation, rate-limit exhaustion, a CLI that cannot be started
    /// and an unresolvable shim are all permanent — retrying them just burns the caller's
    /// time budget.
    /// </summary>
    internal static bool IsTransientError(Exception ex)
    {
        // Our own timeout is checked first, so it stays retryable whatever the rules below would
        // say about it.
        if (ex is ClaudeCliTimeoutException) return true;
        if (ex is OperationCanceledException or ObjectDisposedException) return false;
        if (ex is ClaudeCliShimRefusedException) return false;
        // A Win32Exception anywhere in the chain is treated as a launch failure, which a retry
        // would only repeat.
        for (Exception? cur = ex; cur != null; cur = cur.InnerException)
            if (cur is System.ComponentModel.Win32Exception) return false;
        // This is the message RunAsync throws when the process cannot be started.
        if (ex is InvalidOperationException && ex.Message.Contains("Failed to start Claude CLI", StringComparison.OrdinalIgnoreCase))
            return false;
        // Rate-limit runs before the transient phrases, so a quota message that also says
        // "timeout" or "connection" stays permanent.
        if (IsRateLimitError(ex)) return false;
        if (MessageMatches(ex, TransientPhrase)) return true;
        // The IO/HTTP type test comes last, so the message-based refusals above take precedence.
        for (Exception? cur = ex; cur != null; cur = cur.InnerException)
            if (cur is System.IO.IOException or HttpRequestException) return true;
        return false;
    }

    /// <summary>
    /// "network"/"timeout"/"connection(s)" as whole words — bare substring matching would
    /// false-positive on paths such as `.../network-timeout/config.json not found`.
    /// </summary>
    private static readonly Regex TransientPhrase = new(
        @"(?<![\w.\-])(?:networks?|timeouts?|connections?)\b|\btimed\s+out\b|\bE(?:TIMEDOUT|CONNREFUSED|CONNRESET|CONNABORTED|NOTFOUND|AI_AGAIN|HOSTUNREACH|NETUNREACH|PIPE)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// True when the linked (caller-or-our-deadline) token is cancelled but the CALLER's isn't —
    /// i.e. we cancelled it.
    /// </summary>
    internal static bool IsOurDeadline(CancellationToken callerCt, CancellationToken linkedCt) =>
        linkedCt.IsCancellationRequested && !callerCt.IsCancellationRequested;
}
