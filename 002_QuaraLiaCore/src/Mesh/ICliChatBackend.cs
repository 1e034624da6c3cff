using System.Text.Json;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Narrow chat-backend contract the companion worker consumes. Core ships the
/// in-process ClaudeCliSdkBackend; the Admin host's ClaudeChatService
/// implements this so the Admin UI keeps working after its lifetime is handed
/// to the companion. Host-coupled chat plumbing (active-chat callbacks,
/// model-change bookkeeping, queue/merge events) deliberately stays OUT of
/// this interface — it still lives in Admin's ClaudeChatService and is no
/// longer used by the worker process.
/// </summary>
public interface ICliChatBackend : IDisposable
{
    /// <summary>
    /// Null until the CLI reports a session; RestoreSession takes this id to resume it later.
    /// </summary>
    string? CliSessionId { get; }
    bool IsProcessAlive { get; }

    event Action<string>? OnTextDelta;
    event Action<string>? OnThinkingDelta;
    event Action<string, string, string>? OnToolUseStarted;
    /// <summary>
    /// Declared without nullable annotation, unlike its siblings, so subscribers see it as non-null
    /// under nullable analysis.
    /// </summary>
    event Action<string, string, string> OnToolResult;
    event Action<ResultData>? OnCompleted;
    event Action<string>? OnError;
    /// <summary>
    /// The request id passed here is the one SendControlResponse must echo back to answer it.
    /// </summary>
    event Action<string, string, string, JsonElement>? OnControlRequest;
    event Action? OnTextBlockStart;
    event Action<string>? OnFileChanged;
    event Action<string, string, List<string>>? OnSessionStarted;
    event Action? OnRateLimitDetected;
    event Action? OnAuthenticationError;
    event Action<int>? OnStreamStalled;
    event Action? OnStreamResumed;
    event Action<string, int, int, int>? OnMessageStarted;
    event Action<int, int, int?, double, string> OnApiRetry;
    event Action<string>? OnCompactionDetected;
    event Action<string>? OnSystemNotification;

    /// <summary>
    /// Returns false when the message could not be delivered, so callers must check it rather than
    /// assume the turn started.
    /// </summary>
    bool SendMessage(string text);
    void Cancel();
    /// <summary>
    /// behavior selects the reply; the optional arguments carry edited tool input, the tool-use id,
    /// or an error text.
    /// </summary>
    bool SendControlResponse(string requestId, string behavior,
        string? updatedInputJson = null, string? toolUseId = null, string? errorMessage = null);
    void RestoreSession(string cliSessionId);
    /// <summary>
    /// Independent of the interactive session: takes its own system prompt and model and returns
    /// the full reply text.
    /// </summary>
    Task<string> RunOneShotAsync(string prompt, string systemPrompt, string modelCliValue,
        CancellationToken ct);

    /// <summary>Per-dispatch model override.</summary>
    string? ModelOverride { get; set; }
    /// <summary>
    /// Drops the current CLI session so the next message starts fresh with a rebuilt context.
    /// </summary>
    void ClearSessionForContextRebuild();
    void ResetSessionSync();
    void StopSession();
    int? ProcessId { get; }
    /// <summary>
    /// Returns a stored copy of the file as recorded by this backend; ClearFileSnapshots discards
    /// all of them.
    /// </summary>
    string GetFileSnapshot(string filePath);
    void ClearFileSnapshots();
}
