/*
 * Shows who a connection is shared with and adds or removes shares through SshClientService. The
 * recipient list is an ObservableCollection bound to the grid, filled on Loaded and refilled after
 * each successful share or revoke. A share takes the trimmed email after a basic format check, and
 * a revoke takes the user id in the clicked button's Tag after a confirmation. Failures are shown
 * in ErrorText instead of a message box.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuaraLia.Core.Services;

namespace QuaraLia;

/// <summary>
/// Lets the owner of a credentialed SSH connection share it with another
/// user (by email) or revoke a share they previously created.
/// </summary>
public partial class ShareConnectionDialog : Window
{
    private readonly SshClientService _sshService;
    private readonly string _connectionId;

    /// <summary>Backs the recipients grid.</summary>
    public System.Collections.ObjectModel.ObservableCollection<SshClientService.ShareRecipient> Recipients { get; } = new();

    public ShareConnectionDialog(SshClientService sshService, string connectionId,
        string connectionName, string host, int port)
    {
        _sshService = sshService;
        _connectionId = connectionId;
        InitializeComponent();

        ConnectionNameRun.Text = connectionName;
        ConnectionHostRun.Text = $"{host}:{port}";
        SharesGrid.ItemsSource = Recipients;

        Loaded += async (_, _) => await LoadRecipientsAsync();
    }

    private async Task LoadRecipientsAsync()
    {
        try
        {
            var recipients = await _sshService.GetShareRecipientsAsync(_connectionId);
            // Cleared only after the fetch succeeds, so a failed reload leaves the previous rows
            // in place.
            Recipients.Clear();
            foreach (var r in recipients)
                Recipients.Add(r);
        }
        catch (Exception)
        {
            // Keep the list as it was.
        }
    }

    private async void ShareButton_Click(object sender, RoutedEventArgs e)
    {
        await DoShareAsync();
    }

    private void EmailBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Fire-and-forget; errors from the share call are caught and shown inside
            // DoShareAsync.
            _ = DoShareAsync();
        }
    }

    private async Task DoShareAsync()
    {
        var email = EmailBox.Text.Trim();
        if (string.IsNullOrEmpty(email) || !email.Contains('@') || email.IndexOf('@') == 0
            || email.IndexOf('@') == email.Length - 1 || email.LastIndexOf('.') <= email.IndexOf('@') + 1)
        {
            ShowError("Please enter a valid email address.");
            return;
        }
        HideError();
        // Disabled while the request runs so Enter or a click cannot send it twice; re-enabled in
        // finally.
        ShareBtn.IsEnabled = false;
        try
        {
            await _sshService.ShareConnectionAsync(email, _connectionId, CancellationToken.None);
            // The box is cleared only after a successful share, so a failed address stays for
            // correction.
            EmailBox.Text = "";
            await LoadRecipientsAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            ShareBtn.IsEnabled = true;
        }
    }

    private async void RevokeButton_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag holds a string user id lead to a revoke.
        if (sender is not Button { Tag: string userId })
            return;

        // The email is shown when the id is in the current list; otherwise the raw id is.
        var displayText = Recipients.FirstOrDefault(r => r.UserId == userId)?.Email
            ?? userId;
        var confirm = MessageBox.Show(this, $"Revoke sharing with {displayText}?", "Confirm Revoke",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
            return;

        try
        {
            await _sshService.RevokeShareAsync(_connectionId, userId);
            await LoadRecipientsAsync();
        }
        catch (Exception ex)
        {
            // Errors from either the revoke or the reload end up here.
            ShowError(ex.Message);
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void HideError()
    {
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
