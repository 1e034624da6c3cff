/*
 * Runs a WPF dialog that lists the files git reports as conflicted, lets the user settle each one,
 * and then continues or aborts the pending rebase, cherry-pick or merge. Selecting a file loads
 * its index stages 2 and 3 into a ConflictItem, which keeps the per-file state across selection
 * changes: cached sides, proposed text, staged snapshot and resolved flag. A selection can also
 * start one background merge proposal through an external CLI process. Accept writes the merge
 * pane to disk through a temp file and stages it; the Use buttons fill the pane from one side, or
 * for binary files check that side out or stage a deletion. After each await, the async handlers
 * re-check IsLoaded, the window token and the current item. The flags _isGenerating, _isFinishing
 * and _suppressProposedTextChanged guard against reentry and keep programmatic writes from
 * counting as user edits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaraLia.Core;
using QuaraLia.Core.Services;
using QuaraLia.Services;

namespace QuaraLia
{
    /// <summary>
    /// Resolves git merge, rebase and cherry-pick conflicts file by file.
    ///
    /// A separate Claude CLI session can propose a merge from the OURS/THEIRS stages; the user can
    /// also take either side or edit the merge pane by hand before accepting.
    /// </summary>
    public partial class ConflictResolutionWindow : Window
    {
        /// <summary>
        /// Per-file state bound to the file list. It raises change notifications for Proposed,
        /// Resolved and the derived glyph and brush, so the list rows follow the state without
        /// being rebuilt.
        /// </summary>
        public sealed class ConflictItem : INotifyPropertyChanged
        {
            private bool _resolved;

            /// <summary>
            /// Path relative to the working directory, as returned by GetConflictedFilesAsync. It
            /// is passed to every git call and combined with the working directory to build the
            /// on-disk path in Accept_Click.
            /// </summary>
            public string RelativePath { get; }
            /// <summary>
            /// Set by LoadFileVersionsAsync before any stage text is read. Once it is true, the
            /// merge pane stays read-only and only the Use buttons can resolve the file.
            /// </summary>
            public bool IsBinary { get; set; }

            /// <summary>True when the OURS (:2) stage does not exist — the file was deleted by HEAD (or by upstream during a rebase).</summary>
            public bool OursMissing { get; set; }
            /// <summary>True when the THEIRS (:3) stage does not exist — the file was deleted by the incoming side (or by the local commit during a rebase). See OursMissing.</summary>
            public bool TheirsMissing { get; set; }

            /// <summary>True once the stage-presence question has actually been answered by a successful GetConflictStagesPresentAsync.</summary>
            public bool StagesLoaded { get; set; }

            /// <summary>True when one side deleted the file — the only case where an empty Ours/Theirs can mean "this side has no version of the file" rather than "this file is empty".</summary>
            public bool IsModifyDelete => OursMissing || TheirsMissing;

            /// <summary>The proposed merged file content. Whenever the user fills in the merge pane by hand — even to delete everything — this is set to whatever is in the pane (including ""). It must persist, because selecting another file clears the pane.</summary>
            public string Proposed
            {
                get => _proposed;
                set
                {
                    // The equality guard avoids a redundant PropertyChanged when a loader writes
                    // back the same text it already holds.
                    if (_proposed == value) return;
                    _proposed = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Incremented only by user edits — never by loaders. Used to tell a deliberate manual edit apart from "nothing filled the box yet".</summary>
            public int UserEditSeq { get; private set; }
            /// <summary>
            /// Every user path (typing, Use Ours, Use Theirs) calls this before assigning Proposed.
            /// GenerateProposalAsync compares the count it saw at start with the current count and
            /// drops a proposal that arrives after an edit.
            /// </summary>
            public void MarkUserEdited() => UserEditSeq++;
            /// <summary>
            /// Ours and Theirs hold the raw stage text, or a placeholder note for binary files.
            /// When both are empty, GenerateProposalAsync reads that as "not loaded yet".
            /// </summary>
            public string Ours { get; set; } = "";
            public string Theirs { get; set; } = "";
            private string _proposed = "";
            public bool Resolved
            {
                get => _resolved;
                set
                {
                    if (_resolved == value) return;
                    _resolved = value;
                    OnPropertyChanged();
                    // StatusGlyph and StatusBrush are computed from Resolved, so both are notified
                    // as well; otherwise the row would keep showing the old glyph and colour.
                    OnPropertyChanged(nameof(StatusGlyph));
                    OnPropertyChanged(nameof(StatusBrush));
                }
            }

            /// <summary>Text snapshot of the merged content as last successfully staged. Lets the editors tell a stale "Resolved" flag apart from an edit the user made after staging — see ProposedBox_TextChanged.</summary>
            public string AcceptedContent { get; set; } = "";

            public string StatusGlyph => Resolved ? "✓" : "!";

            /// <summary>Theme-driven colour for the status glyph, resolved from the app's brush resources.</summary>
            public Brush StatusBrush
            {
                get
                {
                    // Looks the brush up by key on every read. It falls back to plain green or red
                    // when there is no Application.Current or when the resource is missing or not
                    // a Brush.
                    var key = Resolved ? "SuccessBrush" : "ErrorBrush";
                    var fallback = Resolved ? Brushes.Green : Brushes.Red;
                    return (Application.Current?.TryFindResource(key) as Brush) ?? fallback;
                }
            }

            public ConflictItem(string relativePath) { RelativePath = relativePath; }

            public event PropertyChangedEventHandler? PropertyChanged;
            /// <summary>
            /// CallerMemberName supplies the calling property's name, so the setters call this with
            /// no argument.
            /// </summary>
            private void OnPropertyChanged([CallerMemberName] string? name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private readonly GitService _gitService;
        private readonly string _workingDirectory;
        /// <summary>
        /// Backs FileListBox. ReloadConflictsAsync replaces its contents with new ConflictItem
        /// objects, which discards any per-file state of the previous list.
        /// </summary>
        private readonly ObservableCollection<ConflictItem> _items = new();
        /// <summary>
        /// Cancelled only in OnClosing. Every async path checks it, together with IsLoaded, after
        /// an await so that a closed window is not updated.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        private readonly string _claudeExePath;
        /// <summary>
        /// The item whose versions fill the three panes. Async loaders compare against it to detect
        /// that the user has moved to another file in the meantime.
        /// </summary>
        private ConflictItem? _current;
        /// <summary>
        /// These three fields describe the single proposal that may run at a time.
        /// CancelInFlightGenerationAsync uses them to cancel that proposal and wait for it.
        /// </summary>
        private bool _isGenerating;
        private CancellationTokenSource? _generationCts;
        private Task? _generationTask;

        /// <summary>Set to true when the user clicked Continue and the operation's conflicts are all resolved. Used by the caller to refresh state.</summary>
        public bool RebaseContinued { get; private set; }

        /// <summary>Set to true when the user clicked Abort and the operation was aborted. Used by the caller to refresh state.</summary>
        public bool RebaseAborted { get; private set; }

        /// <summary>True between the moment a Continue / Abort operation starts and the moment it returns. Used to warn before closing while the underlying git process is still running.</summary>
        private bool _isFinishing;
        /// <summary>True if a rebase was already in progress when the window opened. Set in OnLoaded; decides the side labels, the merge instructions and the autostash result.</summary>
        private bool _rebaseWasInProgressAtOpen;
        /// <summary>Set while ProposedBox.Text is rewritten programmatically so the change does not mark the file "user edited".</summary>
        private bool _suppressProposedTextChanged;

        /// <summary>
        /// Set when the user tried to close during a running operation and chose to wait; the window closes once that operation finishes.
        /// </summary>
        private bool _closeAfterCompletion;

        // Bounds the AI merge-proposal call: without it a hung `claude` process blocks the task forever.
        private const int MergeProposalTimeoutSeconds = 180;

        /// <summary>Cap on the chars of each of OURS/THEIRS sent to the merge helper. Larger files are not offered for an AI merge, because the proposal would lose the truncated end of the file.</summary>
        private const int MergePromptMaxCharsPerSide = 60_000;

        /// <summary>Attempts allowed for a transient failure of the merge-proposal call.</summary>
        private const int TransientAttempts = 3;
        /// <summary>Attempts allowed when the merge-proposal call timed out.</summary>
        private const int TimeoutAttempts = 2;

        /// <summary>Maximum proposal-generation attempts per file (initial call + retries, with backoff).</summary>
        private const int MaxGenerationAttempts = 3;

        public ConflictResolutionWindow(GitService gitService, string workingDirectory, string claudeExePath = "claude")
        {
            // The constructor only wires state and events; all git queries start in OnLoaded.
            InitializeComponent();
            _gitService = gitService;
            _workingDirectory = workingDirectory;
            _claudeExePath = claudeExePath;
            FileListBox.ItemsSource = _items;
            Loaded += OnLoaded;
            Closing += OnClosing;
        }

        /// <summary>
        /// Closing during Continue or Abort asks whether to wait. Yes cancels this close, then
        /// either closes again at once (if the operation finished while the box was open,
        /// _isFinishing is already false) or sets _closeAfterCompletion, which the finally blocks
        /// of Continue_Click and Abort_Click honour. Answering No, or closing with no operation
        /// running, lets the close go ahead and cancels _cts.
        /// </summary>
        private void OnClosing(object? sender, CancelEventArgs e)
        {
            if (_isFinishing
                && MessageBox.Show(this,
                    "A git operation is still running. Closing now would not cancel the underlying git process and could leave the repo in an inconsistent state. Wait for it to finish?",
                    "Operation in progress", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                e.Cancel = true;
                if (!_isFinishing)
                {
                    // BeginInvoke defers the new Close until this Closing handler has returned,
                    // because the current close is being cancelled.
                    Dispatcher.BeginInvoke(new Action(Close));
                    return;
                }
                _closeAfterCompletion = true;
                return;
            }
            _cts.Cancel();
        }

        /// <summary>
        /// async void event handler, so the outer catch is the last place an exception can be
        /// logged before it would reach the dispatcher.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                try
                {
                    // The rebase state is read once and kept for the window's whole life. A failed
                    // query counts as "no rebase", which selects the plain merge wording for
                    // labels, prompts and side names.
                    _rebaseWasInProgressAtOpen = await _gitService.IsRebaseInProgressAsync(_workingDirectory);
                }
                catch
                {
                    _rebaseWasInProgressAtOpen = false;
                }

                // During a rebase, git's stage 2 is the branch being rebased onto and stage 3 is
                // the commit being replayed. The labels therefore name those roles instead of the
                // usual ours and theirs.
                if (_rebaseWasInProgressAtOpen)
                {
                    OursLabel.Text = "Ours = Upstream (rebase target)";
                    TheirsLabel.Text = "Theirs = Local (your commit being replayed)";
                    UseOursButton.Content = "Use Upstream";
                    UseTheirsButton.Content = "Use Local";
                }
                else
                {
                    OursLabel.Text = "Ours (HEAD — your branch)";
                    TheirsLabel.Text = "Theirs (incoming)";
                    UseOursButton.Content = "Use Ours";
                    UseTheirsButton.Content = "Use Theirs";
                }

                // Setting SelectedIndex to 0 raises FileListBox_SelectionChanged, which loads that
                // file's versions.
                await ReloadConflictsAsync();
                if (_items.Count > 0)
                    FileListBox.SelectedIndex = 0;
                UpdateProgress();
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("ConflictResolution", "Loaded failed: " + ex.GetType().Name + ": " + ex.Message);
                // IsLoaded guards against writing to a window that closed during the awaits above.
                if (IsLoaded)
                    StatusText.Text = "Init error: " + ex.Message;
            }
        }

        /// <summary>
        /// Rebuilds the list from fresh ConflictItem objects, so earlier proposals, edits and
        /// resolved flags are not carried over. Errors go to the status bar instead of being
        /// thrown. A failing git query throws before the list is cleared, so the previous list
        /// stays in place.
        /// </summary>
        private async Task ReloadConflictsAsync()
        {
            try
            {
                StatusText.Text = "Loading conflicts...";
                var files = await _gitService.GetConflictedFilesAsync(_workingDirectory);
                // The window may have closed while git was running, so this returns before
                // touching _items or StatusText.
                if (!IsLoaded || _cts.IsCancellationRequested) return;

                _items.Clear();
                foreach (var file in files)
                    _items.Add(new ConflictItem(file));

                // An empty list still lets the user press Continue, because UpdateProgress enables
                // it when the total is 0.
                StatusText.Text = _items.Count == 0
                    ? "No conflicts detected. If an operation is in progress, click 'Continue'."
                    : $"{_items.Count} conflicted file(s). Resolve each, then 'Continue'.";
            }
            catch (Exception ex)
            {
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                StatusText.Text = "Error loading conflicts: " + ex.Message;
            }
        }

        private async void FileListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection happens when the list is cleared or when LoadFileVersionsAsync
            // deselects after an error. It empties and locks every pane and button, then cancels
            // any running proposal.
            if (FileListBox.SelectedItem is not ConflictItem item)
            {
                _current = null;
                OursBox.Text = "";
                TheirsBox.Text = "";
                ProposedBox.Text = "";
                ProposedBox.IsReadOnly = true;
                GenerateButton.IsEnabled = false;
                AcceptButton.IsEnabled = false;
                UseOursButton.IsEnabled = false;
                UseTheirsButton.IsEnabled = false;
                await CancelInFlightGenerationAsync();
                return;
            }
            // _current is set before the await, so the stale checks in LoadFileVersionsAsync
            // always compare against the newest selection.
            _current = item;
            await LoadFileVersionsAsync(item);
        }

        /// <summary>
        /// Requests cancellation and then awaits the proposal task, so _isGenerating is false again
        /// by the time this returns; StartGenerationAsync needs that before it can start a new
        /// proposal. The token source may already be disposed by the finishing method's using
        /// declaration, and any exception from the awaited task is ignored because
        /// GenerateProposalAsync reports its own errors.
        /// </summary>
        private async Task CancelInFlightGenerationAsync()
        {
            if (!_isGenerating) return;
            try { _generationCts?.Cancel(); } catch (ObjectDisposedException) { }
            var task = _generationTask;
            if (task == null) return;
            try { await task; } catch { }
        }

        /// <summary>
        /// Refuses silently while another proposal is running. GenerateProposalAsync runs
        /// synchronously up to its first await, so _isGenerating is already set when the returned
        /// task is stored for CancelInFlightGenerationAsync.
        /// </summary>
        private Task StartGenerationAsync(ConflictItem item)
        {
            if (_isGenerating) return Task.CompletedTask;
            var task = GenerateProposalAsync(item);
            _generationTask = task;
            return task;
        }

        /// <summary>
        /// Fills the three panes for item and reads git only on the first visit: the binary check,
        /// then stage presence, then the text of stages 2 and 3, all cached on the item under
        /// StagesLoaded. Later visits reuse the cached sides and the saved Proposed text. Any await
        /// can resume after the user has picked another file, so IsStale is checked after each one
        /// and the method just stops. On a failure it clears the selection, so the file loads again
        /// when clicked.
        /// </summary>
        private async Task LoadFileVersionsAsync(ConflictItem item)
        {
            bool IsStale() => !IsLoaded || _cts.IsCancellationRequested || _current != item;

            AcceptButton.IsEnabled = false;
            UseOursButton.IsEnabled = false;
            UseTheirsButton.IsEnabled = false;
            ProposedBox.IsReadOnly = true;
            // Clearing ProposedBox is a programmatic edit. Without this flag,
            // ProposedBox_TextChanged would count it as a user edit and overwrite the item's saved
            // Proposed with an empty string.
            _suppressProposedTextChanged = true;
            try
            {
                OursBox.Text = "";
                TheirsBox.Text = "";
                ProposedBox.Text = "";
            }
            finally
            {
                _suppressProposedTextChanged = false;
            }

            // Stops the previous file's proposal before loading, which frees the single generation
            // slot for this file.
            await CancelInFlightGenerationAsync();
            if (IsStale()) return;

            // Generate stays disabled until the sides are loaded and UpdateGenerateAvailability
            // decides.
            GenerateButton.IsEnabled = false;
            try
            {
                StatusText.Text = "Loading versions of " + item.RelativePath + "...";
                const string stagesUnreadable = "git could not read the conflict stages from the index (it failed, timed out, or the path is no longer unmerged)";
                const string binaryNote = "(binary file — preview not shown; use 'Use Ours' or 'Use Theirs')";
                const string deletedNote = "(deleted on this side — choosing it stages the deletion)";

                // For a binary file, stage presence is read here on the first visit. Text files
                // read it in the branch further down, together with the stage content.
                if (!item.StagesLoaded)
                {
                    item.IsBinary = await _gitService.IsConflictBinaryAsync(_workingDirectory, item.RelativePath);
                    if (IsStale()) return;

                    if (item.IsBinary)
                    {
                        var stages = await _gitService.GetConflictStagesPresentAsync(_workingDirectory, item.RelativePath);
                        if (IsStale()) return;
                        // A null result means git could not tell which stages exist. Throwing
                        // lands in the catch, which shows the error and deselects the file.
                        var (hasOurs, hasTheirs) = stages ?? throw new InvalidOperationException(stagesUnreadable);
                        item.OursMissing = !hasOurs;
                        item.TheirsMissing = !hasTheirs;
                        item.StagesLoaded = true;
                    }
                }

                // Locks the merge pane, Generate and Accept until loading finishes. For binary
                // files it also enables the Use buttons, which remain the only way to resolve
                // them.
                ApplyBinaryUiState(item);
                if (item.IsBinary)
                {
                    // Binary sides show a note instead of content. A missing side uses the
                    // deletion note, which matches what ResolveBinaryChoiceAsync does when that
                    // side is chosen.
                    item.Ours = item.OursMissing ? deletedNote : binaryNote;
                    item.Theirs = item.TheirsMissing ? deletedNote : binaryNote;
                    OursBox.Text = item.Ours;
                    TheirsBox.Text = item.Theirs;
                    _suppressProposedTextChanged = true;
                    try
                    {
                        ProposedBox.Text = binaryNote;
                    }
                    finally
                    {
                        _suppressProposedTextChanged = false;
                    }
                    StatusText.Text = item.IsModifyDelete
                        ? item.RelativePath + " is binary and was deleted on one side — Use Ours / Use Theirs; picking the deleted side stages the deletion."
                        : item.RelativePath + " is binary — choose Use Ours or Use Theirs.";
                    return;
                }

                string ours, theirs;
                // For a text file, StagesLoaded means both sides were read on an earlier visit, so
                // git is not queried again.
                if (item.StagesLoaded)
                {
                    ours = item.Ours;
                    theirs = item.Theirs;
                }
                else
                {
                    var stages = await _gitService.GetConflictStagesPresentAsync(_workingDirectory, item.RelativePath);
                    if (IsStale()) return;
                    var (hasOurs, hasTheirs) = stages ?? throw new InvalidOperationException(stagesUnreadable);

                    // A missing stage leaves its side empty and sets the matching Missing flag
                    // below. IsModifyDelete then reports the file as deleted on one side.
                    string oursRaw = "";
                    string theirsRaw = "";
                    if (hasOurs)
                    {
                        var stage = await _gitService.GetConflictStageAsync(_workingDirectory, item.RelativePath, 2);
                        if (IsStale()) return;
                        // A stage that exists but cannot be read is treated as an error, not as an
                        // empty file. It throws instead of storing an empty string.
                        oursRaw = stage ?? throw new InvalidOperationException("git could not read the OURS stage (:2) of this file");
                    }
                    if (hasTheirs)
                    {
                        var stage = await _gitService.GetConflictStageAsync(_workingDirectory, item.RelativePath, 3);
                        if (IsStale()) return;
                        theirsRaw = stage ?? throw new InvalidOperationException("git could not read the THEIRS stage (:3) of this file");
                    }

                    // The item is updated only after every read has succeeded. A stale return or a
                    // throw leaves StagesLoaded false, so the next visit reads git again.
                    ours = oursRaw;
                    theirs = theirsRaw;
                    item.OursMissing = !hasOurs;
                    item.TheirsMissing = !hasTheirs;
                    item.Ours = ours;
                    item.Theirs = theirs;
                    item.StagesLoaded = true;
                }

                OursBox.Text = ours;
                TheirsBox.Text = theirs;
                _suppressProposedTextChanged = true;
                try
                {
                    // Restores the proposal saved for this item, including a pane the user
                    // deliberately emptied.
                    ProposedBox.Text = item.Proposed ?? "";
                }
                finally
                {
                    _suppressProposedTextChanged = false;
                }

                UpdateGenerateAvailability(item);
                AcceptButton.IsEnabled = true;
                UseOursButton.IsEnabled = true;
                UseTheirsButton.IsEnabled = true;
                ProposedBox.IsReadOnly = false;

                // Status priority: the size limit comes first. Next is a U+FFFD replacement
                // character in either side, which points to a stage that did not decode as UTF-8;
                // Accept writes the pane back as UTF-8.
                if (ExceedsMergePromptLimit(ours, theirs))
                    StatusText.Text = TooLargeForMergeStatus(item);
                else if (ours.Contains('\uFFFD') || theirs.Contains('\uFFFD'))
                    StatusText.Text = item.RelativePath + " loaded — WARNING: file may not be UTF-8; Accept could corrupt it. Prefer Use Ours / Use Theirs.";
                else
                    StatusText.Text = item.RelativePath + " loaded.";

                // Generates automatically only for an untouched, unresolved file that has nothing
                // proposed and both sides within the limit. Example: reopen a file whose pane the
                // user cleared; UserEditSeq is 1, so no proposal starts and the empty pane is
                // kept.
                if (item.UserEditSeq == 0 && string.IsNullOrEmpty(item.Proposed) && !item.Resolved && !ExceedsMergePromptLimit(ours, theirs))
                    await StartGenerationAsync(item);
            }
            catch (Exception ex)
            {
                // A failure after the user has moved on is dropped silently. Otherwise, clearing
                // the selection resets the panes through FileListBox_SelectionChanged.
                if (IsStale()) return;
                StatusText.Text = $"Error loading {item.RelativePath}: {ex.Message} — click the file again to retry.";
                FileListBox.SelectedItem = null;
            }
        }

        /// <summary>
        /// For text files this only disables controls; the end of LoadFileVersionsAsync enables
        /// them again once the sides are shown.
        /// </summary>
        private void ApplyBinaryUiState(ConflictItem item)
        {
            ProposedBox.IsReadOnly = true;
            GenerateButton.IsEnabled = false;
            AcceptButton.IsEnabled = false;
            if (item.IsBinary)
            {
                UseOursButton.IsEnabled = true;
                UseTheirsButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Generate needs a text file with both sides within MergePromptMaxCharsPerSide.
        /// GenerateProposalAsync checks the resolved and not-loaded cases itself.
        /// </summary>
        private void UpdateGenerateAvailability(ConflictItem item)
        {
            GenerateButton.IsEnabled = !item.IsBinary && !ExceedsMergePromptLimit(item.Ours, item.Theirs);
        }

        private static string TooLargeForMergeStatus(ConflictItem item)
        {
            // Reports the larger side. Example: Ours at 75000 chars and Theirs at 40000 show
            // 75,000 against the 60,000 limit, grouped by the current culture.
            int longest = Math.Max(item.Ours.Length, item.Theirs.Length);
            return $"{item.RelativePath} is too large for an AI merge ({longest:N0} chars, limit {MergePromptMaxCharsPerSide:N0} per side) — "
                + "the proposal would be truncated and lose the end of the file. Use Ours / Use Theirs, or merge manually.";
        }

        /// <summary>
        /// Each text change bumps UserEditSeq and saves the pane into Proposed, so the text
        /// survives a selection change. If the file was already staged and the text now differs
        /// from AcceptedContent, the resolved mark is removed. Typing back exactly the staged text
        /// leaves it resolved.
        /// </summary>
        private void ProposedBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressProposedTextChanged) return;
            if (_current == null) return;

            _current.MarkUserEdited();
            _current.Proposed = ProposedBox.Text;
            if (_current.Resolved && ProposedBox.Text != _current.AcceptedContent)
            {
                _current.Resolved = false;
                // Refresh re-renders the list rows after the resolved flag changes.
                FileListBox.Items.Refresh();
                UpdateProgress();
                StatusText.Text = _current.RelativePath + " edited after Accept — press Accept again to re-stage.";
            }
        }

        private async void Generate_Click(object sender, RoutedEventArgs e)
        {
            // GenerateProposalAsync catches its own errors, so this async void handler has nothing
            // left to escape to the dispatcher.
            if (_current == null || _isGenerating) return;
            await StartGenerationAsync(_current);
        }

        /// <summary>
        /// Runs one merge proposal for item and, if nothing changed in the meantime, stores the
        /// cleaned result in item.Proposed and shows it when item is still on screen. The guards at
        /// the top refuse oversized, unloaded, binary or resolved files with a status message. The
        /// user's edit count is sampled before the call, and a resolve or edit during the call
        /// discards the result. The output loses a surrounding code fence and trailing whitespace,
        /// takes the file's line-ending style, and gets one final newline back when either side
        /// ended with one.
        /// </summary>
        private async Task GenerateProposalAsync(ConflictItem item)
        {
            if (_isGenerating) return;
            if (ExceedsMergePromptLimit(item.Ours, item.Theirs))
            {
                StatusText.Text = TooLargeForMergeStatus(item);
                return;
            }
            if (item.Ours.Length == 0 && item.Theirs.Length == 0)
            {
                StatusText.Text = item.RelativePath + " is not loaded yet — wait for its versions, then press Generate.";
                return;
            }
            if (item.IsBinary)
            {
                StatusText.Text = item.RelativePath + " is binary — choose Use Ours or Use Theirs.";
                return;
            }
            if (item.Resolved)
            {
                StatusText.Text = item.RelativePath + " is already resolved — edit the merge pane to reopen it, or use Use Ours / Use Theirs to change the resolution.";
                return;
            }

            _isGenerating = true;
            // Linked to _cts, so closing the window also cancels the CLI call. It is published in
            // _generationCts so that switching files can cancel it too.
            using var generationCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            _generationCts = generationCts;
            GenerateButton.IsEnabled = false;
            GeneratingText.Visibility = Visibility.Visible;
            StatusText.Text = "Cognit (separate session) is proposing a merge for " + item.RelativePath + "...";
            int userEditsAtStart = item.UserEditSeq;
            try
            {
                var merged = await RunWithRetriesAsync(item, generationCts.Token);
                if (!IsLoaded || _cts.IsCancellationRequested) return;

                if (item.Resolved)
                {
                    if (_current == item)
                        StatusText.Text = item.RelativePath + " was resolved while the merge proposal was still generating — proposal discarded.";
                    return;
                }
                if (item.UserEditSeq != userEditsAtStart)
                {
                    if (_current == item)
                        StatusText.Text = item.RelativePath + " was filled in manually while the merge proposal was still generating — proposal discarded. Press Generate to ask again.";
                    return;
                }

                // The final newline is decided from the inputs, because the trim below removes
                // whatever the output ended with. Example: Ours ends in a newline and the output
                // is "a", newline, "b" and two newlines; after the trim it is "a", newline, "b",
                // and exactly one newline is added back.
                bool endsWithNewline = (item.Ours.Length > 0 && item.Ours[^1] == '\n')
                    || (item.Theirs.Length > 0 && item.Theirs[^1] == '\n');
                bool useCrlf = DetectCrlfFromDiskOrStage(item);

                merged = StripCodeFences(merged, item.RelativePath).TrimEnd('\r', '\n', ' ', '\t');
                // Converting to LF first stops existing CRLF pairs from becoming CR CR LF.
                if (useCrlf)
                    merged = merged.Replace("\r\n", "\n").Replace("\n", "\r\n");
                if (endsWithNewline && merged.Length > 0)
                    merged += useCrlf ? "\r\n" : "\n";

                // Whitespace-only output counts as empty and leaves both Proposed and the pane
                // unchanged.
                if (string.IsNullOrWhiteSpace(merged))
                {
                    StatusText.Text = "Cognit returned empty merge — keeping your manual edits.";
                    return;
                }

                // Proposed is set even when another file is on screen, so the proposal appears
                // when the user returns to this file.
                item.Proposed = merged;
                if (_current == item)
                {
                    // A programmatic write. Without suppression it would count as a user edit and
                    // bump UserEditSeq.
                    _suppressProposedTextChanged = true;
                    try
                    {
                        ProposedBox.Text = merged;
                    }
                    finally
                    {
                        _suppressProposedTextChanged = false;
                    }
                }
                StatusText.Text = "Proposal ready for " + item.RelativePath + ". Review, edit if needed, and Accept.";
            }
            catch (ClaudeCliTimeoutException ex)
            {
                // Reached when the retry budget for timeouts is used up. The full exception goes
                // to the diagnostic log.
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                StatusText.Text = $"Merge proposal timed out after {ex.TimeoutSeconds}s — press Generate to retry, or use Ours/Theirs.";
                CoreDiagnostics.Log("MERGE_GEN", $"{item.RelativePath}: {ex}");
            }
            catch (OperationCanceledException)
            {
                // Switching files cancels only the linked source and ends up here with a status
                // message; closing the window returns silently.
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                StatusText.Text = "Cancelled.";
            }
            catch (Exception ex)
            {
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                StatusText.Text = "Cognit error: " + ex.Message;
            }
            finally
            {
                // Frees the generation slot on every exit path. It then re-evaluates Generate for
                // whichever file is current now, which may not be item.
                _generationCts = null;
                _isGenerating = false;
                if (IsLoaded)
                {
                    if (_current != null)
                        UpdateGenerateAvailability(_current);
                    else
                        GenerateButton.IsEnabled = false;
                    GeneratingText.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Builds the prompt passed as a command-line argument. The file content travels separately
        /// on stdin in BuildMergePayload's marker format, so this wording must name the same
        /// markers. During a rebase the side descriptions swap meaning to match the labels set in
        /// OnLoaded.
        /// </summary>
        internal static string BuildMergeInstructions(bool rebaseInProgress)
        {
            var oursDescription = rebaseInProgress
                ? "OURS (the upstream branch being rebased onto — the new base)"
                : "OURS (current branch, HEAD)";
            var theirsDescription = rebaseInProgress
                ? "THEIRS (the user's local commit being replayed on top of upstream)"
                : "THEIRS (incoming from upstream)";

            return "You are resolving a git merge conflict in a single file.\n\n"
                + "Everything about that file is supplied on standard input:\n"
                + "- its path, wrapped in === FILE === / === END FILE === markers;\n"
                + $"- {oursDescription}, wrapped in === OURS === / === END OURS === markers;\n"
                + $"- {theirsDescription}, wrapped in === THEIRS === / === END THEIRS === markers.\n\n"
                + "Your job: produce a merged file that preserves the intent of BOTH sides.\n"
                + "Rules:\n"
                + "- Output ONLY the merged file content. No markdown fences, no commentary, no explanation.\n"
                + "- Preserve the file's syntax — do not introduce conflict markers (<<<<<<<, =======, >>>>>>>).\n"
                + "- If the changes are independent, include both. If they conflict semantically, prefer the broader/safer choice and keep both behaviours where possible.\n\n"
                + "Now output the merged file:";
        }

        /// <summary>
        /// Each side goes through TruncateForPrompt. GenerateProposalAsync refuses oversized sides
        /// before calling, so on that path the text is sent whole.
        /// </summary>
        internal static string BuildMergePayload(string relativePath, string ours, string theirs)
        {
            return $"=== FILE ===\n{relativePath}\n=== END FILE ===\n\n"
                + $"=== OURS ===\n{TruncateForPrompt(ours, MergePromptMaxCharsPerSide)}\n=== END OURS ===\n\n"
                + $"=== THEIRS ===\n{TruncateForPrompt(theirs, MergePromptMaxCharsPerSide)}\n=== END THEIRS ===";
        }

        /// <summary>
        /// Counts an LF as CRLF when a CR precedes it, otherwise as a bare LF. Ties and text
        /// without newlines give false. Example: "a" CRLF "b" LF "c" CRLF counts 2 CRLF against 1
        /// LF, so the result is true.
        /// </summary>
        private static bool HasMostlyCrlf(string s)
        {
            int crlf = 0, lf = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\n') continue;
                if (i > 0 && s[i - 1] == '\r') crlf++; else lf++;
            }
            return crlf > lf;
        }

        /// <summary>Decide the output EOL from the file on disk, falling back to the stage content when the file has no line breaks or cannot be read.</summary>
        private bool DetectCrlfFromDiskOrStage(ConflictItem item)
        {
            try
            {
                // Prefers the bytes in the working tree over the stage text. The same CR-before-LF
                // count as HasMostlyCrlf runs on the raw bytes.
                var abs = Path.GetFullPath(Path.Combine(_workingDirectory, item.RelativePath));
                if (File.Exists(abs))
                {
                    using var fs = new FileStream(abs, FileMode.Open, FileAccess.Read, FileShare.Read);
                    var len = (int)Math.Min(fs.Length, 262144); // 256 KB sample cap
                    var buf = new byte[len];
                    // A single Read may return fewer bytes than requested, so the loop counts only
                    // up to read.
                    int read = fs.Read(buf, 0, len);
                    int crlf = 0, lf = 0;
                    for (int i = 0; i < read; i++)
                    {
                        if (buf[i] != '\n') continue;
                        if (i > 0 && buf[i - 1] == '\r') crlf++; else lf++;
                    }
                    // A sample with no line breaks gives no verdict and falls through to the stage
                    // text.
                    if (crlf + lf > 0)
                        return crlf > lf;
                }
            }
            catch { }
            // I/O errors also fall through to here. Ours is used when it is non-empty, otherwise
            // Theirs.
            return HasMostlyCrlf(item.Ours.Length > 0 ? item.Ours : item.Theirs);
        }

        /// <summary>
        /// A missing, short or unreadable file reports no BOM, so Accept then writes without one.
        /// </summary>
        private static bool HasUtf8Bom(string filePath)
        {
            if (!File.Exists(filePath)) return false;
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                Span<byte> buf = stackalloc byte[3];
                var read = fs.Read(buf);
                return read == 3 && buf[0] == 0xEF && buf[1] == 0xBB && buf[2] == 0xBF;
            }
            catch { return false; }
        }

        /// <summary>
        /// Either side over the cap disqualifies the file. Example: Ours at 60,001 chars with
        /// Theirs at 10 exceeds the limit; exactly 60,000 does not.
        /// </summary>
        internal static bool ExceedsMergePromptLimit(string ours, string theirs)
            => ours.Length > MergePromptMaxCharsPerSide || theirs.Length > MergePromptMaxCharsPerSide;

        private static string TruncateForPrompt(string content, int maxChars = MergePromptMaxCharsPerSide)
        {
            if (content.Length <= maxChars) return content;
            // The appended marker line makes the cut visible in the prompt.
            return content.Substring(0, maxChars) + "\n... (truncated)";
        }

        /// <summary>
        /// Leaves Markdown files unchanged, since a fence there can be real content. Otherwise it
        /// removes the first and last lines only when the first starts with three backticks and the
        /// last is exactly three backticks after trimming its end. Example: a fence-opening line,
        /// "x", then a closing fence gives "x". Inner lines, including any CR, are kept as they
        /// are.
        /// </summary>
        private static string StripCodeFences(string text, string? relativePath = null)
        {
            if (string.IsNullOrEmpty(text)) return text;

            if (!string.IsNullOrEmpty(relativePath))
            {
                var ext = Path.GetExtension(relativePath).ToLowerInvariant();
                if (ext is ".md" or ".markdown" or ".mdx")
                    return text;
            }

            var lines = text.Split('\n');
            if (lines.Length < 2) return text;
            var first = lines[0].TrimStart();
            var last = lines[lines.Length - 1].TrimEnd();
            if (!first.StartsWith("```") || last != "```") return text;
            return string.Join('\n', lines, 1, lines.Length - 2);
        }

        /// <summary>
        /// Retries only errors that ClaudeCliErrors.IsTransientError accepts, with a budget per
        /// error kind: 2 attempts in total for timeouts and 3 for other transient errors. Trace: a
        /// timeout on attempt 1 waits 1 s and retries; a second timeout fails the filter (2 &lt; 2
        /// is false) and propagates to GenerateProposalAsync. A non-transient error propagates at
        /// once.
        /// </summary>
        private async Task<string> RunWithRetriesAsync(ConflictItem item, CancellationToken ct)
        {
            var instructions = BuildMergeInstructions(_rebaseWasInProgressAtOpen);
            var payload = BuildMergePayload(item.RelativePath, item.Ours, item.Theirs);
            // maxAttempts only feeds the status text. It is set to the budget of the last error
            // kind seen.
            int maxAttempts = MaxGenerationAttempts;
            for (int attempt = 1; attempt <= MaxGenerationAttempts; attempt++)
            {
                try
                {
                    if (attempt > 1)
                        StatusText.Text = $"Cognit (separate session) is proposing a merge for {item.RelativePath}... (retry {attempt}/{maxAttempts})";
                    return await RunClaudeAsync(instructions, payload, ct);
                }
                catch (Exception ex) when (ClaudeCliErrors.IsTransientError(ex)
                                           && attempt < (ex is ClaudeCliTimeoutException ? TimeoutAttempts : TransientAttempts))
                {
                    maxAttempts = ex is ClaudeCliTimeoutException ? TimeoutAttempts : TransientAttempts;
                    // The backoff is 1 s after the first failure and 3 s after later ones. The
                    // delay observes the token, so switching files or closing the window ends a
                    // pending retry.
                    int delaySeconds = attempt == 1 ? 1 : 3;
                    StatusText.Text = ex is ClaudeCliTimeoutException timeout
                        ? $"{item.RelativePath}: merge proposal timed out after {timeout.TimeoutSeconds}s — retry {attempt + 1}/{maxAttempts} in {delaySeconds}s..."
                        : $"{item.RelativePath}: transient failure — retry {attempt + 1}/{maxAttempts} in {delaySeconds}s...";
                    CoreDiagnostics.Log("MERGE_GEN", $"{item.RelativePath}: transient failure (attempt {attempt}/{maxAttempts}, retrying in {delaySeconds}s): {ex.Message}");
                    await Task.Delay(delaySeconds * 1000, ct);
                }
            }
            throw new InvalidOperationException($"Merge proposal for '{item.RelativePath}' exhausted {MaxGenerationAttempts} attempts.");
        }

        private Task<string> RunClaudeAsync(string prompt, string stdinInput, CancellationToken ct)
        {
            // The instructions go in as the -p argument and the payload goes in on stdin. The call
            // adds the runner's no-tools arguments and runs in the working directory under
            // MergeProposalTimeoutSeconds.
            var args = new List<string> { "-p", prompt, "--max-turns", "3", "--output-format", "text", "--strict-mcp-config" };
            args.AddRange(ClaudeCliOneShotRunner.NoToolsArgs);
            return ClaudeCliOneShotRunner.RunAsync(_claudeExePath, args.ToArray(), stdinInput, _workingDirectory, MergeProposalTimeoutSeconds, "merge proposal", ct);
        }

        /// <summary>
        /// Called after Use Ours or Use Theirs fills the pane. A resolved file whose new Proposed
        /// text differs from what was staged goes back to unresolved.
        /// </summary>
        private void ClearResolvedIfDivergedFromStaged(ConflictItem item)
        {
            if (!DivergedFromStaged(item)) return;
            item.Resolved = false;
            FileListBox.Items.Refresh();
            UpdateProgress();
        }

        /// <summary>
        /// Example: the file was staged with Ours, then Use Theirs puts different text in the pane,
        /// which gives true. Picking text identical to the staged content gives false.
        /// </summary>
        internal static bool DivergedFromStaged(ConflictItem item)
            => item.Resolved && item.Proposed != item.AcceptedContent;

        /// <summary>
        /// A rebase swaps git's sides, so the names follow the roles: stage 2 is UPSTREAM and stage
        /// 3 is LOCAL.
        /// </summary>
        internal static string SideName(bool ours, bool rebaseInProgress)
        {
            if (rebaseInProgress)
                return ours ? "UPSTREAM" : "LOCAL";
            return ours ? "OURS" : "THEIRS";
        }

        private string SideName(bool ours) => SideName(ours, _rebaseWasInProgressAtOpen);

        /// <summary>
        /// For text files this only fills the pane and Proposed from the cached side; nothing is
        /// written until Accept. A deleted side fills an empty pane, which Accept_Click then offers
        /// to stage as a deletion. Binary files are resolved at once through git.
        /// </summary>
        private async void UseOurs_Click(object sender, RoutedEventArgs e)
        {
            if (_current == null) return;
            if (_current.IsBinary)
            {
                await ResolveBinaryChoiceAsync(_current, "ours");
                return;
            }

            _suppressProposedTextChanged = true;
            try
            {
                ProposedBox.Text = _current.Ours;
            }
            finally
            {
                _suppressProposedTextChanged = false;
            }
            // Counted as a user edit, so a proposal that is running, or one opened later, does not
            // overwrite the chosen side.
            _current.MarkUserEdited();
            _current.Proposed = _current.Ours;
            ClearResolvedIfDivergedFromStaged(_current);
            StatusText.Text = _current.OursMissing
                ? SideName(true) + " deleted " + _current.RelativePath + " — press Accept to keep it deleted."
                : $"Filled with {SideName(true)} for {_current.RelativePath}. Press Accept to write.";
        }

        /// <summary>
        /// Same as UseOurs_Click, for stage 3.
        /// </summary>
        private async void UseTheirs_Click(object sender, RoutedEventArgs e)
        {
            if (_current == null) return;
            if (_current.IsBinary)
            {
                await ResolveBinaryChoiceAsync(_current, "theirs");
                return;
            }

            _suppressProposedTextChanged = true;
            try
            {
                ProposedBox.Text = _current.Theirs;
            }
            finally
            {
                _suppressProposedTextChanged = false;
            }
            _current.MarkUserEdited();
            _current.Proposed = _current.Theirs;
            ClearResolvedIfDivergedFromStaged(_current);
            StatusText.Text = _current.TheirsMissing
                ? SideName(false) + " deleted " + _current.RelativePath + " — press Accept to keep it deleted."
                : $"Filled with {SideName(false)} for {_current.RelativePath}. Press Accept to write.";
        }

        /// <summary>
        /// True only for a binary file whose chosen side has no stage. Any side value other than
        /// "ours" is treated as theirs.
        /// </summary>
        internal static bool IsBinaryDeletionChoice(ConflictItem item, string side)
        {
            if (!item.IsBinary) return false;
            return side == "ours" ? item.OursMissing : item.TheirsMissing;
        }

        /// <summary>
        /// Checks out the chosen side of a binary file, or stages a removal after confirmation when
        /// that side deleted the file. The Use buttons are locked during the git call and enabled
        /// again only if the same file is still shown.
        /// </summary>
        private async Task ResolveBinaryChoiceAsync(ConflictItem item, string side)
        {
            if (!IsBinaryDeletionChoice(item, side))
            {
                await ResolveBinarySideAsync(item, side);
                return;
            }

            if (MessageBox.Show(this,
                    item.RelativePath + " was DELETED by " + SideName(side == "ours") + ", so there is no version of it on that side to check out.\n\n"
                    + "OK — keep it deleted: remove the file and stage the deletion (git rm).\n"
                    + "Cancel — do nothing (pick the other side instead).",
                    "Keep the file deleted?", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;

            try
            {
                UseOursButton.IsEnabled = false;
                UseTheirsButton.IsEnabled = false;
                await StageDeletionAsync(item);
            }
            finally
            {
                if (IsLoaded && _current == item)
                {
                    UseOursButton.IsEnabled = true;
                    UseTheirsButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// The side string goes straight into the checkout call and the status text. A successful
        /// checkout marks the file resolved and copies Proposed into AcceptedContent, so
        /// DivergedFromStaged stays false.
        /// </summary>
        private async Task ResolveBinarySideAsync(ConflictItem item, string side)
        {
            try
            {
                UseOursButton.IsEnabled = false;
                UseTheirsButton.IsEnabled = false;
                StatusText.Text = $"git checkout --{side} {item.RelativePath}...";
                var ok = await _gitService.CheckoutConflictSideAsync(_workingDirectory, item.RelativePath, side);
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                if (!ok)
                {
                    StatusText.Text = $"git checkout --{side} failed for {item.RelativePath}.";
                    return;
                }
                item.Resolved = true;
                item.AcceptedContent = item.Proposed;
                FileListBox.Items.Refresh();
                UpdateProgress();
                StatusText.Text = $"Resolved {item.RelativePath} with --{side}.";
            }
            catch (Exception ex)
            {
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                StatusText.Text = "Resolution error: " + ex.Message;
            }
            finally
            {
                if (IsLoaded && _current == item)
                {
                    UseOursButton.IsEnabled = true;
                    UseTheirsButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Removes the file through git. On success it sets Proposed and AcceptedContent to empty,
        /// so the resolved state matches an empty pane. The finally keeps Accept disabled for
        /// binary files, in line with ApplyBinaryUiState.
        /// </summary>
        private async Task StageDeletionAsync(ConflictItem item)
        {
            try
            {
                AcceptButton.IsEnabled = false;
                StatusText.Text = "git rm " + item.RelativePath + "...";
                var ok = await _gitService.RemoveConflictedFileAsync(_workingDirectory, item.RelativePath);
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                if (!ok)
                {
                    StatusText.Text = "git rm failed for " + item.RelativePath + ".";
                    return;
                }
                item.Resolved = true;
                item.Proposed = "";
                item.AcceptedContent = "";
                FileListBox.Items.Refresh();
                UpdateProgress();
                StatusText.Text = "Resolved " + item.RelativePath + " — deletion staged.";
            }
            catch (Exception ex)
            {
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                StatusText.Text = "Deletion error: " + ex.Message;
            }
            finally
            {
                if (IsLoaded && _current == item && !item.IsBinary)
                    AcceptButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// An empty pane means "delete" only when one side deleted the file; for an ordinary
        /// conflict it means an empty file. Example: OursMissing with an empty pane gives true,
        /// while a pane holding one space gives false.
        /// </summary>
        internal static bool IsDeletionResolution(ConflictItem item, string content)
            => content.Length == 0 && item.IsModifyDelete;

        /// <summary>
        /// Writes the merge pane to the working tree and stages it. An empty pane takes one of two
        /// confirmation paths: a file deleted on one side can stage a deletion instead, and any
        /// other file whose sides are not both empty must confirm writing an empty file. The text
        /// comes from the pane rather than Proposed, so exactly what is shown gets written.
        /// </summary>
        private async void Accept_Click(object sender, RoutedEventArgs e)
        {
            if (_current == null) return;
            var item = _current;
            var content = ProposedBox.Text;

            if (IsDeletionResolution(item, content))
            {
                // Both flags set means neither stage was found. The code treats this as an
                // unreadable index, not as a deletion on both sides.
                if (item.OursMissing && item.TheirsMissing)
                {
                    StatusText.Text = "Cannot resolve " + item.RelativePath + ": the index reports NO side for it, which means the conflict stages could not be read — not that both sides deleted the file. Reopen the window and try again.";
                    return;
                }
                // When Ours is missing, the deleting side is the ours side, otherwise the theirs
                // side, and SideName gives that side's label.
                var deletedBy = SideName(item.OursMissing);
                var choice = MessageBox.Show(this,
                    item.RelativePath + " was DELETED by " + deletedBy + " and the merge pane is empty.\n\n"
                    + "Yes — keep it deleted: remove the file and stage the deletion (git rm).\n"
                    + "No — write an empty file instead and stage that (rare, and usually wrong).\n"
                    + "Cancel — do nothing.",
                    "Keep the file deleted?", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                if (choice == MessageBoxResult.Cancel) return;
                // Choosing No falls through to the normal write below, which produces an empty
                // file.
                if (choice == MessageBoxResult.Yes)
                {
                    await StageDeletionAsync(item);
                    return;
                }
            }
            else if (string.IsNullOrEmpty(content)
                     && item.Ours.Length + item.Theirs.Length > 0
                     && MessageBox.Show(this, "Proposed merge is empty. Write an empty file? (this is rare and usually wrong)",
                         "Empty merge", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            {
                return;
            }

            try
            {
                AcceptButton.IsEnabled = false;
                StatusText.Text = "Writing " + item.RelativePath + "...";
                var absPath = Path.GetFullPath(Path.Combine(_workingDirectory, item.RelativePath));
                // Appending the separator stops a sibling folder such as repo2 from matching the
                // root repo. The comparison ignores case.
                var rootPrefix = Path.GetFullPath(_workingDirectory) + Path.DirectorySeparatorChar;
                if (!absPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    StatusText.Text = "Rejected: " + item.RelativePath + " resolves outside the working directory.";
                    return;
                }

                var dir = Path.GetDirectoryName(absPath);
                // Creates any missing parent folders before writing.
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                // Keeps a BOM only if the current file starts with one. A file that does not exist
                // yet is written without one.
                var encoding = new UTF8Encoding(HasUtf8Bom(absPath));
                // Writing to a sibling temp file and then moving it over the target means a failed
                // write leaves the target untouched.
                var tempPath = absPath + ".quaralia-tmp";
                try
                {
                    await File.WriteAllTextAsync(tempPath, content, encoding, _cts.Token);
                    // If the window closed during the write, the temp file is removed and the
                    // target stays as it was.
                    if (!IsLoaded || _cts.IsCancellationRequested)
                    {
                        try
                        {
                            if (File.Exists(tempPath)) File.Delete(tempPath);
                        }
                        catch { }
                        return;
                    }
                    File.Move(tempPath, absPath, true);
                }
                catch
                {
                    try
                    {
                        if (File.Exists(tempPath)) File.Delete(tempPath);
                    }
                    catch { }
                    throw;
                }

                // Staging comes after the move. If git add fails, the new content stays on disk
                // but the file is not marked resolved.
                var staged = await _gitService.StageFileAsync(item.RelativePath, _workingDirectory);
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                if (!staged)
                {
                    StatusText.Text = "git add failed for " + item.RelativePath + ".";
                    return;
                }

                // Proposed and AcceptedContent both take the written text, so
                // ProposedBox_TextChanged can tell later edits apart from the staged version.
                item.Resolved = true;
                item.Proposed = content;
                item.AcceptedContent = content;
                FileListBox.Items.Refresh();
                UpdateProgress();
                StatusText.Text = "Resolved " + item.RelativePath + ".";
            }
            catch (Exception ex)
            {
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                StatusText.Text = "Accept error: " + ex.Message;
            }
            finally
            {
                // Re-enabled only when the same file is still shown; otherwise the newly selected
                // file's loader controls the button.
                if (IsLoaded && _current == item)
                    AcceptButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Asks git which operation is pending and runs its continue step; with none pending it
        /// tries to drop an autostash instead. Success sets RebaseContinued, whatever the operation
        /// kind, and closes the window. On failure it reloads the conflicts: new ones mean the next
        /// step stopped, and none means the command failed for another reason, which a message box
        /// shows. _isFinishing blocks a second Continue or Abort and makes OnClosing ask before
        /// closing.
        /// </summary>
        private async void Continue_Click(object sender, RoutedEventArgs e)
        {
            if (_isFinishing) return;
            _isFinishing = true;
            ContinueButton.IsEnabled = false;
            AbortButton.IsEnabled = false;
            try
            {
                var kind = await _gitService.GetConflictResolutionKindAsync(_workingDirectory);
                if (!IsLoaded || _cts.IsCancellationRequested) return;

                if (kind == GitService.ConflictResolutionKind.None)
                {
                    await TryFinalizeAutostashAsync();
                    return;
                }

                string commandLabel;
                (bool, string) result;
                if (kind == GitService.ConflictResolutionKind.Rebase)
                {
                    commandLabel = "git rebase --continue";
                    StatusText.Text = "Running " + commandLabel + "...";
                    result = await _gitService.ContinueRebaseAsync(_workingDirectory);
                }
                else if (kind == GitService.ConflictResolutionKind.CherryPick)
                {
                    commandLabel = "git cherry-pick --continue";
                    StatusText.Text = "Running " + commandLabel + "...";
                    result = await _gitService.ContinueCherryPickAsync(_workingDirectory);
                }
                else
                {
                    commandLabel = "git commit (merge)";
                    StatusText.Text = "Running " + commandLabel + "...";
                    result = await _gitService.ContinueMergeAsync(_workingDirectory);
                }
                if (!IsLoaded || _cts.IsCancellationRequested) return;

                if (result.Item1)
                {
                    RebaseContinued = true;
                    // Cleared before Close, so OnClosing does not offer to wait for this finished
                    // operation.
                    _isFinishing = false;
                    StatusText.Text = kind == GitService.ConflictResolutionKind.Rebase ? "Rebase completed."
                        : kind == GitService.ConflictResolutionKind.CherryPick ? "Cherry-pick completed."
                        : "Merge committed.";
                    Close();
                    return;
                }

                // A failed continue cancels any close the user deferred, so the window stays open
                // to show the result.
                _closeAfterCompletion = false;
                await ReloadConflictsAsync();
                if (!IsLoaded || _cts.IsCancellationRequested) return;

                if (_items.Count > 0)
                {
                    StatusText.Text = "More conflicts to resolve: " + result.Item2;
                    // Selects the first file only when nothing is selected. The reload replaces
                    // every item, so the old selection is normally gone by now.
                    if (FileListBox.SelectedIndex < 0)
                        FileListBox.SelectedIndex = 0;
                }
                else
                {
                    MessageBox.Show(this, commandLabel + " failed:\n\n" + result.Item2, "Continue failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    StatusText.Text = "Continue failed: " + result.Item2;
                }
            }
            catch (Exception ex)
            {
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                _closeAfterCompletion = false;
                StatusText.Text = "Continue error: " + ex.Message;
            }
            finally
            {
                // Always clears _isFinishing and sets Continue's enabled state again through
                // UpdateProgress. It then carries out a close that the user deferred in OnClosing.
                _isFinishing = false;
                if (IsLoaded)
                {
                    UpdateProgress();
                    AbortButton.IsEnabled = true;
                }
                if (_closeAfterCompletion && IsLoaded)
                {
                    _closeAfterCompletion = false;
                    Close();
                }
            }
        }

        /// <summary>
        /// Handles Continue when git reports no pending operation. With no stash it closes,
        /// reporting RebaseContinued only if a rebase was seen when the window opened. A top stash
        /// whose message lacks "autostash" needs confirmation before it is dropped. The ref read
        /// here is passed to DropTopStashIfMatchAsync.
        /// </summary>
        private async Task<bool> TryFinalizeAutostashAsync()
        {
            StatusText.Text = "No operation in progress — checking autostash...";
            var top = await _gitService.GetTopStashAsync(_workingDirectory);
            if (!IsLoaded || _cts.IsCancellationRequested) return true;

            if (!top.HasValue)
            {
                RebaseContinued = _rebaseWasInProgressAtOpen;
                _isFinishing = false;
                StatusText.Text = _rebaseWasInProgressAtOpen
                    ? "Conflicts resolved (no stash to drop)."
                    : "Nothing to do — no operation in progress and no stash to drop.";
                Close();
                return true;
            }

            var (stashMessage, stashRef) = top.Value;
            // Case-insensitive match on the stash message; any other stash prompts the user first.
            if (!stashMessage.Contains("autostash", StringComparison.OrdinalIgnoreCase))
            {
                if (MessageBox.Show(this,
                        "No git operation is in progress, but the top stash entry does not look like the autostash from `pull --rebase --autostash`:\n\n"
                        + $"  stash@{{0}}: {stashMessage}\n\n"
                        + "Dropping it cannot be undone. Drop this stash anyway?",
                        "Confirm stash drop", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                {
                    StatusText.Text = "Stash drop cancelled — review `git stash list` manually.";
                    return true;
                }
            }

            var drop = await _gitService.DropTopStashIfMatchAsync(_workingDirectory, stashRef);
            if (!IsLoaded || _cts.IsCancellationRequested) return true;

            if (drop.Item1)
            {
                RebaseContinued = true;
                _isFinishing = false;
                StatusText.Text = "Conflicts resolved (autostash dropped).";
                Close();
                return true;
            }

            // Stays open after a failed drop so the user can read the message.
            _closeAfterCompletion = false;
            MessageBox.Show(this, "Conflicts resolved, but stash drop failed:\n\n" + drop.Item2 + "\n\nReview `git stash list` manually.",
                "Stash drop failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            StatusText.Text = "Stash drop failed: " + drop.Item2;
            return true;
        }

        /// <summary>
        /// Follows the same guard as Continue_Click: detect the pending operation, confirm, run its
        /// abort, and on success set RebaseAborted and close. With nothing pending, it explains how
        /// to undo an autostash pop by hand and keeps the window open.
        /// </summary>
        private async void Abort_Click(object sender, RoutedEventArgs e)
        {
            if (_isFinishing) return;
            _isFinishing = true;
            ContinueButton.IsEnabled = false;
            AbortButton.IsEnabled = false;
            try
            {
                var kind = await _gitService.GetConflictResolutionKindAsync(_workingDirectory);
                if (!IsLoaded || _cts.IsCancellationRequested) return;

                if (kind == GitService.ConflictResolutionKind.None)
                {
                    MessageBox.Show(this,
                        "No git operation is in progress to abort.\n\n"
                        + "If this dialog opened because the autostash pop conflicted after the rebase completed, your conflict resolutions are intact on disk. "
                        + "To discard them and restore the original stash, close this dialog and run:\n\n"
                        + "  git checkout -- <files>\n  git stash pop",
                        "Nothing to abort", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Maps the kind to the word used in the prompts. Any other kind gets a generic
                // word, and further down a failed result without a git call.
                var operation = kind switch
                {
                    GitService.ConflictResolutionKind.Rebase => "rebase",
                    GitService.ConflictResolutionKind.CherryPick => "cherry-pick",
                    GitService.ConflictResolutionKind.Merge => "merge",
                    _ => "operation"
                };

                if (MessageBox.Show(this,
                        "Abort the " + operation + "? All conflict resolutions will be discarded and HEAD will be restored.",
                        "Abort " + operation + "?", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                    return;

                StatusText.Text = "Aborting " + operation + "...";
                (bool, string) result;
                if (kind == GitService.ConflictResolutionKind.Rebase)
                    result = await _gitService.AbortRebaseAsync(_workingDirectory);
                else if (kind == GitService.ConflictResolutionKind.CherryPick)
                    result = await _gitService.AbortCherryPickAsync(_workingDirectory);
                else if (kind == GitService.ConflictResolutionKind.Merge)
                    result = await _gitService.AbortMergeAsync(_workingDirectory);
                else
                    result = (false, "unknown state");
                if (!IsLoaded || _cts.IsCancellationRequested) return;

                if (result.Item1)
                {
                    RebaseAborted = true;
                    _isFinishing = false;
                    // Capitalises the first letter, so "cherry-pick" gives "Cherry-pick aborted."
                    StatusText.Text = $"{char.ToUpper(operation[0])}{operation.Substring(1)} aborted.";
                    Close();
                }
                else
                {
                    _closeAfterCompletion = false;
                    StatusText.Text = "Abort failed: " + result.Item2;
                }
            }
            catch (Exception ex)
            {
                if (!IsLoaded || _cts.IsCancellationRequested) return;
                _closeAfterCompletion = false;
                StatusText.Text = "Abort error: " + ex.Message;
            }
            finally
            {
                _isFinishing = false;
                if (IsLoaded)
                {
                    UpdateProgress();
                    // Turns both buttons back on after any outcome, then carries out a close the
                    // user deferred in OnClosing.
                    ContinueButton.IsEnabled = true;
                    AbortButton.IsEnabled = true;
                }
                if (_closeAfterCompletion && IsLoaded)
                {
                    _closeAfterCompletion = false;
                    Close();
                }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Continue is enabled only when every listed file is resolved or the list is empty.
        /// Example: 2 / 3 resolved keeps it disabled, while 0 files enables it with an empty
        /// progress text.
        /// </summary>
        private void UpdateProgress()
        {
            int total = _items.Count;
            int resolved = _items.Count(i => i.Resolved);
            ProgressText.Text = total == 0 ? "" : $"{resolved} / {total} resolved";
            ContinueButton.IsEnabled = total == 0 || resolved == total;
        }
    }
}
