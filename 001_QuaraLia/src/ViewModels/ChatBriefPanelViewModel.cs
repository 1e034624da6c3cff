using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;
using QuaraLia.Services;

namespace QuaraLia.ViewModels
{
    /// <summary>
    /// View model for the per-chat Brief panel: shows the stored brief for the current
    /// chat, its freshness, generation on request or automatically, the secretary's
    /// history notices for the chat, and the Brief / Secretary tab selection.
    ///
    /// Storage lives in <see cref="ChatBriefStorageService"/>; this VM owns only
    /// presentation state.
    /// </summary>
    public class ChatBriefPanelViewModel : ViewModelBase
    {
        private readonly Func<string?> _chatIdProvider;
        private ChatBriefStorageService? _chatBriefStorage;
        private ChatBriefService? _chatBriefService;
        private ChatHistoryService? _chatHistory;
        // Panel-state settings: the settings snapshot and the service that persists it.
        private SettingsService? _settingsService;
        private AppSettings? _settings;
        private SecretaryColdCatchUpStore? _coldCatchUpStore;
        // True once a re-check has been requested for the current chat — after the
        // first request we don't offer another button until the chat changes.
        // Resets on chat switch (ReloadBrief does it).
        private bool _recheckRequested;
        private bool _canRecheckHistory;
        private bool _isRechecking;
        // Dismiss-notice action — mirrors the Re-check plumbing: eligibility flag +
        // single-flight guard.
        private bool _canDismissHistory;
        private bool _isDismissing;

