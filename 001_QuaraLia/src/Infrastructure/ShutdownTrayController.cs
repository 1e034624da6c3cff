using System.Drawing;
using System.Windows;
using System.Windows.Threading;
using Wf = System.Windows.Forms;

namespace QuaraLia.Infrastructure;

/// <summary>
/// Minimal tray icon for the soft-shutdown window: a tooltip plus a right-click
/// menu (Close now / Cancel). Closing the main window during shutdown hides the
/// app here instead of leaving it in the taskbar; the owner decides completion
/// vs. cancel.
/// </summary>
public sealed class ShutdownTrayController : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private Wf.NotifyIcon? _notifyIcon;
    private Wf.ContextMenuStrip? _menu;
    private Icon? _icon;
    /// <summary>
    /// True only when the icon came from the app resource. The shared SystemIcons.Application
    /// instance is never disposed here.
    /// </summary>
    private bool _ownsIcon;
    private bool _disposed;

    /// <summary>Raised (on the UI thread) when the user picks "Close now".</summary>
    public event EventHandler? CloseNowRequested;

    /// <summary>Raised (on the UI thread) when the user picks "Cancel".</summary>
    public event EventHandler? CancelRequested;

    /// <param name="dispatcher">Dispatcher used to marshal tray callbacks to the
    /// UI thread.</param>
    public ShutdownTrayController(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

        // The icon must exist before the NotifyIcon initializer below references it.
        _icon = LoadAppIcon(out _ownsIcon);

        _menu = new Wf.ContextMenuStrip();
        _menu.Items.Add("Close now", null, (_, _) => Raise(CloseNowRequested));
        _menu.Items.Add("Cancel (reopen)", null, (_, _) => Raise(CancelRequested));

        _notifyIcon = new Wf.NotifyIcon
        {
            Icon = _icon,
            Text = "QuaraLia — closing when tasks finish",
            Visible = true,
            ContextMenuStrip = _menu,
        };
        // Double-click does the same as the Cancel menu item, reopening the app.
        _notifyIcon.DoubleClick += (_, _) => Raise(CancelRequested);
    }

    private void Raise(EventHandler? handler)
    {
        // A click that arrives after Dispose, or with no subscribers at that moment, is dropped.
        if (handler == null || _disposed) return;
        // BeginInvoke keeps the handoff consistent and avoids re-entrant
        // synchronous shutdown work.
        _dispatcher.BeginInvoke(new Action(() => handler(this, EventArgs.Empty)));
    }

    private static Icon LoadAppIcon(out bool owns)
    {
        try
        {
            var stream = System.Windows.Application.GetResourceStream(new Uri("app.ico", UriKind.Relative))?.Stream;
            if (stream != null)
            {
                // The stream is closed once the Icon has been built from it, before the icon is
                // returned.
                using (stream)
                {
                    owns = true;
                    return new Icon(stream);
                }
            }
        }
        catch
        {
            // fall through to the system application icon
        }
        owns = false;
        return SystemIcons.Application;
    }

    public void Dispose()
    {
        // Repeated Dispose calls return here.
        if (_disposed) return;
        _disposed = true;

        if (_notifyIcon != null)
        {
            // Hide before disposing so the icon leaves the notification area at once.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }
        _menu?.Dispose();
        _menu = null;
        if (_ownsIcon) _icon?.Dispose();
        _icon = null;
    }
}
