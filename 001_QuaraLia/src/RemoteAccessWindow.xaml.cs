/*
 * Drives a remote-access panel: when the user is signed in and remote access is on, it builds a
 * link from a fixed base URL and the escaped relay key, shows it, and draws it as a QR code
 * bitmap. UpdateUI is the single refresh path. It runs from the constructor, from auth-state
 * events (posted to the dispatcher), after the check box is toggled and after the key is
 * regenerated. _currentPwaUrl and _lastRenderedQrUrl carry state between refreshes: the first
 * gates copying, and the second avoids redrawing an unchanged QR code.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;
using QuaraLia.Services;

namespace QuaraLia;

public partial class RemoteAccessWindow : Window
{
    private const string PwaBaseUrl = "https://remote.app.example/";
    private readonly AppSettings _settings;
    private readonly SettingsService _settingsService;
    private readonly CloudAuthService _cloudAuth;
    private readonly RelayClientService _relayClient;
    /// <summary>
    /// Null whenever no link is ready; CopyPwaLink_Click checks it before touching the clipboard.
    /// </summary>
    private string? _currentPwaUrl;
    /// <summary>
    /// URL of the QR image currently shown; UpdateUI redraws only when the new URL differs.
    /// </summary>
    private string? _lastRenderedQrUrl;
    /// <summary>
    /// Set only after the first UpdateUI, so RemoteAccess_Changed returns early while the
    /// constructor sets the check box from settings.
    /// </summary>
    private bool _initialized;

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
        _initialized = true;

        _cloudAuth.AuthStateChanged += OnAuthStateChanged;
        // Unsubscribes on close so the auth service no longer calls into this window.
        Closed += (_, _) => _cloudAuth.AuthStateChanged -= OnAuthStateChanged;
    }

    private void OnAuthStateChanged()
    {
        // Posts the refresh to the window's dispatcher, so UpdateUI touches controls on the UI
        // thread whichever thread raised the event.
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

        RemoteAccessCheck.IsChecked = _settings.RemoteAccessEnabled;
        var panelVisibility = _settings.RemoteAccessEnabled ? Visibility.Visible : Visibility.Collapsed;
        PwaLinkGrid.Visibility = panelVisibility;
        QrCodeBorder.Visibility = panelVisibility;

        if (!_settings.RemoteAccessEnabled)
        {
            // Clearing both fields makes a later re-enable redraw the QR code, because null never
            // equals the new URL.
            _currentPwaUrl = null;
            _lastRenderedQrUrl = null;
            StatusText.Text = "";
            return;
        }

        var relayKey = _cloudAuth.RelayKey;
        if (string.IsNullOrEmpty(relayKey))
        {
            PwaLinkTextBox.Text = "Connecting...";
            _currentPwaUrl = null;
            QrCodeImage.Source = null;
            _lastRenderedQrUrl = null;
        }
        else
        {
            // The key is escaped into the fragment; for example, a key "a b" becomes the base URL
            // followed by "#a%20b".
            var pwaUrl = PwaBaseUrl + "#" + Uri.EscapeDataString(relayKey);
            _currentPwaUrl = pwaUrl;
            PwaLinkTextBox.Text = pwaUrl;

            if (_lastRenderedQrUrl != pwaUrl)
            {
                RenderQrCode(pwaUrl);
                _lastRenderedQrUrl = pwaUrl;
            }
        }

        // `== true` treats a null relay client and a disconnected one the same, leaving the status
        // empty.
        StatusText.Text = _relayClient?.IsConnected == true ? "Connected to relay" : "";
    }

    private void RemoteAccess_Changed(object sender, RoutedEventArgs e)
    {
        if (!_initialized) return;
        _settings.RemoteAccessEnabled = RemoteAccessCheck.IsChecked == true;
        // The setting is saved before the relay is switched; the relay runs only when both remote
        // access and cloud sync are enabled.
        _settingsService.Save(_settings);
        if (_settings.RemoteAccessEnabled && _settings.CloudSyncEnabled)
        {
            _relayClient?.Enable();
        }
        else
        {
            _relayClient?.Disable();
        }
        UpdateUI();
    }

    private void CopyPwaLink_Click(object sender, RoutedEventArgs e)
    {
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
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { }
    }

    private void RegeneratePwaLink_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(this,
            "This will invalidate all existing remote links.\n" +
            "Devices using the old link will need to scan the new QR code.\n\nContinue?",
            "Regenerate Remote Link", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        // A new key is made first, the relay reconnects, then UpdateUI sees a different URL and
        // redraws the QR code.
        _cloudAuth.RegenerateRelayKey();
        _relayClient?.Reconnect();
        StatusText.Text = "Remote link regenerated";
        UpdateUI();
    }

    /// <summary>
    /// Read by the caller after the window closes, to learn that the settings button closed it.
    /// </summary>
    public bool OpenSettingsRequested { get; private set; }

    private void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        OpenSettingsRequested = true;
        Close();
    }

    private void RenderQrCode(string url)
    {
        try
        {
            var matrix = QrEncoder.Encode(url);
            int moduleCount = matrix.GetLength(0);
            // Each module gets a square cell of about 180 px divided by the module count; 25
            // modules give 7 px cells and a 175 px image, and more than 180 modules fall back to 1
            // px cells.
            int cellSize = Math.Max(1, 180 / moduleCount);
            int imageSize = moduleCount * cellSize;

            var pixels = new byte[imageSize * imageSize * 4]; // BGRA32
            // Every byte set to 255 gives opaque white in BGRA32, so only dark modules need
            // writing.
            Array.Fill(pixels, (byte)255); // white background

            for (int r = 0; r < moduleCount; r++)
                for (int c = 0; c < moduleCount; c++)
                    if (matrix[r, c])
                        for (int dy = 0; dy < cellSize; dy++)
                            for (int dx = 0; dx < cellSize; dx++)
                            {
                                // Byte offset of pixel (row r*cellSize+dy, column c*cellSize+dx);
                                // with cellSize 7 and imageSize 175, r=1, c=2, dy=dx=0 gives
                                // ((7*175)+14)*4 = 4956.
                                int px = ((r * cellSize + dy) * imageSize + c * cellSize + dx) * 4;
                                pixels[px] = 0;     // B
                                pixels[px + 1] = 0; // G
                                pixels[px + 2] = 0; // R
                                pixels[px + 3] = 255;
                            }

            var bmp = new WriteableBitmap(imageSize, imageSize, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            // Stride is imageSize*4 bytes per row, matching the packed buffer.
            bmp.WritePixels(new System.Windows.Int32Rect(0, 0, imageSize, imageSize), pixels, imageSize * 4, 0);
            QrCodeImage.Source = bmp;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            // On failure the previous image stays, and the caller still records the URL, so the
            // same URL is not retried.
            DiagnosticLogger.Log("QR_GEN", ex.Message);
        }
    }
}
