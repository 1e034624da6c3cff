using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Services;
using QuaraLia.Models;
using QuaraLia.ViewModels;
using QuaraLia.Views;

namespace QuaraLia.Services;

/// <summary>
/// Builds the Deploy Scripts menu from stored scripts, rebuilds it each time the root menu opens,
/// and runs scripts through the preview or confirm gate.
/// </summary>
public class DeployScriptMenuController
{
    private readonly DeployScriptService _store;
    private readonly IUserPromptDialogs _dialogs;
    private readonly BuildWarningStorageService? _buildWarnings;
    private Func<MainViewModel?> _getActiveTab;
    private MainWindow? _mainWindow;
    private RoutedEventHandler? _submenuRefreshHandler;
    private bool _isPopulating;

    /// <summary>
    /// Returns the set of known projects to pass into DeployScriptSafetyAnalyzer.
    /// Set by the hosting application after construction
    /// so the controller doesn’t depend on the concrete ProjectStateService.
    /// </summary>
    public Func<IReadOnlyList<KnownProject>>? KnownProjectsProvider { get; set; }

    /// <summary>
    /// Passing no build-warning store turns off warning capture. Scripts still run and failures are
    /// still reported.
    /// </summary>
    public DeployScriptMenuController(DeployScriptService store, IUserPromptDialogs dialogs, BuildWarningStorageService? buildWarnings = null)
    {
        this._store = store;
        this._dialogs = dialogs;
        this._buildWarnings = buildWarnings;
    }

    /// <summary>
    /// This must run on the UI thread, since it touches menu items. Calling it again replaces the
    /// stored window, the tab accessor and the refresh handler.
    /// </summary>
    public void PopulateMenu(MainWindow mainWindow, Func<MainViewModel?> getActiveTab)
    {
        // PopulateMenu is reached again from the SubmenuOpened handler, from a delete and from the
        // editor's Save. This flag drops any nested call while a rebuild is running, and the
        // finally block clears it even if loading or building throws.
        if (this._isPopulating) return;
        this._isPopulating = true;
        try
        {
            this._getActiveTab = getActiveTab;
            this._mainWindow = mainWindow;
            var scripts = this._store.LoadDeployScripts();
            // Prevent duplicate subscriptions
            if (this._submenuRefreshHandler != null)
                mainWindow.DeployScriptsMenu.SubmenuOpened -= this._submenuRefreshHandler;
            // The handler is kept in a field so the next call can detach it. Each call replaces
            // it, so exactly one handler stays attached.
            this._submenuRefreshHandler = (_, e) =>
            {
                // SubmenuOpened bubbles up from the Older and project submenus. Without this
                // check, opening a nested submenu would clear and rebuild the menu that contains
                // it.
                if (e.OriginalSource != mainWindow.DeployScriptsMenu) return;
                this.PopulateMenu(mainWindow, getActiveTab);
            };
            mainWindow.DeployScriptsMenu.SubmenuOpened += this._submenuRefreshHandler;
            this.PopulateMenuInternal(mainWindow.DeployScriptsMenu, scripts, mainWindow, getActiveTab);
        }
        finally
        {
            this._isPopulating = false;
        }
    }

