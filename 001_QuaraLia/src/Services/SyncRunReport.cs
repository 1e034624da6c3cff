using QuaraLia.Models;

namespace QuaraLia.Services;

/// <summary>
/// Collects per-section failures of a sync run and builds the final result.
/// </summary>
public sealed class SyncRunReport
{
    /// <summary>
    /// Failures keep the order they were added, and the summary lists them in that order.
    /// </summary>
    private readonly List<string> _failures = new();

    public bool ChatHistoryFailed { get; private set; }

    public void AddSectionFailure(string section, Exception ex)
        => _failures.Add($"{section} ({Detail(ex)})");

    public void AddChatHistoryFailure(Exception ex)
    {
        ChatHistoryFailed = true;
        // A chat history failure also counts toward the overall failure, on top of setting the
        // flag.
        _failures.Add($"chat history ({Detail(ex)})");
    }

    public void AddSshFailure(Exception ex)
        => _failures.Add($"SSH ({Detail(ex)})");

    public CloudSyncResult Build()
    {
        // Success holds exactly when nothing was recorded.
        var succeeded = _failures.Count == 0;
        return new CloudSyncResult
        {
            Success = succeeded,
            ChatHistoryFailed = ChatHistoryFailed,
            Failures = _failures.ToArray(),
            Summary = succeeded ? "Sync complete!" : $"Sync failed: {string.Join("; ", _failures)}"
        };
    }

    // A short failure detail for the strip — the first HTTP status code found
    // anywhere in the message (nested clause messages included), else the
    // exception's own message, else its type name. Long messages are
    // single-lined and clipped.
    private const int MaxDetailLength = 120;

    private static readonly System.Text.RegularExpressions.Regex HttpCodeRegex = new(
        @"HTTP\s+\d{3}",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// "Upload failed: http 503 Service Unavailable" yields "http 503", the first match as written.
    /// A 150-character message without a code yields its first 120 characters plus "…".
    /// </summary>
    private static string Detail(Exception ex)
    {
        var message = ex.Message ?? "";
        var code = HttpCodeRegex.Match(message);
        if (code.Success)
            return code.Value;
        if (string.IsNullOrWhiteSpace(message))
            return ex.GetType().Name;

        var single = message.ReplaceLineEndings(" ").Trim();
        if (single.Length <= MaxDetailLength)
            return single;
        return single[..MaxDetailLength].TrimEnd() + "…";
    }
}
