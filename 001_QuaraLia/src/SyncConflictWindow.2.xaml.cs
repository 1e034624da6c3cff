/*
 * Shows a modal choice between the local and cloud versions of a section that changed on both
 * sides, with each side's modification time. After the window closes, the caller reads Resolution:
 * both keep buttons set DialogResult to true, and Cancel sets it to false. Also defines a bindable
 * workspace project item whose setters raise PropertyChanged on every assignment, even when the
 * value is unchanged.
 */
using System.Windows;
using QuaraLia.Services;

namespace QuaraLia;

public partial class SyncConflictWindow : Window
{
    /// <summary>
    /// Keeps its default enum value if the window is closed without any of the three buttons.
    /// </summary>
    public SyncConflictResolution Resolution { get; private set; }
    public SyncConflict Conflict { get; }

    public SyncConflictWindow(SyncConflict conflict)
    {
        InitializeComponent();
        Conflict = conflict;

        DescriptionText.Text = $"Both local and cloud versions of \"{conflict.SectionName}\" have changed since the last sync. Which version would you like to keep?";
        // The "g" format shows the short date and short time in the current culture, after
        // conversion to local time.
        LocalTimestampText.Text = $"Modified: {conflict.LocalTimestamp.ToLocalTime():g}";
        CloudTimestampText.Text = $"Modified: {conflict.CloudTimestamp.ToLocalTime():g}";
    }

    private void KeepLocal_Click(object sender, RoutedEventArgs e)
    {
        Resolution = SyncConflictResolution.KeepLocal;
        DialogResult = true;
        Close();
    }

    private void KeepCloud_Click(object sender, RoutedEventArgs e)
    {
        Resolution = SyncConflictResolution.KeepCloud;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Resolution = SyncConflictResolution.Cancel;
        DialogResult = false;
        Close();
    }
}

public class WorkspaceProjectItem : System.ComponentModel.INotifyPropertyChanged
{
    private string _path = "";
    public string Path { get => _path; set { _path = value; PropertyChanged?.Invoke(this, new(nameof(Path))); } }

    private string _name = "";
    public string Name { get => _name; set { _name = value; PropertyChanged?.Invoke(this, new(nameof(Name))); } }

    /// <summary>
    /// Unlike Path and Name, this starts as null until it is assigned.
    /// </summary>
    private string _role;
    public string Role { get => _role; set { _role = value; PropertyChanged?.Invoke(this, new(nameof(Role))); } }

    private bool _isPrimary;
    public bool IsPrimary { get => _isPrimary; set { _isPrimary = value; PropertyChanged?.Invoke(this, new(nameof(IsPrimary))); } }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
