/*
 * Builds a borderless modal dialog in code that lists the running work and offers three choices
 * for a ready update. Colours come from application resources when they exist, with fixed fallback
 * colours. A choice button or key press records the choice and sets DialogResult, which ends
 * ShowDialog. Show then returns the recorded choice. Closing without a choice leaves the default
 * Later.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuaraLia.Views;

/// <summary>
/// Asks what to do with a ready update while work is still running.
/// </summary>
public sealed class UpdateBusyDialog : Window
{
    /// <summary>
    /// Defaults to Later, so any close that does not pass through CloseWith reports Later.
    /// </summary>
    public UpdateBusyChoice Choice { get; private set; } = UpdateBusyChoice.Later;

    /// <summary>
    /// Private; callers go through Show, which also sets the owner.
    /// </summary>
    private UpdateBusyDialog(IReadOnlyList<string> busyItems, string version)
    {
        var surfaceBrush = Brush("SurfaceBrush", Color.FromRgb(40, 40, 60));
        var backgroundBrush = Brush("BackgroundBrush", Color.FromRgb(30, 30, 46));
        var borderBrush = Brush("BorderBrush", Color.FromRgb(69, 71, 90));
        var primaryBrush = Brush("PrimaryBrush", Color.FromRgb(137, 180, 250));
        var textBrush = Brush("TextBrush", Color.FromRgb(205, 214, 244));
        var textSecBrush = Brush("TextSecondaryBrush", Color.FromRgb(166, 173, 200));
        var surfaceLightBrush = Brush("SurfaceLightBrush", Color.FromRgb(49, 50, 68));

        Title = "Update Available";
        // WPF allows AllowsTransparency only together with WindowStyle.None. With the transparent
        // background, the rounded outer Border forms the visible shape.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // Width stays at 460 while height follows the content.
        SizeToContent = SizeToContent.Height;
        Width = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Brushes.Transparent;
        AllowsTransparency = true;

        var root = new StackPanel();

        root.Children.Add(new TextBlock
        {
            Text = "Update Available",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = primaryBrush,
            Margin = new Thickness(0, 0, 0, 6)
        });

        // The version line is left out when version is null or empty.
        if (!string.IsNullOrEmpty(version))
        {
            root.Children.Add(new TextBlock
            {
                Text = $"Version {version} is ready to install.",
                FontSize = 13,
                Foreground = textBrush,
                Margin = new Thickness(0, 0, 0, 12),
                TextWrapping = TextWrapping.Wrap
            });
        }

        root.Children.Add(new TextBlock
        {
            Text = "Some work is still running:",
            FontSize = 13,
            Foreground = textBrush,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });

        var busyList = new StackPanel();
        foreach (var item in busyItems)
        {
            busyList.Children.Add(new TextBlock
            {
                Text = $"• {item}",
                FontSize = 12,
                Foreground = textSecBrush,
                Margin = new Thickness(0, 1, 0, 1),
                TextWrapping = TextWrapping.Wrap
            });
        }

        // With no busy items, a generic placeholder is shown so the box is never blank.
        if (busyItems.Count == 0)
        {
            busyList.Children.Add(new TextBlock
            {
                Text = "• active work",
                FontSize = 12,
                Foreground = textSecBrush
            });
        }

        // MaxHeight 160 caps the list box; longer lists scroll inside it instead of growing the
        // dialog.
        root.Children.Add(new Border
        {
            Background = backgroundBrush,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 16),
            MaxHeight = 160,
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = busyList
            }
        });

        // The first option gets the filled primary style and matches the Return key in the KeyDown
        // handler.
        root.Children.Add(MakeChoiceButton("Update when everything finishes", primaryBrush, backgroundBrush, borderBrush, primaryBrush, UpdateBusyChoice.Defer));
        root.Children.Add(MakeChoiceButton("Update now", surfaceLightBrush, textBrush, borderBrush, primaryBrush, UpdateBusyChoice.UpdateNow));
        root.Children.Add(MakeChoiceButton("Later", surfaceLightBrush, textBrush, borderBrush, primaryBrush, UpdateBusyChoice.Later));

        Content = new Border
        {
            Background = surfaceBrush,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(28),
            Child = root
        };

        // Return picks Defer and Escape picks Later; other keys do nothing.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return) CloseWith(UpdateBusyChoice.Defer);
            else if (e.Key == Key.Escape) CloseWith(UpdateBusyChoice.Later);
        };
    }

    private Border MakeChoiceButton(
        string label, Brush bg, Brush fg, Brush border, Brush hover, UpdateBusyChoice choice)
    {
        var btn = new Border
        {
            Background = bg,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(16, 9, 16, 9),
            Margin = new Thickness(0, 0, 0, 8),
            Cursor = Cursors.Hand,
            Child = new TextBlock
            {
                Text = label,
                Foreground = fg,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center
            }
        };

        // The original background is captured so MouseLeave restores it after the hover colour.
        var normal = bg;
        btn.MouseEnter += (_, _) => btn.Background = hover;
        btn.MouseLeave += (_, _) => btn.Background = normal;
        // Choosing happens on left-button release; the buttons are Borders, so they cannot take
        // keyboard focus.
        btn.MouseLeftButtonUp += (_, _) => CloseWith(choice);

        return btn;
    }

    private void CloseWith(UpdateBusyChoice choice)
    {
        Choice = choice;
        // Setting DialogResult on a window shown with ShowDialog closes it, which lets Show
        // continue.
        DialogResult = true;
    }

    /// <summary>
    /// Falls back to a new solid brush when there is no current Application, the key is missing, or
    /// the resource is not a Brush.
    /// </summary>
    private static Brush Brush(string key, Color fallback)
        => (System.Windows.Application.Current?.TryFindResource(key) as Brush)
           ?? new SolidColorBrush(fallback);

    public static UpdateBusyChoice Show(Window? owner, IReadOnlyList<string> busyItems, string version)
    {
        var dialog = new UpdateBusyDialog(busyItems, version);
        // The owner is set only when one is given and it is not the dialog itself; with an owner,
        // CenterOwner places the dialog over it.
        if (owner is not null && !ReferenceEquals(owner, dialog))
            dialog.Owner = owner;
        dialog.ShowDialog();
        // The bool from ShowDialog is ignored; only the recorded Choice is returned.
        return dialog.Choice;
    }
}
