using System.Windows;
using QuaraLia.Infrastructure;

namespace QuaraLia.Services;

/// <summary>
/// Tells the user that something finished while they were looking elsewhere: flashes the main
/// window's taskbar button when the application is not the active one.
/// </summary>
public class NotificationService
{
    public void NotifyIfInactive()
    {
        var app = Application.Current;
        if (app == null) return;
        app.Dispatcher.BeginInvoke(() =>
        {
            var window = app.MainWindow;
            if (window == null || window.IsActive) return;
            Win32Interop.FlashUntilForeground(window);
        });
    }
}
