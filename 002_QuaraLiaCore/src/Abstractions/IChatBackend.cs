using QuaraLia.Core.Models;
using System.Text.Json;

namespace QuaraLia.Core.Abstractions
{

/// <summary>
/// Contract for one chat backend; it is IDisposable, so the owner disposes it when the chat ends.
/// </summary>
public interface IChatBackend : IDisposable
{
    string ModelOverride { get; set; }

    string WorkingDirectory { get; set; }

    string SessionId { get; }

    bool IsProcessRunning { get; }

    string ClaudeExePath { get; }

    event Action OnTextBlockStart;

    event Action<string> OnTextDelta;

    event Action<string> OnThinkingDelta;

    event Action<string, string, string> OnToolUseStarted;

    event Action<string, string, string> OnToolResult;

    event Action<ResultData> OnCompleted;

    event Action<string> OnError;

    event Action<string, string, string, JsonElement> OnControlRequest;

    event Action<string> OnFileChanged;

    event Action<string, int, int, int> OnMessageStarted;

    event Action<int, int, int?, double, string> OnApiRetry;

    event Action OnRateLimitDetected;

    event Action<string> OnCompactionDetected;

    event Action<string> OnSystemNotification;
    // Fires when SDK emits a result event with authentication_error (401).
    event Action OnAuthenticationError;

    event Action<string, string, List<string>> OnSessionStarted; // model, version, tools

    event Action<int> OnStreamStalled;   // fires with seconds of silence
    event Action OnStreamResumed;        // fires when data starts flowing again after a stall

    event Action<string, string, string, string> OnForeignUserMessage;   // text, messageId, kind, corr
    event Action<string> OnLocalUserMessageSent;
    event Action<string> OnTurnUndelivered;
    event Action<CliBackgroundTask> OnBackgroundTaskStarted;
    event Action<string, int?, int?, double?, string?> OnBackgroundTaskProgress;
    event Action<string, string, string> OnBackgroundTaskUpdated;
    event Action<string, string, string, string, string?> OnBackgroundTaskNotification;
    event Action<IReadOnlyList<CliBackgroundTask>> OnBackgroundTasksChanged;

    string EffortLevel { get; set; }

    /// <summary>
    /// attachments may be null when the message carries no files.
    /// </summary>
    bool SendMessage(string text, List<FileAttachment>? attachments = null, string? cliText = null, bool systemTrigger = false);

    void Cancel(bool isUserCancel);

    /// <summary>
    /// Only requestId and behavior are required; the other reply fields default to null.
    /// </summary>
    bool SendControlResponse(string requestId, string behavior, string? updatedInputJson = null,
        string? toolUseId = null, string? errorMessage = null);

    void RestoreSession(string sessionId);

    void StopSession();

    /// <summary>
    /// Async counterpart of StopSession for callers that must await the stop.
    /// </summary>
    Task StopSessionAsync();

    /// To be called after a compaction event to redirect future session files to a fresh context.
    void ClearSessionForContextRebuild();

    void ResetSessionSync();

    /// Returns stdout text, or null on timeout/failure.
    Task<string?> RunOneShotAsync(string prompt, string? systemPrompt = null, CancellationToken ct = default);
    /// <summary>
    /// systemPrompt has no default here, so a call with two strings always binds to the overload
    /// above.
    /// </summary>
    Task<string?> RunOneShotAsync(string prompt, string? systemPrompt, string modelCliValue, CancellationToken ct = default);

    /// Returns snapshot (content fingerprint) for a file path, or null if unknown.
    string? GetFileSnapshot(string filePath);

    /// Clears all file snapshots.
    void ClearFileSnapshots();
}
}
