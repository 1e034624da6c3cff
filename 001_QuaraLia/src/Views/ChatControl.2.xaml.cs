/*
 * Hosts a chat transcript in a list and keeps it pinned to the newest message, runs an in-place
 * find bar over the messages, and routes per-message context-menu and toggle actions out through
 * events. The Messages collection and each message's property and tool-use notifications feed a
 * shared "stick to bottom" path. That path scrolls to the end and then re-asserts on later layout
 * passes until the extent stops moving, unless the user has scrolled away. Search first counts
 * hits in markdown rendered to plain text, then highlights only the containers on screen. It
 * corrects the global hit numbering from what it actually finds there. Restore-from-history mode
 * suppresses auto-scroll until the view model reports that the restore has ended.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QuaraLia.Core.Models;
using QuaraLia.Infrastructure;
using QuaraLia.Models;
using QuaraLia.ViewModels;

namespace QuaraLia.Views
{
    public partial class ChatControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Changing this property detaches the old collection and subscribes to the new one through
        /// OnMessagesChanged.
        /// </summary>
        public static readonly DependencyProperty MessagesProperty =
            DependencyProperty.Register(nameof(Messages), typeof(ObservableCollection<MessageViewModel>), typeof(ChatControl),
                new PropertyMetadata(null, OnMessagesChanged));

        public ObservableCollection<MessageViewModel>? Messages
        {
            get => (ObservableCollection<MessageViewModel>?)GetValue(MessagesProperty);
            set => SetValue(MessagesProperty, value);
        }

        /// <summary>
        /// Registered without metadata, so it defaults to null and has no change callback here.
        /// </summary>
        public static readonly DependencyProperty CommandSourceProperty =
            DependencyProperty.Register(nameof(CommandSource), typeof(object), typeof(ChatControl));

        public object? CommandSource
        {
            get => GetValue(CommandSourceProperty);
            set => SetValue(CommandSourceProperty, value);
        }

        /// <summary>
        /// Raised after a message's bookmark flag is flipped from its context menu; carries no
        /// argument, so listeners re-read state themselves.
        /// </summary>
        public event Action? BookmarkToggled;
        public event Action? HeartToggled;
        public event Action<MessageViewModel>? SaveToNotepadRequested;
        public event Action<MessageViewModel>? ReplyRequested;
        public event Action<MessageViewModel, string>? InsertQuoteRequested;

        /// <summary>
        /// View model whose PropertyChanged is currently hooked, kept so the same instance can be
        /// unhooked when the DataContext changes or the control unloads.
        /// </summary>
        private ChatSessionViewModel? _subscribedViewModel;
        /// <summary>
        /// True while the view follows new content; cleared when the user scrolls, wheels or keys
        /// upward, and set again on reaching the bottom or asking to scroll there.
        /// </summary>
        private bool _isUserNearBottom = true;
        /// <summary>
        /// Set only while a programmatic ScrollToEnd is in flight, so ScrollChanged events it
        /// causes are not read as user scrolling.
        /// </summary>
        private bool _autoScrolling;
        /// <summary>
        /// True while OnStickLayoutUpdated is attached to LayoutUpdated; prevents attaching it
        /// twice.
        /// </summary>
        private bool _stickPending;
        private int _reassertCount;
        /// <summary>
        /// Ordinary stick-to-bottom retries allowed before giving up, so a layout that never
        /// settles cannot keep scrolling forever.
        /// </summary>
        private const int MaxReasserts = 8;
        /// <summary>
        /// Pixel slack used both for "already at the bottom" and for "extent did not change"
        /// checks.
        /// </summary>
        private const double SettleEpsilon = 2.0;

        private ScrollViewer? _chatScrollViewer;
        private double _lastExtentHeight = -1;

        /// <summary>
        /// The initial-settle fields drive the slower convergence loop used after a new collection,
        /// a finished history restore or an explicit ScrollToEnd call.
        /// </summary>
        private bool _initialSettlePending;
        private int _settlePassCount;
        private int _stableExtentPasses;
        private double _settleInitialOffset;
        /// <summary>
        /// The extent must repeat within SettleEpsilon on three consecutive layout passes, and the
        /// gap must be closed, before the settle counts as converged; after 60 passes it is capped.
        /// </summary>
        private const int InitialSettleStablePasses = 3;
        private const int InitialSettleMaxPasses = 60;

        public ChatControl()
        {
            InitializeComponent();
            // Typing in the find box restarts this 150 ms timer, so the search runs once the user
            // pauses rather than per keystroke.
            _searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _searchDebounceTimer.Tick += (_, _) => { _searchDebounceTimer.Stop(); ExecuteSearch(); };
            // Re-runs an open search 300 ms after the message list or a message's text stops
            // changing, e.g. while a reply streams in.
            _streamingSearchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _streamingSearchDebounceTimer.Tick += (_, _) =>
            {
                _streamingSearchDebounceTimer.Stop();
                // The search may have been closed between the restart and the tick.
                if (_isSearchOpen)
                    ExecuteSearch();
            };
            // Scrolling during an open search starts this timer at most once per 100 ms, so newly
            // visible containers get highlights without a pass for every scroll event.
            _scrollHighlightThrottle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _scrollHighlightThrottle.Tick += (_, _) => { _scrollHighlightThrottle.Stop(); ApplyHighlights(); };
            DataContextChanged += OnDataContextChanged;
            // Unloaded removes every subscription, so Loaded must restore the view-model hook, the
            // scroll viewer hook and the per-message hooks when the control is shown again.
            Loaded += (_, _) =>
            {
                if (_subscribedViewModel is not null)
                    _subscribedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _subscribedViewModel = DataContext as ChatSessionViewModel;
                if (_subscribedViewModel is not null)
                    _subscribedViewModel.PropertyChanged += OnViewModelPropertyChanged;
                EnsureScrollViewer();
                ResubscribeMessages();
            };
            // Tears down search state, the layout-pass hook and all event subscriptions so the
            // detached control holds no handlers on the shared view models.
            Unloaded += (_, _) =>
            {
                CloseSearch();
                EndReassert();
                if (_chatScrollViewer is not null) _chatScrollViewer.ScrollChanged -= ChatScrollViewer_ScrollChanged;
                _chatScrollViewer = null;
                if (Messages is INotifyCollectionChanged incc) incc.CollectionChanged -= Messages_CollectionChanged;
                UnsubscribeAllMessages();
                if (_subscribedViewModel is not null)
                    _subscribedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _subscribedViewModel = null;
            };
        }

        /// <summary>
        /// Swaps the PropertyChanged hook to the new view model; it does not touch message
        /// subscriptions, which follow the Messages property instead.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_subscribedViewModel is not null)
                _subscribedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _subscribedViewModel = e.NewValue as ChatSessionViewModel;
            if (_subscribedViewModel is not null)
                _subscribedViewModel.PropertyChanged += OnViewModelPropertyChanged;
            EnsureScrollViewer();
        }

        /// <summary>
        /// Only the end of a history restore matters: while restoring, collection adds and
        /// auto-scroll are skipped, so on completion the messages are resubscribed and the view is
        /// forced to the bottom with the initial settle loop.
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ChatSessionViewModel.IsRestoringHistory))
            {
                if (sender is ChatSessionViewModel vm && !vm.IsRestoringHistory)
                {
                    // Deferred to Loaded priority so the restored items have been laid out before
                    // scrolling starts.
                    Dispatcher.InvokeAsync(() =>
                    {
                        ResubscribeMessages();
                        _isUserNearBottom = true;
                        RequestStickToBottom(true);
                    }, System.Windows.Threading.DispatcherPriority.Loaded);
                }
            }
        }

        /// <summary>
        /// The ScrollViewer lives inside MessagesControl's template, so it can be absent before the
        /// template is applied; in that case this is a no-op and a later call retries.
        /// </summary>
        private void EnsureScrollViewer()
        {
            var sv = FindVisualChild<ScrollViewer>(MessagesControl);
            if (sv is null || sv == _chatScrollViewer) return;
            // Any pending reassert loop is tied to the old viewer's LayoutUpdated, so it is
            // detached before switching viewers.
            EndReassert();
            if (_chatScrollViewer is not null) _chatScrollViewer.ScrollChanged -= ChatScrollViewer_ScrollChanged;
            _chatScrollViewer = sv;
            _chatScrollViewer.ScrollChanged += ChatScrollViewer_ScrollChanged;
        }

        /// <summary>
        /// Depth-first search that returns the first descendant of type T in child order, or null
        /// when none exists.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match) return match;
                var result = FindVisualChild<T>(child);
                if (result is not null) return result;
            }
            return null;
        }

        /// <summary>
        /// Static property-changed callback: moves the collection hook from the old value to the
        /// new one and rebuilds the per-message subscriptions from scratch.
        /// </summary>
        private static void OnMessagesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (ChatControl)d;
            if (e.OldValue is INotifyCollectionChanged oldIncc)
                oldIncc.CollectionChanged -= ctrl.Messages_CollectionChanged;

            ctrl.UnsubscribeAllMessages();
            // Cached rendered text belongs to the old messages' markdown, so it is dropped.
            ctrl._renderedTextCache.Clear();

            // An open search would otherwise keep matches that point at messages from the old
            // collection.
            if (ctrl._isSearchOpen)
            {
                ctrl.ClearHighlights();
                ctrl._searchMatches.Clear();
                ctrl._currentMatchIndex = 0;
                ctrl._currentGlobalHitIndex = 0;
                ctrl.MatchCountText.Text = "0 of 0";
            }

            if (e.NewValue is INotifyCollectionChanged newIncc)
                newIncc.CollectionChanged += ctrl.Messages_CollectionChanged;
            if (e.NewValue is ObservableCollection<MessageViewModel> newCollection)
            {
                foreach (var msg in newCollection)
                {
                    // HashSet.Add returns false for an already subscribed message, which keeps
                    // each handler attached once.
                    if (!ctrl._subscribedMessages.Add(msg))
                        continue;
                    msg.PropertyChanged += ctrl.OnMessagePropertyChanged;
                    if (msg.ToolUses is INotifyCollectionChanged tUc)
                        tUc.CollectionChanged += ctrl.OnToolUsesChanged;
                }
            }

            ctrl._isUserNearBottom = true;
            // Deferred so the new items exist before locating the viewer and running the initial
            // settle.
            ctrl.Dispatcher.BeginInvoke(new Action(() => { ctrl.EnsureScrollViewer(); ctrl.RequestStickToBottom(true); }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Clears any selection straight away, so the list never holds a selected message.
        /// </summary>
        private void MessagesControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ListBox lb && lb.SelectedItem is not null)
                lb.SelectedItem = null;
        }

        /// <summary>
        /// Keeps per-message subscriptions in step with the collection, nudges auto-scroll, and
        /// re-runs an open search after a debounce.
        /// </summary>
        private void Messages_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs args)
        {
            var vm = DataContext as ChatSessionViewModel;
            // Adds during a history restore are skipped entirely, subscriptions included;
            // ResubscribeMessages picks them up when the restore ends.
            if (vm is not null && vm.IsRestoringHistory
                && args.Action == NotifyCollectionChangedAction.Add)
                return;

            ScrollToBottomIfAtBottom();

            if (args.NewItems is not null)
            {
                foreach (MessageViewModel msg in args.NewItems)
                {
                    if (!_subscribedMessages.Add(msg))
                        continue;
                    msg.PropertyChanged += OnMessagePropertyChanged;
                    if (msg.ToolUses is INotifyCollectionChanged tUc)
                        tUc.CollectionChanged += OnToolUsesChanged;
                }
            }

            // Removal unsubscribes only messages this control actually tracked; Remove returning
            // false skips the rest.
            if (args.OldItems is not null)
            {
                foreach (MessageViewModel msg in args.OldItems)
                {
                    if (!_subscribedMessages.Remove(msg))
                        continue;
                    msg.PropertyChanged -= OnMessagePropertyChanged;
                    if (msg.ToolUses is INotifyCollectionChanged tUc)
                        tUc.CollectionChanged -= OnToolUsesChanged;
                }
            }

            // A Reset carries no OldItems, so every tracked message is unhooked and the current
            // contents are hooked again.
            if (args.Action == NotifyCollectionChangedAction.Reset)
            {
                UnsubscribeAllMessages();
                if (Messages is not null)
                {
                    foreach (var msg in Messages)
                    {
                        if (!_subscribedMessages.Add(msg))
                            continue;
                        msg.PropertyChanged += OnMessagePropertyChanged;
                        if (msg.ToolUses is INotifyCollectionChanged tUc)
                            tUc.CollectionChanged += OnToolUsesChanged;
                    }
                }
            }

            // Any structural change can shift global hit numbering, so the whole search is
            // recomputed after the 300 ms debounce rather than patched.
            if (_isSearchOpen && (args.NewItems is not null || args.OldItems is not null ||
                (args.Action == NotifyCollectionChangedAction.Reset)))
            {
                _streamingSearchDebounceTimer.Stop();
                _streamingSearchDebounceTimer.Start();
            }
        }

        /// <summary>
        /// Text, thinking state or tool-use changes can grow a message's height, so they request a
        /// follow-to-bottom; only Text changes can change search hits.
        /// </summary>
        private void OnMessagePropertyChanged(object? sender, PropertyChangedEventArgs pe)
        {
            if (pe.PropertyName is nameof(MessageViewModel.Text) or nameof(MessageViewModel.IsThinking) or nameof(MessageViewModel.HasToolUses))
                ScrollToBottomIfAtBottom();

            if (pe.PropertyName == nameof(MessageViewModel.Text) && _isSearchOpen)
            {
                _streamingSearchDebounceTimer.Stop();
                _streamingSearchDebounceTimer.Start();
            }
        }

        private void OnToolUsesChanged(object? sender, NotifyCollectionChangedEventArgs e) => ScrollToBottomIfAtBottom();

        /// <summary>
        /// Messages whose PropertyChanged and ToolUses handlers are attached; the single record
        /// used for both adding and removing handlers.
        /// </summary>
        private readonly HashSet<MessageViewModel> _subscribedMessages = new();

        private void UnsubscribeAllMessages()
        {
            foreach (var msg in _subscribedMessages)
            {
                msg.PropertyChanged -= OnMessagePropertyChanged;
                if (msg.ToolUses is INotifyCollectionChanged tUc)
                    tUc.CollectionChanged -= OnToolUsesChanged;
            }
            _subscribedMessages.Clear();
        }

        /// <summary>
        /// Idempotent re-hook: the collection handler is removed before being added so it never
        /// doubles, and only messages not yet tracked get new handlers.
        /// </summary>
        private void ResubscribeMessages()
        {
            if (Messages is null) return;
            if (Messages is INotifyCollectionChanged incc)
            {
                incc.CollectionChanged -= Messages_CollectionChanged;
                incc.CollectionChanged += Messages_CollectionChanged;
            }
            foreach (var msg in Messages)
            {
                if (!_subscribedMessages.Add(msg))
                    continue;
                msg.PropertyChanged += OnMessagePropertyChanged;
                if (msg.ToolUses is INotifyCollectionChanged tUc)
                    tUc.CollectionChanged += OnToolUsesChanged;
            }
        }

        /// <summary>
        /// Writes one diagnostic line at the end of an initial settle, recording start and end
        /// offsets, extent, viewport, pass counts and the remaining gap.
        /// </summary>
        private void LogSettleSummary(bool converged)
        {
            if (!Services.DiagnosticLogger.Enabled) return;
            var sv = _chatScrollViewer;
            if (sv is null) return;
            double gap = sv.ScrollableHeight - sv.VerticalOffset;
            const string diagCat = "SCROLL";
            Services.DiagnosticLogger.Log(diagCat,
                $"Settle {(converged ? "converged" : "capped")} initOff={_settleInitialOffset:F1} " +
                $"finalOff={sv.VerticalOffset:F1} extent={sv.ExtentHeight:F1} viewport={sv.ViewportHeight:F1} " +
                $"passes={_settlePassCount} stable={_stableExtentPasses} gap={gap:F1}");
        }

        /// <summary>
        /// Distance from the bottom still treated as "at the bottom": 15% of the viewport, never
        /// under 50 px. A 600 px viewport gives 90; a 200 px one gives 50.
        /// </summary>
        private double BottomTolerance
        {
            get
            {
                var sv = _chatScrollViewer;
                if (sv is null || sv.ViewportHeight <= 0) return 50;
                return Math.Max(50, sv.ViewportHeight * 0.15);
            }
        }

        /// <summary>
        /// With no viewer yet it reports true, so following stays on by default.
        /// </summary>
        private bool IsNearBottom()
        {
            var sv = _chatScrollViewer;
            if (sv is null) return true;
            return sv.VerticalOffset >= sv.ScrollableHeight - BottomTolerance;
        }

        /// <summary>
        /// Queues a stick-to-bottom only if the user is following and no history restore is
        /// running; the Loaded priority lets the change be laid out first.
        /// </summary>
        private void ScrollToBottomIfAtBottom()
        {
            var vm = DataContext as ChatSessionViewModel;
            if (vm is not null && vm.IsRestoringHistory)
                return;

            if (!_isUserNearBottom) return;
            Dispatcher.InvokeAsync(() => RequestStickToBottom(), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void RequestStickToBottom() => RequestStickToBottom(false);

        /// <summary>
        /// Scrolls to the end now and arms the LayoutUpdated loop that keeps re-scrolling while
        /// content still grows; initialSettle selects the longer convergence rules.
        /// </summary>
        private void RequestStickToBottom(bool initialSettle)
        {
            if (_chatScrollViewer is null) return;
            if (!_isUserNearBottom) return;
            var vm = DataContext as ChatSessionViewModel;
            if (vm is not null && vm.IsRestoringHistory)
                return;
            _initialSettlePending = initialSettle;
            // Starting offset is kept only for the settle diagnostic log.
            if (initialSettle) _settleInitialOffset = _chatScrollViewer.VerticalOffset;
            AutoScrollToEnd();
            BeginReassert();
        }

        /// <summary>
        /// Marks the scroll as programmatic for ChatScrollViewer_ScrollChanged; the flag is reset
        /// at Input priority, which runs after the layout and render work that produces the
        /// resulting scroll events.
        /// </summary>
        private void AutoScrollToEnd()
        {
            if (_chatScrollViewer is null) return;
            _autoScrolling = true;
            _chatScrollViewer.ScrollToEnd();
            Dispatcher.BeginInvoke(new Func<bool>(() => _autoScrolling = false), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Counters restart on every request, but the layout handler is attached only once even if
        /// several requests arrive before it ends.
        /// </summary>
        private void BeginReassert()
        {
            _reassertCount = 0;
            _settlePassCount = 0;
            _stableExtentPasses = 0;
            _lastExtentHeight = -1;
            if (_stickPending || _chatScrollViewer is null) return;
            _stickPending = true;
            _chatScrollViewer.LayoutUpdated += OnStickLayoutUpdated;
        }

        /// <summary>
        /// Runs after every layout pass while armed. It stops as soon as the viewer is gone, the
        /// user stopped following or a restore began. Otherwise it either runs the initial settle
        /// logic or re-scrolls until the gap is within 2 px.
        /// </summary>
        private void OnStickLayoutUpdated(object? sender, EventArgs e)
        {
            var sv = _chatScrollViewer;
            if (sv is null) { EndReassert(); return; }
            if (!_isUserNearBottom) { EndReassert(); return; }
            var vm = DataContext as ChatSessionViewModel;
            if (vm is not null && vm.IsRestoringHistory)
            {
                EndReassert();
                return;
            }

            if (_initialSettlePending) { OnInitialSettleLayout(sv); return; }

            if (sv.ScrollableHeight - sv.VerticalOffset <= SettleEpsilon)
            {
                EndReassert();
                return;
            }

            // Post-increment: passes with reassert counts 0 to 7 each scroll again, so at most
            // eight extra scrolls happen before the loop ends.
            if (_reassertCount++ >= MaxReasserts) { EndReassert(); return; }
            AutoScrollToEnd();
        }

        /// <summary>
        /// Counts how many consecutive passes the extent stayed within 2 px of the previous one;
        /// any larger change, or the first pass, resets the count to zero. Example: extents 5000,
        /// 5300, 5301, 5301, 5300 give stable counts 0, 0, 1, 2, 3, so the settle converges on the
        /// fifth pass if the gap is by then within 2 px.
        /// </summary>
        private void OnInitialSettleLayout(ScrollViewer sv)
        {
            double extent = sv.ExtentHeight;
            double gap = sv.ScrollableHeight - sv.VerticalOffset;

            if (_lastExtentHeight < 0 || Math.Abs(extent - _lastExtentHeight) > SettleEpsilon)
                _stableExtentPasses = 0;
            else
                _stableExtentPasses++;
            _lastExtentHeight = extent;

            if (_stableExtentPasses >= InitialSettleStablePasses && gap <= SettleEpsilon)
            {
                FinalizeInitialSettle(converged: true);
                return;
            }

            // Post-increment, so the cap is reached on the pass where the count is already 60.
            if (_settlePassCount++ >= InitialSettleMaxPasses)
            {
                FinalizeInitialSettle(converged: false);
                return;
            }

            AutoScrollToEnd();
        }

        /// <summary>
        /// Runs at both convergence and cap; the final ScrollIntoView on the last item brings it on
        /// screen through the list itself after the offset-based scrolling.
        /// </summary>
        private void FinalizeInitialSettle(bool converged)
        {
            var messages = Messages;
            if (messages is not null && messages.Count > 0)
                MessagesControl.ScrollIntoView(messages[^1]);
            LogSettleSummary(converged);
            EndReassert();
        }

        /// <summary>
        /// Safe to call repeatedly: it only unhooks when armed, and always clears the
        /// programmatic-scroll and settle flags.
        /// </summary>
        private void EndReassert()
        {
            if (_stickPending && _chatScrollViewer is not null)
                _chatScrollViewer.LayoutUpdated -= OnStickLayoutUpdated;
            _stickPending = false;
            _autoScrolling = false;
            _initialSettlePending = false;
        }

        /// <summary>
        /// Only scrolls not caused by AutoScrollToEnd update following: moving up while outside the
        /// tolerance detaches, moving down into it reattaches. Scrolls that change nothing
        /// vertically leave the flag as is.
        /// </summary>
        private void ChatScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            bool nearBottom = IsNearBottom();
            if (!_autoScrolling)
            {
                if (e.VerticalChange < 0 && !nearBottom)
                    _isUserNearBottom = false;
                else if (nearBottom && e.VerticalChange > 0)
                    _isUserNearBottom = true;
            }

            // The jump-to-bottom button tracks the actual position, not the following flag.
            ScrollToBottomButton.Visibility = nearBottom ? Visibility.Collapsed : Visibility.Visible;

            // Highlights exist only for visible containers, so vertical scrolling during a search
            // schedules a throttled re-highlight.
            if (_isSearchOpen && _searchMatches.Count > 0 && e.VerticalChange != 0 && !_scrollHighlightThrottle.IsEnabled)
                _scrollHighlightThrottle.Start();
        }

        /// <summary>
        /// A positive wheel delta scrolls up; it detaches at once and stops the reassert loop so it
        /// cannot pull the view back down.
        /// </summary>
        private void MessagesControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta > 0)
            {
                _isUserNearBottom = false;
                EndReassert();
            }
        }

        /// <summary>
        /// Keyboard equivalents of scrolling up detach in the same way as the mouse wheel.
        /// </summary>
        private void MessagesControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key is Key.Up or Key.PageUp or Key.Home)
            {
                _isUserNearBottom = false;
                EndReassert();
            }
        }

        private void ScrollToBottomButton_Click(object sender, RoutedEventArgs e)
        {
            _isUserNearBottom = true;
            RequestStickToBottom();
        }

        /// <summary>
        /// Does nothing for a message not in Messages. After ScrollIntoView, a Loaded-priority pass
        /// forces layout and brings the item's container into view; ContainerFromIndex yields null
        /// if no container exists, which the null-conditional skips.
        /// </summary>
        public void ScrollToMessage(MessageViewModel msg)
        {
            if (Messages is null) return;
            int index = Messages.IndexOf(msg);
            if (index < 0) return;
            MessagesControl.ScrollIntoView(msg);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                MessagesControl.UpdateLayout();
                var container = MessagesControl.ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement;
                container?.BringIntoView();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Public entry that re-enables following and runs the full initial settle after pending
        /// layout.
        /// </summary>
        public void ScrollToEnd()
        {
            _isUserNearBottom = true;
            Dispatcher.InvokeAsync(() => RequestStickToBottom(true), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Walks up from the element the context menu was opened on to the first ancestor whose
        /// DataContext is a message, flips its bookmark, and updates the menu caption to match.
        /// </summary>
        private void ToggleBookmark_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi) return;
            var source = (mi.Parent as ContextMenu)?.PlacementTarget as FrameworkElement;
            MessageViewModel? msg = null;
            var current = source;
            while (current is not null)
            {
                if (current.DataContext is MessageViewModel m) { msg = m; break; }
                current = VisualTreeHelper.GetParent(current) as FrameworkElement;
            }
            if (msg is not null)
            {
                msg.IsBookmarked = !msg.IsBookmarked;
                mi.Header = msg.IsBookmarked ? "Remove Bookmark" : "Bookmark";
                BookmarkToggled?.Invoke();
            }
        }

        /// <summary>
        /// Finds the owning message the same way and raises SaveToNotepadRequested; nothing is
        /// raised when no ancestor carries a message.
        /// </summary>
        private void SaveToNotepad_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi) return;
            var source = (mi.Parent as ContextMenu)?.PlacementTarget as FrameworkElement;
            MessageViewModel? msg = null;
            var current = source;
            while (current is not null)
            {
                if (current.DataContext is MessageViewModel m) { msg = m; break; }
                current = VisualTreeHelper.GetParent(current) as FrameworkElement;
            }
            if (msg is not null)
                SaveToNotepadRequested?.Invoke(msg);
        }

        private void ReplyToMessage_Click(object sender, RoutedEventArgs e)
        {
            var vm = FindMessageFromMenuItem(sender);
            if (vm is not null)
                ReplyRequested?.Invoke(vm);
        }

        /// <summary>
        /// Quotes the selection in the text element the menu was opened on, falling back to the
        /// whole message text; a blank result from both raises nothing.
        /// </summary>
        private void InsertQuote_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi) return;
            // The menu is located via ItemsControlFromItemContainer here, while the other handlers
            // use the item's Parent.
            var target = (ItemsControl.ItemsControlFromItemContainer(mi) as ContextMenu)?.PlacementTarget;

            string? selectedText = null;
            if (target is TextBox tb)
                selectedText = tb.SelectedText;
            else if (target is RichTextBox rtb)
                selectedText = rtb.Selection.Text;

            var vm = FindMessageFromMenuItem(sender);
            if (vm is null) return;

            if (string.IsNullOrWhiteSpace(selectedText))
                selectedText = vm.Text;
            if (string.IsNullOrWhiteSpace(selectedText)) return;

            InsertQuoteRequested?.Invoke(vm, selectedText);
        }

        /// <summary>
        /// Copies only the current selection of a TextBox or RichTextBox target; an empty selection
        /// copies nothing.
        /// </summary>
        private void CopySelection_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi) return;
            var target = (mi.Parent as ContextMenu)?.PlacementTarget;

            string? sel = null;
            if (target is TextBox tb)
                sel = tb.SelectedText;
            else if (target is RichTextBox r)
                sel = r.Selection.Text;

            if (!string.IsNullOrEmpty(sel))
            {
                // Clipboard.SetText throws ExternalException when the clipboard cannot be opened;
                // the failure is logged and the menu action simply has no effect.
                try { Clipboard.SetText(sel); }
                catch (ExternalException ex) { Services.DiagnosticLogger.Log("CLIPBOARD", $"Clipboard copy failed: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Prefers the markdown source attached to the RichTextBox over its rendered document text,
        /// and strips trailing whitespace before copying.
        /// </summary>
        private void CopyAllRichText_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi) return;
            var target = (mi.Parent as ContextMenu)?.PlacementTarget as RichTextBox;
            if (target is not null)
            {
                var raw = MarkdownTextBehavior.GetMarkdownText(target);
                if (string.IsNullOrEmpty(raw))
                    raw = new TextRange(target.Document.ContentStart, target.Document.ContentEnd).Text;
                if (!string.IsNullOrEmpty(raw))
                {
                    try { Clipboard.SetText(raw.TrimEnd()); }
                    catch (ExternalException ex) { Services.DiagnosticLogger.Log("CLIPBOARD", $"Clipboard copy failed: {ex.Message}"); }
                }
            }
        }

        /// <summary>
        /// Shared lookup from a menu item to its message: walks the visual parents of the menu's
        /// placement target and returns null when none has a MessageViewModel DataContext.
        /// </summary>
        private MessageViewModel? FindMessageFromMenuItem(object sender)
        {
            if (sender is not MenuItem mi) return null;
            var source = (mi.Parent as ContextMenu)?.PlacementTarget as FrameworkElement;
            var current = source;
            while (current is not null)
            {
                if (current.DataContext is MessageViewModel m) return m;
                current = VisualTreeHelper.GetParent(current) as FrameworkElement;
            }
            return null;
        }

        /// <summary>
        /// These toggle handlers read the message from the clicked element's DataContext and flip
        /// one flag; bindings on the view model redraw the item.
        /// </summary>
        private void ToggleHeart_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is MessageViewModel msg)
            {
                msg.IsLiked = !msg.IsLiked;
                HeartToggled?.Invoke();
            }
        }

        private void ThinkingToggle_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is MessageViewModel msg)
                msg.IsThinkingExpanded = !msg.IsThinkingExpanded;
        }

        private void EnhancedThinkingToggle_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is MessageViewModel msg)
                msg.IsEnhancedThinkingExpanded = !msg.IsEnhancedThinkingExpanded;
        }

        /// <summary>
        /// Builds one line per thinking event: type, then optional case id, comma-joined sources in
        /// brackets, variant in parentheses and a dash-led summary. Example: a type, case id "C1"
        /// and sources a and b give "&lt;type&gt; C1 [a,b]". The message comes from the element's
        /// Tag, not its DataContext.
        /// </summary>
        private void CopyThinkingEvents_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not MessageViewModel vm) return;
            if (!vm.HasThinkingEvents) return;

            var sb = new StringBuilder();
            foreach (var evt in vm.ThinkingEvents)
            {
                sb.Append(evt.Type.ToString());
                if (!string.IsNullOrEmpty(evt.CaseId))
                    sb.Append($" {evt.CaseId}");
                if (evt.Sources is { Length: > 0 })
                    sb.Append($" [{string.Join(",", evt.Sources)}]");
                if (!string.IsNullOrEmpty(evt.Variant))
                    sb.Append($" ({evt.Variant})");
                if (!string.IsNullOrEmpty(evt.Summary))
                    sb.Append($" — {evt.Summary}");
                sb.AppendLine();
            }

            // Copy failures are ignored without logging.
            try { Clipboard.SetText(sb.ToString()); } catch { }
        }

        private void DiffToggle_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is MessageViewModel vm)
                vm.IsDiffExpanded = !vm.IsDiffExpanded;
        }

        /// <summary>
        /// Diff brushes are resolved from application resources on first use and cached in static
        /// fields shared by every instance.
        /// </summary>
        private static Brush DiffAddedBg => _diffAddedBg ??= (Brush)Application.Current.FindResource("DiffAddedBackgroundBrush");
        private static Brush DiffRemovedBg => _diffRemovedBg ??= (Brush)Application.Current.FindResource("DiffRemovedBackgroundBrush");
        private static Brush DiffAddedFg => _diffAddedFg ??= (Brush)Application.Current.FindResource("SuccessBrush");
        private static Brush DiffRemovedFg => _diffRemovedFg ??= (Brush)Application.Current.FindResource("ErrorBrush");
        private static Brush? _diffAddedBg, _diffRemovedBg, _diffAddedFg, _diffRemovedFg;

        /// <summary>
        /// Renders the diff once when the box loads and again whenever DiffSegments changes, via a
        /// weak PropertyChanged subscription removed on Unloaded.
        /// </summary>
        private void DiffRichTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not RichTextBox rtb) return;
            if (rtb.DataContext is not MessageViewModel vm) return;
            PopulateDiffDocument(rtb, vm.DiffSegments);
            EventHandler<PropertyChangedEventArgs> handler = (s, args) =>
            {
                if (args.PropertyName == nameof(MessageViewModel.DiffSegments))
                    PopulateDiffDocument(rtb, vm.DiffSegments);
            };
            PropertyChangedEventManager.AddHandler(vm, handler, nameof(MessageViewModel.DiffSegments));

            rtb.Unloaded += (_, _) =>
                PropertyChangedEventManager.RemoveHandler(vm, handler, nameof(MessageViewModel.DiffSegments));
        }

        /// <summary>
        /// Rebuilds the whole document each call. Each segment is split on newlines into runs with
        /// LineBreaks between them, and empty pieces add only the break. "a\n\nb" yields run a,
        /// break, break, run b. Added text gets the added colours, removed text also gets
        /// strikethrough, other kinds keep the defaults.
        /// </summary>
        private static void PopulateDiffDocument(RichTextBox rtb, List<QuaraLia.Infrastructure.DiffSegment>? segments)
        {
            var doc = new FlowDocument
            {
                FontFamily = new FontFamily("Cascadia Code,Consolas,Courier New"),
                FontSize = 12,
                PagePadding = new Thickness(0)
            };

            // No segments still replaces the document, so stale diff text is cleared.
            if (segments is null || segments.Count == 0)
            {
                rtb.Document = doc;
                return;
            }

            var paragraph = new Paragraph { Margin = new Thickness(0) };

            foreach (var seg in segments)
            {
                var parts = seg.Text.Split('\n');
                for (int i = 0; i < parts.Length; i++)
                {
                    if (i > 0)
                        paragraph.Inlines.Add(new LineBreak());

                    if (parts[i].Length == 0)
                        continue;

                    var run = new Run(parts[i]);
                    switch (seg.Kind)
                    {
                        case DiffKind.Added:
                            run.Background = DiffAddedBg;
                            run.Foreground = DiffAddedFg;
                            break;
                        case DiffKind.Removed:
                            run.Background = DiffRemovedBg;
                            run.Foreground = DiffRemovedFg;
                            run.TextDecorations = TextDecorations.Strikethrough;
                            break;
                    }
                    paragraph.Inlines.Add(run);
                }
            }

            doc.Blocks.Add(paragraph);
            rtb.Document = doc;
        }

        /// <summary>
        /// Case-insensitive, so ".PNG" and ".png" both pass.
        /// </summary>
        private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"
        };

        /// <summary>
        /// The file path comes from the Image's Tag; the image becomes visible only when the
        /// extension is listed, the file exists and decoding succeeds, otherwise it is left
        /// unchanged.
        /// </summary>
        private void AttachmentImage_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Image image) return;
            if (image.Tag is not string filePath) return;
            try
            {
                var ext = Path.GetExtension(filePath);
                if (!ImageExtensions.Contains(ext) || !File.Exists(filePath))
                    return;
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(filePath, UriKind.Absolute);
                // OnLoad reads the whole file during EndInit; DecodePixelWidth 400 decodes at 400
                // px wide with height scaled to keep the aspect ratio.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = 400;
                bitmap.EndInit();
                // Freezing makes the bitmap immutable before it is assigned to the Image.
                bitmap.Freeze();
                image.Source = bitmap;
                image.Visibility = Visibility.Visible;
            }
            catch { }
        }

        private void InlineImage_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is string imagePath && File.Exists(imagePath))
                ShowImagePreviewWindow(imagePath);
        }

        private void AttachmentPreview_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            // The attachment may arrive as Tag or as DataContext depending on the template; Tag
            // wins when both are present.
            var att = (fe.Tag as FileAttachment) ?? (fe.DataContext as FileAttachment);
            if (att?.IsImage == true && File.Exists(att.FilePath))
                ShowImagePreviewWindow(att.FilePath, att.FileName);
        }

        /// <summary>
        /// Needs a hosting window as owner; a control not in a window shows nothing.
        /// </summary>
        private void ShowImagePreviewWindow(string filePath, string? title = null)
        {
            var owner = Window.GetWindow(this);
            if (owner is not null)
                ImagePreviewHelper.ShowPreviewWindow(owner, filePath, title);
        }

        public bool IsSearchOpen => _isSearchOpen;

        public bool IsSearchTextBoxFocused => SearchTextBox.IsKeyboardFocusWithin;

        private readonly DispatcherTimer _searchDebounceTimer;
        private readonly DispatcherTimer _streamingSearchDebounceTimer;
        private readonly DispatcherTimer _scrollHighlightThrottle;
        /// <summary>
        /// Search state: _currentMatchIndex indexes _searchMatches, _currentGlobalHitIndex is the
        /// zero-based hit across all messages, and _totalMatchCount is the hit total shown in the
        /// counter.
        /// </summary>
        private int _currentMatchIndex;
        private int _currentGlobalHitIndex;
        private int _totalMatchCount;
        private bool _isSearchOpen;
        private readonly List<SearchMatch> _searchMatches = new();
        private readonly HashSet<UIElement> _adornedElements = new();
        /// <summary>
        /// Highlighted ranges per RichTextBox, kept so ClearHighlights can undo the formatting
        /// applied to each flow document.
        /// </summary>
        private readonly Dictionary<RichTextBox, List<TextRange>> _highlightedRanges = new();
        /// <summary>
        /// Maps a markdown string to its plain-text rendering for the duration of one search;
        /// cleared whenever a search restarts or closes.
        /// </summary>
        private readonly Dictionary<string, string> _renderedTextCache = new();
        /// <summary>
        /// Per message, the difference between hits found in the rendered controls and the estimate
        /// from ExecuteSearch; positive means more hits were found on screen.
        /// </summary>
        private readonly Dictionary<MessageViewModel, int> _countAdjustments = new();
        /// <summary>
        /// After the first visible container, this many missing containers in a row ends the
        /// forward scan.
        /// </summary>
        private const int MaxConsecutiveNulls = 20;

        /// <summary>
        /// Reopening with text still in the box searches immediately rather than waiting for an
        /// edit.
        /// </summary>
        public void OpenSearch()
        {
            _isSearchOpen = true;
            SearchBar.Visibility = Visibility.Visible;
            SearchTextBox.Focus();
            SearchTextBox.SelectAll();
            if (!string.IsNullOrEmpty(SearchTextBox.Text))
            {
                ExecuteSearch();
            }
        }

        /// <summary>
        /// Stops all three timers first so none can re-run a search or re-highlight after the bar
        /// is closed.
        /// </summary>
        public void CloseSearch()
        {
            _isSearchOpen = false;
            _searchDebounceTimer.Stop();
            _streamingSearchDebounceTimer.Stop();
            _scrollHighlightThrottle.Stop();
            SearchBar.Visibility = Visibility.Collapsed;
            ClearHighlights();
            _searchMatches.Clear();
            _renderedTextCache.Clear();
            _countAdjustments.Clear();
            _currentMatchIndex = 0;
            _currentGlobalHitIndex = 0;
            MatchCountText.Text = "0 of 0";
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
        }

        /// <summary>
        /// Estimates hits per message by rendering markdown to plain text and counting. Each
        /// message with hits gets a SearchMatch whose GlobalStartIndex is the running total.
        /// Messages with 2, 0 and 3 hits give starts 0 and 2 and a total of 5. A message with
        /// content parts is counted only across its parts, ignoring its Text.
        /// </summary>
        private void ExecuteSearch()
        {
            _searchMatches.Clear();
            _renderedTextCache.Clear();
            _countAdjustments.Clear();
            _currentMatchIndex = 0;
            _currentGlobalHitIndex = 0;
            _totalMatchCount = 0;
            var query = SearchTextBox.Text;
            if (string.IsNullOrEmpty(query) || Messages is null)
            {
                ClearHighlights();
                MatchCountText.Text = "0 of 0";
                return;
            }
            int globalIdx = 0;
            foreach (var msg in Messages)
            {
                int msgMatches = 0;
                if (msg.HasContentParts)
                {
                    foreach (var part in msg.ContentParts)
                    {
                        if (!string.IsNullOrEmpty(part.Text))
                            msgMatches += CountRenderedOccurrences(part.Text, query);
                    }
                }
                else if (!string.IsNullOrEmpty(msg.Text))
                {
                    msgMatches = CountRenderedOccurrences(msg.Text, query);
                }

                if (msgMatches > 0)
                {
                    _searchMatches.Add(new SearchMatch(msg, msgMatches, globalIdx));
                    globalIdx += msgMatches;
                    _totalMatchCount += msgMatches;
                }
            }
            if (_searchMatches.Count > 0)
            {
                NavigateToMatch(0);
            }
            else
            {
                ClearHighlights();
                MatchCountText.Text = "0 of 0";
            }
        }

        /// <summary>
        /// Counts in the rendered text rather than the markdown, so markup characters neither
        /// create nor hide hits.
        /// </summary>
        private int CountRenderedOccurrences(string markdown, string query)
        {
            if (!_renderedTextCache.TryGetValue(markdown, out var rendered))
            {
                rendered = Services.MarkdownFlowDocumentRenderer.RenderToPlainText(markdown);
                _renderedTextCache[markdown] = rendered;
            }
            return CountOccurrences(rendered, query);
        }

        /// <summary>
        /// Case-insensitive and non-overlapping: "aaaa" searched for "aa" counts 2, because the
        /// scan resumes after each whole hit.
        /// </summary>
        private static int CountOccurrences(string text, string query)
        {
            int count = 0;
            int idx = 0;
            while ((idx = text.IndexOf(query, idx, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                count++;
                idx += query.Length;
            }
            return count;
        }

        /// <summary>
        /// Finds the message whose hit range holds the global index. Each range ends where the next
        /// message starts, or at the total. With starts 0 and 3 and a total of 5, index 4 falls in
        /// the second range. The counter shows a one-based position; highlights are redrawn after
        /// the scroll is laid out.
        /// </summary>
        private void NavigateToMatch(int globalHitIndex)
        {
            if (_searchMatches.Count == 0 || _totalMatchCount == 0)
                return;
            _currentGlobalHitIndex = globalHitIndex;
            _currentMatchIndex = 0;
            for (int i = 0; i < _searchMatches.Count; i++)
            {
                int rangeEnd = i + 1 < _searchMatches.Count
                    ? _searchMatches[i + 1].GlobalStartIndex
                    : _totalMatchCount;
                if (globalHitIndex < rangeEnd)
                {
                    _currentMatchIndex = i;
                    break;
                }
            }
            MatchCountText.Text = $"{_currentGlobalHitIndex + 1} of {_totalMatchCount} hits";
            ScrollToMessage(_searchMatches[_currentMatchIndex].Message);
            Dispatcher.InvokeAsync(() => ApplyHighlights(), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Wraps around: from hit 4 of 5 hits the next index is (4 + 1) % 5 = 0.
        /// </summary>
        private void NextMatch()
        {
            if (_totalMatchCount == 0) return;
            NavigateToMatch((_currentGlobalHitIndex + 1) % _totalMatchCount);
        }

        /// <summary>
        /// Adds the total before the modulo so the index never goes negative: from 0 with 5 hits,
        /// (0 - 1 + 5) % 5 = 4.
        /// </summary>
        private void PreviousMatch()
        {
            if (_totalMatchCount == 0) return;
            NavigateToMatch((_currentGlobalHitIndex - 1 + _totalMatchCount) % _totalMatchCount);
        }

        private void SearchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CloseSearch();
                e.Handled = true;
                return;
            }

            // Shift+Enter is checked before plain Enter; otherwise Enter would match first and
            // always go forward.
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Shift)
            {
                PreviousMatch();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter)
            {
                NextMatch();
                e.Handled = true;
                return;
            }
        }

        private void PreviousMatch_Click(object sender, RoutedEventArgs e) => PreviousMatch();

        private void NextMatch_Click(object sender, RoutedEventArgs e) => NextMatch();

        private void CloseSearch_Click(object sender, RoutedEventArgs e) => CloseSearch();

        /// <summary>
        /// Redraws highlights only in on-screen containers. Hits are numbered per message across
        /// all of its searchable elements, so the current hit is marked correctly. The estimated
        /// counts are then reconciled with what the controls actually display.
        /// </summary>
        private void ApplyHighlights()
        {
            ClearHighlights();
            if (_searchMatches.Count == 0 || Messages is null) return;
            var query = SearchTextBox.Text;
            if (string.IsNullOrEmpty(query)) return;

            // If a message appeared twice in _searchMatches the later entry would win;
            // ExecuteSearch adds each message at most once.
            var matchByMessage = new Dictionary<MessageViewModel, SearchMatch>();
            foreach (var m in _searchMatches)
                matchByMessage[m.Message] = m;

            // Hits already numbered per message in this pass, so a second text element of the same
            // message continues numbering where the first stopped.
            var realCountByMessage = new Dictionary<MessageViewModel, int>();

            foreach (var container in GetVisibleItemContainers())
            {
                foreach (var tb in FindVisualChildren<TextBox>(container))
                {
                    if (tb == SearchTextBox || !tb.IsVisible) continue;
                    // Only elements tagged "SearchableText" take part; other text boxes in the
                    // template are ignored.
                    if (tb.Tag as string != "SearchableText") continue;
                    var vm = FindOwningMessageViewModel(tb);
                    var layer = AdornerLayer.GetAdornerLayer(tb);
                    if (layer is null) continue;

                    // Old search adorners are removed from every searchable box first, including
                    // ones whose message no longer matches.
                    var existingAdorners = layer.GetAdorners(tb);
                    if (existingAdorners is not null)
                    {
                        foreach (var adorner in existingAdorners)
                        {
                            if (adorner is SearchHighlightAdorner)
                                layer.Remove(adorner);
                        }
                    }

                    if (vm is null || !matchByMessage.TryGetValue(vm, out var match))
                        continue;
                    var fullText = tb.Text ?? string.Empty;
                    if (string.IsNullOrEmpty(fullText))
                        continue;
                    realCountByMessage.TryGetValue(vm, out int localMatchOffset);
                    int subLocalCount = 0;
                    var matchData = new List<(int Start, int Length, bool IsCurrent)>();
                    int searchIdx = 0;
                    while ((searchIdx = fullText.IndexOf(query, searchIdx, StringComparison.OrdinalIgnoreCase)) >= 0)
                    {
                        // A hit's global index is the message's start, plus hits in earlier
                        // elements of the same message, plus its position in this element. With
                        // start 2 and 1 earlier hit, the first hit here is global 3.
                        int globalHitIndex = match.GlobalStartIndex + localMatchOffset + subLocalCount;
                        matchData.Add((searchIdx, query.Length, globalHitIndex == _currentGlobalHitIndex));
                        subLocalCount++;
                        searchIdx += query.Length;
                    }
                    realCountByMessage[vm] = localMatchOffset + subLocalCount;

                    if (matchData.Count > 0)
                    {
                        layer.Add(new SearchHighlightAdorner(tb, matchData));
                        _adornedElements.Add(tb);
                    }
                }

                foreach (var rtb in FindVisualChildren<RichTextBox>(container))
                {
                    if (!rtb.IsVisible) continue;
                    if (rtb.Tag as string != "SearchableText") continue;

                    var vm = FindOwningMessageViewModel(rtb);
                    if (vm is null || !matchByMessage.TryGetValue(vm, out var match))
                        continue;

                    // RichTextBox hits are found in the flow document's text and highlighted by
                    // formatting text ranges, not by adorners.
                    var fullText = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd).Text ?? "";
                    if (string.IsNullOrEmpty(fullText)) continue;

                    realCountByMessage.TryGetValue(vm, out int localMatchOffset);

                    int subLocalCount = 0;
                    var matchData = new List<(int Start, int Length, bool IsCurrent)>();
                    int searchIdx = 0;
                    while ((searchIdx = fullText.IndexOf(query, searchIdx, StringComparison.OrdinalIgnoreCase)) >= 0)
                    {
                        int globalHitIndex = match.GlobalStartIndex + localMatchOffset + subLocalCount;
                        matchData.Add((searchIdx, query.Length, globalHitIndex == _currentGlobalHitIndex));
                        subLocalCount++;
                        searchIdx += query.Length;
                    }
                    realCountByMessage[vm] = localMatchOffset + subLocalCount;

                    if (matchData.Count > 0)
                    {
                        var ranges = FlowDocumentSearchHelper.ApplyHighlights(rtb, matchData);
                        _highlightedRanges[rtb] = ranges;
                    }
                }
            }

            // Only messages seen on screen get a correction, so off-screen messages keep their
            // estimated counts. Example: estimated 3, found 4, gives an adjustment of +1.
            foreach (var (vm, realCount) in realCountByMessage)
            {
                if (matchByMessage.TryGetValue(vm, out var sm) && realCount != sm.MatchCount)
                    _countAdjustments[vm] = realCount - sm.MatchCount;
            }
            int exactDelta = 0;
            foreach (var delta in _countAdjustments.Values)
                exactDelta += delta;
            int exactTotal = _searchMatches.Sum(m => m.MatchCount) + exactDelta;
            // The total is kept at one or more, so the wrap-around modulo in NextMatch and
            // PreviousMatch never divides by zero.
            if (exactTotal < 1) exactTotal = 1;
            // When the corrected total differs, every message's start index is renumbered from the
            // adjusted counts, and the counter text is refreshed.
            if (exactTotal != _totalMatchCount)
            {
                _totalMatchCount = exactTotal;
                int running = 0;
                foreach (var match in _searchMatches)
                {
                    match.GlobalStartIndex = running;
                    int estimatedCount = match.MatchCount;
                    if (_countAdjustments.TryGetValue(match.Message, out int d))
                        estimatedCount += d;
                    running += estimatedCount;
                }
                MatchCountText.Text = $"{_currentGlobalHitIndex + 1} of {_totalMatchCount} hits";
            }
        }

        /// <summary>
        /// Returns the DataContext of the nearest visual ancestor, the element itself included,
        /// that carries a message.
        /// </summary>
        private static MessageViewModel? FindOwningMessageViewModel(DependencyObject element)
        {
            for (var current = element; current is not null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is FrameworkElement fe && fe.DataContext is MessageViewModel vm)
                    return vm;
            }
            return null;
        }

        /// <summary>
        /// First choice is the index of the first container realised by the virtualizing panel.
        /// Otherwise the scroll fraction is scaled to the item count, less a 50-item margin. Offset
        /// 3000 of an extent of 10000 with 200 messages gives 60 - 50 = 10, clamped to the valid
        /// index range.
        /// </summary>
        private int EstimateFirstVisibleIndex()
        {
            if (Messages is null || Messages.Count == 0) return 0;

            var vsp = FindVisualChild<VirtualizingStackPanel>(MessagesControl);
            if (vsp is not null && vsp.Children.Count > 0)
            {
                int idx = MessagesControl.ItemContainerGenerator.IndexFromContainer(vsp.Children[0]);
                if (idx >= 0) return idx;
            }

            if (_chatScrollViewer is null)
                return 0;
            double extent = _chatScrollViewer.ExtentHeight;
            if (extent <= 0)
                return 0;
            double ratio = _chatScrollViewer.VerticalOffset / extent;
            return Math.Clamp((int)(ratio * Messages.Count) - 50, 0, Messages.Count - 1);
        }

        /// <summary>
        /// Scans forward from the estimated first index and stops once containers pass below the
        /// viewport or too many in a row are missing. If nothing visible was found and the scan
        /// began after item 0, it also scans the items before the estimate.
        /// </summary>
        private IEnumerable<FrameworkElement> GetVisibleItemContainers()
        {
            if (Messages is null || _chatScrollViewer is null || Messages.Count == 0)
                yield break;

            int startIndex = EstimateFirstVisibleIndex();
            bool foundVisible = false;
            bool pastViewport = false;
            int consecutiveNulls = 0;

            for (int i = startIndex; i < Messages.Count; i++)
            {
                if (TryGetVisibleContainer(i, ref foundVisible, ref pastViewport, ref consecutiveNulls) is { } container)
                    yield return container;
                else if (pastViewport || (foundVisible && consecutiveNulls >= MaxConsecutiveNulls))
                    yield break;
            }

            if (!foundVisible && startIndex > 0)
            {
                consecutiveNulls = 0;
                pastViewport = false;
                for (int i = 0; i < startIndex; i++)
                {
                    if (TryGetVisibleContainer(i, ref foundVisible, ref pastViewport, ref consecutiveNulls) is { } container)
                        yield return container;
                }
            }
        }

        /// <summary>
        /// Reports a container as visible when any part of it overlaps the viewport vertically.
        /// Missing containers count toward the null run only after one visible container was found,
        /// and leaving the viewport after that marks the scan as past it.
        /// </summary>
        private FrameworkElement? TryGetVisibleContainer(int index, ref bool foundVisible, ref bool pastViewport, ref int consecutiveNulls)
        {
            if (MessagesControl.ItemContainerGenerator.ContainerFromIndex(index) is not FrameworkElement container)
            {
                if (foundVisible) consecutiveNulls++;
                return null;
            }

            consecutiveNulls = 0;
            System.Windows.Point cp;
            try
            {
                // TransformToAncestor throws InvalidOperationException when the container is not a
                // descendant of the viewer, e.g. while detached; such containers count as not
                // visible.
                cp = container.TransformToAncestor(_chatScrollViewer!).Transform(new System.Windows.Point(0, 0));
            }
            catch (InvalidOperationException)
            {
                return null;
            }

            double cy = cp.Y;

            if (cy + container.ActualHeight < 0 || cy > _chatScrollViewer!.ViewportHeight)
            {
                if (foundVisible) pastViewport = true;
                return null;
            }

            foundVisible = true;
            return container;
        }

        /// <summary>
        /// Removes only search adorners, leaving any others on the same elements, then undoes the
        /// RichTextBox range formatting; both tracking collections are emptied.
        /// </summary>
        private void ClearHighlights()
        {
            foreach (var element in _adornedElements)
            {
                var layer = AdornerLayer.GetAdornerLayer(element);
                if (layer is null) continue;
                var adorners = layer.GetAdorners(element);
                if (adorners is not null)
                {
                    foreach (var adorner in adorners)
                    {
                        if (adorner is SearchHighlightAdorner)
                            layer.Remove(adorner);
                    }
                }
            }
            _adornedElements.Clear();

            foreach (var (rtb, ranges) in _highlightedRanges)
                FlowDocumentSearchHelper.ClearHighlights(ranges);
            _highlightedRanges.Clear();
        }

        /// <summary>
        /// Lazy depth-first enumeration of every descendant of type T; matches nested inside a
        /// match are also returned.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                    yield return match;
                foreach (var descendant in FindVisualChildren<T>(child))
                    yield return descendant;
            }
        }

        /// <summary>
        /// MatchCount stays the estimate from ExecuteSearch, while GlobalStartIndex is redeclared
        /// settable so ApplyHighlights can renumber starts after correcting the counts.
        /// </summary>
        private record SearchMatch(MessageViewModel Message, int MatchCount, int GlobalStartIndex)
        {
            public int GlobalStartIndex { get; set; } = GlobalStartIndex;
        }
    }
}
