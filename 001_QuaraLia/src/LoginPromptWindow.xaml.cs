using System.Diagnostics;
using System.Windows;
using QuaraLia.Services;

namespace QuaraLia;

/// <summary>
/// Asks the user to sign in to Claude Code: opens the CLI in a console for its /login, then
/// checks the sign-in. <see cref="Success"/> is true once the CLI reports a signed-in account.
/// </summary>
public partial class LoginPromptWindow : Window
{
    private readonly ClaudeCodeDependencyService _depService;
    private readonly string _exePath;

    public LoginPromptWindow(ClaudeCodeDependencyService depService, string exePath, bool sessionExpired)
    {
        _depService = depService;
        _exePath = exePath;
        InitializeComponent();
        if (sessionExpired) HeaderText.Text = "Your Anthropic sign-in expired";
    }

    public bool Success { get; private set; }

    private void SignIn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(_exePath) { UseShellExecute = true })?.Dispose();
            StatusText.Text = "Finish the sign-in in the console, then click Check.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Cannot start {_exePath}: {ex.Message}";
        }
    }

    private void Check_Click(object sender, RoutedEventArgs e)
    {
        if (_depService.IsAuthenticated())
        {
            Success = true;
            DialogResult = true;
            return;
        }
        StatusText.Text = "Not signed in yet.";
    }
}
