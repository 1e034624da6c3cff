using System.Windows;

namespace QuaraLia;

/// <summary>Asks for a password or passphrase; <see cref="Password"/> holds it after OK.</summary>
public partial class PasswordInputDialog : Window
{
    public PasswordInputDialog(string prompt)
    {
        InitializeComponent();
        PromptText.Text = prompt;
        Loaded += (_, _) => PasswordBox.Focus();
    }

    public string Password => PasswordBox.Password;

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
