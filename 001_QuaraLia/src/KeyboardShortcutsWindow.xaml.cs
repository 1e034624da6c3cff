/*
 * Shows a shortcuts reference window that closes from its Close button or the Escape key. Escape
 * is marked handled, and every other key goes to the base handler.
 */
using System.Windows;
using System.Windows.Input;

namespace QuaraLia;

/// <summary>Keyboard shortcuts reference (Tools menu).</summary>
public partial class KeyboardShortcutsWindow : Window
{
    public KeyboardShortcutsWindow()
    {
        InitializeComponent();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }
}