        // Panel state. Backing field initial-false is just a safe value before shell activation; the
        // persisted value is applied in OnActivatedAsync. Once the user toggles, we write through to
        // AppSettings.ChatBriefPanelCollapsed so the choice survives reload.
        private bool _isExpanded;
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // UserToggled must be set before PersistPanelState, because that method writes
                // ChatBriefPanelCollapsed only once UserToggled is true. Hydration in
                // OnActivatedAsync writes _isExpanded directly, so it neither marks a user toggle
                // nor persists.
                if (SetProperty(ref _isExpanded, value))
                {
                    if (_settings is not null)
                    {
                        _settings.ChatBriefPanelUserToggled = true;
                    }
                    PersistPanelState();
                }
            }
        }

        /// <summary>
        /// True when the persisted state records an explicit user choice — either a
        /// panel toggle (ChatBriefPanelUserToggled) or a value distinguishable
        /// from the never-toggled default (ChatBriefPanelCollapsed == false). Until
        /// then the panel's expanded state is not a user choice and activation must
        /// not apply it. ChatBriefPanelUserToggled is set by the IsExpanded setter.
        /// </summary>
        private bool HasUserPanelPreference => _settings is not null
            && (_settings.ChatBriefPanelUserToggled || !_settings.ChatBriefPanelCollapsed);

        // ----------------------------------------------------------------
        // Tab state (Brief / Secretary). Persisted via AppSettings.ChatBriefPanelTab
        // through the same PersistPanelState path as IsExpanded.
        // ----------------------------------------------------------------

        private const string TabBrief = "brief";
        private const string TabSecretary = "secretary";

        /// <summary>
        /// Only "secretary", case-insensitively, selects the Secretary tab. Null, empty and any
        /// other stored value fall back to the Brief tab.
        /// </summary>
        private static string NormalizeTab(string? tab)
            => string.Equals(tab, TabSecretary, StringComparison.OrdinalIgnoreCase) ? TabSecretary : TabBrief;

        /// <summary>True when the Brief tab is the active tab (so the existing per-chat brief content shows).</summary>
        public bool IsBriefTabSelected => _selectedTab != TabSecretary;

        /// <summary>True when the Secretary tab is the active tab (so the system-wide Secretary control shows).</summary>
        public bool IsSecretaryTabSelected => _selectedTab == TabSecretary;

        /// <summary>
        /// The system-wide Secretary sub-view-model. Null until WireServices supplies it.
        /// </summary>
        public SecretaryTabViewModel? Secretary { get; private set; }

        private string _selectedTab = TabBrief;

        private void SelectTab(string? tab)
        {
            var normalized = NormalizeTab(tab);
            // Selecting the already-active tab returns early, so it neither raises notifications
            // nor saves settings.
            if (string.Equals(_selectedTab, normalized, StringComparison.Ordinal))
            {
                return;
            }
            _selectedTab = normalized;
            OnPropertyChanged(nameof(IsBriefTabSelected));
            OnPropertyChanged(nameof(IsSecretaryTabSelected));
            PersistPanelState();
        }

        // ----------------------------------------------------------------
        // Brief content state
        // ----------------------------------------------------------------

        public ObservableCollection<ChatBriefSection> BriefSections { get; } = new();

        public bool HasBrief => BriefSections.Count > 0;

        // Seq watermark of the brief currently shown; 0 when no brief is shown.
        private int _lastBriefGeneratedAtSeq;

        // Number of chat messages with seq > brief.GeneratedAtSeq. 0 when there's no
        // brief or the brief is fresh. Note: this is a seq delta, not a count of
        // LLM-consumable messages, so the displayed number can overstate the
        // human-perceived delta for tool-heavy chats.
        private int _newMessagesSinceBrief;
        public int NewMessagesSinceBrief
        {
            get => _newMessagesSinceBrief;
            private set
            {
                if (SetProperty(ref _newMessagesSinceBrief, value))
                {
                    UpdateFreshnessText();
                }
            }
        }

        // Human-readable freshness label, e.g. "12 new messages since".
        // Bound from the view rather than recomputed there.
        private string _briefFreshnessText = string.Empty;
        public string BriefFreshnessText
        {
            get => _briefFreshnessText;
            private set => SetProperty(ref _briefFreshnessText, value);
        }

        // Local time of the brief's generation ("HH:mm"). The underlying
        // ChatBrief.GeneratedAt is converted to local time for display only.
        private string _briefGeneratedAtText = string.Empty;
        public string BriefGeneratedAtText
        {
            get => _briefGeneratedAtText;
            private set => SetProperty(ref _briefGeneratedAtText, value);
        }

        public bool HasFreshnessInfo => NewMessagesSinceBrief > 0 || !string.IsNullOrEmpty(BriefGeneratedAtText);

        // ----------------------------------------------------------------
        // Generate-cost clarity. The brief is produced by a model call, so the panel
        // names the model that will receive this chat's messages.
        // ----------------------------------------------------------------

        public bool CanRefreshBrief => _chatBriefService is not null && !string.IsNullOrEmpty(_chatIdProvider());

        // Target-model line exposed to the view.
        private string _briefTargetText = string.Empty;
        public string BriefTargetText
        {
            get => _briefTargetText;
            private set
            {
                if (SetProperty(ref _briefTargetText, value))
                {
                    OnPropertyChanged(nameof(HasBriefTarget));
                }
            }
        }

        public bool HasBriefTarget => !string.IsNullOrEmpty(_briefTargetText);

        // Empty-state copy: names the model instead of only describing the input
        // chat. Resolved alongside the target line.
        private string _briefEmptyExplanation = string.Empty;
        public string BriefEmptyExplanation
        {
            get => _briefEmptyExplanation;
            private set => SetProperty(ref _briefEmptyExplanation, value);
        }

        // ----------------------------------------------------------------
        // Secretary history-disclosure state — transparency about cold catch-up for
        // THIS chat. Populated by UpdateHistoryDisclosureAsync reading the
        // per-conversation cold catch-up entry. Empty when there is no entry or the
        // chat is fully examined.
        // ----------------------------------------------------------------

        // Transient status line (request confirmation / error text) shown in the
        // history strip; purely in-memory, never persisted.
        private string _recheckStatusText = string.Empty;

        private string _secretaryHistoryDisclosure = string.Empty;
        public string SecretaryHistoryDisclosure
        {
            get => _secretaryHistoryDisclosure;
            private set
            {
                if (SetProperty(ref _secretaryHistoryDisclosure, value))
                {
                    OnPropertyChanged(nameof(HasHistoryDisclosure));
                    OnPropertyChanged(nameof(ShowBriefHistoryBanner));
                }
            }
        }

        /// <summary>
        /// True when the current chat has cold-catch-up history notes to surface
        /// (the secretary hit a read error, advanced past part of the history without
        /// reading it, or hasn't finished examining this chat's history yet).
        /// </summary>
        public bool HasHistoryDisclosure => !string.IsNullOrEmpty(_secretaryHistoryDisclosure);

        /// <summary>True when this chat has a skip the explicit re-check action can act on.</summary>
        public bool CanRecheckHistory
        {
            get => _canRecheckHistory;
            private set
            {
                if (SetProperty(ref _canRecheckHistory, value))
                {
                    RecheckHistoryCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// True when this chat carries an Incomplete entry the Dismiss notice action
        /// can clear. Derived at the same refresh as CanRecheckHistory: entry
        /// exists, is not InProgress, carries an Incomplete span, no re-check has
        /// been requested for this chat.
        /// </summary>
        public bool CanDismissHistory
        {
            get => _canDismissHistory;
            private set
            {
                if (SetProperty(ref _canDismissHistory, value))
                {
                    DismissHistoryCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>True when there's a transient re-check status line to show.</summary>
        public bool HasRecheckStatus => !string.IsNullOrEmpty(_recheckStatusText);

        /// <summary>Transient status line below the notice strip (request confirmation / friendly error).</summary>
        public string RecheckStatusText
        {
            get => _recheckStatusText;
            private set
            {
                if (SetProperty(ref _recheckStatusText, value))
                {
                    OnPropertyChanged(nameof(HasRecheckStatus));
                }
            }
        }

        // ----------------------------------------------------------------
        // Generation state
        // ----------------------------------------------------------------

        private bool _isGeneratingBrief;
        public bool IsGeneratingBrief
        {
            get => _isGeneratingBrief;
            private set
            {
                if (SetProperty(ref _isGeneratingBrief, value))
                {
                    OnPropertyChanged(nameof(CanRefreshBrief));
                    RefreshBriefCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private string _briefErrorText = string.Empty;
        public string BriefErrorText
        {
            get => _briefErrorText;
            private set
            {
                if (SetProperty(ref _briefErrorText, value))
                {
                    OnPropertyChanged(nameof(HasBriefError));
                }
            }
        }

        public bool HasBriefError => !string.IsNullOrEmpty(BriefErrorText);

        private int _historyDisclosureGeneration;

        /// <summary>
        /// True when there is a brief AND the secretary notice strip should also show.
        /// Pulled out as a single property so the empty-state copy ("No brief yet…")
        /// doesn't coexist with the notices shown alongside a brief.
        /// </summary>
        public bool ShowBriefHistoryBanner => HasBrief && HasHistoryDisclosure;

        private void RaiseBriefPresenceChanged()
        {
            OnPropertyChanged(nameof(HasBrief));
            OnPropertyChanged(nameof(ShowBriefHistoryBanner));
        }

        public RelayCommand TogglePanelCommand { get; }
        public RelayCommand ClosePanelCommand { get; }
        public RelayCommand RefreshBriefCommand { get; }
        public RelayCommand RecheckHistoryCommand { get; }
        public RelayCommand DismissHistoryCommand { get; }
        public RelayCommand SelectBriefTabCommand { get; }
        public RelayCommand SelectSecretaryTabCommand { get; }

        /// <summary>
        /// Services and settings are supplied later through <see cref="WireServices"/>. Hydrating
        /// <c>IsExpanded</c> is deferred to <see cref="OnActivatedAsync"/> since <c>_settings</c> isn't
        /// populated at construction.
        /// </summary>
        public ChatBriefPanelViewModel(Func<string?> chatIdProvider)
        {
            _chatIdProvider = chatIdProvider;
            _isExpanded = false;
            TogglePanelCommand = new RelayCommand(_ => IsExpanded = !IsExpanded);
            ClosePanelCommand = new RelayCommand(_ => IsExpanded = false);
            RefreshBriefCommand = new RelayCommand(
                _ => { _ = RefreshBriefAsync(); },
                _ => CanRefreshBrief && !IsGeneratingBrief);
            RecheckHistoryCommand = new RelayCommand(
                _ => { _ = RecheckHistoryAsync(); },
                _ => CanRecheckHistory && !_isRechecking);
            DismissHistoryCommand = new RelayCommand(
                _ => { _ = DismissHistoryAsync(); },
                _ => CanDismissHistory && !_isDismissing);
            SelectBriefTabCommand = new RelayCommand(_ => SelectTab(TabBrief));
            SelectSecretaryTabCommand = new RelayCommand(_ => SelectTab(TabSecretary));
        }

        /// <summary>
        /// Wire the chat-history + settings services so generation/refresh can run and persisted
        /// panel state can be read/written. Fetching the brief is intentionally NOT done here — it
        /// happens lazily on activation (<see cref="OnActivatedAsync"/>).
        /// </summary>
        internal void WireServices(
            ChatBriefStorageService chatBriefStorage,
            ChatBriefService chatBriefService,
            ChatHistoryService chatHistory,
            SettingsService settingsService,
            AppSettings settings,
            SecretaryColdCatchUpStore? coldCatchUpStore = null,
            SecretaryTabViewModel? secretary = null)
        {
            _chatBriefStorage = chatBriefStorage;
            _chatBriefService = chatBriefService;
            _chatHistory = chatHistory;
            _settingsService = settingsService;
            _settings = settings;
            _coldCatchUpStore = coldCatchUpStore;
            if (secretary is not null)
            {
                Secretary = secretary;
                OnPropertyChanged(nameof(Secretary));
            }
            // The persisted tab is applied straight to the field and not through SelectTab, so
            // wiring does not write settings back.
            _selectedTab = NormalizeTab(_settings?.ChatBriefPanelTab);
            OnPropertyChanged(nameof(IsBriefTabSelected));
            OnPropertyChanged(nameof(IsSecretaryTabSelected));
            OnPropertyChanged(nameof(CanRefreshBrief));
            RefreshBriefCommand.RaiseCanExecuteChanged();
            UpdateBriefTarget();
        }

        private void UpdateBriefTarget()
        {
            var resolved = _chatBriefService?.ResolveTargetModel();
            // With no resolved model, the target line stays empty and HasBriefTarget turns false.
            BriefTargetText = string.IsNullOrEmpty(resolved) ? string.Empty : "sends this chat to: " + resolved;
            BriefEmptyExplanation = string.IsNullOrEmpty(resolved)
                ? "No brief yet. Generating one makes a model call that sends this chat through the secretary role."
                : $"No brief yet. Generating one makes a model call that sends this chat to {resolved} through the {TabSecretary} role.";
        }

        /// <summary>
        /// Populate <see cref="SecretaryHistoryDisclosure"/> from the current chat's
        /// cold catch-up entry, read from the per-conversation cold catch-up
        /// store. Bumps a generation counter so a slow read for chat A can't overwrite
        /// the disclosure for chat B if the user has switched chats.
        /// </summary>
        internal async Task UpdateHistoryDisclosureAsync()
        {
            var store = _coldCatchUpStore;
            var chatId = _chatIdProvider();
            // Each call takes a new generation number. Only the latest call may write the
            // disclosure, even when the chat is the same.
            var generation = ++_historyDisclosureGeneration;

            if (store is null || string.IsNullOrEmpty(chatId))
            {
                SecretaryHistoryDisclosure = string.Empty;
                CanRecheckHistory = false;
                CanDismissHistory = false;
                RecheckStatusText = string.Empty;
                return;
            }

            SecretaryColdCatchUpEntry? entry;
            try
            {
                // The store read runs off the UI thread. ConfigureAwait(true) resumes on the
                // captured context, so the property sets below raise their notifications there.
                entry = await Task.Run(() => store.TryGet(chatId)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("CHATBRIEF", $"History disclosure probe failed: {ex.Message}");
                // A failed read clears the disclosure only if this call is still the latest and
                // the chat is unchanged.
                if (generation != _historyDisclosureGeneration) return;
                if (!string.Equals(_chatIdProvider(), chatId, StringComparison.Ordinal)) return;
                SecretaryHistoryDisclosure = string.Empty;
                CanRecheckHistory = false;
                CanDismissHistory = false;
                RecheckStatusText = string.Empty;
                return;
            }

            if (generation != _historyDisclosureGeneration) return;
            if (!string.Equals(_chatIdProvider(), chatId, StringComparison.Ordinal)) return;
            SecretaryHistoryDisclosure = BuildHistoryDisclosure(entry);
            // Re-check is offered for Incomplete or ReadError spans, but Dismiss only for
            // Incomplete ones. Both stay off while the catch-up is InProgress and after a re-check
            // request for this chat, because _recheckRequested is reset only on a chat switch.
            var recheckEligible = entry is { InProgress: false } &&
                entry.SkippedSpans.Any(s =>
                    s.Reason == SecretaryColdSpanReason.Incomplete ||
                    s.Reason == SecretaryColdSpanReason.ReadError);
            CanRecheckHistory = recheckEligible && !_recheckRequested;
            CanDismissHistory = entry is { InProgress: false } &&
                entry.SkippedSpans.Any(s => s.Reason == SecretaryColdSpanReason.Incomplete) &&
                !_recheckRequested;
            // The status line is cleared only when the entry is gone. When an entry exists, the
            // "Re-check requested" line set just before this method runs in RecheckHistoryAsync
            // must survive the re-derive.
            if (entry is null)
            {
                RecheckStatusText = string.Empty;
            }
        }

        /// <summary>
        /// Fire-and-forget explicit re-check of the current chat's earlier history —
        /// hands the chat id to the secretary's re-check command.
        /// </summary>
        internal async Task RecheckHistoryAsync()
        {
            if (_isRechecking) return;
            var chatId = _chatIdProvider();
            if (string.IsNullOrEmpty(chatId)) return;
            var reportDir = _coldCatchUpStore?.Dir;
            if (reportDir is null) return;   // no configured dir — command unreachable
            _isRechecking = true;
            RecheckHistoryCommand.RaiseCanExecuteChanged();
            try
            {
                // Routed through SecretaryRecheckCommand so the request format
                // lives in exactly one place.
                var inputJson = JsonSerializer.Serialize(
                    new System.Collections.Generic.Dictionary<string, string> { ["chatId"] = chatId });
                var result = await Task.Run(() =>
                    SecretaryRecheckCommand.Run(reportDir, inputJson)).ConfigureAwait(true);
                // If the chat changed meanwhile, nothing is shown and _recheckRequested stays
                // false, so the new chat is not affected.
                if (!string.Equals(_chatIdProvider(), chatId, StringComparison.Ordinal)) return;
                if (result.Error is not null)
                {
                    RecheckStatusText = "Re-check couldn't be requested — please try again.";
                    DiagnosticLogger.Log("CHATBRIEF", $"Re-check rejected for {chatId}: {result.Error}");
                    return;
                }
                // Disable the button after the first request; it re-arms only when
                // the chat changes.
                _recheckRequested = true;
                RecheckStatusText = "Re-check requested — the secretary will re-examine this chat on its next pass.";
                // Eligibility depends on _recheckRequested, so re-derive the buttons.
                await UpdateHistoryDisclosureAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("CHATBRIEF", $"Re-check failed: {ex.Message}");
            }
            finally
            {
                _isRechecking = false;
                RecheckHistoryCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Fire-and-forget explicit dismissal of the notice for this chat's Incomplete
        /// cold-catch-up span, through the secretary's dismiss command.
        /// </summary>
        internal async Task DismissHistoryAsync()
        {
            if (_isDismissing) return;
            var chatId = _chatIdProvider();
            if (string.IsNullOrEmpty(chatId)) return;
            var reportDir = _coldCatchUpStore?.Dir;
            if (reportDir is null) return;   // no configured dir — command unreachable
            _isDismissing = true;
            DismissHistoryCommand.RaiseCanExecuteChanged();
            try
            {
                // Routed through SecretaryDismissBurnedSpanCommand so the request
                // format lives in one place.
                var inputJson = JsonSerializer.Serialize(
                    new System.Collections.Generic.Dictionary<string, string> { ["chatId"] = chatId });
                var result = await Task.Run(() =>
                    SecretaryDismissBurnedSpanCommand.Run(reportDir, inputJson)).ConfigureAwait(true);
                // Same chat guard as the re-check path: a result for a chat no longer shown
                // updates nothing.
                if (!string.Equals(_chatIdProvider(), chatId, StringComparison.Ordinal)) return;
                if (result.Error is not null)
                {
                    RecheckStatusText = "Couldn't dismiss this notice — please try again.";
                    DiagnosticLogger.Log("CHATBRIEF", $"Dismiss rejected for {chatId}: {result.Error}");
                    return;
                }
                // Clear any stale status line so the affordance change is the feedback.
                RecheckStatusText = string.Empty;
                await UpdateHistoryDisclosureAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("CHATBRIEF", $"Dismiss failed: {ex.Message}");
            }
            finally
            {
                _isDismissing = false;
                DismissHistoryCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Build a compact disclosure line from a cold catch-up entry. Empty when
        /// there is no entry or nothing to report.
        ///
        /// - InProgress      → catch-up still running in batches (with progress when known).
        /// - ReadError       → transcript read failed; secretary did not examine those messages.
        /// - Incomplete      → secretary advanced past a range without reading it.
        /// </summary>
        private static string BuildHistoryDisclosure(SecretaryColdCatchUpEntry? entry)
        {
            if (entry is null)
            {
                return string.Empty;
            }

            if (entry.InProgress)
            {
                // A non-positive ExaminedToSeq means no progress yet, so the text omits the
                // "messages after" range.
                if (entry.ExaminedToSeq <= 0)
                {
                    return "The secretary hasn't read this chat's earlier history yet — it's large, so the catch-up is running in batches.";
                }
                return $"This chat's earlier history isn't fully examined yet — messages after {entry.ExaminedToSeq} (up to {entry.TargetMaxSeq}) are still queued; it's large, so the secretary is catching up in batches.";
            }

            // Bucket the skipped spans by reason.
            var readErrorSpans = new System.Collections.Generic.List<SecretarySkippedSpan>();
            // These sentinels mark "no Incomplete span seen". unseenMaxTo > long.MinValue is later
            // the test for at least one Incomplete span.
            long unseenMinFrom = long.MaxValue;
            long unseenMaxTo = long.MinValue;

            foreach (var span in entry.SkippedSpans)
            {
                switch (span.Reason)
                {
                    case SecretaryColdSpanReason.ReadError:
                        readErrorSpans.Add(span);
                        break;
                    case SecretaryColdSpanReason.Incomplete:
                        if (span.ToSeq > unseenMaxTo) unseenMaxTo = span.ToSeq;
                        if (span.FromSeq < unseenMinFrom) unseenMinFrom = span.FromSeq;
                        break;
                    case SecretaryColdSpanReason.ContextWindowExceeded:
                        // No standing user-facing note.
                        break;
                }
            }

            var parts = new System.Collections.Generic.List<string>();

            if (readErrorSpans.Count > 0)
            {
                // Spans are sorted by FromSeq before Take(3), so the first three by position are
                // listed. For example, five spans render as "a-b, c-d, e-f and 2 more".
                readErrorSpans.Sort((a, b) => a.FromSeq.CompareTo(b.FromSeq));
                var segment = string.Join(", ", readErrorSpans.Take(3)
                    .Select(s => $"{s.FromSeq}-{s.ToSeq}"));
                var more = readErrorSpans.Count > 3 ? $" and {readErrorSpans.Count - 3} more" : "";
                var what = readErrorSpans.Count == 1 ? "that slice" : "those slices";
                // The re-check hint is given once, by the unread-range note, when both show.
                var outcome = unseenMaxTo > long.MinValue
                    ? ""
                    : " Re-check to have " + what + " re-examined.";
                parts.Add(
                    $"The secretary couldn't examine messages {segment}{more} of this " +
                    $"chat's history (a read error skipped {what}).{outcome}");
            }

            if (unseenMaxTo > long.MinValue)
            {
                // A lowest FromSeq of 0 or less reads as "up to N" rather than as a range. The
                // range merges every Incomplete span into one min-max band, so gaps between spans
                // are not shown.
                var rangeText = unseenMinFrom > 0
                    ? $"messages {unseenMinFrom}-{unseenMaxTo}"
                    : $"messages up to {unseenMaxTo}";
                parts.Add(
                    "The secretary may have advanced past this chat's earlier history (" + rangeText +
                    ") without reading it — that behaviour " +
                    "predates the batched catch-up. Re-check to have it examined.");
            }

            return string.Join(" ", parts);
        }

        /// <summary>
        /// Lazy hydration entry — called each time the shell becomes visible. Runs
        /// <see cref="OnActivatedAsync"/> and logs any failure.
        /// </summary>
        internal void OnActivated()
        {
            // The returned task is not awaited. The guarded wrapper catches and logs every
            // failure, so none goes unobserved.
            OnActivatedGuardedAsync();
        }

        private async Task OnActivatedGuardedAsync()
        {
            try
            {
                await OnActivatedAsync();
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("CHATBRIEF", $"Panel activation failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Awaited lazy hydration: reloads the brief, hydrates persisted panel state,
        /// refreshes the history disclosure, then activates the Secretary tab.
        /// </summary>
        internal async Task OnActivatedAsync()
        {
            // ReloadBrief runs first so a chat switch resets the re-check and dismiss state before
            // the disclosure is re-read below.
            ReloadBrief();

            // Apply the persisted panel state only when it records a user choice;
            // otherwise IsExpanded stays at the VM's initial placeholder.
            if (_settings is not null)
            {
                if (HasUserPanelPreference)
                {
                    // The backing field is written so that hydration does not go through the
                    // setter, which would record a user toggle and save.
                    _isExpanded = !_settings.ChatBriefPanelCollapsed;
                }
                // This is raised even when no preference was applied, so the view re-reads the
                // placeholder after activation.
                OnPropertyChanged(nameof(IsExpanded));
            }
            UpdateBriefTarget();
            // The disclosure is awaited before the Secretary tab activates, so the notices for
            // this chat are in place first.
            await UpdateHistoryDisclosureAsync().ConfigureAwait(true);
            if (Secretary is not null)
            {
                await Secretary.OnActivatedAsync().ConfigureAwait(true);
            }
        }

        // True while the panel is on-screen; new-message events are ignored otherwise.
        private bool _isPanelOnScreen;

        /// <summary>
        /// Mark the panel as on-screen so subsequent new-message events trigger
        /// the freshness re-probe and, when due, the auto-refresh.
        /// </summary>
        internal void SubscribeToStorageChanges()
        {
            _isPanelOnScreen = true;
        }

        /// <summary>
        /// Mark the panel off-screen so new-message events become silent.
        /// </summary>
        internal void UnsubscribeFromStorageChanges()
        {
            _isPanelOnScreen = false;
        }

        private int _briefReloadGeneration;

        // Re-entrancy guard for PersistPanelState.
        private bool _persistingPanelState;
        private CancellationTokenSource? _generationCts;

        // Number of new messages since the brief (or the last automatic attempt)
        // before an automatic refresh is dispatched.
        private const int AutoRefreshThresholdMessages = 30;
        private int _lastAutoAttemptSeq;
        private string? _lastLoadedChatId;
        private bool _loggedAutoRefreshSuppressed;

        /// <summary>
        /// Persist the panel's expanded state (once the user has toggled it) and the
        /// selected tab. The <see cref="_persistingPanelState"/> flag makes re-entrant
        /// calls a no-op.
        /// </summary>
        private void PersistPanelState()
        {
            if (_settings is null || _settingsService is null)
            {
                return;
            }
            // PersistPanelState can be re-entered during Save, for example through a property
            // change it triggers. Those nested calls return immediately.
            if (_persistingPanelState)
            {
                return;
            }

            _persistingPanelState = true;
            try
            {
                // The collapsed flag is written only after a user toggle, so a never-toggled panel
                // keeps the default in settings.
                if (_settings.ChatBriefPanelUserToggled)
                {
                    _settings.ChatBriefPanelCollapsed = !_isExpanded;
                }
                _settings.ChatBriefPanelTab = _selectedTab;
                // A failed save is logged and not rethrown, so a toggle or tab switch never throws
                // to the view.
                try { _settingsService.Save(_settings); }
                catch (Exception ex) { DiagnosticLogger.Log("CHATBRIEF", $"Panel state persist failed: {ex.Message}"); }
            }
            finally
            {
                _persistingPanelState = false;
            }
        }

        /// <summary>
        /// Clear the panel and re-read the chat brief from disk for the current chat.
        /// Called on panel activation.
        /// </summary>
        private void ReloadBrief()
        {
            var generation = ++_briefReloadGeneration;
            try
            {
                // A different chat inherits nothing: reset the re-check / dismiss
                // state and the auto-refresh watermark, and cancel any in-flight
                // generation for the previous chat.
                var chatId = _chatIdProvider();
                // On the first call with no chat selected, null equals the initial
                // _lastLoadedChatId, so nothing is reset until a chat is selected.
                if (!string.Equals(chatId, _lastLoadedChatId, StringComparison.Ordinal))
                {
                    _lastAutoAttemptSeq = 0;
                    _recheckRequested = false;
                    RecheckStatusText = string.Empty;
                    CanRecheckHistory = false;
                    CanDismissHistory = false;
                    SecretaryHistoryDisclosure = string.Empty;
                    _lastLoadedChatId = chatId;
                    // Cancelling empties the shared slot. The cancelled run's finally then sees a
                    // different reference and leaves any newer run's slot alone.
                    CancelGeneration();
                }

                // The content is cleared on every activation, also for the same chat. A zero
                // watermark afterwards is the loader's signal that no generated brief has painted
                // yet.
                BriefSections.Clear();
                _lastBriefGeneratedAtSeq = 0;
                NewMessagesSinceBrief = 0;
                BriefGeneratedAtText = string.Empty;
                BriefErrorText = string.Empty;

                if (_chatBriefStorage is null)
                {
                    return;
                }

                if (string.IsNullOrEmpty(chatId))
                {
                    return;
                }

                // The generation number goes with the load so a slower earlier load cannot paint
                // over a later one.
                _ = LoadBriefFromDiskAsync(chatId, generation);
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("CHATBRIEF", $"Brief reload failed: {ex.Message}");
            }
            finally
            {
                // Centralized so each early-return site in ReloadBrief doesn't have to
                // remember to fire these notifications.
                RaiseBriefPresenceChanged();
                OnPropertyChanged(nameof(HasFreshnessInfo));
                OnPropertyChanged(nameof(CanRefreshBrief));
                RefreshBriefCommand.RaiseCanExecuteChanged();
            }
        }

        private async Task LoadBriefFromDiskAsync(string chatId, int generation)
        {
            var storage = _chatBriefStorage;
            if (storage is null)
            {
                return;
            }
            ChatBrief? brief;
            try
            {
                brief = await Task.Run(() => storage.Load(chatId)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("CHATBRIEF", $"Brief reload failed: {ex.Message}");
                return;
            }

            // Two guards apply: the reload generation rejects a load superseded by a later
            // ReloadBrief, even for the same chat, and the chat-id check rejects a load whose chat
            // is no longer selected.
            if (generation != _briefReloadGeneration ||
                !string.Equals(_chatIdProvider(), chatId, StringComparison.Ordinal))
            {
                // SelectedChat flipped (or a newer reload superseded us) between dispatch
                // and completion. Skip the apply so we don't paint chat A's brief over
                // chat B's panel.
                return;
            }

            // A generated brief that landed before this disk read came back should win,
            // so don't overwrite it with the stored one.
            if (_lastBriefGeneratedAtSeq != 0)
            {
                return;
            }

            var sections = brief?.Sections;
            if (sections is null || sections.Count <= 0)
            {
                return;
            }

            BriefSections.Clear();
            foreach (var s in sections)
            {
                BriefSections.Add(s);
            }
            // This is non-null here because a null brief yields null sections and returns above.
            _lastBriefGeneratedAtSeq = brief!.GeneratedAtSeq;
            // The time is shown as local "HH:mm" with no date, so a brief from an earlier day
            // shows only its time of day.
            BriefGeneratedAtText = brief.GeneratedAt.ToLocalTime().ToString("HH:mm");
            RaiseBriefPresenceChanged();
            OnPropertyChanged(nameof(HasFreshnessInfo));
            // Probe how many messages arrived since the loaded brief.
            _ = UpdateFreshnessAsync(chatId, _lastBriefGeneratedAtSeq);
        }

        private async Task UpdateFreshnessAsync(string chatId, int briefSeq)
        {
            var history = _chatHistory;
            if (history is null)
            {
                return;
            }

            try
            {
                var maxSeq = await Task.Run(() => history.GetMaxSeq(chatId)).ConfigureAwait(true);
                // Drop overtaken results: the user switched chats while the query was
                // still in flight, or a newer brief already painted ahead of this one.
                if (!string.Equals(_chatIdProvider(), chatId, StringComparison.Ordinal))
                {
                    return;
                }
                // The seq this probe was started for no longer matches the shown brief, so a newer
                // brief has painted and this count would measure against the wrong watermark.
                if (_lastBriefGeneratedAtSeq != briefSeq)
                {
                    return;
                }

                // The count is clamped at zero, so a maxSeq below the brief's seq shows no
                // freshness line instead of a negative count. For example, a brief at 120 with
                // maxSeq 150 gives 30.
                NewMessagesSinceBrief = (int)Math.Max(0L, maxSeq - briefSeq);
                OnPropertyChanged(nameof(HasFreshnessInfo));
            }
            catch (Exception ex)
            {
                // Best-effort — freshness line is informational. Log so a real failure
                // leaves a breadcrumb.
                DiagnosticLogger.Log("CHATBRIEF", $"Freshness probe failed: {ex.Message}");
            }
        }

        private void UpdateFreshnessText()
        {
            // Empty when the brief is fresh or absent.
            if (_newMessagesSinceBrief > 0)
            {
                BriefFreshnessText = $"{_newMessagesSinceBrief} new messages since";
            }
            else
            {
                BriefFreshnessText = string.Empty;
            }
            OnPropertyChanged(nameof(HasFreshnessInfo));
        }

        // ----------------------------------------------------------------
        // Generation plumbing
        // ----------------------------------------------------------------

        /// <summary>
        /// Generate a new brief for the current chat through <c>ChatBriefService.GenerateAsync</c>.
        /// On success the new sections replace the shown ones; on failure the prior brief is
        /// restored and an error line is shown. Stale-result guard: if the user switched chats
        /// while the LLM call was running, the result is dropped.
        /// </summary>
        internal async Task RefreshBriefAsync()
        {
            if (_chatBriefService is null)
            {
                return;
            }
            if (IsGeneratingBrief)
            {
                return;
            }
            var chatId = _chatIdProvider();
            if (string.IsNullOrEmpty(chatId))
            {
                return;
            }

            var hadBrief = HasBrief;
            // The prior sections are copied into a list so they can be restored after the
            // collection is cleared on failure.
            var priorSections = hadBrief ? BriefSections.ToList() : null;
            var priorSeq = _lastBriefGeneratedAtSeq;
            var priorTime = BriefGeneratedAtText;
            var cts = new CancellationTokenSource();
            _generationCts = cts;
            IsGeneratingBrief = true;
            BriefErrorText = string.Empty;

            try
            {
                var brief = await _chatBriefService.GenerateAsync(chatId, cts.Token).ConfigureAwait(true);
                // After the model call, the result is applied only if the same chat is still
                // selected; otherwise the panel already belongs to another chat.
                if (!string.Equals(_chatIdProvider(), chatId, StringComparison.Ordinal))
                {
                    // Chat changed while we were waiting on the LLM — drop the result so we
                    // don't show a brief that no longer matches the visible chat.
                    return;
                }
                if (brief is not null)
                {
                    BriefSections.Clear();
                    foreach (var s in brief.Sections)
                    {
                        BriefSections.Add(s);
                    }
                    _lastBriefGeneratedAtSeq = brief.GeneratedAtSeq;
                    BriefGeneratedAtText = brief.GeneratedAt.ToLocalTime().ToString("HH:mm");
                    // The new brief is treated as fresh. Messages that arrived during generation
                    // show up only at the next probe.
                    NewMessagesSinceBrief = 0;
                }
                else
                {
                    if (hadBrief && priorSections is not null)
                    {
                        BriefSections.Clear();
                        foreach (var s in priorSections)
                        {
                            BriefSections.Add(s);
                        }
                        _lastBriefGeneratedAtSeq = priorSeq;
                        BriefGeneratedAtText = priorTime;
                    }
                    // A null result from the service is treated as a failure, and the prior brief
                    // is restored first.
                    BriefErrorText = "Brief generation failed. The previous brief (if any) is preserved.";
                }
            }
            catch (OperationCanceledException)
            {
                // Cancelled — silent.
            }
            catch (ChatBriefSaveException saveEx)
            {
                // The model call worked but saving failed: show the generated brief
                // and say that it won't survive a reload.
                if (!string.Equals(_chatIdProvider(), chatId, StringComparison.Ordinal))
                {
                    return;
                }
                BriefSections.Clear();
                foreach (var s in saveEx.Brief.Sections)
                {
                    BriefSections.Add(s);
                }
                _lastBriefGeneratedAtSeq = saveEx.Brief.GeneratedAtSeq;
                BriefGeneratedAtText = saveEx.Brief.GeneratedAt.ToLocalTime().ToString("HH:mm");
                NewMessagesSinceBrief = 0;
                // The inner exception's message is preferred as the save cause, falling back to
                // the wrapper's message.
                BriefErrorText = "Brief generated but NOT saved (" + (saveEx.InnerException?.Message ?? saveEx.Message) + ") — it will be gone on reload.";
            }
            catch (Exception ex)
            {
                if (!string.Equals(_chatIdProvider(), chatId, StringComparison.Ordinal))
                {
                    return;
                }
                if (hadBrief && priorSections is not null)
                {
                    BriefSections.Clear();
                    foreach (var s in priorSections)
                    {
                        BriefSections.Add(s);
                    }
                    _lastBriefGeneratedAtSeq = priorSeq;
                    BriefGeneratedAtText = priorTime;
                }
                BriefErrorText = $"Brief generation failed: {ex.Message}";
            }
            finally
            {
                // Only clear the shared CTS slot if it still points at this run.
                if (ReferenceEquals(_generationCts, cts))
                {
                    _generationCts = null;
                }
                // The source is disposed only here. CancelGeneration empties the slot before
                // cancelling, so no later cancel reaches a disposed source through the slot.
                cts.Dispose();
                IsGeneratingBrief = false;
                RaiseBriefPresenceChanged();
                OnPropertyChanged(nameof(HasFreshnessInfo));
            }
        }

        /// <summary>
        /// Cancel an in-flight generation. Called on chat switch (via <c>ReloadBrief</c>) so
        /// the prior chat's LLM call doesn't keep running for a brief that won't be shown.
        /// </summary>
        internal void CancelGeneration()
        {
            var cts = _generationCts;
            if (cts is null)
            {
                return;
            }
            // The slot is emptied before Cancel, so a second call returns early instead of
            // cancelling the same source twice.
            _generationCts = null;
            try
            {
                cts.Cancel();
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("CHATBRIEF", $"Cancel of in-flight generation failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Handler for new-message events on the current chat. Silent while the panel is
        /// off-screen or a generation is running. When auto-refresh is enabled, the panel is
        /// expanded and a brief service is available, the auto-refresh path runs; otherwise
        /// only the freshness count of an existing brief is re-probed.
        /// </summary>
        internal void OnNewMessagesAvailable()
        {
            if (!_isPanelOnScreen)
            {
                return;
            }

            var chatId = _chatIdProvider();
            if (string.IsNullOrEmpty(chatId))
            {
                return;
            }

            if (_chatHistory is null)
            {
                return;
            }
            if (IsGeneratingBrief)
            {
                return;
            }

            // Auto-refresh requires the setting, an expanded panel and a brief service. Otherwise
            // only an existing brief's count is re-probed, and with no brief nothing happens.
            if (_settings is not null &&
                _settings.ChatBriefAutoRefreshEnabled &&
                _isExpanded &&
                _chatBriefService is not null)
            {
                _ = MaybeAutoRefreshAsync(chatId);
            }
            else
            {
                if (!HasBrief)
                {
                    return;
                }
                // The probe carries the current watermark so its result is dropped if a different
                // brief paints first.
                _ = UpdateFreshnessAsync(chatId, _lastBriefGeneratedAtSeq);
            }
        }

        /// <summary>
        /// Probe seq and dispatch a refresh when the threshold is met.
        ///
        /// Compare against both the brief watermark AND the last-attempt watermark so that
        /// LLM failures (returns null) don't retry on every new-message event.
        /// </summary>
        internal async Task MaybeAutoRefreshAsync(string chatId)
        {
            var history = _chatHistory;
            if (history is null)
            {
                return;
            }

            long maxSeq;
            try
            {
                // A failed seq probe is logged and abandons this auto-refresh check without
                // touching the watermarks.
                maxSeq = await Task.Run(() => history.GetMaxSeq(chatId)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("CHATBRIEF", $"Auto-refresh seq probe failed: {ex.Message}");
                return;
            }

            // Drop stale results if the user has already switched away.
            if (!string.Equals(_chatIdProvider(), chatId, StringComparison.Ordinal))
            {
                return;
            }
            // This is re-checked after the await because a manual refresh may have started while
            // the seq probe ran.
            if (IsGeneratingBrief)
            {
                return;
            }
            // The freshness count is updated here even when the checks below stop the refresh.
            if (HasBrief)
            {
                NewMessagesSinceBrief = (int)Math.Max(0L, maxSeq - _lastBriefGeneratedAtSeq);
                OnPropertyChanged(nameof(HasFreshnessInfo));
            }

            if (_settings is null || !_settings.ChatBriefAutoRefreshEnabled)
            {
                return;
            }
            if (!_isExpanded)
            {
                return;
            }

            // A panel that is open without a user preference must not auto-generate.
            if (!HasUserPanelPreference)
            {
                if (!_loggedAutoRefreshSuppressed)
                {
                    _loggedAutoRefreshSuppressed = true;
                    DiagnosticLogger.Log("CHATBRIEF", "Auto-refresh suppressed: the panel is open by a persisted profile, not by a user toggle. Click the Secretary toolbar button (close+open) to express a preference and enable it.");
                }
                return;
            }

            // The threshold counts from whichever watermark is later, the shown brief's seq or the
            // last automatic attempt. For example, a brief at 100, no attempt yet and maxSeq 135
            // gives 135 - 100 = 35 ≥ 30, so a refresh is dispatched. If that refresh returns no
            // brief, the watermark is now 135, and the next automatic try waits until maxSeq
            // reaches 165.
            var due = Math.Max(_lastBriefGeneratedAtSeq, _lastAutoAttemptSeq);
            if (maxSeq - due < AutoRefreshThresholdMessages)
            {
                return;
            }

            // The attempt watermark is recorded before the await, so a failed or slow generation
            // does not re-fire on every following new-message event.
            _lastAutoAttemptSeq = (int)maxSeq;
            await RefreshBriefAsync().ConfigureAwait(true);
        }
    }
}
