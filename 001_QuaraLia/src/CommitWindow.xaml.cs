/*
 * Runs a modal commit-and-push dialog over one or more repositories. Each repository keeps its own
 * state in a RepoCommitContext, while a single set of controls is bound to whichever context is
 * active. On load it reads, for each repo, the branch, the branch list, unpushed commits and
 * changed files, and picks that repo's entry step; it then force-fetches and counts incoming
 * commits. The user stages files through checkboxes that a per-repo semaphore serializes, writes
 * or generates a message with a retrying CLI call, commits, and pushes to the branch chosen in the
 * dropdown; a rejected push goes through a pull-rebase-and-retry path. Busy flags such as
 * _isCommitting and _isAllInOneRunning gate the handlers and the close prompt, and a queued close
 * runs only after the flags are cleared in each handler's finally block. The window also
 * implements IRepoGitOps and ICommitMessageGenerator, so RepoCommitRunner, driven by
 * MultiRepoCommitOrchestrator, can run the batch path through this same state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using QuaraLia.Core;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Services;

namespace QuaraLia;

public partial class CommitWindow : Window, IRepoGitOps, ICommitMessageGenerator
{
    // Step-based commit & push dialog for one or more repositories: pick changed files, type
    // (or generate via Claude) the message, commit, then push. The message is committed as
    // typed, trimmed of surrounding whitespace only.
    private readonly GitService _gitService;
    private readonly SettingsService _settingsService;
    private readonly string _claudeExePath;
    /// <summary>
    /// Optional activity tracker. When it is null, RunClaudeAsync opens no generation scope and
    /// runs the CLI without reporting activity anywhere.
    /// </summary>
    private readonly CommitMessageActivityTracker? _commitMsgTracker;

    /// <summary>
    /// Fetch delegate keyed by working directory. The single-repo constructor wraps a parameterless
    /// delegate that ignores the path, so both constructors share one calling convention.
    /// </summary>
    private readonly Func<string, Task> _forceFetchByRepo;
    /// <summary>
    /// Built over this window in both roles: git operations and message generation. The batch path
    /// therefore stages, commits and generates through the same contexts, semaphores and retry
    /// rules as the interactive controls.
    /// </summary>
    private readonly IRepoCommitRunner _repoRunner;

    // Per-repo contexts. Always non-empty; single-repo commits simply have exactly one.
    private readonly List<RepoCommitContext> _contexts;
    /// <summary>
    /// The context whose files, unpushed list, branch combo, step and draft the shared controls
    /// show. Handlers read repo state through this field, and only SwitchToContext reassigns it
    /// after construction.
    /// </summary>
    private RepoCommitContext _active;
    /// <summary>
    /// Set around programmatic changes to RepoSelectorList.SelectedIndex so that
    /// RepoSelector_SelectionChanged does not treat them as a user switch.
    /// </summary>
    private bool _isSwitchingRepo;
    private bool _isGenerating;
    private bool _isCommitting;
    /// <summary>
    /// Set by both the all-in-one path and the Commit &amp; Push All path. The Closing guard and
    /// UpdateButtonStates treat it like _isCommitting, so controls stay disabled and closing asks
    /// for confirmation during those runs.
    /// </summary>
    private bool _isAllInOneRunning;
    /// <summary>
    /// True while Select All or Deselect All runs. It makes the per-checkbox handlers ignore the
    /// Checked and Unchecked events raised when the file list is reloaded, so those events cannot
    /// start a second staging call.
    /// </summary>
    private bool _isBatchOperation;
    /// <summary>
    /// True only while code resets a checkbox to the model's staged flag after a failed stage or
    /// unstage. The resulting Checked or Unchecked event is then ignored instead of starting the
    /// opposite git operation.
    /// </summary>
    private bool _isRevertingCheckbox;

    /// <summary>
    /// Passed as the -p argument; the diff itself travels on stdin. The reply is trimmed and placed
    /// in the message box; nothing else post-processes it.
    /// </summary>
    private const string CommitMessagePrompt =
        "Write a concise git commit message for this diff.\n" +
        "Rules:\n" +
        "- Subject line: max 64 chars, imperative mood (Add/Fix/Update/Remove)\n" +
        "- If more than one logical change: add a blank line then bullet points\n" +
        "- Output ONLY the commit message text, no quotes, no backticks, no explanation\n" +
        "- Do NOT include Co-Authored-By (it will be added automatically)";

    // Set when message generation could not read the staged diff at all (as opposed to
    // "nothing staged / diff genuinely empty"). Reset at the start of GenerateMessageAsync.
    private string? _stagedDiffUnreadable;
    // Watchdog for a hung Claude call.
    private const int GenerationTimeoutSeconds = 180;

    // Caps on error text captured for the "Details" view. ErrorTextCap bounds a single captured
    // message; ErrorReportCap bounds the accumulated cross-repo report.
    private const int ErrorTextCap = 4000;
    /// <summary>
    /// Bounds the cross-repo report built in ICommitMessageGenerator.GenerateAsync. CapText keeps
    /// the beginning of the text, so once the report passes 12000 characters, the text of the
    /// latest failing repos is cut off first.
    /// </summary>
    private const int ErrorReportCap = 12000;
    /// <summary>
    /// The effective limit is chosen per exception kind after the first failure: a generic
    /// transient error allows three attempts, a watchdog timeout allows two. Example: two timeouts
    /// in a row stop after attempt 2, because 2 &lt; 2 is false.
    /// </summary>
    private const int TransientAttempts = 3; // 1 initial + up to 2 retries for a generic transient failure
    private const int TimeoutAttempts = 2;  // 1 initial + 1 retry for a watchdog timeout specifically
    /// <summary>
    /// Upper bound for the retry loops. The kind-specific limits above decide when a transient
    /// failure stops retrying before this bound is reached.
    /// </summary>
    private const int MaxGenerationAttempts = 3;

    // Re-read on every banner refresh (NOT captured once) — the review scan may still be running
    // when the user opens the commit window.
    private readonly Func<(bool StatusKnown, int Reviewed, int Total)> _reviewStatusProbe;
    /// <summary>
    /// Window-lifetime cancellation, cancelled in CommitWindow_Closing. Its token is passed to
    /// semaphore waits, generation, backoff delays and the batch orchestrator. Most async paths
    /// also check IsCancellationRequested after each await and return early once it is set.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// True until CommitWindow_Loaded finishes or fails. The click handlers return immediately
    /// while it is set, and it keeps the repo selector disabled.
    /// </summary>
    private bool _isInitializing = true;
    /// <summary>
    /// True while a file list is being replaced. It is reset at Background dispatcher priority, so
    /// checkbox events queued by the rebinding run first and are ignored instead of staging or
    /// unstaging files.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Per-click source linked to _cts. It lets a newer diff request or a repo switch cancel an
    /// older diff load without cancelling the whole window.
    /// </summary>
    private CancellationTokenSource? _diffCts;
    /// <summary>
    /// Requests a close once the running operation ends. Handlers honour it in their finally block,
    /// after the busy flags are cleared, so the Closing guard does not prompt again. It is also set
    /// by that guard when the user chooses to wait.
    /// </summary>
    private bool _closeAfterCompletion;
    /// <summary>
    /// Capped text shown by the Details button. Every generation path resets it to null when it
    /// starts, and the batch generator appends to it.
    /// </summary>
    private string? _lastGenerationError;
    /// <summary>
    /// Ticks every two seconds from Loaded until Closing, so the review banner follows the probe
    /// while the window is open.
    /// </summary>
    private readonly DispatcherTimer _reviewBannerTimer = new()
    {
        Interval = TimeSpan.FromSeconds(2)
    };
    /// <summary>
    /// One item per context, in the same order as _contexts. Badge refresh and repo selection both
    /// rely on the two lists sharing indices.
    /// </summary>
    private readonly ObservableCollection<RepoSelectorItem> _selectorItems = new();

    /// <summary>
    /// True as soon as any repo committed in this window, even if its push later failed.
    /// </summary>
    public bool CommitCompleted => _contexts.Any(c => c.CommitSucceeded);

    // Single-repo ctor: wraps the repo's own fetch delegate into this window's repo-aware signature.
    public CommitWindow(GitService gitService,
        string workingDirectory,
        string claudeExePath,
        Func<Task> forceFetchAsync,
        SettingsService settingsService,
        Func<(bool StatusKnown, int Reviewed, int Total)> reviewStatusProbe,
        CommitMessageActivityTracker? commitMsgTracker = null)
        : this(gitService, new[] { workingDirectory }, claudeExePath, WrapSingleRepoFetch(forceFetchAsync),
            settingsService, reviewStatusProbe, commitMsgTracker)
    {
    }

    /// <summary>
    /// Checks for null when the window is constructed, not on the first fetch. The returned lambda
    /// discards the path argument it receives.
    /// </summary>
    private static Func<string, Task> WrapSingleRepoFetch(Func<Task> forceFetchAsync)
    {
        ArgumentNullException.ThrowIfNull(forceFetchAsync);
        return _ => forceFetchAsync();
    }

    /// <summary>
    /// Main constructor. Both delegates are checked before InitializeComponent, builds one context
    /// per path and binds the shared controls to the first context. It leaves the action controls
    /// disabled until CommitWindow_Loaded has read each repo.
    /// </summary>
    public CommitWindow(GitService gitService,
        IReadOnlyList<string> repoRootPaths,
        string claudeExePath,
        Func<string, Task> forceFetchAsync,
        SettingsService settingsService,
        Func<(bool StatusKnown, int Reviewed, int Total)> reviewStatusProbe,
        CommitMessageActivityTracker? commitMsgTracker = null)
    {
        _forceFetchByRepo = forceFetchAsync ?? throw new ArgumentNullException(nameof(forceFetchAsync));
        _reviewStatusProbe = reviewStatusProbe ?? throw new ArgumentNullException(nameof(reviewStatusProbe));
        InitializeComponent();
        _gitService = gitService;
        _settingsService = settingsService;
        _claudeExePath = claudeExePath;
        _commitMsgTracker = commitMsgTracker;
        _repoRunner = new RepoCommitRunner(this, this);

        // A null or empty list is rejected here. That keeps _contexts non-empty, which the
        // _contexts[0] assignment and every later _active access depend on.
        if (repoRootPaths == null || repoRootPaths.Count == 0)
        {
            throw new ArgumentException("At least one repo root path is required.", nameof(repoRootPaths));
        }

        _contexts = repoRootPaths.Select(p => new RepoCommitContext { WorkingDirectory = p }).ToList();
        _active = _contexts[0];

        foreach (var context in _contexts)
        {
            // Items are added in context order, so the selector's SelectedIndex maps directly to
            // an index in _contexts.
            _selectorItems.Add(new RepoSelectorItem { DisplayName = context.DisplayName });
        }
        RepoSelectorList.ItemsSource = _selectorItems;

        // Select the first item without triggering a switch — _active is already _contexts[0].
        _isSwitchingRepo = true;
        RepoSelectorList.SelectedIndex = 0;
        _isSwitchingRepo = false;

        // With several repos the selector and the Commit & Push All button appear and the
        // single-repo All-in-one button is hidden; with one repo it is the other way round.
        var multi = _contexts.Count > 1;
        RepoSelectorPanel.Visibility = multi ? Visibility.Visible : Visibility.Collapsed;
        CommitPushAllButton.Visibility = multi ? Visibility.Visible : Visibility.Collapsed;
        AllInOneButton.Visibility = multi ? Visibility.Collapsed : Visibility.Visible;

        // The initial bindings point at the first context. SwitchToContext repeats them for
        // whichever repo becomes active.
        ProjectPathText.Text = _active.WorkingDirectory;
        FileListBox.ItemsSource = _active.Files;
        UnpushedListBox.ItemsSource = _active.Unpushed;

        // Keep the review banner current while the window is open.
        _reviewBannerTimer.Tick += (_, _) => RefreshReviewWarningBanner();

        // Disable action controls until async Loaded finishes.
        SelectAllButton.IsEnabled = false;
        DeselectAllButton.IsEnabled = false;
        GenerateMessageButton.IsEnabled = false;
        CommitButton.IsEnabled = false;
        CommitPushButton.IsEnabled = false;
        AllInOneButton.IsEnabled = false;
        CommitPushAllButton.IsEnabled = false;
        PrimaryActionButton.IsEnabled = false;
        RepoSelectorList.IsEnabled = false;
        StatusText.Text = "Loading...";
        Loaded += CommitWindow_Loaded;
        Closing += CommitWindow_Closing;
    }

    /// <summary>
    /// Handles closing. While a commit, push, pull or batch is running, the user may keep the
    /// window open; the close then happens once the operation ends. Otherwise it stops the banner
    /// timer and cancels _cts and any diff load. Awaiting paths notice the cancellation at their
    /// next IsLoaded or token check and return.
    /// </summary>
    private void CommitWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Guard against leaving a commit/all-in-one running unobserved.
        if (_isCommitting || _isAllInOneRunning)
        {
            var result = MessageBox.Show(
                this,
                "A git operation is still running. Closing now would not cancel the underlying git process and could leave the repo in an inconsistent state. Wait for it to finish?",
                "Operation in progress",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                // Cancelling the close keeps the window open until the operation's finally block
                // reads _closeAfterCompletion and calls Close itself.
                e.Cancel = true;
                // If the operation finished while the prompt was shown, its finally block already
                // ran — close again explicitly instead of setting a flag nothing will observe.
                if (!_isCommitting && !_isAllInOneRunning)
                    Dispatcher.BeginInvoke(new Action(Close));
                else
                    _closeAfterCompletion = true;
                return;
            }
        }
        // Teardown order: stop the timer first so no tick touches a closing window, then cancel
        // _cts so awaiting paths stop at their next check.
        _reviewBannerTimer.Stop();
        _cts.Cancel();
        // The field is cleared before cancelling, as LoadDiffAsync does, so no later code picks up
        // the cancelled source.
        var oldDiffCts = _diffCts;
        _diffCts = null;
        oldDiffCts?.Cancel();
    }

    // Committer warnings are collected during a commit and surfaced once at the end of the flow.
    private readonly List<string> _commitWarnings = new();

    /// <summary>
    /// Passed to CommitFilesAsync as its warning callback. Duplicate text is dropped, so a warning
    /// reported for several repos in a batch shows once. The lock guards the list against the
    /// callback and SurfaceCommitWarnings touching it at the same moment.
    /// </summary>
    private void CollectCommitWarning(string warning)
    {
        lock (_commitWarnings)
        {
            if (!_commitWarnings.Contains(warning))
                _commitWarnings.Add(warning);
        }
    }

    /// <summary>
    /// Drains the collected warnings once, at the end of a commit flow, and returns without change
    /// when there are none. Example: status "Committed successfully." with warnings w1 and w2
    /// becomes "Committed successfully. ⚠ w1 w2".
    /// </summary>
    private void SurfaceCommitWarnings()
    {
        string[] collected;
        lock (_commitWarnings)
        {
            if (_commitWarnings.Count == 0) return;
            collected = _commitWarnings.ToArray();
            _commitWarnings.Clear();
        }
        // Suppress an auto-close so the warnings stay on screen.
        StatusText.Text = StatusText.Text + " ⚠ " + string.Join(" ", collected);
        // Callers run this before their close check in finally, so a successful commit that
        // produced warnings leaves the window open.
        _closeAfterCompletion = false;
    }

    /// <summary>Show/hide the review banner based on the review-status probe.</summary>
    private void RefreshReviewWarningBanner()
    {
        try
        {
            var justReviewed = _reviewStatusProbe().StatusKnown;
            ReviewWarningPanel.Visibility = justReviewed ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("CommitWindow", $"Review-status probe failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Async initialization. It checks first for an interrupted conflict resolution, then loads
    /// each repo in sequence, enables the controls and only then fetches remotes. The file lists
    /// are therefore usable before the slower network step finishes.
    /// </summary>
    private async void CommitWindow_Loaded(object sender, RoutedEventArgs e)
    {
        _reviewBannerTimer.Start();
        try
        {
            // A6.6 — resume an interrupted rebase/merge-conflict resolution instead of opening
            // the normal commit window.
            if (await _gitService.IsConflictResolutionInProgressAsync(_active.WorkingDirectory))
            {
                StatusText.Text = "Conflict resolution in progress — opening resolver...";
                var resolverWindow = new ConflictResolutionWindow(_gitService, _active.WorkingDirectory, _claudeExePath)
                {
                    Owner = this
                };
                resolverWindow.ShowDialog();
                // The resolver is modal, so the window may have been closed or cancelled while it
                // was open. Each such check returns before touching controls.
                if (!IsLoaded || _cts.IsCancellationRequested) return;

                if (await _gitService.IsConflictResolutionInProgressAsync(_active.WorkingDirectory))
                {
                    // User closed the resolver without finishing or aborting — close this window too.
                    MessageBox.Show(this,
                        "Conflict resolution is still in progress. Reopen the Commit window to continue or abort the resolution.",
                        "Resolution still active", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Close();
                    return;
                }
            }

            // Order per repo matters. Branch info sets HasUpstream, which the unpushed header text
            // uses. The unpushed list must be filled before the changed files, whose status
            // message and ComputeEntryStep read both counts.
            foreach (var ctx in _contexts)
            {
                await LoadBranchInfoAsync(ctx);
                await LoadBranchesAsync(ctx);
                await LoadUnpushedCommitsAsync(ctx);
                await LoadChangedFilesAsync(ctx);
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                ComputeEntryStep(ctx);
            }

            // Normal completion. Clearing _isInitializing here means the finally block below skips
            // its duplicate re-enable.
            _isInitializing = false;
            SelectAllButton.IsEnabled = true;
            DeselectAllButton.IsEnabled = true;
            GenerateMessageButton.IsEnabled = true;
            RepoSelectorList.IsEnabled = true;
            ApplyEntryStepForActive();
            UpdateButtonStates();
            RefreshAllSelectorBadges();

            if (!IsLoaded || _cts.IsCancellationRequested) return;

            // Remote check (force fetch) gets its own status message; the file-count message is
            // restored afterwards.
            var fileCountStatus = StatusText.Text;
            StatusText.Text = "Checking remote...";
            foreach (var ctx in _contexts)
            {
                try
                {
                    // A failed fetch is logged and the loop moves on. The incoming count is still
                    // read from whatever remote state git already has.
                    await _forceFetchByRepo(ctx.WorkingDirectory);
                }
                catch (Exception fetchEx)
                {
                    DiagnosticLogger.Log("CommitWindow", $"ForceFetch failed: {fetchEx.Message}");
                }
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                await LoadIncomingCountAsync(ctx);
            }
            UpdateButtonStates();
            RefreshAllSelectorBadges();
            StatusText.Text = fileCountStatus;
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("CommitWindow", $"Loaded failed: {ex.GetType().Name}: {ex.Message}");
            if (IsLoaded)
            {
                StatusText.Text = $"Init error: {ex.Message}";
                RefreshReviewWarningBanner();
            }
        }
        finally
        {
            // Runs when an exception escaped before initialization completed. It re-enables the
            // controls so the window is not stuck disabled. After an early return caused by
            // closing, IsLoaded is false and no control is touched.
            if (_isInitializing)
            {
                _isInitializing = false;
                if (IsLoaded)
                {
                    SelectAllButton.IsEnabled = true;
                    DeselectAllButton.IsEnabled = true;
                    GenerateMessageButton.IsEnabled = true;
                    RepoSelectorList.IsEnabled = true;
                    ApplyEntryStepForActive();
                    UpdateButtonStates();
                    RefreshAllSelectorBadges();
                }
            }
        }
    }

    // Entry is step 0 only when both the changed-file list and unpushed list are empty; step 4
    // when the file list is empty but there ARE unpushed commits (push-only entry); step 1 otherwise.
    private static void ComputeEntryStep(RepoCommitContext ctx)
    {
        if (ctx.Files.Count == 0 && ctx.Unpushed.Count == 0)
        {
            ctx.CurrentStep = 0;
        }
        else if (ctx.Files.Count == 0 && ctx.Unpushed.Count > 0)
        {
            ctx.PushOnlyEntry = true;
            ctx.CurrentStep = 4;
        }
        else
        {
            ctx.CurrentStep = 1;
        }
    }

    // The indicator/controls are a single shared UI — only ever driven for the active context.
    private void ApplyEntryStepForActive()
    {
        ComputeEntryStep(_active);
        GoToStep(_active.CurrentStep);
    }

    /// <summary>
    /// A failure is recorded as 0 incoming commits, which hides the Pull button on step 4.
    /// </summary>
    private async Task LoadIncomingCountAsync(RepoCommitContext ctx)
    {
        try
        {
            ctx.IncomingCount = await _gitService.GetIncomingCommitsCountAsync(ctx.WorkingDirectory);
        }
        catch (Exception ex)
        {
            ctx.IncomingCount = 0;
            DiagnosticLogger.Log("CommitWindow", $"LoadIncomingCount failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds the branch label from the first element of GetStatusAsync, where an empty name means
    /// detached HEAD, and from the upstream name. HasUpstream is stored even for inactive repos,
    /// because their unpushed header and step 4 need it later.
    /// </summary>
    private async Task LoadBranchInfoAsync(RepoCommitContext ctx)
    {
        try
        {
            // "Branch: main → server: origin/main", "Branch: main (no upstream)" or "Branch: (detached HEAD)"
            var branch = (await _gitService.GetStatusAsync(ctx.WorkingDirectory)).Item1;
            var upstream = await _gitService.GetUpstreamAsync(ctx.WorkingDirectory);
            ctx.HasUpstream = !string.IsNullOrEmpty(upstream);

            if (string.IsNullOrEmpty(branch))
            {
                // Detached HEAD state
                ctx.BranchDisplay = "Branch: (detached HEAD)";
            }
            else if (ctx.HasUpstream)
            {
                ctx.BranchDisplay = $"Branch: {branch} → server: {upstream}";
            }
            else
            {
                ctx.BranchDisplay = $"Branch: {branch} (no upstream)";
            }

            // Inactive repos only update their context; SwitchToContext copies BranchDisplay into
            // BranchText when the repo becomes active.
            if (ReferenceEquals(ctx, _active)) BranchText.Text = ctx.BranchDisplay;
        }
        catch (Exception ex)
        {
            ctx.BranchDisplay = "(branch info error)";
            if (ReferenceEquals(ctx, _active)) BranchText.Text = ctx.BranchDisplay;
            DiagnosticLogger.Log("CommitWindow", $"LoadBranchInfo failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Replaces the context's unpushed list and, for the active repo, sets up the expander.
    /// Example: 1 commit reads "1 unpushed commit" and opens the expander; 7 commits read "7
    /// unpushed commits" and stay collapsed. Without an upstream, the text says the first push will
    /// set one.
    /// </summary>
    private async Task LoadUnpushedCommitsAsync(RepoCommitContext ctx)
    {
        try
        {
            // 200-commit cap keeps the panel responsive for very long unpushed branches. The
            // expander is auto-expanded when count <= 5 and hidden when there is nothing to push.
            var all = await _gitService.GetUnpushedCommitsAsync(ctx.WorkingDirectory, 200);
            ctx.Unpushed.Clear();
            foreach (var c in all) ctx.Unpushed.Add(c);

            // Inactive repos only fill their collection; GoToStep(4) rebuilds the expander from
            // that collection when the repo is shown.
            if (!ReferenceEquals(ctx, _active)) return;
            if (ctx.Unpushed.Count == 0)
            {
                UnpushedExpander.Visibility = Visibility.Collapsed;
            }
            else
            {
                UnpushedExpander.Visibility = Visibility.Visible;
                UnpushedExpander.IsExpanded = ctx.Unpushed.Count <= 5;
                string noun = ctx.Unpushed.Count == 1 ? "commit" : "commits";
                UnpushedHeaderText.Text = ctx.HasUpstream
                    ? $"{ctx.Unpushed.Count} unpushed {noun}"
                    : $"{ctx.Unpushed.Count} local {noun} (no upstream — first push will set it)";
            }
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(ctx, _active)) UnpushedExpander.Visibility = Visibility.Collapsed;
            DiagnosticLogger.Log("CommitWindow", $"LoadUnpushedCommits failed: {ex.Message}");
        }
    }

    // Single source of truth for the footer/action button guards.
    private void UpdateButtonStates()
    {
        bool canAct = !_isCommitting && !_isAllInOneRunning;
        PrimaryActionButton.IsEnabled = canAct;
        BackButton.IsEnabled = canAct;
        RepoSelectorList.IsEnabled = canAct && !_isInitializing;
        if (_active.CurrentStep == 4)
        {
            // Pull is only offered once an incoming count has actually been fetched.
            PullButton.Visibility = _active.IncomingCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            PullButton.Content = _active.IncomingCount > 0 ? $"Pull ({_active.IncomingCount})" : "Pull";
            PullButton.IsEnabled = canAct && _active.IncomingCount > 0;
        }
        // All-in-one needs at least one changed file in a repo that has not yet committed in this
        // window.
        AllInOneButton.IsEnabled = canAct && _active.Files.Count > 0 && !_active.CommitSucceeded;
        if (_contexts.Count > 1)
        {
            // Only repos that actually have something to do.
            CommitPushAllButton.IsEnabled = canAct && !_isInitializing && _contexts.Any(c => (c.Files.Count > 0 || c.Unpushed.Count > 0) && !c.CommitSucceeded);
        }
        UpdateStepIndicator();
        RefreshAllSelectorBadges();
        RefreshReviewWarningBanner();
    }

    /// <summary>
    /// Sets the window-wide _isLoading flag even when the repo is inactive, then replaces the file
    /// collection in place so existing bindings see the change. If git throws, the old list is kept
    /// because Clear runs only after the await succeeds.
    /// </summary>
    private async Task LoadChangedFilesAsync(RepoCommitContext ctx)
    {
        bool isActive = ReferenceEquals(ctx, _active);
        _isLoading = true;
        try
        {
            if (isActive) StatusText.Text = "Loading changes...";
            var files = await _gitService.GetChangedFilesWithStatusAsync(ctx.WorkingDirectory);
            ctx.Files.Clear();
            foreach (var file in files) ctx.Files.Add(file);
            if (!isActive) return;
            // Example status lines: no files but 2 unpushed gives "No file changes — 2 commit(s)
            // ready to push."; 5 files gives "5 changed file(s)".
            if (ctx.Files.Count == 0 && ctx.Unpushed.Count > 0)
                StatusText.Text = $"No file changes — {ctx.Unpushed.Count} commit(s) ready to push.";
            else if (ctx.Files.Count == 0)
                StatusText.Text = "No changes.";
            else
                StatusText.Text = $"{ctx.Files.Count} changed file(s)";
            UpdateButtonStates();

        }
        catch (Exception ex)
        {
            if (isActive) StatusText.Text = $"Error: {ex.Message}";
        }
        finally
        {
            // The reset is queued at Background priority so checkbox events from the repopulated
            // list are handled while the flag is still true.
            await Dispatcher.InvokeAsync(() => _isLoading = false, System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    // Load diff text when the user selects a different file in the changed-files list.
    private async void FileListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, such as after the list is cleared, loads nothing and leaves the
        // current diff pane as it is.
        if (FileListBox.SelectedItem is GitFileChange selected)
            await LoadDiffAsync(selected);
    }

    /// <summary>
    /// Loads a preview for one file. Untracked entries with status "?" are read from disk as a file
    /// or folder; tracked files ask GitService for a diff. Only the most recent request may render
    /// its result.
    /// </summary>
    private async Task LoadDiffAsync(GitFileChange file)
    {
        // Cancel any still-running diff load from a previously clicked file, so its delayed
        // result can't render over the newly selected file's diff. The window-lifetime _cts is
        // never cancelled here; _diffCts is a per-click linked source.
        var oldCts = _diffCts;
        _diffCts = null;
        oldCts?.Cancel();
        oldCts?.Dispose();
        var diffCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        _diffCts = diffCts;
        var ct = diffCts.Token;
        try
        {
            string diffContent;
            if (file.DisplayStatus == "?")
            {
                // Untracked file: synthesize a plain-text preview by reading the file off disk.
                if (File.Exists(file.AbsolutePath))
                {
                    // Size-guard first, so a huge untracked file never gets fully read into memory.
                    var info = new FileInfo(file.AbsolutePath);
                    // The threshold is 512 × 1024 = 524288 bytes. Sizes round up to whole KB:
                    // 600000 bytes gives (600000 + 1023) / 1024 = 586 KB.
                    if (info.Length > 512 * 1024)
                    {
                        diffContent = $"(new file: {file.RelativePath} — {(info.Length + 1023) / 1024}KB, too large to preview)";
                    }
                    else
                    {
                        var bytes = await File.ReadAllBytesAsync(file.AbsolutePath, ct);
                        var probeLen = Math.Min(bytes.Length, 8192);
                        // A NUL byte anywhere in the first 8192 bytes, or in the whole file if it
                        // is shorter, marks the file as binary and shows a one-line placeholder
                        // instead of text.
                        if (Array.IndexOf(bytes, (byte)0, 0, probeLen) >= 0)
                        {
                            diffContent = $"(binary file: {file.RelativePath} — {(info.Length + 1023) / 1024}KB)";
                            RenderDiff(diffContent);
                            return;
                        }
                        // Each line of a new file gets a '+' prefix, so RenderDiff colours the
                        // whole preview as additions.
                        var contentLines = Encoding.UTF8.GetString(bytes).Split('\n');
                        var sb = new StringBuilder();
                        sb.AppendLine($"(new file: {file.RelativePath})");
                        foreach (var line in contentLines)
                            sb.AppendLine("+" + line);
                        diffContent = sb.ToString();
                    }
                }
                else if (Directory.Exists(file.AbsolutePath))
                {
                    // A brand-new directory is collapsed into a single untracked entry by git
                    // status; list everything under it instead (capped at 200 files).
                    var allPaths = Directory.EnumerateFiles(file.AbsolutePath, "*", SearchOption.AllDirectories);
                    var sb = new StringBuilder();
                    sb.AppendLine($"(new folder: {file.RelativePath})");
                    var count = 0;
                    foreach (var child in allPaths)
                    {
                        if (count >= 200)
                        {
                            sb.AppendLine("... (more files not shown)");
                            break;
                        }
                        // Paths are made relative to the active repo and use forward slashes.
                        // Example: C:\repo\new\a.txt under C:\repo is shown as "+new/a.txt".
                        var rel = Path.GetRelativePath(_active.WorkingDirectory, child).Replace('\\', '/');
                        sb.AppendLine("+" + rel);
                        count++;
                    }
                    diffContent = sb.ToString();
                }
                else
                {
                    diffContent = "(untracked file not found on disk)";
                }
            }
            else
            {
                // The file's staged flag is passed along to GitService. A blank result is replaced
                // by a placeholder so the pane never stays empty.
                var diffText = await _gitService.GetFileDiffAsync(file.RelativePath, file.IsStaged, _active.WorkingDirectory);
                diffContent = string.IsNullOrWhiteSpace(diffText) ? "(no diff available)" : diffText;
            }
            // If a newer click or a repo switch cancelled this load while it awaited, the stale
            // result is dropped here instead of overwriting the current diff.
            ct.ThrowIfCancellationRequested();
            RenderDiff(diffContent);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Errors are shown only while the window is still open, so nothing is written into a
            // closing window.
            if (!_cts.IsCancellationRequested)
            {
                DiffTextBlock.Inlines.Clear();
                DiffTextBlock.Text = $"Error loading diff: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// Renders diff text into DiffTextBlock inlines with +/- coloring.
    /// Caps at 2000 lines to prevent UI freeze on huge diffs.
    /// </summary>
    private void RenderDiff(string diffText)
    {
        // Text is cleared as well as Inlines because the error path writes to Text, and both would
        // otherwise display.
        DiffTextBlock.Text = null;
        DiffTextBlock.Inlines.Clear();
        var primaryBrush = (Brush)FindResource("AccentBrush");
        var greenBrush = (Brush)FindResource("SuccessBrush");
        var redBrush = (Brush)FindResource("ErrorBrush");
        var textBrush = (Brush)FindResource("TextBrush");
        var rawLines = diffText.Split('\n');
        var maxLines = Math.Min(rawLines.Length, 2000);
        for (int i = 0; i < maxLines; i++)
        {
            var line = rawLines[i];
            // Order matters: "+++" and "---" file header lines match the '+' and '-' tests first,
            // so they are green and red. Only lines starting with "@@" get the accent brush.
            Brush brush =
                  line.StartsWith('+') ? greenBrush :
                  line.StartsWith('-') ? redBrush :
                  line.StartsWith("@@") ? primaryBrush :
                                   textBrush;
            DiffTextBlock.Inlines.Add(new Run(line + "\n") { Foreground = brush });
        }
        // Example: a diff of 2500 lines renders 2000 lines followed by "... (500 more lines
        // truncated)".
        if (rawLines.Length > maxLines)
        {
            DiffTextBlock.Inlines.Add(new Run($"\n... ({rawLines.Length - maxLines} more lines truncated)")
            {
                Foreground = (Brush)FindResource("TextSecondaryBrush")
            });
        }
    }

    // Per-file and Select-All / Deselect-All staging calls are serialized through the active
    // repo's StagingSemaphore.

    private async void FileCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        // Skips the event when it comes from reloading, reverting, batch staging or a running
        // commit, so only a real user click stages a file.
        if (_isLoading || _isRevertingCheckbox || _isBatchOperation || _isCommitting || _isAllInOneRunning) return;
        if (sender is CheckBox cb && cb.DataContext is GitFileChange file)
        {
            // The context is captured before the await so that the same repo's semaphore is
            // released and the same working directory is staged, even if the active repo changes
            // meanwhile.
            var ctx = _active;
            try
            {
                await ctx.StagingSemaphore.WaitAsync(_cts.Token);
            }
            catch (OperationCanceledException)
            {
                return; // Window closing — abort silently.
            }
            try
            {
                // The model's IsStaged flag changes only after git succeeds. On failure the
                // checkbox is reset to that flag under _isRevertingCheckbox, so the reset does not
                // trigger an unstage.
                if (!await _gitService.StageFileAsync(file.RelativePath, ctx.WorkingDirectory))
                {
                    _isRevertingCheckbox = true;
                    try { cb.IsChecked = file.IsStaged; }
                    finally { _isRevertingCheckbox = false; }
                    StatusText.Text = $"Failed to stage: {file.RelativePath}";
                }
                else
                {
                    file.IsStaged = true;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // unexpected exception — revert checkbox so it doesn't lie about state
                _isRevertingCheckbox = true;
                try { cb.IsChecked = file.IsStaged; }
                finally { _isRevertingCheckbox = false; }
                StatusText.Text = $"Stage error: {ex.Message}";
            }
            finally
            {
                // Release runs in finally so that a failed stage cannot leave the semaphore held;
                // ObjectDisposedException is ignored.
                try { ctx.StagingSemaphore.Release(); } catch (ObjectDisposedException) { }
            }
        }
    }

    private async void FileCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        // Mirror of the Checked handler: the same guards and revert rules, calling unstage
        // instead.
        if (_isLoading || _isRevertingCheckbox || _isBatchOperation || _isCommitting || _isAllInOneRunning) return;
        if (sender is CheckBox cb && cb.DataContext is GitFileChange file)
        {
            var ctx = _active;
            try
            {
                await ctx.StagingSemaphore.WaitAsync(_cts.Token);
            }
            catch (OperationCanceledException)
            {
                return; // Window closing — abort silently.
            }
            try
            {
                if (!await _gitService.UnstageFileAsync(file.RelativePath, ctx.WorkingDirectory))
                {
                    _isRevertingCheckbox = true;
                    try { cb.IsChecked = file.IsStaged; }
                    finally { _isRevertingCheckbox = false; }
                    StatusText.Text = $"Failed to unstage: {file.RelativePath}";
                }
                else
                {
                    file.IsStaged = false;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // unexpected exception — revert checkbox so it doesn't lie about state
                _isRevertingCheckbox = true;
                try { cb.IsChecked = file.IsStaged; }
                finally { _isRevertingCheckbox = false; }
                StatusText.Text = $"Unstage error: {ex.Message}";
            }
            finally
            {
                try { ctx.StagingSemaphore.Release(); } catch (ObjectDisposedException) { }
            }
        }
    }

    /// <summary>
    /// Stages every file not yet staged in one call, then reloads the list from git instead of
    /// patching the flags. The checkboxes then show git's actual state. _isBatchOperation keeps the
    /// per-checkbox handlers out of the reload's events.
    /// </summary>
    private async void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || _isBatchOperation || _isCommitting || _isAllInOneRunning) return;
        try
        {
            _isBatchOperation = true;
            SelectAllButton.IsEnabled = false;
            DeselectAllButton.IsEnabled = false;
            int failCount;
            var ctx = _active;
            try
            {
                await ctx.StagingSemaphore.WaitAsync(_cts.Token);
            }
            catch (OperationCanceledException)
            {
                return; // Window closing — abort silently.
            }
            try
            {
                var unstagedPaths = ctx.Files.Where(f => !f.IsStaged).Select(f => f.RelativePath).ToList();
                failCount = await _gitService.StageFilesAsync(unstagedPaths, ctx.WorkingDirectory);
            }
            finally
            {
                try { ctx.StagingSemaphore.Release(); } catch (ObjectDisposedException) { }
            }
            // The reload runs after the semaphore is released; it only reads status and takes no
            // staging lock.
            await LoadChangedFilesAsync(ctx);
            // Overwrites the file-count status from the reload, so partial failures stay visible.
            if (failCount > 0) StatusText.Text = $"Warning: {failCount} file(s) failed to stage.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { StatusText.Text = $"Stage error: {ex.Message}"; }
        finally
        {
            _isBatchOperation = false;
            SelectAllButton.IsEnabled = true;
            DeselectAllButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Mirror of SelectAll_Click, covering the staged files and unstaging them.
    /// </summary>
    private async void DeselectAll_Click(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || _isBatchOperation || _isCommitting || _isAllInOneRunning) return;
        try
        {
            _isBatchOperation = true;
            SelectAllButton.IsEnabled = false;
            DeselectAllButton.IsEnabled = false;
            int failCount;
            var ctx = _active;
            try
            {
                await ctx.StagingSemaphore.WaitAsync(_cts.Token);
            }
            catch (OperationCanceledException)
            {
                return; // Window closing — abort silently.
            }
            try
            {
                var stagedPaths = ctx.Files.Where(f => f.IsStaged).Select(f => f.RelativePath).ToList();
                failCount = await _gitService.UnstageFilesAsync(stagedPaths, ctx.WorkingDirectory);
            }
            finally
            {
                try { ctx.StagingSemaphore.Release(); } catch (ObjectDisposedException) { }
            }
            await LoadChangedFilesAsync(ctx);
            if (failCount > 0) StatusText.Text = $"Warning: {failCount} file(s) failed to unstage.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { StatusText.Text = $"Unstage error: {ex.Message}"; }
        finally
        {
            _isBatchOperation = false;
            SelectAllButton.IsEnabled = true;
            DeselectAllButton.IsEnabled = true;
        }
    }

    // Returns true if a message was actually generated and applied to the box.
    // Returns false if the staged diff could not be read (_stagedDiffUnreadable is set), if
    // nothing is staged, or if Claude returned an empty/blank response.
    // Any exception (timeout, process failure) propagates to the caller.
    private async Task<bool> GenerateMessageAsync(CancellationToken ct)
    {
        // Cleared first so callers can tell an unreadable diff from an empty diff or an empty
        // reply for this attempt only.
        _stagedDiffUnreadable = null;
        var diff = await _gitService.GetStagedDiffAsync(_active.WorkingDirectory);
        if (diff == null)
        {
            _stagedDiffUnreadable = "Could not read the staged changes (git did not answer). Nothing was generated.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(diff))
            return false;
        // The message box is replaced only when the reply has text; a blank reply leaves the
        // user's current text untouched.
        var message = await GenerateMessageFromDiffAsync(_active.WorkingDirectory, diff, ct);
        if (!string.IsNullOrWhiteSpace(message))
        {
            CommitMessageBox.Text = message.Trim();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Diff-based generation: sends the staged diff (capped at 200 lines) to the Claude CLI
    /// without tools. The returned text is used as-is apart from trimming.
    /// </summary>
    private async Task<string?> GenerateMessageFromDiffAsync(string workingDir, string diff, CancellationToken ct)
    {
        var lines = diff.Split('\n');
        if (lines.Length > 200)
            diff = string.Join('\n', lines.Take(200)) + "\n... (truncated)";
        var msg = await RunClaudeAsync(CommitMessagePrompt, diff, workingDir, ct);
        return string.IsNullOrWhiteSpace(msg) ? null : msg.Trim();
    }

    /// <summary>Error Details button — shows the most recent captured generation failure.</summary>
    private void ErrorDetails_Click(object sender, RoutedEventArgs e)
    {
        if (_lastGenerationError is not null)
            MessageBox.Show(_lastGenerationError, "Generation Error Details", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Interactive generation with retries. Any outcome that throws no exception ends the loop, so
    /// an empty reply or nothing staged is reported once and never retried. Rate limits stop at
    /// once. Transient errors retry with backoff up to the limit for their kind, and anything else
    /// ends the loop with its error kept.
    /// </summary>
    private async void GenerateMessage_Click(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || _isGenerating || _isAllInOneRunning) return;
        try
        {
            _isGenerating = true;
            GenerateMessageButton.IsEnabled = false;
            RepoSelectorList.IsEnabled = false;
            GeneratingIndicator.Visibility = Visibility.Visible;
            ErrorDetailsButton.Visibility = Visibility.Collapsed;
            _lastGenerationError = null;
            StatusText.Text = $"Generating commit message — Claude...";
            Exception? lastException = null;
            int maxAttempts = MaxGenerationAttempts;
            int attemptsMade = 0;
            for (int attempt = 1; attempt <= MaxGenerationAttempts; attempt++)
            {
                attemptsMade = attempt;
                try
                {
                    if (attempt > 1)
                        StatusText.Text = $"Generating... (retry {attempt}/{maxAttempts})";
                    // The status line explains a false result in this order: unreadable diff, then
                    // no staged files, otherwise an empty reply.
                    if (await GenerateMessageAsync(_cts.Token))
                    {
                        StatusText.Text = $"Message generated.";
                        _lastGenerationError = null;
                        ErrorDetailsButton.Visibility = Visibility.Collapsed;
                    }
                    else if (_stagedDiffUnreadable is not null)
                        StatusText.Text = _stagedDiffUnreadable;
                    else if (!_active.Files.Any(f => f.IsStaged))
                        StatusText.Text = "No staged changes to generate message from. Stage files first.";
                    else
                        StatusText.Text = $"Claude returned empty response.";
                    lastException = null;
                    break;
                }
                catch (OperationCanceledException) { throw; }
                catch (ObjectDisposedException) { throw; }
                catch (Exception ex)
                {
                    // The rate-limit test runs before the transient test, so a rate limit is never
                    // retried.
                    if (ClaudeCliErrors.IsRateLimitError(ex))
                    {
                        MessageBox.Show("Claude API rate limit reached. Please wait a minute before trying again.", "Rate Limit", MessageBoxButton.OK, MessageBoxImage.Warning);
                        StatusText.Text = $"Rate limit reached.";
                        return;
                    }
                    // Example: a timeout on attempt 1 sets the limit to 2 and retries after 1s; a
                    // second timeout fails 2 < 2 and ends with "2 attempt(s)". Three generic
                    // transient failures retry after 1s and then 3s, and stop on attempt 3.
                    maxAttempts = ex is ClaudeCliTimeoutException ? TimeoutAttempts : TransientAttempts;
                    if (ClaudeCliErrors.IsTransientError(ex) && attempt < maxAttempts)
                    {
                        // Backoff 1s before attempt 2, 3s before attempt 3.
                        var delaySeconds = attempt == 1 ? 1 : 3;
                        StatusText.Text = ex is ClaudeCliTimeoutException tx
                            ? $"Generation timed out after {tx.TimeoutSeconds}s — retry {attempt + 1}/{maxAttempts} in {delaySeconds}s..."
                            : $"Generating... (retry {attempt + 1}/{maxAttempts} in {delaySeconds}s)";
                        // The delay uses the window token, so closing during the backoff ends the
                        // loop through the OperationCanceledException handler.
                        await Task.Delay(delaySeconds * 1000, _cts.Token);
                    }
                    else
                    {
                        lastException = ex;
                        break;
                    }
                }
            }

            // Only failures that ran out of retries or were not transient reach here; the full
            // capped exception goes to the Details button and the log.
            if (lastException is not null)
            {
                StatusText.Text = lastException is ClaudeCliTimeoutException tx
                    ? $"Generation timed out after {tx.TimeoutSeconds}s ({attemptsMade} attempt(s)). Retry, or write the message manually."
                    : "Generation failed.";
                var errorReport = CapError(lastException);
                _lastGenerationError = errorReport;
                ErrorDetailsButton.Visibility = Visibility.Visible;
                CoreDiagnostics.Log("COMMIT_GEN", $"Generation gave up after {attemptsMade} attempt(s): {errorReport}");
            }
        }
        catch (OperationCanceledException) { StatusText.Text = $"Generation cancelled."; }
        catch (ObjectDisposedException) { StatusText.Text = $"Generation cancelled."; }
        finally
        {
            // Re-enables the generate button and the repo selector whatever the outcome.
            _isGenerating = false;
            GenerateMessageButton.IsEnabled = true;
            RepoSelectorList.IsEnabled = true;
            GeneratingIndicator.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Overload bound to the active repo's working directory.
    /// </summary>
    private Task<string?> RunClaudeAsync(string prompt, string stdinInput, CancellationToken ct)
        => RunClaudeAsync(prompt, stdinInput, _active.WorkingDirectory, ct);

    /// <summary>
    /// Builds a one-shot, non-agentic CLI call: prompt as -p, at most 3 turns, plain-text output,
    /// strict MCP config and the runner's no-tools arguments. The diff goes on stdin and the run is
    /// bounded by the 180-second watchdog. The tracker scope is labelled with the repo folder and
    /// ends when the call returns or throws.
    /// </summary>
    private async Task<string?> RunClaudeAsync(string prompt, string stdinInput, string workingDir, CancellationToken ct)
    {
        var args = new List<string>
        {
            "-p", prompt,
            "--max-turns", "3",
            "--output-format", "text",
            "--strict-mcp-config"
        };
        // No tools for this non-agentic generation: the diff is passed on stdin.
        args.AddRange(ClaudeCliOneShotRunner.NoToolsArgs);
        // Watchdog against a hung Claude call via GenerationTimeoutSeconds.
        using var _commitMsgScope = _commitMsgTracker?.BeginGeneration(RepoLabel(workingDir));
        return await ClaudeCliOneShotRunner.RunAsync(
            _claudeExePath, args, stdinInput, workingDir,
            GenerationTimeoutSeconds, "commit message generation", ct);
    }

    /// <summary>Folder name of the repo, or "commit message" when none can be derived.</summary>
    private static string RepoLabel(string workingDir)
    {
        if (string.IsNullOrWhiteSpace(workingDir))
            return "commit message";
        var name = Path.GetFileName(workingDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return string.IsNullOrWhiteSpace(name) ? "commit message" : name;
    }

    /// <summary>
    /// Uses Exception.ToString, so the report includes type, message, stack trace and inner
    /// exceptions, capped at ErrorTextCap.
    /// </summary>
    private static string CapError(Exception ex)
    {
        var full = ex.ToString();
        return CapText(full, ErrorTextCap);
    }

    /// <summary>
    /// Text at or under the cap is returned as is. Longer text is cut at the cap, one character
    /// earlier if that would split a surrogate pair, and a truncation marker is appended. The
    /// result can therefore exceed the cap by the marker's length.
    /// </summary>
    private static string CapText(string text, int cap)
    {
        if (text.Length <= cap) return text;
        var cut = cap;
        if (char.IsHighSurrogate(text[cut - 1])) cut--;
        return text[..cut] + "\n… (truncated)";
    }

    private async void Commit_Click(object sender, RoutedEventArgs e)
        => await DoCommitAsync(push: false);

    private async void CommitAndPush_Click(object sender, RoutedEventArgs e)
        => await DoCommitAsync(push: true);

    /// <summary>
    /// Shared push-failure handling. For a non-fast-forward rejection it asks the user and, on
    /// Yes, force-fetches, runs <see cref="GitService.PullRebaseAsync"/> (opening the conflict
    /// resolver if needed), refreshes this window and retries the push once. Returns true if the
    /// push actually succeeded after recovery.
    /// </summary>
    private async Task<bool> HandlePushFailureAsync(string pushStderr)
    {
        switch (PushFailureClassifier.Classify(pushStderr))
        {
            case PushFailureKind.NonFastForward:
            {
                var confirm = MessageBox.Show(this, "Remote has new commits.\n\nPull (rebase) and retry push?",
                    "Push rejected", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes)
                {
                    StatusText.Text = "Push rejected — pull new commits first.";
                    return false;
                }

                StatusText.Text = "Pulling...";
                try
                {
                    await _forceFetchByRepo(_active.WorkingDirectory);
                }
                catch (Exception fetchEx)
                {
                    DiagnosticLogger.Log("CommitWindow", $"ForceFetch in push-recovery failed: {fetchEx.Message}");
                }
                if (!IsLoaded || _cts.IsCancellationRequested) return false;
                await LoadIncomingCountAsync(_active);
                if (!IsLoaded || _cts.IsCancellationRequested) return false;

                var (pullSuccess, hasConflicts, pullError) = await _gitService.PullRebaseAsync(_active.WorkingDirectory);
                if (!IsLoaded || _cts.IsCancellationRequested) return false;
                // Conflicts are checked before the success flag, so a conflicted pull always opens
                // the resolver, whatever pullSuccess says.
                if (hasConflicts)
                {
                    // A6.6 — resolve conflicts inline so the push retry can follow directly.
                    StatusText.Text = "Merge conflict — opening resolution window...";
                    var resolverWindow = new ConflictResolutionWindow(_gitService, _active.WorkingDirectory, _claudeExePath)
                    {
                        Owner = this
                    };
                    resolverWindow.ShowDialog();
                    if (!IsLoaded || _cts.IsCancellationRequested) return false;

                    if (await _gitService.IsConflictResolutionInProgressAsync(_active.WorkingDirectory))
                    {
                        // Still unresolved (user closed without finishing/aborting) — don't retry.
                        StatusText.Text = "Conflict resolution incomplete — push aborted.";
                        return false;
                    }
                    // Else: resolved OR aborted — the working tree is clean again, retry below.
                }
                else if (!pullSuccess)
                {
                    StatusText.Text = $"Pull failed: {pullError}";
                    return false;
                }

                // Reloads in the same order as CommitWindow_Loaded, so the branch label, unpushed
                // header and file list all reflect the rebased history before the retry.
                await LoadBranchInfoAsync(_active);
                if (!IsLoaded || _cts.IsCancellationRequested) return false;
                await LoadUnpushedCommitsAsync(_active);
                if (!IsLoaded || _cts.IsCancellationRequested) return false;
                await LoadIncomingCountAsync(_active);
                if (!IsLoaded || _cts.IsCancellationRequested) return false;
                await LoadChangedFilesAsync(_active);
                if (!IsLoaded || _cts.IsCancellationRequested) return false;

                StatusText.Text = "Retrying push...";
                var (retrySuccess, retryError) = await PushWithSelectedBranchAsync();
                if (!IsLoaded || _cts.IsCancellationRequested) return false;
                if (!retrySuccess)
                {
                    StatusText.Text = $"Push failed after pull: {retryError}";
                    return false;
                }
                return true;
            }
            // The other kinds show a message box with the raw stderr appended and return false,
            // leaving the commit in place locally.
            case PushFailureKind.AuthenticationFailed:
                MessageBox.Show(this, "Git could not authenticate. Check your credential manager or SSH key configuration.\n\nDetails:\n" + pushStderr,
                    "Authentication failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                StatusText.Text = "Push failed: authentication error.";
                return false;
            case PushFailureKind.ProtectedBranch:
                MessageBox.Show(this, "This branch is protected. Consider using a feature branch or requesting write access.\n\nDetails:\n" + pushStderr,
                    "Protected branch", MessageBoxButton.OK, MessageBoxImage.Warning);
                StatusText.Text = "Push failed: protected branch.";
                return false;
            default:
                MessageBox.Show(this, pushStderr, "Push failed", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText.Text = $"Push failed.";
                return false;
        }
    }

    /// <summary>
    /// Pull with rebase for the active repo, reusing _isCommitting as the busy flag so other
    /// actions and repo switching stay blocked. Success reloads the repo views. A conflict opens
    /// the modal resolver, and the status then reports whether the rebase continued, was aborted or
    /// the resolver was simply closed.
    /// </summary>
    private async void Pull_Click(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || _isCommitting || _isAllInOneRunning) return;
        try
        {
            _isCommitting = true;
            UpdateButtonStates();
            StatusText.Text = "Pulling...";
            // _isCommitting keeps the repo selector disabled for the whole pull.
            var (pullSuccess, hasConflicts, pullError) = await _gitService.PullRebaseAsync(_active.WorkingDirectory);
            if (!IsLoaded || _cts.IsCancellationRequested) return;
            if (pullSuccess)
            {
                await LoadBranchInfoAsync(_active);
                await LoadUnpushedCommitsAsync(_active);
                await LoadIncomingCountAsync(_active);
                await LoadChangedFilesAsync(_active);
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                StatusText.Text = "Pulled successfully.";
            }
            else if (hasConflicts)
            {
                StatusText.Text = "Merge conflict — opening resolution window...";
                var resolverWindow = new ConflictResolutionWindow(_gitService, _active.WorkingDirectory, _claudeExePath)
                {
                    Owner = this
                };
                resolverWindow.ShowDialog();
                if (!IsLoaded || _cts.IsCancellationRequested) return;

                if (await _gitService.IsConflictResolutionInProgressAsync(_active.WorkingDirectory))
                {
                    // The busy flag is cleared before Close so that CommitWindow_Closing does not
                    // offer to wait for an operation that is only showing this message.
                    _isCommitting = false;
                    // User closed the resolver without finishing or aborting — close this window too.
                    MessageBox.Show(this,
                        "Conflict resolution is still in progress. Reopen the Commit window to continue or abort the resolution.",
                        "Resolution still active", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Close();
                    return;
                }

                await LoadBranchInfoAsync(_active);
                await LoadUnpushedCommitsAsync(_active);
                await LoadIncomingCountAsync(_active);
                await LoadChangedFilesAsync(_active);
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                StatusText.Text = resolverWindow.RebaseContinued ? "Conflicts resolved, rebase completed." :
                    resolverWindow.RebaseAborted ? "Rebase aborted." : "Resolution window closed.";
            }
            else
            {
                _closeAfterCompletion = false;
                StatusText.Text = $"Pull failed: {pullError}";
            }
        }
        catch (Exception ex)
        {
            _closeAfterCompletion = false;
            StatusText.Text = $"Pull error: {ex.Message}";
        }
        finally
        {
            // Runs on every exit, including early returns. A close queued by the Closing guard
            // while the pull ran is carried out here.
            _isCommitting = false;
            if (IsLoaded) UpdateButtonStates();
            if (_closeAfterCompletion && IsLoaded) { _closeAfterCompletion = false; Close(); }
        }
    }

    // Step 4's Push button: pushes whatever this repo already has committed. On success the
    // close is queued and performed in finally, after _isCommitting has been cleared.
    private async void PushOnly_Click(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || _isCommitting || _isAllInOneRunning) return;
        try
        {
            _isCommitting = true;
            UpdateButtonStates();
            StatusText.Text = "Pushing...";
            var (pushSuccess, pushError) = await PushWithSelectedBranchAsync();
            if (!IsLoaded || _cts.IsCancellationRequested) return;
            if (!pushSuccess)
            {
                _closeAfterCompletion = false;
                var recovered = await HandlePushFailureAsync(pushError);
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                if (recovered)
                {
                    await LoadUnpushedCommitsAsync(_active);
                    StatusText.Text = "Pushed successfully.";
                    _closeAfterCompletion = true;
                }
                return;
            }
            await LoadUnpushedCommitsAsync(_active);
            StatusText.Text = "Pushed successfully.";
            _closeAfterCompletion = true;
            return;
        }
        catch (Exception ex)
        {
            _closeAfterCompletion = false;
            StatusText.Text = $"Push error: {ex.Message}";
            return;
        }
        finally
        {
            _isCommitting = false;
            if (IsLoaded) UpdateButtonStates();
            if (_closeAfterCompletion && IsLoaded) { _closeAfterCompletion = false; Close(); }
        }
    }

    /// <summary>Commits the staged files of the active repo and optionally pushes. Returns a
    /// non-null error for message/commit failures. When the commit succeeded but the push
    /// failed, the push error is returned so the caller can run
    /// <see cref="HandlePushFailureAsync"/>.</summary>
    private async Task<(bool Success, string? Error)> CommitAndOptionallyPushCoreAsync(bool push)
    {
        var msg = CommitMessageBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(msg))
            return (false, "Please enter a commit message.");

        var paths = _active.Files.Where(f => f.IsStaged).DistinctBy(f => f.RelativePath).Select(f => f.RelativePath).ToList();
        if (paths.Count == 0)
            return (false, "No files staged for commit.");

        // Tag every commit made through this window with its origin.
        var fullMsg = CommitOriginFormat.Compose(msg, CommitOrigin.UserManual);
        var (commitSuccess, commitOutput) = await _gitService.CommitFilesAsync(paths, fullMsg, _active.WorkingDirectory, CollectCommitWarning);
        if (!commitSuccess)
            return (false, $"Commit failed: {commitOutput}");
        _active.CommitSucceeded = true;

        if (push)
        {
            StatusText.Text = "Pushing...";
            var (pushSuccess, pushError) = await PushWithSelectedBranchAsync();
            // Closing during the push returns (false, null). The null error makes callers skip
            // both push recovery and the error message.
            if (!IsLoaded || _cts.IsCancellationRequested) return (false, null);
            if (!pushSuccess)
                return (false, pushError); // Commit succeeded, push failed — caller handles recovery.
        }

        return (true, null);
    }

    /// <summary>
    /// Three outcomes. An already committed repo asked to push only pushes. An already committed
    /// repo asked only to commit does nothing. Otherwise it commits and optionally pushes. A
    /// successful push queues the close. A local-only commit reloads the repo and moves to step 4
    /// instead.
    /// </summary>
    private async Task DoCommitAsync(bool push)
    {
        if (_isInitializing || _isCommitting || _isAllInOneRunning) return;
        if (_active.CommitSucceeded && push)
        {
            // Already committed — only the push remains.
            try
            {
                _isCommitting = true;
                UpdateButtonStates();
                StatusText.Text = "Pushing...";
                var (pushSuccess, pushError) = await PushWithSelectedBranchAsync();
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                if (!pushSuccess)
                {
                    _closeAfterCompletion = false;
                    var recovered = await HandlePushFailureAsync(pushError);
                    if (!IsLoaded || _cts.IsCancellationRequested) return;
                    if (recovered)
                    {
                        StatusText.Text = "Pushed successfully.";
                        _closeAfterCompletion = true;
                    }
                    return;
                }
                StatusText.Text = "Pushed successfully.";
                _closeAfterCompletion = true;
            }
            catch (Exception ex)
            {
                _closeAfterCompletion = false;
                StatusText.Text = $"Push error: {ex.Message}";
            }
            finally
            {
                _isCommitting = false;
                if (IsLoaded) UpdateButtonStates();
                if (_closeAfterCompletion && IsLoaded) { _closeAfterCompletion = false; Close(); }
            }
            return;
        }
        // A second local commit in the same window is refused; step 4 is the only way forward once
        // CommitSucceeded is set.
        if (_active.CommitSucceeded) return;

        try
        {
            _isCommitting = true;
            UpdateButtonStates();
            StatusText.Text = "Committing...";
            var (success, errorMessage) = await CommitAndOptionallyPushCoreAsync(push);
            if (!IsLoaded || _cts.IsCancellationRequested) return;
            if (!success)
            {
                // Example: (false, stderr) with CommitSucceeded true means the commit landed and
                // only the push failed, so recovery is offered. (false, "Commit failed: …") with
                // CommitSucceeded still false is shown as a plain error.
                if (_active.CommitSucceeded && errorMessage is not null)
                {
                    // Push failed after a successful commit.
                    _closeAfterCompletion = false;
                    var recovered = await HandlePushFailureAsync(errorMessage);
                    if (!IsLoaded || _cts.IsCancellationRequested) return;
                    if (recovered)
                    {
                        StatusText.Text = "Committed and pushed successfully.";
                        _closeAfterCompletion = true;
                    }
                    return;
                }
                _closeAfterCompletion = false;
                StatusText.Text = errorMessage ?? "Unknown error.";
                return;
            }

            if (push)
            {
                StatusText.Text = "Committed and pushed successfully.";
                _closeAfterCompletion = true;
                return;
            }

            // With several repos, refresh this repo's changed files so its selector badge and
            // entry step stay accurate.
            if (_contexts.Count > 1)
            {
                await LoadChangedFilesAsync(_active);
                if (!IsLoaded || _cts.IsCancellationRequested) return;
            }
            StatusText.Text = "Committed successfully.";
            await LoadUnpushedCommitsAsync(_active);
            if (!IsLoaded || _cts.IsCancellationRequested) return;
            // A local commit always leaves unpushed commits — continue at the Push step.
            GoToStep(4);
        }
        catch (Exception ex)
        {
            _closeAfterCompletion = false;
            StatusText.Text = $"Error: {ex.Message}";
        }
        finally
        {
            _isCommitting = false;
            if (IsLoaded)
            {
                UpdateButtonStates();
                SurfaceCommitWarnings();
            }
            if (_closeAfterCompletion && IsLoaded) { _closeAfterCompletion = false; Close(); }
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    // All-in-one: stage any unstaged files → generate message if blank → commit & push.
    private async void AllInOne_Click(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || _isCommitting || _isGenerating || _isAllInOneRunning) return;
        if (_active.Files.Count == 0 || _active.CommitSucceeded) return;

        _isAllInOneRunning = true;
        ErrorDetailsButton.Visibility = Visibility.Collapsed;
        _lastGenerationError = null;
        SelectAllButton.IsEnabled = false;
        DeselectAllButton.IsEnabled = false;
        GenerateMessageButton.IsEnabled = false;
        CommitButton.IsEnabled = false;
        CommitPushButton.IsEnabled = false;
        PrimaryActionButton.IsEnabled = false;
        BackButton.IsEnabled = false;
        PullButton.IsEnabled = false;
        AllInOneButton.IsEnabled = false;
        RepoSelectorList.IsEnabled = false;

        try
        {
            StatusText.Text = "Staging...";
            // Stage any unstaged files first (same StagingSemaphore pattern as SelectAll).
            try
            {
                // Uses the same per-repo semaphore as the checkbox handlers, so a staging click
                // cannot interleave with this bulk stage.
                await _active.StagingSemaphore.WaitAsync(_cts.Token);
            }
            catch (OperationCanceledException)
            {
                return; // Window closing — abort silently.
            }
            int failCount;
            try
            {
                var unstagedPaths = _active.Files.Where(f => !f.IsStaged).Select(f => f.RelativePath).ToList();
                failCount = await _gitService.StageFilesAsync(unstagedPaths, _active.WorkingDirectory);
            }
            finally
            {
                try { _active.StagingSemaphore.Release(); } catch (ObjectDisposedException) { }
            }
            await LoadChangedFilesAsync(_active);
            if (!IsLoaded || _cts.IsCancellationRequested) return;
            // Any file that failed to stage stops the run before generation or commit, so nothing
            // is committed from a partly staged set.
            if (failCount > 0)
            {
                StatusText.Text = $"Staging failed: {failCount} file(s) could not be staged.";
                return;
            }

            // Generate message if empty.
            if (string.IsNullOrWhiteSpace(CommitMessageBox.Text))
            {
                StatusText.Text = "Generating message...";
                _isGenerating = true;
                GeneratingIndicator.Visibility = Visibility.Visible;
                try
                {
                    // Retries transient failures; no fallback message is ever substituted.
                    bool generated = false;
                    Exception? lastGenException = null;
                    int maxAttempts = MaxGenerationAttempts;
                    int attemptsMade = 0;
                    // Same retry rules as GenerateMessage_Click, written as exception filters. A
                    // rate limit stops the run. A transient error below its kind's limit backs off
                    // and retries. Anything else is kept and ends the loop.
                    for (int attempt = 1; attempt <= MaxGenerationAttempts; attempt++)
                    {
                        attemptsMade = attempt;
                        try
                        {
                            if (attempt > 1)
                                StatusText.Text = $"Generating... (retry {attempt}/{maxAttempts})";
                            generated = await GenerateMessageAsync(_cts.Token);
                            lastGenException = null;
                            break;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (ObjectDisposedException) { throw; }
                        catch (Exception genEx) when (ClaudeCliErrors.IsRateLimitError(genEx))
                        {
                            MessageBox.Show("Claude API rate limit reached. Please wait a minute before trying again.", "Rate Limit", MessageBoxButton.OK, MessageBoxImage.Warning);
                            StatusText.Text = $"Rate limit reached.";
                            return;
                        }
                        catch (Exception genEx) when (ClaudeCliErrors.IsTransientError(genEx) && attempt < (genEx is ClaudeCliTimeoutException ? TimeoutAttempts : TransientAttempts))
                        {
                            maxAttempts = genEx is ClaudeCliTimeoutException ? TimeoutAttempts : TransientAttempts;
                            // Backoff 1s before attempt 2, 3s before attempt 3.
                            var delayMs = attempt == 1 ? 1000 : 3000;
                            StatusText.Text = genEx is ClaudeCliTimeoutException tx
                                ? $"Generation timed out after {tx.TimeoutSeconds}s — retry {attempt + 1}/{maxAttempts} in {delayMs / 1000}s..."
                                : $"Generating... (retry {attempt + 1}/{maxAttempts} in {delayMs / 1000}s)";
                            await Task.Delay(delayMs, _cts.Token);
                        }
                        catch (Exception genEx)
                        {
                            lastGenException = genEx;
                            break;
                        }
                    }

                    if (lastGenException is not null)
                    {
                        StatusText.Text = lastGenException is ClaudeCliTimeoutException tx
                            ? $"Generation timed out after {tx.TimeoutSeconds}s ({attemptsMade} attempt(s)). Retry, or write the message manually."
                            : "Generation failed.";
                        var errorReport = CapError(lastGenException);
                        _lastGenerationError = errorReport;
                        ErrorDetailsButton.Visibility = Visibility.Visible;
                        CoreDiagnostics.Log("COMMIT_GEN", $"Generation gave up after {attemptsMade} attempt(s): {errorReport}");
                        return;
                    }
                    // A false result with no exception means an unreadable diff, nothing staged or
                    // a blank reply; the run stops so no message is committed that the user has
                    // not seen.
                    if (!generated)
                    {
                        StatusText.Text = _stagedDiffUnreadable ?? "Message generation failed — enter a commit message manually.";
                        return;
                    }
                }
                finally { _isGenerating = false; GeneratingIndicator.Visibility = Visibility.Collapsed; }
                if (!IsLoaded || _cts.IsCancellationRequested) return;
            }

            // Commit & push.
            _isCommitting = true;
            StatusText.Text = "Committing...";
            var (success, errorMessage) = await CommitAndOptionallyPushCoreAsync(push: true);
            if (!IsLoaded || _cts.IsCancellationRequested) return;
            if (!success)
            {
                if (_active.CommitSucceeded && errorMessage is not null)
                {
                    // Push failed after a successful commit.
                    _closeAfterCompletion = false;
                    var recovered = await HandlePushFailureAsync(errorMessage);
                    if (!IsLoaded || _cts.IsCancellationRequested) return;
                    if (recovered)
                    {
                        StatusText.Text = "Done ✓";
                        _closeAfterCompletion = true;
                    }
                    return;
                }
                _closeAfterCompletion = false;
                StatusText.Text = errorMessage ?? "Unknown error.";
                return;
            }

            StatusText.Text = "Done ✓";
            _closeAfterCompletion = true;
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Operation cancelled.";
        }
        catch (Exception ex)
        {
            _closeAfterCompletion = false;
            StatusText.Text = $"Error: {ex.Message}";
        }
        finally
        {
            // Both busy flags are cleared before UpdateButtonStates so it computes the enabled
            // state correctly. The staging and generate buttons come back only when the repo still
            // has nothing committed.
            _isAllInOneRunning = false;
            _isCommitting = false;
            if (IsLoaded)
            {
                if (!_active.CommitSucceeded)
                {
                    SelectAllButton.IsEnabled = true;
                    DeselectAllButton.IsEnabled = true;
                    GenerateMessageButton.IsEnabled = true;
                }
                UpdateButtonStates();
                SurfaceCommitWarnings();
            }
            if (_closeAfterCompletion && IsLoaded) { _closeAfterCompletion = false; Close(); }
        }
    }

    // Batch commit & push: snapshots each eligible repo's typed message into a RepoCommitRequest
    // and delegates the per-repo run to MultiRepoCommitOrchestrator.RunAllAsync through
    // IRepoCommitRunner. Status text and post-batch screen updates stay here.
    private async void CommitPushAll_Click(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || _isCommitting || _isGenerating || _isAllInOneRunning) return;
        var eligible = _contexts.Where(c => (c.Files.Count > 0 || c.Unpushed.Count > 0) && !c.CommitSucceeded).ToList();
        if (eligible.Count == 0) return;

        _isAllInOneRunning = true;
        ErrorDetailsButton.Visibility = Visibility.Collapsed;
        _lastGenerationError = null;
        SelectAllButton.IsEnabled = false;
        DeselectAllButton.IsEnabled = false;
        GenerateMessageButton.IsEnabled = false;
        CommitButton.IsEnabled = false;
        CommitPushButton.IsEnabled = false;
        PrimaryActionButton.IsEnabled = false;
        BackButton.IsEnabled = false;
        PullButton.IsEnabled = false;
        AllInOneButton.IsEnabled = false;
        CommitPushAllButton.IsEnabled = false;
        RepoSelectorList.IsEnabled = false;
        BatchSummaryPanel.Visibility = Visibility.Collapsed;

        // The active repo's live box text is only flushed into its DraftMessage on a repo
        // switch — flush it here so the batch reads the current text.
        _active.DraftMessage = CommitMessageBox.Text ?? string.Empty;

        try
        {
            // Each request snapshots the repo's draft message. PushBranch is left null when no
            // branch is selected or the selection equals the default, so only an explicit
            // different target is passed on.
            var requests = eligible.Select(c => new RepoCommitRequest
            {
                DisplayName = c.DisplayName,
                WorkingDirectory = c.WorkingDirectory,
                TypedMessage = c.DraftMessage,
                PushBranch = c.SelectedPushBranch != null && c.SelectedPushBranch.Name != c.DefaultPushBranch ? c.SelectedPushBranch.Name : null,
                HasUnpushedCommits = c.Unpushed.Count > 0,
                Origin = CommitOrigin.UserAllInOne,
            }).ToList();

            StatusText.Text = requests.Count == 1
                ? "Committing & pushing 1 repo..."
                : $"Committing & pushing {requests.Count} repos...";

            var results = await MultiRepoCommitOrchestrator.RunAllAsync(requests, _repoRunner, _cts.Token);
            if (!IsLoaded || _cts.IsCancellationRequested) return;

            // Apply each result to its own repo's state and refresh it.
            int r = 0;
            // Results are paired with requests by position, and the loop stops at the shorter
            // list. Each matched repo is marked committed if its result says so, then reloaded and
            // given a new entry step. A repo whose commit and push both succeeded and has nothing
            // left goes to step 0.
            while (r < requests.Count && r < results.Count)
            {
                var ctx = FindContext(requests[r].WorkingDirectory);
                if (ctx != null)
                {
                    var res = results[r];
                    if (res.Committed) ctx.CommitSucceeded = true;
                    await LoadChangedFilesAsync(ctx);
                    if (!IsLoaded || _cts.IsCancellationRequested) return;
                    await LoadUnpushedCommitsAsync(ctx);
                    if (!IsLoaded || _cts.IsCancellationRequested) return;
                    await LoadIncomingCountAsync(ctx);
                    if (!IsLoaded || _cts.IsCancellationRequested) return;
                    ComputeEntryStep(ctx);
                }
                r++;
            }
            ApplyEntryStepForActive();
            RefreshAllSelectorBadges();

            BatchSummaryText.Text = MultiRepoCommitOrchestrator.BuildSummary(results);
            BatchSummaryPanel.Visibility = Visibility.Visible;
            // Shows success only when every result reports Pushed; otherwise the summary panel
            // lists the per-repo outcome.
            bool allOk = results.All(res => res.Pushed);
            StatusText.Text = allOk ? "All repos committed & pushed ✓" : "Batch complete — see summary; failed repos can be retried manually.";
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Operation cancelled.";
        }
        catch (Exception ex)
        {
            _closeAfterCompletion = false;
            StatusText.Text = $"Error: {ex.Message}";
        }
        finally
        {
            _isAllInOneRunning = false;
            _isCommitting = false;
            if (IsLoaded)
            {
                if (!_active.CommitSucceeded)
                {
                    SelectAllButton.IsEnabled = true;
                    DeselectAllButton.IsEnabled = true;
                    GenerateMessageButton.IsEnabled = true;
                }
                UpdateButtonStates();
                SurfaceCommitWarnings();
            }
            if (_closeAfterCompletion && IsLoaded) { _closeAfterCompletion = false; Close(); }
        }
    }

    // ── IRepoGitOps / ICommitMessageGenerator: the per-repo seam used by RepoCommitRunner —
    //    thin delegations onto GitService and this window's generation methods ──────────────

    private RepoCommitContext? FindContext(string workingDir)
        => _contexts.FirstOrDefault(c => string.Equals(c.WorkingDirectory, workingDir, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Throws for an unknown directory instead of staging blind. It takes the repo's staging
    /// semaphore, so batch staging and checkbox clicks on the same repo never overlap. The paths
    /// come from the file list loaded earlier.
    /// </summary>
    async Task<int> IRepoGitOps.StageAllAsync(string workingDir, CancellationToken ct)
    {
        var ctx = FindContext(workingDir)
            ?? throw new InvalidOperationException($"No staging context found for working directory '{workingDir}'.");
        await ctx.StagingSemaphore.WaitAsync(ct);
        try
        {
            var unstagedPaths = ctx.Files.Where(f => !f.IsStaged).Select(f => f.RelativePath).ToList();
            return await _gitService.StageFilesAsync(unstagedPaths, workingDir);
        }
        finally
        {
            try { ctx.StagingSemaphore.Release(); } catch (ObjectDisposedException) { }
        }
    }

    async Task<string?> IRepoGitOps.GetStagedDiffAsync(string workingDir, CancellationToken ct)
        => await _gitService.GetStagedDiffAsync(workingDir);

    /// <summary>
    /// Passes every path in the context's file list, deduplicated, whether or not it is marked
    /// staged. An unknown directory passes an empty list.
    /// </summary>
    async Task<(bool Committed, string Output)> IRepoGitOps.CommitAsync(string workingDir, string fullMessage, CancellationToken ct)
    {
        var ctx = FindContext(workingDir);
        var paths = ctx is null
            ? new List<string>()
            : ctx.Files.DistinctBy(f => f.RelativePath).Select(f => f.RelativePath).ToList();
        return await _gitService.CommitFilesAsync(paths, fullMessage, workingDir, CollectCommitWarning);
    }

    /// <summary>
    /// A null or empty branch uses the default push overload; otherwise the named branch is pushed.
    /// </summary>
    async Task<(bool Success, string Output)> IRepoGitOps.PushAsync(string workingDir, string? branch, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(branch))
            return await _gitService.PushAsync(workingDir);
        return await _gitService.PushAsync(workingDir, branch);
    }

    /// <summary>
    /// Batch-side generation with the same attempt limits and backoff as the interactive paths.
    /// Status updates go through ReportToUiAsync so they run on the dispatcher. A final failure is
    /// appended to the shared Details report and rethrown, so the runner sees that repo's failure.
    /// </summary>
    async Task<string?> ICommitMessageGenerator.GenerateAsync(string workingDir, string stagedDiff, CancellationToken ct)
    {
        string repoName = Path.GetFileName(workingDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        int attempt = 1;
        while (attempt <= MaxGenerationAttempts)
        {
            try
            {
                return await GenerateMessageFromDiffAsync(workingDir, stagedDiff, ct);
            }
            catch (Exception ex) when (ClaudeCliErrors.IsTransientError(ex) && attempt < (ex is ClaudeCliTimeoutException ? TimeoutAttempts : TransientAttempts))
            {
                int maxAttempts = ex is ClaudeCliTimeoutException ? TimeoutAttempts : TransientAttempts;
                // Backoff 1s before attempt 2, 3s before attempt 3.
                int delayMs = attempt == 1 ? 1000 : 3000;
                string status = ex is ClaudeCliTimeoutException tx
                    ? $"{repoName}: generation timed out after {tx.TimeoutSeconds}s — retry {attempt + 1}/{maxAttempts} in {delayMs / 1000}s..."
                    : $"{repoName}: generating... (retry {attempt + 1}/{maxAttempts} in {delayMs / 1000}s)";
                await ReportToUiAsync(() => StatusText.Text = status);
                CoreDiagnostics.Log("COMMIT_GEN", $"Transient generation failure in '{workingDir}' (attempt {attempt}/{maxAttempts}, retrying in {delayMs / 1000}s): {ex.Message}");
                await Task.Delay(delayMs, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (ObjectDisposedException) { throw; }
            catch (Exception ex)
            {
                string capped = CapError(ex);
                CoreDiagnostics.Log("COMMIT_GEN", $"Generation gave up for '{workingDir}' after {attempt} attempt(s): {capped}");
                await ReportToUiAsync(() =>
                {
                    // Failures across repos accumulate into one capped report behind the
                    // window's Details button.
                    var report = _lastGenerationError is null
                        ? $"[{repoName}]\n{capped}"
                        : $"{_lastGenerationError}\n\n────────────────────\n[{repoName}]\n{capped}";
                    _lastGenerationError = CapText(report, ErrorReportCap);
                    ErrorDetailsButton.Visibility = Visibility.Visible;
                });
                throw;
            }
            // The counter advances only after a retried transient failure; success returns and a
            // final failure rethrows.
            attempt++;
        }
        throw new InvalidOperationException($"Commit message generation for '{repoName}' exhausted {MaxGenerationAttempts} attempts.");
    }

    // Marshals a UI update onto the dispatcher; skipped (and logged) if the dispatcher is no
    // longer available because the window is closing.
    private async Task ReportToUiAsync(Action update)
    {
        try
        {
            await Dispatcher.InvokeAsync(update);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("COMMIT_GEN", $"UI report skipped (dispatcher unavailable): {ex.Message}");
        }
    }

    /// <summary>Rebuild the step indicator for <see cref="_active"/>: done = any step before the
    /// active one (or through step 3 once the commit succeeded and step 4 is shown); active =
    /// currently viewed step (takes precedence over done); pending = everything after.</summary>
    private void UpdateStepIndicator()
    {
        var ctx = _active;
        var activeBg = (Brush)FindResource("SurfaceLightBrush");
        var activeFg = (Brush)FindResource("PrimaryBrush");
        var doneBg = Brushes.Transparent;
        var doneFg = (Brush)FindResource("SuccessBrush");
        var dimBg = Brushes.Transparent;
        var dimFg = (Brush)FindResource("TextSecondaryBrush");

        int completedUpTo = ctx.CurrentStep - 1;
        if (ctx.CommitSucceeded && ctx.CurrentStep >= 4) completedUpTo = 3;

        SetStepVisual(Step1Border, Step1Text, 1, ctx.CurrentStep, completedUpTo, activeBg, activeFg, doneBg, doneFg, dimBg, dimFg);
        SetStepVisual(Step2Border, Step2Text, 2, ctx.CurrentStep, completedUpTo, activeBg, activeFg, doneBg, doneFg, dimBg, dimFg);
        SetStepVisual(Step3Border, Step3Text, 3, ctx.CurrentStep, completedUpTo, activeBg, activeFg, doneBg, doneFg, dimBg, dimFg);
        SetStepVisual(Step4Border, Step4Text, 4, ctx.CurrentStep, completedUpTo, activeBg, activeFg, doneBg, doneFg, dimBg, dimFg);
    }

    /// <summary>Active wins over done: the currently viewed step always keeps the active look.</summary>
    private static void SetStepVisual(Border border, TextBlock text, int step, int activeStep, int completedUpTo,
        Brush activeBg, Brush activeFg, Brush doneBg, Brush doneFg, Brush dimBg, Brush dimFg)
    {
        if (step == activeStep)
        {
            border.Background = activeBg;
            text.Foreground = activeFg;
            text.FontWeight = FontWeights.SemiBold;
        }
        else if (step <= completedUpTo)
        {
            border.Background = doneBg;
            text.Foreground = doneFg;
            text.FontWeight = FontWeights.Normal;
        }
        else
        {
            border.Background = dimBg;
            text.Foreground = dimFg;
            text.FontWeight = FontWeights.Normal;
        }
    }

    /// <summary>Show only <see cref="_active"/>'s panel for the given step, update the primary
    /// button's label, the pull button and the indicator.</summary>
    private void GoToStep(int step)
    {
        _active.CurrentStep = step;
        Step1Panel.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        Step2Panel.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        Step3Panel.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
        Step4Panel.Visibility = step == 4 ? Visibility.Visible : Visibility.Collapsed;
        NothingPanel.Visibility = step == 0 ? Visibility.Visible : Visibility.Collapsed;

        BackButton.Visibility = step > 1 && !(step == 4 && _active.PushOnlyEntry) && !_active.CommitSucceeded
            ? Visibility.Visible : Visibility.Collapsed;
        PrimaryActionButton.Visibility = step >= 1 ? Visibility.Visible : Visibility.Collapsed;
        PrimaryActionButton.Content = step switch
        {
            1 => "Next →",
            2 => "Next →",
            3 => "Commit",
            4 => "Push",
            _ => ""
        };
        if (step == 4)
        {
            PullButton.Visibility = _active.IncomingCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            PullButton.Content = _active.IncomingCount > 0 ? $"Pull ({_active.IncomingCount})" : "Pull";
        }
        else
        {
            PullButton.Visibility = Visibility.Collapsed;
        }

        // Blocked hints are reset on every step change so a hint from a previous attempt does not
        // carry over.
        Step1BlockedHint.Visibility = Visibility.Collapsed;
        Step2BlockedHint.Visibility = Visibility.Collapsed;

        UpdateStepIndicator();

        // Step 3: populate the read-only review summary from current state.
        if (step == 3)
        {
            var stagedCount = _active.Files.Count(f => f.IsStaged);
            Step3FileCountText.Text = $"{stagedCount} file(s) staged for commit";
            Step3BranchText.Text = BranchText.Text;
            Step3MessagePreview.Text = CommitMessageBox.Text?.Trim() ?? "";
        }

        // Step 4: populate branch label + unpushed expander from current state.
        if (step == 4)
        {
            Step4BranchText.Text = BranchText.Text;
            if (_active.Unpushed.Count > 0)
            {
                UnpushedExpander.Visibility = Visibility.Visible;
                UnpushedExpander.IsExpanded = _active.Unpushed.Count <= 5;
                string noun = _active.Unpushed.Count == 1 ? "commit" : "commits";
                UnpushedHeaderText.Text = _active.HasUpstream
                    ? $"{_active.Unpushed.Count} unpushed {noun}"
                    : $"{_active.Unpushed.Count} local {noun} (no upstream — first push will set it)";
            }
            else
            {
                UnpushedExpander.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Ignores programmatic selection, out-of-range indices and reselecting the current repo; only
    /// a real change switches context.
    /// </summary>
    private void RepoSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isSwitchingRepo) return;
        int index = RepoSelectorList.SelectedIndex;
        if (index < 0 || index >= _contexts.Count) return;
        var newContext = _contexts[index];
        if (ReferenceEquals(newContext, _active)) return;
        SwitchToContext(newContext);
    }

    // Switch the window to another repository: flush the current message box text into the
    // context being left, rebind every control to the new context's state and restore its draft.
    private void SwitchToContext(RepoCommitContext target)
    {
        // Flush the current box text into the repo being left BEFORE swapping, so a typed but
        // not yet committed draft isn't lost or applied to the wrong repo.
        _active.DraftMessage = CommitMessageBox.Text ?? string.Empty;

        _active = target;
        _isLoading = true;

        ProjectPathText.Text = _active.WorkingDirectory;
        FileListBox.ItemsSource = _active.Files;
        UnpushedListBox.ItemsSource = _active.Unpushed;
        BranchText.Text = _active.BranchDisplay;
        ApplyBranchComboForActive();

        CommitMessageBox.Text = _active.DraftMessage;

        // Cancel any still-running diff belonging to the repo being left.
        var oldCts = _diffCts;
        _diffCts = null;
        oldCts?.Cancel();
        oldCts?.Dispose();
        DiffTextBlock.Inlines.Clear();
        DiffTextBlock.Text = string.Empty;

        GoToStep(_active.CurrentStep);
        UpdateButtonStates();

        // UpdateButtonStates doesn't cover the file-staging controls, so guard them here.
        bool canAct = !_active.CommitSucceeded && !_isCommitting && !_isAllInOneRunning && !_isInitializing;
        SelectAllButton.IsEnabled = canAct;
        DeselectAllButton.IsEnabled = canAct;
        GenerateMessageButton.IsEnabled = canAct;

        // Deferred reset of _isLoading, matching LoadChangedFilesAsync's own `finally` pattern,
        // so checkbox events raised by the rebinding are ignored.
        Dispatcher.BeginInvoke(() => _isLoading = false, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Example: a repo with 3 changed files and 2 unpushed commits shows "3•2"; a repo with neither
    /// shows no badge.
    /// </summary>
    private void RefreshAllSelectorBadges()
    {
        // "changed•unpushed" badge per repo, index-aligned with _selectorItems/_contexts.
        for (var i = 0; i < _contexts.Count && i < _selectorItems.Count; i++)
        {
            var ctx = _contexts[i];
            int changed = ctx.Files.Count;
            int unpushed = ctx.Unpushed.Count;
            var item = _selectorItems[i];
            if (changed > 0 || unpushed > 0)
            {
                item.Badge = $"{changed}•{unpushed}";
                item.HasBadge = true;
            }
            else
            {
                item.Badge = "";
                item.HasBadge = false;
            }
        }
    }

    /// <summary>Loads the repo's branches and picks the push target: the saved per-repo choice,
    /// else the upstream branch name (remote prefix stripped), else "main".</summary>
    private async Task LoadBranchesAsync(RepoCommitContext ctx)
    {
        try
        {
            ctx.Branches = await _gitService.GetBranchesAsync(ctx.WorkingDirectory);
            string? savedBranch = null;
            var settings = _settingsService.Load(true);
            var key = ctx.WorkingDirectory.ToLowerInvariant();
            if (settings.PushTargetBranches?.TryGetValue(key, out var saved) == true)
                savedBranch = saved;
            // Default = current upstream branch (strip remote prefix) else main.
            var upstream = await _gitService.GetUpstreamAsync(ctx.WorkingDirectory) ?? "";
            int slash = upstream.IndexOf('/');
            ctx.DefaultPushBranch = slash >= 0 ? upstream[(slash + 1)..] : "main";
            var targetName = savedBranch ?? ctx.DefaultPushBranch;
            ctx.SelectedPushBranch = ctx.Branches.FirstOrDefault(b => b.Name == targetName)
                                  ?? ctx.Branches.FirstOrDefault(b => b.Name == ctx.DefaultPushBranch);
            if (ReferenceEquals(ctx, _active)) ApplyBranchComboForActive();
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("CommitWindow", $"LoadBranches failed: {ex.Message}");
            if (ReferenceEquals(ctx, _active)) PushBranchPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The combo is hidden when the repo has one branch or none. The different-branch warning is
    /// recomputed so it does not carry over from the previous repo.
    /// </summary>
    private void ApplyBranchComboForActive()
    {
        // Detach the handler while swapping ItemsSource/SelectedItem so the programmatic
        // selection doesn't persist a branch choice for the wrong repo.
        PushBranchComboBox.SelectionChanged -= PushBranchComboBox_SelectionChanged;
        PushBranchComboBox.ItemsSource = _active.Branches;
        if (_active.SelectedPushBranch != null)
            PushBranchComboBox.SelectedItem = _active.SelectedPushBranch;
        else
            PushBranchComboBox.SelectedItem = null; // not in the branch list (stale saved name) — don't auto-replace
        PushBranchPanel.Visibility = _active.Branches.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        PushBranchComboBox.SelectionChanged += PushBranchComboBox_SelectionChanged;

        // Re-derive the warning for the newly active context.
        if (PushBranchComboBox.SelectedItem is GitBranch b && b.Name != _active.DefaultPushBranch)
        {
            BranchWarningText.Text = "Pushing to a different branch — make sure this is intentional";
            BranchWarningText.Visibility = Visibility.Visible;
        }
        else
        {
            BranchWarningText.Visibility = Visibility.Collapsed;
        }
    }

    // Remember the push target per repo; warn when it differs from the default.
    private void PushBranchComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PushBranchComboBox.SelectedItem is not GitBranch selected) return;
        _active.SelectedPushBranch = selected;
        // Persist to settings (per working dir)
        try
        {
            var settings = _settingsService.Load(true);
            settings.PushTargetBranches ??= new Dictionary<string, string>();
            settings.PushTargetBranches[_active.WorkingDirectory.ToLowerInvariant()] = selected.Name;
            _settingsService.Save(settings);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("CommitWindow", $"SaveBranchSelection failed: {ex.Message}");
        }
        // Warning
        if (selected.Name != _active.DefaultPushBranch)
        {
            BranchWarningText.Text = "Pushing to a different branch — make sure this is intentional";
            BranchWarningText.Visibility = Visibility.Visible;
        }
        else
        {
            BranchWarningText.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Pushes to the branch the repo's dropdown currently selects. Every push in this
    /// window goes through here.</summary>
    private Task<(bool Success, string Error)> PushWithSelectedBranchAsync()
    {
        var selected = PushBranchComboBox?.SelectedItem as GitBranch;
        // Only pass an explicit target when it differs from the default.
        if (selected != null && selected.Name != _active.DefaultPushBranch)
            return _gitService.PushAsync(_active.WorkingDirectory, selected.Name);
        return _gitService.PushAsync(_active.WorkingDirectory);
    }

    /// <summary>
    /// Hides the step 2 hint as soon as the box has text, so the user sees the block lifted without
    /// pressing Next again.
    /// </summary>
    private void CommitMessageBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_active.CurrentStep == 2 && !string.IsNullOrWhiteSpace(CommitMessageBox.Text))
            Step2BlockedHint.Visibility = Visibility.Collapsed;
        UpdateStepIndicator();
    }

    /// <summary>Primary button handler — advances or commits/pushes based on current step.</summary>
    private async void PrimaryAction_Click(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || _isCommitting || _isAllInOneRunning) return;
        switch (_active.CurrentStep)
        {
            case 1:
                // Step 1 — require at least one staged file.
                if (!_active.Files.Any(f => f.IsStaged))
                {
                    Step1BlockedHint.Visibility = Visibility.Visible;
                    return;
                }
                Step1BlockedHint.Visibility = Visibility.Collapsed;
                GoToStep(2);
                break;

            case 2:
                // Step 2 — require non-empty commit message (manual or generated).
                if (string.IsNullOrWhiteSpace(CommitMessageBox.Text))
                {
                    Step2BlockedHint.Visibility = Visibility.Visible;
                    return;
                }
                Step2BlockedHint.Visibility = Visibility.Collapsed;
                GoToStep(3);
                break;

            case 3:
                // Step 3 — commit (do NOT push). If already committed, move on to step 4.
                if (_active.CommitSucceeded)
                {
                    GoToStep(4);
                    return;
                }
                await DoCommitAsync(push: false);
                break;

            case 4:
                PushOnly_Click(sender, e);
                break;
        }
    }

    /// <summary>Back button — goes back one step (only when not yet committed).</summary>
    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Back is refused on step 1 or earlier and after a commit, matching the visibility rule in
        // GoToStep.
        if (_active.CurrentStep <= 1 || _active.CommitSucceeded) return;
        GoToStep(_active.CurrentStep - 1);
    }

    /// <summary>Per-repo state of the window.</summary>
    private sealed class RepoCommitContext
    {
        public bool CommitSucceeded;
        public bool HasUpstream;
        public int IncomingCount;
        public bool PushOnlyEntry;
        public GitBranch? SelectedPushBranch;

        /// <summary>
        /// Last path segment of WorkingDirectory. Example: "C:\repos\app\" gives "app". A path that
        /// trims to nothing, such as "/", is returned unchanged.
        /// </summary>
        public string DisplayName
        {
            get
            {
                var trimmed = WorkingDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (trimmed.Length == 0) return WorkingDirectory;
                var index = trimmed.LastIndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
                return index < 0 ? trimmed : trimmed[(index + 1)..];
            }
        }

        public string WorkingDirectory = "";
        public List<GitBranch> Branches = new();
        public string DefaultPushBranch = "main";
        public readonly ObservableCollection<GitFileChange> Files = new();
        public readonly ObservableCollection<UnpushedCommit> Unpushed = new();
        /// <summary>
        /// A count of 1 allows one staging operation at a time per repo, across checkbox clicks,
        /// Select All and Deselect All, all-in-one and batch staging.
        /// </summary>
        public readonly SemaphoreSlim StagingSemaphore = new(1, 1);
        /// <summary>
        /// Starts at 1 until ComputeEntryStep sets the real entry step after loading.
        /// </summary>
        public int CurrentStep = 1;
        /// <summary>
        /// Holds the message box text for an inactive repo. It is flushed on a repo switch and
        /// before a batch run, and restored when the repo becomes active again.
        /// </summary>
        public string DraftMessage = "";
        public string BranchDisplay = "";
    }

    /// <summary>Row of the repo selector list.</summary>
    public sealed class RepoSelectorItem : INotifyPropertyChanged
    {
        private string _badge = "";
        private bool _hasBadge;

        public string DisplayName { get; init; } = "";

        public string Badge
        {
            get => _badge;
            set
            {
                if (_badge != value)
                {
                    _badge = value;
                    OnChanged(nameof(Badge));
                }
            }
        }

        public bool HasBadge
        {
            get => _hasBadge;
            set
            {
                if (_hasBadge != value)
                {
                    _hasBadge = value;
                    OnChanged(nameof(HasBadge));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
