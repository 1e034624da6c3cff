/*
 * Lets the user name a new project, previews its path under a lazily resolved root, and creates it
 * off the UI thread. Each keystroke runs RevalidateAndUpdate, which refreshes the preview, enables
 * or disables Create, and shows or hides the message. Create_Click runs CreateAsync, which
 * validates again, refuses a non-local host, then calls the project service with the git and
 * seeding choices. On success it sets CreatedPath and closes with DialogResult true; on failure it
 * re-enables the inputs and shows the error.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;

namespace QuaraLia;

/// <summary>
/// Create a new project.
/// </summary>
public partial class NewProjectDialog : Window
{
    private readonly NewProjectService _newProject;
    private readonly GitService _git;
    // Resolved lazily at Create time (and per keystroke for the path preview).
    private readonly Func<string> _resolveRoot;
    private readonly Func<NewProjectHostResolution> _resolveHost;
    /// <summary>
    /// Blocks a second create while one is in flight; cleared in finally, so early returns and
    /// exceptions still allow a retry.
    /// </summary>
    private bool _creating;

    /// <summary>Set to the new project's local path on a successful create; null otherwise.</summary>
    public string? CreatedPath { get; private set; }

    public NewProjectDialog(
        NewProjectService newProject,
        GitService git,
        Func<string> resolveRoot,
        Func<NewProjectHostResolution> resolveHost)
    {
        _newProject = newProject;
        _git = git;
        _resolveRoot = resolveRoot;
        _resolveHost = resolveHost;
        InitializeComponent();

        Loaded += (_, _) =>
        {
            NameBox.Focus();
        };
        // Must follow InitializeComponent because it touches named controls; it makes the empty
        // starting name show the root preview with Create disabled.
        RevalidateAndUpdate();
    }

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RevalidateAndUpdate();
    }

    private void RevalidateAndUpdate()
    {
        var root = ResolveRootSafe();
        var name = NameBox.Text;

        PathRun.Text = DisplayPath(root, name);

        // An empty name disables Create without an error, so an untouched box is not flagged as
        // invalid.
        if (string.IsNullOrEmpty(name))
        {
            CreateButton.IsEnabled = false;
            HideMessage();
            return;
        }

        var result = NewProjectService.ValidateNameSyntax(name);
        if (result.IsValid)
        {
            CreateButton.IsEnabled = true;
            HideMessage();
        }
        else
        {
            CreateButton.IsEnabled = false;
            ShowMessage(result.Message ?? "The name is not valid.");
        }
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        await CreateAsync();
    }

    private async System.Threading.Tasks.Task CreateAsync()
    {
        if (_creating) return;

        var root = ResolveRootSafe();
        var name = NameBox.Text;
        // Validates again at click time instead of relying on the button's enabled state.
        var validation = NewProjectService.ValidateNameSyntax(name);
        if (!validation.IsValid)
        {
            CreateButton.IsEnabled = false;
            ShowMessage(validation.Message ?? "The name is not valid.");
            return;
        }

        _creating = true;
        CreateButton.IsEnabled = false;
        NameBox.IsEnabled = false;
        HideMessage();

        try
        {
            var resolution = _resolveHost();
            // This early return re-enables the inputs itself; finally still clears _creating.
            if (!resolution.Chosen.IsLocal)
            {
                ShowMessage(
                    $"Creating a project on \"{resolution.Chosen.DisplayName}\" is not supported yet — " +
                    "only this machine can host a new project.");
                NameBox.IsEnabled = true;
                CreateButton.IsEnabled = true;
                return;
            }

            var initGit = GitInitCheck.IsChecked == true;
            var seed = SeedClaudeMdCheck.IsChecked == true;
            var git = _git;
            // The service call runs on the thread pool so the window stays responsive; the await
            // resumes on the UI thread, so the controls below can be touched directly.
            var result = await System.Threading.Tasks.Task.Run(() =>
                _newProject.CreateProjectAsync(name, root, initGit, seed, git));

            if (result.Success && result.Path is not null)
            {
                CreatedPath = result.Path;
                DialogResult = true;
                Close();
            }
            else
            {
                ShowMessage(result.Error ?? "The project could not be created.");
                NameBox.IsEnabled = true;
                CreateButton.IsEnabled = true;
            }
        }
        catch (Exception ex)
        {
            ShowMessage($"The project could not be created: {ex.Message}");
            NameBox.IsEnabled = true;
            CreateButton.IsEnabled = true;
        }
        finally
        {
            _creating = false;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private string ResolveRootSafe()
    {
        // A throwing or null resolver yields "", so neither the preview nor create fails on root
        // lookup.
        try { return _resolveRoot() ?? ""; }
        catch { return ""; }
    }

    private static string DisplayPath(string root, string name)
    {
        if (string.IsNullOrEmpty(name))
            return string.IsNullOrEmpty(root) ? "(projects root)" : root;
        // For root "C:\Projects\" and name "demo" the trailing separator is trimmed, giving
        // "C:\Projects\demo" on Windows; an empty root gives just the separator plus the name.
        return root.TrimEnd('/', '\\') + Path.DirectorySeparatorChar + name;
    }

    private void ShowMessage(string message)
    {
        MessageText.Text = message;
        MessageText.Visibility = Visibility.Visible;
    }

    private void HideMessage()
    {
        MessageText.Text = "";
        // Collapsed rather than Hidden, so the message takes no layout space.
        MessageText.Visibility = Visibility.Collapsed;
    }
}
