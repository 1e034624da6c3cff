using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using QuaraLia.Core;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;
using QuaraLia.Models;
using QuaraLia.Services;

namespace QuaraLia.ViewModels;

/// <summary>
/// One chat: its messages, the composer, and the CLI backend its turns go to. Backend events
/// arrive on reader threads and are marshalled to the UI thread before they touch the messages.
/// A <see cref="MainViewModel"/> (project tab) holds several of these; the chat view binds to one.
/// </summary>
public partial class ChatSessionViewModel : ViewModelBase, IChatSession, IChatNotificationTarget, IReconcileTarget
{
    private readonly ChatClaimCoordinator? _claim;
    private string _currentChatId;
    private string? _lastKnownChatId;
    private string _workingDirectory;
    private string _inputText = "";
    private string _modelName = "";
    private string? _mainChatProviderId;
    private bool _isProcessing;
    private bool _isRestoringHistory;
    private bool _hasPendingControlRequest;
    private string? _pendingControlRequestId;
    private string? _pendingControlToolUseId;
    private ChatClaimStatus? _claimStatus;
    private readonly ChatMessageAssembler _assembler;
    private readonly List<QueuedSystemMessage> _queuedInbox = new();
    private string _runningContextSummary = "";
    private int _lastSummarizedIndex = -1;
    private int _unreadTodos;
    private DateTime _createdAt = DateTime.Now;
    private string? _title;
    private string? _teamRole;

    internal ChatSessionViewModel(IChatBackend cliService, ChatSessionServices services, string workingDirectory, string? chatId = null)
    {
        CliService = cliService;
        Services = services;
        _workingDirectory = workingDirectory ?? "";
        _currentChatId = string.IsNullOrEmpty(chatId) ? Guid.NewGuid().ToString() : chatId;
        _assembler = new ChatMessageAssembler(Messages);
        // The reviewer and tester start as the settings have them; the pipe's settings.set toggles them per chat.
        UseReviewer = services.Settings.ReviewerEnabled;
        UseTester = services.Settings.TesterEnabled;
        if (services.ChatClaim != null)
            _claim = new ChatClaimCoordinator(services.ChatClaim, s => ClaimStatus = s, RunOnUI);

        SendCommand = new RelayCommand(() => SendMessage(InputText), () => !IsProcessing && !string.IsNullOrWhiteSpace(InputText));
        CancelCommand = new RelayCommand(() => CancelProcessing(), () => IsProcessing);

        CliService.OnTextBlockStart += () => RunOnUI(_assembler.HandleTextBlockStart);
        CliService.OnTextDelta += t => RunOnUI(() => _assembler.HandleTextDelta(t));
        CliService.OnThinkingDelta += t => RunOnUI(() => _assembler.HandleThinkingDelta(t));
        CliService.OnToolUseStarted += (name, id, input) => RunOnUI(() => _assembler.HandleToolUseStarted(name, id, input));
        CliService.OnToolResult += (name, id, content) => RunOnUI(() => _assembler.HandleToolResult(name, id, content));
        CliService.OnCompleted += r => RunOnUI(CompleteTurn);
        CliService.OnError += e => RunOnUI(() => FailTurn(e));
        CliService.OnSessionStarted += (model, _, _) => RunOnUI(() => ModelName = model);
        CliService.OnControlRequest += (requestId, toolName, toolUseId, input) =>
        {
            var detached = input.Clone();
            RunOnUI(() =>
            {
                _pendingControlRequestId = requestId;
                _pendingControlToolUseId = toolUseId;
                PendingControlToolName = toolName;
                // AskUserQuestion is answered on its question card; any other tool is allowed or denied.
                if (toolName == "AskUserQuestion") ShowQuestionCard(detached);
                else AppendSystemNotification($"{toolName} asks for permission.");
                HasPendingControlRequest = true;
            });
        };
        CliService.OnFileChanged += path => RunOnUI(() => _turnChangedFiles.Add(path));
        Services.Usage.OnRateLimitChanged += OnRateLimitChanged;
        CliService.OnSystemNotification += n => RunOnUI(() => AppendSystemNotification(n));
        CliService.OnAuthenticationError += () => RunOnUI(() => AuthenticationFailed?.Invoke());
        CliService.OnBackgroundTasksChanged += tasks => RunOnUI(() => ApplyBackgroundTasks(tasks));
    }

    // ---- wiring ----

    public IChatBackend CliService { get; }
    internal ChatSessionServices Services { get; }

    /// <summary>Raised when the backend reports an expired sign-in.</summary>
    public event Action? AuthenticationFailed;

