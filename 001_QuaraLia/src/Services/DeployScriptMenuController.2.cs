/*
 * Builds the main window's deploy scripts submenu from definitions loaded by the store. It runs a
 * chosen script in an output window and reports the result to the active tab's view model.
 * PopulateMenu rebuilds on its first call and afterwards only when the store's write time changes.
 * It reattaches itself to SubmenuOpened, so every opening of the menu checks the file again. The
 * edit dialog checks that the text parses as a script list, then saves the raw text and
 * repopulates the menu.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Models;
using QuaraLia.Services;
using QuaraLia.ViewModels;
using QuaraLia.Views;

namespace QuaraLia.Services;

public class DeployScriptMenuController
{
	private readonly DeployScriptService _store;
	private readonly IUserPromptDialogs _dialogs;
	/// <summary>
	/// This stays null until the first rebuild. Once it is set, later calls may skip when the write
	/// time is unchanged.
	/// </summary>
	private Func<MainViewModel?>? _getActiveTab;
	private MainWindow? _mainWindow;
	/// <summary>
	/// The handler is kept so it can be detached before a new one is attached, which leaves exactly
	/// one refresh handler on the menu.
	/// </summary>
	private RoutedEventHandler? _submenuRefreshHandler;
	/// <summary>
	/// This guards against reentry: a PopulateMenu call made while the menu is being rebuilt
	/// returns at once.
	/// </summary>
	private bool _isPopulating;
	/// <summary>
	/// Holds the scripts' write time from the last rebuild, which is compared with the store's
	/// current value to notice edits.
	/// </summary>
	private DateTime _lastWriteTime;

	public DeployScriptMenuController(DeployScriptService store, IUserPromptDialogs dialogs)
	{
		_store = store;
		_dialogs = dialogs;
	}

	public void PopulateMenu(MainWindow mainWindow, Func<MainViewModel?> getActiveTab)
	{
		if (_isPopulating) return;

		var writeTime = _store.GetScriptsLastWriteTimeUtc();
		// The first call always rebuilds because _getActiveTab is still null. After that, an
		// unchanged write time means the menu is already current. For example, opening the submenu
		// twice without editing the file rebuilds it once.
		if (_getActiveTab != null && writeTime == _lastWriteTime)
			return;

		_isPopulating = true;
		try
		{
			_lastWriteTime = writeTime;
			_getActiveTab = getActiveTab;
			_mainWindow = mainWindow;

			var scripts = _store.LoadDeployScripts();

			if (_submenuRefreshHandler != null)
			{
				mainWindow.DeployScriptsMenu.SubmenuOpened -= _submenuRefreshHandler;
			}

			// The new handler captures these arguments, so later refreshes use the latest window
			// and tab accessor.
			_submenuRefreshHandler = (_, _) => PopulateMenu(mainWindow, getActiveTab);
			mainWindow.DeployScriptsMenu.SubmenuOpened += _submenuRefreshHandler;

			PopulateMenuInternal(mainWindow.DeployScriptsMenu, scripts, mainWindow, getActiveTab);
		}
		finally
		{
			_isPopulating = false;
		}
	}

	private void PopulateMenuInternal(MenuItem targetMenu, List<DeployScriptDefinition> scripts, MainWindow mainWindow, Func<MainViewModel?> getActiveTab)
	{
		// Clearing first is needed because the same menu is rebuilt in place on every refresh.
		targetMenu.Items.Clear();

		// Scripts with a null or empty Project are listed at the bottom, and the rest are grouped
		// by project and ordered by name. grouped is a deferred query, so each Any and foreach
		// evaluates it again over scripts.
		var ungrouped = scripts.Where(t => string.IsNullOrEmpty(t.Project)).ToList();
		var grouped = scripts
			.Where(t => !string.IsNullOrEmpty(t.Project))
			.GroupBy(t => t.Project!)
			.OrderBy(g => g.Key);

		if (grouped.Any())
		{
			// This is a disabled, non-focusable label, added only when at least one project group
			// exists.
			var groupedHeader = new MenuItem
			{
				Header = "PROJECTS",
				IsEnabled = false,
				IsHitTestVisible = false,
				Focusable = false,
				FontSize = 10,
				Padding = new Thickness(0, 2, 0, 2)
			};
			targetMenu.Items.Add(groupedHeader);
		}

		foreach (var group in grouped)
		{
			var projectMenu = new MenuItem { Header = group.Key, ToolTip = $"Scripts for project: {group.Key}" };

			foreach (var tool in group)
			{
				// Each Click lambda captures its own definition through this local.
				var scriptDef = tool;
				var projectItem = new MenuItem
				{
					Header = tool.Name,
					InputGestureText = tool.HotKey ?? "",
					ToolTip = $"Runs shell command:\n{scriptDef.Command}"
				};
				// The active tab is looked up at click time, and the null-forgiving operator
				// assumes that a tab exists then.
				projectItem.Click += (_, _) => RunDeployScript(scriptDef, getActiveTab()!, mainWindow);
				projectMenu.Items.Add(projectItem);
			}

			targetMenu.Items.Add(projectMenu);
		}

		// This separator is added only when both project submenus and ungrouped items exist. The
		// later one divides scripts from Edit and Help and is skipped when there are no scripts.
		if (grouped.Any() && ungrouped.Count > 0)
		{
			targetMenu.Items.Add(new Separator());
		}

		foreach (var tool in ungrouped)
		{
			var scriptDef = tool;
			var item = new MenuItem
			{
				Header = tool.Name,
				InputGestureText = tool.HotKey ?? "",
				ToolTip = $"Runs shell command:\n{scriptDef.Command}"
			};
			item.Click += (_, _) => RunDeployScript(scriptDef, getActiveTab()!, mainWindow);
			targetMenu.Items.Add(item);
		}

		if (scripts.Count > 0)
		{
			targetMenu.Items.Add(new Separator());
		}

		var editItem = new MenuItem { Header = "Edit Scripts...", ToolTip = "Open the built-in editor to modify deploy scripts." };
		editItem.Click += (_, _) => EditDeployScriptsJson(mainWindow, getActiveTab);
		targetMenu.Items.Add(editItem);

		var helpItem = new MenuItem { Header = "How to add a script", ToolTip = "Show instructions for adding custom scripts." };
		helpItem.Click += (_, _) => _dialogs.ShowInfo(ScriptHelpText, "How to Add a Script");
		targetMenu.Items.Add(helpItem);
	}

	private void EditDeployScriptsJson(MainWindow mainWindow, Func<MainViewModel?> getActiveTab)
	{
		// The dialog edits the raw file text, and Save writes that same text back, so the user's
		// formatting is kept.
		var rawJson = _store.LoadRawJson();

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

		var textBox = new TextBox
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
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new Thickness(0, 12, 0, 0)
		};

		var cancelBtn = new Button
		{
			Content = "Cancel",
			Padding = new Thickness(20, 6, 20, 6),
			Margin = new Thickness(0, 0, 8, 0),
			Style = (Style)Application.Current.FindResource("CancelButton")
		};
		cancelBtn.Click += (_, _) => editorWindow.Close();

		var saveBtn = new Button
		{
			Content = "Save",
			Padding = new Thickness(20, 6, 20, 6),
			Style = (Style)Application.Current.FindResource("PrimaryButton")
		};
		saveBtn.Click += (_, _) =>
		{
			try
			{
				// Parsing is used only to validate, and the parsed list is thrown away. A literal
				// null parses to null and is rejected. Bad syntax or a non-array value throws
				// JsonException, whose message is shown in errorText while the window stays open.
				var scripts = JsonSerializer.Deserialize<List<DeployScriptDefinition>>(textBox.Text, JsonDefaults.Options);
				if (scripts == null)
				{
					errorText.Text = "JSON parsed as null. Expected a JSON array.";
					errorText.Visibility = Visibility.Visible;
					return;
				}

				_store.SaveRawJson(textBox.Text);
				// Repopulating after the save lets the write-time check pick up the changed file.
				PopulateMenu(mainWindow, getActiveTab);
				editorWindow.Close();
			}
			catch (JsonException ex)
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
		// The window is modal, so this method returns only after Save or Cancel closes it.
		editorWindow.ShowDialog();
	}

	public void RunDeployScript(DeployScriptDefinition script, MainViewModel viewModel, Window owner)
	{
		// Declining the prompt returns before anything is added to the chat.
		if (script.ConfirmBeforeRun)
		{
			var confirm = _dialogs.Confirm(
				$"Run script \"{script.Name}\"?\n\nCommand: {script.Command}",
				"Confirm Script");
			if (!confirm) return;
		}

		// If the view model returns an item, completion updates that item; otherwise the output is
		// added as a new entry.
		var subChatItem = viewModel.AddDeployScriptStarted(script.Name);

		var window = new DeployScriptOutputWindow { Owner = owner };
		window.OnDeployScriptCompleted += (scriptName, output, success) =>
		{
			if (subChatItem != null)
			{
				viewModel.CompleteDeployScript(subChatItem, output, success);
			}
			else
			{
				viewModel.AddDeployScriptOutput(scriptName, output);
			}
		};
		// The window is not modal and the run is started without awaiting. This method therefore
		// returns while the script runs, and results arrive through OnDeployScriptCompleted.
		window.Show();
		window.RunDeployScriptAsync(script, viewModel.WorkingDirectory);
	}

	/// <summary>
	/// The help menu item shows this text, which describes the JSON fields that the editor saves.
	/// </summary>
	private static string ScriptHelpText { get; } = string.Join("\n",
		"Deploy scripts are stored in tasks.json as a JSON array.",
		"",
		"Each script has these fields:",
		"  • name — display name in the menu",
		"  • command — shell command to run",
		"  • project — (optional) project name for grouping in submenu",
		"  • hotKey — (optional) keyboard shortcut hint",
		"  • confirmBeforeRun — (optional) ask before running",
		"",
		"Example:",
		"[",
		"  {",
		"    \"name\": \"Deploy API\",",
		"    \"command\": \"powershell ./deploy-api.ps1\",",
		"    \"project\": \"MyProject\"",
		"  }",
		"]",
		"",
		"All scripts appear in the Deploy Scripts menu.",
		"Scripts with a 'project' field are grouped into a submenu.",
		"",
		"Use Edit Scripts... to modify, or ask Claude to add a script for you.");
}
