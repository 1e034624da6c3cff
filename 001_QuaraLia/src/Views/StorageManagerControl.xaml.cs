/*
 * Forwards user gestures to the StorageManagerViewModel bound as DataContext: the multi-select
 * file dialog and file drops both end in UploadPathsAsync, column-header clicks become SortByAsync
 * calls in place of the DataGrid's own sorting, and delete buttons ask for Yes/No confirmation
 * before DeleteAsync. Each handler does nothing when DataContext is not that view model.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using QuaraLia.ViewModels;

namespace QuaraLia.Views;

/// <summary>
/// File-browser surface for cloud storage: upload via the native file dialog or by
/// dropping files onto the object list, column sorting, and confirmed deletion.
/// State lives in StorageManagerViewModel.
/// </summary>
public partial class StorageManagerControl : System.Windows.Controls.UserControl
{
    public StorageManagerControl()
    {
        InitializeComponent();
    }

    private async void UploadButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not StorageManagerViewModel vm)
        {
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Upload to cloud storage",
            Multiselect = true,
            CheckFileExists = true
        };

        // ShowDialog returns a nullable bool, and only true means the user accepted; cancelling
        // returns false.
        if (dialog.ShowDialog() == true && dialog.FileNames.Length > 0)
        {
            await vm.UploadPathsAsync(dialog.FileNames);
        }
    }

    // Drag-handler state, set on DragEnter and reused by DragOver — avoids re-extracting
    // the drop payload on every DragOver mousemove frame.
    private bool _dragHasFileDrop;

    private void ObjectsGrid_DragEnter(object sender, System.Windows.DragEventArgs e)
    {
        var vm = DataContext as StorageManagerViewModel;
        // A copy cursor is offered only when the view model is configured and the payload carries
        // file paths; None tells the drag source the drop is refused.
        _dragHasFileDrop = vm is { IsConfigured: true } && e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop);
        e.Effects = _dragHasFileDrop ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    private void ObjectsGrid_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        e.Effects = _dragHasFileDrop ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    private void ObjectsGrid_DragLeave(object sender, System.Windows.DragEventArgs e)
    {
        // Reset so a later drag starts with no stale verdict.
        _dragHasFileDrop = false;
    }

    private async void ObjectsGrid_Drop(object sender, System.Windows.DragEventArgs e)
    {
        // Cleared first so the early returns below do not leave it set.
        _dragHasFileDrop = false;
        if (DataContext is not StorageManagerViewModel vm)
        {
            return;
        }

        if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
        {
            return;
        }

        if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
        {
            return;
        }

        e.Handled = true;
        // File.Exists drops directories and vanished paths, e.g. a folder dropped with one file
        // uploads just the file; if nothing remains, the view model reports it instead.
        var files = paths.Where(System.IO.File.Exists).ToArray();
        if (files.Length > 0)
        {
            await vm.UploadPathsAsync(files);
        }
        else
        {
            vm.ReportDropHadNoFiles();
        }
    }

    private async void ObjectsGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        // Marked handled before the DataContext check, so the DataGrid never applies its own sort,
        // even with no view model present.
        e.Handled = true;
        if (DataContext is not StorageManagerViewModel vm)
        {
            return;
        }

        // Columns without a SortMemberPath are ignored.
        var sortMemberPath = e.Column?.SortMemberPath;
        if (!string.IsNullOrWhiteSpace(sortMemberPath))
        {
            await vm.SortByAsync(sortMemberPath);
        }
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        // The object to delete is the StorageObjectViewModel bound to the clicked button.
        if (sender is not FrameworkElement { DataContext: StorageObjectViewModel item } ||
            DataContext is not StorageManagerViewModel vm)
        {
            return;
        }

        var confirmation = System.Windows.MessageBox.Show(
            "Delete this storage object? This cannot be undone.",
            "Delete object",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirmation == MessageBoxResult.Yes)
        {
            await vm.DeleteAsync(item);
        }
    }
}
