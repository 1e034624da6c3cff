/*
 * Modal project picker that starts a review. The constructor loads every recent project plus a
 * filtered quick list of up to 50 into a view model, preselects the current working directory and
 * binds it. Enter, double-click and Start all go through TryStart, which closes with a true result
 * and copies the path to SelectedProjectPath only when the view model accepts. Browse and the
 * arrow keys change the view model's selection instead.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using QuaraLia.ViewModels;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia;

public partial class FullProjectReviewDialog : Window
{
    private readonly FullProjectReviewDialogViewModel _vm;

    public string SelectedProjectPath { get; private set; }

    public FullProjectReviewDialog(ProjectRegistryService projectRegistry, string currentWorkingDirectory,
        System.Func<string, bool>? isProjectReviewActive = null, AuditKind kind = AuditKind.Bugs)
    {
        InitializeComponent();

        // Passing int.MaxValue means the registry returns all recent projects with no count limit.
        var all = projectRegistry.GetMostRecentProjects(int.MaxValue).ToList();
        var quick = projectRegistry.GetFilteredProjects(50, currentWorkingDirectory);

        _vm = new FullProjectReviewDialogViewModel(all, quick, kind)
        {
            IsProjectReviewActive = isProjectReviewActive
        };
        _vm.PreselectByPath(currentWorkingDirectory);
        DataContext = _vm;

        Title = _vm.HeaderText;

        Loaded += (_, _) => SearchBox.Focus();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            TryStart();
            e.Handled = true;
            return;
        }

        // Up/Down navigate the project list. They are intentionally NOT routed to
        // the search box text caret - the filtered list is the only thing to move
        // through when the user hits an arrow key here.
        if (e.Key == Key.Down || e.Key == Key.Up)
        {
            // Arrows are intercepted only while focus is outside the list, so the list keeps its
            // own key handling when focused. The index wraps: with 5 items, Down from 4 gives 0.
            // With no selection (-1), Down gives 0, but Up gives (-1-1+5)%5 = 3, the
            // second-to-last item.
            if (!ProjectList.IsKeyboardFocusWithin && ProjectList.Items.Count > 0)
            {
                var next = ProjectList.SelectedIndex;
                var max = ProjectList.Items.Count;
                if (e.Key == Key.Down)
                    next = (next + 1) % max;
                else
                    next = (next - 1 + max) % max;
                ProjectList.SelectedIndex = next;
                ProjectList.ScrollIntoView(ProjectList.SelectedItem);
                e.Handled = true;
            }
        }
    }

    private void ProjectList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        TryStart();
    }

    private void StartBtn_Click(object sender, RoutedEventArgs e)
    {
        TryStart();
    }

    private void BrowseBtn_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = "Select Project Folder"
        };
        // ShowDialog returns bool?, so only an explicit true passes the folder on, and cancelling
        // leaves the current selection as it is.
        if (dlg.ShowDialog() == true)
            _vm.SelectBrowsedFolder(dlg.FolderName);
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void TryStart()
    {
        // If the view model refuses, the dialog stays open and SelectedProjectPath is not changed.
        if (!_vm.TryStart()) return;

        SelectedProjectPath = _vm.SelectedProjectPath;
        DialogResult = true;
        Close();
    }
}
