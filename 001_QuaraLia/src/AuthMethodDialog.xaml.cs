using System.Windows;
using QuaraLia.Core.Models;

namespace QuaraLia;

/// <summary>
/// Chooses how a new SSH connection signs in: one of the vault's keys, or a password.
/// </summary>
public partial class AuthMethodDialog : Window
{
    public AuthMethodDialog(IReadOnlyList<SshKey> keys)
    {
        InitializeComponent();
        KeyCombo.ItemsSource = keys;
        KeyCombo.SelectedIndex = keys.Count > 0 ? 0 : -1;
    }

    public SshAuthMethod SelectedMethod { get; private set; } = SshAuthMethod.Password;

    /// <summary>The chosen key's id when the method is Key.</summary>
    public string? SelectedKeyId { get; private set; }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (KeyRadio.IsChecked == true)
        {
            if (KeyCombo.SelectedItem is not SshKey key) return;
            SelectedMethod = SshAuthMethod.Key;
            SelectedKeyId = key.Id;
        }
        else
        {
            SelectedMethod = SshAuthMethod.Password;
            SelectedKeyId = null;
        }
        DialogResult = true;
    }
}
