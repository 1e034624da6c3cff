using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using QuaraLia.Services;
using QuaraLia.Core.Services;

namespace QuaraLia;

public partial class ConflictResolutionWindow : Window
{
    /// <summary>
    /// One row per conflicted path. It holds both stage texts, the editable proposal and the last
    /// staged content, and raises change notifications for the list template.
    /// </summary>
    public sealed class ConflictItem : System.ComponentModel.INotifyPropertyChanged
    {
        public string RelativePath { get; }
        public bool IsBinary { get; set; }
        public string Ours { get; set; } = "";
        public string Theirs { get; set; } = "";
        private string _proposed = "";
        public string Proposed
        {
            get => _proposed;
            set { if (_proposed == value) return; _proposed = value; OnPropertyChanged(nameof(Proposed)); }
        }
        /// <summary>Content last written to disk and staged by Accept; used to detect edits made after acceptance.</summary>
        public string AcceptedContent { get; set; } = "";
        private bool _resolved;
        public bool Resolved
        {
            get => _resolved;
            // Changing Resolved also notifies StatusGlyph and StatusBrush, because both are
            // derived from it and bound in the list template.
            set { if (_resolved == value) return; _resolved = value; OnPropertyChanged(nameof(Resolved)); OnPropertyChanged(nameof(StatusGlyph)); OnPropertyChanged(nameof(StatusBrush)); }
        }

