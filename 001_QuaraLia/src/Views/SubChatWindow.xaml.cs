/*
 * Hosts a sub-chat in one of three modes: a live session bound by SetSession, a read-only replay
 * of an item's ReviewMessages bound by SetTranscript, or a code-review view bound by
 * SetReviewSession that drives the review item through its Request methods. A setup method is
 * called after construction; SetSession and SetTranscript return early once a session or item is
 * already bound. Session events and review PropertyChanged notifications are handled through
 * Dispatcher.InvokeAsync, so control updates run on the window's own dispatcher thread whichever
 * thread raised them. Collapsing only hides the window so ReShow can bring it back, while OnClosed
 * detaches every handler it attached, clears IsWindowOpen on the bound item and disposes the
 * session only when the window owns it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using QuaraLia.Services;
using QuaraLia.ViewModels;

namespace QuaraLia.Views
{
    public partial class SubChatWindow : Window
    {
        /// <summary>
        /// Live session bound by SetSession; it stays null in transcript and review modes, which is
        /// exactly what IsLiveSessionMode reports.
        /// </summary>
        private SubChatSession? _session;
        /// <summary>
        /// False means the session belongs to the item rather than this window, so OnClosed leaves
        /// it undisposed and the session handlers check whether the item has dropped it.
        /// </summary>
        private bool _ownsSession = true;
        private bool _isReviewMode;
        /// <summary>
        /// Set when the window closes or when ReShow finds it can no longer be shown; ReShow does
        /// nothing once this is set.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Bound only in review mode; _sessionItem serves the live and transcript modes instead.
        /// </summary>
        private SubChatItemViewModel? _reviewItem;
        private SubChatItemViewModel? _sessionItem;
        /// <summary>
        /// The delegates are kept in fields so OnClosed can unsubscribe the same instances that
        /// were added.
        /// </summary>
        private System.ComponentModel.PropertyChangedEventHandler? _reviewPropertyHandler;
        private Action? _sessionCompletedHandler;
        private Action<string>? _sessionErrorHandler;
        private Action? _sessionStoppedHandler;
        private Action? _sessionAuthErrorHandler;

        public SubChatWindow()
        {
            InitializeComponent();
        }

        public void SetSession(SubChatSession session, string title, SubChatItemViewModel? item = null, bool ownsSession = true)
        {
            // A second call is ignored, so handlers are never attached twice to one session.
            if (_session != null)
                return;
            _session = session;
            _ownsSession = ownsSession;
            _sessionItem = item;
            if (item != null)
                item.IsWindowOpen = true;
            Title = $"Sub-chat: {title}";
            HeaderText.Text = title;
            DataContext = session;
            ChatDisplay.Messages = session.Messages;
            CancelButton.Visibility = Visibility.Visible;
            // For a borrowed session, an item whose ActiveSession has become null means the owner
            // tore the session down, so the terminal state is shown instead of re-enabling Send.
            _sessionCompletedHandler = () => Dispatcher.InvokeAsync(() =>
            {
                // A callback queued before OnClosed nulled _session can still run afterwards, so
                // it stops here without touching controls.
                if (_session == null)
                    return;
                if (!_ownsSession)
                {
                    var tracked = _sessionItem;
                    if (tracked != null && tracked.ActiveSession == null)
                    {
                        ShowSessionTornDown();
                        return;
                    }
                }
                StatusText.Text = "Waiting for input";
                SendButton.IsEnabled = true;
            });
            _sessionErrorHandler = _ => Dispatcher.InvokeAsync(() =>
            {
                if (_session == null)
                    return;
                if (!_ownsSession)
                {
                    var tracked = _sessionItem;
                    if (tracked != null && tracked.ActiveSession == null)
                    {
                        ShowSessionTornDown();
                        return;
                    }
                }
                StatusText.Text = "Error";
                SendButton.IsEnabled = true;
            });
            session.OnCompleted += _sessionCompletedHandler;
            session.OnError += _sessionErrorHandler;
            // Stopped and authentication-error events are watched only for borrowed sessions, and
            // they change the UI only when the item has already released its ActiveSession.
            if (!ownsSession)
            {
                _sessionStoppedHandler = () => Dispatcher.InvokeAsync(() =>
                {
                    if (_session == null)
                        return;
                    var tracked = _sessionItem;
                    if (tracked != null && tracked.ActiveSession == null)
                        ShowSessionTornDown();
                });
                _sessionAuthErrorHandler = () => Dispatcher.InvokeAsync(() =>
                {
                    if (_session == null)
                        return;
                    var tracked = _sessionItem;
                    if (tracked != null && tracked.ActiveSession == null)
                        ShowSessionTornDown();
                });
                session.OnStopped += _sessionStoppedHandler;
                session.OnAuthenticationError += _sessionAuthErrorHandler;
            }
            // Send stays disabled until the first completion or error callback re-enables it.
            SendButton.IsEnabled = false;
            StatusText.Text = "Analyzing...";
        }

        /// <summary>
        /// True when this window shows a live peer session (not a transcript-only replay).
        /// </summary>
        public bool IsLiveSessionMode => _session != null;

        /// <summary>
        /// The status is picked from the item's flags in a fixed order of completed, failed,
        /// interrupted, then "Closed"; for example an item with IsFailed true and IsCompleted false
        /// shows "Failed", and a null item shows "Session ended".
        /// </summary>
        private void ShowSessionTornDown()
        {
            var item = _sessionItem;
            StatusText.Text = item == null ? "Session ended"
                : item.IsCompleted ? "Completed"
                : item.IsFailed ? "Failed"
                : item.IsInterrupted ? "Interrupted"
                : "Closed";
            SendButton.IsEnabled = false;
            InputBox.IsEnabled = false;
            // Cancel is hidden because nothing is left to stop.
            CancelButton.Visibility = Visibility.Collapsed;
        }

        public void SetTranscript(SubChatItemViewModel item)
        {
            // Refuses once a live session or item is bound, so a transcript cannot replace a
            // session already shown.
            if (_session != null || _sessionItem != null)
                return;
            // No session is bound here, so IsLiveSessionMode stays false and OnClosed skips all
            // session cleanup and the escalation clearing.
            _ownsSession = false;
            _sessionItem = item;
            item.IsWindowOpen = true;
            Title = $"Sub-chat: {item.Title}";
            HeaderText.Text = item.Title;
            ChatDisplay.Messages = item.ReviewMessages;
            StatusText.Text = item.IsCompleted ? "Completed"
                : item.IsFailed ? "Failed"
                : item.IsInterrupted ? "Interrupted"
                : "Closed";
            SendButton.IsEnabled = false;
            InputBox.IsEnabled = false;
        }

        public void SetReviewSession(SubChatItemViewModel reviewItem)
        {
            // Unlike the other setup methods there is no early return here; each call attaches
            // another PropertyChanged handler and overwrites _reviewPropertyHandler.
            _isReviewMode = true;
            _reviewItem = reviewItem;
            reviewItem.IsWindowOpen = true;
            Title = $"Code Review: {reviewItem.ReviewRoundText}";
            HeaderText.Text = reviewItem.HasDescription
                ? $"Code Review: {reviewItem.Description}"
                : "Code Review";
            UpdateReviewStatus();
            ChatDisplay.Messages = reviewItem.ReviewMessages;
            CancelButton.Visibility = Visibility.Visible;
            FinishRoundButton.Visibility = reviewItem.CanSoftStopReview
                ? Visibility.Visible
                : Visibility.Collapsed;
            InputBox.Visibility = Visibility.Visible;
            SendButton.Visibility = Visibility.Visible;
            // Must run after UpdateReviewStatus so the initial button and input states match the
            // item.
            UpdateReviewInputState();

            _reviewPropertyHandler = (_, e) =>
            {
                // Only properties that affect the status line, the buttons or the input trigger a
                // refresh; any other property change is ignored.
                if (e.PropertyName is nameof(SubChatItemViewModel.Status)
                    or nameof(SubChatItemViewModel.ReviewRoundText)
                    or nameof(SubChatItemViewModel.NeedsEscalation)
                    or nameof(SubChatItemViewModel.CanResumeReview)
                    or nameof(SubChatItemViewModel.ActiveSession)
                    or nameof(SubChatItemViewModel.CanSoftStopReview)
                    or nameof(SubChatItemViewModel.IsReviewPaused)
                    or nameof(SubChatItemViewModel.CanPauseReview)
                    or nameof(SubChatItemViewModel.IsReviewGateParked)
                    or nameof(SubChatItemViewModel.CanForceResumeReview)
                    or nameof(SubChatItemViewModel.CanForceCloseReview))
                {
                    // The title is recomputed on each refresh because ReviewRoundText is one of
                    // the watched properties.
                    Dispatcher.InvokeAsync(() =>
                    {
                        UpdateReviewStatus();
                        UpdateReviewInputState();
                        Title = $"Code Review: {reviewItem.ReviewRoundText}";
                    });
                }
            };
            reviewItem.PropertyChanged += _reviewPropertyHandler;
        }

        private void UpdateReviewStatus()
        {
            if (_reviewItem == null)
                return;
            // The status priority is escalation, running, completed, interrupted, then "Failed"; a
            // running review that also needs escalation shows "Waiting for your response...".
            if (_reviewItem.NeedsEscalation)
            {
                StatusText.Text = "Waiting for your response...";
            }
            else if (_reviewItem.IsRunning)
            {
                StatusText.Text = "In progress...";
            }
            else if (_reviewItem.IsCompleted)
            {
                StatusText.Text = "Completed";
            }
            else if (_reviewItem.IsInterrupted)
            {
                StatusText.Text = "Interrupted";
            }
            else
            {
                StatusText.Text = "Failed";
            }
            // This method only ever collapses Cancel; it becomes visible again only through
            // SetReviewSession.
            if (!_reviewItem.IsRunning && !_reviewItem.NeedsEscalation)
                CancelButton.Visibility = Visibility.Collapsed;
            FinishRoundButton.Visibility = _reviewItem.CanSoftStopReview
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Pause and Resume share one button, shown when either is possible and labelled from
            // CanResumeReview, while the click handler chooses the action from IsReviewPaused.
            var showPause = _reviewItem.CanPauseReview || _reviewItem.CanResumeReview;
            PauseResumeButton.Visibility = showPause ? Visibility.Visible : Visibility.Collapsed;
            PauseResumeButton.Content = _reviewItem.CanResumeReview ? "Resume" : "Pause";
            ForceResumeButton.Visibility = _reviewItem.CanForceResumeReview
                ? Visibility.Visible
                : Visibility.Collapsed;
            ForceCloseButton.Visibility = _reviewItem.CanForceCloseReview
                ? Visibility.Visible
                : Visibility.Collapsed;
            // More and Fewer rounds share a single visibility derived from CanAdjustReviewRounds.
            var roundVisibility = _reviewItem.CanAdjustReviewRounds
                ? Visibility.Visible
                : Visibility.Collapsed;
            MoreRoundsButton.Visibility = roundVisibility;
            FewerRoundsButton.Visibility = roundVisibility;
        }

        private void UpdateReviewInputState()
        {
            if (_reviewItem == null)
                return;
            // Sending is possible with a live active session or with a pending escalation awaiting
            // the user's reply.
            var canSend = (_reviewItem.ActiveSession is { IsActive: true }) || _reviewItem.NeedsEscalation;
            SendButton.IsEnabled = canSend;
            // The box stays editable while the review is not running, even with Send disabled; for
            // example a running review with no active session and no escalation disables both.
            InputBox.IsEnabled = canSend || !_reviewItem.IsRunning;
        }

        private void SendMessage()
        {
            // Trimming means whitespace-only input is ignored and the box keeps its text.
            var text = InputBox.Text.Trim();
            if (string.IsNullOrEmpty(text))
                return;

            if (_isReviewMode)
            {
                var session = _reviewItem?.ActiveSession;
                // Without a live session the only route is an escalation reply; with neither, the
                // method returns and the typed text stays in the box.
                if (session is not { IsActive: true })
                {
                    if (_reviewItem is { NeedsEscalation: true })
                    {
                        var delivered = _reviewItem.RequestEscalationResponse(text);
                        // The box is cleared whether or not the reply was delivered; when it was,
                        // input stays off until a property change re-enables it.
                        InputBox.Text = "";
                        StatusText.Text = delivered ? "Resuming..." : "Review no longer active";
                        if (delivered)
                        {
                            SendButton.IsEnabled = false;
                            InputBox.IsEnabled = false;
                        }
                    }
                    return;
                }
                // A message sent while an escalation is pending counts as the answer, so the
                // escalation is cleared before sending.
                if (_reviewItem is { NeedsEscalation: true })
                    _reviewItem.ClearEscalation();
                InputBox.Text = "";
                SendButton.IsEnabled = false;
                StatusText.Text = "Thinking...";
                // Only disposal, invalid-operation and IO failures are treated as the session
                // having ended; any other exception propagates.
                try
                {
                    session.SendMessage(text);
                }
                catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException or System.IO.IOException)
                {
                    StatusText.Text = "Session ended";
                    SendButton.IsEnabled = false;
                }
                return;
            }

            // In transcript mode no session is bound, so sending does nothing.
            if (_session == null)
                return;
            if (!_session.IsActive)
            {
                StatusText.Text = "Session ended";
                return;
            }

            if (_sessionItem is { NeedsEscalation: true })
                _sessionItem.ClearEscalation();
            InputBox.Text = "";
            SendButton.IsEnabled = false;
            StatusText.Text = "Thinking...";
            try
            {
                _session.SendMessage(text);
            }
            catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException or System.IO.IOException)
            {
                StatusText.Text = "Session ended";
                SendButton.IsEnabled = false;
            }
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            SendMessage();
        }

        private void FinishRoundButton_Click(object sender, RoutedEventArgs e)
        {
            _reviewItem?.RequestSoftStop();
            // Hidden at once after the request; the next refresh shows it again if
            // CanSoftStopReview is still true.
            FinishRoundButton.Visibility = Visibility.Collapsed;
        }

        private void PauseResumeButton_Click(object sender, RoutedEventArgs e)
        {
            if (_reviewItem == null)
                return;
            if (_reviewItem.IsReviewPaused)
                _reviewItem.RequestResume();
            else
                _reviewItem.RequestPause();
        }

        private void ForceResumeButton_Click(object sender, RoutedEventArgs e)
        {
            _reviewItem?.RequestForceResume();
        }

        private void ForceCloseButton_Click(object sender, RoutedEventArgs e)
        {
            _reviewItem?.RequestForceClose();
        }

        private void MoreRoundsButton_Click(object sender, RoutedEventArgs e)
        {
            // Asks the item for one more round; FewerRoundsButton passes -1 for one fewer.
            _reviewItem?.RequestReviewRoundsAdjust(1);
        }

        private void FewerRoundsButton_Click(object sender, RoutedEventArgs e)
        {
            _reviewItem?.RequestReviewRoundsAdjust(-1);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isReviewMode)
            {
                // In review mode the cancel is only requested from the item, and the status reads
                // "Cancelled" before the item reports its real state.
                _reviewItem?.RequestCancel();
                CancelButton.Visibility = Visibility.Collapsed;
                StatusText.Text = "Cancelled";
                SendButton.IsEnabled = false;
                return;
            }
            // Live mode stops the session even when it is borrowed; InputBox remains enabled while
            // only Send is turned off.
            _session?.Stop();
            CancelButton.Visibility = Visibility.Collapsed;
            StatusText.Text = "Cancelled";
            SendButton.IsEnabled = false;
        }

        private void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter sends, and marking the event handled keeps the TextBox from inserting a
            // newline.
            if (e.Key == Key.Enter)
            {
                // Shift+Enter inserts a newline via the TextBox's own handling.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                    return;
                SendMessage();
                e.Handled = true;
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 1)
            {
                // WPF's DragMove throws InvalidOperationException when the left button is no
                // longer down, so that case is ignored.
                try { DragMove(); }
                catch (InvalidOperationException) { }
            }
            else if (e.ClickCount == 2)
            {
                // A double click on the header toggles between maximized and normal.
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            }
        }

        /// <summary>
        /// Hides rather than closes, so the session and subscriptions stay alive; ReShow restores
        /// IsWindowOpen on the items.
        /// </summary>
        private void CollapseButton_Click(object? sender, RoutedEventArgs e)
        {
            if (_reviewItem != null)
                _reviewItem.IsWindowOpen = false;
            if (_sessionItem != null)
                _sessionItem.IsWindowOpen = false;
            Hide();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // With Alt held WPF reports Key.System and puts the real key in SystemKey, so both
            // forms are checked; Alt+F4 collapses the window instead of closing it.
            if ((e.Key == Key.F4 || (e.Key == Key.System && e.SystemKey == Key.F4)) && (Keyboard.Modifiers & ModifierKeys.Alt) != 0)
            {
                e.Handled = true;
                CollapseButton_Click(this, new RoutedEventArgs());
                return;
            }
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape cancels while Cancel is visible, with a confirmation in review mode that
                // defaults to No, and otherwise collapses the window.
                if (CancelButton.Visibility == Visibility.Visible)
                {
                    if (_isReviewMode &&
                        MessageBox.Show("Cancel the active review?", "Cancel Review",
                            MessageBoxButton.YesNo, MessageBoxImage.Question,
                            MessageBoxResult.No) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                    CancelButton_Click(CancelButton, new RoutedEventArgs());
                }
                else
                {
                    CollapseButton_Click(this, new RoutedEventArgs());
                }
            }
        }

        public bool IsClosed => _closed;
        public void ReShow()
        {
            if (_closed) return;
            var owner = Owner;
            // An owner that is missing or no longer loaded marks the window closed, so callers can
            // see IsClosed and create a new window.
            if (owner is null || !owner.IsLoaded)
            {
                _closed = true;
                return;
            }
            try
            {
                Show();
                if (WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;
                Activate();
                if (_reviewItem != null)
                    _reviewItem.IsWindowOpen = true;
                if (_sessionItem != null)
                    _sessionItem.IsWindowOpen = true;
            }
            catch (InvalidOperationException)
            {
                // Showing a window that has already been closed throws InvalidOperationException,
                // which is recorded here as closed.
                _closed = true;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            _closed = true;
            if (_reviewItem != null)
            {
                _reviewItem.IsWindowOpen = false;
                if (_reviewPropertyHandler != null)
                {
                    _reviewItem.PropertyChanged -= _reviewPropertyHandler;
                    _reviewPropertyHandler = null;
                }
                _reviewItem = null;
            }

            if (_sessionItem != null)
            {
                _sessionItem.IsWindowOpen = false;
                // An escalation is cleared only for an owned session, which this method disposes
                // below; a borrowed session keeps its escalation.
                if (_ownsSession && _sessionItem.NeedsEscalation)
                    _sessionItem.ClearEscalation();
            }

            // Handlers are detached before disposal so no further session events reach this
            // window's controls.
            if (!_isReviewMode && _session != null)
            {
                if (_sessionCompletedHandler != null)
                    _session.OnCompleted -= _sessionCompletedHandler;
                if (_sessionErrorHandler != null)
                    _session.OnError -= _sessionErrorHandler;
                if (_sessionStoppedHandler != null)
                    _session.OnStopped -= _sessionStoppedHandler;
                if (_sessionAuthErrorHandler != null)
                    _session.OnAuthenticationError -= _sessionAuthErrorHandler;
                _sessionCompletedHandler = null;
                _sessionErrorHandler = null;
                _sessionStoppedHandler = null;
                _sessionAuthErrorHandler = null;
                // Only dispose sessions we own; transcript-only replays have _session==null.
                if (_ownsSession)
                {
                    try { _session.Dispose(); }
                    catch (ObjectDisposedException) { }
                }
                _session = null;
            }
            base.OnClosed(e);
        }
    }
}
