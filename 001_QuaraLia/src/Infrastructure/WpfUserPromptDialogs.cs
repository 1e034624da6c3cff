/*
 * Shows modal MessageBox prompts for IUserPromptDialogs. Confirm offers Yes and No and returns
 * true only on Yes, and ShowInfo shows an OK-only information box. Both calls block until the box
 * is dismissed.
 */
using System.Windows;
using QuaraLia.Core.Abstractions;

namespace QuaraLia.Infrastructure;

/// <summary>
/// WPF-specific implementation of IUserPromptDialogs
/// This goes in the WPF assembly (QuaraLia.Infrastructure)
/// </summary>
public sealed class WpfUserPromptDialogs : IUserPromptDialogs
{
    public bool Confirm(string message, string title)
    {
        var result = MessageBox.Show(
            message,
            title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        
        // Any result other than Yes counts as a refusal.
        return result == MessageBoxResult.Yes;
    }

    public void ShowInfo(string message, string title)
    {
        MessageBox.Show(
            message,
            title,
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }
}
