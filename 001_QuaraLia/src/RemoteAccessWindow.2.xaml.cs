/*
 * Shows whether the signed-in user has remote access enabled and, when it is on, builds a remote
 * link from the cloud relay key and draws it as a QR code. Changes from the window's checkbox and
 * buttons, and auth events from CloudAuthService, all end in UpdateUI. UpdateUI re-reads settings
 * and auth state and sets which panels show and what they display. The link and the last QR URL
 * are cached, so the bitmap is redrawn only when the key changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;
using QuaraLia.Services;

namespace QuaraLia;

public partial class RemoteAccessWindow : Window
{
    private const string PwaBaseUrl = "https://remote.relay-app.example/";

    private readonly AppSettings _settings;
    private readonly SettingsService _settingsService;
    private readonly CloudAuthService _cloudAuth;
    private readonly RelayClientService _relayClient;

    private string? _currentPwaUrl;
    private string? _lastRenderedQrUrl;
    private bool _initialized;

    public bool OpenSettingsRequested { get; private set; }

    public RemoteAccessWindow(
        AppSettings settings,
        SettingsService settingsService,
        CloudAuthService cloudAuth,
        RelayClientService relayClient)
    {
        _settings = settings;
        _settingsService = settingsService;
        _cloudAuth = cloudAuth;
        _relayClient = relayClient;

        InitializeComponent();
        UpdateUI();
        // Set only after the first UpdateUI, so assigning IsChecked during construction does not
        // run RemoteAccess_Changed and save settings.
        _initialized = true;

        _cloudAuth.AuthStateChanged += OnAuthStateChanged;
        // Unsubscribing on close stops the auth service from holding a reference to the closed
        // window and updating its controls.
        Closed += (_, _) => _cloudAuth.AuthStateChanged -= OnAuthStateChanged;
    }

    private void OnAuthStateChanged()
    {
        // Queues UpdateUI on this window's dispatcher, so the controls are touched on their owning
        // thread whichever thread raises the event.
        Dispatcher.BeginInvoke(UpdateUI);
    }

    private void UpdateUI()
    {
        if (!_cloudAuth.IsAuthenticated)
        {
            NotSignedInPanel.Visibility = Visibility.Visible;
            SignedInPanel.Visibility = Visibility.Collapsed;
            return;
        }

        NotSignedInPanel.Visibility = Visibility.Collapsed;
        SignedInPanel.Visibility = Visibility.Visible;

        // Sync toggle state (suppress handler via _initialized guard)
        RemoteAccessCheck.IsChecked = _settings.RemoteAccessEnabled;

        var enabled = _settings.RemoteAccessEnabled;
        PwaLinkGrid.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        QrCodeBorder.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;

        if (!enabled)
        {
            // Clearing both caches means that re-enabling rebuilds the link and redraws the QR
            // code even if the key is unchanged.
            _currentPwaUrl = null;
            _lastRenderedQrUrl = null;
            StatusText.Text = "";
            return;
        }

        var key = _cloudAuth.RelayKey;
        if (string.IsNullOrEmpty(key))
        {
            PwaLinkTextBox.Text = "Connecting...";
            _currentPwaUrl = null;
            QrCodeImage.Source = null;
            _lastRenderedQrUrl = null;
        }
        else
        {
            // The key is escaped and placed after '#', so characters in it cannot break the URL.
            var pwaUrl = PwaBaseUrl + "#" + Uri.EscapeDataString(key);
            _currentPwaUrl = pwaUrl;
            PwaLinkTextBox.Text = pwaUrl;

            // Auth events call UpdateUI repeatedly, so the QR bitmap is regenerated only when the
            // URL differs from the one last drawn.
            if (_lastRenderedQrUrl != pwaUrl)
            {
                RenderQrCode(pwaUrl);
                _lastRenderedQrUrl = pwaUrl;
            }
        }

        // Replaces any earlier status message whenever the link is shown.
        StatusText.Text = _relayClient?.IsConnected == true ? "Connected to relay" : "";
    }

    private void RemoteAccess_Changed(object sender, RoutedEventArgs e)
    {
        if (!_initialized) return;
        // The choice is saved first, then the relay runs only if cloud sync is also enabled;
        // otherwise it is disabled.
        _settings.RemoteAccessEnabled = RemoteAccessCheck.IsChecked == true;
        _settingsService.Save(_settings);
        if (_settings.RemoteAccessEnabled && _settings.CloudSyncEnabled)
            _relayClient?.Enable();
        else
            _relayClient?.Disable();
        UpdateUI();
    }

    private void CopyPwaLink_Click(object sender, RoutedEventArgs e)
    {
        // Null while remote access is off or the relay key is not yet available.
        if (string.IsNullOrEmpty(_currentPwaUrl))
        {
            StatusText.Text = "Link not ready yet";
            return;
        }
        try
        {
            Clipboard.SetText(_currentPwaUrl);
            StatusText.Text = "Link copied!";
        }
        catch { }
    }

    private void RegeneratePwaLink_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
            "This will invalidate all existing remote links.\nDevices using the old link will need to scan the new QR code.\n\nContinue?",
            "Regenerate Remote Link",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // A new key makes the link different, so the UpdateUI call below rebuilds the link and
        // redraws the QR code.
        _cloudAuth.RegenerateRelayKey();
        _relayClient?.Reconnect();
        StatusText.Text = "Remote link regenerated";
        UpdateUI();
    }

    private void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        // Read by whoever opened this window, after it closes.
        OpenSettingsRequested = true;
        Close();
    }

    private void RenderQrCode(string url)
    {
        try
        {
            var modules = QrEncoder.Encode(url);
            var size = modules.GetLength(0);
            // Scales each module to fit about 180 pixels, at least 1 pixel per module. For
            // example, 25 modules give 180/25 = 7 px, so the image is 175 px square.
            var pixelScale = Math.Max(1, 180 / size);
            var imageSize = size * pixelScale;

            var pixels = new byte[imageSize * imageSize * 4];
            // Every byte set to 255 makes each BGRA pixel opaque white, so only dark modules need
            // writing.
            Array.Fill(pixels, (byte)255);

            for (var row = 0; row < size; row++)
            {
                for (var col = 0; col < size; col++)
                {
                    if (!modules[row, col]) continue;
                    for (var dy = 0; dy < pixelScale; dy++)
                    {
                        for (var dx = 0; dx < pixelScale; dx++)
                        {
                            // Byte offset of pixel (x, y) is (y * imageSize + x) * 4. With row 1,
                            // col 2, scale 7 and size 175, that is (7*175 + 14) * 4 = 4956.
                            var pixelIndex = ((row * pixelScale + dy) * imageSize + col * pixelScale + dx) * 4;
                            pixels[pixelIndex] = 0;
                            pixels[pixelIndex + 1] = 0;
                            pixels[pixelIndex + 2] = 0;
                            pixels[pixelIndex + 3] = 255;
                        }
                    }
                }
            }

            var bitmap = new WriteableBitmap(imageSize, imageSize, 96, 96,
                PixelFormats.Bgra32, null);
            bitmap.WritePixels(new Int32Rect(0, 0, imageSize, imageSize), pixels, imageSize * 4, 0);
            QrCodeImage.Source = bitmap;
        }
        catch (Exception ex)
        {
            // On failure the previous image stays and the URL is still recorded as rendered, so it
            // is not retried.
            Services.DiagnosticLogger.Log("QR_GEN", $"{ex.Message}");
        }
    }
}
