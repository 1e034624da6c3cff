using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

public class FullProjectReviewDialogViewModel : ViewModelBase
{
    private readonly List<ProjectInfo> _allProjects;
    private readonly List<ProjectInfo> _defaultProjects;
    private ProjectInfo? _selectedProject;

    /// <summary>
    /// Whether a review (of ANY kind) is already running for the project at the
    /// given path. May be left null.
    /// </summary>
    public Func<string, bool>? IsProjectReviewActive { get; set; }

    /// <summary>Which review the operator is starting. Defaults to Full Project Review.</summary>
    public AuditKind Kind { get; }

    /// <summary>Dialog header text, selected by <see cref="Kind"/>.</summary>
    public string HeaderText => Kind switch
    {
        AuditKind.Security      => "Security Audit",
        AuditKind.Performance   => "Performance Audit",
        AuditKind.Completeness  => "Completeness Audit",
        AuditKind.Legal         => "Legal Audit",
        _                       => "Full Project Review",
    };

    /// <summary>Legacy alias retained for callers that still bind <c>Title</c>.</summary>
    public string Title => HeaderText;

    /// <summary>Body subtitle, selected by <see cref="Kind"/>.</summary>
    public string Subtitle => Kind switch
    {
        AuditKind.Security      => "Choose the project to audit for security issues — no open chat tab required.",
        AuditKind.Performance   => "Choose the project to audit for performance — no open chat tab required.",
        AuditKind.Completeness  => "Choose the project to audit for missing capabilities — no open chat tab required.",
        AuditKind.Legal         => "Choose the project to audit for legal/licence compliance — no open chat tab required.",
        _                       => "Choose the project to review — no open chat tab required.",
    };

    /// <summary>Backwards-compatible two-arg overload — defaults to a Full Project Review.</summary>
    public FullProjectReviewDialogViewModel(
        IEnumerable<ProjectInfo> allProjects,
        IEnumerable<ProjectInfo> defaultProjects)
        : this(allProjects, defaultProjects, AuditKind.Bugs) { }

    public ObservableCollection<ProjectInfo> FilteredProjects { get; } = new();

    private string _searchText = "";
    private string _statusMessage = "";

    public FullProjectReviewDialogViewModel(
        IEnumerable<ProjectInfo> allProjects,
        IEnumerable<ProjectInfo> defaultProjects,
        AuditKind kind)
    {
        // Inputs are snapshotted. Null sequences become empty lists, so the dialog opens with an
        // empty list instead of failing.
        _allProjects = allProjects?.ToList() ?? new List<ProjectInfo>();
        _defaultProjects = defaultProjects?.ToList() ?? new List<ProjectInfo>();
        Kind = kind;

        ApplyFilter();
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null becomes "", and the list is rebuilt only when the text actually changes.
            if (SetProperty(ref _searchText, value ?? ""))
                ApplyFilter();
        }
    }

    public ProjectInfo? SelectedProject
    {
        get => _selectedProject;
        set
        {
            if (SetProperty(ref _selectedProject, value))
            {
                // A new pick clears any earlier "select a project" or "already running" message.
                StatusMessage = "";
                OnPropertyChanged(nameof(CanStart));
                OnPropertyChanged(nameof(SelectedProjectPath));
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value ?? "");
    }

    public string? SelectedProjectPath => _selectedProject?.Path;

    public bool CanStart => !string.IsNullOrWhiteSpace(_selectedProject?.Path);

    private void ApplyFilter()
    {
        // A query that is empty after trimming shows only the defaults. Otherwise all projects are
        // searched by name or path, case-insensitively, so "  api " matches "MyApi".
        var query = _searchText.Trim();
        IEnumerable<ProjectInfo> source;
        if (!string.IsNullOrEmpty(query))
        {
            source = _allProjects.Where(p =>
                (p.Name?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
                || (p.Path?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false));
        }
        else
        {
            source = _defaultProjects;
        }

        // The selection is restored only if it is still listed. Reassigning is a no-op unless the
        // field changed while the list was rebuilt. A selection filtered out of view is left as it
        // was.
        var previous = _selectedProject;
        FilteredProjects.Clear();
        foreach (var p in source)
            FilteredProjects.Add(p);

        if (previous is not null && FilteredProjects.Contains(previous))
            SelectedProject = previous;
    }

    /// <summary>
    /// Pre-seeds <see cref="SelectedProject"/> from the existing
    /// chat tab working directory if we can match it to one of the
    /// projects in the dropdown. Avoids making the user re-pick the
    /// project when they're already in a project tab.
    /// </summary>
    public void PreselectByPath(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;

        // The visible list is tried first, then every project. A match outside the current filter
        // is put at the top so the selection is shown.
        var match = FilteredProjects.FirstOrDefault(p =>
            PathHelper.PathEqualsSafe(p.Path, path))
            ?? _allProjects.FirstOrDefault(p => PathHelper.PathEqualsSafe(p.Path, path));

        if (match is not null)
        {
            if (!FilteredProjects.Contains(match))
                FilteredProjects.Insert(0, match);
            SelectedProject = match;
        }
    }

    public void SelectBrowsedFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;

        var existing = _allProjects.FirstOrDefault(p => PathHelper.PathEqualsSafe(p.Path, path));
        // An unknown folder gets a fresh entry named after its last segment. Trailing separators
        // are trimmed first, so "C:\src\app\" yields "app", not "".
        var project = existing ?? new ProjectInfo
        {
            Path = path,
            Name = System.IO.Path.GetFileName(path.TrimEnd('/', '\\'))
        };

        if (!FilteredProjects.Contains(project))
            FilteredProjects.Insert(0, project);
        SelectedProject = project;
    }

    public bool TryStart()
    {
        var projectPath = SelectedProjectPath;
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            StatusMessage = "Select a project to review.";
            return false;
        }

        // A null check delegate counts as no review running. A blocked start returns false with a
        // message naming this Kind.
        if (IsProjectReviewActive?.Invoke(projectPath) == true)
        {
            StatusMessage = Kind switch
            {
                AuditKind.Security      => "A Security Audit is already running for this project.",
                AuditKind.Performance   => "A Performance Audit is already running for this project.",
                AuditKind.Completeness  => "A Completeness Audit is already running for this project.",
                AuditKind.Legal         => "A Legal Audit is already running for this project.",
                _                       => "A Full Project Review is already running for this project.",
            };
            return false;
        }

        StatusMessage = "";
        return true;
    }
}

