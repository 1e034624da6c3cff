using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Models;
using QuaraLia.ViewModels;

namespace QuaraLia.Services
{
    /// <summary>
    /// Aggregates busy signals from chat sessions, sub-chats, team orchestrators,
    /// project reviews, and background activities into one IsAnythingBusy Boolean.
    ///
    /// All state-transition events trigger an immediate UI-thread recompute via
    /// Post. While busy, a DispatcherTimer backstop recomputes periodically as a
    /// safety net in case a state-change event is ever late or lost.
    /// </summary>
    public sealed class ActivityAggregator : IActivityAggregator
    {
        private readonly IUiDispatcher _ui;
        private readonly TabHostViewModel _tabHost;
        private readonly BackgroundActivityService _background;
        private readonly BacklogService _backlog;

        // Override hook for unit tests: when set, ComputeBusyNames returns the
        // result of this delegate directly and skips the VM/service walk.
        private readonly Func<List<string>> _computeBusyNamesOverride;

        private readonly object _sourcesLock = new();
        private readonly List<TeamOrchestratorService> _orchestrators = new();
        private readonly List<ProjectReviewService> _reviews = new();

        private volatile bool _isBusy;
        private DispatcherTimer _backstopTimer;

        public event Action OnBusyChanged;

        /// <summary>
        /// Fires after an orchestrator has been wired into the aggregator.
        /// Subscribers can use this to drop their own reference to the
        /// orchestrator once the aggregator has taken over.
        /// </summary>
        public event Action<TeamOrchestratorService> OnOrchestratorRegistered;

        public ActivityAggregator(
            IUiDispatcher ui,
            TabHostViewModel tabHost,
            BackgroundActivityService background,
            BacklogService backlog)
        {
            _ui = ui;
            _tabHost = tabHost;
            _background = background;
            _backlog = backlog;

            // The aggregator subscribes here and nothing shown unsubscribes, so this service keeps
            // the aggregator reachable.
            if (_background != null)
                _background.Activities.CollectionChanged += OnBackgroundActivitiesChanged;
        }

        // Test-only constructor: delegate-driven busy computation.
        internal ActivityAggregator(IUiDispatcher ui, Func<List<string>> computeBusyNames)
        {
            _ui = ui;
            // The test constructor leaves _tabHost, _background and _backlog null;
            // ComputeBusyNames returns the delegate's result before touching them.
            _tabHost = null;
            _computeBusyNamesOverride = computeBusyNames;
        }

        public bool IsAnythingBusy => _isBusy;
        public IReadOnlyList<string> GetBusyItemNames()
        {
            // Called off the UI thread, the walk over tabs and sessions is marshaled with a
            // blocking Invoke, so the caller waits for the UI thread.
            if (_ui.IsAvailable && !_ui.CheckAccess())
                return _ui.Invoke(ComputeBusyNames);
            return ComputeBusyNames();
        }

        public IReadOnlyList<TeamOrchestratorService> GetRegisteredOrchestrators()
        {
            lock (_sourcesLock) return _orchestrators.ToArray();
        }

        public void RegisterOrchestrator(TeamOrchestratorService orchestrator)
        {
            if (orchestrator == null) return;
            lock (_sourcesLock)
            {
                // Registering the same orchestrator twice is a no-op, so its handlers are attached
                // only once and each event causes one recompute.
                if (_orchestrators.Contains(orchestrator)) return;
                _orchestrators.Add(orchestrator);
            }
            // Handlers are attached outside the lock; the orchestrator is already listed, so a
            // recompute triggered by these events includes it.
            orchestrator.OnStateChanged += OnOrchestratorState;
            orchestrator.OnPhaseStarted += OnOrchestratorPhaseStarted;
            orchestrator.OnPhaseCompleted += OnOrchestratorPhaseCompleted;
            orchestrator.OnActiveTaskChanged += OnOrchestratorActiveTask;
            // Recompute before notifying, so a subscriber that drops its own reference sees a busy
            // state that already counts this orchestrator.
            Recompute();
            OnOrchestratorRegistered?.Invoke(orchestrator);
        }

        public void RegisterReview(ProjectReviewService review)
        {
            if (review == null) return;
            lock (_sourcesLock)
            {
                // Duplicate reviews are ignored, so a running review yields one "Code review"
                // entry and one handler.
                if (_reviews.Contains(review)) return;
                _reviews.Add(review);
            }
            review.OnRunningChanged += Recompute;
            Recompute();
        }

