/*
 * Opens one remote file over SFTP for editing in a TextBox and writes it back through
 * SshClientService, optionally with sudo. Loading runs once the window is shown and sets _loading
 * so that filling the editor does not count as an edit. Edits set _isModified, which drives the
 * Save button, the " *" in the title and the unsaved-changes prompt in OnClosing. _saving blocks a
 * second save and keeps the window open while a write runs, and _closePending lets the Close()
 * that follows a successful prompted save get past the prompt. The same token goes to both SFTP
 * calls and is cancelled when the window closes. Search keeps the case-insensitive match offsets
 * in _matches and refreshes them 300 ms after the last change to the term or the text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia;

public partial class SftpTextEditorWindow : Window
{
    private readonly SshClientService _sshService;
    private readonly SshConnection _connection;
    private readonly string _remotePath;
    private readonly string _fileName;
    private readonly Action? _onSaved;
    /// <summary>
    /// Passed to both the read and the write, and cancelled in OnClosing and on Closed, so SFTP
    /// calls that observe it can stop once the window goes away.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    private string _originalContent = "";
    private bool _isModified;
    private bool _loading;
    private long _fileSize;
    private bool _saving;
    /// <summary>
    /// Set only while a save started from the close prompt is running, so the Close() issued after
    /// it skips the prompt.
    /// </summary>
    private bool _closePending;
    /// <summary>
    /// Start offsets of every occurrence of the search term, with overlaps: "aa" in "aaa" gives 0
    /// and 1.
    /// </summary>
    private List<int> _matches = new();
    private int _currentMatchIndex = -1;
    private readonly DispatcherTimer _searchDebounce;

    public SftpTextEditorWindow(SshClientService sshService, SshConnection connection,
        string remotePath, bool useSudo = false, Action? onSaved = null)
    {
        InitializeComponent();
        _sshService = sshService;
        _connection = connection;
        _remotePath = remotePath;
        _onSaved = onSaved;
        // Keeps the part after the last '/', e.g. "/etc/hosts" gives "hosts"; a path without '/'
        // is used whole.
        _fileName = remotePath.Contains('/') ? remotePath[(remotePath.LastIndexOf('/') + 1)..] : remotePath;
        SudoCheckBox.IsChecked = useSudo;

        StatusConnection.Text = $"{connection.Username}@{connection.Host}";
        UpdateTitle();

        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // The timer stops itself, so each Tick runs one search; callers restart it on every
        // change, so the search runs 300 ms after the last one.
        _searchDebounce.Tick += (_, _) => { _searchDebounce.Stop(); FindAllMatches(); };

        Loaded += async (_, _) =>
        {
            // LoadFileAsync reports its own load errors; anything that still escapes just closes
            // the window.
            try { await LoadFileAsync(); }
            catch (Exception) { Close(); }
        };
        Closed += (_, _) => _cts.Cancel();
    }

    private async Task LoadFileAsync()
    {
        // Setting Editor.Text below raises Editor_TextChanged, which checks this flag so the
        // loaded text is not marked as modified.
        _loading = true;
        try
        {
            var (content, size) = await _sshService.SftpReadFileAsync(_connection.Id, _remotePath, _cts.Token);
            _originalContent = content;
            _fileSize = size;
            Editor.Text = content;
            Editor.IsEnabled = true;
            _isModified = false;
            StatusFileSize.Text = FileHelper.FormatSize(size);
            UpdateTitle();
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Failed to load file:\n\n{ex.Message}", "SFTP Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
        finally
        {
            _loading = false;
        }
    }

    private void UpdateTitle()
    {
        var mod = _isModified ? " *" : "";
        Title = $"{_fileName}{mod} — SFTP Editor";
    }

    private void Editor_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Text set by LoadFileAsync is not a user edit.
        if (_loading) return;
        // Only the first edit updates the button and title; later edits skip it.
        if (!_isModified)
        {
            _isModified = true;
            SaveButton.IsEnabled = true;
            UpdateTitle();
        }
        // Offsets in _matches go stale after an edit, so an open search with a term is re-run
        // through the debounce.
        if (SearchBar.Visibility == Visibility.Visible && !string.IsNullOrEmpty(SearchBox.Text))
        {
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        await SaveAsync();
    }

    /// <summary>
    /// Used by the Ctrl+S shortcut; being async void, it swallows any exception so none escapes to
    /// the dispatcher.
    /// </summary>
    private async void HandleSaveAsync()
    {
        try { await SaveAsync(); }
        catch { /* already surfaced the error inside SaveAsync */ }
    }

    private async Task<bool> SaveAsync()
    {
        // A save requested while another runs returns false without writing.
        if (_saving) return false;
        _saving = true;
        try
        {
            SaveButton.IsEnabled = false;
            var useSudo = SudoCheckBox.IsChecked ?? false;
            // Snapshot taken before the await, because the user can keep typing while the upload
            // runs.
            var content = Editor.Text;
            await _sshService.SftpWriteFileAsync(_connection.Id, _remotePath,
                content, useSudo, _cts.Token);
            _originalContent = content;
            // Size is the UTF-8 byte count of what was sent, so "é" counts as 2 bytes.
            _fileSize = Encoding.UTF8.GetByteCount(_originalContent);
            // If the text changed during the upload, the document stays modified; e.g. typing one
            // character mid-save leaves the Save button enabled.
            _isModified = Editor.Text != content;
            SaveButton.IsEnabled = _isModified;
            StatusFileSize.Text = FileHelper.FormatSize(_fileSize);
            UpdateTitle();
            // A failing callback does not turn a completed write into a failed save.
            try { _onSaved?.Invoke(); } catch { /* best-effort */ }
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Failed to save file:\n\n{ex.Message}", "SFTP Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // The button was disabled for the write; it comes back only if there are edits to
            // save.
            SaveButton.IsEnabled = _isModified;
            return false;
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// OnClosing is async void and WPF reads e.Cancel when the method first returns, so every
    /// branch that keeps the window open sets Cancel before any await.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        // While a save is in flight, keep the window open.
        if (_saving)
        {
            e.Cancel = true;
            return;
        }
        // Second pass: the save below has already resolved the prompt.
        if (_closePending)
        {
            // The prompted save succeeded; cancel pending work and let the close go through.
            _cts.Cancel();
            base.OnClosing(e);
            return;
        }
        if (_isModified)
        {
            var result = MessageBox.Show(this,
                $"Save changes to '{_fileName}'?",
                "Unsaved Changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                return;
            }
            if (result == MessageBoxResult.Yes)
            {
                // Cancel first, then save; on success Close() re-enters OnClosing with
                // _closePending set, and on failure the flag is cleared so the next close attempt
                // prompts again.
                e.Cancel = true;
                _closePending = true;
                if (await SaveAsync())
                    Close();
                else
                    _closePending = false;
                return;
            }
        }
        // Reached when the user chose No or there were no edits.
        _cts.Cancel();
        base.OnClosing(e);
    }

    // ─── Keyboard handling ───────────────────────────────────────

    private void Editor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Modifiers must be exactly Ctrl, so Ctrl+Shift+S is not taken here.
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            // Still consumed when there is nothing to save, so no other handler sees it.
            if (_isModified && !_saving) HandleSaveAsync();
            return;
        }
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            ToggleSearch();
            return;
        }
        // Shift+F3 goes backwards; F3 with any other modifiers goes forwards.
        if (e.Key == Key.F3)
        {
            e.Handled = true;
            if (Keyboard.Modifiers == ModifierKeys.Shift)
                NavigateMatch(-1);
            else
                NavigateMatch(1);
            return;
        }
        // Escape passes through when the search bar is hidden.
        if (e.Key == Key.Escape && SearchBar.Visibility == Visibility.Visible)
        {
            e.Handled = true;
            CloseSearchBar();
            return;
        }

        // Tab / Shift+Tab: single-line indent and outdent without changing focus
        if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            var text = Editor.Text;
            var selStart = Editor.SelectionStart;
            var selLength = Editor.SelectionLength;

            // The selection counts as multi-line when it contains a '\n'.
            if (selLength > 0 && text.IndexOf('\n', selStart, selLength) >= 0)
            {
                // Multi-line selection: indent each line
                IndentLines(selStart, selLength, indent: true);
            }
            else
            {
                // No selection or single-line: insert 4 spaces at caret position
                if (selLength > 0)
                    text = text.Remove(selStart, selLength);
                // The selected text is replaced by 4 spaces and the caret is put after them.
                Editor.Text = text.Insert(selStart, "    ");
                Editor.SelectionStart = selStart + 4;
            }
            return;
        }
        if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.Shift)
        {
            e.Handled = true;
            var selStart = Editor.SelectionStart;
            var selLength = Editor.SelectionLength;

            // On outdent any selection, even within one line, goes through IndentLines.
            if (selLength > 0)
            {
                // Outdent all selected lines
                IndentLines(selStart, selLength, indent: false);
            }
            else
            {
                OutdentCurrentLine();
            }
        }
    }

    /// <summary>
    /// Indents or outdents the lines that intersect the current selection.
    /// </summary>
    private void IndentLines(int selStart, int selLength, bool indent)
    {
        var text = Editor.Text;
        var selEnd = selStart + selLength;

        // Find start of the first line in the selection
        var lineStart = selStart == 0 ? -1 : text.LastIndexOf('\n', selStart - 1);
        lineStart = lineStart < 0 ? 0 : lineStart + 1;

        var result = new StringBuilder();
        result.Append(text, 0, lineStart);

        int pos = lineStart;
        int newSelStart = selStart;
        int newSelEnd = selEnd;

        // A line starting exactly at selEnd is included; e.g. selecting "ab\n" in "ab\ncd" (selEnd
        // 3) indents both lines.
        while (pos <= selEnd && pos < text.Length)
        {
            var lineEnd = text.IndexOf('\n', pos);
            if (lineEnd < 0) lineEnd = text.Length;

            if (indent)
            {
                result.Append("    ");
                result.Append(text, pos, lineEnd - pos);
                // Only the first line begins at or before selStart, so the selection start moves
                // just once.
                if (pos <= selStart)
                    newSelStart += 4;
                newSelEnd += 4;
            }
            else
            {
                var removed = 0;
                // Removes at most 4 leading spaces; tabs and other characters stop the count.
                for (int i = pos; i < text.Length && i < pos + 4 && text[i] == ' '; i++)
                    removed++;

                result.Append(text, pos + removed, lineEnd - pos - removed);
                if (pos <= selStart)
                    newSelStart = Math.Max(lineStart, newSelStart - removed);
                newSelEnd -= removed;
            }

            // The last line has no '\n', so the loop ends there.
            if (lineEnd < text.Length)
            {
                result.Append('\n');
                pos = lineEnd + 1;
            }
            else
            {
                pos = lineEnd + 1;
                break;
            }
        }

        // Appends the unchanged text after the last processed line.
        if (pos < text.Length)
            result.Append(text, pos, text.Length - pos);

        Editor.Text = result.ToString();
        Editor.SelectionStart = Math.Max(0, newSelStart);
        // Clamped so the new selection length is never negative.
        Editor.SelectionLength = Math.Max(0, newSelEnd - newSelStart);
    }

    /// <summary>
    /// Outdents the single line under the caret by up to 4 spaces.
    /// </summary>
    private void OutdentCurrentLine()
    {
        var text = Editor.Text;
        // Nothing to outdent in empty text.
        if (string.IsNullOrEmpty(text)) return;

        var caret = Editor.SelectionStart;
        var lineStart = caret > 0 ? text.LastIndexOf('\n', caret - 1) : -1;
        lineStart = lineStart < 0 ? 0 : lineStart + 1;

        int removed = 0;
        // Counts up to 4 spaces at the start of the caret's line, not at the caret.
        for (int i = lineStart; i < text.Length && i < lineStart + 4 && text[i] == ' '; i++)
            removed++;

        if (removed > 0)
        {
            Editor.Text = text.Remove(lineStart, removed);
            // Caret moves back by the removed count but not before the line start.
            Editor.SelectionStart = Math.Max(lineStart, caret - removed);
        }
    }

    // ─── Status bar ──────────────────────────────────────────────

    private void Editor_SelectionChanged(object sender, RoutedEventArgs e)
    {
        var pos = Editor.SelectionStart;
        var line = Editor.GetLineIndexFromCharacterIndex(pos);
        // A negative line index leaves the position text as it was.
        if (line < 0) return;
        var col = pos - Editor.GetCharacterIndexFromLineIndex(line);
        // Shown 1-based: the first character is "Ln 1, Col 1".
        StatusPosition.Text = $"Ln {line + 1}, Col {col + 1}";
    }

    // ─── Search ──────────────────────────────────────────────────

    private void SearchToggle_Click(object sender, RoutedEventArgs e)
    {
        ToggleSearch();
    }

    private void ToggleSearch()
    {
        if (SearchBar.Visibility == Visibility.Visible)
        {
            CloseSearchBar();
            return;
        }
        SearchBar.Visibility = Visibility.Visible;
        SearchToggle.IsChecked = true;
        SearchBox.Focus();
        // Selecting the old term lets typing replace it.
        SearchBox.SelectAll();
    }

    private void CloseSearchBar()
    {
        SearchBar.Visibility = Visibility.Collapsed;
        SearchToggle.IsChecked = false;
        // Matches are dropped, so F3 does nothing until the next search.
        _matches.Clear();
        _currentMatchIndex = -1;
        MatchCounter.Text = "0/0";
        Editor.Focus();
    }

    private void CloseSearch_Click(object sender, RoutedEventArgs e)
    {
        CloseSearchBar();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            if (Keyboard.Modifiers == ModifierKeys.Shift)
                NavigateMatch(-1);
            else
                NavigateMatch(1);
            return;
        }
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CloseSearchBar();
            return;
        }

        // F3 / Shift+F3 navigate matches even when focus is inside the search box
        if (e.Key == Key.F3)
        {
            e.Handled = true;
            if (Keyboard.Modifiers == ModifierKeys.Shift)
                NavigateMatch(-1);
            else
                NavigateMatch(1);
        }
    }

    private void FindAllMatches()
    {
        _matches.Clear();
        _currentMatchIndex = -1;
        var term = SearchBox.Text;
        if (string.IsNullOrEmpty(term))
        {
            MatchCounter.Text = "0/0";
            return;
        }
        var text = Editor.Text;
        var idx = 0;
        while (idx < text.Length)
        {
            // IndexOf with OrdinalIgnoreCase; the next search starts one past the hit, which is
            // how overlapping matches are found.
            var pos = text.IndexOf(term, idx, StringComparison.OrdinalIgnoreCase);
            if (pos < 0) break;
            _matches.Add(pos);
            idx = pos + 1;
        }
        if (_matches.Count > 0)
        {
            _currentMatchIndex = 0;
            // When the user is typing in the editor, the first match is not selected, so the caret
            // stays where it is.
            if (!Editor.IsKeyboardFocusWithin)
                HighlightCurrentMatch();
        }
        UpdateMatchCounter();
    }

    private void NavigateMatch(int direction)
    {
        if (_matches.Count == 0) return;
        // Wraps around: with 3 matches, +1 from index 2 goes to 0, and -1 from 0 goes to 2.
        _currentMatchIndex += direction;
        if (_currentMatchIndex >= _matches.Count) _currentMatchIndex = 0;
        if (_currentMatchIndex < 0) _currentMatchIndex = _matches.Count - 1;
        // The editor gets focus so the selection set below is visible.
        Editor.Focus();
        HighlightCurrentMatch();
        UpdateMatchCounter();
    }

    private void HighlightCurrentMatch()
    {
        if (_currentMatchIndex < 0 || _currentMatchIndex >= _matches.Count) return;
        var pos = _matches[_currentMatchIndex];
        // The selection spans the length of the current search term.
        var len = SearchBox.Text.Length;
        Editor.SelectionStart = pos;
        Editor.SelectionLength = len;
    }

    private void UpdateMatchCounter()
    {
        if (_matches.Count == 0)
        {
            MatchCounter.Text = "0/0";
            return;
        }
        // Shown 1-based: "1/3" for the first of three matches.
        MatchCounter.Text = $"{_currentMatchIndex + 1}/{_matches.Count}";
    }

    private void PrevMatch_Click(object sender, RoutedEventArgs e) => NavigateMatch(-1);
    private void NextMatch_Click(object sender, RoutedEventArgs e) => NavigateMatch(1);
}