/// <summary>
/// Guest-mode change-log card shown when a guest turn changed at least
/// one file. Lists every changed file and carries a Revert action so the
/// operator can discard that turn's edits in one click without leaving the
/// conversation.
///
/// Revert is injected as a delegate; it returns <c>true</c> when every
/// file was restored. On success the card flips to a "Reverted" state and
/// disables the button so a double-click cannot revert twice.
/// </summary>
public sealed class GuestChangeCardViewModel : ViewModelBase
{
    private readonly IReadOnlyList<string> _changedPaths;
    private readonly Func<IReadOnlyList<string>, System.Threading.CancellationToken, System.Threading.Tasks.Task<bool>> _revert;

    private bool _isBusy;
    private bool _isReverted;
    private string? _statusText;

    public GuestChangeCardViewModel(
        IReadOnlyList<string> changedPaths,
        Func<IReadOnlyList<string>, System.Threading.CancellationToken, System.Threading.Tasks.Task<bool>> revert)
    {
        // Null paths become an empty list, which leaves CanRevert false for the card's lifetime.
        _changedPaths = changedPaths ?? Array.Empty<string>();
        _revert = revert ?? throw new ArgumentNullException(nameof(revert));

        // ChangedFiles is filled once here, so later edits to the passed list do not reach it.
        ChangedFiles = new System.Collections.ObjectModel.ObservableCollection<string>(_changedPaths);
        RevertCommand = new AsyncRelayCommand(_ => RevertAsync(), _ => CanRevert);
    }

    /// <summary>Project-relative paths changed by the turn, in capture order.</summary>
    public IReadOnlyList<string> ChangedPaths => _changedPaths;

    /// <summary>Observable list for the WPF <c>ItemsControl</c> binding.</summary>
    public System.Collections.ObjectModel.ObservableCollection<string> ChangedFiles { get; }

    public int ChangedCount => _changedPaths.Count;

    public string HeaderText => $"This guest turn changed {ChangedCount} file{(ChangedCount == 1 ? "" : "s")}:";

    public bool IsBusy
    {
        get => _isBusy;
        private set { if (SetProperty(ref _isBusy, value)) OnPropertyChanged(nameof(CanRevert)); }
    }

    public bool IsReverted
    {
        get => _isReverted;
        private set { if (SetProperty(ref _isReverted, value)) OnPropertyChanged(nameof(CanRevert)); }
    }

    /// <summary>True while the revert button should be enabled.</summary>
    public bool CanRevert => !_isBusy && !_isReverted && ChangedCount > 0;

    /// <summary>Result line shown under the list after a revert attempt.</summary>
    public string? StatusText
    {
        get => _statusText;
        private set { if (SetProperty(ref _statusText, value)) OnPropertyChanged(nameof(HasStatus)); }
    }

    public bool HasStatus => !string.IsNullOrEmpty(_statusText);

    public System.Windows.Input.ICommand RevertCommand { get; }

    public async System.Threading.Tasks.Task RevertAsync()
    {
        // This also guards direct calls, so a second call while busy or after success returns
        // without reverting.
        if (!CanRevert) return;

        // Set before the await so the button stays disabled for the whole revert.
        IsBusy = true;
        StatusText = null;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the setters below raise
            // change notifications there. The revert cannot be cancelled from here.
            var ok = await _revert(_changedPaths, System.Threading.CancellationToken.None).ConfigureAwait(true);
            if (ok)
            {
                IsReverted = true;
                StatusText = $"Reverted {ChangedCount} file{(ChangedCount == 1 ? "" : "s")} to the pre-turn snapshot.";
            }
            else
            {
                // IsReverted stays false, so the button re-enables and the revert can be retried.
                StatusText = "Revert could not restore every file — see the log.";
            }
        }
        catch (Exception ex)
        {
            // Exceptions become status text instead of escaping the command, and a retry stays
            // possible.
            StatusText = $"Revert failed: {ex.Message}";
        }
        finally
        {
            // Runs on every path, so a failed revert never leaves the button disabled.
            IsBusy = false;
        }
    }
}
