/*
 * Displays a chat transcript bound to an observable collection of message view models. It keeps
 * the view pinned to the bottom as content grows, unless the user scrolls away, and offers
 * in-transcript text search with highlighting. Collection and per-message change notifications go
 * through ScrollToBottomIfAtBottom into RequestStickToBottom, which scrolls to the end and then
 * hooks LayoutUpdated to reassert the scroll until the gap closes or a pass cap is hit. Fresh
 * loads use a longer extent-stability loop instead. User input clears the _isUserNearBottom flag
 * that every stick path checks. Search counts hits in plain text rendered from each message's
 * markdown, highlights only realized containers in the viewport, and reconciles those counts with
 * what the visuals actually show.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QuaraLia.Core.Models;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;
using QuaraLia.Models;
using QuaraLia.Services;
using QuaraLia.ViewModels;
using Microsoft.Win32;

namespace QuaraLia.Views
{
    public partial class ChatControl : UserControl, IChatMessageHost
    {
        /// <summary>
        /// Changing this property runs OnMessagesChanged. That moves the collection and per-message
        /// subscriptions from the old instance to the new one and schedules an initial settle to
        /// the bottom.
        /// </summary>
        public static readonly DependencyProperty MessagesProperty =
            DependencyProperty.Register(
                nameof(Messages),
                typeof(ObservableCollection<MessageViewModel>),
                typeof(ChatControl),
                new PropertyMetadata(null, OnMessagesChanged));

        /// <summary>
        /// Registered without metadata, so it defaults to null and the card actions stay inert
        /// until a host assigns a value.
        /// </summary>
        public static readonly DependencyProperty CommandSourceProperty =
            DependencyProperty.Register(
                nameof(CommandSource),
                typeof(object),
                typeof(ChatControl));

        /// <summary>
        /// Defaults to false, which keeps the jump button collapsed; every change re-evaluates the
        /// button's visibility.
        /// </summary>
        public static readonly DependencyProperty ShowJumpToMyLastMessageProperty =
            DependencyProperty.Register(
                nameof(ShowJumpToMyLastMessage),
                typeof(bool),
                typeof(ChatControl),
                new PropertyMetadata(false, OnShowJumpToMyLastMessageChanged));

        public bool ShowJumpToMyLastMessage
        {
            get => (bool)GetValue(ShowJumpToMyLastMessageProperty);
            set => SetValue(ShowJumpToMyLastMessageProperty, value);
        }

        private static void OnShowJumpToMyLastMessageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ChatControl)d).UpdateJumpToMyLastMessageVisibility();
        }

        // Set by the host; the message cards route their actions (reply / bookmark /
        // heart / insert / notepad) through it. null makes the actions inert, see ActionsInert.
        public object? CommandSource
        {
            get => GetValue(CommandSourceProperty);
            set => SetValue(CommandSourceProperty, value);
        }

        /// <summary>
        /// Exposed to the message cards through the explicit IChatMessageHost implementation
        /// further down.
        /// </summary>
        private bool ActionsInert => CommandSource is null;

        public ObservableCollection<MessageViewModel>? Messages
        {
            get => (ObservableCollection<MessageViewModel>?)GetValue(MessagesProperty);
            set => SetValue(MessagesProperty, value);
        }

        /// <summary>
        /// Raised only from the IChatMessageHost members; with no subscriber the null-conditional
        /// invoke makes each call a no-op.
        /// </summary>
        public event Action? BookmarkToggled;
        public event Action? HeartToggled;
        public event Action<MessageViewModel>? SaveToNotepadRequested;
        public event Action<MessageViewModel>? ReplyRequested;
        public event Action<MessageViewModel, string>? InsertQuoteRequested;

        /// <summary>
        /// The session whose PropertyChanged is watched for IsRestoringHistory and IsProcessing. It
        /// is swapped on DataContextChanged, attached on Loaded if still unset, and released on
        /// Unloaded.
        /// </summary>
        private ChatSessionViewModel? _subscribedViewModel;

        // The session whose expertise document save requests this control handles, and the
        // MainViewModel it is resolved from when the DataContext is the main view model.
        private MainViewModel? _expertiseHost;
        private ChatSessionViewModel? _expertiseSession;

        /// <summary>
        /// The stick-to-bottom intent checked by every auto-scroll path. Upward wheel, navigation
        /// keys, an upward user scroll and the jump button clear it. A new Messages collection,
        /// restore completion, the scroll-to-bottom button, ScrollToEnd and a downward user scroll
        /// that reaches the bottom set it.
        /// </summary>
        private bool _isUserNearBottom = true;
        /// <summary>
        /// True from a programmatic ScrollToEnd until an Input-priority callback runs, so
        /// ScrollChanged events caused by this control are not read as user scrolling.
        /// </summary>
        private bool _autoScrolling;
        /// <summary>
        /// -1 means no extent sample yet, so the first settle pass can never count as stable;
        /// BeginReassert resets it.
        /// </summary>
        private double _lastExtentHeight = -1;
        private int _reassertCount;
        /// <summary>
        /// True while OnStickLayoutUpdated is attached to the viewer's LayoutUpdated; it keeps
        /// BeginReassert from attaching the handler twice.
        /// </summary>
        private bool _stickPending;
        /// <summary>
        /// Cap for the ordinary reassert loop. With the post-increment check, passes counted 0 to 7
        /// each scroll again and the pass that sees 8 ends the loop.
        /// </summary>
        private const int MaxReasserts = 8;
        private const double SettleEpsilon = 2.0; // DIPs of scrollable height we tolerate as settled

        /// <summary>
        /// Messages that currently carry this control's PropertyChanged and ToolUses handlers.
        /// HashSet.Add returning false prevents a double subscription, and UnsubscribeAllMessages
        /// detaches by walking this set.
        /// </summary>
        private readonly HashSet<MessageViewModel> _subscribedMessages = new();
        /// <summary>
        /// One entry per message with at least one hit, in Messages order, holding its
        /// markdown-derived hit count and the global index of its first hit.
        /// </summary>
        private readonly List<SearchMatch> _searchMatches = new();
        private ScrollViewer? _chatScrollViewer;
        /// <summary>
        /// Chooses the extent-stability loop in OnStickLayoutUpdated instead of the shorter
        /// gap-only reassert loop.
        /// </summary>
        private bool _initialSettlePending;
        /// <summary>
        /// Settle pass counter, compared against InitialSettleMaxPasses.
        /// </summary>
        private int _settlePassCount;
        /// <summary>
        /// Consecutive layout passes whose extent stayed within SettleEpsilon of the previous
        /// sample.
        /// </summary>
        private int _stableExtentPasses;
        /// <summary>
        /// Offset at the start of an initial settle; only written to the diagnostic summary.
        /// </summary>
        private double _settleInitialOffset;
        /// <summary>
        /// Convergence needs three consecutive stable extents and a bottom gap within SettleEpsilon
        /// at the same time.
        /// </summary>
        private const int InitialSettleStablePasses = 3;
        private const int InitialSettleMaxPasses = 60; // hard cap against thrash
        /// <summary>
        /// Index into _searchMatches of the message that holds the current hit.
        /// </summary>
        private int _currentMatchIndex;
        /// <summary>
        /// Zero-based position of the current hit across all messages; the counter text shows it
        /// plus one.
        /// </summary>
        private int _currentGlobalHitIndex;
        // Resolved right after highlighting: the visual + char offset + length of the hit
        // the current-hit pointer sits on, so we don't walk ranges to scroll to it.
        private (FrameworkElement Element, int Offset, int Length)? _currentHitTarget;
        // Scheduled at most once per NavigateToMatch: retries BringIntoView when the first
        // attempt lands on an element whose rendered size isn't known yet.
        private bool _bringHitRetryScheduled;
        /// <summary>
        /// Gates the re-search timers, the scroll-driven highlight refresh and the search reset in
        /// OnMessagesChanged.
        /// </summary>
        private bool _isSearchOpen;
        // Set while a background re-search runs, so the current hit and scroll position are kept.
        private bool _searchRefreshInPlace;
        /// <summary>
        /// One-shot 150 ms debounce restarted by each keystroke in the search box.
        /// </summary>
        private readonly DispatcherTimer _searchDebounceTimer;
        // Coalesces re-searches while messages are added or their text changes.
        private readonly DispatcherTimer _streamingSearchDebounceTimer;
        /// <summary>
        /// Limits highlight reapplication while scrolling to once per 100 ms. It is needed because
        /// only containers inside the viewport are ever highlighted.
        /// </summary>
        private readonly DispatcherTimer _scrollHighlightThrottle;
        /// <summary>
        /// Ranges applied to each RichTextBox, kept so ClearHighlights can hand them back to
        /// FlowDocumentSearchHelper for removal.
        /// </summary>
        private readonly Dictionary<RichTextBox, List<TextRange>> _highlightedRanges = new();
        /// <summary>
        /// TextBoxes that received a SearchHighlightAdorner, walked by ClearHighlights to remove
        /// those adorners.
        /// </summary>
        private readonly HashSet<UIElement> _adornedElements = new();
        /// <summary>
        /// Plain-text renderings keyed by the markdown source string, so identical text is rendered
        /// once per search; cleared on every search, close and collection swap.
        /// </summary>
        private readonly Dictionary<string, string> _renderedTextCache = new();
        /// <summary>
        /// Per message: hits seen in the rendered visuals minus the markdown-derived count.
        /// ApplyHighlights fills it and folds it into the global total.
        /// </summary>
        private readonly Dictionary<MessageViewModel, int> _countAdjustments = new();
        // Machine-turn groups expanded only to reveal search matches; collapsed again
        // when the search is re-run or closed.
        private readonly List<MachineTurnGroupViewModel> _searchExpandedGroups = new();
        /// <summary>
        /// Total hit count; it is the modulus for next and previous navigation.
        /// </summary>
        private int _totalMatchCount;
        /// <summary>
        /// After the first visible container is found, this many unrealized containers in a row end
        /// the viewport scan.
        /// </summary>
        private const int MaxConsecutiveNulls = 20;

        public ChatControl()
        {
            InitializeComponent();

            // DispatcherTimer ticks on the UI thread. Each tick stops its timer first, so each
            // start yields exactly one search.
            _searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _searchDebounceTimer.Tick += (_, _) => { _searchDebounceTimer.Stop(); ExecuteSearch(); };
            _streamingSearchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            // Background refresh: it runs only if search is still open and sets
            // _searchRefreshInPlace so the hit position and scroll are kept. The finally clears
            // the flag even if the search throws.
            _streamingSearchDebounceTimer.Tick += (_, _) =>
            {
                _streamingSearchDebounceTimer.Stop();
                if (_isSearchOpen)
                {
                    _searchRefreshInPlace = true;
                    try
                    {
                        ExecuteSearch();
                    }
                    finally
                    {
                        _searchRefreshInPlace = false;
                    }
                }
            };
            // Each throttle tick stops the timer; the next scroll starts it again, so highlights
            // follow the viewport in 100 ms steps.
            _scrollHighlightThrottle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _scrollHighlightThrottle.Tick += (_, _) => { _scrollHighlightThrottle.Stop(); ApplyHighlights(); };

            DataContextChanged += OnDataContextChanged;
            // The ScrollViewer exists only once the template is applied, so it is looked up here.
            // Resubscribing restores handlers that a previous Unloaded removed.
            Loaded += (_, _) =>
            {
                EnsureScrollViewer();
                ResubscribeMessages();

                // Covers a reload with an unchanged DataContext, where DataContextChanged does not
                // fire to reattach the session handler.
                if (_subscribedViewModel == null &&
                    DataContext is ChatSessionViewModel chatSessionVm)
                {
                    _subscribedViewModel = chatSessionVm;
                    _subscribedViewModel.PropertyChanged += OnViewModelPropertyChanged;
                }

                RewireExpertiseHost();
                RewireExpertiseSubscription();
            };
            Unloaded += (_, _) =>
            {
                // Release everything hooked while loaded so repeated load/unload cycles
                // don't accumulate handlers.
                CloseSearch();
                // Must run before the viewer reference is dropped, since EndReassert needs it to
                // detach the LayoutUpdated handler.
                EndReassert();
                if (_chatScrollViewer != null)
                {
                    _chatScrollViewer.ScrollChanged -= ChatScrollViewer_ScrollChanged;
                }
                _chatScrollViewer = null;
                if (Messages != null)
                {
                    Messages.CollectionChanged -= Messages_CollectionChanged;
                }
                UnsubscribeAllMessages();
                if (_subscribedViewModel != null)
                {
                    _subscribedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
                }
                _subscribedViewModel = null;
                TeardownExpertiseSubscription();
            };
        }

        /// <summary>
        /// Moves the session PropertyChanged subscription to the new context; any context that is
        /// not a ChatSessionViewModel leaves none. The expertise rewiring then handles both session
        /// and MainViewModel contexts.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_subscribedViewModel != null)
            {
                _subscribedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            _subscribedViewModel = e.NewValue as ChatSessionViewModel;

            if (_subscribedViewModel != null)
            {
                _subscribedViewModel.PropertyChanged += OnViewModelPropertyChanged;
            }

            EnsureScrollViewer();
            RewireExpertiseHost();
            RewireExpertiseSubscription();
        }

        // Tracks the MainViewModel DataContext (if any) so the session subscription can be
        // re-resolved when its SaveExpertiseDocumentCommand changes.
        private void RewireExpertiseHost()
        {
            // Returns early on the same reference, so the repeated calls from Loaded and
            // DataContextChanged never stack handlers.
            var mvm = DataContext as MainViewModel;
            if (ReferenceEquals(mvm, _expertiseHost))
            {
                return;
            }

            if (_expertiseHost != null)
            {
                _expertiseHost.PropertyChanged -= OnExpertiseHostPropertyChanged;
            }

            _expertiseHost = mvm;

            if (_expertiseHost != null)
            {
                _expertiseHost.PropertyChanged += OnExpertiseHostPropertyChanged;
            }
        }

        private void OnExpertiseHostPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only this property name triggers a re-resolve; other MainViewModel changes are
            // ignored.
            if (e.PropertyName == nameof(MainViewModel.SaveExpertiseDocumentCommand))
            {
                RewireExpertiseSubscription();
            }
        }

        // Subscribes to the save request of the session this control shows: the
        // ChatSessionViewModel DataContext, or the active session of a MainViewModel DataContext.
        private void RewireExpertiseSubscription()
        {
            // A ChatSessionViewModel context takes precedence. Otherwise the MainViewModel's
            // ActiveChatSession is used, and the result is null when neither applies.
            var session = DataContext as ChatSessionViewModel
                ?? (DataContext as MainViewModel)?.ActiveChatSession;

            // Same session: nothing to move, and re-adding would double the handler.
            if (ReferenceEquals(session, _expertiseSession))
            {
                return;
            }

            if (_expertiseSession != null)
            {
                _expertiseSession.SaveExpertiseDocumentRequested -= OnSaveExpertiseDocumentRequested;
            }

            _expertiseSession = session;

            if (_expertiseSession != null)
            {
                _expertiseSession.SaveExpertiseDocumentRequested += OnSaveExpertiseDocumentRequested;
            }
        }

        /// <summary>
        /// Called from Unloaded; the next Loaded rebuilds both subscriptions through the Rewire
        /// methods.
        /// </summary>
        private void TeardownExpertiseSubscription()
        {
            if (_expertiseHost != null)
            {
                _expertiseHost.PropertyChanged -= OnExpertiseHostPropertyChanged;
            }

            _expertiseHost = null;

            if (_expertiseSession != null)
            {
                _expertiseSession.SaveExpertiseDocumentRequested -= OnSaveExpertiseDocumentRequested;
            }

            _expertiseSession = null;
        }

        /// <summary>
        /// Sanitizes the suggested name, derives a default extension, shows a modal dialog owned by
        /// this control's window and writes the text. Cancelling returns without writing, a null
        /// Text is written as empty, and write errors are shown in a message box instead of
        /// propagating.
        /// </summary>
        private void OnSaveExpertiseDocumentRequested(DigestDocument doc)
        {
            var fileName = MakeExpertiseDocFileName(doc.FileName);
            // For example "notes.md" yields ".md", while "README" has no extension and falls back
            // to ".txt".
            var extension = System.IO.Path.GetExtension(fileName);
            if (string.IsNullOrEmpty(extension))
            {
                extension = ".txt";
            }

            var dialog = new SaveFileDialog
            {
                Title = "Save Document",
                FileName = fileName,
                Filter = "All files (*.*)|*.*",
                AddExtension = true,
                DefaultExt = extension,
            };

            // ShowDialog returns a nullable bool; both false and null count as cancelled.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }

            try
            {
                // Overwrites any existing file; Encoding.UTF8 makes File.WriteAllText emit a byte
                // order mark.
                System.IO.File.WriteAllText(dialog.FileName, doc.Text ?? "", System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(Window.GetWindow(this),
                    "Couldn't save the document:\n" + ex.Message,
                    "Save Document",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A blank or null name becomes "document.txt". Otherwise the trimmed name has each invalid
        /// file-name character replaced by '-', so on Windows "a/b:c.txt" becomes "a-b-c.txt". A
        /// name that FileNameRules reports as reserved gets a "doc-" prefix.
        /// </summary>
        private static string MakeExpertiseDocFileName(string? fileName)
        {
            var raw = string.IsNullOrWhiteSpace(fileName) ? "document.txt" : fileName.Trim();

            foreach (var c in System.IO.Path.GetInvalidFileNameChars())
                raw = raw.Replace(c, '-');

            if (FileNameRules.IsReservedDeviceName(raw))
                raw = "doc-" + raw;

            return raw;
        }

        /// <summary>
        /// Watches the two session flags that end bulk content changes and re-pins the view once
        /// layout has caught up.
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ChatSessionViewModel.IsRestoringHistory))
            {
                // When a history restore finishes, Messages may have been swapped meanwhile:
                // re-seek the subscriptions and re-run the initial settle to the bottom.
                if (sender is ChatSessionViewModel vm && !vm.IsRestoringHistory)
                {
                    Dispatcher.InvokeAsync(() =>
                    {
                        ResubscribeMessages();
                        // Forced true because a restore replaces the transcript, so any earlier
                        // scroll-up no longer applies.
                        _isUserNearBottom = true;
                        RequestStickToBottom(initialSettle: true);
                    }, DispatcherPriority.Loaded);
                }
            }
            else if (e.PropertyName == nameof(ChatSessionViewModel.IsProcessing))
            {
                // The parameterless overload keeps the user's scroll-up choice, unlike the restore
                // path above.
                if (sender is ChatSessionViewModel processingVm && !processingVm.IsProcessing)
                {
                    // Once processing ends, stick to the bottom after layout has measured
                    // the final content.
                    Dispatcher.InvokeAsync(RequestStickToBottom, DispatcherPriority.Loaded);
                }
            }
        }

        /// <summary>
        /// Depth-first search for the first ScrollViewer inside MessagesControl. It finds none
        /// before the template is applied, which is why Loaded and deferred callbacks call it
        /// again. An unchanged viewer is a no-op.
        /// </summary>
        private void EnsureScrollViewer()
        {
            var sv = FindVisualChild<ScrollViewer>(MessagesControl);
            if (sv == null || ReferenceEquals(sv, _chatScrollViewer))
            {
                return;
            }

            // Tear down bookkeeping tied to the previous viewer.
            EndReassert();
            if (_chatScrollViewer != null)
            {
                _chatScrollViewer.ScrollChanged -= ChatScrollViewer_ScrollChanged;
            }
            _chatScrollViewer = sv;
            _chatScrollViewer.ScrollChanged += ChatScrollViewer_ScrollChanged;
        }

        /// <summary>
        /// Pre-order depth-first search: each child is tested before its descendants, so the first
        /// match closest to the start of the tree wins.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t)
                {
                    return t;
                }

                var result = FindVisualChild<T>(child);
                if (result != null)
                {
                    return result;
                }
            }

            return default;
        }

        /// <summary>
        /// Runs on every Messages assignment, including to or from null. Handlers leave the old
        /// collection before any attach to the new one, so no item is subscribed twice.
        /// </summary>
        private static void OnMessagesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (ChatControl)d;

            if (e.OldValue is INotifyCollectionChanged oldNcc)
            {
                oldNcc.CollectionChanged -= ctrl.Messages_CollectionChanged;
            }

            // The old items are all tracked in _subscribedMessages, so this detaches them without
            // walking the old collection.
            ctrl.UnsubscribeAllMessages();

            ctrl._renderedTextCache.Clear();

            // Existing results point at messages of the old collection; the search stays open but
            // is not re-run here.
            if (ctrl._isSearchOpen)
            {
                ctrl.ClearHighlights();
                ctrl._searchMatches.Clear();
                ctrl._currentMatchIndex = 0;
                ctrl._currentGlobalHitIndex = 0;
                ctrl.MatchCountText.Text = "0 of 0";
            }
            // The expansion bookkeeping belongs to the previous collection instance.
            ctrl._searchExpandedGroups.Clear();

            if (e.NewValue is INotifyCollectionChanged newNcc)
            {
                newNcc.CollectionChanged += ctrl.Messages_CollectionChanged;
            }

            // Subscribe to any messages already present in the new collection.
            if (e.NewValue is ObservableCollection<MessageViewModel> ncc)
            {
                foreach (var msg in ncc)
                {
                    if (ctrl._subscribedMessages.Add(msg))
                    {
                        msg.PropertyChanged += ctrl.OnMessagePropertyChanged;
                        if (msg.ToolUses is INotifyCollectionChanged toolUsesNcc)
                        {
                            toolUsesNcc.CollectionChanged += ctrl.OnToolUsesChanged;
                        }
                    }
                }
            }

            // A new collection always starts pinned to the bottom.
            ctrl._isUserNearBottom = true;
            // MessagesControl may not be laid out yet, so defer the initial scroll.
            ctrl.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ctrl.EnsureScrollViewer();
                    ctrl.RequestStickToBottom(initialSettle: true);
                }),
                DispatcherPriority.Loaded);
        }

        private void MessagesControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // No action targets message selection; clear it so it can't render as an outline.
            if (sender is ListBox lb && lb.SelectedItem != null)
            {
                lb.SelectedItem = null;
            }
        }

        /// <summary>
        /// While history is restoring, Add events are skipped entirely, including subscription. The
        /// restore-finished handler calls ResubscribeMessages to attach those items.
        /// </summary>
        private void Messages_CollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            var vm = DataContext as ChatSessionViewModel;
            if (vm != null && vm.IsRestoringHistory && args.Action == NotifyCollectionChangedAction.Add)
            {
                return;
            }

            // The scroll is only queued at Loaded priority, so running it before the subscription
            // updates below has no ordering effect.
            ScrollToBottomIfAtBottom();
            UpdateJumpToMyLastMessageVisibility();

            // A Replace carries both NewItems and OldItems and goes through both blocks.
            if (args.NewItems != null)
            {
                foreach (MessageViewModel msg in args.NewItems)
                {
                    if (_subscribedMessages.Add(msg))
                    {
                        msg.PropertyChanged += OnMessagePropertyChanged;
                        if (msg.ToolUses is INotifyCollectionChanged toolUsesNcc)
                        {
                            toolUsesNcc.CollectionChanged += OnToolUsesChanged;
                        }
                    }
                }
            }

            if (args.OldItems != null)
            {
                foreach (MessageViewModel msg in args.OldItems)
                {
                    if (_subscribedMessages.Remove(msg))
                    {
                        msg.PropertyChanged -= OnMessagePropertyChanged;
                        if (msg.ToolUses is INotifyCollectionChanged toolUsesNcc)
                        {
                            toolUsesNcc.CollectionChanged -= OnToolUsesChanged;
                        }
                    }
                }
            }

            // A Reset carries no item lists, so rebuild the subscriptions from the
            // current contents.
            if (args.Action == NotifyCollectionChangedAction.Reset)
            {
                UnsubscribeAllMessages();
                if (Messages is not null)
                {
                    foreach (var msg in Messages)
                    {
                        if (_subscribedMessages.Add(msg))
                        {
                            msg.PropertyChanged += OnMessagePropertyChanged;
                            if (msg.ToolUses is INotifyCollectionChanged resetToolUses)
                            {
                                resetToolUses.CollectionChanged += OnToolUsesChanged;
                            }
                        }
                    }
                }
            }

            if (_isSearchOpen)
            {
                // Any structural change restarts the 300 ms streaming debounce, so a burst of
                // additions triggers one re-search.
                if (args.NewItems != null || args.OldItems != null || args.Action == NotifyCollectionChangedAction.Reset)
                {
                    _streamingSearchDebounceTimer.Stop();
                    _streamingSearchDebounceTimer.Start();
                }
            }
        }

        /// <summary>
        /// Text, IsThinking and HasToolUses can change a message's height, so each re-pins the view
        /// when the user is at the bottom.
        /// </summary>
        private void OnMessagePropertyChanged(object? sender, PropertyChangedEventArgs pe)
        {
            if (pe.PropertyName is nameof(MessageViewModel.Text)
                or nameof(MessageViewModel.IsThinking)
                or nameof(MessageViewModel.HasToolUses))
            {
                ScrollToBottomIfAtBottom();
            }

            // Only Text feeds the search counts, so only it re-queues the background re-search.
            if (pe.PropertyName == nameof(MessageViewModel.Text) && _isSearchOpen)
            {
                _streamingSearchDebounceTimer.Stop();
                _streamingSearchDebounceTimer.Start();
            }
        }

        /// <summary>
        /// Added or removed tool uses grow or shrink the message, so the view is re-pinned.
        /// </summary>
        private void OnToolUsesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            ScrollToBottomIfAtBottom();
        }

        private void UnsubscribeAllMessages()
        {
            foreach (var msg in _subscribedMessages)
            {
                msg.PropertyChanged -= OnMessagePropertyChanged;
                if (msg.ToolUses is INotifyCollectionChanged toolUsesNcc)
                {
                    toolUsesNcc.CollectionChanged -= OnToolUsesChanged;
                }
            }
            _subscribedMessages.Clear();
        }

        /// <summary>
        /// Used by Loaded and after a history restore. It only adds handlers; messages no longer in
        /// Messages keep theirs until an unsubscribe-all.
        /// </summary>
        private void ResubscribeMessages()
        {
            if (Messages == null)
            {
                return;
            }

            // Re-hook the Messages CollectionChanged without doubling the handler.
            if (Messages is INotifyCollectionChanged incc)
            {
                incc.CollectionChanged -= Messages_CollectionChanged;
                incc.CollectionChanged += Messages_CollectionChanged;
            }

            // Subscribe any messages present but not yet tracked. HashSet add returns
            // false when the item is already present, so tracked messages are skipped.
            foreach (var msg in Messages)
            {
                if (_subscribedMessages.Add(msg))
                {
                    msg.PropertyChanged += OnMessagePropertyChanged;
                    if (msg.ToolUses is INotifyCollectionChanged toolUsesNcc)
                    {
                        toolUsesNcc.CollectionChanged += OnToolUsesChanged;
                    }
                }
            }
        }

        /// <summary>
        /// No-op unless diagnostic logging is enabled and a viewer exists.
        /// </summary>
        private void LogSettleSummary(bool converged)
        {
            if (!DiagnosticLogger.Enabled || _chatScrollViewer is not { } sv)
            {
                return;
            }
            var gap = sv.ScrollableHeight - sv.VerticalOffset;
            DiagnosticLogger.Log("SCROLL", $"Settle {(converged ? "converged" : "capped")} initOff={_settleInitialOffset:F1} " +
                $"finalOff={sv.VerticalOffset:F1} extent={sv.ExtentHeight:F1} viewport={sv.ViewportHeight:F1} " +
                $"passes={_settlePassCount} stable={_stableExtentPasses} gap={gap:F1}");
        }

        /// <summary>
        /// The larger of 50 DIPs or 15% of the viewport: a 600 DIP viewport gives 90, a 200 DIP
        /// viewport gives 50, and an unmeasured viewport falls back to 50.
        /// </summary>
        private double BottomTolerance
        {
            get
            {
                var sv = _chatScrollViewer;
                if (sv is null || sv.ViewportHeight <= 0)
                {
                    return 50;
                }
                return Math.Max(50, sv.ViewportHeight * 0.15);
            }
        }

        /// <summary>
        /// No viewer counts as at the bottom. With ScrollableHeight 1000 and a 600 DIP viewport the
        /// tolerance is 90, so any offset of at least 910 counts.
        /// </summary>
        private bool IsNearBottom()
        {
            var sv = _chatScrollViewer;
            if (sv is null)
            {
                return true;
            }
            return sv.VerticalOffset >= sv.ScrollableHeight - BottomTolerance;
        }

        private void ScrollToBottomIfAtBottom()
        {
            if (DataContext is ChatSessionViewModel vm && vm.IsRestoringHistory)
            {
                return;
            }
            // Gate on the _isUserNearBottom flag rather than the pixel position, which
            // can read wrong while the extent is changing.
            if (!_isUserNearBottom)
            {
                return;
            }
            // Each notification queues its own call. BeginReassert resets the counters every time
            // but attaches its LayoutUpdated handler only once.
            Dispatcher.InvokeAsync(RequestStickToBottom, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// This overload exists so the method can be passed as an Action to InvokeAsync.
        /// </summary>
        private void RequestStickToBottom()
        {
            RequestStickToBottom(initialSettle: false);
        }

        private void RequestStickToBottom(bool initialSettle)
        {
            if (_chatScrollViewer is null)
            {
                return;
            }

            // Only scroll if the user is at the bottom — respects manual scroll-up.
            if (!_isUserNearBottom)
            {
                return;
            }

            // The restore path drives its own bottom scroll once it finishes.
            if (DataContext is ChatSessionViewModel cur && cur.IsRestoringHistory)
            {
                return;
            }

            // Fresh load/reset path — the caller asks for the extent-stable settle loop so
            // virtualized rows that realize a frame after the immediate scroll don't
            // leave the view short of the bottom.
            _initialSettlePending = initialSettle;
            if (initialSettle)
            {
                _settleInitialOffset = _chatScrollViewer.VerticalOffset;
            }
            AutoScrollToEnd();
            BeginReassert();
        }

        /// <summary>
        /// Marks the scroll as programmatic. The flag is cleared at Input priority, below Loaded
        /// and Render, so the ScrollChanged events from this scroll arrive while it is still set.
        /// </summary>
        private void AutoScrollToEnd()
        {
            if (_chatScrollViewer is null)
            {
                return;
            }

            _autoScrolling = true;
            _chatScrollViewer.ScrollToEnd();
            Dispatcher.BeginInvoke(
                (Func<bool>)(() => _autoScrolling = false),
                DispatcherPriority.Input);
        }

        /// <summary>
        /// Resets every counter on each call, so a new request restarts the pass budget even when
        /// the handler is already attached.
        /// </summary>
        private void BeginReassert()
        {
            _reassertCount = 0;
            _settlePassCount = 0;
            _stableExtentPasses = 0;
            _lastExtentHeight = -1;
            if (_stickPending || _chatScrollViewer is null)
            {
                return;
            }
            _stickPending = true;
            _chatScrollViewer.LayoutUpdated += OnStickLayoutUpdated;
        }

        /// <summary>
        /// Runs after each layout pass of the viewer while attached, which is where newly realized
        /// rows change the extent.
        /// </summary>
        private void OnStickLayoutUpdated(object? sender, EventArgs e)
        {
            if (_chatScrollViewer is not { } sv)
            {
                EndReassert();
                return;
            }

            // The user scrolled up — stand down rather than fight them.
            if ((!_isUserNearBottom ||
                 (DataContext is ChatSessionViewModel cur && cur.IsRestoringHistory)))
            {
                EndReassert();
                return;
            }

            if (_initialSettlePending)
            {
                OnInitialSettleLayout(sv);
                return;
            }

            // Within 2 DIPs of the bottom counts as settled.
            if (sv.ScrollableHeight - sv.VerticalOffset <= SettleEpsilon)
            {
                EndReassert();
                return;
            }

            if (_reassertCount++ >= MaxReasserts)
            {
                EndReassert();
                return;
            }
            AutoScrollToEnd();
        }

        // Wait for the extent to plateau before we declare the chat settled, so virtualized
        // rows that realize AFTER our immediate ScrollToEnd don't strand the user mid-message.
        // The pass cap bounds pathological thrash.
        private void OnInitialSettleLayout(ScrollViewer sv)
        {
            // Example with extents 1200, 1800, 1800, 1801, 1801: stable passes go 0, 0, 1, 2, 3.
            // The fifth sample converges if the gap is within 2 DIPs.
            var extent = sv.ExtentHeight;
            var gap = sv.ScrollableHeight - sv.VerticalOffset;

            var extentStable = _lastExtentHeight >= 0 &&
                               Math.Abs(extent - _lastExtentHeight) <= SettleEpsilon;
            _stableExtentPasses = extentStable ? _stableExtentPasses + 1 : 0;
            _lastExtentHeight = extent;

            if (_stableExtentPasses >= InitialSettleStablePasses && gap <= SettleEpsilon)
            {
                FinalizeInitialSettle(converged: true);
                return;
            }

            // Post-increment: the pass that finds the counter at 60 finalizes as capped, so at
            // most 61 passes are evaluated.
            if (_settlePassCount++ >= InitialSettleMaxPasses)
            {
                FinalizeInitialSettle(converged: false);
                return;
            }

            AutoScrollToEnd();
        }

        /// <summary>
        /// ScrollIntoView on the last item realizes it in case the virtualized panel had not,
        /// before logging and detaching.
        /// </summary>
        private void FinalizeInitialSettle(bool converged)
        {
            var msgs = Messages;
            if (msgs is { Count: > 0 })
            {
                MessagesControl.ScrollIntoView(msgs[msgs.Count - 1]);
            }

            LogSettleSummary(converged);
            EndReassert();
        }

        /// <summary>
        /// Can be called with nothing pending; it only detaches when _stickPending is set. Clearing
        /// _autoScrolling here lets the next ScrollChanged count as user input.
        /// </summary>
        private void EndReassert()
        {
            if (_stickPending && _chatScrollViewer is not null)
            {
                _chatScrollViewer.LayoutUpdated -= OnStickLayoutUpdated;
            }
            _stickPending = false;
            _autoScrolling = false;
            _initialSettlePending = false;
        }

        private void ChatScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var atBottom = IsNearBottom();
            // Growing content changes the extent and shifts the offset with it. Those events, like
            // programmatic scrolls, must not change the user's intent flag.
            if (!_autoScrolling && e.ExtentHeightChange == 0)
            {
                // Only a scroll without extent change counts as the user's own: scrolling
                // up away from the bottom releases the stick, scrolling down to the
                // bottom restores it.
                if (e.VerticalChange < 0 && !atBottom)
                {
                    _isUserNearBottom = false;
                }
                else if (atBottom && e.VerticalChange > 0)
                {
                    _isUserNearBottom = true;
                }
            }

            // The button follows the pixel position rather than the intent flag, so it shows
            // whenever the view is away from the bottom.
            ScrollToBottomButton.Visibility = atBottom
                ? Visibility.Collapsed
                : Visibility.Visible;

            UpdateJumpToMyLastMessageVisibility();

            // Starts the throttle only if it is idle, so continuous scrolling cannot keep
            // postponing the refresh.
            if (_isSearchOpen && _searchMatches.Count > 0 && e.VerticalChange != 0 && !_scrollHighlightThrottle.IsEnabled)
            {
                _scrollHighlightThrottle.Start();
            }
        }

        /// <summary>
        /// The show decision is delegated to JumpToLastMessageVisibility.ShouldShow, with the jump
        /// index, the message count and whether that row is on screen.
        /// </summary>
        private void UpdateJumpToMyLastMessageVisibility()
        {
            if (!ShowJumpToMyLastMessage || Messages is null || _chatScrollViewer is null)
            {
                JumpToMyLastMessageButton.Visibility = Visibility.Collapsed;
                return;
            }

            var repIndex = LastUserRepresentativeIndex();
            var inViewport = repIndex >= 0 && IsContainerInViewport(repIndex);
            JumpToMyLastMessageButton.Visibility =
                JumpToLastMessageVisibility.ShouldShow(repIndex, Messages.Count, inViewport)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        // The jump destination: the newest user message. If it sits inside a collapsed
        // group (and isn't the group header), jump to that group's header instead.
        private int LastUserRepresentativeIndex()
        {
            if (Messages is null)
            {
                return -1;
            }

            for (var i = Messages.Count - 1; i >= 0; i--)
            {
                var msg = Messages[i];
                if (!msg.IsUser)
                {
                    continue;
                }
                var group = msg.Group;
                if (group is not null && !group.IsExpanded && !msg.IsGroupHeader)
                {
                    for (var h = 0; h < Messages.Count; h++)
                    {
                        if (ReferenceEquals(Messages[h].Group, group) && Messages[h].IsGroupHeader)
                        {
                            return h;
                        }
                    }
                }
                return i;
            }
            return -1;
        }

        /// <summary>
        /// An unrealized container counts as off-screen. A realized one counts as visible when any
        /// part overlaps the band from 0 to the viewport height.
        /// </summary>
        private bool IsContainerInViewport(int index)
        {
            if (_chatScrollViewer is null)
            {
                return false;
            }
            if (MessagesControl.ItemContainerGenerator.ContainerFromIndex(index) is not FrameworkElement container)
            {
                return false;
            }
            try
            {
                var top = container.TransformToAncestor(_chatScrollViewer).Transform(new Point(0, 0)).Y;
                return top + container.ActualHeight > 0 && top < _chatScrollViewer.ViewportHeight;
            }
            catch (InvalidOperationException)
            {
                // No common ancestor for the transform — treat as not visible.
                return false;
            }
        }

        private void JumpToMyLastMessageButton_Click(object sender, RoutedEventArgs e)
        {
            if (Messages is null || _chatScrollViewer is null)
            {
                return;
            }

            var repIndex = LastUserRepresentativeIndex();
            if (repIndex < 0)
            {
                return;
            }

            // Clearing intent and ending the reassert keeps the stick logic from pulling the view
            // back to the bottom.
            _isUserNearBottom = false;
            EndReassert();

            MessagesControl.ScrollIntoView(Messages[repIndex]);

            // ScrollIntoView only guarantees the element is realized; bring its top to
            // the viewport top ourselves, capped at the end of the scrollable range.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                MessagesControl.UpdateLayout();
                var sv = _chatScrollViewer;
                if (sv is null)
                {
                    return;
                }

                if (MessagesControl.ItemContainerGenerator.ContainerFromIndex(repIndex) is FrameworkElement container)
                {
                    try
                    {
                        var top = container.TransformToAncestor(sv).Transform(new Point(0, 0)).Y;
                        // Example: offset 500 with the container's top 120 DIPs below the viewer's
                        // top gives a target of 620, capped at ScrollableHeight.
                        var target = sv.VerticalOffset + top;
                        sv.ScrollToVerticalOffset(Math.Min(target, sv.ScrollableHeight));
                    }
                    catch (InvalidOperationException)
                    {
                        // Container disappeared during transform, skip
                    }
                }

                UpdateJumpToMyLastMessageVisibility();
            }));
        }

        private void MessagesControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Upward scroll (positive delta) means the user is reading history.
            if (e.Delta > 0)
            {
                _isUserNearBottom = false;
                // Ends any pending LayoutUpdated reassert, which would otherwise scroll back down
                // on the next layout pass.
                EndReassert();
            }
        }

        private void MessagesControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // PageUp/Up/Home scroll the chat upward.
            switch (e.Key)
            {
                case Key.Home:
                case Key.Up:
                case Key.PageUp:
                    // Ending the reassert has the same reason here as in the wheel handler.
                    _isUserNearBottom = false;
                    EndReassert();
                    break;
            }
        }

        /// <summary>
        /// The flag is set first, since RequestStickToBottom returns early while it is false.
        /// </summary>
        private void ScrollToBottomButton_Click(object sender, RoutedEventArgs e)
        {
            _isUserNearBottom = true;
            RequestStickToBottom();
        }

        /// <summary>
        /// ScrollIntoView realizes the item in the virtualized list. After the next layout,
        /// BringIntoView on its container completes the scroll. Messages not in the collection are
        /// ignored.
        /// </summary>
        public void ScrollToMessage(MessageViewModel msg)
        {
            if (Messages is null)
            {
                return;
            }
            var idx = Messages.IndexOf(msg);
            if (idx < 0)
            {
                return;
            }

            MessagesControl.ScrollIntoView(msg);
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                MessagesControl.UpdateLayout();
                if (MessagesControl.ItemContainerGenerator.ContainerFromIndex(idx) is FrameworkElement container)
                {
                    container.BringIntoView();
                }
            }));
        }

        // Scroll to the bottom of the transcript and run the initial settle loop.
        public void ScrollToEnd()
        {
            // Unlike the button, this runs the longer extent-stability settle, which suits freshly
            // shown transcripts.
            _isUserNearBottom = true;
            Dispatcher.InvokeAsync(() => RequestStickToBottom(initialSettle: true),
                DispatcherPriority.Loaded);
        }

        // IChatMessageHost — the card's message-action cluster.
        bool IChatMessageHost.ActionsInert => ActionsInert;

        void IChatMessageHost.RaiseReply(MessageViewModel message) => ReplyRequested?.Invoke(message);

        void IChatMessageHost.RaiseInsertQuote(MessageViewModel message, string selectedText) =>
            InsertQuoteRequested?.Invoke(message, selectedText);

        void IChatMessageHost.RaiseSaveToNotepad(MessageViewModel message) => SaveToNotepadRequested?.Invoke(message);

        void IChatMessageHost.RaiseBookmarkToggled() => BookmarkToggled?.Invoke();

        void IChatMessageHost.RaiseHeartToggled() => HeartToggled?.Invoke();

        // ========================================
        // SEARCH LOGIC
        // ========================================

        public bool IsSearchOpen => _isSearchOpen;

        public bool IsSearchTextBoxFocused => SearchTextBox.IsKeyboardFocusWithin;

        /// <summary>
        /// Reopening with an existing query re-runs it immediately; an empty box waits for typing.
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
        /// Resets every piece of search state, restores groups expanded for matches and removes all
        /// highlights; Unloaded also calls it.
        /// </summary>
        public void CloseSearch()
        {
            _isSearchOpen = false;
            _searchDebounceTimer.Stop();
            _streamingSearchDebounceTimer.Stop();
            _scrollHighlightThrottle.Stop();
            SearchBar.Visibility = Visibility.Collapsed;
            RestoreSearchExpandedGroups();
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
            // The search runs once typing pauses for 150 ms.
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
        }

        /// <summary>
        /// Rebuilds the per-message hit list from rendered text, expands groups that hold hits,
        /// then navigates. A user search goes to the first hit; an in-place refresh goes to the
        /// previous hit position.
        /// </summary>
        private void ExecuteSearch()
        {
            // A fresh search starts from a clean slate — un-expand the previous
            // query's matches before collecting again.
            RestoreSearchExpandedGroups();
            _searchMatches.Clear();
            _renderedTextCache.Clear();
            _countAdjustments.Clear();
            _currentMatchIndex = 0;
            var previousHit = _currentGlobalHitIndex;
            _currentGlobalHitIndex = 0;
            _totalMatchCount = 0;

            var query = SearchTextBox.Text;
            if (string.IsNullOrEmpty(query) || Messages == null)
            {
                ClearHighlights();
                MatchCountText.Text = "0 of 0";
                return;
            }

            // Example: A has 2 hits, B none, C 3 gives entries A(2, start 0) and C(3, start 2),
            // total 5. A message with content parts is counted over its parts only, and its Text
            // is not read.
            var globalIndex = 0;
            foreach (var msg in Messages)
            {
                var matchCount = 0;
                if (msg.HasContentParts)
                {
                    foreach (var part in msg.ContentParts)
                    {
                        if (!string.IsNullOrEmpty(part.Text))
                        {
                            matchCount += CountRenderedOccurrences(part.Text, query);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(msg.Text))
                {
                    matchCount = CountRenderedOccurrences(msg.Text, query);
                }

                if (matchCount > 0)
                {
                    _searchMatches.Add(new SearchMatch(msg, matchCount, globalIndex));
                    globalIndex += matchCount;
                    _totalMatchCount += matchCount;
                }
            }

            // Expansion happens before navigation so the matched messages have visuals for
            // ScrollToMessage and highlighting.
            ExpandGroupsForMatches();

            if (_searchMatches.Count > 0)
            {
                // An in-place refresh clamps the old position: previous hit 7 with a new total of
                // 5 yields 4.
                NavigateToMatch(_searchRefreshInPlace ? Math.Min(previousHit, _totalMatchCount - 1) : 0);
            }
            else
            {
                ClearHighlights();
                MatchCountText.Text = "0 of 0";
            }
        }

        // Expand every machine-turn group holding a match, so highlighting finds the
        // message visuals.
        private void ExpandGroupsForMatches()
        {
            MachineTurnSearch.ExpandGroupsForMatches(_searchMatches.Select(m => m.Message), _searchExpandedGroups);
        }

        private void RestoreSearchExpandedGroups()
        {
            if (_searchExpandedGroups.Count == 0)
            {
                return;
            }

            MachineTurnSearch.RestoreGroups(_searchExpandedGroups);
        }

        /// <summary>
        /// Counts against plain text rendered from the markdown, so markup characters neither
        /// create nor split hits; each rendering is cached by source string.
        /// </summary>
        private int CountRenderedOccurrences(string markdown, string query)
        {
            if (!_renderedTextCache.TryGetValue(markdown, out var rendered))
            {
                rendered = MarkdownFlowDocumentRenderer.RenderToPlainText(markdown);
                _renderedTextCache[markdown] = rendered;
            }

            return CountOccurrences(rendered, query);
        }

        /// <summary>
        /// Non-overlapping, case-insensitive ordinal count: "aaaa" with "aa" gives 2. The query
        /// must be non-empty, which ExecuteSearch ensures before any call.
        /// </summary>
        private static int CountOccurrences(string text, string query)
        {
            int count = 0, idx = 0;
            while ((idx = text.IndexOf(query, idx, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                count++;
                idx += query.Length;
            }
            return count;
        }

        /// <summary>
        /// Maps a global hit index to its message by finding the first entry whose next start index
        /// exceeds it. With starts 0 and 2 and total 5, hit 3 maps to the second entry.
        /// </summary>
        private void NavigateToMatch(int globalHitIndex)
        {
            if (_searchMatches.Count == 0 || _totalMatchCount == 0)
            {
                return;
            }

            _currentGlobalHitIndex = globalHitIndex;

            // Captured before re-resolving, so the same-message check below compares against the
            // previous hit's message.
            var prevMessage = _currentMatchIndex >= 0 && _currentMatchIndex < _searchMatches.Count
                ? _searchMatches[_currentMatchIndex].Message
                : null;

            // Find which message contains this hit
            _currentMatchIndex = 0;
            for (int i = 0; i < _searchMatches.Count; i++)
            {
                var endIdx = i + 1 < _searchMatches.Count
                    ? _searchMatches[i + 1].GlobalStartIndex
                    : _totalMatchCount;
                if (globalHitIndex < endIdx)
                {
                    _currentMatchIndex = i;
                    break;
                }
            }

            var currentMessage = _searchMatches[_currentMatchIndex].Message;
            MatchCountText.Text = $"{(_currentGlobalHitIndex + 1)} of {_totalMatchCount} hits";

            var currentIndex = Messages?.IndexOf(currentMessage) ?? -1;
            // Scrolling is skipped when the hit stays in the same message and that message is
            // already in the viewport, or when a background re-search refreshes the results. This
            // lets hit-to-hit steps inside a visible message leave the scroll position alone.
            var currentOnScreen = currentMessage == prevMessage &&
                                  currentIndex >= 0 &&
                                  IsContainerInViewport(currentIndex);
            var keepView = _searchRefreshInPlace;
            if (!currentOnScreen && !keepView)
            {
                ScrollToMessage(currentMessage);
            }

            // Reset per navigation so each navigation gets one layout retry in
            // BringCurrentHitIntoView.
            _bringHitRetryScheduled = false;
            // Deferred to Loaded priority so containers realized by ScrollToMessage are laid out
            // before highlighting and measuring.
            Dispatcher.InvokeAsync(() =>
            {
                ApplyHighlights();
                if (!keepView)
                {
                    BringCurrentHitIntoView();
                }
            }, DispatcherPriority.Loaded);
        }

        private void NextMatch()
        {
            if (_totalMatchCount == 0) return;
            // Wraps around: from the last hit of 5 (index 4) the next index is 0.
            NavigateToMatch((_currentGlobalHitIndex + 1) % _totalMatchCount);
        }

        private void PreviousMatch()
        {
            if (_totalMatchCount == 0) return;
            // Adding the total before the modulus keeps the result non-negative: from 0 of 5 it
            // yields 4.
            NavigateToMatch((_currentGlobalHitIndex - 1 + _totalMatchCount) % _totalMatchCount);
        }

        private void SearchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CloseSearch();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Shift)
            {
                PreviousMatch();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                NextMatch();
                e.Handled = true;
            }
        }

        private void PreviousMatch_Click(object sender, RoutedEventArgs e) => PreviousMatch();
        private void NextMatch_Click(object sender, RoutedEventArgs e) => NextMatch();
        private void CloseSearch_Click(object sender, RoutedEventArgs e) => CloseSearch();

        /// <summary>
        /// Clears all highlights, then walks the text elements tagged "SearchableText" in visible
        /// containers. SearchHitLocator resolves the hits, the highlights are drawn, and the
        /// current hit's element and offset are recorded. Afterwards the markdown-derived counts
        /// are reconciled with what the visuals contained.
        /// </summary>
        private void ApplyHighlights()
        {
            ClearHighlights();
            _currentHitTarget = null;

            if (_searchMatches.Count == 0 || Messages is null)
            {
                return;
            }

            var query = SearchTextBox.Text;
            if (string.IsNullOrEmpty(query))
            {
                return;
            }

            var matchLookup = new Dictionary<MessageViewModel, SearchMatch>();
            foreach (var sm in _searchMatches)
            {
                matchLookup[sm.Message] = sm;
            }

            // Per message, the running number of occurrences already found in its earlier text
            // elements during this pass. A message split across several elements therefore gets
            // consecutive global hit numbers.
            var renderedCursor = new Dictionary<MessageViewModel, int>();
            foreach (var container in GetVisibleItemContainers())
            {
                foreach (var tb in FindVisualChildren<TextBox>(container))
                {
                    // Skips the search box itself, hidden elements and any text element not tagged
                    // as searchable.
                    if (ReferenceEquals(tb, SearchTextBox) || !tb.IsVisible ||
                        tb.Tag is not "SearchableText")
                    {
                        continue;
                    }

                    var owningMessage = FindOwningMessageViewModel(tb);
                    var layer = AdornerLayer.GetAdornerLayer(tb);
                    if (layer is null)
                    {
                        continue;
                    }

                    // Removes search adorners already on this element, including ones not tracked
                    // in _adornedElements, so highlights never stack.
                    var existingAdorners = layer.GetAdorners(tb);
                    if (existingAdorners is not null)
                    {
                        foreach (var ya in existingAdorners)
                        {
                            if (ya is SearchHighlightAdorner)
                            {
                                layer.Remove(ya);
                            }
                        }
                    }

                    if (owningMessage is not null &&
                        matchLookup.TryGetValue(owningMessage, out var searchMatch))
                    {
                        var renderedText = tb.Text ?? string.Empty;
                        if (!string.IsNullOrEmpty(renderedText))
                        {
                            // A missing entry yields 0 for the message's first element.
                            renderedCursor.TryGetValue(owningMessage, out var startCursor);
                            var hit = SearchHitLocator.Resolve(
                                renderedText, query, searchMatch.GlobalStartIndex,
                                startCursor, _currentGlobalHitIndex);
                            // Always advance by the TRUE occurrence count — the tally
                            // must survive a capped (or overshooting) hit list.
                            renderedCursor[owningMessage] = startCursor + hit.LocalOccurrenceCount;

                            // If several elements report the current hit, the last one visited
                            // becomes the scroll target.
                            if (hit.CurrentHitStart >= 0)
                            {
                                _currentHitTarget = (tb, hit.CurrentHitStart, query.Length);
                            }

                            if (hit.Highlights.Count > 0)
                            {
                                var adorner = new SearchHighlightAdorner(tb, hit.Highlights);
                                layer.Add(adorner);
                                _adornedElements.Add(tb);
                            }
                        }
                    }
                }

                // RichTextBox content is read as plain text over the whole document. Its
                // highlights are ranges, stored so ClearHighlights can remove them.
                foreach (var rtb in FindVisualChildren<RichTextBox>(container))
                {
                    if (!rtb.IsVisible || rtb.Tag is not "SearchableText")
                    {
                        continue;
                    }

                    var owningMessage = FindOwningMessageViewModel(rtb);
                    if (owningMessage is not null &&
                        matchLookup.TryGetValue(owningMessage, out var searchMatch))
                    {
                        var tr = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
                        var renderedText = tr.Text ?? "";
                        if (!string.IsNullOrEmpty(renderedText))
                        {
                            renderedCursor.TryGetValue(owningMessage, out var startCursor);
                            var hit = SearchHitLocator.Resolve(
                                renderedText, query, searchMatch.GlobalStartIndex,
                                startCursor, _currentGlobalHitIndex);
                            renderedCursor[owningMessage] = startCursor + hit.LocalOccurrenceCount;

                            if (hit.CurrentHitStart >= 0)
                            {
                                _currentHitTarget = (rtb, hit.CurrentHitStart, query.Length);
                            }
                            if (hit.Highlights.Count > 0)
                            {
                                var appliedRanges = FlowDocumentSearchHelper.ApplyHighlights(rtb, hit.Highlights);
                                _highlightedRanges[rtb] = appliedRanges;
                            }
                        }
                    }
                }
            }

            // Only messages whose elements were visited in this pass are compared. An adjustment,
            // once recorded, persists until the next ExecuteSearch or CloseSearch.
            foreach (var (msg, renderedTotal) in renderedCursor)
            {
                if (matchLookup.TryGetValue(msg, out var sm))
                {
                    if (renderedTotal != sm.MatchCount)
                    {
                        _countAdjustments[msg] = renderedTotal - sm.MatchCount;
                    }
                }
            }

            var adjustedExtra = 0;
            foreach (var adj in _countAdjustments.Values)
            {
                adjustedExtra += adj;
            }

            // Re-index the matches when the rendered hit counts differ from the
            // markdown-derived counts.
            var adjustedTotal = _searchMatches.Sum(m => m.MatchCount) + adjustedExtra;
            // A floor of 1 keeps the modulus in NextMatch and PreviousMatch from being zero.
            if (adjustedTotal < 1)
            {
                adjustedTotal = 1;
            }
            if (adjustedTotal != _totalMatchCount)
            {
                _totalMatchCount = adjustedTotal;
                var running = 0;
                foreach (var sm in _searchMatches)
                {
                    sm.GlobalStartIndex = running;
                    var adj = _countAdjustments.TryGetValue(sm.Message, out var delta) ? delta : 0;
                    running += sm.MatchCount + adj;
                }
                MatchCountText.Text = $"{(_currentGlobalHitIndex + 1)} of {_totalMatchCount} hits";
            }
        }

        /// <summary>
        /// Scrolls the recorded character offset, rather than the whole message, into view. A
        /// TextBox supplies the character rectangle directly; a RichTextBox first converts the
        /// offset to a TextPointer.
        /// </summary>
        private void BringCurrentHitIntoView()
        {
            if (_currentHitTarget is not { } target)
            {
                return;
            }

            var (element, offset, _) = target;

            var rect = Rect.Empty;
            if (element is TextBox tb)
            {
                try
                {
                    rect = tb.GetRectFromCharacterIndex(offset);
                }
                catch (ArgumentOutOfRangeException)
                {
                    rect = Rect.Empty;
                }
                if (rect != Rect.Empty)
                {
                    tb.BringIntoView(rect);
                }
            }
            else if (element is RichTextBox rtb)
            {
                var pointer = FlowDocumentSearchHelper.GetTextPointerAtCharOffset(rtb.Document.ContentStart, offset);
                if (pointer != null)
                {
                    rect = pointer.GetCharacterRect(LogicalDirection.Forward);
                    if (rect != Rect.Empty)
                    {
                        rtb.BringIntoView(rect);
                    }
                }
            }

            // Empty rect means the element had no rendered size at the moment we asked —
            // retry once after the pending layout pass.
            if (rect == Rect.Empty && !_bringHitRetryScheduled)
            {
                _bringHitRetryScheduled = true;
                Dispatcher.InvokeAsync(BringCurrentHitIntoView, DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Walks up visual parents and returns the nearest FrameworkElement whose DataContext is a
        /// MessageViewModel, or null when none is found.
        /// </summary>
        private static MessageViewModel? FindOwningMessageViewModel(DependencyObject element)
        {
            DependencyObject? current = element;
            while (current is not null)
            {
                if (current is FrameworkElement fe && fe.DataContext is MessageViewModel vm)
                {
                    return vm;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// Prefers the first realized child of the virtualizing panel, which may sit above the
        /// viewport. Otherwise it estimates proportionally: offset 3000 of extent 10000 with 400
        /// messages gives 120, minus a 50-row margin gives 70, clamped to the valid range.
        /// </summary>
        private int EstimateFirstVisibleIndex()
        {
            if (Messages is null || Messages.Count == 0)
            {
                return 0;
            }

            var vsp = FindVisualChild<VirtualizingStackPanel>(MessagesControl);
            if (vsp is not null && vsp.Children.Count > 0)
            {
                var idx = MessagesControl.ItemContainerGenerator.IndexFromContainer(vsp.Children[0]);
                if (idx >= 0)
                {
                    return idx;
                }
            }

            if (_chatScrollViewer is not { } sv)
            {
                return 0;
            }

            var extent = sv.ExtentHeight;
            if (extent <= 0)
            {
                return 0;
            }

            return Math.Clamp((int)((sv.VerticalOffset / extent) * Messages.Count) - 50, 0, Messages.Count - 1);
        }

        /// <summary>
        /// Lazy scan forward from the estimated first index. It stops once a container lies past
        /// the viewport or 20 unrealized ones follow a visible one. If nothing visible was found,
        /// it also scans the indexes before the estimate.
        /// </summary>
        private IEnumerable<FrameworkElement> GetVisibleItemContainers()
        {
            if (Messages is null || _chatScrollViewer is null || Messages.Count == 0)
            {
                yield break;
            }

            var startIndex = EstimateFirstVisibleIndex();
            var foundVisible = false;
            var pastViewport = false;
            int consecutiveNulls = 0;

            for (int i = startIndex; i < Messages.Count; i++)
            {
                var container = TryGetVisibleContainer(i, ref foundVisible, ref pastViewport, ref consecutiveNulls);
                if (container is null)
                {
                    if (pastViewport || (foundVisible && consecutiveNulls >= MaxConsecutiveNulls))
                    {
                        yield break;
                    }
                    continue;
                }

                yield return container;
            }

            // Covers an estimate that started below the viewport.
            if (!foundVisible && startIndex > 0)
            {
                consecutiveNulls = 0;
                pastViewport = false;
                for (int i = 0; i < startIndex; i++)
                {
                    var container = TryGetVisibleContainer(i, ref foundVisible, ref pastViewport, ref consecutiveNulls);
                    if (container is not null)
                    {
                        yield return container;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the container only when it is realized and overlaps the viewport. Unrealized
        /// containers count toward consecutiveNulls only after a visible one, and off-screen
        /// containers set pastViewport only then. A container above the viewport before any visible
        /// one returns null with no flag changes.
        /// </summary>
        private FrameworkElement? TryGetVisibleContainer(
            int index, ref bool foundVisible, ref bool pastViewport, ref int consecutiveNulls)
        {
            if (MessagesControl.ItemContainerGenerator.ContainerFromIndex(index) is not FrameworkElement container)
            {
                if (foundVisible)
                {
                    consecutiveNulls++;
                }
                return null;
            }

            consecutiveNulls = 0;
            Point point;
            try
            {
                point = container.TransformToAncestor(_chatScrollViewer!).Transform(new Point(0, 0));
            }
            catch (InvalidOperationException)
            {
                return null;
            }

            var top = point.Y;
            if (top + container.ActualHeight < 0 || top > _chatScrollViewer!.ViewportHeight)
            {
                if (foundVisible)
                {
                    pastViewport = true;
                }
                return null;
            }

            foundVisible = true;
            return container;
        }

        /// <summary>
        /// Removes only SearchHighlightAdorner instances, leaving other adorners on the same
        /// elements, then releases every stored RichTextBox range.
        /// </summary>
        private void ClearHighlights()
        {
            foreach (var element in _adornedElements)
            {
                var layer = AdornerLayer.GetAdornerLayer(element);
                if (layer is not null)
                {
                    var adorners = layer.GetAdorners(element);
                    if (adorners is not null)
                    {
                        foreach (var a in adorners)
                        {
                            if (a is SearchHighlightAdorner)
                            {
                                layer.Remove(a);
                            }
                        }
                    }
                }
            }
            _adornedElements.Clear();

            foreach (var (rtb, ranges) in _highlightedRanges)
            {
                FlowDocumentSearchHelper.ClearHighlights(ranges);
            }
            _highlightedRanges.Clear();
        }

        /// <summary>
        /// Lazy, recursive, depth-first enumeration that also descends into matched elements, so
        /// nested elements of the same type are yielded too.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typed)
                {
                    yield return typed;
                }

                foreach (var descendant in FindVisualChildren<T>(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// GlobalStartIndex is redeclared with a setter so ApplyHighlights can re-index entries in
        /// place. MatchCount stays the markdown-derived count, and rendered differences live in
        /// _countAdjustments.
        /// </summary>
        private record SearchMatch(MessageViewModel Message, int MatchCount, int GlobalStartIndex)
        {
            public int GlobalStartIndex { get; set; } = GlobalStartIndex;
        }
    }
}