        private void OnOrchestratorState(OrchestratorState _) => Recompute();
        private void OnOrchestratorPhaseStarted(string _, string __) => Recompute();
        private void OnOrchestratorPhaseCompleted(string _, string __, PhaseStatus ___) => Recompute();
        private void OnOrchestratorActiveTask(string _) => Recompute();
        private void OnBackgroundActivitiesChanged(object _, System.Collections.Specialized.NotifyCollectionChangedEventArgs __) => Recompute();

        /// <summary>
        /// Entry point for event handlers fired from non-UI threads (orchestrator worker).
        /// Marshals the compute onto the UI dispatcher so subscribers never observe a
        /// cross-thread toggle of IsAnythingBusy.
        /// </summary>
        public void Recompute()
        {
            // Without a dispatcher nothing is recomputed, so IsAnythingBusy keeps its last value
            // and OnBusyChanged never fires.
            if (!_ui.IsAvailable) return;
            if (_ui.CheckAccess())
            {
                RecomputeCore();
                return;
            }
            _ui.Post(RecomputeCore);
        }

        private void RecomputeCore()
        {
            bool next = ComputeBusy();
            if (next)
                EnsureBackstop();
            else
            {
                // The timer is dropped as soon as the state goes idle, so no timer ticks while
                // idle and the next busy state starts a fresh one.
                _backstopTimer?.Stop();
                _backstopTimer = null;
            }

            // OnBusyChanged fires only on a real transition; repeated recomputes with the same
            // result, such as every backstop tick, stay silent.
            if (next != _isBusy)
            {
                _isBusy = next;
                OnBusyChanged?.Invoke();
            }
        }

        // Periodic recompute while busy, so IsAnythingBusy eventually flips
        // to false even if the triggering state-change event was lost.
        private void EnsureBackstop()
        {
            // With the test delegate in use no timer is created, so tests decide when to recompute
            // and never depend on a running dispatcher loop.
            if (_computeBusyNamesOverride != null) return; // tests drive
            // Only one backstop timer exists at a time; repeated busy recomputes reuse it.
            if (_backstopTimer != null) return;
            _backstopTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            // The tick calls RecomputeCore directly; Background priority lets input and rendering
            // run before each one-second recheck.
            _backstopTimer.Tick += (_, _) => RecomputeCore();
            _backstopTimer.Start();
        }

        private bool ComputeBusy() => ComputeBusyNames().Count > 0;


        private List<string> ComputeBusyNames()
        {
            if (_computeBusyNamesOverride != null)
                return _computeBusyNamesOverride();

            var processingChatNames = new List<string>();
            var pendingQuestionChatNames = new List<string>();
            foreach (var tab in _tabHost.Tabs)
            {
                foreach (var session in tab.ChatSessions)
                {
                    // A session with no linked sub-tab, or a null title, is listed as "Untitled".
                    var name = session.LinkedSubTab?.Title ?? "Untitled";
                    switch (ClassifySessionBusy(
                        isProcessing: session.IsProcessing,
                        hasPendingControlRequest: session.HasPendingControlRequest,
                        isProcessRunning: session.CliService.IsProcessRunning))
                    {
                        case SessionBusyKind.Processing:
                            processingChatNames.Add(name);
                            break;
                        case SessionBusyKind.AwaitingAnswer:
                            // Kept distinct from the processing bucket; entries
                            // carry the "Awaiting answer: " prefix.
                            pendingQuestionChatNames.Add("Awaiting answer: " + name);
                            break;
                    }
                }
            }

            var runningSubChatTitles = new List<string>();
            foreach (var item in _tabHost.GlobalSubChatItems)
                if (item.IsRunning)
                    runningSubChatTitles.Add(item.Title);

            List<TeamOrchestratorService> teams;
            List<ProjectReviewService> reviews;
            // The lists are copied under the lock and enumerated outside it, so registration on
            // another thread cannot change them mid-walk.
            lock (_sourcesLock)
            {
                teams = _orchestrators.ToList();
                reviews = _reviews.ToList();
            }

            // Each worker of a running orchestrator is one snapshot; one orchestrator with two
            // workers on active phases yields two "Team: ..." entries.
            var orchestratorSnapshots = teams.SelectMany(o =>
                o.GetWorkerActivity().Select(wa => new TeamActivitySnapshot(
                    wa.State,
                    hasActivePhase: !string.IsNullOrEmpty(wa.ActivePhaseKey),
                    label: ResolveTeamLabel(wa.ActivePhaseKey))));

            var reviewRunning = reviews.Select(r => r.IsRunning);
            var backgroundDescriptions = _background?.Activities.Select(a => a.Description)
                                         ?? Enumerable.Empty<string>();

            return ComposeBusyNames(
                processingChatNames,
                runningSubChatTitles,
                orchestratorSnapshots,
                reviewRunning,
                backgroundDescriptions,
                pendingQuestionChatNames);
        }