        public string StatusGlyph => Resolved ? "✓" : "!";
        /// <summary>
        /// The theme brushes are looked up on each read. Green or red is used when the resource is
        /// missing or no application exists.
        /// </summary>
        public System.Windows.Media.Brush StatusBrush => Resolved
            ? (Application.Current?.TryFindResource("SuccessBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Green)
            : (Application.Current?.TryFindResource("ErrorBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Red);

        public ConflictItem(string relativePath) { RelativePath = relativePath; }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    private readonly GitService _gitService;
    private readonly string _workingDirectory;
    private readonly string _claudeExePath;
    private readonly ObservableCollection<ConflictItem> _items = new();
    private readonly System.Threading.CancellationTokenSource _cts = new();
    private ConflictItem? _current;
    private bool _isGenerating;
    private bool _isFinishing;
    private bool _rebaseWasInProgressAtOpen;
    private bool _suppressProposedTextChanged;

    // Set when the user asks to close the window while a Continue/Abort git operation is still
    // running and chooses to wait; the operation's finally block then closes the window.
    private bool _closeAfterCompletion;

    public bool RebaseContinued { get; private set; }
    public bool RebaseAborted { get; private set; }

    public ConflictResolutionWindow(GitService gitService, string workingDirectory, string claudeExePath = "claude")
    {
        InitializeComponent();
        _gitService = gitService;
        _workingDirectory = workingDirectory;
        _claudeExePath = claudeExePath;
        FileListBox.ItemsSource = _items;
        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    // Closing a dialog while a git op is running must not cancel the git process — it would leave
    // a rebase in a half-applied state. Only cancel _cts when no operation is in flight, or the
    // user explicitly confirms.
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_isFinishing)
        {
            var result = MessageBox.Show(this,
                "A git operation is still running. Closing now would not cancel the underlying git process and could leave the repo in an inconsistent state. Wait for it to finish?",
                "Operation in progress", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Choosing No falls through to _cts.Cancel and the window closes while git keeps
            // running.
            if (result == MessageBoxResult.Yes)
            {
                e.Cancel = true;
                // If the op is already done by the time we re-check, close immediately — otherwise
                // the Continue/Abort finally block closes the window once the operation completes.
                if (!_isFinishing)
                {
                    // Close is deferred with BeginInvoke because calling Close from inside the
                    // Closing handler that is being cancelled would not take effect.
                    Dispatcher.BeginInvoke(new Action(() => Close()));
                }
                else
                {
                    _closeAfterCompletion = true;
                }
                return;
            }
        }
        // Cancelling makes every pending await bail out at its IsCancellationRequested check and
        // stops a running CLI call.
        _cts.Cancel();
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Detect rebase early so the labels are correct from the start.
            // Semantics flip during rebase: HEAD (Ours via :2:) is the upstream branch being rebased
            // onto, and the replayed commit is :3:. Show that distinction in labels, and tell the
            // Cognit prompt about the inverted semantics so it produces the right kind of merge.
            try { _rebaseWasInProgressAtOpen = await _gitService.IsRebaseInProgressAsync(_workingDirectory); }
            catch { _rebaseWasInProgressAtOpen = false; }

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

            await ReloadConflictsAsync();
            if (_items.Count > 0)
            {
                FileListBox.SelectedIndex = 0;
            }
            UpdateProgress();
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("ConflictResolution", $"Loaded failed: {ex.GetType().Name}: {ex.Message}");
            if (IsLoaded) StatusText.Text = "Init error: " + ex.Message;
        }
    }

    private async Task ReloadConflictsAsync()
    {
        try
        {
            StatusText.Text = "Loading conflicts...";
            var paths = await _gitService.GetConflictedFilesAsync(_workingDirectory);
            // The list is left untouched when the window closed during the git call.
            if (!IsLoaded || _cts.IsCancellationRequested) return;

            _items.Clear();
            foreach (var p in paths)
            {
                _items.Add(new ConflictItem(p));
            }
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

    private async void FileListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (FileListBox.SelectedItem is not ConflictItem item)
        {
            _current = null;
            OursBox.Text = "";
            TheirsBox.Text = "";
            ProposedBox.Text = "";
            return;
        }
        _current = item;
        await LoadFileVersionsAsync(item);
    }

    private async Task LoadFileVersionsAsync(ConflictItem item)
    {
        try
        {
            StatusText.Text = "Loading versions of " + item.RelativePath + "...";
            // Binary files can't be shown or merged as text. We surface binary as a friendly
            // placeholder and disable Accept/Generate so corruption can't be produced by accident.
            item.IsBinary = await _gitService.IsConflictBinaryAsync(_workingDirectory, item.RelativePath);
            // Each await may finish after the window closed or was cancelled. UI updates are
            // skipped then, because the controls may be gone.
            if (!IsLoaded || _cts.IsCancellationRequested || !ReferenceEquals(_current, item)) return;
            ApplyBinaryUiState(item);

            // Even for binary files we still show *something* in Ours/Theirs panes — a placeholder is
            // better than a blank pane that the user assumes failed. Generate is disabled for binary,
            // so a Cognit iteration can't ruin the placeholder text.
            if (item.IsBinary)
            {
                const string binaryPlaceholder = "(binary file — preview not shown; use 'Use Ours' or 'Use Theirs')";
                item.Ours = binaryPlaceholder;
                item.Theirs = binaryPlaceholder;
                OursBox.Text = binaryPlaceholder;
                TheirsBox.Text = binaryPlaceholder;
                // The flag is set before every programmatic Text set and cleared in finally. If an
                // exception left it set, user typing would stop syncing to Proposed.
                _suppressProposedTextChanged = true;
                try
                {
                    ProposedBox.Text = binaryPlaceholder;
                }
                finally
                {
                    _suppressProposedTextChanged = false;
                }
                StatusText.Text = $"{item.RelativePath} is binary — choose Use Ours or Use Theirs.";
                return;
            }

            // Stage 2 is the HEAD side ("Ours") and stage 3 the other side ("Theirs"). The UI calls
            // them "Ours" and "Theirs", which the Cognit prompt describes in the same words.
            var ours = await _gitService.GetConflictStageAsync(_workingDirectory, item.RelativePath, 2) ?? "";
            if (!IsLoaded || _cts.IsCancellationRequested) return;
            // Stages are fetched in sequence with a check between them, so a close between the two
            // calls stops before the second.
            var theirs = await _gitService.GetConflictStageAsync(_workingDirectory, item.RelativePath, 3) ?? "";
            if (!IsLoaded || _cts.IsCancellationRequested || !ReferenceEquals(_current, item)) return;
            item.Ours = ours;
            item.Theirs = theirs;
            OursBox.Text = ours;
            TheirsBox.Text = theirs;
            _suppressProposedTextChanged = true;
            try
            {
                ProposedBox.Text = item.Proposed ?? "";
            }
            finally
            {
                _suppressProposedTextChanged = false;
            }

            // U+FFFD shows up when the stage bytes were not valid UTF-8. Accept writes UTF-8, so
            // such a file would be re-encoded.
            if (ours.Contains('\uFFFD') || theirs.Contains('\uFFFD'))
            {
                StatusText.Text = $"{item.RelativePath} loaded — WARNING: file may not be UTF-8; Accept could corrupt it. Prefer Use Ours / Use Theirs.";
            }
            else
            {
                StatusText.Text = $"{item.RelativePath} loaded.";
            }

            // Auto-generate a proposal if empty
            if (string.IsNullOrEmpty(item.Proposed) && !item.Resolved) await GenerateProposalAsync(item);
        }
        catch (Exception ex)
        {
            if (!IsLoaded || _cts.IsCancellationRequested) return;
            StatusText.Text = "Error: " + ex.Message;
        }
    }

    private void ApplyBinaryUiState(ConflictItem item)
    {
        // Binary = no sensible line-level merge. Lock Generate/Accept while still allowing
        // UseOurs/UseTheirs resolutions. Without this, Cognit could attempt to "merge" binary
        // bytes, and Accept could silently coerce them into UTF-8.
        ProposedBox.IsReadOnly = item.IsBinary;
        GenerateButton.IsEnabled = !item.IsBinary;
        AcceptButton.IsEnabled = !item.IsBinary;
    }

    private void ProposedBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Keep item.Proposed in sync with what the user typed, so UpdateProgress and the
        // "is there already a proposal?" check in LoadFileVersionsAsync read the true value.
        // During programmatic sets (GenerateProposalAsync, UseOurs, UseTheirs, loading) we
        // suppress this handler with _suppressProposedTextChanged — otherwise a programmatic set
        // could mark an accepted row as unresolved.
        if (_suppressProposedTextChanged) return;
        if (_current is null) return;
        _current.Proposed = ProposedBox.Text;
        // Editing an accepted row clears Resolved, which disables Continue through UpdateProgress
        // until the row is accepted again. Typing the exact accepted text back in does not
        // re-resolve it.
        if (_current.Resolved && ProposedBox.Text != _current.AcceptedContent)
        {
            _current.Resolved = false;
            FileListBox.Items.Refresh();
            UpdateProgress();
            StatusText.Text = $"{_current.RelativePath} edited after Accept — press Accept again to re-stage.";
        }
    }

    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        if (_current is null || _isGenerating) return;
        // Re-Generate always invokes Cognit again per user intent; we still surface the prior
        // Proposed in the textbox which the user can accept/discard before the new one lands.
        await GenerateProposalAsync(_current);
    }

    private async Task GenerateProposalAsync(ConflictItem item)
    {
        // The flag blocks both the button and auto-generation on selection from starting a second
        // CLI run at the same time.
        if (_isGenerating) return;
        _isGenerating = true;
        GenerateButton.IsEnabled = false;
        GeneratingText.Visibility = Visibility.Visible;
        StatusText.Text = $"Cognit (separate session) is proposing a merge for {item.RelativePath}...";

        try
        {
            var prompt = BuildMergePrompt(item);

            // Run the CLI with the prompt as an argument, with its tools disabled
            var output = await RunClaudeAsync(prompt, "", _cts.Token);

            if (!IsLoaded || _cts.IsCancellationRequested) return;

            // Preserve trailing-newline exactly: some build tools treat an accidental newline strip
            // as a meaningful diff, so we restore the EOL if either incoming side ended with '\n'.
            // If neither ends with '\n' we leave it strip-trimmed.
            bool wantsTrailingNewline = (item.Ours.Length > 0 && item.Ours[^1] == '\n') ||
                                        (item.Theirs.Length > 0 && item.Theirs[^1] == '\n');

            // CRLF detection: if the file is predominantly CRLF, envelope the proposal with
            // CRLF too so the diff introduced by Cognit doesn't mask as every-line-touched.
            bool wantsCrlf = DetectCrlfFromDiskOrStage(item);

            // Trailing whitespace and newlines are trimmed first so the single EOL below is the
            // only one. For example, "x\n\n" becomes "x" and then "x\n" when a side ended with
            // '\n'.
            output = StripCodeFences(output.TrimEnd('\r', '\n', ' ', '\t'), item.RelativePath).TrimEnd('\r', '\n', ' ', '\t');

            if (wantsCrlf)
            {
                // Collapsing CRLF to LF before expanding means a reply that already mixes CRLF and
                // LF ends up uniformly CRLF. Expanding without the first Replace would turn "\r\n"
                // into "\r\r\n".
                output = output.Replace("\r\n", "\n").Replace("\n", "\r\n");
            }

            // Re-add the trailing EOL, if requested.
            if (wantsTrailingNewline && output.Length > 0)
            {
                output += wantsCrlf ? "\r\n" : "\n";
            }

            // An empty or whitespace-only reply leaves item.Proposed and the box unchanged, so
            // manual edits survive a failed generation.
            if (string.IsNullOrWhiteSpace(output))
            {
                StatusText.Text = "Cognit returned empty merge — keeping your manual edits.";
                return;
            }

            item.Proposed = output;
            // The user may have selected another file while the CLI ran. The proposal is still
            // stored on its own item, but the box is only overwritten when that item is still
            // shown.
            if (ReferenceEquals(_current, item))
            {
                // Programmatic set — suppress TextChanged so the item isn't marked unresolved.
                _suppressProposedTextChanged = true;
                try { ProposedBox.Text = output; }
                finally { _suppressProposedTextChanged = false; }
            }
            StatusText.Text = $"Proposal ready for {item.RelativePath}. Review, edit if needed, and Accept.";
        }
        catch (OperationCanceledException)
        {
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
            _isGenerating = false;
            if (IsLoaded)
            {
                // Generate is re-enabled even for a binary file here. The next selection runs
                // ApplyBinaryUiState again.
                GenerateButton.IsEnabled = true;
                GeneratingText.Visibility = Visibility.Collapsed;
            }
        }
    }

    private string BuildMergePrompt(ConflictItem item)
    {
        var ours = TruncateForPrompt(item.Ours);
        var theirs = TruncateForPrompt(item.Theirs);

        // During `git rebase`, the role labels flip: HEAD is the upstream branch being rebased
        // onto (the new base). The Cognit prompt needs to know which side is which so its
        // merge decisions match git's actual semantics. Wrong direction = "local wins" when
        // the user expects "upstream wins", which is a real footgun.
        var oursLabel = _rebaseWasInProgressAtOpen
            ? "OURS (the upstream branch being rebased onto — the new base)"
            : "OURS (current branch, HEAD)";
        var theirsLabel = _rebaseWasInProgressAtOpen
            ? "THEIRS (the user's local commit being replayed on top of upstream)"
            : "THEIRS (incoming from upstream)";

        return $"""
You are resolving a git merge conflict in file: {item.RelativePath}

Two versions of this file exist:
- {oursLabel}
- {theirsLabel}

Your job: produce a merged file that preserves the intent of BOTH sides.
Rules:
- Output ONLY the merged file content. No markdown fences, no commentary, no explanation.
- Preserve the file's syntax — do not introduce conflict markers (<<<<<<<, =======, >>>>>>>).
- If the changes are independent, include both. If they conflict semantically, prefer the broader/safer choice and keep both behaviours where possible.

=== OURS ===
{ours}
=== END OURS ===

=== THEIRS ===
{theirs}
=== END THEIRS ===

Now output the merged file:
""";
    }

    private static bool HasMostlyCrlf(string s)
    {
        int crlf = 0, lf = 0;
        for (int i = 0; i < s.Length; i++)
        {
            // A '\n' counts as CRLF only when the character before it is '\r'. A lone '\r' is not
            // counted. For "a\r\nb\nc\r\n" there are 2 CRLF and 1 LF, so the result is true.
            if (s[i] == '\n') { if (i > 0 && s[i-1] == '\r') crlf++; else lf++; }
        }
        // A tie, including a string with no newlines, counts as not CRLF.
        return crlf > lf;
    }

    /// <summary>Determine if the merged output ought to be CRLF-encoded. Prefer the file on disk
    /// (authoritative for the user's intent); fall back to the conflict stages if the file doesn't
    /// exist yet or can't be read.</summary>
    private bool DetectCrlfFromDiskOrStage(ConflictItem item)
    {
        try
        {
            var path = Path.GetFullPath(Path.Combine(_workingDirectory, item.RelativePath));
            if (File.Exists(path))
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Only the first 256 KiB is sampled. A file longer than that is judged by its
                // head.
                var buf = new byte[Math.Min(fs.Length, 256 * 1024)];
                int read = fs.Read(buf, 0, buf.Length);
                int crlf = 0, lf = 0;
                for (int i = 0; i < read; i++)
                {
                    if (buf[i] == '\n') { if (i > 0 && buf[i-1] == '\r') crlf++; else lf++; }
                }
                // If the file has no newlines, the disk copy gives no answer and the conflict
                // stages decide instead.
                if (crlf + lf > 0) return crlf > lf;
            }
        }
        catch { }
        // The stage check uses Ours and falls back to Theirs only when Ours is empty.
        return HasMostlyCrlf(item.Ours.Length > 0 ? item.Ours : item.Theirs);
    }

    private static bool HasUtf8Bom(string filePath)
    {
        // Preserve a pre-existing BOM so repos with BOM-checked rules (rare, some Windows tooling)
        // don't suddenly start failing simply because the merge dropped it. git itself never
        // requires BOMs, but there's no harm in carrying forward what the user already had.
        if (!File.Exists(filePath)) return false;
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            Span<byte> b = stackalloc byte[3];
            // A file shorter than three bytes reads fewer than 3 bytes and counts as having no
            // BOM.
            return fs.Read(b) == 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF;
        }
        catch { return false; }
    }

