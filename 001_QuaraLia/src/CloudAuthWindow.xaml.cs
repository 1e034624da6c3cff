/*
 * Runs a sign-in dialog with two routes, Google sign-in and an emailed magic link, and sets
 * Success when either one completes. The Google route first asks the auth service for an
 * authorization URL, opens it in the system browser and polls the service every three seconds. If
 * that can't start, it falls back to an embedded WebView2 page; its callback navigation is
 * intercepted and the code is exchanged together with a stored verifier. The magic-link route gets
 * a poll token and polls the same way. Both polling loops share one cancellation source, so
 * starting either cancels the other, and both stop once the window is closed.
 */
using System;
using System.Windows;
using System.Web;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using QuaraLia.Core.Services;

namespace QuaraLia
{
    public partial class CloudAuthWindow : Window
    {
        private readonly CloudAuthService _authService;
        /// <summary>
        /// Set together with _oauthState by LaunchWebViewFlowAsync. Both are read when the WebView2
        /// callback arrives: the callback's state must equal _oauthState, and the code is exchanged
        /// with this verifier.
        /// </summary>
        private string? _codeVerifier;
        private string? _oauthState;
        /// <summary>
        /// Shared by the Google browser poll and the magic-link poll. Each new loop cancels and
        /// replaces it, so only the most recently started poll keeps running.
        /// </summary>
        private CancellationTokenSource? _pollCts;
        /// <summary>
        /// True only after EnsureCoreWebView2Async has succeeded. Later fallback attempts then skip
        /// initialisation, and OnClosed clears cookies only when it is set.
        /// </summary>
        private bool _webView2Ready;
        /// <summary>
        /// Volatile because the polling loops read it after each await, so they can stop without
        /// touching a closed window.
        /// </summary>
        private volatile bool _windowClosed;
        /// <summary>
        /// Set when the system browser can't be used or after five consecutive poll errors. Once
        /// set, every later Google click goes straight to the WebView2 flow.
        /// </summary>
        private bool _usingWebViewFallback;
        /// <summary>
        /// Blocks re-entry from repeated clicks. It stays set for as long as the system-browser
        /// poll runs and is cleared only by EndGoogleFlow.
        /// </summary>
        private bool _flowInProgress;

        /// <summary>
        /// Becomes true only when a Google or magic-link sign-in completes. Closing the window any
        /// other way leaves it false.
        /// </summary>
        public bool Success { get; private set; }

        public CloudAuthWindow(CloudAuthService authService)
        {
            InitializeComponent();
            _authService = authService;
            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Checked on load, so when the service has no Google configuration only email sign-in
            // is offered.
            if (!_authService.IsGoogleOAuthConfigured)
            {
                GoogleSignInButton.Visibility = Visibility.Collapsed;
                GoogleUnavailableText.Text = "Google sign-in not configured. Use email below.";
                GoogleUnavailableText.Visibility = Visibility.Visible;
            }
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            // Set before cancelling, so a loop resumed between awaits sees that the window is gone
            // even if it hasn't checked the token yet.
            _windowClosed = true;
            _pollCts?.Cancel();
            _pollCts?.Dispose();
            if (_webView2Ready)
            {
                // Clear cookies so a stale Google session doesn't leak into the next sign-in attempt.
                try { AuthWebView?.CoreWebView2?.CookieManager?.DeleteAllCookies(); } catch { }
            }
            AuthWebView?.Dispose();
        }

        #region Google OAuth

        private async void GoogleSignIn_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while a Google flow is still running.
            if (_flowInProgress) return;
            _flowInProgress = true;
            GoogleSignInButton.IsEnabled = false;

            // Try system browser first (unless user already bailed to WebView2)
            if (!_usingWebViewFallback)
            {
                // A true result means the browser poll now owns the flow, so EndGoogleFlow is not
                // called here. The button stays disabled until the poll succeeds, times out or is
                // cancelled.
                var opened = await TryServerBrowserFlowAsync();
                if (opened) return; // browser is in control now
                _usingWebViewFallback = true;
            }

            try
            {
                await LaunchWebViewFlowAsync();
            }
            finally
            {
                // The embedded flow is ended whether it navigated, failed or returned early. The
                // navigation handler finishes the sign-in later.
                EndGoogleFlow();
            }
        }

        private void EndGoogleFlow()
        {
            _flowInProgress = false;
            // IsLoaded guards against touching the button after the window has closed.
            if (IsLoaded) GoogleSignInButton.IsEnabled = true;
        }

