/*
 * Drives a commit-and-push window over one or more git working directories, each held in its own
 * RepoCommitContext with its file list, unpushed commits, branch choice, draft message and wizard
 * step. On load each repo is queried through GitService, then a background fetch fills in
 * incoming-commit counts. The user moves through four steps (select files, write message, confirm
 * commit, push), or uses one-click paths that stage, ask an external CLI for a message, commit and
 * push. A batch path hands every eligible repo to MultiRepoCommitOrchestrator, with this window
 * serving as both the git-ops and message-generator callbacks. Shared busy flags (_isCommitting,
 * _isAllInOneRunning, _isGenerating, _isBatchOperation, _isLoading) gate every handler and the
 * close prompt.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text;
using CheckBox = System.Windows.Controls.CheckBox;
using Path = System.IO.Path;
using ComboBox = System.Windows.Controls.ComboBox;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Services;

namespace QuaraLia;

public partial class CommitWindow : Window, IRepoGitOps, ICommitMessageGenerator
{
    private readonly GitService _gitService;
    private readonly SettingsService _settingsService;
    private readonly string? _claudeExePath;
    /// <summary>
    /// Takes a repo path and fetches that repo's remote; the single-repo constructor wraps a
    /// parameterless callback that ignores the path.
    /// </summary>
    private readonly Func<string, Task> _forceFetchByRepo;
    /// <summary>
    /// Created in the constructor with this window passed as both the git operations and the
    /// message generator, so batch runs call back into the explicit interface members further down.
    /// </summary>
    private readonly IRepoCommitRunner _repoRunner;

    // Per-repo state
    private sealed class RepoCommitContext
    {
        public string WorkingDirectory = "";
        /// <summary>
        /// Set once a commit in this repo has gone through; it blocks a second commit, hides Back,
        /// and counts towards CommitCompleted.
        /// </summary>
        public bool CommitSucceeded;
        public bool HasUpstream;
        public List<GitBranch> Branches = [];
        public GitBranch? SelectedPushBranch;
        /// <summary>
        /// Overwritten by LoadBranchesAsync with the branch part of the upstream name; "main" stays
        /// only when there is no upstream or the load fails.
        /// </summary>
        public string DefaultPushBranch = "main";
        /// <summary>
        /// Bound directly to FileListBox when this context is active; cleared and refilled in place
        /// by LoadChangedFilesAsync so the binding keeps working.
        /// </summary>
        public readonly ObservableCollection<GitFileChange> Files = [];
        public readonly ObservableCollection<UnpushedCommit> Unpushed = [];
        /// <summary>
        /// Serialises stage and unstage calls for this repo, so a checkbox click, Select All and a
        /// batch staging call never run git index changes at the same time.
        /// </summary>
        public readonly SemaphoreSlim StagingSemaphore = new(1, 1);
        public int IncomingCount;
        /// <summary>
        /// 0 means nothing to commit, 1 to 4 are the wizard steps; GoToStep reads and writes this
        /// for the active context.
        /// </summary>
        public int CurrentStep = 1;
        public string DraftMessage = "";
        public string BranchDisplay = "";
        /// <summary>
        /// Set when the repo opens with no file changes but with unpushed commits; GoToStep then
        /// hides Back on Step 4.
        /// </summary>
        public bool PushOnlyEntry;

        /// <summary>
        /// Last path segment of the working directory, ignoring trailing separators:
        /// "C:\repos\app\" trims to "C:\repos\app" and yields "app"; a path made only of separators
        /// such as "/" trims to empty and is returned unchanged.
        /// </summary>
        public string DisplayName
        {
            get
            {
                var trimmed = WorkingDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (trimmed.Length == 0) return WorkingDirectory;
                var idx = trimmed.LastIndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
                return idx < 0 ? trimmed : trimmed[(idx + 1)..];
            }
        }
    }

    // Repo selector items with observable badge count. INotifyPropertyChanged fires
    // when Badge changes so the ListBox's badge pill updates without rebuilding ItemsSource.
    public sealed class RepoSelectorItem : INotifyPropertyChanged
    {
        /// <summary>
        /// The setters compare before raising PropertyChanged, so RefreshAllSelectorBadges can
        /// reassign every item on each call without firing needless binding updates.
        /// </summary>
        private string _badge = "";
        private bool _hasBadge;
        public string DisplayName { get; init; } = "";
        public string Badge
        {
            get => _badge;
            set { if (_badge != value) { _badge = value; OnChanged(nameof(Badge)); } }
        }
        public bool HasBadge
        {
            get => _hasBadge;
            set { if (_hasBadge != value) { _hasBadge = value; OnChanged(nameof(HasBadge)); } }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Same order and count as _selectorItems: the selector index maps to a context by position,
    /// and badge refresh pairs them by index.
    /// </summary>
    private readonly List<RepoCommitContext> _contexts;
    /// <summary>
    /// Assigned to the first context in the constructor; the null-forgiving initializer only
    /// satisfies the compiler until then.
    /// </summary>
    private RepoCommitContext _active = null!;
    /// <summary>
    /// Suppresses RepoSelector_SelectionChanged while the constructor sets the initial selection.
    /// </summary>
    private bool _isSwitchingRepo;
    /// <summary>
    /// Cancels the diff load in flight; replaced on every new diff request and cleared on repo
    /// switch or close.
    /// </summary>
    private CancellationTokenSource? _diffCts;

    private readonly ObservableCollection<RepoSelectorItem> _selectorItems = [];
    /// <summary>
    /// Cancelled when the window closes; every git wait, delay and diff token is linked to it.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// True until the load sequence finishes or fails; most click handlers return immediately while
    /// it is set.
    /// </summary>
    private bool _isInitializing = true;
    private bool _isGenerating;
    private bool _isCommitting;
    private bool _isAllInOneRunning;
    private bool _isBatchOperation;
    private bool _isRevertingCheckbox;
    /// <summary>
    /// While true, checkbox Checked/Unchecked events come from list rebinding rather than the user
    /// and are ignored; it is cleared only after the dispatcher goes idle.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Set when the user asks to wait for a running operation, or by a successful push; the finally
    /// block of the running operation closes the window when it sees this set.
    /// </summary>
    private bool _closeAfterCompletion;
    /// <summary>
    /// Full exception text of the last failed generation, capped at 4000 characters, shown by
    /// ErrorDetails_Click.
    /// </summary>
    private string? _lastGenerationError;

    // Exposed for MainWindow to check if the user committed+pushed
    public bool CommitCompleted => _contexts.Any(c => c.CommitSucceeded);

    /// <summary>
    /// Passed as the prompt argument to the CLI; the staged diff itself goes to the process over
    /// standard input.
    /// </summary>
    private const string CommitMessagePrompt =
        """
        Write a concise git commit message for this diff.
        Rules:
        - Subject line: max 72 chars, imperative mood (Add/Fix/Update/Remove)
        - If more than one logical change: add a blank line then bullet points
        - Output ONLY the commit message text, no quotes, no backticks, no explanation
        - Do NOT include Co-Authored-By (it will be added automatically)
        """;

    // Single-repo convenience overload.
    public CommitWindow(GitService gitService, string workingDirectory, string? claudeExePath,
        Func<Task> forceFetchAsync, SettingsService settingsService)
        : this(gitService, [workingDirectory], claudeExePath,
               _ => forceFetchAsync(), settingsService) { }

    /// <summary>
    /// Builds one context per path, binds the first, disables all actions until CommitWindow_Loaded
    /// finishes, and shows the repo list and batch button only for more than one repo (the
    /// single-repo one-click button otherwise).
    /// </summary>
    public CommitWindow(GitService gitService, IReadOnlyList<string> repoRootPaths,
        string? claudeExePath, Func<string, Task> forceFetchAsync, SettingsService settingsService)
    {
        InitializeComponent();

        _gitService = gitService;
        _settingsService = settingsService;
        _claudeExePath = claudeExePath;
        _forceFetchByRepo = forceFetchAsync;
        _repoRunner = new RepoCommitRunner(this, this);

        // A null or empty list throws here, after InitializeComponent and the service fields have
        // already been set.
        if (repoRootPaths == null || repoRootPaths.Count == 0)
            throw new ArgumentException("At least one repo root path is required.", nameof(repoRootPaths));

        _contexts = [.. repoRootPaths.Select(p => new RepoCommitContext { WorkingDirectory = p })];
        _active = _contexts[0];

        foreach (var ctx in _contexts)
            _selectorItems.Add(new RepoSelectorItem { DisplayName = ctx.DisplayName });

        RepoSelectorList.ItemsSource = _selectorItems;
        // Guarded so setting the first selection does not call SwitchToContext while _active is
        // already that context.
        _isSwitchingRepo = true;
        RepoSelectorList.SelectedIndex = 0;
        _isSwitchingRepo = false;

        bool multi = _contexts.Count > 1;
        RepoSelectorPanel.Visibility = multi ? Visibility.Visible : Visibility.Collapsed;
        CommitPushAllButton.Visibility = multi ? Visibility.Visible : Visibility.Collapsed;
        AllInOneButton.Visibility = multi ? Visibility.Collapsed : Visibility.Visible;

        ProjectPathText.Text = _active.WorkingDirectory;
        FileListBox.ItemsSource = _active.Files;
        UnpushedListBox.ItemsSource = _active.Unpushed;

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
    /// When a git operation is running, asks whether to wait; "Yes" cancels the close and defers
    /// it, "No" falls through and cancels only the UI-side waits, leaving any started git process
    /// alone.
    /// </summary>
    private void CommitWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_isCommitting || _isAllInOneRunning)
        {
            var result = MessageBox.Show(this,
                "A git operation is still running. Closing now would not cancel the underlying git process and could leave the repo in an inconsistent state. Wait for it to finish?",
                "Operation in progress", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                e.Cancel = true;
                // If no operation happens to be running anymore (race — the flag was last evaluated
                // in the finally block between the check above and this line), close synchronously
                // instead of arming _closeAfterCompletion, which would permanently close the
                // window even after the user changes their mind and keeps working.
                if (!_isCommitting && !_isAllInOneRunning)
                    Dispatcher.BeginInvoke(Close);
                else
                    _closeAfterCompletion = true;
                return;
            }
            // User chose NO → proceed: let the git process keep running, but cancel UI-side waits.
        }
        // Cancelling here makes every awaited step in the other handlers see
        // IsCancellationRequested and return without touching the closing UI.
        _cts.Cancel();
        // Taken into a local and nulled before cancelling, so a diff load starting concurrently
        // does not cancel or dispose the same source twice.
        var diffCts = _diffCts;
        _diffCts = null;
        diffCts?.Cancel();
    }

    /// <summary>
    /// async void event handler, so every exception is caught here rather than left to crash the
    /// dispatcher.
    /// </summary>
    private async void CommitWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only the active (first) repo is checked; the resolver opens modally, and if it
            // leaves the resolution unfinished the window closes instead of showing a half-merged
            // state.
            if (await _gitService.IsConflictResolutionInProgressAsync(_active.WorkingDirectory))
            {
                StatusText.Text = "Conflict resolution in progress — opening resolver...";
                var resolutionWindow = new ConflictResolutionWindow(_gitService, _active.WorkingDirectory, _claudeExePath)
                {
                    Owner = this
                };
                resolutionWindow.ShowDialog();

                if (!IsLoaded || _cts.IsCancellationRequested) return;

                if (await _gitService.IsConflictResolutionInProgressAsync(_active.WorkingDirectory))
                {
                    MessageBox.Show(this,
                        "Conflict resolution is still in progress. Reopen the Commit window to continue or abort the resolution.",
                        "Resolution still active", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Close();
                    return;
                }
            }

            // Repos load one after another; unpushed commits load before files because
            // LoadChangedFilesAsync's status text mentions the unpushed count and ComputeEntryStep
            // needs both counts.
            foreach (var ctx in _contexts)
            {
                await LoadBranchInfoAsync(ctx);
                await LoadBranchesAsync(ctx);
                await LoadUnpushedCommitsAsync(ctx);
                await LoadChangedFilesAsync(ctx);
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                ComputeEntryStep(ctx);
            }

            // Cleared before the fetch phase, so the user can already work while remote checks
            // run.
            _isInitializing = false;

            SelectAllButton.IsEnabled = true;
            DeselectAllButton.IsEnabled = true;
            GenerateMessageButton.IsEnabled = true;
            RepoSelectorList.IsEnabled = true;
            ApplyEntryStepForActive();
            UpdateButtonStates();
            RefreshAllSelectorBadges();

            // Background fetch — keeps the per-repo status line "X changed file(s)"
            // so the user sees counts immediately once the fetch is done.
            if (!IsLoaded || _cts.IsCancellationRequested) return;
            // The file-count status set by LoadChangedFilesAsync is kept and restored after the
            // fetch loop replaces it with "Checking remote...".
            var fileCountStatus = StatusText.Text;
            StatusText.Text = "Checking remote...";
            foreach (var ctx in _contexts)
            {
                // A failing fetch is logged and the loop goes on; LoadIncomingCountAsync then
                // reads whatever the local refs hold.
                try { await _forceFetchByRepo(ctx.WorkingDirectory); }
                catch (Exception fetchEx) { DiagnosticLogger.Log("CommitWindow", "ForceFetch failed: " + fetchEx.Message); }
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                await LoadIncomingCountAsync(ctx);
            }
            UpdateButtonStates();
            RefreshAllSelectorBadges();
            StatusText.Text = fileCountStatus;
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("CommitWindow", "Loaded failed: " + ex.GetType().Name + ": " + ex.Message);
            if (IsLoaded) StatusText.Text = "Init error: " + ex.Message;
        }
        finally
        {
            // If an exception fired before `_isInitializing = false`, the buttons stay disabled.
            // Re-enable here as a backstop so the user can always interact with the window.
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

    // Determines which step to land on for a repo based on staged state.
    // Files>0 → Step 1 (curate selection). Files==0 + Unpushed>0 → Step 4 (push-only entry).
    // Files==0 + Unpushed==0 → Nothing to commit panel.
    private static void ComputeEntryStep(RepoCommitContext ctx)
    {
        if (ctx.Files.Count == 0 && ctx.Unpushed.Count == 0) { ctx.CurrentStep = 0; return; }
        if (ctx.Files.Count == 0 && ctx.Unpushed.Count > 0)
        {
            ctx.PushOnlyEntry = true;
            ctx.CurrentStep = 4;
            return;
        }
        ctx.CurrentStep = 1;
    }

    private void ApplyEntryStepForActive()
    {
        ComputeEntryStep(_active);
        GoToStep(_active.CurrentStep);
    }

    /// <summary>
    /// Any failure counts as zero incoming, which keeps the Pull button hidden.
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
            DiagnosticLogger.Log("CommitWindow", "LoadIncomingCount failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds the branch label from status and upstream: an empty branch name reads as detached
    /// HEAD, an empty upstream as "(no upstream)". The label is stored on the context and shown
    /// only if the context is active.
    /// </summary>
    private async Task LoadBranchInfoAsync(RepoCommitContext ctx)
    {
        try
        {
            var (branch, _, _, _, _) = await _gitService.GetStatusAsync(ctx.WorkingDirectory);
            var upstream = await _gitService.GetUpstreamAsync(ctx.WorkingDirectory);
            ctx.HasUpstream = !string.IsNullOrEmpty(upstream);
            if (string.IsNullOrEmpty(branch))
                ctx.BranchDisplay = "Branch: (detached HEAD)";
            else if (ctx.HasUpstream)
                ctx.BranchDisplay = $"Branch: {branch} → server: {upstream}";
            else
                ctx.BranchDisplay = $"Branch: {branch} (no upstream)";

            if (ReferenceEquals(ctx, _active))
                BranchText.Text = ctx.BranchDisplay;
        }
        catch (Exception ex)
        {
            ctx.BranchDisplay = "(branch info error)";
            if (ReferenceEquals(ctx, _active)) BranchText.Text = ctx.BranchDisplay;
            DiagnosticLogger.Log("CommitWindow", "LoadBranchInfo failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Loads up to 200 unpushed commits into the context; the expander and header text change only
    /// for the active repo.
    /// </summary>
    private async Task LoadUnpushedCommitsAsync(RepoCommitContext ctx)
    {
        try
        {
            var unpushed = await _gitService.GetUnpushedCommitsAsync(ctx.WorkingDirectory, 200);
            ctx.Unpushed.Clear();
            foreach (var c in unpushed) ctx.Unpushed.Add(c);

            if (!ReferenceEquals(ctx, _active))
                return;

            if (ctx.Unpushed.Count == 0)
            {
                UnpushedExpander.Visibility = Visibility.Collapsed;
                return;
            }

            UnpushedExpander.Visibility = Visibility.Visible;
            // Up to 5 commits start expanded; 6 or more start collapsed to keep the step compact.
            UnpushedExpander.IsExpanded = ctx.Unpushed.Count <= 5;

            var pluralS = ctx.Unpushed.Count == 1 ? "commit" : "commits";
            UnpushedHeaderText.Text = ctx.HasUpstream
                ? $"{ctx.Unpushed.Count} unpushed {pluralS}"
                : $"{ctx.Unpushed.Count} local {pluralS} (no upstream — first push will set it)";
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(ctx, _active))
                UnpushedExpander.Visibility = Visibility.Collapsed;
            DiagnosticLogger.Log("CommitWindow", "LoadUnpushedCommits failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Recomputes enabled states from the busy flags and the active context, then refreshes the
    /// step indicator and the selector badges.
    /// </summary>
    private void UpdateButtonStates()
    {
        var enabled = !_isCommitting && !_isAllInOneRunning;
        PrimaryActionButton.IsEnabled = enabled;
        BackButton.IsEnabled = enabled;
        RepoSelectorList.IsEnabled = enabled && !_isInitializing;

        // Pull button visibility is on Step 4 only
        if (_active.CurrentStep == 4)
        {
            PullButton.Visibility = _active.IncomingCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            PullButton.Content = _active.IncomingCount > 0 ? $"Pull ({_active.IncomingCount})" : "Pull";
            PullButton.IsEnabled = enabled && _active.IncomingCount > 0;
        }

        AllInOneButton.IsEnabled = enabled && _active.Files.Count > 0 && !_active.CommitSucceeded;
        if (_contexts.Count > 1)
        {
            // The batch button needs at least one repo with files or unpushed commits that has not
            // committed yet, the same filter CommitPushAll_Click uses.
            CommitPushAllButton.IsEnabled = enabled && !_isInitializing &&
                _contexts.Any(c => (c.Files.Count > 0 || c.Unpushed.Count > 0) && !c.CommitSucceeded);
        }

        UpdateStepIndicator();
        RefreshAllSelectorBadges();
    }

    /// <summary>
    /// Replaces the context's file list with the current git status; status text and button states
    /// change only for the active repo. _isLoading stays true throughout so checkbox events fired
    /// by the rebuilt list do not stage or unstage files.
    /// </summary>
    private async Task LoadChangedFilesAsync(RepoCommitContext ctx)
    {
        bool isActive = ReferenceEquals(ctx, _active);
        _isLoading = true;
        try
        {
            if (isActive)
                StatusText.Text = "Loading changes...";

            var changes = await _gitService.GetChangedFilesWithStatusAsync(ctx.WorkingDirectory);
            ctx.Files.Clear();
            foreach (var c in changes)
                ctx.Files.Add(c);

            if (isActive)
            {
                if (ctx.Files.Count == 0 && ctx.Unpushed.Count > 0)
                    StatusText.Text = $"No file changes — {ctx.Unpushed.Count} commit(s) ready to push.";
                else if (ctx.Files.Count == 0)
                    StatusText.Text = "No changes.";
                else
                    StatusText.Text = $"{ctx.Files.Count} changed file(s)";
                UpdateButtonStates();
            }
        }
        catch (Exception ex)
        {
            if (isActive)
                StatusText.Text = "Error: " + ex.Message;
        }
        finally
        {
            // Defer flag reset until after pending SelectionChanged callbacks drain —
            // otherwise programmatic SelectedIndex=0 auto-fires LoadDiffAsync and overwrites
            // a newly-selected file's diff (async void race).
            await Dispatcher.InvokeAsync(() => _isLoading = false, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
    }

    private async void FileListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FileListBox.SelectedItem is GitFileChange file)
            await LoadDiffAsync(file);
    }

    /// <summary>
    /// Each call cancels and disposes the previous diff source and links a new one to the window
    /// token, so only the latest selection may render.
    /// </summary>
    private async Task LoadDiffAsync(GitFileChange file)
    {
        var old = _diffCts;
        _diffCts = null;
        old?.Cancel();
        old?.Dispose();
        var localCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        _diffCts = localCts;
        var ct = localCts.Token;
        try
        {
            string diffText;
            // Untracked entries ("?") have no git diff, so their content is read from disk and
            // shown as all-added lines.
            if (file.DisplayStatus == "?")
            {
                if (File.Exists(file.AbsolutePath))
                {
                    var fi = new FileInfo(file.AbsolutePath);
                    // Files over 512 KB are not read; the size is rounded up to whole KB, e.g.
                    // 600000 bytes gives (600000 + 1023) / 1024 = 586KB.
                    if (fi.Length > 512 * 1024)
                    {
                        diffText = $"(new file: {file.RelativePath} — {(fi.Length + 1023) / 1024}KB, too large to preview)";
                    }
                    else
                    {
                        var bytes = await File.ReadAllBytesAsync(file.AbsolutePath, ct);
                        var probe = Math.Min(bytes.Length, 8192);
                        // A NUL byte within the first 8 KB marks the file as binary and shows only
                        // a size line instead of decoding it.
                        if (Array.IndexOf(bytes, (byte)0, 0, probe) >= 0)
                        {
                            diffText = $"(binary file: {file.RelativePath} — {(fi.Length + 1023) / 1024}KB)";
                            RenderDiff(diffText);
                            return;
                        }
                        // Splitting on '\n' keeps any '\r', which RenderDiff then carries through
                        // into each Run.
                        var lines = Encoding.UTF8.GetString(bytes).Split('\n');
                        var sb = new StringBuilder();
                        sb.AppendLine($"(new file: {file.RelativePath})");
                        foreach (var l in lines) sb.AppendLine("+" + l);
                        diffText = sb.ToString();
                    }
                }
                else if (Directory.Exists(file.AbsolutePath))
                {
                    // An untracked folder lists its files recursively, at most 200, as paths
                    // relative to the active repo with forward slashes.
                    var files = Directory.EnumerateFiles(file.AbsolutePath, "*", SearchOption.AllDirectories);
                    const int maxEntries = 200;
                    var sb = new StringBuilder();
                    sb.AppendLine($"(new folder: {file.RelativePath})");
                    int added = 0;
                    foreach (var f in files)
                    {
                        if (added >= maxEntries) { sb.AppendLine("... (more files not shown)"); break; }
                        var rel = Path.GetRelativePath(_active.WorkingDirectory, f).Replace('\\', '/');
                        sb.AppendLine("+" + rel);
                        added++;
                    }
                    diffText = sb.ToString();
                }
                else
                {
                    diffText = "(untracked file not found on disk)";
                }
            }
            else
            {
                // Tracked files ask git for the staged or unstaged diff according to the file's
                // IsStaged flag; a blank result shows a placeholder.
                var raw = await _gitService.GetFileDiffAsync(file.RelativePath, file.IsStaged, _active.WorkingDirectory);
                diffText = string.IsNullOrWhiteSpace(raw) ? "(no diff available)" : raw;
            }
            // Checked after the awaits so a diff finished after the user picked another file or
            // repo is dropped rather than drawn over the newer one.
            ct.ThrowIfCancellationRequested();
            RenderDiff(diffText);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors are shown only while the window is open; cancellations from a newer selection
            // or closing are swallowed above.
            if (!_cts.IsCancellationRequested)
            {
                DiffTextBlock.Inlines.Clear();
                DiffTextBlock.Text = $"Error loading diff: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// Draws the diff as one coloured Run per line: lines starting with '+' use the success brush,
    /// '-' the error brush, "@@" the accent brush, all others the text brush.
    /// </summary>
    private void RenderDiff(string diffText)
    {
        // Reset DiffTextBlock to plain Run mode.
        DiffTextBlock.Text = null;
        DiffTextBlock.Inlines.Clear();

        var accentBrush = (Brush)FindResource("AccentBrush");
        var successBrush = (Brush)FindResource("SuccessBrush");
        var errorBrush = (Brush)FindResource("ErrorBrush");
        var textBrush = (Brush)FindResource("TextBrush");

        var lines = diffText.Split('\n');
        // At most 2000 lines are drawn; a 2500-line diff shows 2000 and then "... (500 more lines
        // truncated)".
        const int maxLines = 2000;
        var displayCount = Math.Min(lines.Length, maxLines);
        for (int i = 0; i < displayCount; i++)
        {
            var line = lines[i];
            Brush brush;
            if (line.StartsWith('+')) brush = successBrush;
            else if (line.StartsWith('-')) brush = errorBrush;
            else if (line.StartsWith("@@")) brush = accentBrush;
            else brush = textBrush;

            DiffTextBlock.Inlines.Add(new System.Windows.Documents.Run(line + "\n") { Foreground = brush });
        }

        if (lines.Length > maxLines)
        {
            DiffTextBlock.Inlines.Add(new System.Windows.Documents.Run($"\n... ({lines.Length - maxLines} more lines truncated)")
            {
                Foreground = (Brush)FindResource("TextSecondaryBrush")
            });
        }
    }

    /// <summary>
    /// Stages the ticked file through git; on failure the checkbox is set back to the file's real
    /// IsStaged value under _isRevertingCheckbox so the resulting Unchecked event does nothing.
    /// </summary>
    private async void FileCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        if (_isLoading || _isRevertingCheckbox || _isBatchOperation || _isCommitting || _isAllInOneRunning) return;
        if (sender is not CheckBox cb) return;
        if (cb.DataContext is not GitFileChange file) return;

        // Captured before awaiting the semaphore, so a repo switch during the wait still stages in
        // the repo that owned the checkbox.
        var ctx = _active;
        try { await ctx.StagingSemaphore.WaitAsync(_cts.Token); }
        catch (OperationCanceledException) { return; }
        try
        {
            var ok = await _gitService.StageFileAsync(file.RelativePath, ctx.WorkingDirectory);
            if (ok)
            {
                file.IsStaged = true;
                return;
            }
            _isRevertingCheckbox = true;
            try { cb.IsChecked = file.IsStaged; } finally { _isRevertingCheckbox = false; }
            StatusText.Text = "Failed to stage: " + file.RelativePath;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _isRevertingCheckbox = true;
            try { cb.IsChecked = file.IsStaged; } finally { _isRevertingCheckbox = false; }
            StatusText.Text = "Stage error: " + ex.Message;
        }
        finally { try { ctx.StagingSemaphore.Release(); } catch (ObjectDisposedException) { } }
    }

    /// <summary>
    /// Mirror of FileCheckBox_Checked for unstaging, with the same guards, locking and checkbox
    /// rollback.
    /// </summary>
    private async void FileCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_isLoading || _isRevertingCheckbox || _isBatchOperation || _isCommitting || _isAllInOneRunning) return;
        if (sender is not CheckBox cb) return;
        if (cb.DataContext is not GitFileChange file) return;

        var ctx = _active;
        try { await ctx.StagingSemaphore.WaitAsync(_cts.Token); }
        catch (OperationCanceledException) { return; }
        try
        {
            var ok = await _gitService.UnstageFileAsync(file.RelativePath, ctx.WorkingDirectory);
            if (ok)
            {
                file.IsStaged = false;
                return;
            }
            _isRevertingCheckbox = true;
            try { cb.IsChecked = file.IsStaged; } finally { _isRevertingCheckbox = false; }
            StatusText.Text = "Failed to unstage: " + file.RelativePath;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _isRevertingCheckbox = true;
            try { cb.IsChecked = file.IsStaged; } finally { _isRevertingCheckbox = false; }
            StatusText.Text = "Unstage error: " + ex.Message;
        }
        finally { try { ctx.StagingSemaphore.Release(); } catch (ObjectDisposedException) { } }
    }

    /// <summary>
    /// Stages every unstaged file of the active repo in one call, then reloads the list from git so
    /// checkboxes show the real staged state. _isBatchOperation stops the per-file handlers from
    /// reacting while the list changes.
    /// </summary>
    private async void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || _isBatchOperation || _isCommitting || _isAllInOneRunning) return;
        try
        {
            _isBatchOperation = true;
            SelectAllButton.IsEnabled = false;
            DeselectAllButton.IsEnabled = false;

            var ctx = _active;
            try { await ctx.StagingSemaphore.WaitAsync(_cts.Token); }
            catch (OperationCanceledException) { return; }
            int failCount;
            // The semaphore is released before the reload, so the reload never runs while holding
            // the staging lock.
            try
            {
                var unstaged = ctx.Files.Where(f => !f.IsStaged).Select(f => f.RelativePath).ToList();
                failCount = await _gitService.StageFilesAsync(unstaged, ctx.WorkingDirectory);
            }
            finally { try { ctx.StagingSemaphore.Release(); } catch (ObjectDisposedException) { } }
            await LoadChangedFilesAsync(ctx);
            if (failCount > 0)
                StatusText.Text = $"Warning: {failCount} file(s) failed to stage.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            StatusText.Text = "Stage error: " + ex.Message;
        }
        finally
        {
            _isBatchOperation = false;
            SelectAllButton.IsEnabled = true;
            DeselectAllButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Mirror of SelectAll_Click: unstages every staged file, reloads, and reports how many failed.
    /// </summary>
    private async void DeselectAll_Click(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || _isBatchOperation || _isCommitting || _isAllInOneRunning) return;
        try
        {
            _isBatchOperation = true;
            SelectAllButton.IsEnabled = false;
            DeselectAllButton.IsEnabled = false;

            var ctx = _active;
            try { await ctx.StagingSemaphore.WaitAsync(_cts.Token); }
            catch (OperationCanceledException) { return; }
            int failCount;
            try
            {
                var staged = ctx.Files.Where(f => f.IsStaged).Select(f => f.RelativePath).ToList();
                failCount = await _gitService.UnstageFilesAsync(staged, ctx.WorkingDirectory);
            }
            finally { try { ctx.StagingSemaphore.Release(); } catch (ObjectDisposedException) { } }
            await LoadChangedFilesAsync(ctx);
            if (failCount > 0)
                StatusText.Text = $"Warning: {failCount} file(s) failed to unstage.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            StatusText.Text = "Unstage error: " + ex.Message;
        }
        finally
        {
            _isBatchOperation = false;
            SelectAllButton.IsEnabled = true;
            DeselectAllButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns false without calling the CLI when the staged diff is blank; otherwise writes the
    /// trimmed message into the message box and returns whether one came back.
    /// </summary>
    private async Task<bool> GenerateMessageAsync(CancellationToken ct)
    {
        var diff = await _gitService.GetStagedDiffAsync(_active.WorkingDirectory);
        if (string.IsNullOrWhiteSpace(diff))
            return false;

        var message = await GenerateMessageFromDiffAsync(_active.WorkingDirectory, diff, ct);
        if (!string.IsNullOrWhiteSpace(message))
        {
            CommitMessageBox.Text = message.Trim();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Caps the diff at 200 lines before sending, e.g. a 350-line diff becomes its first 200 lines
    /// plus "... (truncated)". Returns null for a blank reply.
    /// </summary>
    private async Task<string?> GenerateMessageFromDiffAsync(string workingDir, string diff, CancellationToken ct)
    {
        var diffLines = diff.Split('\n');
        if (diffLines.Length > 200)
            diff = string.Join('\n', diffLines.Take(200)) + "\n... (truncated)";

        var message = await RunClaudeAsync(CommitMessagePrompt, diff, workingDir, ct);
        return string.IsNullOrWhiteSpace(message) ? null : message.Trim();
    }

    /// <summary>
    /// Walks the exception and its inner chain, matching the keyword case-insensitively in any
    /// message.
    /// </summary>
    private static bool MessageContains(Exception ex, string keyword)
    {
        for (var cur = ex; cur != null; cur = cur.InnerException)
            if (cur.Message.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private static bool IsRateLimitError(Exception ex) =>
        MessageContains(ex, "429") || MessageContains(ex, "rate limit") || MessageContains(ex, "quota");

    /// <summary>
    /// Decides whether a generation failure is worth retrying: cancellation, disposal, a failed
    /// process start and rate limits never are; network-like messages or an inner IOException or
    /// HttpRequestException are.
    /// </summary>
    private static bool IsTransientError(Exception ex)
    {
        if (ex is OperationCanceledException or ObjectDisposedException) return false;
        if (ex is InvalidOperationException && ex.Message.Contains("Failed to start Claude CLI", StringComparison.OrdinalIgnoreCase))
            return false;
        if (IsRateLimitError(ex)) return false;
        if (MessageContains(ex, "network") || MessageContains(ex, "timeout") ||
            MessageContains(ex, "connection") || MessageContains(ex, "ECONNRESET") ||
            MessageContains(ex, "EAI_AGAIN"))
            return true;
        for (var cur = ex.InnerException; cur != null; cur = cur.InnerException)
            if (cur is IOException or System.Net.Http.HttpRequestException)
                return true;
        return false;
    }

    private void ErrorDetails_Click(object sender, RoutedEventArgs e)
    {
        if (_lastGenerationError != null)
            MessageBox.Show(_lastGenerationError, "Generation Error Details", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Runs generation up to three times: a transient failure on attempt 1 waits 1 s, on attempt 2
    /// waits 3 s, and attempt 3 is never retried. A rate limit stops at once with a message box;
    /// any other error is kept for the details button.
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
            StatusText.Text = "Generating commit message...";

            Exception? lastException = null;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    var result = await GenerateMessageAsync(_cts.Token);
                    if (result)
                    {
                        StatusText.Text = "Message generated.";
                        _lastGenerationError = null;
                        ErrorDetailsButton.Visibility = Visibility.Collapsed;
                    }
                    else if (!_active.Files.Any(f => f.IsStaged))
                    {
                        StatusText.Text = "No staged changes to generate message from. Stage files first.";
                    }
                    else
                    {
                        StatusText.Text = "Claude returned empty response.";
                    }
                    // Reached on success and also when nothing came back, so a blank reply is not
                    // retried.
                    lastException = null;
                    break;
                }
                catch (OperationCanceledException) { throw; }
                catch (ObjectDisposedException) { throw; }
                catch (Exception ex) when (IsRateLimitError(ex))
                {
                    MessageBox.Show("Claude API rate limit reached. Please wait a minute before trying again.",
                        "Rate Limit", MessageBoxButton.OK, MessageBoxImage.Warning);
                    StatusText.Text = "Rate limit reached.";
                    // Returning inside the try still runs the finally, which restores buttons and
                    // hides the indicator.
                    return;
                }
                catch (Exception ex) when (IsTransientError(ex) && attempt < 3)
                {
                    int delay = attempt == 1 ? 1000 : 3000;
                    StatusText.Text = $"Generating... (retry {attempt + 1}/3 in {delay / 1000}s)";
                    // Cancellation during the wait throws OperationCanceledException, which the
                    // outer catch reports as "Generation cancelled."
                    await Task.Delay(delay, _cts.Token);
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    break;
                }
            }

            if (lastException != null)
            {
                StatusText.Text = "Generation failed.";
                var detail = lastException.ToString();
                // Exception text longer than 4000 characters is cut to its first 4000 before being
                // stored for the details box.
                _lastGenerationError = detail.Length > 4000 ? detail[..4000] : detail;
                ErrorDetailsButton.Visibility = Visibility.Visible;
            }
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Generation cancelled.";
        }
        catch (ObjectDisposedException)
        {
            StatusText.Text = "Generation cancelled.";
        }
        finally
        {
            _isGenerating = false;
            GenerateMessageButton.IsEnabled = true;
            RepoSelectorList.IsEnabled = true;
            GeneratingIndicator.Visibility = Visibility.Collapsed;
        }
    }

    private Task<string?> RunClaudeAsync(string prompt, string stdinInput, CancellationToken ct) =>
        RunClaudeAsync(prompt, stdinInput, _active.WorkingDirectory, ct);

    /// <summary>
    /// Runs the CLI once in print mode with one turn, text output and the listed tools disallowed,
    /// sending the input over stdin. A 120-second timeout is linked to the caller's token.
    /// </summary>
    private async Task<string?> RunClaudeAsync(string prompt, string stdinInput, string workingDir, CancellationToken ct)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(120));
        var linkedCt = timeoutCts.Token;

        var psi = new ProcessStartInfo
        {
            FileName = _claudeExePath!,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = workingDir
        };

        psi.ArgumentList.Add("-p");
        psi.ArgumentList.Add(prompt);
        psi.ArgumentList.Add("--max-turns");
        psi.ArgumentList.Add("1");
        psi.ArgumentList.Add("--output-format");
        psi.ArgumentList.Add("text");
        psi.ArgumentList.Add("--disallowed-tools");
        psi.ArgumentList.Add("Bash,Read,Write,Edit,MultiEdit,Glob,Grep,WebFetch,WebSearch,TodoWrite,Task,SlashCommand,NotebookEdit");

        // A null return from Process.Start throws with a "Failed to start Claude CLI" message,
        // which IsTransientError recognises as not worth retrying.
        var process = Process.Start(psi)
            ?? throw new InvalidOperationException($"Failed to start Claude CLI at '{_claudeExePath}'. Make sure Claude CLI is installed and accessible.");

        try
        {
            // Both output streams start reading before stdin is written, so a child that fills a
            // pipe buffer cannot block while the input is still being sent.
            var outputTask = process.StandardOutput.ReadToEndAsync(linkedCt);
            var stderrTask = process.StandardError.ReadToEndAsync(linkedCt);
            await process.StandardInput.WriteAsync(stdinInput.AsMemory(), linkedCt);
            // Closing stdin signals end of input so the CLI can start processing.
            process.StandardInput.Close();
            await Task.WhenAll(outputTask, stderrTask);
            string output = outputTask.Result;
            string stderr = stderrTask.Result;
            await process.WaitForExitAsync(linkedCt);

            // A non-zero exit becomes an exception carrying stderr, or stdout when stderr is
            // blank.
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"Claude exited with code {process.ExitCode}: {(string.IsNullOrWhiteSpace(stderr) ? output : stderr)}");

            return output;
        }
        finally
        {
            try
            {
                // Runs on timeout, cancellation or error too, killing the whole process tree if it
                // is still alive; kill failures are swallowed so Dispose always runs.
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
            }
            catch { }
            process.Dispose();
        }
    }

    private async void Commit_Click(object sender, RoutedEventArgs e) => await DoCommitAsync(push: false);
    private async void CommitAndPush_Click(object sender, RoutedEventArgs e) => await DoCommitAsync(push: true);

    // Returns true if the caller may proceed (close window), false if user must fix manually.
    private async Task<bool> HandlePushFailureAsync(string pushStderr)
    {
        switch (PushFailureClassifier.Classify(pushStderr))
        {
            case PushFailureKind.NonFastForward:
            {
                var answer = MessageBox.Show(this,
                    "Remote has new commits.\n\nPull (rebase) and retry push?",
                    "Push rejected",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (answer != MessageBoxResult.Yes)
                {
                    StatusText.Text = "Push rejected — pull new commits first.";
                    return false;
                }

                StatusText.Text = "Pulling...";
                try { await _forceFetchByRepo(_active.WorkingDirectory); }
                catch (Exception ex) { DiagnosticLogger.Log("CommitWindow", "ForceFetch in push-recovery failed: " + ex.Message); }
                // Each await can outlast the window, so every stage checks IsLoaded and the window
                // token and gives up with false instead of touching closed controls.
                if (!IsLoaded || _cts.IsCancellationRequested)
                    return false;
                await LoadIncomingCountAsync(_active);
                if (!IsLoaded || _cts.IsCancellationRequested)
                    return false;
                var (pullOk, pullConflict, pullMsg) = await _gitService.PullRebaseAsync(_active.WorkingDirectory);
                if (!IsLoaded || _cts.IsCancellationRequested)
                    return false;

                if (pullConflict)
                {
                    StatusText.Text = "Merge conflict — opening resolution window...";
                    var resolutionWindow = new ConflictResolutionWindow(_gitService, _active.WorkingDirectory, _claudeExePath)
                    {
                        Owner = this
                    };
                    resolutionWindow.ShowDialog();

                    if (!IsLoaded || _cts.IsCancellationRequested)
                        return false;

                    // A resolution left in progress after the resolver closes aborts the push; a
                    // completed or aborted rebase goes on to reload and retry.
                    if (await _gitService.IsConflictResolutionInProgressAsync(_active.WorkingDirectory))
                    {
                        StatusText.Text = "Conflict resolution incomplete — push aborted.";
                        return false;
                    }
                }
                else if (!pullOk)
                {
                    StatusText.Text = "Pull failed: " + pullMsg;
                    return false;
                }

                await LoadBranchInfoAsync(_active);
                if (!IsLoaded || _cts.IsCancellationRequested)
                    return false;
                await LoadUnpushedCommitsAsync(_active);
                if (!IsLoaded || _cts.IsCancellationRequested)
                    return false;
                await LoadIncomingCountAsync(_active);
                if (!IsLoaded || _cts.IsCancellationRequested)
                    return false;
                await LoadChangedFilesAsync(_active);
                if (!IsLoaded || _cts.IsCancellationRequested)
                    return false;

                StatusText.Text = "Retrying push...";
                var (retryOk, retryMsg) = await PushWithSelectedBranchAsync();
                if (!IsLoaded || _cts.IsCancellationRequested)
                    return false;

                if (!retryOk)
                {
                    StatusText.Text = "Push failed after pull: " + retryMsg;
                    return false;
                }

                // True only when the retried push succeeded; callers then mark the window for
                // closing.
                return true;
            }

            case PushFailureKind.AuthFailed:
                MessageBox.Show(this,
                    "Git could not authenticate. Check your credential manager or SSH key configuration.\n\nDetails:\n" + pushStderr,
                    "Authentication failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                StatusText.Text = "Push failed: authentication error.";
                return false;

            case PushFailureKind.ProtectedBranch:
                MessageBox.Show(this,
                    "This branch is protected. Consider using a feature branch or requesting write access.\n\nDetails:\n" + pushStderr,
                    "Protected branch", MessageBoxButton.OK, MessageBoxImage.Warning);
                StatusText.Text = "Push failed: protected branch.";
                return false;

            default:
                MessageBox.Show(this,
                    pushStderr,
                    "Push failed", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText.Text = "Push failed.";
                return false;
        }
    }

    // Used by the inline Pull button on Step 4 (push-only mode).
    private async void Pull_Click(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;
        if (_isCommitting || _isAllInOneRunning) return;
        try
        {
            _isCommitting = true;
            UpdateButtonStates();
            StatusText.Text = "Pulling...";

            var (pullOk, pullConflict, pullMsg) = await _gitService.PullRebaseAsync(_active.WorkingDirectory);
            if (!IsLoaded || _cts.IsCancellationRequested) return;

            if (pullOk)
            {
                await LoadBranchInfoAsync(_active);
                await LoadUnpushedCommitsAsync(_active);
                await LoadIncomingCountAsync(_active);
                await LoadChangedFilesAsync(_active);
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                StatusText.Text = "Pulled successfully.";
            }
            else if (pullConflict)
            {
                StatusText.Text = "Merge conflict — opening resolution window...";
                var win = new ConflictResolutionWindow(_gitService, _active.WorkingDirectory, _claudeExePath)
                {
                    Owner = this
                };
                win.ShowDialog();
                if (!IsLoaded || _cts.IsCancellationRequested) return;

                // If conflict resolution is still in progress (user closed without continuing or aborting),
                // the repo has an in-progress rebase/merge. Tell the user and close this window.
                if (await _gitService.IsConflictResolutionInProgressAsync(_active.WorkingDirectory))
                {
                    _isCommitting = false;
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
                // Reports how the resolver ended using its RebaseContinued and RebaseAborted
                // flags.
                StatusText.Text = win.RebaseContinued
                    ? "Conflicts resolved, rebase completed."
                    : win.RebaseAborted
                        ? "Rebase aborted."
                        : "Resolution window closed.";
            }
            else
            {
                _closeAfterCompletion = false;
                StatusText.Text = "Pull failed: " + pullMsg;
            }
        }
        catch (Exception ex)
        {
            _closeAfterCompletion = false;
            StatusText.Text = "Pull error: " + ex.Message;
        }
        finally
        {
            _isCommitting = false;
            if (IsLoaded) UpdateButtonStates();
            // A close requested from the Closing prompt while the pull ran happens here, once the
            // operation has finished.
            if (_closeAfterCompletion && IsLoaded)
            {
                _closeAfterCompletion = false;
                Close();
            }
        }
    }

    // Used by Step 4 Primary "Push" button when there are no staged files (push-only entry).
    private async void PushOnly_Click(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;
        if (_isCommitting || _isAllInOneRunning) return;
        try
        {
            _isCommitting = true;
            UpdateButtonStates();
            StatusText.Text = "Pushing...";

            var (pushOk, pushMsg) = await PushWithSelectedBranchAsync();
            if (!IsLoaded || _cts.IsCancellationRequested) return;
            if (!pushOk)
            {
                _closeAfterCompletion = false;
                var recovered = await HandlePushFailureAsync(pushMsg);
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                if (recovered)
                {
                    await LoadUnpushedCommitsAsync(_active);
                    StatusText.Text = "Pushed successfully.";
                    _closeAfterCompletion = true;
                }
            }
            else
            {
                await LoadUnpushedCommitsAsync(_active);
                StatusText.Text = "Pushed successfully.";
                _closeAfterCompletion = true;
            }
        }
        catch (Exception ex)
        {
            _closeAfterCompletion = false;
            StatusText.Text = "Push error: " + ex.Message;
        }
        finally
        {
            _isCommitting = false;
            if (IsLoaded) UpdateButtonStates();
            if (_closeAfterCompletion && IsLoaded)
            {
                _closeAfterCompletion = false;
                Close();
            }
        }
    }

    // Core commit + optional push for the active repo.
    // Returns (true, null) on success; (false, "stderr text") on commit/push failure.
    private async Task<(bool ok, string? err)> CommitAndOptionallyPushCoreAsync(bool push)
    {
        var message = CommitMessageBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(message))
            return (false, "Please enter a commit message.");

        // Duplicate entries for the same relative path are collapsed so each file is passed once.
        var filesToCommit = _active.Files.Where(f => f.IsStaged).DistinctBy(f => f.RelativePath).Select(f => f.RelativePath).ToList();
        if (filesToCommit.Count == 0)
            return (false, "No files staged for commit.");

        var fullMessage = message + "\n\nCo-Authored-By: Claude <claude@assistant.example>";
        var (commitOk, commitMsg) = await _gitService.CommitFilesAsync(filesToCommit, fullMessage, _active.WorkingDirectory);
        if (!commitOk)
            return (false, "Commit failed: " + commitMsg);

        _active.CommitSucceeded = true;

        if (push)
        {
            StatusText.Text = "Pushing...";
            var (pushOk, pushMsg) = await PushWithSelectedBranchAsync();
            if (!IsLoaded || _cts.IsCancellationRequested)
                return (false, null);
            if (!pushOk)
                return (false, pushMsg);
        }
        return (true, null);
    }

    /// <summary>
    /// Commits, commits and pushes, or pushes only, depending on push and on whether this repo
    /// already committed. A successful push closes the window; a commit alone moves to Step 4 and
    /// stays open.
    /// </summary>
    private async Task DoCommitAsync(bool push)
    {
        if (_isInitializing) return;
        if (_isCommitting || _isAllInOneRunning) return;

        // Repo already committed and a push is asked for: skip the commit and push only, with the
        // same failure recovery.
        if (_active.CommitSucceeded && push)
        {
            try
            {
                _isCommitting = true;
                UpdateButtonStates();

                StatusText.Text = "Pushing...";
                var (pushOk, pushMsg) = await PushWithSelectedBranchAsync();
                if (!IsLoaded || _cts.IsCancellationRequested) return;

                if (!pushOk)
                {
                    _closeAfterCompletion = false;
                    var recovered = await HandlePushFailureAsync(pushMsg);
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
                StatusText.Text = "Push error: " + ex.Message;
            }
            finally
            {
                _isCommitting = false;
                if (IsLoaded) UpdateButtonStates();
                if (_closeAfterCompletion && IsLoaded)
                {
                    _closeAfterCompletion = false;
                    Close();
                }
            }
            return;
        }

        // A second commit in the same repo is refused.
        if (_active.CommitSucceeded) return;

        try
        {
            _isCommitting = true;
            UpdateButtonStates();

            StatusText.Text = "Committing...";
            var (ok, errMsg) = await CommitAndOptionallyPushCoreAsync(push);
            if (!IsLoaded || _cts.IsCancellationRequested) return;
            if (!ok)
            {
                // A push failure after a successful commit goes to recovery; a failure with
                // CommitSucceeded still false is a commit or validation error and only shown.
                if (_active.CommitSucceeded && errMsg != null)
                {
                    // Push failure after successful commit — try recovery.
                    _closeAfterCompletion = false;
                    var recovered = await HandlePushFailureAsync(errMsg);
                    if (!IsLoaded || _cts.IsCancellationRequested) return;
                    if (recovered)
                    {
                        StatusText.Text = "Committed and pushed successfully.";
                        _closeAfterCompletion = true;
                    }
                    return;
                }
                _closeAfterCompletion = false;
                StatusText.Text = errMsg ?? "Unknown error.";
                return;
            }

            if (push)
            {
                StatusText.Text = "Committed and pushed successfully.";
                _closeAfterCompletion = true;
                return;
            }

            // With several repos the file list is reloaded so badges and the batch button see that
            // the committed files are gone.
            if (_contexts.Count > 1)
            {
                await LoadChangedFilesAsync(_active);
                if (!IsLoaded || _cts.IsCancellationRequested) return;
            }
            StatusText.Text = "Committed successfully.";

            await LoadUnpushedCommitsAsync(_active);
            if (!IsLoaded || _cts.IsCancellationRequested) return;

            // stay on window, flip to Step 4 so user can Push from this window
            GoToStep(4);
        }
        catch (Exception ex)
        {
            _closeAfterCompletion = false;
            StatusText.Text = "Error: " + ex.Message;
        }
        finally
        {
            _isCommitting = false;
            if (IsLoaded) UpdateButtonStates();
            if (_closeAfterCompletion && IsLoaded)
            {
                _closeAfterCompletion = false;
                Close();
            }
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// One-click path for the active repo: stage everything, generate a message only if the box is
    /// empty, then commit and push. Every action button is disabled by hand first because
    /// UpdateButtonStates does not cover all of them.
    /// </summary>
    private async void AllInOne_Click(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || _isCommitting || _isGenerating || _isAllInOneRunning || _active.Files.Count == 0 || _active.CommitSucceeded) return;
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
            int failCount;
            try { await _active.StagingSemaphore.WaitAsync(_cts.Token); }
            catch (OperationCanceledException) { return; }
            try
            {
                var unstaged = _active.Files.Where(f => !f.IsStaged).Select(f => f.RelativePath).ToList();
                failCount = await _gitService.StageFilesAsync(unstaged, _active.WorkingDirectory);
            }
            finally { try { _active.StagingSemaphore.Release(); } catch (ObjectDisposedException) { } }
            await LoadChangedFilesAsync(_active);
            if (!IsLoaded || _cts.IsCancellationRequested) return;

            // Any staging failure stops before generation, so no commit is made from a partial
            // selection.
            if (failCount > 0)
            {
                StatusText.Text = $"Staging failed: {failCount} file(s) could not be staged.";
                return;
            }

            if (string.IsNullOrWhiteSpace(CommitMessageBox.Text))
            {
                StatusText.Text = "Generating message...";
                _isGenerating = true;
                GeneratingIndicator.Visibility = Visibility.Visible;
                try
                {
                    bool generated = false;
                    Exception? lastGenException = null;
                    // Same retry plan as GenerateMessage_Click: at most three attempts, waits of 1
                    // s then 3 s for transient errors, immediate stop on rate limit.
                    for (int attempt = 1; attempt <= 3; attempt++)
                    {
                        try
                        {
                            if (attempt > 1) StatusText.Text = $"Generating... (retry {attempt}/3)";
                            generated = await GenerateMessageAsync(_cts.Token);
                            lastGenException = null;
                            break;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (ObjectDisposedException) { throw; }
                        catch (Exception ex) when (IsRateLimitError(ex))
                        {
                            MessageBox.Show("Claude API rate limit reached. Please wait a minute before trying again.",
                                "Rate Limit", MessageBoxButton.OK, MessageBoxImage.Warning);
                            StatusText.Text = "Rate limit reached.";
                            return;
                        }
                        catch (Exception ex) when (IsTransientError(ex) && attempt < 3)
                        {
                            int delay = attempt == 1 ? 1000 : 3000;
                            StatusText.Text = $"Generating... (retry {attempt + 1}/3 in {delay / 1000}s)";
                            await Task.Delay(delay, _cts.Token);
                        }
                        catch (Exception ex)
                        {
                            lastGenException = ex;
                            break;
                        }
                    }
                    if (lastGenException != null)
                    {
                        StatusText.Text = "Generation failed.";
                        var detail = lastGenException.ToString();
                        _lastGenerationError = detail.Length > 4000 ? detail[..4000] : detail;
                        ErrorDetailsButton.Visibility = Visibility.Visible;
                        return;
                    }
                    // A blank staged diff or empty reply stops here and asks for a manual message
                    // instead of committing without one.
                    if (!generated)
                    {
                        StatusText.Text = "Message generation failed — enter a commit message manually.";
                        return;
                    }
                }
                finally
                {
                    _isGenerating = false;
                    GeneratingIndicator.Visibility = Visibility.Collapsed;
                }
                if (!IsLoaded || _cts.IsCancellationRequested) return;
            }

            // Set only for the commit phase, so the close prompt and button gates treat it as a
            // running git operation.
            _isCommitting = true;
            StatusText.Text = "Committing...";
            var (ok, errMsg) = await CommitAndOptionallyPushCoreAsync(push: true);
            if (!IsLoaded || _cts.IsCancellationRequested) return;
            if (!ok)
            {
                if (_active.CommitSucceeded && errMsg != null)
                {
                    _closeAfterCompletion = false;
                    var recovered = await HandlePushFailureAsync(errMsg);
                    if (!IsLoaded || _cts.IsCancellationRequested) return;
                    if (recovered)
                    {
                        StatusText.Text = "Done ✓";
                        _closeAfterCompletion = true;
                    }
                    return;
                }
                _closeAfterCompletion = false;
                StatusText.Text = errMsg ?? "Unknown error.";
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
            StatusText.Text = "Error: " + ex.Message;
        }
        finally
        {
            _isAllInOneRunning = false;
            _isCommitting = false;
            if (IsLoaded)
            {
                // Staging and generate buttons come back only if this repo has not committed;
                // after a commit they stay off.
                if (!_active.CommitSucceeded)
                {
                    SelectAllButton.IsEnabled = true;
                    DeselectAllButton.IsEnabled = true;
                    GenerateMessageButton.IsEnabled = true;
                }
                UpdateButtonStates();
            }
            if (_closeAfterCompletion && IsLoaded)
            {
                _closeAfterCompletion = false;
                Close();
            }
        }
    }

    /// <summary>
    /// Commits and pushes every repo that has files or unpushed commits and has not committed yet,
    /// through MultiRepoCommitOrchestrator. Afterwards every processed context is reloaded, entry
    /// steps are recomputed, and a summary panel shows the result per repo; the window stays open.
    /// </summary>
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

        // Saves the active repo's message box into its draft first, because each request takes
        // TypedMessage from DraftMessage.
        _active.DraftMessage = CommitMessageBox.Text ?? "";

        try
        {
            var requests = eligible.Select(c => new RepoCommitRequest
            {
                DisplayName = c.DisplayName,
                WorkingDirectory = c.WorkingDirectory,
                TypedMessage = c.DraftMessage,
                PushBranch = c.SelectedPushBranch != null && c.SelectedPushBranch.Name != c.DefaultPushBranch
                                ? c.SelectedPushBranch.Name : null,
                HasUnpushedCommits = c.Unpushed.Count > 0
            }).ToList();

            StatusText.Text = requests.Count == 1
                ? "Committing & pushing 1 repo..."
                : $"Committing & pushing {requests.Count} repos...";

            var results = await MultiRepoCommitOrchestrator.RunAllAsync(requests, _repoRunner, _cts.Token);
            if (!IsLoaded || _cts.IsCancellationRequested) return;

            // Results are matched to requests by position, bounded by both counts, and each
            // context is found again by working directory.
            for (int i = 0; i < requests.Count && i < results.Count; i++)
            {
                var ctx = FindContext(requests[i].WorkingDirectory);
                if (ctx == null) continue;
                if (results[i].Committed) ctx.CommitSucceeded = true;
                await LoadChangedFilesAsync(ctx);
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                await LoadUnpushedCommitsAsync(ctx);
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                await LoadIncomingCountAsync(ctx);
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                ComputeEntryStep(ctx);
            }

            ApplyEntryStepForActive();
            RefreshAllSelectorBadges();

            BatchSummaryText.Text = MultiRepoCommitOrchestrator.BuildSummary(results);
            BatchSummaryPanel.Visibility = Visibility.Visible;

            // Any result not pushed, including repos whose commit failed, switches the status to
            // the partial-failure message.
            bool anyFailed = results.Any(r => !r.Pushed);
            StatusText.Text = anyFailed
                ? "Batch complete — see summary; failed repos can be retried manually."
                : "All repos committed & pushed ✓";
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Operation cancelled.";
        }
        catch (Exception ex)
        {
            _closeAfterCompletion = false;
            StatusText.Text = "Error: " + ex.Message;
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
            }
            if (_closeAfterCompletion && IsLoaded)
            {
                _closeAfterCompletion = false;
                Close();
            }
        }
    }

    /// <summary>
    /// Case-insensitive match on the working directory, matching how paths are keyed elsewhere in
    /// this window.
    /// </summary>
    private RepoCommitContext? FindContext(string workingDir) =>
        _contexts.FirstOrDefault(c => string.Equals(c.WorkingDirectory, workingDir, StringComparison.OrdinalIgnoreCase));

    // ── IRepoGitOps + ICommitMessageGenerator ────────────────────────────────

    async Task<int> IRepoGitOps.StageAllAsync(string workingDir, CancellationToken ct)
    {
        var ctx = FindContext(workingDir)
            ?? throw new InvalidOperationException($"No staging context found for working directory '{workingDir}'.");
        await ctx.StagingSemaphore.WaitAsync(ct);
        try
        {
            var unstaged = ctx.Files.Where(f => !f.IsStaged).Select(f => f.RelativePath).ToList();
            return await _gitService.StageFilesAsync(unstaged, workingDir);
        }
        finally
        {
            try { ctx.StagingSemaphore.Release(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// The cancellation token is not passed to GitService here.
    /// </summary>
    async Task<string?> IRepoGitOps.GetStagedDiffAsync(string workingDir, CancellationToken ct) =>
        await _gitService.GetStagedDiffAsync(workingDir);

    /// <summary>
    /// Passes every file in the repo's current list, deduplicated by path, not only the staged
    /// ones; an unknown directory passes an empty list.
    /// </summary>
    async Task<(bool ok, string? err)> IRepoGitOps.CommitAsync(string workingDir, string fullMessage, CancellationToken ct)
    {
        var ctx = FindContext(workingDir);
        var files = ctx == null
            ? new List<string>()
            : ctx.Files.DistinctBy(f => f.RelativePath).Select(f => f.RelativePath).ToList();
        return await _gitService.CommitFilesAsync(files, fullMessage, workingDir);
    }

    /// <summary>
    /// Null or empty branch uses git's default push target; otherwise pushes to the named branch.
    /// </summary>
    async Task<(bool ok, string? err)> IRepoGitOps.PushAsync(string workingDir, string? branch, CancellationToken ct) =>
        string.IsNullOrEmpty(branch)
            ? await _gitService.PushAsync(workingDir)
            : await _gitService.PushAsync(workingDir, branch);

    Task<string?> ICommitMessageGenerator.GenerateAsync(string workingDir, string stagedDiff, CancellationToken ct) =>
        GenerateMessageFromDiffAsync(workingDir, stagedDiff, ct);

    // ── Step Flow ───────────────────────────────────────────────────────────

    private void UpdateStepIndicator()
    {
        var transparent = Brushes.Transparent;
        var surface = (Brush)FindResource("SurfaceLightBrush");
        var dimText = (Brush)FindResource("TextSecondaryBrush");
        var active = (Brush)FindResource("PrimaryBrush");
        var completed = (Brush)FindResource("SuccessBrush");

        // Completed = steps strictly before the active step. _active.CurrentStep is 1-indexed,
        // so completed count = CurrentStep - 1 (capped at 3).
        var completedUpTo = _active.CurrentStep - 1;
        if (_active.CommitSucceeded && _active.CurrentStep >= 4) completedUpTo = 3;

        SetStepVisual(Step1Border, Step1Text, 1, _active.CurrentStep, completedUpTo, surface, active, transparent, completed, transparent, dimText);
        SetStepVisual(Step2Border, Step2Text, 2, _active.CurrentStep, completedUpTo, surface, active, transparent, completed, transparent, dimText);
        SetStepVisual(Step3Border, Step3Text, 3, _active.CurrentStep, completedUpTo, surface, active, transparent, completed, transparent, dimText);
        SetStepVisual(Step4Border, Step4Text, 4, _active.CurrentStep, completedUpTo, surface, active, transparent, completed, transparent, dimText);
    }

    /// <summary>
    /// Applies one pill's background, foreground and weight; the active test comes first, so a step
    /// that is both active and within completedUpTo is drawn active.
    /// </summary>
    private static void SetStepVisual(Border border, TextBlock text, int step, int activeStep, int completedUpTo,
        Brush activeBg, Brush activeFg, Brush completedBg, Brush completedFg, Brush dimBg, Brush dimFg)
    {
        if (step == activeStep)
        {
            border.Background = activeBg;
            text.Foreground = activeFg;
            text.FontWeight = FontWeights.SemiBold;
        }
        else if (step <= completedUpTo)
        {
            border.Background = completedBg;
            text.Foreground = completedFg;
            text.FontWeight = FontWeights.Normal;
        }
        else
        {
            border.Background = dimBg;
            text.Foreground = dimFg;
            text.FontWeight = FontWeights.Normal;
        }
    }

    /// <summary>
    /// Records the step on the active context and shows only that step's panel, with step 0 showing
    /// the nothing-to-commit panel and no primary button. Back is hidden on Step 1, on a push-only
    /// Step 4, and after a commit.
    /// </summary>
    private void GoToStep(int step)
    {
        _active.CurrentStep = step;

        Step1Panel.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        Step2Panel.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        Step3Panel.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
        Step4Panel.Visibility = step == 4 ? Visibility.Visible : Visibility.Collapsed;
        NothingPanel.Visibility = step == 0 ? Visibility.Visible : Visibility.Collapsed;

        bool hideBack = (step == 4 && _active.PushOnlyEntry) || _active.CommitSucceeded;
        BackButton.Visibility = (step > 1 && !hideBack) ? Visibility.Visible : Visibility.Collapsed;
        PrimaryActionButton.Visibility = step >= 1 ? Visibility.Visible : Visibility.Collapsed;
        // Step 0 and any other value give an empty label, which is hidden anyway.
        PrimaryActionButton.Content = step switch { 1 or 2 => "Next →", 3 => "Commit", 4 => "Push", _ => "" };

        if (step == 4)
        {
            // Reuse the Pull button inside Step 4 (visible only when IncomingCount>0)
            PullButton.Visibility = _active.IncomingCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            PullButton.Content = _active.IncomingCount > 0 ? $"Pull ({_active.IncomingCount})" : "Pull";
        }
        else
        {
            PullButton.Visibility = Visibility.Collapsed;
        }

        Step1BlockedHint.Visibility = Visibility.Collapsed;
        Step2BlockedHint.Visibility = Visibility.Collapsed;

        UpdateStepIndicator();

        // Step 3 copies the staged count, branch label and trimmed message at the moment of
        // arrival; later edits do not update it until the step is entered again.
        if (step == 3)
        {
            var stagedCount = _active.Files.Count(f => f.IsStaged);
            Step3FileCountText.Text = $"{stagedCount} file(s) staged for commit";
            Step3BranchText.Text = BranchText.Text;
            Step3MessagePreview.Text = CommitMessageBox.Text?.Trim() ?? "";
        }

        if (step == 4)
        {
            Step4BranchText.Text = BranchText.Text;
            if (_active.Unpushed.Count > 0)
            {
                UnpushedExpander.Visibility = Visibility.Visible;
                UnpushedExpander.IsExpanded = _active.Unpushed.Count <= 5;
                var pluralS = _active.Unpushed.Count == 1 ? "commit" : "commits";
                UnpushedHeaderText.Text = _active.HasUpstream
                    ? $"{_active.Unpushed.Count} unpushed {pluralS}"
                    : $"{_active.Unpushed.Count} local {pluralS} (no upstream — first push will set it)";
            }
            else
            {
                UnpushedExpander.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Switches the active context when the user picks another repo; out-of-range indexes and
    /// re-selecting the current repo are ignored.
    /// </summary>
    private void RepoSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isSwitchingRepo) return;
        var idx = RepoSelectorList.SelectedIndex;
        if (idx < 0 || idx >= _contexts.Count) return;
        var target = _contexts[idx];
        if (ReferenceEquals(target, _active)) return;
        SwitchToContext(target);
    }

    /// <summary>
    /// Saves the current draft, swaps _active, rebinds every list, label and the branch combo to
    /// the new context, clears the diff, and restores that repo's step. _isLoading is held until
    /// the dispatcher is idle so checkbox events from the rebound list do not stage files.
    /// </summary>
    private void SwitchToContext(RepoCommitContext target)
    {
        _active.DraftMessage = CommitMessageBox.Text ?? "";
        _active = target;

        _isLoading = true;
        ProjectPathText.Text = _active.WorkingDirectory;
        FileListBox.ItemsSource = _active.Files;
        UnpushedListBox.ItemsSource = _active.Unpushed;
        BranchText.Text = _active.BranchDisplay;
        ApplyBranchComboForActive();
        CommitMessageBox.Text = _active.DraftMessage;
        var oldDiffCts = _diffCts;
        _diffCts = null;
        oldDiffCts?.Cancel();
        oldDiffCts?.Dispose();
        DiffTextBlock.Inlines.Clear();
        DiffTextBlock.Text = "";
        GoToStep(_active.CurrentStep);
        UpdateButtonStates();
        // Staging and generate buttons follow the new repo's commit state, not the previous one's.
        var enabled = !_active.CommitSucceeded && !_isCommitting && !_isAllInOneRunning && !_isInitializing;
        SelectAllButton.IsEnabled = enabled;
        DeselectAllButton.IsEnabled = enabled;
        GenerateMessageButton.IsEnabled = enabled;

        Dispatcher.BeginInvoke(() => _isLoading = false, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Shows "files•unpushed" per repo, e.g. 3 changed files and 2 unpushed commits give "3•2"; a
    /// repo with neither loses its badge.
    /// </summary>
    private void RefreshAllSelectorBadges()
    {
        for (int i = 0; i < _contexts.Count && i < _selectorItems.Count; i++)
        {
            var c = _contexts[i];
            int fc = c.Files.Count;
            int uc = c.Unpushed.Count;
            var item = _selectorItems[i];
            if (fc > 0 || uc > 0)
            {
                item.Badge = $"{fc}•{uc}";
                item.HasBadge = true;
            }
            else
            {
                item.Badge = "";
                item.HasBadge = false;
            }
        }
    }

    /// <summary>
    /// Loads branches and picks the push target: a branch saved in settings under the lowercased
    /// path wins, else the default taken from the upstream name after its first slash
    /// ("origin/feature/x" gives "feature/x"; no upstream gives "main"). If neither exists in the
    /// list, the selection stays null.
    /// </summary>
    private async Task LoadBranchesAsync(RepoCommitContext ctx)
    {
        try
        {
            ctx.Branches = await _gitService.GetBranchesAsync(ctx.WorkingDirectory);

            var settings = _settingsService.Load();
            var key = ctx.WorkingDirectory.ToLowerInvariant();
            string? savedBranch = null;
            if (settings.PushTargetBranches?.TryGetValue(key, out var saved) ?? false)
                savedBranch = saved;

            var upstream = await _gitService.GetUpstreamAsync(ctx.WorkingDirectory) ?? "";
            var slash = upstream.IndexOf('/');
            ctx.DefaultPushBranch = slash < 0 ? "main" : upstream[(slash + 1)..];

            var targetName = savedBranch ?? ctx.DefaultPushBranch;
            ctx.SelectedPushBranch = ctx.Branches.FirstOrDefault(b => b.Name == targetName)
                                     ?? ctx.Branches.FirstOrDefault(b => b.Name == ctx.DefaultPushBranch);

            if (ReferenceEquals(ctx, _active))
                ApplyBranchComboForActive();
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("CommitWindow", "LoadBranches failed: " + ex.Message);
            if (ReferenceEquals(ctx, _active))
                PushBranchPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The selection handler is detached while the combo is refilled, so restoring the saved branch
    /// does not write it back to settings again.
    /// </summary>
    private void ApplyBranchComboForActive()
    {
        PushBranchComboBox.SelectionChanged -= PushBranchComboBox_SelectionChanged;
        PushBranchComboBox.ItemsSource = _active.Branches;
        if (_active.SelectedPushBranch != null)
            PushBranchComboBox.SelectedItem = _active.SelectedPushBranch;
        else
            PushBranchComboBox.SelectedItem = null;
        // The branch picker is shown only when there is more than one branch to choose from.
        PushBranchPanel.Visibility = _active.Branches.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        PushBranchComboBox.SelectionChanged += PushBranchComboBox_SelectionChanged;

        if (PushBranchComboBox.SelectedItem is GitBranch sel && sel.Name != _active.DefaultPushBranch)
        {
            BranchWarningText.Text = "Pushing to a different branch — make sure this is intentional";
            BranchWarningText.Visibility = Visibility.Visible;
        }
        else
        {
            BranchWarningText.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Stores the user's branch choice on the context and persists it per lowercased repo path; a
    /// failed save is only logged. A branch other than the default shows a warning.
    /// </summary>
    private void PushBranchComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PushBranchComboBox.SelectedItem is not GitBranch selected) return;
        _active.SelectedPushBranch = selected;

        try
        {
            var settings = _settingsService.Load();
            settings.PushTargetBranches ??= new Dictionary<string, string>();
            settings.PushTargetBranches[_active.WorkingDirectory.ToLowerInvariant()] = selected.Name;
            _settingsService.Save(settings);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("CommitWindow", "SaveBranchSelection failed: " + ex.Message);
        }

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

    /// <summary>
    /// Reads the combo's current selection, which ApplyBranchComboForActive keeps in line with the
    /// active repo, and names the branch only when it differs from the default.
    /// </summary>
    private Task<(bool ok, string? err)> PushWithSelectedBranchAsync()
    {
        if (PushBranchComboBox?.SelectedItem is GitBranch selected && selected.Name != _active.DefaultPushBranch)
            return _gitService.PushAsync(_active.WorkingDirectory, selected.Name);
        return _gitService.PushAsync(_active.WorkingDirectory);
    }

    /// <summary>
    /// Typing a message clears the Step 2 hint that blocked moving on with an empty message.
    /// </summary>
    private void CommitMessageBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_active.CurrentStep == 2 && !string.IsNullOrWhiteSpace(CommitMessageBox.Text))
            Step2BlockedHint.Visibility = Visibility.Collapsed;
        UpdateStepIndicator();
    }

    /// <summary>
    /// The wizard's single forward button: Step 1 needs at least one staged file, Step 2 a
    /// non-blank message, Step 3 commits (or just moves on if already committed), and Step 4 pushes
    /// through PushOnly_Click.
    /// </summary>
    private async void PrimaryAction_Click(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;
        if (_isCommitting || _isAllInOneRunning) return;

        switch (_active.CurrentStep)
        {
            case 1:
                if (!_active.Files.Any(f => f.IsStaged))
                {
                    Step1BlockedHint.Visibility = Visibility.Visible;
                    return;
                }
                Step1BlockedHint.Visibility = Visibility.Collapsed;
                GoToStep(2);
                break;

            case 2:
                if (string.IsNullOrWhiteSpace(CommitMessageBox.Text))
                {
                    Step2BlockedHint.Visibility = Visibility.Visible;
                    return;
                }
                Step2BlockedHint.Visibility = Visibility.Collapsed;
                GoToStep(3);
                break;

            case 3:
                if (_active.CommitSucceeded)
                    GoToStep(4);
                else
                    await DoCommitAsync(push: false);
                break;

            case 4:
                // PushOnly_Click is async void, so this returns as soon as the push starts; its
                // own finally handles flags and closing.
                PushOnly_Click(sender, e);
                break;
        }
    }

    /// <summary>
    /// Steps back one step unless on Step 1 or after a commit, since the committed state cannot be
    /// edited.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_active.CurrentStep <= 1 || _active.CommitSucceeded) return;
        GoToStep(_active.CurrentStep - 1);
    }
}
