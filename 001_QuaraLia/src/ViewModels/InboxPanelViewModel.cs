/*
 * Drives an inbox popup by pulling pending items through a supplied delegate, sorting them newest
 * first, mirroring them in Items and keeping a count for a badge. Refresh runs the core refresh on
 * the dispatcher thread, and StartAutoRefresh repeats it on a timer, every four seconds by
 * default. The commands open and close the popup (refreshing before opening), show a clipped
 * detail pane, hand a chat id to the NavigateToChat callback, and dismiss items through an
 * optional delegate before recounting. While the popup is open, rows are not rebuilt; only their
 * ages and the count update. The item view model derives labels and relative age from one inbox
 * item, and a small static helper decides when a jump-to-last-message control is visible.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using QuaraLia.Core.Models;
using QuaraLia.Infrastructure;
using QuaraLia.Services;

namespace QuaraLia.ViewModels;

public sealed class InboxPanelViewModel : ViewModelBase
{
    private readonly Func<IReadOnlyList<InboxItem>> _listAllPending;
    /// <summary>
    /// Optional. When null, dismissing only removes the row locally, and a later rebuild can list
    /// the item again if the source still reports it pending.
    /// </summary>
    private readonly Func<string, int>? _dismissById;
    private DispatcherTimer? _timer;

    /// <summary>Cap for the inline detail pane — bodies can be long JSON tool-result
    /// dumps; rendering megabytes inside a TextBlock freezes the popup.</summary>
    private const int DetailTextCap = 20_000;

    public ObservableCollection<InboxPanelItemViewModel> Items { get; } = new();

    public InboxPanelViewModel(
        Func<IReadOnlyList<InboxItem>> listAllPending,
        Func<string, int>? dismissById = null)
    {
        _listAllPending = listAllPending ?? throw new ArgumentNullException(nameof(listAllPending));
        _dismissById = dismissById;
        ToggleInboxPopupCommand = new RelayCommand(() =>
        {
            // Refreshes before flipping to open, because RefreshCore skips rebuilding rows while
            // the popup is open.
            if (!IsInboxPopupOpen)
                Refresh();
            IsInboxPopupOpen = !IsInboxPopupOpen;
        });
        ShowItemDetailCommand = new RelayCommand(p =>
        {
            if (p is not InboxPanelItemViewModel vm)
                return;
            ItemDetailSource = vm.HeaderText;
            // Prefers the full body and falls back to the preview when the full text is null.
            ItemDetailText = ClipForDetail(vm.FullText ?? vm.PreviewText);
            ShowItemDetail = true;
        });
        OpenChatCommand = new RelayCommand(p =>
        {
            if (p is not InboxPanelItemViewModel vm)
                return;
            // Close both popup and detail first so the chat window has focus when it opens.
            IsInboxPopupOpen = false;
            ShowItemDetail = false;
            // With no chat id, or no NavigateToChat callback, the command only closes the popup
            // and detail.
            if (!string.IsNullOrEmpty(vm.ChatId))
                NavigateToChat?.Invoke(vm.ChatId);
        });
        DismissInboxItemCommand = new RelayCommand(p =>
        {
            if (p is not InboxPanelItemViewModel vm)
                return;
            if (string.IsNullOrEmpty(vm.Id))
                return;
            const string logCategory = "INBOX_DISMISS";
            DiagnosticLogger.Log(logCategory,
                $"{(vm.IsActionable ? "Actionable" : "Informational")} notification dismissed — " +
                $"id={vm.Id}, source={vm.SourceLabel}, " +
                $"chatId={(string.IsNullOrEmpty(vm.ChatId) ? "<none>" : vm.ChatId)}, " +
                $"preview={vm.PreviewText}");
            // Any exception from the dismiss delegate is swallowed, and the row is removed locally
            // either way.
            try { _dismissById?.Invoke(vm.Id); } catch { }
            Items.Remove(vm);
            ShowItemDetail = false;
            // Recounts so the badge reflects the dismissal. If nothing is left pending, this also
            // closes the popup.
            RefreshCore();
        });
    }

    /// <summary>
    /// Clips a body for the in-popup detail pane by capping its length in characters.
    /// </summary>
    internal static string ClipForDetail(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        if (text.Length <= DetailTextCap)
            return text;
        // Cut on a char boundary AND avoid splitting a UTF-16 surrogate pair — orphaning
        // the emoji head renders as a U+FFFD box at the clip seam.
        var cut = DetailTextCap;
        // Example: with the 20,000 cap, if index 19,999 holds a high surrogate the cut drops to
        // 19,999, so the whole pair falls into the removed tail.
        if (char.IsHighSurrogate(text[cut - 1]))
            cut--;
        // The returned text can exceed the cap by the length of the appended notice.
        return text.Substring(0, cut) + "\n… (truncated — body too long to show here)";
    }

    public Action<string>? NavigateToChat { get; set; }

    private int _systemInboxCount;
    public int SystemInboxCount
    {
        get => _systemInboxCount;
        private set
        {
            // HasSystemInbox is re-announced only when the count actually changes.
            if (SetProperty(ref _systemInboxCount, value))
                OnPropertyChanged(nameof(HasSystemInbox));
        }
    }

    public bool HasSystemInbox => _systemInboxCount > 0;

    private bool _isInboxPopupOpen;
    public bool IsInboxPopupOpen
    {
        get => _isInboxPopupOpen;
        set
        {
            // Closing the popup also hides the detail pane. Opening it leaves the detail pane as
            // it is.
            if (SetProperty(ref _isInboxPopupOpen, value) && !value)
                ShowItemDetail = false;
        }
    }

    private bool _showItemDetail;
    public bool ShowItemDetail
    {
        get => _showItemDetail;
        private set => SetProperty(ref _showItemDetail, value);
    }

    private string _itemDetailText = "";
    public string ItemDetailText
    {
        get => _itemDetailText;
        private set => SetProperty(ref _itemDetailText, value);
    }

    private string _itemDetailSource = "";
    public string ItemDetailSource
    {
        get => _itemDetailSource;
        private set => SetProperty(ref _itemDetailSource, value);
    }

    public RelayCommand ToggleInboxPopupCommand { get; }
    public RelayCommand ShowItemDetailCommand { get; }
    public RelayCommand OpenChatCommand { get; }
    public RelayCommand DismissInboxItemCommand { get; }

    /// <summary>Marshals a refresh onto the UI thread. Prefer <see cref="Refresh"/> from background loops.</summary>
    public void Refresh()
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no running Application, or when already on the dispatcher thread, the refresh runs
        // synchronously. Otherwise it is queued and not awaited.
        if (dispatcher is null || dispatcher.CheckAccess())
            RefreshCore();
        else
            dispatcher.InvokeAsync(RefreshCore);
    }

    internal void RefreshCore()
    {
        IReadOnlyList<InboxItem> pending;
        try
        {
            // A throwing delegate leaves every property and row unchanged, and a null result
            // counts as no pending items.
            pending = _listAllPending() ?? Array.Empty<InboxItem>();
        }
        catch
        {
            return;
        }

        // Rows whose CreatedAt cannot be parsed map to DateTime.MinValue and so sort last.
        var sorted = pending
            .OrderByDescending(i => ParseCreatedAt(i.CreatedAt))
            .ToList();
        // The count updates even while the popup is open, so the badge stays current when rows are
        // not rebuilt.
        SystemInboxCount = sorted.Count;

        // Runs on every refresh so texts like "5m ago" advance even when the row set is unchanged.
        foreach (var item in Items)
            item.RefreshAge();

        if (sorted.Count == 0)
        {
            Items.Clear();
            // Close popup when empty so the badge is gone before the next trigger.
            IsInboxPopupOpen = false;
            ShowItemDetail = false;
            return;
        }

        // Avoid clobbering while the popup is open — DataTemplate would rebuild
        // and reset the user's scroll position.
        if (IsInboxPopupOpen)
            return;

        // Only the id sequence is compared, so the same ids in the same order skip the rebuild
        // whatever else changed.
        if (sorted.Count == Items.Count
            && sorted.Select(o => o.Id).SequenceEqual(Items.Select(i => i.Id)))
            return;

        Items.Clear();
        foreach (var item in sorted)
            Items.Add(new InboxPanelItemViewModel(item));
    }

    public void StartAutoRefresh(TimeSpan? interval = null)
    {
        // Later calls are ignored, including any different interval they pass.
        if (_timer != null) return;
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = interval ?? TimeSpan.FromSeconds(4),
        };
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
        // Refreshes once right away so the first data does not wait a full interval.
        Refresh();
    }

    /// <summary>TryParse so a single malformed row doesn't abort the whole refresh.</summary>
    internal static DateTime ParseCreatedAt(string? iso)
    {
        // RoundtripKind keeps the kind implied by a "Z" or an offset, which matters when AgeText
        // converts the value to UTC.
        return DateTime.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var t) ? t : DateTime.MinValue;
    }
}

public sealed class InboxPanelItemViewModel : ViewModelBase
{
    private readonly InboxItem _item;

    public InboxPanelItemViewModel(InboxItem item)
    {
        _item = item ?? throw new ArgumentNullException(nameof(item));
    }

    internal void RefreshAge() => OnPropertyChanged(nameof(AgeText));

    public string Id => _item.Id;
    public string PreviewText => _item.PreviewText;
    public string? FullText => _item.Text;
    public string ChatId => _item.ChatId;
    public bool IsUnaddressed => string.IsNullOrEmpty(_item.ChatId);
    // Sub-chat CodeTask done + TriggersTurn=false used by Reviewer merges,
    // so Layer alone can't distinguish.
    public bool IsActionable => _item.TriggersTurn
        || _item.SourceKind == "Escalation"
        || _item.SourceKind == "TeamQuestion";

    /// <summary>
    /// SourceKind takes precedence, and Layer is consulted only for other kinds. For example, a
    /// "team" item with kind "Escalation" reads "Reviewer escalation".
    /// </summary>
    public string SourceLabel => _item.SourceKind switch
    {
        "TeamQuestion" => "Team question",
        "Escalation" => "Reviewer escalation",
        "SubChatCompletion" => "Sub-chat completed",
        _ => _item.Layer switch
        {
            "team" => "Team notification",
            "subchat" => "Sub-chat notification",
            _ => "Notification",
        },
    };

    public string HeaderText => IsUnaddressed
        ? $"{SourceLabel} · no originating chat"
        : SourceLabel;

    public string AgeText
    {
        get
        {
            var created = InboxPanelViewModel.ParseCreatedAt(_item.CreatedAt);
            if (created == DateTime.MinValue)
                return "";
            // A timestamp without zone information has Unspecified kind and is treated as local
            // time by ToUniversalTime.
            var delta = DateTime.UtcNow - created.ToUniversalTime();
            // Future timestamps clamp to zero and show "just now".
            if (delta < TimeSpan.Zero)
                delta = TimeSpan.Zero;
            if (delta.TotalMinutes < 1) return "just now";
            // Values truncate: 59.9 minutes gives "59m ago", and 90 minutes gives TotalHours 1.5
            // and so "1h ago".
            if (delta.TotalHours < 1) return $"{(int)delta.TotalMinutes}m ago";
            if (delta.TotalDays < 1) return $"{(int)delta.TotalHours}h ago";
            return $"{(int)delta.TotalDays}d ago";
        }
    }
}

/// <summary>
/// Example: a last user message at index 3 of 10 that is out of view shows the control. At index 9
/// of 10 it never shows, since that message is already the last one.
/// </summary>
public static class JumpToLastMessageVisibility
{
    public static bool ShouldShow(int lastUserIndex, int messageCount, bool lastUserInView)
    {
        if (lastUserIndex < 0) return false;
        if (lastUserIndex >= messageCount - 1) return false;
        return !lastUserInView;
    }
}
