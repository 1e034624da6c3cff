using System.Collections.ObjectModel;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;
using QuaraLia.Services;

namespace QuaraLia.ViewModels;

/// <summary>
/// View-model backing the maximized main-chat strip. It mirrors
/// and drives the existing source of truth — the owning chat session's
/// <c>SubChatItems</c> — instead of holding its own data. Grouping/sections are
/// produced by the pure <see cref="SubChatPanelReducer"/>. Collapse/height persist
/// per SubTab tabId.
/// </summary>
public class SubChatPanelViewModel : ViewModelBase
{
    /// <summary>
    /// Holds the session's own SubChatItems collection, not a copy, so the strip follows its
    /// mutations.
    /// </summary>
    private readonly SubChatPanelStateStorageService _storage;
    private ObservableCollection<SubChatItemViewModel> _source;
    private ChatSessionViewModel _boundSession;
    private string _tabId;
    private bool _loading;
    private bool _hasSections;
    private SubChatItemViewModel _subscribedItem;

    public ObservableCollection<SubChatPanelSection> Sections { get; } = new();

    private SubChatItemViewModel _selectedItem;
    private bool _isCollapsed;
    private const double DefaultHeight = 220;
    private double _height = DefaultHeight;

    public SubChatPanelViewModel(SubChatPanelStateStorageService storage)
    {
        _storage = storage;
        // A parameter that is not a SubChatItemViewModel selects null, i.e. the main chat.
        SelectCommand = new RelayCommand(p => SelectedItem = p as SubChatItemViewModel);
    }

    /// <summary>Selects the strip item passed as the command parameter.</summary>
    public RelayCommand SelectCommand { get; }

    /// <summary>True when the strip has at least one sub-chat to show.
    /// Updated on every rebuild of the sections.</summary>
    public bool HasSections
    {
        get => _hasSections;
        private set => SetProperty(ref _hasSections, value);
    }