    /// <summary>Raised when a turn ends (completed, failed or cancelled).</summary>
    public event Action<ChatSessionViewModel>? TurnEnded;

    /// <summary>Raised when the session asks the view to save an expertise digest to a file.</summary>
    public event Action<DigestDocument>? SaveExpertiseDocumentRequested;

    /// <summary>Raised when a sub-chat item joins or leaves this chat.</summary>
    public event Action<SubChatItemViewModel>? SubChatItemAdded;
    public event Action<SubChatItemViewModel>? SubChatItemRemoved;

    // ---- identity ----

    public string CurrentChatId
    {
        get => _currentChatId;
        private set
        {
            var old = _currentChatId;
            if (SetProperty(ref _currentChatId, value) && !string.IsNullOrEmpty(old))
                LastKnownChatId = old;
        }
    }

    /// <summary>The chat id this session held before its current one.</summary>
    public string? LastKnownChatId
    {
        get => _lastKnownChatId;
        private set => SetProperty(ref _lastKnownChatId, value);
    }

    public bool OwnsChatId(string? chatId)
        => !string.IsNullOrEmpty(chatId)
           && (string.Equals(chatId, _currentChatId, StringComparison.OrdinalIgnoreCase)
               || string.Equals(chatId, _lastKnownChatId, StringComparison.OrdinalIgnoreCase));

    public string WorkingDirectory
    {
        get => _workingDirectory;
        set
        {
            if (SetProperty(ref _workingDirectory, value ?? ""))
            {
                CliService.WorkingDirectory = _workingDirectory;
                OnPropertyChanged(nameof(ProjectName));
            }
        }
    }

