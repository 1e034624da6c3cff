using System.Windows;
using QuaraLia.Services;

namespace QuaraLia;

/// <summary>
/// Asked when the user tries to close Alino's main window: close everything
/// and exit, or keep the configuration manager running in the background.
/// </summary>
public partial class ShutdownChoiceWindow : Window
{
    /// <summary>
    /// Stays Cancel unless a closing option is picked, which includes closing with Esc or the title
    /// bar.
    /// </summary>
    public ShutdownChoice Result { get; private set; } = ShutdownChoice.Cancel;

    /// <summary>
    /// When the chosen branch should unfold — captured from the timing
    /// panel when the user picks one of the closing options.
    /// <see cref="ShutdownWhen.CloseNow"/> whenever the panel was hidden or the
    /// dialog was cancelled.
    /// </summary>
    public ShutdownWhen Timing { get; private set; } = ShutdownWhen.CloseNow;

    /// <param name="busyWarning">When non-empty, shown as a red banner above
    /// the buttons.</param>
    /// <param name="isBusy">When true, the timing panel is shown so the user
    /// can choose between closing now and closing after the current work
    /// has finished.</param>
    public ShutdownChoiceWindow(string? busyWarning = null, bool isBusy = false)
    {
        InitializeComponent();
        if (!string.IsNullOrWhiteSpace(busyWarning))
        {
            BusyWarningText.Text = busyWarning;
            BusyWarningPanel.Visibility = Visibility.Visible;
        }
        if (isBusy)
            TimingPanel.Visibility = Visibility.Visible;
    }

    private void CaptureTiming()
    {
        // AfterWork is possible only when the panel was visible. A checked radio in a hidden panel
        // still gives Now.
        Timing = TimingPanel.Visibility == Visibility.Visible
            && AfterWorkRadio.IsChecked == true
            ? ShutdownWhen.AfterWorkFinishes
            : ShutdownWhen.CloseNow;
    }

    private void CloseEverything_Click(object sender, RoutedEventArgs e)
    {
        Result = ShutdownChoice.CloseEverything;
        CaptureTiming();
        // Setting DialogResult on a modal dialog already closes it. The Close() that follows keeps
        // the method valid when the window was not opened with ShowDialog.
        DialogResult = true;
        Close();
    }

    private void KeepManager_Click(object sender, RoutedEventArgs e)
    {
        Result = ShutdownChoice.KeepManager;
        CaptureTiming();
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Result = ShutdownChoice.Cancel;
        DialogResult = false;
        Close();
    }
}