    private static string TruncateForPrompt(string content, int maxChars = 60000)
    {
        if (content.Length <= maxChars) return content;
        // The cut falls at exactly maxChars characters, which may split a line or a surrogate
        // pair. The marker tells the model the text is incomplete.
        return content[..maxChars] + "\n... (truncated)";
    }

    private static string StripCodeFences(string text, string? relativePath = null)
    {
        if (string.IsNullOrEmpty(text)) return text;

        // Markdown files legitimately use ``` fences (docs, READMEs, tutorials). Stripping the
        // first/last fence there would silently corrupt the merged content, so skip stripping for
        // known markdown extensions.
        if (!string.IsNullOrEmpty(relativePath))
        {
            var ext = Path.GetExtension(relativePath).ToLowerInvariant();
            if (ext is ".md" or ".markdown" or ".mdx") return text;
        }

        var lines = text.Split('\n');
        // Single-line text cannot be wrapped in fences.
        if (lines.Length < 2) return text;

        // Only strip when the entire body is wrapped in a single fence — not when a fence appears
        // mid-document (which would indicate the output is legitimately markdown or text).
        var firstTrimmed = lines[0].TrimStart();
        var lastTrimmed = lines[^1].TrimEnd();
        // Stripping needs an opening line starting with ``` (a language tag is allowed) and a
        // closing line of exactly ```. Input that arrives trimmed ends on the fence line, so this
        // check matches it.
        if (!firstTrimmed.StartsWith("```") || lastTrimmed != "```") return text;

        // This drops the first and last lines only. For "```cs\na\nb\n```" the result is "a\nb".
        return string.Join('\n', lines, 1, lines.Length - 2);
    }

