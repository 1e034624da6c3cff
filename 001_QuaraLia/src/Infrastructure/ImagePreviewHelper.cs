using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuaraLia.Infrastructure;

/// <summary>
/// Shows an image file in its own window over the window the person clicked in.
/// </summary>
public static class ImagePreviewHelper
{
    public static void ShowPreviewWindow(Window owner, string filePath, string? title = null)
    {
        // OnLoad reads the file at once, so the preview does not keep it locked.
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(filePath, UriKind.Absolute);
        bitmap.EndInit();

        var window = new Window
        {
            Title = title ?? System.IO.Path.GetFileName(filePath),
            Owner = owner,
            Width = 900,
            Height = 700,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = owner.TryFindResource("BackgroundBrush") as Brush ?? Brushes.Black,
            Content = new Image { Source = bitmap, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly }
        };
        window.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) window.Close(); };
        window.Show();
    }
}
