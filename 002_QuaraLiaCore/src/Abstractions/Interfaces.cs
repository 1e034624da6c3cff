/*
 * Declares the contracts that the core depends on without naming concrete classes: a streaming
 * chat backend that reports output through events and takes input through methods, UI dispatch,
 * timers, screen automation, usage and limit readers, scheduling and sub-chat hooks. It also
 * declares the mesh transport and frame types and the model enums. No member here has a body.
 * Behaviour comes entirely from implementations, one of which is the UnknownUsageReadModel
 * sentinel for IUsageReadModel.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Abstractions
{
    public interface IAppLifetime
    {
        /// <summary>
        /// The exit code defaults to 0 when the caller omits it.
        /// </summary>
        void Shutdown(int exitCode = 0);
    }

    /// <summary>
    /// Output reaches subscribers only through the events below, and input goes in through the
    /// methods. Because the interface extends IDisposable, whoever creates a backend owns its
    /// disposal.
    /// </summary>
    public interface IChatBackend : IDisposable
    {
        event Action? OnTextBlockStart;

        event Action<string>? OnTextDelta;

        event Action<string>? OnThinkingDelta;

        event Action<string, string, string>? OnToolUseStarted;

        event Action<string, string, string>? OnToolResult;

        event Action<ResultData>? OnCompleted;

        event Action<string>? OnError;

        /// <summary>
        /// The last argument is a raw JsonElement. A handler that keeps it after the callback
        /// returns can call JsonElement.Clone, so its copy no longer depends on the lifetime of the
        /// JsonDocument it came from.
        /// </summary>
        event Action<string, string, string, JsonElement>? OnControlRequest;

        event Action<string>? OnFileChanged;

        event Action<string, int, int, int>? OnMessageStarted;

        event Action<int, int, int?, double, string?>? OnApiRetry;

        event Action? OnRateLimitDetected;

        event Action<string>? OnCompactionDetected;

        event Action<string>? OnSystemNotification;

        event Action? OnAuthenticationError;

        event Action<string, string, List<string>>? OnSessionStarted;

        event Action<int>? OnStreamStalled;

        event Action? OnStreamResumed;

        event Action<string, string, string, string>? OnForeignUserMessage;

        event Action<string>? OnLocalUserMessageSent;

        event Action<string>? OnTurnUndelivered;

        event Action<CliBackgroundTask>? OnBackgroundTaskStarted;

        event Action<string, int?, int?, double?, string?>? OnBackgroundTaskProgress;

        event Action<string, string?, string?>? OnBackgroundTaskUpdated;

        event Action<string, string?, string, string?, string?>? OnBackgroundTaskNotification;

        event Action<IReadOnlyList<CliBackgroundTask>>? OnBackgroundTasksChanged;

        string? ModelOverride { get; set; }

        string? WorkingDirectory { get; set; }

        string? SessionId { get; }

        bool IsProcessRunning { get; }

        string? ClaudeExePath { get; }

        string? EffortLevel { get; set; }

        /// <summary>
        /// Reports the outcome as a bool instead of a Task, so a caller has to check the return
        /// value. Only text is required: attachments and cliText default to null, and systemTrigger
        /// defaults to false.
        /// </summary>
        bool SendMessage(string? text, List<FileAttachment>? attachments = null, string? cliText = null, bool systemTrigger = false);

        /// <summary>
        /// The flag has no default, so every caller must state whether the cancel came from the
        /// user.
        /// </summary>
        void Cancel(bool isUserCancel);

        bool SendControlResponse(string? requestId, string? behavior, string? updatedInputJson = null, string? toolUseId = null, string? errorMessage = null);

        void RestoreSession(string? sessionId);

        void StopSession();

        /// <summary>
        /// Async counterpart of StopSession, for callers that must await the stop.
        /// </summary>
        Task StopSessionAsync();

        void ClearSessionForContextRebuild();

        void ResetSessionSync();

        /// <summary>
        /// The two overloads cannot clash: here the third parameter is a CancellationToken, while
        /// in the other overload it is a required string. RunOneShotAsync("p", null) binds here,
        /// and RunOneShotAsync("p", null, "m") binds to the overload below.
        /// </summary>
        Task<string?> RunOneShotAsync(string? prompt, string? systemPrompt = null, CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// Unlike the overload above, systemPrompt has no default here, so passing modelCliValue
        /// also means passing systemPrompt explicitly, even if it is null.
        /// </summary>
        Task<string?> RunOneShotAsync(string? prompt, string? systemPrompt, string modelCliValue, CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// The return type is nullable, so callers must handle a missing snapshot.
        /// </summary>
        string? GetFileSnapshot(string? filePath);

        void ClearFileSnapshots();
    }

    public interface IChatNotificationTarget
    {
        /// <summary>
        /// Exposed so callers can test the target before calling it.
        /// </summary>
        bool IsDisposed { get; }

        string? CurrentChatId { get; }

        void AppendSystemNotification(string? text, InboxCorrelation? correlation = null, MessageAuthorKind? authorKind = null, string? authorName = null);

        /// <summary>
        /// Only text is positional in practice; every other parameter is optional, and
        /// rethrowOnFailure defaults to false.
        /// </summary>
        Task TriggerSystemMessageAsync(string? text, bool rethrowOnFailure = false, InboxCorrelation? correlation = null, string? notificationId = null, string? projectPath = null, MessageAuthorKind? authorKind = null, string? authorName = null);
    }

    public interface IChatSession
    {
        bool UseReviewer { get; set; }

        bool AutoConfirmEnabled { get; set; }

        bool IsExecutorSession { get; }

        string? CurrentChatId { get; }

        string? WorkingDirectory { get; }

        string ProjectName { get; }

        string RunningContextSummary { get; }

        int LastSummarizedIndex { get; }

        IReadOnlyList<IMessage> Messages { get; }

        string LinkedSubTabId { get; }

        bool IsTodoSurfaceVisible { get; }

        void IncrementUnreadTodos();

        void TriggerPostAnalysis(string? summary, int errorCount = 0, string? taskType = "general");

        void MarkContextDigestDirty();

        void SaveChatHistory(bool persistTabs = true);

        void UpdateRunningContextSummary(string? summary, int newLastSummarizedIndex);

        void ResetVisibleContext();

        void InvalidatePreamble();

        void UpdateTaskIndicator();

        bool UseTester { get; set; }

        void AppendSystemNotification(string? text, InboxCorrelation? correlation = null);

        void AddThinkingEvent(ThinkingEvent evt);

        string? TriggerMaintenance();

        IVectorMemory? VectorMemory { get; }

        /// <summary>
        /// The predicate receives a nullable InboxCorrelation, so it must accept null. The int
        /// result is the count it reports as removed.
        /// </summary>
        int RemoveQueuedByCorrelation(Func<InboxCorrelation?, bool> match);

        IReadOnlyList<InboxItem> SnapshotQueuedInbox();

        /// <summary>
        /// Both the collection and its elements may be null, so implementations must tolerate each
        /// case.
        /// </summary>
        int RemoveQueuedByIds(IReadOnlyCollection<string?>? ids);
    }

    /// <summary>
    /// OnLimitStateChanged carries a LimitState, the same type as State.
    /// </summary>
    public interface ILimitGovernor
    {
        LimitState State { get; }

        DateTime? NextResetUtc { get; }

        /// <summary>
        /// Subscribers receive the state as an argument and do not need to read State again.
        /// </summary>
        event Action<LimitState>? OnLimitStateChanged;

        bool CanResume();

        Task RefreshAsync();
    }

    public interface IMessage
    {
        MessageRole Role { get; }

        string Text { get; }

        bool IsArchived { get; set; }

        string RawText { get; }

        DateTime Timestamp { get; }

        bool HasToolUses { get; }

        bool HasThinkingEvents { get; }

        IReadOnlyList<ThinkingEvent> ThinkingEvents { get; }
    }

    /// <summary>
    /// State uses HubState, which also has PausedForLimit; PausedForLimit and NextResetUtc are
    /// exposed on the hub as separate members as well.
    /// </summary>
    public interface IOrchestrationHub
    {
        HubState State { get; }

        bool PausedForLimit { get; }

        DateTime? NextResetUtc { get; }

        IReadOnlyList<HubWorkItem> ActiveItems { get; }

        event Action? OnChanged;

        void Run();

        void SoftPause();

        void CancelPause();

        void HardPause();

        void Resume();

        /// <summary>
        /// Takes a non-nullable id, unlike most string parameters in this file.
        /// </summary>
        void CancelItem(string itemId);
    }

    public interface IPeriodicTimer
    {
        TimeSpan Interval { get; set; }

        bool IsEnabled { get; }

        event Action? Tick;

        void Start();

        void Stop();
    }

    public interface IPeriodicTimerFactory
    {
        /// <summary>
        /// Returns a timer already given its interval. Interval stays settable on the result.
        /// </summary>
        IPeriodicTimer Create(TimeSpan interval);
    }

    /// <summary>
    /// Each of the three fire methods has the same shape: a nullable entry, a required int
    /// expectedGeneration and an optional prompt override.
    /// </summary>
    public interface IScheduleFireHandler
    {
        Task FireSubChatAsync(ScheduleEntry? entry, int expectedGeneration, string? promptOverride = null);

        Task FireNewChatAsync(ScheduleEntry? entry, int expectedGeneration, string? promptOverride = null);

        Task FireChatIdAsync(ScheduleEntry? entry, int expectedGeneration, string? promptOverride = null);

        /// <summary>
        /// Returns a named tuple in which both the system prompt and the working directory may be
        /// null.
        /// </summary>
        Task<(string? SystemPrompt, string? WorkingDirectory)> ResolveSessionContextAsync(string? createdByChatId);
    }

    public interface IScreenCaptureService
    {
        int GetVirtualScreenX();

        int GetVirtualScreenY();

        int GetVirtualScreenWidth();

        int GetVirtualScreenHeight();

        /// <summary>
        /// With every region argument left null, the call carries no region at all.
        /// </summary>
        string? CaptureScreen(int? x = null, int? y = null, int? width = null, int? height = null);

        string? CaptureWindow(nint hwnd);

        string? CaptureWindowByTitle(string? titleSubstring);

        List<WindowInfo>? ListWindows();

        /// <summary>
        /// The default maxDepth here is 3, while FindElements, FindAndClick and WaitForElement
        /// default to 8.
        /// </summary>
        ElementInfo? GetElementTree(nint? hwnd = null, int? x = null, int? y = null, int maxDepth = 3);

        ElementInfo? ReadElementAt(int x, int y);

        /// <summary>
        /// Returns a nullable list capped by maxResults, which defaults to 10. FindAndClick, by
        /// contrast, returns a non-nullable tuple.
        /// </summary>
        List<FoundElement>? FindElements(string? name = null, string? automationId = null, string? controlType = null, string? className = null, nint? hwnd = null, int maxResults = 10, int maxDepth = 8);

        (FoundElement Element, int X, int Y) FindAndClick(string? name = null, string? automationId = null, string? controlType = null, string? className = null, nint? hwnd = null, string? button = "left", int maxDepth = 8);

        /// <summary>
        /// The defaults are a 10000 ms timeout checked every 500 ms. The CancellationToken comes
        /// last, so callers who pass it usually name it.
        /// </summary>
        Task<FoundElement?> WaitForElement(string? name = null, string? automationId = null, string? controlType = null, string? className = null, nint? hwnd = null, int timeoutMs = 10000, int pollIntervalMs = 500, int maxDepth = 8, CancellationToken cancellationToken = default(CancellationToken));

        void Click(int x, int y, string? button = "left");

        void DoubleClick(int x, int y);

        void MoveTo(int x, int y);

        void Scroll(int x, int y, int delta);

        void TypeText(string? text);

        void SendKeys(string? keys);

        (int X, int Y) GetCursorPosition();

        (int Width, int Height) GetScreenSize();

        (double X, double Y) GetDpiScale();

        string? GetClipboardText();

        /// <summary>
        /// Returns an untyped object, as do the OCR methods, so callers must cast or serialize the
        /// result.
        /// </summary>
        object? GetClipboardInfo();

        string[]? GetClipboardFiles();

        string? GetClipboardImage();

        void SetClipboardText(string? text);

        void SetClipboardFiles(string[]? paths);

        Task<object?> OcrRegion(int x, int y, int width, int height, string? language = null);

        Task<object?> OcrScreen(string? language = null);

        string[]? GetOcrLanguages();
    }

    public interface ISharedHeadlessConnection
    {
        bool IsConnected { get; }

        Task<JsonElement> SendCommandAsync(string? method, JsonElement? @params, CancellationToken ct, string? frameId = null, string? idem = null);

        event Action<HeadlessEventFrame>? OnEvent;

        event Action<Exception>? OnDisconnected;

        event Action? OnReconnected;

        event Action? OnGaveUp;
    }

    public interface ISubChatDelegateHandler
    {
        /// <summary>
        /// Returns a non-nullable string, although every input may be null.
        /// </summary>
        Task<string> DelegateAsync(string? brief, bool allowWriteTools, string? role, string? parentChatId, string? provider, string? model, string? trustProfile, string? title);
    }

    public interface ISubChatItem
    {
        string Id { get; }

        string Title { get; }

        SubChatItemType Type { get; }

        DateTime StartTime { get; }

        string? ProjectName { get; }

        SubChatItemStatus Status { get; }

        string StatusIcon { get; }

        bool IsRunning { get; }

        string ElapsedText { get; }

        string? OutputPreview { get; }

        string? ReviewRoundText { get; }

        string Description { get; }

        bool NeedsEscalation { get; }

        string? EscalationMessage { get; }

        bool IsActive { get; }

        string? CreatedByChatId { get; }

        string? ParentChatKey { get; }

        bool IsSessionActive { get; }

        bool IsReviewFixSession { get; }

        int SessionMessageCount { get; }

        IReadOnlyList<IMessage> SessionOrReviewMessages { get; }

        void ClearEscalation();

        bool RequestEscalationResponse(string? userResponse);

        void SendMessageToSession(string? text);

        void StopSession();
    }

    /// <summary>
    /// Gives read-only access to the sub-chat list and to the active session, which may be null.
    /// </summary>
    public interface ITabHost
    {
        IReadOnlyList<ISubChatItem> GlobalSubChatItems { get; }

        IChatSession? ActiveChatSession { get; }
    }

    public interface ITeamPhaseEventSource
    {
        event Action<string, string, PhaseStatus>? OnPhaseCompleted;
    }

    /// <summary>
    /// Post returns void, so its caller cannot observe completion or exceptions. InvokeAsync
    /// returns a Task, Invoke blocks, and TryInvoke reports through its bool whether it finished
    /// within the timeout.
    /// </summary>
    public interface IUiDispatcher
    {
        void Post(Action action);

        Task InvokeAsync(Action action);

        Task<T> InvokeAsync<T>(Func<T> func);

        void Invoke(Action action);

        T Invoke<T>(Func<T> func);

        bool TryInvoke(Action action, TimeSpan timeout);

        /// <summary>
        /// Lets a caller choose between running directly and dispatching.
        /// </summary>
        bool CheckAccess();

        bool IsAvailable { get; }
    }

    public interface IUsageRatioProvider
    {
        CalibrationStatus Status { get; }

        /// <summary>
        /// The per-model ratios are nullable doubles, so an unknown model or missing calibration
        /// can yield null.
        /// </summary>
        double? GetSessionTokensPer1Pct(string? model);

        double? GetWeeklyTokensPer1Pct(string? model);
    }

    /// <summary>
    /// UnknownUsageReadModel implements this interface with zero utilization and null timestamps.
    /// </summary>
    public interface IUsageReadModel
    {
        double SessionUtilization { get; }

        double WeeklyUtilization { get; }

        double DailyUtilization { get; }

        DateTime? SessionResetsAt { get; }

        DateTime? WeeklyResetsAt { get; }

        DateTime? DailyResetsAt { get; }

        DateTime? LastSuccessfulFetchUtc { get; }

        DateTime? LastFetchEvaluatedUtc { get; }

        bool IsRateLimited { get; }

        DateTime? RateLimitedUntilUtc { get; }

        /// <summary>
        /// Not nullable, so an implementation must always supply a value; the sentinel uses
        /// UsageFetchError.Internal.
        /// </summary>
        UsageFetchError LastFetchError { get; }

        event Action? OnUsageUpdated;

        event Action<bool>? OnRateLimitChanged;

        Task RefreshAsync();
    }

    public interface IUserPromptDialogs
    {
        bool Confirm(string? message, string? title);

        void ShowInfo(string? message, string? title);
    }

    public interface IVectorMemory
    {
        bool IsAvailable { get; }

        void IndexExperienceCases(string? workingDirectory);

        /// <summary>
        /// topK defaults to 10. The result list is nullable, separately from IsAvailable.
        /// </summary>
        List<VectorSearchResult>? Search(string? projectPath, string? query, int topK = 10, string? sourceTypeFilter = null);
    }

    /// <summary>
    /// Ok is the first member and so the value 0, which makes default(LimitState) read as Ok.
    /// </summary>
    public enum LimitState
    {
        Ok,
        LimitedSession,
        LimitedWeekly
    }

    /// <summary>
    /// Idle is value 0 and therefore the default. Members are numbered in declaration order, so
    /// reordering them changes any stored integer value.
    /// </summary>
    public enum HubState
    {
        Idle,
        WaitingForWork,
        Running,
        PausePending,
        SoftPaused,
        HardPaused,
        PausedForLimit,
        PausedForOffline
    }
}

namespace QuaraLia.Core.Mesh
{
    /// <summary>
    /// Connected is value 0, so an uninitialized ConnectOutcome field reads as Connected, not as a
    /// failure.
    /// </summary>
    public enum ConnectOutcome
    {
        Connected,
        NotRunning,
        AuthFailed,
        RateLimited
    }

    /// <summary>
    /// Unknown is the zero value, so a default verdict stays neutral.
    /// </summary>
    public enum FleetUsageVerdict
    {
        Unknown,
        HasBudget,
        Exhausted
    }

    /// <summary>
    /// Internal to the assembly. The send path takes raw bytes while the receive path yields a
    /// nullable string. Each returned ValueTask should be awaited only once.
    /// </summary>
    internal interface IControlPlaneTransport : IAsyncDisposable
    {
        Task ConnectAsync(Uri? uri, CancellationToken ct);

        ValueTask SendAsync(ReadOnlyMemory<byte> frame, CancellationToken ct);

        ValueTask<string?> ReceiveAsync(CancellationToken ct);

        Task CloseAsync(CancellationToken ct);
    }

    public interface ILocalSecretProtector
    {
        /// <summary>
        /// Both methods accept a null array but declare a non-null byte array as their result.
        /// </summary>
        byte[] Protect(byte[]? plain);

        byte[] Unprotect(byte[]? cipher);
    }

    public enum MeshAuthKind
    {
        Unspecified,
        LoopbackPaired,
        RelayMachine
    }

    /// <summary>
    /// The connection context is nullable, and the handler's result is an untyped object.
    /// </summary>
    public delegate Task<object?> MeshCommandHandler(MeshCommandFrame command, MeshConnectionContext? connection);

    /// <summary>
    /// These are const fields, so their values are compiled into every referencing assembly;
    /// changing one requires rebuilding those callers.
    /// </summary>
    public static class MeshFrameKind
    {
        public const string Command = "command";

        public const string Result = "result";

        public const string Event = "event";
    }

    /// <summary>
    /// Returns a bool, and takes both a creation time and a flag saying whether a Claude turn is
    /// triggered.
    /// </summary>
    public delegate bool MeshSubChatOwnerNotice(string? chatId, string? text, DateTime createdAt, string? id, bool triggersClaudeTurn, string? projectPath);

    /// <summary>
    /// Disconnected is the zero value and thus the default link status.
    /// </summary>
    public enum RelayLinkStatus
    {
        Disconnected,
        Connecting,
        Connected,
        Revoked,
        MeshUnavailable,
        PendingApproval
    }

}

namespace QuaraLia.Core.Models
{
    public enum AliasKind
    {
        Schedule,
        Chat,
        SubChat
    }

    public enum AssistantBlockType
    {
        Text,
        ToolUse,
        Thinking
    }

    public enum AwaitingUserReason
    {
        PlanningQuestion,
        DevQuestion,
        StuckProposal
    }

    public enum BudgetCategory
    {
        Orchestrated,
        Interactive
    }

    /// <summary>
    /// NotCalibrated is value 0, so the default status is not calibrated.
    /// </summary>
    public enum CalibrationStatus
    {
        NotCalibrated,
        Calibrating,
        Ready
    }

    /// <summary>
    /// Never is value 0, so a default CompletionCondition never matches.
    /// </summary>
    public enum CompletionCondition
    {
        Never,
        Always,
        OnNonZero,
        OnStdoutMatch
    }

    public enum FeatureOutcome
    {
        CleanSuccess,
        ReviewCapReached,
        PartiallyFailed,
        Cancelled
    }

    /// <summary>
    /// Planning is value 0 and the default. Values follow declaration order, so inserting a member
    /// shifts every later number.
    /// </summary>
    public enum FeatureStatus
    {
        Planning,
        PlanningFailed,
        AwaitingUser,
        PlanReady,
        PlanApproved,
        Queued,
        InProgress,
        Done,
        Cancelled,
        Paused
    }

    /// <summary>
    /// SystemTrigger is a member separate from System.
    /// </summary>
    public enum MessageRole
    {
        User,
        Assistant,
        System,
        SystemTrigger
    }

    /// <summary>
    /// None is value 0, so an unset onboarding status reads None.
    /// </summary>
    public enum OnboardingStatus
    {
        None,
        InProgress,
        Completed,
        Skipped
    }

}