    /// <summary>
    /// This clears targetMenu and rebuilds it in order: recent scripts, the Older submenu, a
    /// separator, then Edit and Help.
    /// </summary>
    private void PopulateMenuInternal(MenuItem targetMenu, List<DeployScriptDefinition> scripts,
        MainWindow mainWindow, Func<MainViewModel?> getActiveTab)
    {
        targetMenu.Items.Clear();

        // Partition: recently run scripts vs. older ones. Storage order is
        // preserved within each section.
        var now = DateTime.UtcNow;
        // Both partitions use the same `now`, so every script lands in exactly one of the two
        // lists.
        var recentScripts = scripts.Where(t => DeployScriptService.IsRecent(t.LastRunUtc, now)).ToList();
        var olderScripts = scripts.Where(t => !DeployScriptService.IsRecent(t.LastRunUtc, now)).ToList();
        // Retro-scan: classify every script against the known projects so any
        // AI-generated script that escapes its project directory shows a warning
        // and offers a one-click delete.
        var knownProjects = this.KnownProjectsProvider?.Invoke() ?? System.Array.Empty<KnownProject>();

        // Helper implemented as a local function so both sections share identical
        // item construction, project-grouping, and flag-warning handling.
        void AddScriptItems(ItemCollection items, List<DeployScriptDefinition> source)
        {
            // A null or empty Project means the script is listed at the section's top level
            // instead of in a project submenu.
            var ungrouped = source.Where(t => string.IsNullOrEmpty(t.Project)).ToList();
            // Project submenus are sorted by name, while the scripts inside each group keep their
            // storage order.
            var grouped = source.Where(t => !string.IsNullOrEmpty(t.Project))
                .GroupBy(t => t.Project!).OrderBy(g => g.Key).ToList();

            // Build an item for a single script; shows the retro-scan classification.
            MenuItem BuildScriptItem(DeployScriptDefinition script, RetroScanResult scan)
            {
                var scriptDef = script; // capture loop variable for lambda
                MenuItem item;
                // Flagged scripts get a visible prefix and a warning-prefixed
                // tooltip so the risk is obvious before the user runs anything.
                string tooltip;
                if (scan.Flagged)
                {
                    tooltip = $"⚠ This AI-generated script may reach outside its project:\n"
                        + string.Join("\n", scan.Reasons.Select(r => "  • " + r))
                        + $"\n\nRuns shell command:\n{scriptDef.Command}"
                        + "\n\nUse \"Delete flagged script\" below to remove it.";
                }
                else
                {
                    tooltip = $"Runs shell command:\n{scriptDef.Command}";
                }
                item = new MenuItem
                {
                    Header = scan.Flagged ? $"⚠ {script.Name}" : script.Name,
                    InputGestureText = script.HotKey ?? "",
                    ToolTip = tooltip
                };
                item.Click += (_, _) =>
                {
                    // The active tab is looked up at click time, not when the menu is built. If no
                    // tab is active, the click does nothing.
                    MainViewModel? viewModel = getActiveTab();
                    if (viewModel == null) return;
                    this.RunDeployScript(scriptDef, viewModel, mainWindow);
                };
                return item;
            }

            // Build a per-script "Delete flagged script" item that removes the
            // script from tasks.json after confirmation. Only created for flagged
            // scripts so the context menu stays clean.
            MenuItem BuildDeleteFlaggedItem(DeployScriptDefinition script)
            {
                var scriptDef = script;
                var deleteItem = new MenuItem
                {
                    Header = $"🗑 Delete flagged script",
                    ToolTip = $"Permanently remove \"{scriptDef.Name}\" from tasks.json. This cannot be undone."
                };
                deleteItem.Click += (_, _) =>
                {
                    bool confirmed = this._dialogs.Confirm(
                        $"Delete flagged script \"{scriptDef.Name}\"?\n\nThis removes it from tasks.json and cannot be undone.",
                        "Delete Flagged Script");
                    if (!confirmed)
                        return;

                    try
                    {
                        // The script is identified by name plus project, so scripts with the same
                        // name in different projects are kept apart.
                        this._store.RemoveScript(scriptDef.Name, scriptDef.Project);
                    }
                    catch (Exception ex)
                    {
                        // On failure the menu is left as it was and is not rebuilt.
                        this._dialogs.ShowInfo($"Couldn't delete the script: {ex.Message}", "Delete Failed");
                        return;
                    }

                    // Repopulate the menu so the deleted script disappears.
                    this.PopulateMenu(mainWindow, getActiveTab);
                };
                return deleteItem;
            }

            // Adds a script item pair (main + optional delete-flagged) to the
            // given ItemCollection for rendering.
            void AddScriptToItems(ItemCollection items2, DeployScriptDefinition script2)
            {
                // Classification runs for every script on every rebuild, and a rebuild happens
                // each time the root menu opens. A script that becomes flagged therefore shows the
                // warning on the next open.
                RetroScanResult scan = DeployScriptService.ClassifyRetro(script2, knownProjects);
                var mainItem = BuildScriptItem(script2, scan);
                items2.Add(mainItem);
                if (scan.Flagged)
                    items2.Add(BuildDeleteFlaggedItem(script2));
            }

            // Project-grouped scripts get their own submenu under a PROJECTS header.
            if (grouped.Count > 0)
            {
                // "PROJECTS" section header
                items.Add(new MenuItem { Header = "PROJECTS", IsEnabled = false, IsHitTestVisible = false, Focusable = false, FontSize = 10, Padding = new Thickness(0, 2, 0, 2) });
                foreach (var group in grouped)
                {
                    var projectItem = new MenuItem
                    {
                        Header = group.Key,
                        ToolTip = $"Scripts for project: {group.Key}"
                    };
                    foreach (var t in group)
                    {
                        AddScriptToItems(projectItem.Items, t);
                    }
                    items.Add(projectItem);
                }
            }

            // The separator appears only when both project groups and ungrouped scripts are shown.
            if (grouped.Count > 0 && ungrouped.Count > 0)
                items.Add(new Separator());

            // Ungrouped scripts follow at this level.
            foreach (var t in ungrouped)
            {
                AddScriptToItems(items, t);
            }
        }

        AddScriptItems(targetMenu.Items, recentScripts);

        // Older scripts go in an "Older" submenu — hidden from the root list
        // so the menu stays compact, but still one click away when needed.
        if (olderScripts.Count > 0)
        {
            // The header carries the count, for example "Older (3)" for three scripts not run
            // recently.
            var olderMenu = new MenuItem { Header = $"Older ({olderScripts.Count})" };
            AddScriptItems(olderMenu.Items, olderScripts);
            targetMenu.Items.Add(olderMenu);
        }

        // With no scripts, Edit and Help are the only items and no separator comes before them.
        if (scripts.Count > 0)
            targetMenu.Items.Add(new Separator());

        var editItem = new MenuItem
        {
            Header = "Edit Scripts...",
            ToolTip = "Open the built-in editor to modify deploy scripts."
        };
        editItem.Click += (_, _) => this.EditDeployScriptsJson(mainWindow, getActiveTab);
        targetMenu.Items.Add(editItem);

        var helpItem = new MenuItem
        {
            Header = "How to add a script",
            ToolTip = "Show instructions for adding custom scripts."
        };
        helpItem.Click += (_, _) => this._dialogs.ShowInfo(ScriptHelpText, "How to Add a Script");
        targetMenu.Items.Add(helpItem);
    }

