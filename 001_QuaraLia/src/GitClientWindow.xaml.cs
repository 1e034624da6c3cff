/*
 * Drives a WPF window that browses the git repository of a registered project and acts on it.
 * Picking a project runs RefreshRepoStateAsync, which shows either an init panel or the repo
 * panel, loads branches, upstream and sync status, and then loads commits for the selected branch.
 * Each selection then narrows the next view: a branch loads its commits, a commit loads its
 * metadata and changed files, and a file loads its diff. All loads share one
 * CancellationTokenSource per refresh, and per-stage generation counters let only the newest
 * request write to the UI. Archive, revert, switch-branch and init actions call GitService and,
 * after a success or a handled failure, rerun the full refresh.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia;

/// <summary>
/// Git client window.
/// Shows repository state: branches, commits, files, diffs, archive download.
/// </summary>
public partial class GitClientWindow : Window
{
   private readonly GitService _gitService;
   private readonly ProjectRegistryService _projectRegistry;
   /// <summary>
   /// Set while ProjectComboBox is filled in code, so that OnProjectSelectionChanged does not start
   /// a second refresh on top of the one OnLoaded runs itself.
   /// </summary>
   private bool _isLoadingProjects;
   /// <summary>
   /// Set while RefreshRepoStateAsync fills BranchListView, so that OnBranchSelectionChanged does
   /// not load commits that the refresh is about to load itself.
   /// </summary>
   private bool _isLoadingBranches;
   /// <summary>
   /// Replaced on every refresh. The branch, commit and file handlers capture the current instance,
   /// so the next refresh cancels their pending UI writes. It stays null until the first refresh,
   /// and the handlers return early in that case.
   /// </summary>
   private CancellationTokenSource? _refreshCts;

   // Selection state for download archive
   private string? _currentWorkingDir;
   private string? _selectedBranch;
   private string? _selectedCommitHash;

   // Cached HEAD hash for the active branch, used to decide if Revert button applies
   private string? _headCommitHash;

   // Generation counters for async tails — ensure out-of-order completions don't write stale data
   private int _commitLoadGeneration;
   /// <summary>
   /// Each counter is incremented before its await and compared afterwards. A result is applied
   /// only if no newer request of the same kind started in the meantime.
   /// </summary>
   private int _detailLoadGeneration;
   private int _diffLoadGeneration;

   /// <summary>
   /// The services are injected, not created here. Loaded starts the first refresh because the
   /// Owner's DataContext is read in OnLoaded.
   /// </summary>
   public GitClientWindow(GitService gitService, ProjectRegistryService projectRegistry)
   {
      _gitService = gitService;
      _projectRegistry = projectRegistry;
      InitializeComponent();
      Loaded += OnLoaded;
      // On close, any refresh still in flight is cancelled, so its post-await checks stop it from
      // writing to the closed window.
      Closing += (_, _) =>
      {
         _refreshCts?.Cancel();
         _refreshCts?.Dispose();
      };
   }

   /// <summary>
   /// Fills the project picker in the order the user last opened the projects. It preselects the
   /// Owner's active tab directory if that directory is in the list, then refreshes once for that
   /// selection.
   /// </summary>
   private async void OnLoaded(object sender, RoutedEventArgs e)
   {
      // Populate ProjectComboBox MRU-sorted (validated: drop paths that no longer exist)
      var projects = _projectRegistry.Projects
          .Where(p => Directory.Exists(p.Path))
          .OrderByDescending(p => p.LastOpened)
          .ToList();
      // The guard covers both the ItemsSource assignment and the preselection below, since either
      // can raise SelectionChanged.
      _isLoadingProjects = true;
      ProjectComboBox.ItemsSource = projects;

      // Pre-select based on owner's active tab
      string? currentDir = null;
      // Works only when the Owner's DataContext is a TabHostViewModel; otherwise currentDir stays
      // null and no project matches.
      if (Owner is System.Windows.FrameworkElement fe &&
          fe.DataContext is QuaraLia.ViewModels.TabHostViewModel tabHost)
      {
         currentDir = tabHost.ActiveTab?.WorkingDirectory;
      }

      // Paths are compared case-insensitively, so a tab directory that differs from the stored
      // path only in letter case still counts as a match.
      ProjectInfo? matchingProject = projects.FirstOrDefault(p =>
          string.Equals(p.Path, currentDir, StringComparison.OrdinalIgnoreCase));
      if (matchingProject != null)
      {
         ProjectComboBox.SelectedItem = matchingProject;
      }
      else if (projects.Count > 0)
      {
         // Fall back to MRU top project when no match
         ProjectComboBox.SelectedIndex = 0;
      }
      // The guard is cleared before the await, so later user picks go through
      // OnProjectSelectionChanged as usual.
      _isLoadingProjects = false;

      // Trigger auto-refresh for the initial selection
      if (ProjectComboBox.SelectedItem is ProjectInfo initialSelected)
      {
         await RefreshRepoStateAsync(initialSelected.Path);
      }
   }

   private async void OnProjectSelectionChanged(object sender, SelectionChangedEventArgs e)
   {
      // Ignores the SelectionChanged events that OnLoaded raises; OnLoaded refreshes for its own
      // selection.
      if (_isLoadingProjects) return;
      if (ProjectComboBox.SelectedItem is not ProjectInfo selected) return;

      await RefreshRepoStateAsync(selected.Path);
   }

   /// <summary>
   /// Common refresh logic for repo state. Cancels any existing in-flight operations.
   /// </summary>
   private async Task RefreshRepoStateAsync(string path)
   {
      if (!IsLoaded) return;  // Window closed while checkout was running

      // Cancel any existing in-flight operations (e.g., branch-triggered commit loads)
      _refreshCts?.Cancel();
      _refreshCts?.Dispose();
      // The new source is stored before any await, so an older refresh that resumes later sees its
      // own token cancelled and returns.
      var cts = new CancellationTokenSource();
      _refreshCts = cts;
      _currentWorkingDir = path;

      try
      {
         // The token is not passed to GitService. Cancellation is only noticed by checking
         // IsCancellationRequested after each await, so a superseded call still runs to completion
         // and its result is simply dropped.
         var isRepo = await _gitService.IsGitRepositoryAsync(path);
         if (!IsLoaded || cts.IsCancellationRequested) return;
         if (isRepo)
         {
            InitPanel.Visibility = Visibility.Collapsed;
            RepoPanel.Visibility = Visibility.Visible;

            var branchesTask = _gitService.GetBranchesAsync(path);
            var upstreamTask = _gitService.GetUpstreamAsync(path);
            // Branch list and upstream do not depend on each other, so both calls run together.
            // Reading Result afterwards does not block, because both tasks have already completed.
            await Task.WhenAll(branchesTask, upstreamTask);
            if (!IsLoaded || cts.IsCancellationRequested) return;

            var branches = branchesTask.Result;
            var upstream = upstreamTask.Result;

            // If no branch is flagged as current, the header shows "unknown" and the first branch
            // in the list is selected instead.
            var currentBranch = branches.FirstOrDefault(b => b.IsCurrent);
            CurrentBranchText.Text = currentBranch?.Name ?? "unknown";
            UpstreamText.Text = upstream ?? "No upstream configured";

            // The flag must surround both ItemsSource and the selection. Otherwise
            // OnBranchSelectionChanged would start a second commit load alongside the one below.
            _isLoadingBranches = true;
            BranchListView.ItemsSource = branches;
            if (currentBranch != null)
            {
               BranchListView.SelectedItem = currentBranch;
            }
            else if (branches.Count > 0)
            {
               BranchListView.SelectedIndex = 0;
            }
            _isLoadingBranches = false;

            // Hide Switch button when current branch is selected (no-op switch)
            SwitchBranchButton.Visibility = BranchListView.SelectedItem is GitBranch selected_branch
               && !selected_branch.IsCurrent ? Visibility.Visible : Visibility.Collapsed;

            // Details and diff from the previous repository or branch are cleared before the new
            // commits arrive, so no stale commit stays visible.
            ClearCommitDetails();
            ClearDiff();

            // Load commits for the default-selected branch
            if (BranchListView.SelectedItem is GitBranch defaultBranch)
            {
               // Commits are loaded before sync status, so the lists fill first and the slower
               // ahead/behind count fills last.
               await LoadCommitsForBranchAsync(defaultBranch.FullRefName, cts);
            }

            await UpdateSyncStatusAsync(path, cts);
         }
         else
         {
            // A folder that is not a repository shows only the init panel, and every repo-specific
            // label and list is blanked.
            InitPanel.Visibility = Visibility.Visible;
            RepoPanel.Visibility = Visibility.Collapsed;
            CurrentBranchText.Text = "";
            UpstreamText.Text = "";
            SyncStatusText.Text = "";
            BranchListView.ItemsSource = null;
            ClearCommitList();
            ClearCommitDetails();
            ClearDiff();
         }
      }
      catch (OperationCanceledException)
      {
         // User switched before this completed — not an error
      }
      catch (Exception ex)
      {
         // A failure from a superseded refresh is ignored. Only the current refresh hides both
         // panels and reports the error.
         if (!IsLoaded || cts.IsCancellationRequested) return;
         InitPanel.Visibility = Visibility.Collapsed;
         RepoPanel.Visibility = Visibility.Collapsed;
         MessageBox.Show(this,
             $"Error reading repository state: {ex.Message}",
             "Error",
             MessageBoxButton.OK,
             MessageBoxImage.Warning);
      }
   }

   /// <summary>
   /// Builds the ahead/behind label from the incoming-commit count and from the number of unpushed
   /// commits returned, with 200 passed to the service as the limit.
   /// </summary>
   private async Task UpdateSyncStatusAsync(string workingDir, CancellationTokenSource cts)
   {
      try
      {
         // Fetch these in parallel — they're independent.
         var behindTask = _gitService.GetIncomingCommitsCountAsync(workingDir);
         var unpushedTask = _gitService.GetUnpushedCommitsAsync(workingDir, 200);
         await Task.WhenAll(behindTask, unpushedTask);
         if (!IsLoaded || cts.IsCancellationRequested) return;

         var behind = behindTask.Result;
         var unpushedCount = unpushedTask.Result.Count;

         // When both counts are zero the label turns green; any other case uses the accent colour.
         if (unpushedCount == 0 && behind == 0)
         {
            SyncStatusText.Text = "Up to date";
            SyncStatusText.Foreground = (Brush)FindResource("SuccessBrush");
            return;
         }

         // For example, 3 unpushed and 0 incoming gives "3 commits ahead — you can push from the
         // Commit window", while 2 ahead and 1 behind gives "2 commits ahead, 1 commit behind"
         // with no hint.
         var parts = new List<string>();
         if (unpushedCount > 0) parts.Add($"{unpushedCount} commit{(unpushedCount == 1 ? "" : "s")} ahead");
         if (behind > 0) parts.Add($"{behind} commit{(behind == 1 ? "" : "s")} behind");

         var suffix = unpushedCount > 0 && behind == 0
            ? " — you can push from the Commit window"
            : behind > 0 && unpushedCount == 0
               ? " — you can pull from the Commit window"
               : "";

         SyncStatusText.Text = string.Join(", ", parts) + suffix;
         SyncStatusText.Foreground = (Brush)FindResource("AccentBrush");
      }
      catch
      {
         // Network/auth errors, missing upstream refs, etc. — fail silently rather than blocking the picker
         if (!IsLoaded || cts.IsCancellationRequested) return;
         // A failed count only blanks the label, so the rest of the refreshed view still stays
         // usable.
         SyncStatusText.Text = "";
      }
   }

   private async void OnBranchSelectionChanged(object sender, SelectionChangedEventArgs e)
   {
      // Selections made in code during a refresh are skipped here, because the refresh loads the
      // commits itself.
      if (_isLoadingBranches) return;
      if (!IsLoaded) return;

      if (BranchListView.SelectedItem is not GitBranch selectedBranch)
      {
         SwitchBranchButton.Visibility = Visibility.Collapsed;
         return;
      }

      // _refreshCts may be null if no project is selected; bail safely
      if (_refreshCts == null) return;

      // Hide Switch button when current branch is selected (no-op switch)
      SwitchBranchButton.Visibility = selectedBranch.IsCurrent ? Visibility.Collapsed : Visibility.Visible;

      // The old commit's details and diff are cleared first, so they do not appear to belong to
      // the newly chosen branch.
      ClearCommitDetails();
      ClearDiff();
      // Reuses the current refresh's token source, so picking another project cancels this load as
      // well.
      await LoadCommitsForBranchAsync(selectedBranch.FullRefName, _refreshCts);
   }

   /// <summary>
   /// Loads commits for a given branch and populates the Commit ListView.
   /// </summary>
   private async Task LoadCommitsForBranchAsync(string branchName, CancellationTokenSource cts)
   {
      // Called only after a refresh has set the working directory; with no directory there is
      // nothing to query.
      if (string.IsNullOrEmpty(_currentWorkingDir)) return;
      // Example: branch A starts generation 5, then branch B starts 6. When A's result arrives, 5
      // no longer equals 6, so A's commits are dropped.
      var generation = ++_commitLoadGeneration;
      _selectedBranch = branchName;
      _selectedCommitHash = null;
      _headCommitHash = null;  // Cleared until we load commits for the active branch

      try
      {
         var commits = await _gitService.GetCommitsAsync(_currentWorkingDir, branchName, 200);
         // Both the refresh token and the generation must still match before the list and the HEAD
         // hash are overwritten.
         if (!IsLoaded || cts.IsCancellationRequested || generation != _commitLoadGeneration) return;

         // Cache HEAD hash so OnCommitSelectionChanged can decide if Revert applies
         _headCommitHash = commits.Count > 0 ? commits[0].Hash : null;

         // The first commit in the returned list is cached as the branch head. The commit handler
         // uses it to hide Revert on that commit.
         CommitListView.ItemsSource = commits;

         // 200 matches the limit requested from the service. A full page therefore may be
         // truncated and is labelled "200+".
         if (commits.Count >= 200)
         {
            CommitListHeader.Text = $"Commits (showing 200 of 200+)";
         }
         else
         {
            CommitListHeader.Text = $"Commits ({commits.Count})";
         }
      }
      catch (OperationCanceledException) { /* user switched — silent */ }
      catch
      {
         if (!IsLoaded || cts.IsCancellationRequested) return;
         ClearCommitList();
      }
   }

   /// <summary>
   /// Fills the metadata panel straight from the selected commit, then loads its changed files
   /// asynchronously. It also decides whether Revert applies.
   /// </summary>
   private async void OnCommitSelectionChanged(object sender, SelectionChangedEventArgs e)
   {
      if (!IsLoaded) return;
      if (CommitListView.SelectedItem is not GitCommit selectedCommit) return;
      if (string.IsNullOrEmpty(_currentWorkingDir)) return;
      if (_refreshCts == null) return;

      // The token source is snapshotted here, so a refresh that replaces _refreshCts during the
      // await still cancels this load.
      var cts = _refreshCts;
      var generation = ++_detailLoadGeneration;
      _selectedCommitHash = selectedCommit.Hash;

      // Clear diff when selecting a new commit
      ClearDiff();

      // Populate metadata panel
      CommitSubjectText.Text = selectedCommit.Subject;
      // A blank or whitespace-only body is collapsed, so no empty gap appears under the subject.
      CommitBodyText.Text = string.IsNullOrWhiteSpace(selectedCommit.Body) ? "" : selectedCommit.Body;
      CommitBodyText.Visibility = string.IsNullOrWhiteSpace(selectedCommit.Body) ? Visibility.Collapsed : Visibility.Visible;
      CommitAuthorDateText.Text = $"{selectedCommit.Author} · {selectedCommit.Date:yyyy-MM-dd HH:mm}";
      CommitMetadataPanel.Visibility = Visibility.Visible;
      ArchiveButton.Visibility = Visibility.Visible;

      // Revert is only allowed on the active branch — other branches don't bear
      // a relationship to the working tree we'd be reverting
      var currentBranch = BranchListView.SelectedItem as GitBranch;
      bool isOnActiveBranch = currentBranch != null && currentBranch.IsCurrent;
      // Example: on the current branch, picking the newest commit hides Revert because it is the
      // cached head. Picking an older commit shows it. On any other branch, Revert is always
      // hidden.
      bool isHead = _headCommitHash != null &&
                    selectedCommit.Hash.Equals(_headCommitHash, StringComparison.OrdinalIgnoreCase);
      RevertButton.Visibility = (isOnActiveBranch && !isHead) ? Visibility.Visible : Visibility.Collapsed;
      CommitActionButtons.Visibility = Visibility.Visible;

      try
      {
         var files = await _gitService.GetCommitFilesAsync(_currentWorkingDir, selectedCommit.Hash);
         // Guarded by _detailLoadGeneration, so a fast click through several commits shows only
         // the last commit's files.
         if (!IsLoaded || cts.IsCancellationRequested || generation != _detailLoadGeneration) return;
         FileListView.ItemsSource = files;
         FileListHeader.Text = $"Changed files ({files.Count})";
      }
      catch (OperationCanceledException) { /* silent */ }
      catch
      {
         // On a failure, the file list and its count are reset rather than leaving the previous
         // commit's files in place.
         if (!IsLoaded || cts.IsCancellationRequested) return;
         FileListView.ItemsSource = null;
         FileListHeader.Text = "Changed files";
      }
   }

   /// <summary>
   /// Loads one file's diff for the commit stored in _selectedCommitHash. Clearing the commit
   /// details nulls that hash, which stops this handler.
   /// </summary>
   private async void OnFileSelectionChanged(object sender, SelectionChangedEventArgs e)
   {
      if (!IsLoaded) return;
      var selectedItem = FileListView.SelectedItem;
      if (selectedItem is not GitCommitFile file) return;
      if (string.IsNullOrEmpty(_currentWorkingDir) || string.IsNullOrEmpty(_selectedCommitHash)) return;
      if (_refreshCts == null) return;

      var cts = _refreshCts;
      // This counter is separate from the commit one, so picking a file does not invalidate a
      // commit load, and the reverse also holds.
      var generation = ++_diffLoadGeneration;

      try
      {
         var diffText = await _gitService.GetCommitFileDiffAsync(
             _currentWorkingDir, _selectedCommitHash, file.FilePath);
         if (!IsLoaded || cts.IsCancellationRequested || generation != _diffLoadGeneration) return;

         // Handle binary files and deleted files
         if (string.IsNullOrEmpty(diffText))
         {
            // An empty diff with a status starting with "D" is shown as a deleted file. Any other
            // empty diff is treated as binary.
            if (file.Status.StartsWith("D"))
            {
               RenderPlaceholder("File deleted");
            }
            else
            {
               RenderPlaceholder("Binary file — diff not available");
            }
            return;
         }

         // A non-empty diff that contains the "Binary files" text is also shown as a placeholder
         // rather than rendered line by line.
         if (diffText.Contains("Binary files"))
         {
            RenderPlaceholder("Binary file — diff not available");
            return;
         }

         RenderDiff(diffText);
      }
      catch (OperationCanceledException) { /* silent */ }
      catch (Exception ex)
      {
         if (!IsLoaded || cts.IsCancellationRequested) return;
         DiffTextBlock.Inlines.Clear();
         DiffTextBlock.Text = $"Error loading diff: {ex.Message}";
      }
   }

   /// <summary>
   /// Colours a unified diff line by line: "+" lines green, "-" lines red, "@@" hunk headers in the
   /// accent colour, everything else plain. "+++" and "---" file headers fall into the first two
   /// cases.
   /// </summary>
   private void RenderDiff(string diffText)
   {
      // Text is nulled before Inlines are cleared, so a message set earlier through Text (the
      // error path) does not remain next to the new runs.
      DiffTextBlock.Text = null;
      DiffTextBlock.Inlines.Clear();

      var accentBrush = (Brush)FindResource("AccentBrush");
      var successBrush = (Brush)FindResource("SuccessBrush");
      var errorBrush = (Brush)FindResource("ErrorBrush");
      var textBrush = (Brush)FindResource("TextBrush");

      // The split uses '\n' only. A diff ending in a newline yields a final empty element, which
      // becomes one more blank run.
      var lines = diffText.Split('\n');
      // Cap at 2000 lines to prevent UI slowdown on large diffs
      var maxLines = Math.Min(lines.Length, 2000);

      for (int i = 0; i < maxLines; i++)
      {
         var line = lines[i];
         Brush foreground;

         if (line.StartsWith('+'))
            foreground = successBrush;
         else if (line.StartsWith('-'))
            foreground = errorBrush;
         else if (line.StartsWith("@@"))
            foreground = accentBrush;
         else
            foreground = textBrush;

         // Each line becomes its own Run carrying its own brush; the newline is added back because
         // the split removed it.
         DiffTextBlock.Inlines.Add(new Run(line + "\n") { Foreground = foreground });
      }

      // Example: a 2,500-element split renders 2,000 runs, then adds "... (500 more lines
      // truncated)" in the secondary colour.
      if (lines.Length > maxLines)
      {
         var remaining = lines.Length - maxLines;
         DiffTextBlock.Inlines.Add(new Run($"\n... ({remaining} more lines truncated)")
         {
            Foreground = (Brush)FindResource("TextSecondaryBrush")
         });
      }
   }

   /// <summary>
   /// Replaces the diff area with a single italic, dimmed message, using the same clearing order as
   /// RenderDiff.
   /// </summary>
   private void RenderPlaceholder(string message)
   {
      DiffTextBlock.Text = null;
      DiffTextBlock.Inlines.Clear();
      DiffTextBlock.Inlines.Add(new Run(message)
      {
         Foreground = (Brush)FindResource("TextSecondaryBrush"),
         FontStyle = FontStyles.Italic
      });
   }

   /// <summary>
   /// Resets the commit list header to its bare title and also clears everything below it, since
   /// details and diff depend on a commit from this list.
   /// </summary>
   private void ClearCommitList()
   {
      CommitListView.ItemsSource = null;
      CommitListHeader.Text = "Commits";
      ClearCommitDetails();
      ClearDiff();
   }

   /// <summary>
   /// Nulling _selectedCommitHash makes the file, archive and revert handlers return early until a
   /// new commit is selected.
   /// </summary>
   private void ClearCommitDetails()
   {
      _selectedCommitHash = null;
      CommitMetadataPanel.Visibility = Visibility.Collapsed;
      CommitSubjectText.Text = "";
      CommitBodyText.Text = "";
      CommitAuthorDateText.Text = "";
      ArchiveButton.Visibility = Visibility.Collapsed;
      RevertButton.Visibility = Visibility.Collapsed;
      CommitActionButtons.Visibility = Visibility.Collapsed;
      FileListView.ItemsSource = null;
      FileListHeader.Text = "";
   }

   /// <summary>
   /// Empties both the Text and the Inlines forms, since the diff area is written in either form.
   /// </summary>
   private void ClearDiff()
   {
      DiffTextBlock.Text = null;
      DiffTextBlock.Inlines.Clear();
   }

   /// <summary>
   /// Saves the selected commit as a ZIP through GitService, after the user picks the target path
   /// in a save dialog.
   /// </summary>
   private async void OnDownloadArchiveClick(object sender, RoutedEventArgs e)
   {
      // Fields are copied to locals first, because a refresh during the awaits below can change or
      // clear them.
      var workingDir = _currentWorkingDir;
      var commitHash = _selectedCommitHash;
      if (string.IsNullOrEmpty(workingDir) || string.IsNullOrEmpty(commitHash)) return;

      // Generate default filename
      var repoFolderName = Path.GetFileName(workingDir.TrimEnd(Path.DirectorySeparatorChar));
      // Example: folder "C:\src\app\" and hash "a1b2c3d4e5" give "app-a1b2c3d.zip". The trailing
      // separator is trimmed so GetFileName returns the folder name. A hash shorter than 7
      // characters is used as it is.
      var shortHash = commitHash.Length >= 7 ? commitHash.Substring(0, 7) : commitHash;
      var suggestedName = $"{repoFolderName}-{shortHash}.zip";

      var dialog = new SaveFileDialog
      {
         Filter = "ZIP Files (*.zip)|*.zip",
         FileName = suggestedName
      };

      // Cancelling the dialog ends the handler before the button is disabled, so no state changes.
      if (dialog.ShowDialog(this) != true) return;

      // The button stays disabled while the archive is written, so the same commit cannot be
      // archived twice at once. The finally block re-enables it only if the window is still open.
      ArchiveButton.IsEnabled = false;
      try
      {
         var (success, message) = await _gitService.CreateArchiveAsync(
             workingDir, commitHash, dialog.FileName);

         // No message box is shown if the window closed while the archive was being written.
         if (!IsLoaded) return;

         if (success)
         {
            MessageBox.Show(this,
                $"Archive saved to:\n{dialog.FileName}",
                "Success",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
         }
         else
         {
            MessageBox.Show(this,
                $"Failed to create archive:\n{message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
         }
      }
      catch (Exception ex)
      {
         if (!IsLoaded) return;
         MessageBox.Show(this,
             $"Error creating archive: {ex.Message}",
             "Error",
             MessageBoxButton.OK,
             MessageBoxImage.Warning);
      }
      finally
      {
         if (IsLoaded) ArchiveButton.IsEnabled = true;
      }
   }

   /// <summary>
   /// Reverts the branch back to the selected commit after a confirmation that states how many
   /// commits will be undone. It then reports one of four outcomes and refreshes in every outcome
   /// except an exception.
   /// </summary>
   private async void OnRevertToCommitClick(object sender, RoutedEventArgs e)
   {
      // The hash and directory are snapshotted so the confirmation and the revert act on the same
      // commit even if a refresh runs meanwhile.
      var workingDir = _currentWorkingDir;
      var commitHash = _selectedCommitHash;
      if (string.IsNullOrEmpty(workingDir) || string.IsNullOrEmpty(commitHash)) return;

      RevertButton.IsEnabled = false;
      try
      {
         var shortHash = commitHash.Length >= 7 ? commitHash.Substring(0, 7) : commitHash;
         // Counts the commits between the selected commit and HEAD, as computed by GitService, for
         // the confirmation text.
         var commitsAfter = await _gitService.GetCommitCountInRangeAsync(workingDir, commitHash, "HEAD");
         // Example: 3 gives "This will revert 3 commits after a1b2c3d."; a count of 0 falls back
         // to a generic sentence.
         var commitsAfterPhrase = commitsAfter > 0
             ? $"This will revert {commitsAfter} commit{(commitsAfter == 1 ? "" : "s")} after {shortHash}.\n"
             : $"This creates new commits that undo everything after {shortHash}.\n";

         var confirm = MessageBox.Show(this,
             $"{commitsAfterPhrase}Your current state is saved to a backup branch.\n" +
             "No work is lost. Continue?",
             "Revert to commit",
             MessageBoxButton.YesNo,
             MessageBoxImage.Warning);

         if (confirm != MessageBoxResult.Yes) return;

         // The service returns a success flag, the backup branch name (which may be null) and an
         // error string. The branches below depend on specific error string values.
         var (success, backupBranch, errorMessage) = await _gitService.RevertToCommitAsync(workingDir, commitHash);

         if (!IsLoaded) return;

         if (success)
         {
            MessageBox.Show(this,
                $"Reverted successfully.\nBackup branch: {backupBranch}",
                "Success",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // After a success, a full refresh reloads branches and commits so the new revert
            // commits appear.
            await RefreshRepoStateAsync(workingDir);
            return;
         }

         // "aborted" is reported as a conflict that left nothing changed, while "conflict" with a
         // backup branch means the revert stopped part-way and the user must continue or abort in
         // a terminal.
         if (errorMessage == "aborted")
         {
            MessageBox.Show(this,
                "This commit can't be reverted automatically because it conflicts with later changes.\n\n" +
                "Nothing was changed — your project is exactly as it was.\n\n" +
                "(Tip: revert the more recent commits first.)",
                "Revert — conflicts",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // Refresh anyway in case HEAD or files got touched during the abort
            await RefreshRepoStateAsync(workingDir);
         }
         else if (backupBranch != null && errorMessage == "conflict")
         {
            // This message only describes the terminal commands; nothing here runs them.
            MessageBox.Show(this,
                "Revert encountered a conflict at one or more files. You can:\n" +
                "• Resolve the conflicts and run 'git revert --continue' from the terminal\n" +
                "• Or run 'git revert --abort' to cancel and return to the state before the revert\n\n" +
                $"Your pre-revert state is saved on branch '{backupBranch}'.",
                "Revert — conflicts",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            await RefreshRepoStateAsync(workingDir);
         }
         else
         {
            // For any other failure, the service's message is shown, plus the backup branch name
            // if one was created.
            var info = backupBranch != null
               ? $"{errorMessage}\n\nA backup branch was created: {backupBranch}"
               : errorMessage;
            MessageBox.Show(this, info, "Revert failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            await RefreshRepoStateAsync(workingDir);
         }
      }
      catch (Exception ex)
      {
         if (!IsLoaded) return;
         MessageBox.Show(this,
             $"Error reverting: {ex.Message}",
             "Error",
             MessageBoxButton.OK,
             MessageBoxImage.Warning);
      }
      finally
      {
         if (IsLoaded) RevertButton.IsEnabled = true;
      }
   }

   /// <summary>
   /// Checks out the branch selected in the list after confirmation, then refreshes so the
   /// current-branch marker and commit list follow the checkout.
   /// </summary>
   private async void OnSwitchBranchClick(object sender, RoutedEventArgs e)
   {
      var workingDir = _currentWorkingDir;
      if (string.IsNullOrEmpty(workingDir)) return;
      if (BranchListView.SelectedItem is not GitBranch selectedBranch) return;
      // Also guarded here, because the button can be clicked before its visibility is updated.
      if (selectedBranch.IsCurrent) return;  // No-op: already on this branch

      // Disabled before the confirmation and re-enabled in finally, so a second click cannot start
      // a parallel checkout.
      SwitchBranchButton.IsEnabled = false;
      try
      {
         var displayName = selectedBranch.IsRemote ? $"{selectedBranch.Name} (from remote)" : selectedBranch.Name;
         var confirm = MessageBox.Show(this,
             $"Switch to branch '{displayName}'?",
             "Switch branch",
             MessageBoxButton.YesNo,
             MessageBoxImage.Question);
         if (confirm != MessageBoxResult.Yes) return;

         // For remote branches, checkout the remote ref;
         // for local branches, checkout by name.
         var refToCheckout = selectedBranch.IsRemote ? selectedBranch.FullRefName : selectedBranch.Name;
         // Remote branches are checked out by their full ref, with the flag and the short name
         // also passed on. Local branches are checked out by name alone.
         var (success, resultMessage) = await _gitService.CheckoutBranchAsync(workingDir, refToCheckout, selectedBranch.IsRemote, selectedBranch.Name);

         if (!IsLoaded) return;

         if (success)
         {
            // Re-fetch repo state to update UI (this will also reload commits)
            await RefreshRepoStateAsync(workingDir);
         }
         else
         {
            // On failure, the service's own message is shown as it is and the view is not
            // refreshed, since the checkout reported no change.
            MessageBox.Show(this,
                resultMessage,
                "Switch failed",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
         }
      }
      catch (Exception ex)
      {
         if (!IsLoaded) return;
         MessageBox.Show(this,
             $"Error switching branch: {ex.Message}",
             "Error",
             MessageBoxButton.OK,
             MessageBoxImage.Warning);
      }
      finally
      {
         if (IsLoaded) SwitchBranchButton.IsEnabled = true;
      }
   }

   /// <summary>
   /// Runs a git init in the selected project's folder from the init panel. On success it
   /// refreshes, which swaps the init panel for the repo panel.
   /// </summary>
   private async void OnInitializeClick(object sender, RoutedEventArgs e)
   {
      if (ProjectComboBox.SelectedItem is not ProjectInfo selected) return;

      // The button is taken from sender, so the handler does not depend on a named control; if
      // sender is not a Button, nothing is disabled.
      var button = sender as Button;
      if (button != null) button.IsEnabled = false;

      try
      {
         var (success, error) = await _gitService.InitRepositoryAsync(selected.Path);

         if (!IsLoaded) return;

         if (success)
         {
            await RefreshRepoStateAsync(selected.Path);
         }
         else
         {
            MessageBox.Show(this,
                $"Failed to initialize repository:\n{error}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
         }
      }
      catch (Exception ex)
      {
         if (!IsLoaded) return;
         MessageBox.Show(this,
             $"Error initializing repository: {ex.Message}",
             "Error",
             MessageBoxButton.OK,
             MessageBoxImage.Warning);
      }
      finally
      {
         // Re-enables the same button only while the window is open; after a successful init the
         // button sits in the now-hidden init panel.
         if (sender as Button is Button b && IsLoaded) b.IsEnabled = true;
      }
   }
}