    public SubChatItemViewModel SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (SetProperty(ref _selectedItem, value))
            {
                SubscribeToSelectedItem(value);
                // The card list is bound to SelectedItemMessages (below), so
                // the panel must refresh when that resolved collection changes —
                // i.e. on a selection switch OR a session transition.
                OnPropertyChanged(nameof(SelectedItemMessages));
            }
        }
    }

    /// <summary>
    /// Provides the message collection for the currently selected strip item:
    /// the review messages for a review item, otherwise the sub-chat's active
    /// session collection when one exists, or its review messages when the
    /// session was cleared.
    /// </summary>
    public ObservableCollection<MessageViewModel> SelectedItemMessages
    {
        get
        {
            var item = SelectedItem;
            // A review item always shows its review messages, even if it also has an active
            // session.
            if (item != null && item.IsReview)
                return item.ReviewMessages;
            // Null when nothing is selected.
            return SelectedItem?.ActiveSession?.Messages
                   ?? SelectedItem?.ReviewMessages;
        }
    }

    /// <summary>
    /// Subscribes to the selected item's session transitions so the panel can track
    /// <see cref="SelectedItemMessages"/> when the item's active session is created,
    /// swapped, or cleared. Unsubscribes from the previous item.
    /// </summary>
    private void SubscribeToSelectedItem(SubChatItemViewModel item)
    {
        // Re-selecting the same item must not attach a second handler.
        if (ReferenceEquals(_subscribedItem, item)) return;
        if (_subscribedItem != null)
            _subscribedItem.PropertyChanged -= OnSelectedItemPropertyChanged;
        _subscribedItem = item;
        if (_subscribedItem != null)
            _subscribedItem.PropertyChanged += OnSelectedItemPropertyChanged;
    }

    private void OnSelectedItemPropertyChanged(object sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only ActiveSession changes which collection SelectedItemMessages resolves to.
        if (e.PropertyName == nameof(SubChatItemViewModel.ActiveSession))
            OnPropertyChanged(nameof(SelectedItemMessages));
    }

    public bool IsCollapsed
    {
        get => _isCollapsed;
        set
        {
            if (SetProperty(ref _isCollapsed, value))
                Persist();
        }
    }

    public double Height
    {
        get => _height;
        set
        {
            if (SetProperty(ref _height, value))
                Persist();
        }
    }

    /// <summary>
    /// Points the strip at the given chat session's sub-chat list and its SubTab id.
    /// Subscribes to the source collection and rebuilds the sections on mutation.
    /// </summary>
    public void Rebind(ChatSessionViewModel session)
    {
        // Rebinding the same session is a no-op, so the current selection is not reset to the main
        // chat.
        if (ReferenceEquals(_boundSession, session))
            return;

        _boundSession = session;
        RebindCore(session?.SubChatItems, session?.LinkedSubTab?.TabId);
    }

    /// <summary>
    /// Collection-rebind core, exposed for focused tests that drive the strip off
    /// an observable collection without a full <see cref="ChatSessionViewModel"/>.
    /// A null <paramref name="source"/> clears the strip.
    /// </summary>
    internal void RebindCore(ObservableCollection<SubChatItemViewModel> source, string tabId)
    {
        if (_source != null)
            _source.CollectionChanged -= OnSourceChanged;

        // Detach from the old selection before the source swaps, so its session changes stop
        // raising SelectedItemMessages.
        SubscribeToSelectedItem(null);

        _source = source;
        _tabId = tabId;

        if (_source != null)
            _source.CollectionChanged += OnSourceChanged;

        // Persist is a no-op while _loading is set, so nothing raised during this rebuild is
        // written to storage.
        _loading = true;
        // A new binding always starts with no selection.
        try
        {
            var state = LoadState();
            IsCollapsed = state.Collapsed;
            // A tab with no saved state loads a height of 0, which means the default height.
            Height = state.Height > 0 ? state.Height : DefaultHeight;
            RebuildAndResolve(resetToMainChat: true);
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// Read on every call, so the bound session's current SubTab id wins over the id captured at
    /// rebind; the test path has no session and uses _tabId.
    /// </summary>
    private string CurrentTabId => _boundSession?.LinkedSubTab?.TabId ?? _tabId;

    private SubChatPanelState LoadState()
    {
        var tabId = CurrentTabId;
        // No storage or no tab id means defaults and no read.
        if (_storage == null || string.IsNullOrEmpty(tabId))
            return new SubChatPanelState();
        return _storage.Load(tabId);
    }

    private void OnSourceChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        RebuildAndResolve(resetToMainChat: false);
    }

    private void RebuildAndResolve(bool resetToMainChat)
    {
        // Snapshot so the reducer works on a list that cannot change under it.
        var items = _source != null
            ? System.Linq.Enumerable.ToList(_source)
            : new System.Collections.Generic.List<SubChatItemViewModel>();

        // Sections are rebuilt from scratch on every change rather than patched.
        Sections.Clear();
        foreach (var section in SubChatPanelReducer.BuildSections(items))
            Sections.Add(section);
        HasSections = Sections.Count > 0;

        // On a source change the reducer picks the new selection from the previous item's id.
        SelectedItem = resetToMainChat
            ? null
            : SubChatPanelReducer.ResolveOnChange(items, SelectedItem?.Id);
    }

    private void Persist()
    {
        if (_loading)
            return;

        var tabId = CurrentTabId;
        // Without a tab id there is no key to store under, so the change stays in memory only.
        if (_storage == null || string.IsNullOrEmpty(tabId))
            return;

        // Save failures are only logged, so a failing write never throws out of the IsCollapsed or
        // Height setter.
        try
        {
            _storage.Save(tabId, new SubChatPanelState { Collapsed = IsCollapsed, Height = Height });
        }
        catch (System.Exception ex)
        {
            DiagnosticLogger.Log("SUBPANEL_VM", $"Persist failed: {ex.Message}");
        }
    }
}
