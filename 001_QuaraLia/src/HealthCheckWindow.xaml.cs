using System.Windows;
using QuaraLia.Services;

namespace QuaraLia;

/// <summary>Runs the health check and lists its results.</summary>
public partial class HealthCheckWindow : Window
{
    private readonly HealthCheckService _service;
    private readonly string? _workingDirectory;

    /// <param name="closeWhenAllPass">Closes the window by itself when every check passes.</param>
    public HealthCheckWindow(HealthCheckService service, string? workingDirectory, bool closeWhenAllPass)
    {
        _service = service;
        _workingDirectory = workingDirectory;
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            bool allPassed = await RunAsync();
            if (allPassed && closeWhenAllPass) Close();
        };
    }

    private async Task<bool> RunAsync()
    {
        StatusText.Text = "Checking...";
        var results = await _service.RunAsync(_workingDirectory);
        ResultsList.ItemsSource = results;
        int failed = results.Count(r => !r.Passed);
        StatusText.Text = failed == 0 ? "Everything is in order." : $"{failed} check(s) failed.";
        return failed == 0;
    }

    private async void RunAgain_Click(object sender, RoutedEventArgs e) => await RunAsync();
}
