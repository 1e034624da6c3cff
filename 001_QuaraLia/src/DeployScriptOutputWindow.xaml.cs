using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using QuaraLia.Models;
using QuaraLia.Services;

namespace QuaraLia;

/// <summary>
/// Runs a deploy script's command in a shell and shows its output as it comes. When the run
/// ends it raises <see cref="OnDeployScriptCompleted"/> with the script name, the whole output
/// and whether it succeeded; Stop kills the run (<see cref="WasCancelledByUser"/>).
/// </summary>
public partial class DeployScriptOutputWindow : Window
{
    private readonly StringBuilder _output = new();
    private Process? _process;

    public DeployScriptOutputWindow()
    {
        InitializeComponent();
        Closed += (_, _) => Kill();
    }

    public event Action<string, string, bool>? OnDeployScriptCompleted;

    public bool WasCancelledByUser { get; private set; }

    /// <summary>
    /// Runs the script in its working directory (relative to <paramref name="tabWorkingDirectory"/>
    /// when it is relative, the tab's folder when it has none).
    /// </summary>
    public async Task RunDeployScriptAsync(DeployScriptDefinition script, string? tabWorkingDirectory)
    {
        Title = $"Deploy script — {script.Name}";
        var workingDirectory = DeployScriptMenuController.ResolveWarningBucket(script.WorkingDirectory, tabWorkingDirectory);
        StatusText.Text = "Running...";
        var psi = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd.exe") { ArgumentList = { "/c", script.Command } }
            : new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", script.Command } };
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.CreateNoWindow = true;
        if (!string.IsNullOrEmpty(workingDirectory) && Directory.Exists(workingDirectory))
            psi.WorkingDirectory = workingDirectory;

        bool success;
        try
        {
            _process = new Process { StartInfo = psi };
            _process.OutputDataReceived += (_, e) => AppendLine(e.Data);
            _process.ErrorDataReceived += (_, e) => AppendLine(e.Data);
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            await _process.WaitForExitAsync();
            success = !WasCancelledByUser && _process.ExitCode == 0;
            StatusText.Text = WasCancelledByUser ? "Stopped." : $"Exited with code {_process.ExitCode}.";
        }
        catch (Exception ex)
        {
            AppendLine($"Cannot run the script: {ex.Message}");
            StatusText.Text = "Failed to start.";
            success = false;
        }
        finally
        {
            StopButton.IsEnabled = false;
            _process?.Dispose();
            _process = null;
        }

        string output;
        lock (_output) output = _output.ToString();
        OnDeployScriptCompleted?.Invoke(script.Name, output, success);
    }

    private void AppendLine(string? line)
    {
        if (line == null) return;
        lock (_output) _output.AppendLine(line);
        Dispatcher.BeginInvoke(() =>
        {
            OutputBox.AppendText(line + Environment.NewLine);
            OutputBox.ScrollToEnd();
        });
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        WasCancelledByUser = true;
        Kill();
    }

    private void Kill()
    {
        try { _process?.Kill(entireProcessTree: true); }
        catch (Exception) { }
    }
}