    public string ProjectName => string.IsNullOrEmpty(_workingDirectory)
        ? ""
        : Path.GetFileName(_workingDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

    /// <summary>The chat's title: the stored one, else the first line of the first user message.</summary>
    public string Title
    {
        get
        {
            if (!string.IsNullOrEmpty(_title)) return _title;
            var first = Messages.FirstOrDefault(m => m.IsUser)?.Text.Split('\n')[0].Trim();
            if (string.IsNullOrEmpty(first)) return "New chat";
            return first.Length > 60 ? first[..60] + "…" : first;
        }
        set
        {
            if (SetProperty(ref _title, value) && LinkedSubTab != null)
                LinkedSubTab.Title = Title;
        }
    }

    public SubTab? LinkedSubTab { get; set; }
    string IChatSession.LinkedSubTabId => LinkedSubTab?.TabId ?? "";

    public string ModelName
    {
        get => _modelName;
        set => SetProperty(ref _modelName, value ?? "");
    }

    /// <summary>Provider of an OpenAI-compatible main chat; null for the Claude CLI.</summary>
    public string? MainChatProviderId
    {
        get => _mainChatProviderId;
        set => SetProperty(ref _mainChatProviderId, value);
    }

    public ChatClaimStatus? ClaimStatus
    {
        get => _claimStatus;
        private set
        {
            if (SetProperty(ref _claimStatus, value))
            {
                OnPropertyChanged(nameof(ClaimBannerVisible));
                OnPropertyChanged(nameof(ClaimBannerText));
            }
        }
    }

    public bool ClaimBannerVisible => ClaimBannerState.IsVisible(_claimStatus);
    public string ClaimBannerText => ClaimBannerState.FormatText(_claimStatus);

    public Task RenewClaimAsync() => _claim?.RenewAsync(_currentChatId) ?? Task.CompletedTask;

    // ---- state ----

    public ObservableCollection<MessageViewModel> Messages { get; } = new();
    IReadOnlyList<IMessage> IChatSession.Messages => Messages;

    public ObservableCollection<SubChatItemViewModel> SubChatItems { get; } = new();

    public bool HasActiveSubChats => SubChatItems.Any(s => s.IsRunning);

    /// <summary>The work the CLI left running past its turns (sub-agents, scripts, processes).</summary>
    public ObservableCollection<BackgroundTaskViewModel> BackgroundTasks { get; } = new();

    /// <summary>Folds the CLI's task snapshot in: new tasks join, known ones update, vanished ones end.</summary>
    private void ApplyBackgroundTasks(IReadOnlyList<CliBackgroundTask> tasks)
    {
        foreach (var task in tasks)
        {
            var vm = BackgroundTasks.FirstOrDefault(b => b.TaskId == task.TaskId);
            if (vm == null) BackgroundTasks.Add(vm = new BackgroundTaskViewModel(task));
            else vm.Update(task);
            vm.UpdateElapsed();
        }
        foreach (var gone in BackgroundTasks.Where(b => tasks.All(t => t.TaskId != b.TaskId)))
            gone.MarkEndedByListRemoval();
    }

    public bool IsProcessing
    {
        get => _isProcessing;
        private set
        {
            if (SetProperty(ref _isProcessing, value))
            {
                SendCommand.RaiseCanExecuteChanged();
                CancelCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>True while a stored chat is being loaded into <see cref="Messages"/>.</summary>
    public bool IsRestoringHistory
    {
        get => _isRestoringHistory;
        private set => SetProperty(ref _isRestoringHistory, value);
    }

    public bool HasPendingControlRequest
    {
        get => _hasPendingControlRequest;
        private set
        {
            if (SetProperty(ref _hasPendingControlRequest, value)) OnPropertyChanged(nameof(HasPendingPermission));
        }
    }

    /// <summary>
    /// Where the chat's action bar stands: a question to answer or a permission to confirm (the turn
    /// waits on them), a turn running, a review round running, or ready.
    /// </summary>
    internal CtaState Cta => HasPendingQuestion ? CtaState.AnswerQuestion
        : HasPendingControlRequest ? CtaState.ConfirmOperation
        : IsProcessing ? CtaState.Processing
        : SubChatItems.Any(s => s.Type == SubChatItemType.Review && s.IsRunning) ? CtaState.Reviewing
        : CtaState.Ready;

    public string InputText
    {
        get => _inputText;
        set
        {
            if (SetProperty(ref _inputText, value ?? ""))
                SendCommand.RaiseCanExecuteChanged();
        }
    }

    public RelayCommand SendCommand { get; }
    public RelayCommand CancelCommand { get; }

    public bool UseReviewer { get; set; }
    public bool UseTester { get; set; }
    public bool AutoConfirmEnabled { get; set; }
    /// <summary>A team role's chat (its stored TeamRole): it runs as an executor, as on the daemon.</summary>
    public bool IsExecutorSession => _teamRole != null;
    /// <summary>True while the chat's todo list is on screen.</summary>
    public bool IsTodoSurfaceVisible { get; set; }
    public int UnreadTodos => _unreadTodos;
    public string RunningContextSummary => _runningContextSummary;
    public int LastSummarizedIndex => _lastSummarizedIndex;
    public IVectorMemory VectorMemory => Services.VectorMemory;

    // ---- sending ----

    /// <summary>
    /// Sends one user turn: the user message and an empty assistant message are added and the
    /// text goes to the CLI backend. Returns false when busy, empty, or the backend refused it.
    /// </summary>
    public bool SendMessage(string? text, bool systemTrigger = false)
    {
        if (IsProcessing || string.IsNullOrWhiteSpace(text)) return false;
        var sentText = text.Trim();
        if (systemTrigger) Messages.Add(new MessageViewModel(MessageRole.SystemTrigger, sentText));
        else _assembler.AddUserMessage(sentText);
        InputText = "";
        _turnChangedFiles.Clear();
        var provider = OpenAiMainProvider;
        // On an OpenAI-compatible provider the bridge begins the reply at its first event.
        if (provider == null || UsesExecutorAgent) _assembler.BeginAssistantMessage(ModelName);
        IsProcessing = true;
        Services.OnActiveChatActivity?.Invoke(_currentChatId);

        bool sent;
        try
        {
            sent = provider != null ? SendToOpenAi(provider, sentText) : CliService.SendMessage(sentText, systemTrigger: systemTrigger);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("CHAT_SEND", $"SendMessage threw: {ex.Message}");
            sent = false;
        }
        if (!sent)
            FailTurn("The message could not be sent to the CLI.");
        return sent;
    }

    /// <summary>
    /// Sends a message that came from outside the composer (a schedule, the phone). A visible one
    /// is also shown on the other connected devices (<see cref="RemoteMessageSent"/>). Throws when
    /// the chat cannot take it.
    /// </summary>
    public Task SendRemoteMessageAsync(string text, bool visible = true)
    {
        var dispatcher = Application.Current?.Dispatcher;
        bool sent = dispatcher == null || dispatcher.CheckAccess() ? SendMessage(text) : dispatcher.Invoke(() => SendMessage(text));
        if (!sent) return Task.FromException(new InvalidOperationException("The chat is busy or the CLI refused the message."));
        if (visible) RemoteMessageSent?.Invoke(text);
        return Task.CompletedTask;
    }

    /// <summary>Raised after a visible remote message was sent (the relay shows it on the phone).</summary>
    public event Action<string>? RemoteMessageSent;

    /// <summary>A deploy script this chat started failed: its output goes into the chat to be read and fixed.</summary>
    public void AddDeployScriptFailure(string scriptName, string output, DateTime startedAtUtc)
    {
        const int MaxTail = 4000;
        var tail = output.Length > MaxTail ? "…" + output[^MaxTail..] : output;
        AppendSystemNotification($"Deploy script \"{scriptName}\" (started {startedAtUtc.ToLocalTime():HH:mm}) failed:\n```\n{tail.TrimEnd()}\n```");
    }

    /// <summary>Puts a quote of a message (the message replied to, or its selected part) at the head of the composer.</summary>
    public void QuoteIntoInput(MessageViewModel message, string text, int? maxChars)
        => InputText = new QuotedMessage { Author = message.AuthorName ?? message.Role.ToString(), Text = text, Timestamp = message.Timestamp }
            .FormatForPrompt(maxChars) + InputText;

    /// <summary>Answers the pending permission request (allow or deny).</summary>
    public void RespondToControlRequest(bool allow)
    {
        if (_pendingControlRequestId == null) return;
        CliService.SendControlResponse(_pendingControlRequestId, allow ? "allow" : "deny",
            toolUseId: _pendingControlToolUseId, errorMessage: allow ? null : "Denied by the user");
        ClearPendingControlRequest();
    }

    private void ClearPendingControlRequest()
    {
        _pendingControlRequestId = null;
        _pendingControlToolUseId = null;
        if (_questionReply != null) _questionReply.HasQuestionGroup = false;
        _questionReply = null;
        PendingQuestion = null;
        HasPendingControlRequest = false;
    }

    /// <summary>Stops the running turn; the partial reply stays.</summary>
    public void CancelProcessing(bool suppressAutoCompactResume = false, bool discardEscalation = true)
    {
        if (!IsProcessing) return;
        _openAiCts?.Cancel();
        try { CliService.Cancel(isUserCancel: true); }
        catch (Exception ex) { DiagnosticLogger.Log("CHAT_CANCEL", ex.Message); }
        _assembler.HandleCompleted();
        EndTurn("Cancelled.");
    }

    /// <summary>Cancels the review sub-chats this chat runs.</summary>
    public void CancelReview(bool settleUserPending = true)
    {
        foreach (var item in SubChatItems.Where(s => s.Type == SubChatItemType.Review && s.IsRunning).ToList())
            item.RequestCancel();
    }

    public bool HasParkedReviewsForTrigger()
        => SubChatItems.Any(s => s.Type == SubChatItemType.Review && s.IsReviewGateParked);

    public bool HasLiveLimitInterruptLatch()
        => Services.LimitInterruptLatch?.Exists(_currentChatId) == true;

    private void CompleteTurn()
    {
        // A completion after the turn was cancelled has nothing left to end.
        if (!IsProcessing) return;
        var reply = _assembler.Current;
        _assembler.HandleCompleted();
        if (reply != null) RunReplyDetectors(reply);
        EndTurn(null);
        // The secretary reads the saved turn (it stays idle while its observation is switched off).
        if (CurrentChatId is { } chatId) Services.Secretary?.OnTurnCompleted(chatId);
        Services.Notification?.NotifyIfInactive();
        StartReviewIfDue();
    }

    /// <summary>
    /// Reads the finished reply's blocks: each experience-analyze block starts a post-analysis and
    /// each team-task block becomes a feature of this project's backlog; the blocks leave the shown text.
    /// </summary>
    private void RunReplyDetectors(MessageViewModel reply)
    {
        static string Clean(string text) => FeatureProposalDetector.Extract(ExperienceCaseDetector.Extract(text).CleanedText).Cleaned;
        var (text, triggers) = ExperienceCaseDetector.Extract(reply.Text);
        var (cleaned, proposals) = FeatureProposalDetector.Extract(text);
        if (triggers.Count == 0 && proposals.Count == 0) return;
        reply.Text = cleaned;
        foreach (var block in reply.ContentParts) block.Text = Clean(block.Text);
        foreach (var trigger in triggers) TriggerPostAnalysis(trigger.Summary, trigger.ErrorCount, trigger.TaskType);
        foreach (var proposal in proposals) Services.Backlog.AddFeature(_workingDirectory, proposal.RawIdea, _currentChatId, proposal.Priority);
        if (proposals.Count > 0) AppendSystemNotification($"{proposals.Count} team task(s) added to the backlog.");
    }

    private void FailTurn(string error)
    {
        // An error outside a turn (the CLI process died between turns) is only shown.
        if (!IsProcessing)
        {
            AppendSystemNotification(error);
            return;
        }
        _assembler.HandleError(error);
        EndTurn(null);
    }

    private void EndTurn(string? note)
    {
        if (note != null) AppendSystemNotification(note);
        // A request the ended turn left open has nobody waiting on it any more.
        if (HasPendingControlRequest) { _heldAnswer.Disarm(); ClearPendingControlRequest(); }
        IsProcessing = false;
        if (LinkedSubTab != null) LinkedSubTab.Title = Title;
        SaveChatHistory();
        TurnEnded?.Invoke(this);
        DeliverQueued();
    }

    // ---- notices and sub-chats ----

    /// <summary>Adds a system notice to the chat (from any thread).</summary>
    public void AppendSystemNotification(string text, InboxCorrelation? correlation = null,
        MessageAuthorKind? authorKind = null, string? authorName = null)
    {
        if (string.IsNullOrEmpty(text)) return;
        RunOnUI(() => Messages.Add(new MessageViewModel(MessageRole.System, text)
        {
            AuthorKind = authorKind ?? MessageAuthorKind.Owner,
            AuthorName = authorName,
        }));
    }

    void IChatSession.AppendSystemNotification(string text, InboxCorrelation? correlation)
        => AppendSystemNotification(text, correlation);

    /// <summary>A card telling that a guest changed files, with a revert action.</summary>
    public void AddGuestChangeCard(IReadOnlyList<string> changedPaths, Func<IReadOnlyList<string>, CancellationToken, Task<bool>> revert)
    {
        var text = "A guest changed " + changedPaths.Count + " file(s):\n" + string.Join("\n", changedPaths.Select(p => "  " + p));
        AppendSystemNotification(text);
        GuestRevert = revert;
    }

    /// <summary>Reverts the last guest change (the action of the guest change card).</summary>
    public Func<IReadOnlyList<string>, CancellationToken, Task<bool>>? GuestRevert { get; private set; }

    public void AddThinkingEvent(ThinkingEvent evt)
    {
        var target = _assembler.Current ?? Messages.LastOrDefault(m => m.IsAssistant);
        target?.AddThinkingEvent(evt);
    }

    public void AddDelegatedSubChatItem(SubChatItemViewModel item)
    {
        if (SubChatItems.Contains(item)) return;
        SubChatItems.Add(item);
        OnPropertyChanged(nameof(HasActiveSubChats));
        SubChatItemAdded?.Invoke(item);
    }

    public void ExecuteDismissSubChatItem(SubChatItemViewModel item)
    {
        if (item.IsRunning)
        {
            item.RequestCancel();
            // A cancelled session does not self-terminate: a non-review one is interrupted and destroyed.
            if (!item.IsReview) { item.Interrupt(null); item.StopSession(); }
        }
        if (!SubChatItems.Remove(item)) return;
        OnPropertyChanged(nameof(HasActiveSubChats));
        SubChatItemRemoved?.Invoke(item);
    }

    /// <summary>Starts a sub-chat that investigates the failed item's output.</summary>
    public void ExecuteInvestigateSubChat(SubChatItemViewModel item)
    {
        var prompt = $"Investigate why the sub-chat \"{item.Title}\" ended as it did:\n\n{item.Output}";
        if (IsProcessing) InputText = prompt;
        else SendMessage(prompt);
    }

    /// <summary>Shows a review sub-chat's conversation in its own window.</summary>
    public void ExecuteOpenReviewSubChat(SubChatItemViewModel item)
    {
        var window = new QuaraLia.Views.SubChatWindow();
        window.SetReviewSession(item);
        window.Owner = Application.Current?.MainWindow;
        window.Show();
    }

    public void RequestSaveExpertiseDocument(DigestDocument doc) => SaveExpertiseDocumentRequested?.Invoke(doc);

    // ---- IChatSession bookkeeping ----

    public void IncrementUnreadTodos()
    {
        _unreadTodos++;
        OnPropertyChanged(nameof(UnreadTodos));
    }

    private ExperienceCaseCreatorService? _caseCreator;

    /// <summary>
    /// Starts the post-analysis (ExperienceCaseCreatorService) of the conversation so far: it decides
    /// whether it makes an experience case of this project and writes it. One runs at a time.
    /// </summary>
    public void TriggerPostAnalysis(string summary, int errorCount = 0, string taskType = "general")
    {
        DiagnosticLogger.Log("POST_ANALYSIS", $"{_currentChatId}: {taskType}, {errorCount} error(s): {summary}");
        var claudeExe = CliService.ClaudeExePath;
        if (string.IsNullOrEmpty(_workingDirectory) || string.IsNullOrEmpty(claudeExe)) return;
        if (_caseCreator == null)
        {
            _caseCreator = new ExperienceCaseCreatorService();
            _caseCreator.OnCompleted += r => RunOnUI(() =>
            {
                if (r.CaseId != null) AppendSystemNotification($"Experience case {r.CaseId} created: {r.CaseFilePath}");
            });
            _caseCreator.OnError += e => RunOnUI(() => AppendSystemNotification(e));
        }
        _caseCreator.Configure(claudeExe, _workingDirectory);
        var conversation = string.Join("\n\n", Messages.Where(m => m.IsUser || m.IsAssistant).TakeLast(10)
            .Select(m => $"{(m.IsUser ? "User" : "Assistant")}: {m.Text}"));
        var similar = Services.VectorMemory?.Search(_workingDirectory, summary, 5).Select(r => $"[{r.SourceId}] {r.Text}") ?? [];
        _caseCreator.StartAnalysis($"{summary} (task type: {taskType}, errors: {errorCount})", conversation,
            ReadOrEmpty(QuaraLia.Core.Services.Experience.ExperienceBriefs.IndexPath(_workingDirectory)), string.Join("\n\n", similar));
    }

    /// <summary>Set when the project context changed since the digest was last built.</summary>
    public bool ContextDigestDirty { get; set; }

    public void MarkContextDigestDirty() => ContextDigestDirty = true;

    public void UpdateRunningContextSummary(string summary, int newLastSummarizedIndex)
    {
        _runningContextSummary = summary ?? "";
        _lastSummarizedIndex = newLastSummarizedIndex;
        OnPropertyChanged(nameof(RunningContextSummary));
        OnPropertyChanged(nameof(LastSummarizedIndex));
    }

    /// <summary>The next turn starts a fresh CLI session, so the preamble is sent again.</summary>
    public void InvalidatePreamble() => CliService.ClearSessionForContextRebuild();

    public void UpdateTaskIndicator() => OnPropertyChanged(nameof(UnreadTodos));

    private ExperienceMaintenanceService? _maintenance;

    /// <summary>
    /// Starts the Analyzer's maintenance pass over this project's experience library. Returns
    /// "started", or why not: "no_workdir", "no_claude", "rate_limited" (5 min between passes).
    /// </summary>
    public string TriggerMaintenance()
    {
        if (string.IsNullOrEmpty(_workingDirectory)) return "no_workdir";
        var claudeExe = CliService.ClaudeExePath;
        if (string.IsNullOrEmpty(claudeExe)) return "no_claude";
        var settings = Services.Settings;
        if (DateTime.UtcNow - (settings.LastExperienceMaintenanceUtc ?? DateTime.MinValue) < TimeSpan.FromMinutes(5))
            return "rate_limited";
        settings.LastExperienceMaintenanceUtc = DateTime.UtcNow;

        if (_maintenance == null)
        {
            _maintenance = new ExperienceMaintenanceService();
            _maintenance.OnCompleted += r => RunOnUI(() => AppendSystemNotification("Experience maintenance: " + r.Report));
            _maintenance.OnError += e => RunOnUI(() => AppendSystemNotification(e));
        }
        _maintenance.Configure(claudeExe, _workingDirectory);
        var similarity = Services.VectorMemory is { } vectors
            ? ExperienceMaintenanceService.BuildSimilarityReport(vectors, _workingDirectory)
            : "Similarity analysis not available.";
        _maintenance.StartMaintenance(
            ExperienceMaintenanceService.LoadAllCases(_workingDirectory),
            ReadOrEmpty(QuaraLia.Core.Services.Experience.ExperienceBriefs.RulesPath(_workingDirectory)),
            ReadOrEmpty(QuaraLia.Core.Services.Experience.ExperienceBriefs.IndexPath(_workingDirectory)),
            similarity);
        return "started";
    }

    private static string ReadOrEmpty(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

    // ---- persistence ----

    /// <summary>Writes the chat to the history store (nothing is written for an empty chat).</summary>
    public void SaveChatHistory(bool persistTabs = true)
    {
        if (Messages.Count == 0) return;
        // Messages get their sequence numbers when first stored, in order after the highest one.
        long nextSeq = Messages.Max(m => m.Seq) + 1;
        foreach (var m in Messages)
            if (m.Seq == 0) m.Seq = nextSeq++;
        // A transient IO failure loses this one save; anything else is a bug and propagates.
        SafeIo.TryRun(() =>
            Services.ChatHistory.Save(new ChatHistoryEntry
            {
                LastAssignedSeq = nextSeq - 1,
                Id = _currentChatId,
                Title = Title,
                ProjectPath = string.IsNullOrEmpty(_workingDirectory) ? null : _workingDirectory,
                TeamRole = _teamRole,
                CreatedAt = _createdAt,
                RunningContextSummary = _runningContextSummary,
                LastSummarizedIndex = _lastSummarizedIndex,
                Messages = Messages.Select(ToChatMessage).ToList(),
            }), $"chat {_currentChatId}");
        if (persistTabs) HistorySaved?.Invoke();
    }

    /// <summary>Raised after a save that asked to persist the open tabs too.</summary>
    internal event Action? HistorySaved;

    /// <summary>Loads a stored chat into this session (the id becomes the current chat id).</summary>
    public void LoadChat(string chatId)
    {
        var entry = Services.ChatHistory.Load(chatId);
        CurrentChatId = chatId;
        if (entry == null) return;
        IsRestoringHistory = true;
        try
        {
            Messages.Clear();
            _createdAt = entry.CreatedAt == default ? DateTime.Now : entry.CreatedAt;
            _title = entry.Title;
            _teamRole = entry.TeamRole;
            _runningContextSummary = entry.RunningContextSummary ?? "";
            _lastSummarizedIndex = entry.LastSummarizedIndex;
            if (!string.IsNullOrEmpty(entry.ProjectPath) && string.IsNullOrEmpty(_workingDirectory))
                WorkingDirectory = entry.ProjectPath;
            foreach (var msg in entry.Messages ?? new List<ChatMessage>())
                Messages.Add(MessageVmFactory.FromStored(msg));
        }
        finally
        {
            IsRestoringHistory = false;
        }
        OnPropertyChanged(nameof(Title));
        _ = _claim?.AcquireAsync(chatId);
    }

    /// <summary>
    /// Reconcile tick (GuiReconcileCoordinator): re-reads the stored history, lets unsaved rows
    /// that it already holds take their stored sequence numbers, and runs the structural anomaly
    /// inspector over the rows shown against it. Skipped mid-turn, while restoring and once closed.
    /// </summary>
    public async Task ReconcileFromCanonAsync()
    {
        if (IsProcessing || IsRestoringHistory || IsDisposed) return;
        var chatId = _currentChatId;
        var entry = await Task.Run(() => Services.ChatHistory.Load(chatId));
        // The chat may have moved on while the history was read.
        if (entry == null || chatId != _currentChatId || IsProcessing || IsDisposed) return;

        var canon = entry.Messages;
        var existing = Messages.Select(m => (m.Role, m.Timestamp,
            Key: TextKey(m.Text, m.ToolUses.Select(t => t.ToolUseId)), m.Seq,
            ToolId: m.ToolUses.FirstOrDefault()?.ToolUseId ?? "")).ToList();
        var plan = BuildReconcilePlan(existing, canon);
        foreach (var (room, _, seq, _) in plan.ToAdopt)
            Messages[room].Seq = seq;

        var anomalies = ChatStructuralAnomalyDetector.Detect(existing, canon, plan, canonIsFullTranscript: true);
        var rollupDue = ChatAnomalyStats.RecordTick();
        if (anomalies.Count > 0)
        {
            ChatAnomalyStats.RecordHit(anomalies.Count, ChatStructuralAnomalyDetector.WorstLayer(anomalies), anomalies.Any(a => a.Confirmed));
            foreach (var a in ChatAnomalyStats.RecordDistinct(chatId, anomalies))
                DiagnosticLogger.Log("RECONCILE_ANOMALY",
                    $"{chatId}: {a.Kind} layer={a.Layer} count={a.Count} confirmed={a.Confirmed} key=\"{a.TextKeyPreview}\"");
        }
        if (rollupDue)
        {
            DiagnosticLogger.Log("RECONCILE_ANOMALY", ChatAnomalyStats.FormatRollup());
            AnomalyStatsPersister.Flush();
        }
    }

    /// <summary>The persisted form of a message (the inverse of MessageVmFactory.FromStored).</summary>
    public static ChatMessage ToChatMessage(MessageViewModel vm) => new()
    {
        Role = vm.Role,
        Text = vm.Text,
        Timestamp = vm.Timestamp,
        Seq = vm.Seq,
        AuthorKind = vm.AuthorKind,
        AuthorName = vm.AuthorName,
        CompletionSummary = vm.CompletionSummary,
        ThinkingText = vm.ThinkingText,
        OriginalText = vm.OriginalText,
        IsArchived = vm.IsArchived,
        IsLiked = vm.IsLiked,
        IsBookmarked = vm.IsBookmarked,
        MediaRefs = vm.MediaRefs,
        ToolUses = vm.ToolUses.Select(ToToolUseInfo).ToList(),
        ThinkingEvents = vm.HasThinkingEvents ? vm.ThinkingEvents.ToList() : null,
        OrderedContent = vm.OrderedContent.Count == 0 ? null : vm.OrderedContent.Select(b => new AssistantContentBlock
        {
            BlockType = b.BlockType,
            Text = b.BlockType == AssistantBlockType.Text ? b.Text : null,
            ThinkingText = b.ThinkingText,
            ToolUse = b.ToolUse == null ? null : ToToolUseInfo(b.ToolUse),
        }).ToList(),
    };

    private static ToolUseInfo ToToolUseInfo(ToolUseViewModel t) => new()
    {
        ToolName = t.ToolName,
        ToolUseId = t.ToolUseId,
        Input = t.Input,
        Summary = t.Summary,
        Output = t.Output,
    };

    /// <summary>True once the chat was shut down (its tab closed).</summary>
    public bool IsDisposed { get; private set; }

    /// <summary>
    /// Sends a message the system wrote (a revive, a delegated result, an inbox delivery) as the
    /// next turn. While a turn runs it waits in the queued inbox and goes out when the turn ends.
    /// A refused send fails; <paramref name="rethrowOnFailure"/> turns that into an exception.
    /// </summary>
    public Task TriggerSystemMessageAsync(string text, bool rethrowOnFailure = false, InboxCorrelation? correlation = null,
        string? notificationId = null, string? projectPath = null, MessageAuthorKind? authorKind = null, string? authorName = null)
    {
        bool Deliver()
        {
            if (IsProcessing)
            {
                _queuedInbox.Add(new QueuedSystemMessage(notificationId ?? Guid.NewGuid().ToString("N"), text, correlation, DateTime.UtcNow));
                return true;
            }
            return SendMessage(text, systemTrigger: true);
        }
        var dispatcher = Application.Current?.Dispatcher;
        bool accepted = dispatcher == null || dispatcher.CheckAccess() ? Deliver() : dispatcher.Invoke(Deliver);
        if (!accepted && rethrowOnFailure)
            return Task.FromException(new InvalidOperationException("The chat could not take the system message."));
        return Task.CompletedTask;
    }

    /// <summary>The system messages waiting for the running turn to end.</summary>
    public IReadOnlyList<InboxItem> SnapshotQueuedInbox()
        => _queuedInbox.Select(q => new InboxItem(q.Id, "queued", q.Correlation?.SourceKind.ToString(), q.Correlation?.FeatureId,
            q.Correlation?.EscalationSessionId, InboxItem.MakePreview(q.Text), q.CreatedAtUtc.ToString("o"), false, _currentChatId, q.Text)).ToList();

    public int RemoveQueuedByIds(IReadOnlyCollection<string?>? ids)
        => ids == null ? 0 : _queuedInbox.RemoveAll(q => ids.Contains(q.Id));

    public int RemoveQueuedByCorrelation(Func<InboxCorrelation?, bool> match)
        => _queuedInbox.RemoveAll(q => match(q.Correlation));

    /// <summary>Sends the oldest queued system message, if any (after a turn ended).</summary>
    private void DeliverQueued()
    {
        if (IsProcessing || _queuedInbox.Count == 0) return;
        var next = _queuedInbox[0];
        _queuedInbox.RemoveAt(0);
        SendMessage(next.Text, systemTrigger: true);
    }

    /// <summary>A system message waiting for the running turn to end.</summary>
    private sealed record QueuedSystemMessage(string Id, string Text, InboxCorrelation? Correlation, DateTime CreatedAtUtc);

    /// <summary>
    /// Starts the visible context over: the conversation so far is archived (system notices stay),
    /// the running summary is cleared, and the next turn starts a new CLI session.
    /// </summary>
    public void ResetVisibleContext()
    {
        foreach (var m in Messages)
            if (m.Role is not (MessageRole.System or MessageRole.SystemTrigger)) m.IsArchived = true;
        int coverable = Messages.Count(m => m.IsUser || m.IsAssistant);
        UpdateRunningContextSummary("", coverable - 1);
        CliService.ClearSessionForContextRebuild();
        CliService.ResetSessionSync();
        SaveChatHistory();
    }

    /// <summary>Stops the CLI process and releases the claim (tab close / app exit).</summary>
    public void Shutdown()
    {
        IsDisposed = true;
        SaveChatHistory();
        Services.Usage.OnRateLimitChanged -= OnRateLimitChanged;
        _maintenance?.Dispose();
        _caseCreator?.Dispose();
        _activeReview?.Dispose();
        _activeTest?.Dispose();
        _openAiCts?.Cancel();
        _openAiBridge?.Dispose();
        AnomalyStatsPersister.Flush();
        try { CliService.StopSession(); }
        catch (Exception ex) { DiagnosticLogger.Log("CHAT_STOP", ex.Message); }
        _ = _claim?.ReleaseAsync(_currentChatId);
    }
}
