/*
 * Shows the command, working directory and project to be run, with a placeholder for each blank
 * value, and lists each external reference as a warning line, or a single success line when there
 * are none. Each of the three buttons stores its choice in Result and closes the window. Closing
 * the window any other way leaves Result unset, so the caller should read Result rather than
 * DialogResult.
 */
using System.Windows;

namespace QuaraLia.Views;

/// <summary>
/// Preview shown before a command can run: the exact command, its working
/// directory and project, plus a summary of any external references it would make.
/// No silent default — the user must pick. Result drives the caller.
/// </summary>
public partial class DeployScriptPreviewWindow : Window
{
    public DeployScriptPreviewResult Result { get; private set; }

    public DeployScriptPreviewWindow(string command, string workingDirectory, string project,
                                     IReadOnlyList<string> findings)
    {
        InitializeComponent();
        CommandBox.Text = string.IsNullOrWhiteSpace(command) ? "(empty)" : command;
        WorkingDirText.Text = string.IsNullOrWhiteSpace(workingDirectory) ? "(unknown)" : workingDirectory;
        ProjectText.Text = string.IsNullOrWhiteSpace(project) ? "(none)" : project;
        // A null findings list is treated as empty, so the success line is shown.
        RenderReferences(findings ?? Array.Empty<string>());
        CancelButton.Click += (_, _) => Finish(DeployScriptPreviewResult.Cancel);
        RunOnceButton.Click += (_, _) => Finish(DeployScriptPreviewResult.RunOnce);
        TrustAndRunButton.Click += (_, _) => Finish(DeployScriptPreviewResult.TrustAndRun);
    }

    private void RenderReferences(IReadOnlyList<string> references)
    {
        // Clearing first makes a repeat call replace the lines instead of appending to them.
        ReferencesPanel.Children.Clear();
        if (references.Count == 0)
        {
            ReferencesHeader.Text = "External references";
            ReferencesPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "No external references detected.",
                FontSize = 13,
                Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush"),
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }
        // With three findings, the header reads "External references found (3)".
        ReferencesHeader.Text = $"External references found ({references.Count})";
        // The brush is looked up once and shared by every line.
        var brush = (System.Windows.Media.Brush)FindResource("WarningBrush");
        foreach (var r in references)
        {
            ReferencesPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "• " + r,
                FontSize = 13,
                Foreground = brush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 2)
            });
        }
    }

    /// <summary>
    /// Result is set before Close, so it is ready when ShowDialog returns to the caller.
    /// </summary>
    private void Finish(DeployScriptPreviewResult result)
    {
        Result = result;
        Close();
    }
}