        /// <summary>
        /// Classifies a chat session's contribution to the aggregated activity
        /// signal. IsProcessing is the turn-completion truth; a pending control
        /// request only counts as "Awaiting answer" while the CLI process is
        /// still alive — otherwise a stuck flag would wedge the indicator.
        /// </summary>
        public enum SessionBusyKind
        {
            Idle = 0,
            Processing = 1,
            AwaitingAnswer = 2,
        }

        internal static SessionBusyKind ClassifySessionBusy(
            bool isProcessing,
            bool hasPendingControlRequest,
            bool isProcessRunning)
        {
            // Processing wins over a pending question, so one session never appears in both
            // buckets.
            if (isProcessing) return SessionBusyKind.Processing;
            // A pending control request counts only while the CLI process runs; after the process
            // exits, a flag left set would otherwise keep the indicator busy.
            if (hasPendingControlRequest && isProcessRunning) return SessionBusyKind.AwaitingAnswer;
            return SessionBusyKind.Idle;
        }

        /// <summary>
        /// Pure composition of the six busy sources into a list of activity names.
        /// Empty list = idle. Exposed so the aggregator test can cover the
        /// exhaustive truth table without constructing MainViewModel/TabHostViewModel
        /// mocks.
        /// </summary>
        public static List<string> ComposeBusyNames(
            IEnumerable<string> processingChatNames,
            IEnumerable<string> runningSubChatTitles,
            IEnumerable<TeamActivitySnapshot> teams,
            IEnumerable<bool> reviewRunningStates,
            IEnumerable<string> backgroundActivityDescriptions,
            IEnumerable<string> pendingQuestionChatNames = null)
        {
            var names = new List<string>();
            // Order of the result is processing chats, awaiting-answer chats, sub-chats, team
            // phases, reviews, then background activities; duplicates are kept.
            names.AddRange(processingChatNames);
            // A null pending list is skipped, letting callers that omit the argument compose the
            // other five sources alone.
            if (pendingQuestionChatNames != null)
                names.AddRange(pendingQuestionChatNames);
            names.AddRange(runningSubChatTitles);
            foreach (var t in teams)
                if (t.State == OrchestratorState.Running && t.HasActivePhase)
                    names.Add($"Team: {t.Label}");
            foreach (var running in reviewRunningStates)
                if (running) names.Add("Code review");
            names.AddRange(backgroundActivityDescriptions);
            return names;
        }

        /// <summary>
        /// Single busy truth: any non-empty activity name counts as busy.
        /// Composes the same six sources as ComputeBusyNames without
        /// marshaling; exposed so the aggregator test can cover
        /// the exhaustive truth table without constructing VM mocks.
        /// </summary>
        public static bool ComposeBusy(
            IEnumerable<string> processingChatNames,
            IEnumerable<string> runningSubChatTitles,
            IEnumerable<TeamActivitySnapshot> teams,
            IEnumerable<bool> reviewRunningStates,
            IEnumerable<string> backgroundActivityDescriptions,
            IEnumerable<string> pendingQuestionChatNames = null)
        {
            // Busy means at least one name was produced, so ComposeBusy and the list can never
            // disagree.
            return ComposeBusyNames(processingChatNames, runningSubChatTitles, teams, reviewRunningStates, backgroundActivityDescriptions, pendingQuestionChatNames).Count > 0;
        }

        /// <summary>
        /// Label fallback: feature title from the backlog, else the raw id, else "active phase"
        /// when no id is set.
        /// </summary>
        private string ResolveTeamLabel(string featureId)
        {
            if (string.IsNullOrEmpty(featureId)) return "active phase";
            // Without a backlog, or when the id is not found, the raw id is shown.
            var feature = _backlog?.GetFeatureById(featureId);
            if (!string.IsNullOrEmpty(feature?.Title)) return feature.Title;
            return featureId;
        }
    }
}
