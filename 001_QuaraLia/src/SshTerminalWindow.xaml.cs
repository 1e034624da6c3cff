/*
 * Runs an interactive SSH shell inside a WPF window. On load it sizes a character grid from the
 * font and gets a client, shell stream and key file from SshClientService. It then starts a
 * background write loop and a background read loop. The read loop decodes UTF-8 and appends text
 * to _pendingData on the dispatcher, and a 40 ms timer feeds that text to AnsiParser and rebuilds
 * the Run inlines. Key presses and pastes become byte arrays on a channel that the write loop
 * drains into the stream, and closing waits for CleanupSessionAsync before the window really
 * closes.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Renci.SshNet;
using QuaraLia.Core.Services;
using QuaraLia.Services;

namespace QuaraLia;

public partial class SshTerminalWindow : Window
{
    private readonly SshClientService _sshService;
    private readonly string _connectionId;
    private readonly string _username;
    private readonly string _host;
    private readonly int _port;

    /// <summary>
    /// Session objects adopted by ConnectAsync; DisposeResources disposes and nulls all three.
    /// </summary>
    private SshClient? _sshClient;
    private ShellStream? _shellStream;
    private PrivateKeyFile? _keyFile;
    /// <summary>
    /// Its token cancels session creation, the read loop and the write loop's ReadAllAsync
    /// together.
    /// </summary>
    private CancellationTokenSource? _readCts;
    private Task? _readTask;
    private Task? _writeTask;
    /// <summary>
    /// _isDisconnected gates input and Reconnect; _cleanupDone lets the second Close call through
    /// Window_Closing.
    /// </summary>
    private bool _isClosing;
    private bool _isDisconnected;
    private bool _cleanupDone;
    /// <summary>
    /// Null whenever no session is live, which makes WriteToStream and the input handlers do
    /// nothing.
    /// </summary>
    private Channel<byte[]>? _writeChannel;
    private AnsiParser? _ansiParser;
    private DispatcherTimer? _flushTimer;
    private DispatcherTimer? _loadingTimer;
    private int _loadingDots;
    /// <summary>
    /// Touched only on the dispatcher thread, because the read loop appends through
    /// Dispatcher.BeginInvoke.
    /// </summary>
    private readonly StringBuilder _pendingData = new();
    /// <summary>
    /// When MaxBrushCacheSize entries exist, the whole cache is cleared before adding rather than
    /// evicting one entry.
    /// </summary>
    private readonly Dictionary<Color, SolidColorBrush> _brushCache = new();
    private const int MaxBrushCacheSize = 1024;

    private double _cellWidth;
    private double _cellHeight;
    private bool _cellMeasured;

    // Cache status brushes — avoids per-call FindResource + CreateFrozen
    private static readonly Lazy<Brush> StatusDefaultBrush = new(() =>
        Application.Current?.Resources["TextSecondaryBrush"] as Brush ?? Brushes.Gray);
    private static readonly Lazy<Brush> StatusErrorBrush = new(() =>
        Application.Current?.Resources["ErrorBrush"] as Brush ?? Brushes.Gray);

    // Cache reflection FieldInfo — ShellStream._channel rarely changes
    private static readonly FieldInfo? ChannelField =
        typeof(ShellStream).GetField("_channel", BindingFlags.NonPublic | BindingFlags.Instance);
    /// <summary>
    /// Statics shared by all windows: _methodCached stops repeated lookups even when the method is
    /// missing, and each warned flag limits its debug message to one write.
    /// </summary>
    private static MethodInfo? _sendWindowChangeMethod;
    private static bool _channelFieldWarned;
    private static bool _sendMethodWarned;
    private static bool _methodCached;

    public SshTerminalWindow(SshClientService sshService, string connectionId,
        string displayName, string username, string host, int port)
    {
        _sshService = sshService;
        _connectionId = connectionId;
        _username = username;
        _host = host;
        _port = port;

        InitializeComponent();

        Title = $"{displayName} — {username}@{host}";
        ConnectionInfo.Text = $"{username}@{host}:{port}";

        // At most one parse and redraw per 40 ms, however many reads arrive in between.
        _flushTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        _flushTimer.Tick += FlushTimer_Tick;

        _loadingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _loadingTimer.Tick += LoadingTimer_Tick;

        Loaded += OnLoaded;
    }

    /// <summary>
    /// Measures "M" with the window's PixelsPerDip so the cell matches TerminalOutput's rendering;
    /// runs only once per window because of _cellMeasured.
    /// </summary>
    private void MeasureCellSize()
    {
        if (_cellMeasured) return;
        var typeface = new Typeface(TerminalOutput.FontFamily, FontStyles.Normal,
            FontWeights.Normal, FontStretches.Normal);
        var ft = new FormattedText("M", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            typeface, TerminalOutput.FontSize, Brushes.White,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        _cellWidth = ft.WidthIncludingTrailingWhitespace;
        _cellHeight = ft.Height;
        _cellMeasured = true;
    }

    /// <summary>
    /// Divides the border's inner size by the cell size and truncates, e.g. (800 - 10 - 10) / 8.0
    /// gives 97 columns. Before layout it returns 80×24, and otherwise at least 20 columns and 5
    /// rows.
    /// </summary>
    private (int cols, int rows) CalculateGridSize()
    {
        MeasureCellSize();
        var b = TerminalBorder;
        double availW = b.ActualWidth - b.Padding.Left - b.Padding.Right;
        double availH = b.ActualHeight - b.Padding.Top - b.Padding.Bottom;
        if (availW <= 0 || availH <= 0) return (80, 24);
        int cols = Math.Max(20, (int)(availW / _cellWidth));
        int rows = Math.Max(5, (int)(availH / _cellHeight));
        return (cols, rows);
    }

    /// <summary>
    /// The parser must exist before ConnectAsync, because ConnectAsync starts the flush timer that
    /// dereferences _ansiParser.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        MeasureCellSize();
        var (cols, rows) = CalculateGridSize();
        _ansiParser = new AnsiParser(cols, rows);
        Focus();
        await ConnectAsync();
    }

    private void ShowLoading()
    {
        _loadingDots = 0;
        LoadingText.Text = "Connecting to " + _username + "@" + _host;
        LoadingOverlay.Visibility = Visibility.Visible;
        _loadingTimer?.Start();
    }

    private void HideLoading()
    {
        _loadingTimer?.Stop();
        LoadingOverlay.Visibility = Visibility.Collapsed;
    }

    private void LoadingTimer_Tick(object? sender, EventArgs e)
    {
        // Cycles through 1, 2, 3, then 0 dots, one step per tick.
        _loadingDots = (_loadingDots + 1) % 4;
        LoadingText.Text = $"Connecting to {_username}@{_host}{new string('.', _loadingDots)}";
    }

    /// <summary>
    /// Resets the view and awaits session creation. On success it adopts the session, then starts
    /// the write loop, the flush timer and the read loop in that order.
    /// </summary>
    private async Task ConnectAsync()
    {
        StatusText.Text = "Connecting...";
        ReconnectButton.Visibility = Visibility.Collapsed;
        TerminalOutput.Inlines.Clear();
        _pendingData.Clear();
        _isDisconnected = false;
        ShowLoading();

        try
        {
            // A fresh source per attempt; on reconnect the old one was already cancelled and
            // disposed by CleanupSessionAsync.
            _readCts = new CancellationTokenSource();

            var (cols, rows) = CalculateGridSize();

            (var sshClient, var shellStream, var keyFile) =
                await _sshService.CreateTerminalSessionAsync(_connectionId, (uint)cols, (uint)rows, _readCts.Token);

            // The window may have begun closing during the await; the close cleanup only sees
            // stored fields, so this session is disposed here instead.
            if (_isClosing)
            {
                try { shellStream.Dispose(); } catch { }
                try { sshClient.Disconnect(); sshClient.Dispose(); } catch { }
                try { keyFile?.Dispose(); } catch { }
                HideLoading();
                return;
            }

            _sshClient = sshClient;
            _shellStream = shellStream;
            _keyFile = keyFile;
            // SingleReader because only WriteLoopAsync drains it; unbounded so TryWrite from the
            // UI thread never blocks.
            _writeChannel = Channel.CreateUnbounded<byte[]>(
                new UnboundedChannelOptions { SingleReader = true });

            // Locals keep each background loop bound to this session's objects even after a
            // reconnect replaces the fields.
            var writeChannel = _writeChannel;
            var writeStream = shellStream;
            var writeCt = _readCts.Token;
            _writeTask = Task.Run(async () =>
                await WriteLoopAsync(writeStream, writeChannel.Reader, writeCt));

            HideLoading();
            StatusText.Text = "Connected";
            // Cleared again after the await, before the flush timer starts, so the first tick sees
            // only this session's output.
            _pendingData.Clear();
            _flushTimer?.Start();

            var cts = _readCts;
            var s = shellStream;
            // One stateful decoder per session keeps UTF-8 sequences split across two reads
            // intact.
            var decoder = Encoding.UTF8.GetDecoder();
            _readTask = Task.Run(async () =>
                await ReadLoopAsync(s, decoder, cts.Token));
        }
        catch (OperationCanceledException)
        {
            // Cancellation means cleanup stopped the connect, so no error is shown.
            HideLoading();
        }
        catch (Exception ex)
        {
            HideLoading();
            StatusText.Text = "Connection failed";
            ShowDisconnected("Connection failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Sends each queued array in order, with a flush after each. It ends when cleanup completes
    /// the channel, when the token is cancelled, when the stream is no longer writable, or on any
    /// exception, which is swallowed without touching the UI.
    /// </summary>
    private async Task WriteLoopAsync(ShellStream stream, ChannelReader<byte[]> reader, CancellationToken ct)
    {
        try
        {
            await foreach (var data in reader.ReadAllAsync(ct))
            {
                if (!stream.CanWrite) break;
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (Exception)
        {
            // Write loop ended
        }
    }

    /// <summary>
    /// A zero-byte read means the remote side closed the shell and switches the UI to disconnected.
    /// Other exceptions do the same unless cancellation was requested; cancellation and disposal
    /// end the loop silently.
    /// </summary>
    private async Task ReadLoopAsync(ShellStream stream, Decoder decoder, CancellationToken ct)
    {
        var buffer = new byte[8192];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, ct);
                if (bytesRead <= 0)
                {
                    await Dispatcher.BeginInvoke(() =>
                    {
                        ShowDisconnected("Connection closed by remote host.");
                    });
                    break;
                }

                // Bytes of an incomplete trailing sequence give no chars yet and stay in the
                // decoder for the next read.
                var chars = new char[decoder.GetCharCount(buffer, 0, bytesRead)];
                decoder.GetChars(buffer, 0, bytesRead, chars, 0);
                var text = new string(chars);

                // Awaiting the dispatcher operation keeps appends in read order.
                await Dispatcher.BeginInvoke(() => _pendingData.Append(text));
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            if (!ct.IsCancellationRequested)
            {
                await Dispatcher.BeginInvoke(() =>
                {
                    ShowDisconnected("Disconnected: " + ex.Message);
                });
            }
        }
    }

    /// <summary>
    /// Takes everything buffered since the last tick as one string, so a burst of reads costs one
    /// parse and one redraw.
    /// </summary>
    private void FlushTimer_Tick(object? sender, EventArgs e)
    {
        if (_pendingData.Length == 0) return;

        var data = _pendingData.ToString();
        _pendingData.Clear();

        _ansiParser!.Feed(data);
        RebuildDisplay();
    }

    private SolidColorBrush GetBrush(Color color)
    {
        if (_brushCache.TryGetValue(color, out var cached)) return cached;
        if (_brushCache.Count >= MaxBrushCacheSize) _brushCache.Clear();
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        _brushCache[color] = brush;
        return brush;
    }

    /// <summary>
    /// Replaces every inline with one Run per parser span, so each redraw costs work for the whole
    /// screen. Background is set only for non-default colors.
    /// </summary>
    private void RebuildDisplay()
    {
        var spans = _ansiParser!.Render();
        var inlines = TerminalOutput.Inlines;
        inlines.Clear();

        var fgBrush = GetBrush(AnsiParser.DefaultFg);
        var bgBrush = GetBrush(AnsiParser.DefaultBg);

        foreach (var span in spans)
        {
            var run = new Run(span.Text)
            {
                Foreground = span.Foreground != AnsiParser.DefaultFg
                    ? GetBrush(span.Foreground)
                    : fgBrush
            };
            if (span.Background != AnsiParser.DefaultBg)
                run.Background = GetBrush(span.Background);
            inlines.Add(run);
        }
    }

    /// <summary>
    /// Stops only the flush timer; the loops and session are released later by CleanupSessionAsync
    /// on reconnect or close.
    /// </summary>
    private void ShowDisconnected(string message)
    {
        _isDisconnected = true;
        _flushTimer?.Stop();
        StatusText.Text = "Disconnected — click Reconnect  (" + message + ")";
        StatusText.Foreground = StatusErrorBrush.Value;
        ReconnectButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Ignored until OnLoaded creates the parser. Only a change in whole cells resizes the parser,
    /// notifies the server and redraws.
    /// </summary>
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_ansiParser == null) return;
        var (cols, rows) = CalculateGridSize();
        if (cols == _ansiParser.Cols && rows == _ansiParser.Rows) return;
        _ansiParser.Resize(cols, rows);
        SendWindowChange((uint)cols, (uint)rows);
        RebuildDisplay();
        StatusText.Text = $"Connected  {cols}×{rows}";
    }

    /// <summary>
    /// Uses reflection to reach the stream's non-public _channel field and its
    /// SendWindowChangeRequest method. If either is missing, the resize stays local; failures of
    /// the call are only logged.
    /// </summary>
    private void SendWindowChange(uint cols, uint rows)
    {
        try
        {
            var stream = _shellStream;
            if (stream == null) return;
            if (ChannelField == null) { if (!_channelFieldWarned) { Debug.WriteLine("[Terminal] _channel field not found via reflection"); _channelFieldWarned = true; } return; }
            var channel = ChannelField.GetValue(stream);
            if (channel == null) return;
            if (!_methodCached && channel != null)
            {
                _sendWindowChangeMethod = channel.GetType().GetMethod("SendWindowChangeRequest",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _methodCached = true;
            }
            if (_sendWindowChangeMethod == null)
            {
                if (!_sendMethodWarned) { Debug.WriteLine("[Terminal] SendWindowChangeRequest not found via reflection"); _sendMethodWarned = true; }
                return;
            }
            // Cells times cell size, truncated: 100 columns at 8.4 gives 840.
            var pxW = (uint)(cols * _cellWidth);
            var pxH = (uint)(rows * _cellHeight);
            _sendWindowChangeMethod.Invoke(channel, new object[] { cols, rows, pxW, pxH });
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Terminal] SendWindowChange failed: {ex.Message}");
        }
    }

    // ---- Input handling ----

    private void WriteToStream(byte[] data)
    {
        // After cleanup completes the channel, TryWrite returns false and the bytes are dropped.
        var ch = _writeChannel;
        if (ch == null) return;
        ch.Writer.TryWrite(data);
    }

    /// <summary>
    /// Printable text arrives here, while control and navigation keys come through
    /// Window_PreviewKeyDown.
    /// </summary>
    private void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (_writeChannel == null || _isDisconnected) return;
        var bytes = Encoding.UTF8.GetBytes(e.Text);
        WriteToStream(bytes);
        e.Handled = true;
    }

    /// <summary>
    /// Checks in this order: Enter while disconnected, Ctrl+Shift+C/V, Ctrl with C, D, L or Z,
    /// Ctrl+V paste, then the special-key table. Unmatched keys stay unhandled so their text can
    /// still reach Window_PreviewTextInput.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_isDisconnected)
        {
            // Allow Enter to reconnect
            if (e.Key == Key.Enter)
            {
                Reconnect_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
            return;
        }
        if (_writeChannel == null) return;

        // Copy / paste (Ctrl+Shift+C / Ctrl+Shift+V)
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        if (ctrl && shift)
        {
            if (e.Key == Key.C) { CopyTerminalText(); e.Handled = true; return; }
            if (e.Key == Key.V) { PasteClipboardText(); e.Handled = true; return; }
        }

        byte[]? data = null;

        // Ctrl+ combos mapped to control characters
        if (ctrl)
        {
            // Key.V yields null so the paste branch below handles it.
            data = e.Key switch
            {
                Key.C => new byte[] { 0x03 },
                Key.V => null,
                Key.D => new byte[] { 0x04 },
                Key.L => new byte[] { 0x0C },
                Key.Z => new byte[] { 0x1A },
                _ => null
            };
        }

        // Ctrl+V pastes from the clipboard
        if (ctrl && data == null && e.Key == Key.V)
        {
            PasteClipboardText();
            e.Handled = true;
            return;
        }

        // Special keys
        if (data == null)
        {
            // Also reached by Ctrl with any other key, so Ctrl+Enter sends the same bytes as
            // Enter.
            data = e.Key switch
            {
                Key.Enter    => new byte[] { 0x0D },
                Key.Back     => new byte[] { 0x7F },
                Key.Tab      => new byte[] { 0x09 },
                Key.Escape   => new byte[] { 0x1B },
                Key.Up       => new byte[] { 0x1B, 0x5B, 0x41 },
                Key.Down     => new byte[] { 0x1B, 0x5B, 0x42 },
                Key.Right    => new byte[] { 0x1B, 0x5B, 0x43 },
                Key.Left     => new byte[] { 0x1B, 0x5B, 0x44 },
                Key.Home     => new byte[] { 0x1B, 0x5B, 0x48 },
                Key.End      => new byte[] { 0x1B, 0x5B, 0x46 },
                Key.Delete   => new byte[] { 0x1B, 0x5B, 0x33, 0x7E },
                Key.PageUp   => new byte[] { 0x1B, 0x5B, 0x35, 0x7E },
                Key.PageDown => new byte[] { 0x1B, 0x5B, 0x36, 0x7E },
                _ => null
            };
        }

        if (data != null) { WriteToStream(data); e.Handled = true; }
    }

    /// <summary>
    /// Copies every Run's text, which is the whole rendered screen since there is no selection, and
    /// trims trailing whitespace.
    /// </summary>
    private void CopyTerminalText()
    {
        try
        {
            var sb = new StringBuilder();
            foreach (var inline in TerminalOutput.Inlines)
                if (inline is Run run) sb.Append(run.Text);
            string text = sb.ToString().TrimEnd();
            if (!string.IsNullOrEmpty(text)) Clipboard.SetText(text);
        }
        catch (ExternalException) { }
    }

    /// <summary>
    /// Turns every line ending into a carriage return, e.g. "ls\r\npwd\n" becomes "ls\rpwd\r",
    /// counted as 3 lines, which requires confirmation before sending.
    /// </summary>
    private void PasteClipboardText()
    {
        try
        {
            if (!Clipboard.ContainsText()) return;
            string text = Clipboard.GetText();
            if (string.IsNullOrEmpty(text)) return;

            // Normalize line endings for terminal: convert \n to \r
            text = text.Replace("\r\n", "\r").Replace("\n", "\r");

            // Multiline confirmation — count lines
            int lineCount = text.Count(c => c == '\r') + 1;
            if (lineCount > 1)
            {
                var result = MessageBox.Show(this,
                    $"You are about to paste {lineCount} lines into the terminal.\nEach line will be executed as a command.\n\nContinue?",
                    "Multiline Paste", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result != MessageBoxResult.Yes) return;
            }

            var bytes = Encoding.UTF8.GetBytes(text);
            WriteToStream(bytes);
        }
        catch (ExternalException) { }
    }

    private void ContextCopy_Click(object sender, RoutedEventArgs e) => CopyTerminalText();
    /// <summary>
    /// Refused while disconnected, matching the key path.
    /// </summary>
    private void ContextPaste_Click(object sender, RoutedEventArgs e) { if (!_isDisconnected) PasteClipboardText(); }
    /// <summary>
    /// Clears by replacing the parser with an empty one at the current size; nothing is sent to the
    /// server.
    /// </summary>
    private void ContextClear_Click(object sender, RoutedEventArgs e)
    {
        if (_ansiParser != null)
        {
            var (cols, rows) = CalculateGridSize();
            _ansiParser = new AnsiParser(cols, rows);
            TerminalOutput.Inlines.Clear();
        }
    }

    /// <summary>
    /// Cleanup must finish before ConnectAsync so the old loops stop and the old session is
    /// disposed before the fields are replaced.
    /// </summary>
    private async void Reconnect_Click(object sender, RoutedEventArgs e)
    {
        if (!_isDisconnected) return;
        try
        {
            ReconnectButton.Visibility = Visibility.Collapsed;
            StatusText.Foreground = StatusDefaultBrush.Value;
            await CleanupSessionAsync();
            _isDisconnected = false;
            var (cols, rows) = CalculateGridSize();
            _ansiParser = new AnsiParser(cols, rows);
            TerminalOutput.Inlines.Clear();
            await ConnectAsync();
        }
        catch (Exception ex)
        {
            ShowDisconnected("Reconnect failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The first close is cancelled so cleanup can be awaited, then Close runs again and passes
    /// because _cleanupDone is set. Close requests made while cleanup runs are cancelled and
    /// ignored.
    /// </summary>
    private async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_cleanupDone) return;
        e.Cancel = true;
        if (_isClosing) return;
        _isClosing = true;
        _flushTimer?.Stop();
        _loadingTimer?.Stop();

        try { await CleanupSessionAsync(); } catch (Exception ex) { Debug.WriteLine($"[Terminal] Close: {ex.Message}"); }
        _cleanupDone = true;
        Close();
    }

    /// <summary>
    /// Cancels reading and completes the write channel, then waits up to 2 seconds for both loops.
    /// Timeouts and loop failures are ignored, and disposal follows either way.
    /// </summary>
    private async Task CleanupSessionAsync()
    {
        _flushTimer?.Stop();
        _readCts?.Cancel();
        _writeChannel?.Writer.TryComplete();

        var tasks = new List<Task>(2);
        if (_readTask != null) tasks.Add(_readTask);
        if (_writeTask != null) tasks.Add(_writeTask);
        if (tasks.Count > 0)
        {
            try { await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(2)); }
            catch { /* best-effort */ }
        }

        _readTask = null;
        _writeTask = null;
        _writeChannel = null;

        DisposeResources();
    }

    /// <summary>
    /// Each step is guarded separately so one failing dispose does not skip the rest; the client is
    /// disconnected first only if still connected.
    /// </summary>
    private void DisposeResources()
    {
        try { _readCts?.Dispose(); } catch (Exception ex) { Debug.WriteLine($"[Terminal] ReadCTS: {ex.Message}"); }
        _readCts = null;
        try { _shellStream?.Dispose(); } catch (Exception ex) { Debug.WriteLine($"[Terminal] Shell: {ex.Message}"); }
        _shellStream = null;
        try { if (_sshClient?.IsConnected == true) _sshClient.Disconnect(); _sshClient?.Dispose(); } catch (Exception ex) { Debug.WriteLine($"[Terminal] SSH: {ex.Message}"); }
        _sshClient = null;
        try { _keyFile?.Dispose(); } catch (Exception ex) { Debug.WriteLine($"[Terminal] Key: {ex.Message}"); }
        _keyFile = null;
    }
}
