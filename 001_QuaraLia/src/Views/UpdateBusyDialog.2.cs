/*
 * Builds a borderless, rounded update prompt entirely in code, listing the work still running and
 * offering three choices. Show constructs the window, attaches an owner, blocks in ShowDialog and
 * then returns Choice. Each choice button and the Enter and Escape keys go through CloseWith,
 * which stores the choice and sets DialogResult, ending the modal loop. If the window closes any
 * other way, Choice keeps its Later default.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuaraLia.Views;

public sealed class UpdateBusyDialog : Window
{
    /// <summary>
    /// Later is the default, so closing without a button or key press reads as postponing.
    /// </summary>
    public UpdateBusyChoice Choice { get; private set; } = UpdateBusyChoice.Later;

    private UpdateBusyDialog(IReadOnlyList<string> busyItems, string version)
    {
        // Each colour comes from an application resource when one exists and is a Brush; otherwise
        // the fixed fallback colour is used, so the dialog still renders without the app theme.
        var primary = Brush("PrimaryBrush", Color.FromRgb(137, 180, 250));
        var background = Brush("BackgroundBrush", Color.FromRgb(30, 30, 46));
        var surface = Brush("SurfaceBrush", Color.FromRgb(40, 40, 60));
        var surfaceLight = Brush("SurfaceLightBrush", Color.FromRgb(49, 50, 68));
        var text = Brush("TextBrush", Color.FromRgb(205, 214, 244));
        var textSecondary = Brush("TextSecondaryBrush", Color.FromRgb(166, 173, 200));
        var border = Brush("BorderBrush", Color.FromRgb(69, 71, 90));

        Title = "Update Available";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Height;
        Width = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // The transparent window background, which WPF allows only with WindowStyle.None, lets the
        // outer Border's 12-pixel rounded corners show instead of a square frame.
        Background = Brushes.Transparent;
        AllowsTransparency = true;

        var panel = new StackPanel();

        panel.Children.Add(new TextBlock
        {
            Text = "Update Available",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = primary,
            Margin = new Thickness(0, 0, 0, 6)
        });

        // The version sentence is left out for a null or empty version, and the heading goes
        // straight to the busy list.
        if (!string.IsNullOrEmpty(version))
        {
            panel.Children.Add(new TextBlock
            {
                Text = $"Version {version} is ready to install.",
                FontSize = 13,
                Foreground = text,
                Margin = new Thickness(0, 0, 0, 12),
                TextWrapping = TextWrapping.Wrap
            });
        }

        panel.Children.Add(new TextBlock
        {
            Text = "Some work is still running:",
            FontSize = 13,
            Foreground = text,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });

        var bullets = new StackPanel();
        foreach (var item in busyItems)
        {
            bullets.Children.Add(new TextBlock
            {
                Text = $"• {item}",
                FontSize = 12,
                Foreground = textSecondary,
                Margin = new Thickness(0, 1, 0, 1),
                TextWrapping = TextWrapping.Wrap
            });
        }
        // An empty list still gets one generic bullet, so the framed box never appears blank.
        if (busyItems.Count == 0)
        {
            bullets.Children.Add(new TextBlock
            {
                Text = "• active work",
                FontSize = 12,
                Foreground = textSecondary
            });
        }

        // MaxHeight 160 with an automatic scrollbar caps a long busy list, while
        // SizeToContent.Height lets the window grow to fit everything else.
        panel.Children.Add(new Border
        {
            Background = background,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 16),
            MaxHeight = 160,
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = bullets
            }
        });

        // The first option is drawn inverted (primary fill with dark text) to mark it as the
        // default. Enter also selects it.
        panel.Children.Add(MakeChoiceButton(
            "Update when everything finishes",
            primary,
            background,
            border,
            primary,
            UpdateBusyChoice.Defer));
        panel.Children.Add(MakeChoiceButton(
            "Update now",
            surfaceLight,
            text,
            border,
            primary,
            UpdateBusyChoice.UpdateNow));
        panel.Children.Add(MakeChoiceButton(
            "Later",
            surfaceLight,
            text,
            border,
            primary,
            UpdateBusyChoice.Later));

        Content = new Border
        {
            Background = surface,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(28),
            Child = panel
        };

        // The keys mirror the buttons: Enter defers the update and Escape means Later.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) CloseWith(UpdateBusyChoice.Defer);
            else if (e.Key == Key.Escape) CloseWith(UpdateBusyChoice.Later);
        };
    }

    private Border MakeChoiceButton(
        string label,
        Brush background,
        Brush foreground,
        Brush border,
        Brush hoverBackground,
        UpdateBusyChoice choice)
    {
        var button = new Border
        {
            Background = background,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(16, 9, 16, 9),
            Margin = new Thickness(0, 0, 0, 8),
            Cursor = Cursors.Hand,
            Child = new TextBlock
            {
                Text = label,
                Foreground = foreground,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center
            }
        };

        // The original fill is captured so that MouseLeave restores this button's own brush after
        // the shared hover brush.
        var normal = background;
        button.MouseEnter += (_, _) => button.Background = hoverBackground;
        button.MouseLeave += (_, _) => button.Background = normal;
        // A Border has no Click event, so releasing the left mouse button over it acts as the
        // click.
        button.MouseLeftButtonUp += (_, _) => CloseWith(choice);

        return button;
    }

    private void CloseWith(UpdateBusyChoice choice)
    {
        Choice = choice;
        // On a window opened with ShowDialog, setting DialogResult closes it and lets Show read
        // Choice.
        DialogResult = true;
    }

    private static Brush Brush(string key, Color fallback)
        => Application.Current?.TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);

    public static UpdateBusyChoice Show(
        Window? owner,
        IReadOnlyList<string> busyItems,
        string version)
    {
        var dialog = new UpdateBusyDialog(busyItems, version);
        // WPF does not allow a window to own itself, so the owner is set only when it is a
        // different window. With an owner, CenterOwner places the dialog over it.
        if (owner != null && !ReferenceEquals(owner, dialog))
            dialog.Owner = owner;
        dialog.ShowDialog();
        return dialog.Choice;
    }
}