    private async Task<string> RunClaudeAsync(string prompt, string stdinInput, System.Threading.CancellationToken ct)
    {
        // The linked token fires on window cancellation or after three minutes, whichever comes
        // first.
        using var timeoutCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromMinutes(3));
        var linkedCt = timeoutCts.Token;
        var psi = new ProcessStartInfo
        {
            FileName = _claudeExePath,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
            WorkingDirectory = _workingDirectory
        };
        // ArgumentList quotes each argument separately, so the prompt with its newlines and quotes
        // reaches the CLI as one argument without manual escaping.
        psi.ArgumentList.Add("-p");
        psi.ArgumentList.Add(prompt);
        psi.ArgumentList.Add("--max-turns");
        psi.ArgumentList.Add("1");
        psi.ArgumentList.Add("--output-format");
        psi.ArgumentList.Add("text");
        psi.ArgumentList.Add("--disallowed-tools");
        psi.ArgumentList.Add("Bash,Read,Write,Edit,Glob,Grep,WebFetch,WebSearch,TodoWrite,Task,SlashCommand,NotebookEdit");

        using var process = Process.Start(psi)
            ?? throw new InvalidOperationException($"Failed to start Claude CLI at '{_claudeExePath}'");
        try
        {
            // Both streams are read at the same time before waiting for exit. Reading them one
            // after the other could deadlock once the child fills the other pipe.
            var outTask = process.StandardOutput.ReadToEndAsync(linkedCt);
            var errTask = process.StandardError.ReadToEndAsync(linkedCt);

            if (!string.IsNullOrEmpty(stdinInput))
            {
                await process.StandardInput.WriteAsync(stdinInput.AsMemory(), linkedCt);
            }
            // Stdin is closed even when empty so the child does not wait for input.
            process.StandardInput.Close();

            await Task.WhenAll(outTask, errTask);
            // The cancellable wait lets `_cts.Cancel()` or the timeout interrupt a child that
            // closed its streams but never exits.
            await process.WaitForExitAsync(linkedCt);

            var output = outTask.Result;
            var err = errTask.Result;
            // A nonzero exit throws with stderr, or with stdout when stderr is blank. Output from
            // a failed run is never used as a proposal.
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"Claude exited {process.ExitCode}: {(string.IsNullOrWhiteSpace(err) ? output : err)}");
            return output;
        }
        finally
        {
            // Kill child if still alive — cleanup on cancel / exception.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
        }
    }

    private async void UseOurs_Click(object sender, RoutedEventArgs e)
    {
        if (_current is null) return;
        // Binary items skip the text box entirely and resolve at once through git, with no Accept
        // step.
        if (_current.IsBinary) { await ResolveBinarySideAsync(_current, "ours"); return; }
        _suppressProposedTextChanged = true;
        try { ProposedBox.Text = _current.Ours; }
        finally { _suppressProposedTextChanged = false; }
        // Proposed is set by hand because the suppressed TextChanged handler would not copy the
        // box into it.
        _current.Proposed = _current.Ours;
        StatusText.Text = $"Filled with OURS for {_current.RelativePath}. Press Accept to write.";
    }

    private async void UseTheirs_Click(object sender, RoutedEventArgs e)
    {
        if (_current is null) return;
        if (_current.IsBinary) { await ResolveBinarySideAsync(_current, "theirs"); return; }
        _suppressProposedTextChanged = true;
        try { ProposedBox.Text = _current.Theirs; }
        finally { _suppressProposedTextChanged = false; }
        _current.Proposed = _current.Theirs;
        StatusText.Text = $"Filled with THEIRS for {_current.RelativePath}. Press Accept to write.";
    }

    private async Task ResolveBinarySideAsync(ConflictItem item, string side /* "ours" | "theirs" */)
    {
        // Binary path: not text-edited via the box, so skip the write+stage and let git check out
        // the chosen side directly. This keeps binary bytes untouched and avoids the
        // invalid-UTF-8 corruption risk.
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
            // For binary items Proposed holds the placeholder text, so AcceptedContent records
            // that rather than any file bytes. Nothing is written through the text box here.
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
            if (IsLoaded) { UseOursButton.IsEnabled = true; UseTheirsButton.IsEnabled = true; }
        }
    }

    private async void Accept_Click(object sender, RoutedEventArgs e)
    {
        if (_current is null) return;
        var item = _current;
        var content = ProposedBox.Text;

        // An empty proposal for a non-empty conflict is almost always a mistake, so confirm first.
        if (string.IsNullOrEmpty(content) && item.Ours.Length + item.Theirs.Length > 0)
        {
            var confirm = System.Windows.MessageBox.Show(this,
                "Proposed merge is empty. Write an empty file? (this is rare and usually wrong)",
                "Empty merge", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.OK) return;
        }

        try
        {
            AcceptButton.IsEnabled = false;
            StatusText.Text = $"Writing {item.RelativePath}...";

            var root = Path.GetFullPath(_workingDirectory);
            var absPath = Path.GetFullPath(Path.Combine(root, item.RelativePath));
            // The trailing separator in the prefix stops a sibling like "repo2" matching root
            // "repo". The comparison ignores case. A path equal to the root itself also fails this
            // check.
            if (!absPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                // Defence-in-depth: reject any path that resolves outside the working directory.
                StatusText.Text = $"Rejected: {item.RelativePath} resolves outside the working directory.";
                return;
            }

            var dir = Path.GetDirectoryName(absPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // The bool passed to UTF8Encoding decides whether a BOM is emitted. It is true only
            // when the file on disk already starts with EF BB BF, so an existing BOM is carried
            // over and never added.
            var utf8NoBom = new System.Text.UTF8Encoding(HasUtf8Bom(absPath));
            // Atomic write via .tmp + rename so a cancel or crash mid-write never leaves the file
            // truncated on disk with git already reporting it as "resolved".
            var tempPath = absPath + ".quaralia-tmp";
            try
            {
                await File.WriteAllTextAsync(tempPath, content, utf8NoBom, _cts.Token);
                // The write itself can be cancelled by _cts, which throws into the catch below.
                // This check covers a close that lands after the write finished but before the
                // move.
                if (!IsLoaded || _cts.IsCancellationRequested)
                {
                    // Window closed between write begin and commit — discard the temp rather than
                    // leave a partial write that survives as `.quaralia-tmp` clutter.
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                    return;
                }
                // overwrite: true replaces the conflicted file in one move. The temp file sits
                // beside the target so the move stays on the same volume.
                File.Move(tempPath, absPath, overwrite: true);
            }
            catch
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                throw;
            }

            // git add marks the path as resolved (stage 0)
            var ok = await _gitService.StageFileAsync(item.RelativePath, _workingDirectory);
            if (!IsLoaded || _cts.IsCancellationRequested) return;
            if (!ok)
            {
                StatusText.Text = $"git add failed for {item.RelativePath}.";
                return;
            }

            // Resolved is set only after git add succeeds. A failed add leaves the row marked
            // unresolved, even though the file on disk already holds the new content.
            item.Resolved = true;
            item.Proposed = content;
            // AcceptedContent records exactly what was staged. ProposedBox_TextChanged compares
            // against it to undo Resolved when the user edits afterwards.
            item.AcceptedContent = content;
            FileListBox.Items.Refresh();
            UpdateProgress();
            StatusText.Text = $"Resolved {item.RelativePath}.";
        }
        catch (Exception ex)
        {
            if (!IsLoaded || _cts.IsCancellationRequested) return;
            StatusText.Text = "Accept error: " + ex.Message;
        }
        finally
        {
            if (IsLoaded) AcceptButton.IsEnabled = true;
        }
    }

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

            // With no rebase, merge or cherry-pick in progress, Continue falls back to handling a
            // leftover autostash.
            if (kind == GitService.ConflictResolutionKind.None)
            {
                await TryFinalizeAutostashAsync();
                return;
            }

            string commandLabel;
            (bool Success, string Message) result;
            if (kind == GitService.ConflictResolutionKind.Rebase)
            {
                commandLabel = "git rebase --continue";
                StatusText.Text = $"Running {commandLabel}...";
                result = await _gitService.ContinueRebaseAsync(_workingDirectory);
            }
            else if (kind == GitService.ConflictResolutionKind.CherryPick)
            {
                commandLabel = "git cherry-pick --continue";
                StatusText.Text = $"Running {commandLabel}...";
                result = await _gitService.ContinueCherryPickAsync(_workingDirectory);
            }
            else
            {
                commandLabel = "git commit (merge)";
                StatusText.Text = $"Running {commandLabel}...";
                result = await _gitService.ContinueMergeAsync(_workingDirectory);
            }
            if (!IsLoaded || _cts.IsCancellationRequested) return;

            if (result.Success)
            {
                // RebaseContinued is set for merge and cherry-pick as well, not only for rebase.
                RebaseContinued = true;
                // Clear _isFinishing before closing so OnClosing doesn't prompt about a running operation.
                _isFinishing = false;
                StatusText.Text = kind == GitService.ConflictResolutionKind.Rebase
                    ? "Rebase completed."
                    : kind == GitService.ConflictResolutionKind.CherryPick
                        ? "Cherry-pick completed."
                        : "Merge committed.";
                Close();
                return;
            }

            // On failure a pending close request is dropped so the user sees the outcome.
            _closeAfterCompletion = false;
            // Conflicts are reloaded because a rebase --continue can stop again on the next commit
            // with new conflicted files.
            await ReloadConflictsAsync();
            if (!IsLoaded || _cts.IsCancellationRequested) return;

            if (_items.Count > 0)
            {
                StatusText.Text = $"More conflicts to resolve: {result.Message}";
                if (FileListBox.SelectedIndex < 0)
                {
                    FileListBox.SelectedIndex = 0;
                }
            }
            else
            {
                // No conflicts left — surface the real git error instead of a dead-end dialog.
                System.Windows.MessageBox.Show(
                    this,
                    $"{commandLabel} failed:\n\n{result.Message}",
                    "Continue failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                StatusText.Text = $"Continue failed: {result.Message}";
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
            // Continue is not re-enabled directly here. UpdateProgress enables it only when every
            // item is resolved or the list is empty.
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

    private async Task<bool> TryFinalizeAutostashAsync()
    {
        StatusText.Text = "No operation in progress — checking autostash...";
        var top = await _gitService.GetTopStashAsync(_workingDirectory);
        if (!IsLoaded || _cts.IsCancellationRequested) return true;
        if (top is null)
        {
            // With no stash left, the result still reports continued when the dialog opened during
            // a rebase.
            RebaseContinued = _rebaseWasInProgressAtOpen;
            _isFinishing = false;
            StatusText.Text = _rebaseWasInProgressAtOpen
                ? "Conflicts resolved (no stash to drop)."
                : "Nothing to do — no operation in progress and no stash to drop.";
            Close();
            return true;
        }
        var (topRef, topSha) = top.Value;

        // A top stash labelled as an autostash is dropped directly; any other entry needs the
        // user's confirmation first.
        var labelLooksLikeAutostash = topRef.Contains("autostash", StringComparison.OrdinalIgnoreCase);
        if (!labelLooksLikeAutostash)
        {
            var proceed = System.Windows.MessageBox.Show(this,
                $"No git operation is in progress, but the top stash entry does not look like the autostash from `pull --rebase --autostash`:\n\n" +
                $"  stash@{{0}}: {topRef}\n\n" +
                $"Dropping it cannot be undone. Drop this stash anyway?",
                "Confirm stash drop", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (proceed != MessageBoxResult.OK)
            {
                StatusText.Text = "Stash drop cancelled — review `git stash list` manually.";
                return true;
            }
        }

        // The SHA read earlier is passed along so the drop can be tied to the entry the user saw.
        var (ok, dropMsg) = await _gitService.DropTopStashIfMatchAsync(_workingDirectory, topSha);
        if (!IsLoaded || _cts.IsCancellationRequested) return true;
        if (ok)
        {
            RebaseContinued = true;
            _isFinishing = false;
            StatusText.Text = "Conflicts resolved (autostash dropped).";
            Close();
            return true;
        }

        // After a failed drop the window stays open so the message can be read.
        _closeAfterCompletion = false;
        System.Windows.MessageBox.Show(this,
            "Conflicts resolved, but stash drop failed:\n\n" + dropMsg + "\n\nReview `git stash list` manually.",
            "Stash drop failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        StatusText.Text = "Stash drop failed: " + dropMsg;
        return true;
    }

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
                // No operation in progress — any abort command here would error out, so explain
                // how to discard the resolutions manually instead.
                System.Windows.MessageBox.Show(this,
                    "No git operation is in progress to abort.\n\n" +
                    "If this dialog opened because the autostash pop conflicted after the rebase completed, " +
                    "your conflict resolutions are intact on disk. To discard them and restore the original " +
                    "stash, close this dialog and run:\n\n  git checkout -- <files>\n  git stash pop",
                    "Nothing to abort", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The label is also used to build the status text, which upper-cases its first letter.
            // It is never empty.
            string operationLabel = kind switch
            {
                GitService.ConflictResolutionKind.Rebase => "rebase",
                GitService.ConflictResolutionKind.CherryPick => "cherry-pick",
                GitService.ConflictResolutionKind.Merge => "merge",
                _ => "operation"
            };

            if (System.Windows.MessageBox.Show(this,
                $"Abort the {operationLabel}? All conflict resolutions will be discarded and HEAD will be restored.",
                $"Abort {operationLabel}?",
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.OK)
            {
                return;
            }

            StatusText.Text = $"Aborting {operationLabel}...";
            (bool Success, string Message) result = kind switch
            {
                GitService.ConflictResolutionKind.Rebase => await _gitService.AbortRebaseAsync(_workingDirectory),
                GitService.ConflictResolutionKind.CherryPick => await _gitService.AbortCherryPickAsync(_workingDirectory),
                GitService.ConflictResolutionKind.Merge => await _gitService.AbortMergeAsync(_workingDirectory),
                _ => (false, "unknown state"),
            };
            if (!IsLoaded || _cts.IsCancellationRequested) return;

            if (result.Success)
            {
                // RebaseAborted is set for any aborted operation kind.
                RebaseAborted = true;
                _isFinishing = false;
                StatusText.Text = $"{char.ToUpper(operationLabel[0])}{operationLabel[1..]} aborted.";
                Close();
            }
            else
            {
                _closeAfterCompletion = false;
                StatusText.Text = $"Abort failed: {result.Message}";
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
                ContinueButton.IsEnabled = true;
                AbortButton.IsEnabled = true;
            }
            // Honour a close request made while the abort was running.
            if (_closeAfterCompletion && IsLoaded)
            {
                _closeAfterCompletion = false;
                Close();
            }
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void UpdateProgress()
    {
        var total = _items.Count;
        // Only the Resolved flag is counted. A row edited after Accept counts as pending again.
        var done = _items.Count(i => i.Resolved);
        ProgressText.Text = total == 0 ? "" : $"{done} / {total} resolved";
        // An empty list enables Continue so an operation with no remaining conflicts can still be
        // continued.
        ContinueButton.IsEnabled = total == 0 || done == total;
    }
}