        /// <summary>
        /// Asks the cloud API to generate a Google authorization URL, opens it in the system
        /// browser, and kicks off the polling loop. Returns true if sign-in is now in progress
        /// via the browser; false if the caller should fall back to the embedded WebView2.
        /// </summary>
        private async Task<bool> TryServerBrowserFlowAsync()
        {
            ShowStatus("Starting Google sign-in...", isError: false);

            var (authUrl, pollToken, error) = await _authService.RequestGoogleAuthAsync();
            // Returning true keeps the caller from opening the embedded browser in a window that
            // is going away.
            if (_windowClosed || !IsLoaded) return true; // window closed mid-call — don't fallback

            // Both values are needed: the URL to open and the token to poll with. Missing either
            // one means falling back.
            if (string.IsNullOrEmpty(authUrl) || string.IsNullOrEmpty(pollToken))
            {
                ShowStatus(error ?? "Could not start Google sign-in. Trying embedded browser...", isError: true);
                return false;
            }

            // Open system browser
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(authUrl) { UseShellExecute = true });
            }
            catch
            {
                // Couldn't launch the system browser (rare — no default browser registered).
                // Signal the caller to fall back to the embedded WebView2.
                ShowStatus("Could not open browser. Trying embedded browser...", isError: true);
                return false;
            }

            // Email controls are re-enabled so the user can switch to a magic link, which would
            // cancel this poll through the shared source.
            ShowStatus(string.Empty);
            GoogleSignInButton.Visibility = Visibility.Collapsed;
            BrowserWaitPanel.Visibility = Visibility.Visible;
            PollingPanel.Visibility = Visibility.Collapsed;
            EmailBox.IsEnabled = true;
            SendLinkButton.IsEnabled = true;

            // Replaces any earlier poll, so two loops never run against the same window.
            _pollCts?.Cancel();
            _pollCts?.Dispose();
            _pollCts = new CancellationTokenSource();
            // Fire-and-forget: the loop reports back through the dispatcher rather than through
            // this method.
            PollGoogleSafe(pollToken!, _pollCts.Token);
            return true;
        }

        private async void PollGoogleSafe(string pollToken, CancellationToken ct)
        {
            // Wraps the async void call so that a failure ends as a status message. Cancellation
            // ends silently.
            try { await PollGoogleAsync(pollToken, ct); }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Queued through the dispatcher and checked against IsLoaded, so no control is
                // touched after the window closes.
                Dispatcher.BeginInvoke(() =>
                {
                    if (IsLoaded) ShowStatus("Polling error: " + ex.Message, isError: true);
                });
            }
        }

        private async Task PollGoogleAsync(string pollToken, CancellationToken ct)
        {
            // Allow up to 5 consecutive failures before giving up.
            int consecutiveErrors = 0;
            // 100 rounds with a 3000 ms delay give about 300 seconds, i.e. five minutes, before
            // the timeout branch below.
            for (int i = 0; i < 100; i++) // ~5 min at 3s
            {
                if (ct.IsCancellationRequested || _windowClosed) return;
                bool success;
                try
                {
                    await Task.Delay(3000, ct);
                    // Rechecked after every await, because the window can close while waiting.
                    if (_windowClosed) return;

                    var (ok, error) = await _authService.PollGoogleAuthAsync(pollToken, ct);
                    success = ok;

                    if (_windowClosed) return;

                    // Only a failure that carries an error message counts. A not-yet-complete
                    // reply without a message resets the counter, so the count must be
                    // consecutive: error, error, pending, error leaves it at one.
                    if (!ok && !string.IsNullOrEmpty(error))
                    {
                        consecutiveErrors++;
                        if (consecutiveErrors >= 5)
                        {
                            var finalError = error;
                            // After five errors in a row, polling stops and the next click uses
                            // the embedded browser instead.
                            Dispatcher.BeginInvoke(() =>
                            {
                                if (!IsLoaded) return;
                                ShowStatus($"Couldn't confirm sign-in from this network ({finalError}). Try again to use the embedded browser.", isError: true);
                                _usingWebViewFallback = true;
                                ResetBrowserUI();
                            });
                            return;
                        }
                        Dispatcher.BeginInvoke(() =>
                        {
                            if (IsLoaded && !_windowClosed) ShowStatus($"{error} — retrying…", isError: true);
                        });
                    }
                    else
                    {
                        consecutiveErrors = 0;
                    }

                    if (success)
                    {
                        // Success is set and the flow ended on the UI thread before the window
                        // closes.
                        Dispatcher.BeginInvoke(() =>
                        {
                            if (!IsLoaded) return;
                            ShowStatus("Signed in successfully!", isError: false);
                            Success = true;
                            EndGoogleFlow();
                        });
                        // CancellationToken.None keeps the half-second pause that shows the
                        // success message from being cut short by the token.
                        await Task.Delay(500, CancellationToken.None);
                        Dispatcher.BeginInvoke(() => { if (IsLoaded) Close(); });
                        return;
                    }
                }
                catch (OperationCanceledException) { return; }
                catch { /* network error, continue polling */ }
            }
            // Reached only when all 100 rounds pass without success or cancellation.
            Dispatcher.BeginInvoke(() =>
            {
                if (!IsLoaded) return;
                ShowStatus("Browser sign-in timed out. Try again.", isError: true);
                ResetBrowserUI();
            });
        }

        private void CancelBrowser_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling makes the running loop return at its next delay or request.
            _pollCts?.Cancel();
            ResetBrowserUI();
        }

        private void ResetBrowserUI()
        {
            BrowserWaitPanel.Visibility = Visibility.Collapsed;
            GoogleSignInButton.Visibility = Visibility.Visible;
            // EndGoogleFlow re-enables the button and clears the re-entry guard.
            EndGoogleFlow();
        }

        /// <summary>
        /// Legacy WebView2 flow, kept as a fallback for machines that can't open the
        /// system browser.
        /// </summary>
        private async Task LaunchWebViewFlowAsync()
        {
            // Initialisation runs once. The runtime check first avoids calling
            // EnsureCoreWebView2Async on machines without WebView2.
            if (!_webView2Ready)
            {
                bool hasRuntime;
                try
                {
                    // An empty version string and a thrown exception both count as no runtime
                    // installed.
                    hasRuntime = !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
                }
                catch { hasRuntime = false; }

                if (!hasRuntime)
                {
                    GoogleSignInButton.Visibility = Visibility.Collapsed;
                    GoogleUnavailableText.Text = "Neither browser nor WebView2 available. Use email below.";
                    GoogleUnavailableText.Visibility = Visibility.Visible;
                    return;
                }

                try
                {
                    await AuthWebView.EnsureCoreWebView2Async();
                    // The window may have closed while WebView2 was initialising.
                    if (!IsLoaded) return;
                    AuthWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    AuthWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                    _webView2Ready = true;
                }
                catch (Exception ex)
                {
                    if (!IsLoaded) return;
                    GoogleSignInButton.Visibility = Visibility.Collapsed;
                    GoogleUnavailableText.Visibility = Visibility.Visible;
                    GoogleUnavailableText.Text = $"WebView2 failed: {ex.Message}. Use email below.";
                    return;
                }
            }

            // Unlike the browser flow, this call returns the verifier and state that this window
            // must keep. A null result means Google is not configured.
            var authResult = _authService.GenerateGoogleAuthUrl(false);
            if (authResult == null)
            {
                ShowStatus("Google OAuth not configured. Use email sign-in.", isError: true);
                return;
            }

            var (authUrl, codeVerifier, state) = authResult.Value;
            // Stored here for AuthWebView_NavigationStarting, which checks the state and sends the
            // verifier.
            _codeVerifier = codeVerifier;
            _oauthState = state;

            GoogleSignInButton.Visibility = Visibility.Collapsed;
            WebViewBorder.Visibility = Visibility.Visible;
            AuthWebView.CoreWebView2.Navigate(authUrl);
        }

        private async void AuthWebView_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Every navigation in the WebView passes through here. Only the callback address is
            // handled; all others load normally.
            if (!e.Uri.StartsWith("https://cloud.service.example/api/google-callback", StringComparison.OrdinalIgnoreCase))
                return;

            // Cancelling keeps the WebView2 from loading the callback page; the code is read from
            // its query instead.
            e.Cancel = true;
            var uri = new Uri(e.Uri);
            var query = HttpUtility.ParseQueryString(uri.Query);
            var code = query["code"];

            // The returned state must equal the one stored by LaunchWebViewFlowAsync; otherwise
            // the response is dropped.
            if (query["state"] != _oauthState)
            {
                ShowStatus("OAuth state mismatch — possible CSRF. Try again.", isError: true);
                ResetWebViewUI();
                return;
            }

            // A callback without a code is treated as the user backing out.
            if (string.IsNullOrEmpty(code))
            {
                ShowStatus("Google authentication cancelled.", isError: true);
                ResetWebViewUI();
                return;
            }

            WebViewBorder.Visibility = Visibility.Collapsed;
            ShowStatus("Exchanging token...", isError: false);

            try
            {
                var (ok, error) = await _authService.ExchangeGoogleCodeAsync(code, _codeVerifier!, null);
                if (!IsLoaded) return;

                if (ok)
                {
                    ShowStatus("Signed in successfully!", isError: false);
                    Success = true;
                    // Gives the success message half a second on screen before closing.
                    await Task.Delay(500);
                    if (IsLoaded) Close();
                }
                else
                {
                    ShowStatus(error ?? "Authentication failed.", isError: true);
                    ResetWebViewUI();
                }
            }
            catch (Exception ex)
            {
                if (IsLoaded)
                {
                    ShowStatus($"Error: {ex.Message}", isError: true);
                    ResetWebViewUI();
                }
            }
        }

        /// <summary>
        /// Only the view is swapped back; the button's enabled state is left to EndGoogleFlow.
        /// </summary>
        private void ResetWebViewUI()
        {
            WebViewBorder.Visibility = Visibility.Collapsed;
            GoogleSignInButton.Visibility = Visibility.Visible;
        }

        #endregion

        #region Magic Link

        private async void SendLink_Click(object sender, RoutedEventArgs e)
        {
            var email = EmailBox.Text.Trim();
            // Only a basic check: the address must be non-empty after trimming and contain '@'.
            if (string.IsNullOrEmpty(email) || !email.Contains('@'))
            {
                ShowStatus("Please enter a valid email address.", isError: true);
                return;
            }

            SendLinkButton.IsEnabled = false;
            ShowStatus("Sending magic link...", isError: false);

            try
            {
                var (pollToken, error) = await _authService.RequestMagicLinkAsync(email);
                if (!IsLoaded) return;

                // A null token means the request failed, so the button is re-enabled for a retry.
                if (pollToken == null)
                {
                    ShowStatus(error ?? "Failed to send magic link.", isError: true);
                    SendLinkButton.IsEnabled = true;
                    return;
                }

                PollingPanel.Visibility = Visibility.Visible;
                SendLinkButton.IsEnabled = false;
                EmailBox.IsEnabled = false;
                BrowserWaitPanel.Visibility = Visibility.Collapsed;

                // Replacing the shared source also stops a running Google browser poll, and the
                // browser wait panel is hidden to match.
                _pollCts?.Cancel();
                _pollCts?.Dispose();
                _pollCts = new CancellationTokenSource();
                PollMagicLinkSafe(pollToken!, _pollCts.Token);
            }
            catch (Exception ex)
            {
                if (IsLoaded)
                {
                    ShowStatus($"Error: {ex.Message}", isError: true);
                    SendLinkButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Same wrapper as PollGoogleSafe: failures end as a status message and cancellation ends
        /// silently.
        /// </summary>
        private async void PollMagicLinkSafe(string pollToken, CancellationToken ct)
        {
            try { await PollMagicLinkAsync(pollToken, ct); }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (IsLoaded) ShowStatus("Polling error: " + ex.Message, isError: true);
                });
            }
        }

        private async Task PollMagicLinkAsync(string pollToken, CancellationToken ct)
        {
            const int maxPolls = 100;
            for (int i = 0; i < maxPolls; i++)
            {
                if (ct.IsCancellationRequested || _windowClosed) return;
                try
                {
                    await Task.Delay(3000, ct);
                    if (_windowClosed) return;

                    // The error part of the result is ignored. A not-done reply and any
                    // non-cancellation exception both lead to the next round.
                    var (done, _) = await _authService.PollMagicLinkAsync(pollToken, ct);
                    if (_windowClosed) return;

                    if (done)
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            if (!IsLoaded) return;
                            ShowStatus("Signed in successfully!", isError: false);
                            Success = true;
                        });
                        // Unlike the Google loop, nothing is ended here; the window simply closes
                        // after half a second.
                        await Task.Delay(500, CancellationToken.None);
                        Dispatcher.BeginInvoke(() => { if (IsLoaded) Close(); });
                        return;
                    }

                    Dispatcher.BeginInvoke(() =>
                    {
                        // Shows progress, e.g. after the third poll "(3/100)". At 3 s per poll,
                        // the 100 polls take about five minutes.
                        if (IsLoaded) PollingText.Text = $"Waiting for email confirmation... ({i + 1}/{maxPolls})";
                    });
                }
                catch (OperationCanceledException) { return; }
                catch { /* continue polling */ }
            }

            // Reached after all 100 polls without confirmation. The email controls are restored
            // for another attempt.
            Dispatcher.BeginInvoke(() =>
            {
                if (!IsLoaded) return;
                PollingPanel.Visibility = Visibility.Collapsed;
                SendLinkButton.IsEnabled = true;
                EmailBox.IsEnabled = true;
                ShowStatus("Magic link expired. Please try again.", isError: true);
            });
        }

        #endregion

        private void ShowStatus(string text, bool isError = false)
        {
            StatusText.Text = text;
            // FindResource throws when a key is missing, so ErrorBrush and SuccessBrush must be
            // reachable from this window's resources.
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource(isError ? "ErrorBrush" : "SuccessBrush");
        }
    }
}
