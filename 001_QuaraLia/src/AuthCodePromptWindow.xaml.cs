using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace QuaraLia
{
    /// <summary>
    /// Modal dialog used to drive a paste-the-code OAuth flow. The user reads
    /// the authorization code from the browser and pastes it here.
    /// </summary>
    public partial class AuthCodePromptWindow : Window
    {
        // Brief lockout between dialog load and Submit becoming enabled, so the
        // user can't submit before finishing authorization in the browser.
        private static readonly TimeSpan SubmitGateDuration = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Stays DateTime.MinValue until Loaded runs, so Submit is not gated before then.
        /// </summary>
        private DateTime _submitEnabledAtUtc;
        private System.Windows.Threading.DispatcherTimer? _submitGateTimer;

        public string? Code { get; private set; }

        /// <summary>
        /// expectedEmail is used only for display ("Expected account: ...").
        /// It is NOT validated against the pasted code in the UI.
        /// </summary>
        public AuthCodePromptWindow(string? expectedEmail = null)
        {
            InitializeComponent();
            if (!string.IsNullOrEmpty(expectedEmail))
            {
                StatusText.Text = $"Expected account: {expectedEmail}";
            }

            // Start with OK disabled, enable after a deliberate delay so the
            // user can't accidentally submit right after the dialog opens.
            OkButton.IsEnabled = false;
            Loaded += (_, _) =>
            {
                CodeBox.Focus();
                // The gate is measured from Loaded, not construction, so time spent before the
                // window appears does not shorten the 3-second lockout.
                _submitEnabledAtUtc = DateTime.UtcNow + SubmitGateDuration;
                _submitGateTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(250),
                };
                // Polling every 250 ms enables OK at most about a quarter second after the
                // deadline.
                _submitGateTimer.Tick += (_, _) =>
                {
                    if (DateTime.UtcNow >= _submitEnabledAtUtc)
                    {
                        OkButton.IsEnabled = true;
                        _submitGateTimer?.Stop();
                    }
                };
                _submitGateTimer.Start();
            };
            Closed += (_, _) => _submitGateTimer?.Stop();
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => Submit();

        private void CodeBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Submit();
                e.Handled = true;
            }
        }

        private void Submit()
        {
            // Block submission until the deliberate delay elapses; this also
            // covers the Enter key, which bypasses the disabled OK button.
            if (DateTime.UtcNow < _submitEnabledAtUtc)
            {
                StatusText.Text = "Authorize in the Edge window first — Submit unlocks shortly.";
                return;
            }

            var raw = CodeBox.Text.Trim();
            if (string.IsNullOrEmpty(raw))
            {
                StatusText.Text = "Code is empty.";
                return;
            }
            // 512 is an upper bound on pasted length; anything longer is rejected rather than
            // truncated.
            if (raw.Length > 512)
            {
                StatusText.Text = "Code looks too long — paste only the code value.";
                return;
            }
            // Checked after Trim, so only interior whitespace reaches here; edge whitespace is
            // already gone.
            if (raw.IndexOfAny(new[] { '\r', '\n', ' ', '\t' }) >= 0)
            {
                StatusText.Text = "Code must not contain spaces or newlines.";
                return;
            }
            // Ordinal matching is case-sensitive, so "?CODE=" is not caught.
            if (raw.Contains("://", StringComparison.Ordinal) ||
                raw.Contains("?code=", StringComparison.Ordinal))
            {
                StatusText.Text = "Looks like a URL — paste only the code value.";
                return;
            }
            Code = raw;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cleared so a cancelled dialog never exposes a previously set code.
            Code = null;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Returns a callback that shows the code-paste dialog. Marshals the modal to the
        /// owner's dispatcher so it can be invoked from a background thread.
        /// </summary>
        public static System.Func<CancellationToken, Task<string?>> CreateCallback(Window owner, string? expectedEmail = null)
        {
            return ct => owner.Dispatcher.InvokeAsync(() =>
            {
                var dlg = new AuthCodePromptWindow(expectedEmail);
                // An unloaded owner cannot parent a window; the dialog then opens unowned rather
                // than failing.
                try { if (owner.IsLoaded) dlg.Owner = owner; } catch { }

                // The caller's await blocks for as long as the dialog is open.
                // If the caller's ct fires, close the dialog and return null
                // instead of throwing OperationCanceledException.
                bool cancelled = false;
                // The callback can run on any thread, so it only posts to the dialog's dispatcher.
                // Disposing the registration when this lambda returns stops a late cancel from
                // touching a closed dialog.
                using var reg = ct.Register(() =>
                {
                    dlg.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        cancelled = true;
                        // Setting DialogResult is valid only while the window is shown modally,
                        // hence the IsLoaded check; before loading, the Loaded handler closes it
                        // instead.
                        try { if (dlg.IsLoaded) dlg.DialogResult = false; } catch { }
                    }));
                });

                // Also self-cancel if cancellation arrived before the dialog
                // finished loading.
                dlg.Loaded += (_, _) =>
                {
                    if (cancelled)
                    {
                        try { dlg.DialogResult = false; } catch { }
                    }
                };

                // If the token fired before ShowDialog, the registration callback may already be
                // queued; returning here skips showing a dialog that would only close again.
                if (ct.IsCancellationRequested) return null!;
                var ok = dlg.ShowDialog() == true;
                // A null result means cancel or dismissal; callers cannot tell these apart.
                return ok ? dlg.Code : null!;
            }).Task;
        }
    }
}
