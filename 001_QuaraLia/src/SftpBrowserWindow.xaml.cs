using System.Windows;
using System.Windows.Input;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia;

/// <summary>
/// Browses an SSH connection's files over SFTP: folders open on double-click, files open in
/// the SFTP text editor.
/// </summary>
public partial class SftpBrowserWindow : Window
{
    private readonly SshClientService _ssh;
    private readonly SshConnection _connection;
    private string _path = ".";

    public SftpBrowserWindow(SshClientService ssh, SshConnection connection)
    {
        _ssh = ssh;
        _connection = connection;
        InitializeComponent();
        Title = $"SFTP — {connection.Name}";
        Loaded += async (_, _) => await LoadAsync(".");
    }

    private async Task LoadAsync(string path)
    {
        StatusText.Text = "Loading...";
        try
        {
            var entries = await _ssh.SftpListAsync(_connection.Id, path);
            _path = path;
            PathBox.Text = path;
            EntriesList.ItemsSource = entries.OrderByDescending(e => e.IsDirectory).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
            StatusText.Text = $"{entries.Count} item(s)";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Cannot list {path}: {ex.Message}";
        }
    }

    private async void EntriesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (EntriesList.SelectedItem is not SftpFileInfo entry) return;
        if (entry.IsDirectory)
            await LoadAsync(entry.FullPath);
        else
            new SftpTextEditorWindow(_ssh, _connection, entry.FullPath) { Owner = this }.Show();
    }

    private async void Up_Click(object sender, RoutedEventArgs e)
    {
        var trimmed = _path.TrimEnd('/');
        int slash = trimmed.LastIndexOf('/');
        string parent = slash > 0 ? trimmed[..slash] : slash == 0 ? "/" : "..";
        await LoadAsync(parent);
    }

    private async void Go_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(PathBox.Text)) await LoadAsync(PathBox.Text.Trim());
    }
}
