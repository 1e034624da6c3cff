using System.Windows;
using QuaraLia.ViewModels;

namespace QuaraLia.Views;

/// <summary>
/// The "Edit dependencies" dialog. A table of changes you could depend on
/// with checkboxes; on OK it routes the selection through the supplied writer.
/// A refusal keeps the dialog open with the reason shown; success closes with OK.
/// </summary>
public partial class DependencyEditorWindow : Window
{
    private readonly List<Row> _rows;
    private readonly Func<IReadOnlyList<string>, DependencyEditResult> _write;

    public DependencyEditorWindow(
        IReadOnlyList<DependencyCandidate> candidates,
        Func<IReadOnlyList<string>, DependencyEditResult> write)
    {
        InitializeComponent();
        _write = write;
        // Checkboxes start from AlreadySelected, so OK without any edits resubmits the current
        // set.
        _rows = candidates.Select(c => new Row
        {
            Id = c.Id,
            Title = c.Title,
            StatusLabel = c.StatusLabel,
            IsChecked = c.AlreadySelected
        }).ToList();
        CandidateList.ItemsSource = _rows;
        // The hint overlays the empty list in the same grid cell.
        if (_rows.Count == 0)
            EmptyHint.Visibility = Visibility.Visible;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The writer gets every checked Id, including ones that were already selected, so it
        // receives the full new set. That set is empty when everything is unchecked.
        var selection = _rows.Where(r => r.IsChecked).Select(r => r.Id).ToList();
        var result = _write(selection);
        if (result.Success)
        {
            DialogResult = true;
            Close();
        }
        else
        {
            // On refusal the dialog stays open so the user can change the selection and retry. A
            // null Reason falls back to generic text.
            RefusalText.Text = result.Reason ?? "The dependency change was refused.";
            RefusalPanel.Visibility = Visibility.Visible;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>One selectable row; bound two-way for the checkbox, read back on OK.</summary>
    public sealed class Row
    {
        public bool IsChecked { get; set; }
        public string Id { get; init; } = "";
        public string Title { get; init; } = "";
        public string StatusLabel { get; init; } = "";
    }
}