    private const string ScriptHelpText = """
        Deploy scripts are stored in tasks.json as a JSON array.

        Each script has these fields:
          • name — display name in the menu
          • command — shell command to run
          • project — (optional) project name for grouping in submenu
          • hotKey — (optional) keyboard shortcut hint
          • confirmBeforeRun — (optional) ask before running

        Example:
        [
          {
            "name": "Deploy API",
            "command": "powershell ./deploy-api.ps1",
            "project": "MyProject"
          }
        ]

        All scripts appear in the Deploy Scripts menu.
        Scripts with a 'project' field are grouped into a submenu.

        Use Edit Scripts... to modify, or ask Claude to add a script for you.
        """;

    /// <summary>
    /// This opens a modal editor over the raw file. Nothing is written unless Save succeeds, and
    /// Cancel discards the edits.
    /// </summary>
    internal void EditDeployScriptsJson(MainWindow mainWindow, Func<MainViewModel?> getActiveTab)
    {
        var rawJson = this._store.LoadRawJson();

        var editorWindow = new Window
        {
            Title = "Edit Deploy Scripts — tasks.json",
            Width = 600,
            Height = 500,
            MinWidth = 400,
            MinHeight = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = mainWindow,
            Background = (Brush)Application.Current.FindResource("BackgroundBrush")
        };

        var grid = new Grid { Margin = new Thickness(16) };
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var textBox = new System.Windows.Controls.TextBox
        {
            Text = rawJson,
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.NoWrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new FontFamily("Cascadia Code,Consolas,Courier New"),
            FontSize = 13,
            Background = (Brush)Application.Current.FindResource("SurfaceBrush"),
            Foreground = (Brush)Application.Current.FindResource("TextBrush"),
            BorderBrush = (Brush)Application.Current.FindResource("BorderBrush"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            SelectionBrush = (Brush)Application.Current.FindResource("SelectionBrush"),
            CaretBrush = (Brush)Application.Current.FindResource("TextBrush")
        };
        Grid.SetRow(textBox, 0);
        grid.Children.Add(textBox);

        var errorText = new TextBlock
        {
            Text = "",
            FontSize = 12,
            Foreground = (Brush)Application.Current.FindResource("ErrorBrush"),
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        Grid.SetRow(errorText, 1);
        grid.Children.Add(errorText);

        var buttonPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };

        var cancelBtn = new System.Windows.Controls.Button
        {
            Content = "Cancel",
            Padding = new Thickness(20, 6, 20, 6),
            Margin = new Thickness(0, 0, 8, 0),
            Style = (Style)Application.Current.FindResource("CancelButton")
        };
        cancelBtn.Click += (_, _) => editorWindow.Close();

        var saveBtn = new System.Windows.Controls.Button
        {
            Content = "Save",
            Padding = new Thickness(20, 6, 20, 6),
            Style = (Style)Application.Current.FindResource("PrimaryButton")
        };
        saveBtn.Click += (_, _) =>
        {
            try
            {
                // Validate it's valid JSON
                var parsed = System.Text.Json.JsonSerializer.Deserialize<List<DeployScriptDefinition>>(textBox.Text, JsonDefaults.Options);
                // A literal `null` document deserializes without error but gives null, so it is
                // rejected here. It would otherwise be saved as-is.
                if (parsed == null)
                {
                    errorText.Text = "JSON parsed as null. Expected a JSON array.";
                    errorText.Visibility = Visibility.Visible;
                    return;
                }

                // The raw text is saved rather than the parsed list, so the user's formatting is
                // kept. Parsing only checks that the text deserializes.
                this._store.SaveRawJson(textBox.Text);
                // The menu is rebuilt before the window closes, so it reflects the saved file.
                this.PopulateMenu(mainWindow, getActiveTab);
                editorWindow.Close();
            }
            catch (System.Text.Json.JsonException ex)
            {
                errorText.Text = $"JSON Error: {ex.Message}";
                errorText.Visibility = Visibility.Visible;
            }
        };

        buttonPanel.Children.Add(cancelBtn);
        buttonPanel.Children.Add(saveBtn);
        Grid.SetRow(buttonPanel, 2);
        grid.Children.Add(buttonPanel);

        editorWindow.Content = grid;
        // ShowDialog blocks until the editor closes, so this menu click does not return while
        // editing.
        editorWindow.ShowDialog();
    }

    public void RunDeployScript(DeployScriptDefinition script, MainViewModel viewModel, Window owner)
    {
        // Safety preview: a script that has never been human-verified (never
        // passed a safety preview) gets one before it runs.
        if (DeployScriptService.RequiresPreview(script))
        {
            // A script that needs the preview skips the ConfirmBeforeRun prompt, because the
            // preview already asks.
            if (!this.ShowFirstRunPreview(script, viewModel, owner))
                return;
        }
        else if (script.ConfirmBeforeRun)
        {
            bool confirmed = this._dialogs.Confirm(
                $"Run script \"{script.Name}\"?\n\nCommand: {script.Command}",
                "Confirm Script");
            if (!confirmed)
                return;
        }

        // Stamp the "last run" date before launching so the menu reorders
        // immediately on return.
        this._store.MarkScriptRun(script.Name, script.Project);

        var outputWindow = new DeployScriptOutputWindow { Owner = owner };
        // Capture the owner tab + time before launching so the completion
        // callback can attribute a failure to the tab that kicked
        // the script off — even if the user switches tabs while it runs.
        ChatSessionViewModel? ownerSession = viewModel.ActiveChatSession;
        DateTime startedAt = DateTime.UtcNow;

        // Warning-aware routing: the script's working directory (the project it
        // builds) is the bucket key, falling back to the tab active when the
        // script launched.
        string warningBucket = ResolveWarningBucket(
            script.WorkingDirectory,
            viewModel.WorkingDirectory);

        // Capture warnings unconditionally on completion — success or failure —
        // because a successful build can still carry warnings worth
        // recording. Capture runs off the UI thread so it doesn't block.
        outputWindow.OnDeployScriptCompleted += (scriptName, output, success) =>
        {
            // This is started and not awaited. CaptureBuildWarnings swallows its own exceptions,
            // so a parse failure cannot reach this callback.
            System.Threading.Tasks.Task.Run(() => this.CaptureBuildWarnings(warningBucket, output));

            // If the script failed, hand the captured output to the owning tab
            // so the error can be read and fixed. Skip cancellations — the user
            // killed it on purpose.
            if (success || outputWindow.WasCancelledByUser) return;
            // If the tab had no active chat session at launch, the failure is not reported
            // anywhere.
            ownerSession?.AddDeployScriptFailure(scriptName, output, startedAt);
        };
        outputWindow.Show();
        // The completion handler is attached before the run starts, so a script that finishes
        // quickly still triggers it. The call is not awaited, so this method returns while the
        // script runs.
        outputWindow.RunDeployScriptAsync(script, viewModel.WorkingDirectory);
    }

    /// <summary>
    /// Resolves the build-time-warning bucket for a deploy script's output:
    /// the script's working directory if set, otherwise the tab
    /// working directory active when the script launched. Relative working
    /// directories are joined against the tab directory. Returns the tab
    /// directory unchanged when the script has no working directory.
    /// </summary>
    internal static string ResolveWarningBucket(string? scriptWorkingDirectory, string? tabWorkingDirectory)
    {
        // With no script directory, the tab directory is used. If both are missing the result is
        // "", which CaptureBuildWarnings treats as a no-op.
        if (string.IsNullOrEmpty(scriptWorkingDirectory))
            return tabWorkingDirectory ?? "";
        // For example, "build" with tab "C:\repo" gives "C:\repo\build". Unlike the preview,
        // segments such as ".." are not normalized. A relative path with no tab directory is
        // returned as it is.
        if (!Path.IsPathRooted(scriptWorkingDirectory) && !string.IsNullOrEmpty(tabWorkingDirectory))
            return Path.Combine(tabWorkingDirectory, scriptWorkingDirectory);
        return scriptWorkingDirectory;
    }

    /// <summary>
    /// Parses build output for warnings and records them in the storage store.
    /// A missing project path or unavailable store is a no-op.
    /// </summary>
    private void CaptureBuildWarnings(string? projectPath, string output)
    {
        // Empty output and a missing store both skip parsing altogether.
        if (_buildWarnings == null || string.IsNullOrWhiteSpace(projectPath) || string.IsNullOrEmpty(output))
            return;
        try
        {
            var parsed = BuildWarningParser.ParseWarnings(output);
            // Record is called only when at least one warning was parsed.
            if (parsed.Count > 0)
                _buildWarnings.Record(projectPath, parsed);
        }
        catch
        {
            // Warning capture is best-effort — a failure must never turn a
            // successful deploy into a reported error.
        }
    }

    /// <summary>
    /// Runs the safety analyzer and shows the first-run preview window.
    /// Returns true when the script should proceed, false when the user cancelled.
    /// On "Trust and run" the script is marked as verified
    /// so the gate does not fire again. On cancel nothing is persisted.
    /// </summary>
    private bool ShowFirstRunPreview(DeployScriptDefinition script, MainViewModel viewModel, Window owner)
    {
        // This is the same join rule as ResolveWarningBucket, but GetFullPath also collapses ".."
        // segments. That way the analyzer compares against the real target directory.
        string workingDir = viewModel.WorkingDirectory ?? "";
        string scriptCwd = !string.IsNullOrWhiteSpace(script.WorkingDirectory)
            ? script.WorkingDirectory
            : workingDir;
        if (!string.IsNullOrWhiteSpace(script.WorkingDirectory)
            && !Path.IsPathRooted(script.WorkingDirectory)
            && !string.IsNullOrEmpty(workingDir))
        {
            // If the path cannot be resolved, the unjoined relative directory is kept and analyzed
            // as it is.
            try { scriptCwd = Path.GetFullPath(Path.Combine(workingDir, script.WorkingDirectory)); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException) { /* keep raw */ }
        }

        IReadOnlyList<KnownProject> known = this.KnownProjectsProvider?.Invoke() ?? Array.Empty<KnownProject>();
        // When no owning project is found, the script's own directory is treated as its project
        // root.
        string? ownerPath = DeployScriptService.ResolveOwnerProjectPath(script, known) ?? scriptCwd;
        var analysis = DeployScriptSafetyAnalyzer.Analyze(script.Command, scriptCwd, ownerPath, known);

        var preview = new DeployScriptPreviewWindow(script.Command, scriptCwd, script.Project ?? "", analysis.Reasons)
        {
            Owner = owner
        };
        preview.ShowDialog();

        // Closing the preview without choosing falls through to default and cancels the run.
        switch (preview.Result)
        {
            case DeployScriptPreviewResult.RunOnce:
                return true;
            case DeployScriptPreviewResult.TrustAndRun:
                try { this._store.SetVerified(script.Name, script.Project); }
                catch { /* best-effort persist; run proceeds regardless */ }
                // The in-memory copy is set even when the store write fails, so this object stays
                // marked verified.
                script.Verified = true;
                return true;
            default:
                return false;
        }
    }
}
