/*
 * Shows an About dialog filled from the assembly's informational version, the running executable's
 * last-write date and a support address, and opens health-check and chat-store hygiene dialogs
 * from its buttons. The constructor keeps the optional working directory, chat history and dev KB
 * service, and the click handlers later pass them to those child windows. With no chat history,
 * the store button is hidden and its handler does nothing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using QuaraLia.Core.Services;
using QuaraLia.Services;

namespace QuaraLia;

/// <summary>
/// Lightweight 'About' window showing version/build info and support email.
/// </summary>
public partial class AboutWindow : Window
{
    private const string Email = "support@orchestra.example";
    private readonly string? _workingDirectory;
    private readonly ChatHistoryService? _chatHistory;
    private readonly DevKbService? _devKb;

    public AboutWindow(string? workingDirectory = null, ChatHistoryService? chatHistory = null, DevKbService? devKb = null)
    {
        InitializeComponent();
        _workingDirectory = workingDirectory;
        _chatHistory = chatHistory;
        _devKb = devKb;

        // Read version
        var infoVersion = typeof(AboutWindow).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion ?? "unknown";

        // A version such as "1.2.3+abcdef1234" gives "1.2.3" and the hash cut to "abcdef1";
        // without a '+' the hash is empty, so the Build segment is left off the label.
        var parts = infoVersion.Split('+');
        var version = parts[0];
        var buildHash = parts.Length > 1 ? parts[1][..System.Math.Min(7, parts[1].Length)] : "";

        // Read build timestamp from the running exe
        var exePath = Environment.ProcessPath ?? "";
        // Uses the executable's last-write time, in local time, as the build date, and "unknown"
        // when there is no process path or the file is missing.
        var buildDate = !string.IsNullOrEmpty(exePath) && File.Exists(exePath)
            ? File.GetLastWriteTime(exePath).ToString("yyyy-MM-dd")
            : "unknown";

        TitleText.Text = "QuaraLia Developer Orchestra";
        VersionText.Text = $"v{version}";
        var buildInfo = $"Built: {buildDate}";
        if (!string.IsNullOrEmpty(buildHash)) buildInfo += $"  |  Build: {buildHash}";
        BuildText.Text = buildInfo;
        EmailText.Text = $"Support: {Email}";

        // Hygiene is only meaningful when there is a chat history to inspect.
        if (_chatHistory == null) ChatStoreButton.Visibility = Visibility.Collapsed;
    }

    private void CopyEmail_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A clipboard failure shows as a "Failed" caption instead of an error; the filter lets
            // out-of-memory exceptions propagate.
            Clipboard.SetText(Email);
            CopyEmailButton.Content = "Copied!";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            CopyEmailButton.Content = "Failed";
        }
    }

    private void HealthCheck_Click(object sender, RoutedEventArgs e)
    {
        // Builds a fresh service on each click; _devKb may be null here.
        var service = new HealthCheckService(new ClaudeCodeDependencyService(), _devKb);
        new HealthCheckWindow(service, _workingDirectory, false) { Owner = this }.ShowDialog();
    }

    private void ChatStore_Click(object sender, RoutedEventArgs e)
    {
        if (_chatHistory == null) return;
        new StoreHygieneWindow(_chatHistory) { Owner = this }.ShowDialog();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
