/*
 * Builds a modal single-line text prompt in code and blocks until the user closes it. Show picks
 * an owner window, resolves theme brushes through ResolveBrush, and wires OK, Cancel and Escape to
 * the window's DialogResult. OK copies the trimmed text into a captured local, and Show returns
 * that local only when ShowDialog reports true, so every other way of closing yields null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;

namespace QuaraLia.Infrastructure;

/// <summary>
/// Tiny themed text-input modal with a single field. Resolves colors from the
/// active theme's brush resources so it matches the rest of the UI rather
/// than using the system dialog chrome.
/// </summary>
public static class TextPromptDialog
{
    /// <summary>
    /// Modal prompt with a single text field.
    /// Returns null on Cancel, the trimmed input on OK (which may be empty —
    /// callers decide whether an empty answer means "use the default").
    /// </summary>
    public static string? Show(string title, string prompt, string? initial = null)
    {
        // Prefers whichever window is active; if none is, it falls back to MainWindow, and if that
        // is also null the dialog has no owner and centers on screen.
        var owner = System.Windows.Application.Current?.Windows
            .OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? System.Windows.Application.Current?.MainWindow;

        // Each brush falls back to a fixed color when there is no current Application, the key is
        // missing, or the resource is not a Brush; for example, with no "TextBrush" the text is
        // white.
        var background = ResolveBrush("SurfaceBrush", new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x2E)));
        var foreground = ResolveBrush("TextBrush", Brushes.White);
        var border = ResolveBrush("BorderBrush", new SolidColorBrush(Color.FromRgb(0x45, 0x47, 0x5A)));
        var accent = ResolveBrush("AccentBrush", new SolidColorBrush(Color.FromRgb(0x89, 0xB4, 0xFA)));
        var inputBg = ResolveBrush("BackgroundBrush", new SolidColorBrush(Color.FromRgb(0x18, 0x18, 0x25)));

        var window = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.Height,
            Width = 360,
            WindowStyle = WindowStyle.ToolWindow,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Owner = owner,
            Background = background,
            ShowInTaskbar = false,
        };

        var promptText = new TextBlock
        {
            Text = prompt,
            Foreground = foreground,
            Margin = new Thickness(0, 0, 0, 6),
        };

        var input = new TextBox
        {
            Text = initial ?? "",
            Foreground = foreground,
            Background = inputBg,
            CaretBrush = foreground,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(0, 0, 0, 12),
        };

        // Written only by the OK handler, so it stays null on Cancel, Escape or a title-bar close.
        string? result = null;
        var okBtn = new Button
        {
            Content = "OK",
            IsDefault = true,
            MinWidth = 72,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(8, 3, 8, 3),
            Foreground = Brushes.Black,
            Background = accent,
            BorderThickness = new Thickness(0),
        };
        okBtn.Click += (_, _) =>
        {
            // Trimming means "  abc " gives "abc" and input of only spaces gives an empty string,
            // not null.
            result = input.Text.Trim();
            window.DialogResult = true;
        };

        var cancelBtn = new Button
        {
            Content = "Cancel",
            IsCancel = true,
            MinWidth = 72,
            Padding = new Thickness(8, 3, 8, 3),
            Foreground = foreground,
            Background = Brushes.Transparent,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
        };
        cancelBtn.Click += (_, _) => window.DialogResult = false;

        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        buttons.Children.Add(okBtn);
        buttons.Children.Add(cancelBtn);

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(promptText);
        panel.Children.Add(input);
        panel.Children.Add(buttons);
        window.Content = panel;

        // Focusing and selecting all of the initial text once the window is loaded lets typing
        // replace the default straight away.
        window.Loaded += (_, _) =>
        {
            input.Focus();
            input.SelectAll();
        };

        // Escape sets DialogResult to false, and marking the key handled stops it from routing any
        // further.
        window.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                window.DialogResult = false;
                e.Handled = true;
            }
        };

        // The using block disposes the scope when ShowDialog returns or throws.
        using (AppModalScope.Enter())
        {
            var dialogResult = window.ShowDialog();
            // Any result other than true, including a title-bar close, returns null even if the OK
            // handler ran earlier.
            return dialogResult == true ? result : null;
        }
    }

    /// <summary>
    /// Looks the key up through the current Application's resources and uses the fallback when that
    /// lookup does not produce a Brush.
    /// </summary>
    internal static Brush ResolveBrush(string key, Brush fallback)
        => System.Windows.Application.Current?.TryFindResource(key) as Brush ?? fallback;
}
