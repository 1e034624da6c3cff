/*
 * Scans the registered projects for pending git work on a thread-pool task and shows one row per
 * project that has some, marking the row whose normalized root matches the active project. Scans
 * never overlap: the _scanInFlight flag turns a forced request that arrives mid-scan into a single
 * follow-up forced scan, and drops a non-forced one. The Commit button either brings an existing
 * CommitWindow forward or opens a new one, and closing that window starts a silent rescan. Closing
 * this window cancels the shared token source, and every continuation checks it before touching
 * controls.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Linq;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia
{
    /// <summary>
    /// Lists the registered projects that have pending work: uncommitted changes or unpushed
    /// commits. Three panels swap in place: busy, empty or results, and the Refresh button
    /// re-runs the scan. Commit opens a CommitWindow for the chosen project.
    /// </summary>
    public partial class ProjectChangesWindow : Window
    {
        private readonly WorkspaceGitScanService _scan;
        private readonly GitService _git;
        private readonly string? _claudeExePath;
        private readonly SettingsService _settings;
        private readonly CommitMessageActivityTracker? _commitMsgTracker;
        /// <summary>
        /// Lives as long as the window and is cancelled then disposed in OnClosed; both the scan
        /// task and the CommitWindow Closed handler check it.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        private readonly string? _activeProjectPathRaw;
        private readonly Func<string, Task> _forceFetchAsync;
        /// <summary>
        /// Passed unchanged to every CommitWindow opened from here; the constructor rejects null.
        /// </summary>
        private readonly Func<(bool HasChanges, int Insertions, int Deletions)> _reviewStatusProbe;
        private bool _scanInFlight;
        // A Refresh request that lands while a scan is already running is remembered
        // here and re-run once the current scan finishes.
        private bool _rescanPending;
        /// <summary>
        /// Set only when a queued request was both forced and wanted the busy panel, so any busy
        /// request wins over silent ones that were queued with it.
        /// </summary>
        private bool _rescanPendingShowBusy;

        public ProjectChangesWindow(WorkspaceGitScanService scan, GitService git, string? claudeExePath,
                                     SettingsService settings, string? activeProjectPath,
                                     Func<string, Task> forceFetchAsync,
                                     Func<(bool HasChanges, int Insertions, int Deletions)> reviewStatusProbe,
                                     CommitMessageActivityTracker? commitMsgTracker = null)
        {
            _scan = scan;
            _git = git;
            _claudeExePath = claudeExePath;
            _settings = settings;
            _commitMsgTracker = commitMsgTracker;
            _reviewStatusProbe = reviewStatusProbe ?? throw new ArgumentNullException(nameof(reviewStatusProbe));
            // Held raw, not normalized: resolved later, on the scan task.
            _activeProjectPathRaw = activeProjectPath;
            _forceFetchAsync = forceFetchAsync ?? throw new ArgumentNullException(nameof(forceFetchAsync));
            InitializeComponent();
            // The first scan is not forced; Refresh clicks and post-commit rescans always pass
            // forceRefresh true.
            Loaded += async (_, _) => await RunScanAsync(forceRefresh: false);
        }

        /// <summary>Looks up an already open CommitWindow for a normalized project root.</summary>
        public Func<string, Window?>? ExternalCommitWindowLookup { get; set; }

        /// <summary>Reports a CommitWindow opened from here, keyed by its normalized project root.</summary>
        public Action<string, CommitWindow>? CommitWindowOpened { get; set; }

        private async void OnRefreshClick(object sender, RoutedEventArgs e) =>
            await RunScanAsync(forceRefresh: true);

        private async Task RunScanAsync(bool forceRefresh, bool showBusy = true)
        {
            // Example: a Refresh click during the initial load sets both pending flags, so a busy
            // forced scan runs once the load ends. A CommitWindow closing mid-scan sets only
            // _rescanPending, which queues a silent rescan.
            if (_scanInFlight)
            {
                _rescanPending |= forceRefresh;
                _rescanPendingShowBusy |= forceRefresh && showBusy;
                return;
            }
            _scanInFlight = true;
            if (showBusy)
                ShowBusy();
            else
                ShowRefreshingInPlace();
            // Captured before Task.Run so a cancel from OnClosed reaches ScanAsync on the worker
            // thread.
            var token = _cts.Token;
            try
            {
                // The whole enumeration is blocking filesystem/git I/O, so it runs off the UI
                // thread - the window stays responsive and cancelable while it loads.
                var results = await Task.Run(async () =>
                {
                    // Runs on the worker so that path resolution stays off the UI thread; it does
                    // real work only on its first call.
                    ResolveActiveProjectRoot();
                    return await _scan.ScanAsync(token, forceRefresh);
                });
                // The window may have closed during the await; results are then discarded without
                // touching controls.
                if (_cts.IsCancellationRequested) return;
                // Each row is flagged by comparing its normalized path with the cached active
                // root.
                var dataRows = results.Select(r => new ProjectChangeRow(r, IsActiveProjectRoot(r.Path))).ToList();
                ProjectsList.ItemsSource = dataRows;
                ShowResults(dataRows.Count, results.SkippedCount);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // A busy scan that fails has nothing usable, so it shows the empty state.
                // A silent scan keeps whatever list it already had.
                QuaraLia.Services.DiagnosticLogger.Log("GIT_SCAN",
                    "Catalog scan failed: " + ex.GetType().Name + ": " + ex.Message);
                if (_cts.IsCancellationRequested) return;
                if (showBusy)
                {
                    ProjectsList.ItemsSource = null;
                    ShowEmpty("Scan failed", "Could not scan the project registry — see the diagnostic log.");
                }
                else
                    ShowResultsRestored();
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so the button that ShowBusy or
                // ShowRefreshingInPlace disabled is always enabled again.
                _scanInFlight = false;
                RefreshButton.IsEnabled = true;
            }

            // The flag is cleared first, so the follow-up call is not itself queued; it is always
            // forced and repeats only if more requests arrive meanwhile.
            if (_rescanPending && !_cts.IsCancellationRequested)
            {
                _rescanPending = false;
                var queuedShowBusy = _rescanPendingShowBusy;
                _rescanPendingShowBusy = false;
                await RunScanAsync(forceRefresh: true, showBusy: queuedShowBusy);
            }
        }

        // Cached: resolved once per window, not once per catalog row.
        private string? _activeProjectRoot;
        private bool _activeRootResolved;

        private void ResolveActiveProjectRoot()
        {
            if (_activeRootResolved) return;
            // Marked resolved before the work, so a failure is not retried and _activeProjectRoot
            // stays null, which disables the highlight.
            _activeRootResolved = true;
            if (string.IsNullOrEmpty(_activeProjectPathRaw)) return;
            try
            {
                // Falls back to the raw path when FindGitRoot returns null.
                _activeProjectRoot = NormalizeRoot(
                    GitAggregate.FindGitRoot(_activeProjectPathRaw) ?? _activeProjectPathRaw);
            }
            catch (Exception ex)
            {
                QuaraLia.Services.DiagnosticLogger.Log("GIT_SCAN",
                    $"Could not resolve the active project root, highlight disabled: {ex.Message}");
            }
        }

        /// <summary>
        /// Full path without a trailing separator, so "C:\Repo\" and "C:\Repo" compare equal.
        /// </summary>
        private static string NormalizeRoot(string path) =>
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

        /// <summary>
        /// Builds the key for the CommitWindow lookup; if normalization throws, the input path
        /// itself is used as the key.
        /// </summary>
        private static string NormalizeRootSafe(string path)
        {
            try { return NormalizeRoot(path); }
            catch { return path; }
        }

        private bool IsActiveProjectRoot(string path)
        {
            if (_activeProjectRoot is null) return false;
            // Ordinal and case-insensitive; a row path that fails to normalize counts as not
            // active.
            try { return string.Equals(_activeProjectRoot, NormalizeRoot(path), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        private void ShowBusy()
        {
            BusyPanel.Visibility = Visibility.Visible;
            EmptyPanel.Visibility = Visibility.Collapsed;
            ResultsPanel.Visibility = Visibility.Collapsed;
            ResultsPanel.IsEnabled = false;
            RefreshButton.IsEnabled = false;
            StatusText.Text = "";
        }

        /// <summary>
        /// Leaves the panels and the current list in place; only the button and status line change.
        /// </summary>
        private void ShowRefreshingInPlace()
        {
            RefreshButton.IsEnabled = false;
            StatusText.Text = "Refreshing...";
        }

        private void ShowResultsRestored()
        {
            BusyPanel.Visibility = Visibility.Collapsed;
            // ItemsSource is a List after a successful scan and null after a failed busy scan.
            // With no rows, EmptyPanel and ResultsPanel keep their current visibility.
            var hasRows = ProjectsList.ItemsSource is System.Collections.ICollection c && c.Count > 0;
            if (hasRows)
            {
                EmptyPanel.Visibility = Visibility.Collapsed;
                ResultsPanel.Visibility = Visibility.Visible;
                ResultsPanel.IsEnabled = true;
            }
            StatusText.Text = hasRows
                ? "Refresh failed — the list below may be out of date."
                : "Refresh failed — nothing new could be read.";
        }

        private void ShowEmpty(string headline, string status)
        {
            EmptyPanel.Text = headline;
            BusyPanel.Visibility = Visibility.Collapsed;
            EmptyPanel.Visibility = Visibility.Visible;
            ResultsPanel.Visibility = Visibility.Collapsed;
            ResultsPanel.IsEnabled = false;
            StatusText.Text = status;
        }

        /// <summary>
        /// Example: count 0 with 2 skipped shows the headline "No uncommitted changes in the
        /// projects that could be read" and ends the status with " (2 project(s) could not be
        /// read)". Count 3 with none skipped shows "3 project(s) with pending work."
        /// </summary>
        private void ShowResults(int count, int skippedCount)
        {
            var notes = skippedCount > 0
                ? $" ({skippedCount} project(s) could not be read)"
                : "";
            if (count == 0)
            {
                var headline = skippedCount > 0
                    ? "No uncommitted changes in the projects that could be read"
                    : "No uncommitted changes";
                ShowEmpty(headline, $"Scanned the project registry.{notes}");
                return;
            }

            BusyPanel.Visibility = Visibility.Collapsed;
            EmptyPanel.Visibility = Visibility.Collapsed;
            ResultsPanel.Visibility = Visibility.Visible;
            ResultsPanel.IsEnabled = true;
            StatusText.Text = $"{count} project(s) with pending work.{notes}";
        }

        private void OnCommitClick(object sender, RoutedEventArgs e)
        {
            // Only a Button whose Tag holds a ProjectChangeRow is handled; anything else is
            // ignored.
            if (sender is not Button { Tag: ProjectChangeRow row }) return;
            var normalized = NormalizeRootSafe(row.Path);
            // An already open CommitWindow for this project is brought forward instead of
            // opening a duplicate.
            var existing = ExternalCommitWindowLookup?.Invoke(normalized);
            if (existing is not null)
            {
                MainWindow.RestoreAndActivate(existing);
                return;
            }
            // The CommitWindow receives only this row's path, and its fetch callback forwards to
            // the delegate passed to this window.
            var commit = new CommitWindow(_git, new[] { row.Path }, _claudeExePath,
                repoPath => _forceFetchAsync(repoPath), _settings, _reviewStatusProbe, _commitMsgTracker)
            {
                // It shares this window's owner instead of being owned by this window.
                Owner = Owner,
            };
            commit.Closed += async (_, _) =>
            {
                // Once this window has closed, its controls and token source are no longer used.
                if (_cts.IsCancellationRequested) return;
                // The change lists just went stale; rescan without hiding the current list.
                await RunScanAsync(forceRefresh: true, showBusy: false);
            };
            // Reported before Show, under the same normalized key that ExternalCommitWindowLookup
            // is given.
            CommitWindowOpened?.Invoke(normalized, commit);
            commit.Show();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cancel comes before Dispose, so pending continuations see IsCancellationRequested as
            // true.
            _cts.Cancel();
            _cts.Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// Display row built once per scanned project; its text is fixed at construction.
        /// </summary>
        private sealed class ProjectChangeRow
        {
            public ProjectChangeRow(ProjectGitStatus status, bool isActiveProject)
            {
                Path = status.Path;
                Name = status.Name;
                BranchText = string.IsNullOrEmpty(status.Branch) ? "(unknown branch)" : status.Branch;
                IsActiveProject = isActiveProject;

                var counts = new List<string>();
                // Example: DirtyCount 5 marked approximate with UnpushedCount 0 gives "5+
                // changed". Both null gives "? changed, ? unpushed". Both zero gives "pending
                // work".
                if (status.DirtyCount is null) counts.Add("? changed");
                else if (status.DirtyCount > 0) counts.Add(
                    $"{status.DirtyCount}{(status.DirtyCountIsApproximate ? "+" : "")} changed");
                if (status.UnpushedCount is null) counts.Add("? unpushed");
                else if (status.UnpushedCount > 0) counts.Add($"{status.UnpushedCount} unpushed");
                CountsText = counts.Count > 0 ? string.Join(", ", counts) : "pending work";
            }

            public string Path { get; }
            public string Name { get; }
            public string BranchText { get; }
            public string CountsText { get; }
            public bool IsActiveProject { get; }
        }
    }
}
