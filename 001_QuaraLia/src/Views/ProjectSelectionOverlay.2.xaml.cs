/*
 * Shows registered project folders so the user can pick one to open, remove one, browse to a
 * folder or start a one-off scratch session. RefreshProjects reads the registry, hides blacklisted
 * paths, sorts newest first and builds a tree of nested projects from the 50 most recent.
 * ApplyFilter then fills ProjectList with either the flattened expanded tree or a flat list of
 * search matches. A background probe marks folders missing from disk. Keyboard and mouse handlers
 * lead to OpenProject, which raises ProjectSelected, or to RemoveFromRegistry and DoRemove, which
 * rebuild the tree while _expandedState keeps expansion across rebuilds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Views;

public partial class ProjectSelectionOverlay : UserControl
{
    /// <summary>
    /// Raised with a folder path from OpenProject, BrowseFolder_Click or OneTimeWork_Click; the
    /// first two pass only paths that Directory.Exists confirmed at that moment.
    /// </summary>
    public event Action<string>? ProjectSelected;
    public event Action? Cancelled;

    /// <summary>
    /// Null until Initialize runs; RefreshProjects, RemoveFromRegistry and DoRemove return early
    /// while it is null.
    /// </summary>
    private ProjectRegistryService? _projectRegistry;
    /// <summary>
    /// Blacklist-filtered and ordered newest LastOpened first; search and the missing-folder probe
    /// use all of it, not just the recent subset.
    /// </summary>
    private List<ProjectInfo> _allProjects = [];
    /// <summary>
    /// The first 50 of _allProjects, so with an empty search box at most 50 projects appear, while
    /// a search covers every project.
    /// </summary>
    private List<ProjectInfo> _recentProjects = [];
    private List<ProjectNode> _rootNodes = [];
    /// <summary>
    /// Set when the user has moved through the list with arrows or toggled a node, and cleared by
    /// every ApplyFilter, so a Delete in the search box cannot remove the automatically selected
    /// first row.
    /// </summary>
    private bool _listNavigated;
    /// <summary>
    /// Case-insensitive path keys so expansion survives tree rebuilds; BuildTree reads it to
    /// restore IsExpanded on new nodes.
    /// </summary>
    private readonly Dictionary<string, bool> _expandedState = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Incremented on each RefreshProjects so only the newest probe may write results.
    /// </summary>
    private int _probeGeneration;

    public ProjectSelectionOverlay()
    {
        InitializeComponent();
        Loaded += (_, _) => UpdatePlaceholder();
        // Each time the overlay is shown it reloads and clears the search; focus is queued on the
        // dispatcher so it runs after the current visibility change is handled.
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true)
            {
                RefreshProjects();
                // If the box held text, clearing it raises TextChanged, which filters again and
                // restores the placeholder.
                SearchBox.Text = "";
                Dispatcher.BeginInvoke(
                    () => SearchBox.Focus(),
                    System.Windows.Threading.DispatcherPriority.Input);
            }
        };
    }

    public void Initialize(ProjectRegistryService projectRegistry)
    {
        _projectRegistry = projectRegistry;
        RefreshProjects();
        SearchBox.Focus();
    }

    public void RefreshProjects()
    {
        if (_projectRegistry == null) return;

        // Apply the auto-register blacklist on the user-facing read path so
        // stale registry entries don't show.
        var blacklist = _projectRegistry.GetAutoRegisterBlacklist();
        // A project is hidden when its path equals or lies under any blacklisted path, e.g.
        // blacklisting C:\Scratch also hides C:\Scratch\job1.
        _allProjects = _projectRegistry.Projects
            .Where(p => !blacklist.Any(b =>
                PathHelper.PathEqualsSafe(p.Path, b) ||
                PathHelper.IsSubPathOfSafe(p.Path, b)))
            .OrderByDescending(p => p.LastOpened)
            .ToList();
        _recentProjects = _allProjects.Take(50).ToList();
        _rootNodes = BuildTree(_recentProjects);

        ApplyFilter();

        // Missing-path detection does Directory.Exists on every project; for a
        // large registry (hundreds), doing this synchronously on the UI thread
        // freezes the overlay on open. The generation counter drops results from
        // a probe that outlived a later RefreshProjects (add/remove).
        _probeGeneration++;
        int generation = _probeGeneration;
        // A copy, because DoRemove edits _allProjects in place while the background task may still
        // be enumerating.
        var toProbe = _allProjects.ToList();
        _ = Task.Run(() =>
        {
            // Runs off the UI thread; IsMissing is written only back on the dispatcher below.
            var results = toProbe.Select(p => (p, missing: !Directory.Exists(p.Path))).ToList();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Example: refresh A starts generation 1 and refresh B generation 2; when A's
                // results arrive later, 1 != 2 and they are discarded.
                if (generation != _probeGeneration) return;
                foreach (var (p, missing) in results)
                    p.IsMissing = missing;
            }));
        });
    }

    private void ApplyFilter()
    {
        // Trimmed, so a search of only spaces shows the tree as if the box were empty.
        var filter = SearchBox.Text.Trim();

        List<ProjectNode> itemsSource;
        if (string.IsNullOrEmpty(filter))
        {
            // Only children of expanded nodes appear in this view.
            itemsSource = FlattenTree(_rootNodes);
        }
        else
        {
            // Matches name or path as a case-insensitive substring across all projects and shows
            // them flat at depth 0, ignoring nesting.
            itemsSource = _allProjects
                .Where(p => p.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                            p.Path.Contains(filter, StringComparison.OrdinalIgnoreCase))
                .Select(p => new ProjectNode(p, 0))
                .ToList();
        }

        ProjectList.ItemsSource = itemsSource;

        // Selecting the first row lets Enter open the top match straight from the search box.
        if (itemsSource.Count > 0)
            ProjectList.SelectedIndex = 0;

        _listNavigated = false;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilter();
        UpdatePlaceholder();
    }

    private void UpdatePlaceholder()
    {
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Lets the search box drive the list: Up and Down move the selection while focus stays in the
    /// box, and Enter and Escape act without leaving it.
    /// </summary>
    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            SelectCurrent();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Cancelled?.Invoke();
            e.Handled = true;
        }
        else if (e.Key == Key.Down)
        {
            if (ProjectList.Items.Count > 0)
            {
                // Stops at the last row rather than wrapping.
                if (ProjectList.SelectedIndex < ProjectList.Items.Count - 1)
                    ProjectList.SelectedIndex++;
                ProjectList.ScrollIntoView(ProjectList.SelectedItem);
                _listNavigated = true;
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Up)
        {
            if (ProjectList.SelectedIndex > 0)
                ProjectList.SelectedIndex--;
            if (ProjectList.SelectedItem != null)
                ProjectList.ScrollIntoView(ProjectList.SelectedItem);
            _listNavigated = true;
            e.Handled = true;
        }
        else if (e.Key == Key.Delete)
        {
            // Delete only removes when the box is empty and the user has arrowed to a row;
            // otherwise it is left unhandled and edits the text as usual.
            if (string.IsNullOrEmpty(SearchBox.Text) && _listNavigated)
            {
                if (ProjectList.SelectedItem is ProjectNode node)
                {
                    RemoveFromRegistry(node);
                    e.Handled = true;
                }
            }
        }
    }

    private void ProjectList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ProjectList.SelectedItem != null)
            SelectCurrent();
    }

    /// <summary>
    /// With the list focused, Delete removes without the navigation check, and Right or Left only
    /// act when the node has children and is in the opposite state; other keys keep their default
    /// behaviour.
    /// </summary>
    private void ProjectList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            SelectCurrent();
            e.Handled = true;
        }
        else if (e.Key == Key.Delete)
        {
            if (ProjectList.SelectedItem is ProjectNode node)
            {
                RemoveFromRegistry(node);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Right)
        {
            if (ProjectList.SelectedItem is ProjectNode node && node.HasChildren && !node.IsExpanded)
            {
                ToggleExpand(node);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Left)
        {
            if (ProjectList.SelectedItem is ProjectNode node && node.HasChildren && node.IsExpanded)
            {
                ToggleExpand(node);
                e.Handled = true;
            }
        }
    }

    private void SelectCurrent()
    {
        ProjectInfo? project;
        if (ProjectList.SelectedItem is ProjectNode node)
            project = node.Project;
        else
            return;

        OpenProject(project);
    }

    private void OpenProject(ProjectInfo project)
    {
        // Both the cached flag and a live check must pass; a project already flagged missing is
        // refused even if its folder has since reappeared, until a later probe clears the flag.
        if (!project.IsMissing && Directory.Exists(project.Path))
        {
            ProjectSelected?.Invoke(project.Path);
        }
        else
        {
            project.IsMissing = true;
            // The hint stays until the selection changes, which collapses it again.
            MissingHint.Visibility = Visibility.Visible;
        }
    }

    private void ProjectList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        MissingHint.Visibility = Visibility.Collapsed;
    }

    private void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        // Row buttons act on their own row's node via DataContext, not on the selected item.
        if (sender is FrameworkElement element && element.DataContext is ProjectNode node)
            OpenProject(node.Project);
    }

    private void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is ProjectNode node)
            RemoveFromRegistry(node);
    }

    // Returns (isNested, parentName) for nested-project prompting.
    private (bool isNested, string? parentName) IsNestedProject(ProjectNode node)
    {
        // Finds the deepest enclosing project among the other non-missing ones: the longest path
        // that contains this one wins, e.g. for C:\a\b\c with C:\a and C:\a\b registered, the
        // parent is C:\a\b.
        var parent = _allProjects
            .Where(other => !string.Equals(other.Path, node.Project.Path, StringComparison.OrdinalIgnoreCase)
                            && !other.IsMissing)
            .Where(other => PathHelper.IsSubPathOfSafe(node.Project.Path, other.Path))
            .OrderByDescending(other => other.Path.Length)
            .FirstOrDefault();

        return parent == null ? (false, null) : (true, parent.Name);
    }

    private void RemoveFromRegistry(ProjectNode node)
    {
        if (_projectRegistry == null) return;

        var project = node.Project;
        var (isNested, parentName) = IsNestedProject(node);

        // Cancel or closing the dialog removes nothing; the default button is No, which removes
        // without blacklisting.
        if (isNested)
        {
            var result = MessageBox.Show(
                $"{node.Name} is nested inside {parentName}.\n\n" +
                $"Removing only hides this entry; the folder stays on disk.\n\n" +
                $"Also blacklist this folder so it isn't auto-added again?",
                "Remove nested project",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question,
                MessageBoxResult.No);

            if (result == MessageBoxResult.Yes)
                DoRemove(project, blacklist: true);
            else if (result == MessageBoxResult.No)
                DoRemove(project, blacklist: false);
        }
        else
        {
            DoRemove(project, blacklist: false);
        }
    }

    private void DoRemove(ProjectInfo project, bool blacklist)
    {
        if (_projectRegistry == null) return;

        // Remembered so the selection can stay at the same position after the list shrinks.
        int prevIndex = ProjectList.SelectedIndex;

        if (blacklist)
            _projectRegistry.AddToAutoRegisterBlacklist(project.Path);
        _projectRegistry.RemoveProject(project.Path);

        _allProjects.RemoveAll(p => PathHelper.PathEqualsSafe(p.Path, project.Path));
        if (blacklist)
        {
            // With blacklisting, expansion entries for the path and every path under it are
            // dropped; without it, only the path's own entry is.
            var descendants = _expandedState.Keys
                .Where(k => PathHelper.PathEqualsSafe(k, project.Path)
                         || PathHelper.IsSubPathOfSafe(k, project.Path))
                .ToList();
            foreach (var k in descendants)
                _expandedState.Remove(k);
        }
        else
        {
            _expandedState.Remove(project.Path);
        }

        _recentProjects = _allProjects.Take(50).ToList();
        _rootNodes = BuildTree(_recentProjects);

        ApplyFilter();

        // When nothing is left, focus returns to the search box instead of an empty list.
        if (ProjectList.Items.Count == 0)
        {
            SearchBox.Focus();
            return;
        }

        // Example: removing the last of five rows at index 4 leaves four rows, so index 3 is
        // selected.
        int index = Math.Min(prevIndex, ProjectList.Items.Count - 1);
        if (index >= 0)
        {
            ProjectList.SelectedIndex = index;
            ProjectList.ScrollIntoView(ProjectList.SelectedItem);
            // Forcing layout creates the row container so ContainerFromIndex can return it for
            // keyboard focus; otherwise the list itself takes focus.
            ProjectList.UpdateLayout();
            if (ProjectList.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem item)
                item.Focus();
            else
                ProjectList.Focus();
        }
    }

    // ---- Tree building ----

    private List<ProjectNode> BuildTree(List<ProjectInfo> projects)
    {
        // Shorter paths first guarantees an enclosing project is placed before any project under
        // it, e.g. C:\a is placed before C:\a\b, so FindParentNode can find the parent.
        var sorted = projects.OrderBy(p => p.Path.Length).ToList();
        var roots = new List<ProjectNode>();

        foreach (var project in sorted)
        {
            var parent = FindParentNode(roots, project);
            var node = parent != null
                ? new ProjectNode(project, parent.Depth + 1)
                : new ProjectNode(project, 0);

            if (_expandedState.TryGetValue(project.Path, out var expanded) && expanded)
                node.IsExpanded = true;

            if (parent != null)
                parent.Children.Add(node);
            else
                roots.Add(node);
        }

        // Roots and then each level of children are ordered newest LastOpened first, matching the
        // flat search order.
        roots.Sort((a, b) => b.Project.LastOpened.CompareTo(a.Project.LastOpened));
        SortChildrenRecursive(roots);

        return roots;
    }

    /// <summary>
    /// Descends from the first node at each level whose path contains the project and returns the
    /// deepest such node, or null when no root contains it.
    /// </summary>
    private static ProjectNode? FindParentNode(List<ProjectNode> nodes, ProjectInfo project)
    {
        foreach (var node in nodes)
        {
            if (PathHelper.IsSubPathOfSafe(project.Path, node.Project.Path))
            {
                return FindParentNode(node.Children, project) ?? node;
            }
        }
        return null;
    }

    private static void SortChildrenRecursive(List<ProjectNode> nodes)
    {
        foreach (var node in nodes)
        {
            if (node.Children.Count > 0)
            {
                node.Children.Sort((a, b) => b.Project.LastOpened.CompareTo(a.Project.LastOpened));
                SortChildrenRecursive(node.Children);
            }
        }
    }

    /// <summary>
    /// Depth-first, parent before children, descending only into expanded nodes, so the list order
    /// reads like an indented tree.
    /// </summary>
    private static List<ProjectNode> FlattenTree(List<ProjectNode> roots)
    {
        var result = new List<ProjectNode>();
        foreach (var root in roots)
            FlattenNode(root, result);
        return result;
    }

    private static void FlattenNode(ProjectNode node, List<ProjectNode> result)
    {
        result.Add(node);
        if (node.IsExpanded)
        {
            foreach (var child in node.Children)
                FlattenNode(child, result);
        }
    }

    // ---- Expand / Collapse ----

    private void ToggleExpand_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is ProjectNode node)
            ToggleExpand(node);
    }

    /// <summary>
    /// Flips and records the state, rebuilds the visible list, then reselects the same project
    /// because ApplyFilter resets the selection to row 0.
    /// </summary>
    private void ToggleExpand(ProjectNode node)
    {
        node.IsExpanded = !node.IsExpanded;
        _expandedState[node.Project.Path] = node.IsExpanded;

        var selectedProject = (ProjectList.SelectedItem as ProjectNode)?.Project;
        ApplyFilter();

        if (selectedProject != null && ProjectList.ItemsSource is List<ProjectNode> nodes)
        {
            // Matching by ProjectInfo reference works because the tree is only flattened again,
            // not rebuilt, and search rows wrap the same ProjectInfo objects.
            int idx = nodes.FindIndex(n => n.Project == selectedProject);
            if (idx >= 0)
            {
                ProjectList.SelectedIndex = idx;
                _listNavigated = true;
            }
        }
    }

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Select Project Folder"
        };

        // ShowDialog returns a nullable bool; only an explicit true proceeds.
        if (dialog.ShowDialog() == true)
        {
            var folder = dialog.FolderName;
            if (Directory.Exists(folder))
                ProjectSelected?.Invoke(folder);
        }
    }

    /// <summary>
    /// Ensures the scratch root exists, blacklists it when a registry is set, then creates a fresh
    /// one-off folder and raises ProjectSelected with that folder's path.
    /// </summary>
    private void OneTimeWork_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var scratchPath = PathHelper.ScratchFolderPath;
        Directory.CreateDirectory(scratchPath);

        // Blacklist the Scratch root so the registry doesn't auto-add an
        // organizational folder — only the unique One-off session below.
        _projectRegistry?.AddToAutoRegisterBlacklist(scratchPath);

        var oneOffPath = PathHelper.CreateOneTimeWorkFolder();
        ProjectSelected?.Invoke(oneOffPath);
    }
}
