using System.Collections.ObjectModel;
using System.Linq;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;
using QuaraLia.Services;

namespace QuaraLia.ViewModels;

/// <summary>
/// ViewModel for the per-tab TODO list panel + popup items list. Loads
/// items from <see cref="TodoStorageService"/> scoped to a tab id, exposes
/// add/toggle/delete commands, and re-loads on
/// <see cref="TodoStorageService.OnChanged"/> events (so external writes are
/// reflected in the UI without polling).
///
/// The ChatId field is filled at add-time from the optional
/// <c>chatIdProvider</c> closure; when no provider is given it stays empty.
/// </summary>
public class TodoListViewModel : ViewModelBase
{
    private readonly TodoStorageService _storage;
    private readonly string _tabId;
    private readonly Func<string>? _chatIdProvider;
    private int _openCount;
    private bool _isSaving;
    private bool _isPopupOpen;

    public ObservableCollection<TodoItem> Items { get; } = new();

    private string _newItemText = "";
    public string NewItemText
    {
        get => _newItemText;
        set => SetProperty(ref _newItemText, value);
    }

    public int OpenCount
    {
        get => _openCount;
        private set => SetProperty(ref _openCount, value);
    }

    public RelayCommand AddItemCommand { get; }
    public RelayCommand ToggleItemCommand { get; }
    public RelayCommand DeleteItemCommand { get; }

    /// <summary>
    /// Max length of a single TODO item's text.
    /// </summary>
    public const int MaxItemTextLength = 500;

    public const int MaxItemCount = 1000;

    public TodoListViewModel(TodoStorageService storage, string tabId, Func<string>? chatIdProvider = null)
    {
        _storage = storage;
        _tabId = tabId;
        _chatIdProvider = chatIdProvider;

        AddItemCommand = new RelayCommand(AddItem, CanAddItem);
        ToggleItemCommand = new RelayCommand(p => { if (p is TodoItem t) ToggleItem(t); });
        DeleteItemCommand = ToggleItemCommand; // same behavior: remove if present

        // Subscribe to storage change events. The handler would also fire
        // when we save our own add/toggle, so we skip the refresh in that
        // case via the _isSaving guard.
        _storage.OnChanged += OnStorageChanged;

        Refresh();
    }

    public void Refresh()
    {
        var list = _storage.Load(_tabId);
        RebuildFromList(list);
    }

    internal bool IsPopupOpen
    {
        get => _isPopupOpen;
        set => SetProperty(ref _isPopupOpen, value);
    }

    /// <summary>
    /// Items holds only open items, so this check matches the open-item count that AddItem
    /// enforces.
    /// </summary>
    private bool CanAddItem() => !string.IsNullOrWhiteSpace(_newItemText) && _newItemText.Trim().Length <= MaxItemTextLength && Items.Count < MaxItemCount;

    private void AddItem()
    {
        var text = _newItemText?.Trim();
        if (string.IsNullOrEmpty(text)) return;
        if (text.Length > MaxItemTextLength) return;

        List<TodoItem> list;
        try { list = _storage.Load(_tabId); }
        catch (Exception ex) { DiagnosticLogger.Log("TODO", $"AddItem load failed: {ex.Message}"); return; }
        // The limit counts open items in freshly loaded storage rather than Items, so writes made
        // elsewhere since the last refresh are included.
        if (list.Count(i => i.Status == "open") >= MaxItemCount) return;

        var item = new TodoItem
        {
            Id = Guid.NewGuid(),
            Text = text,
            CreatedBy = "user",
            CreatedAt = DateTime.UtcNow,
            Status = "open",
            TabId = _tabId,
            ChatId = _chatIdProvider?.Invoke() ?? "",
        };
        // Inserting at the front keeps stored order newest first, which is the same order
        // RebuildFromList sorts by.
        list.Insert(0, item);

        // The flag has to be set before Save so the change event it raises is ignored, and the
        // finally block clears it even when Save throws.
        _isSaving = true;
        try
        {
            _storage.Save(_tabId, list);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("TODO", $"AddItem save failed: {ex.Message}");
            // Returning here keeps NewItemText, so a failed save leaves the typed text in the box
            // to try again.
            return;
        }
        finally
        {
            _isSaving = false;
        }

        NewItemText = "";
        RebuildFromList(list);
    }

    private void ToggleItem(TodoItem item)
    {
        List<TodoItem> list;
        try { list = _storage.Load(_tabId); }
        catch (Exception ex) { DiagnosticLogger.Log("TODO", $"ToggleItem load failed: {ex.Message}"); return; }
        // Ticking removes the item from storage outright instead of changing its status, which is
        // why delete can share this command.
        var removed = list.RemoveAll(i => i.Id == item.Id);
        // Nothing matched because the item was already removed elsewhere, so the view is reloaded
        // without saving.
        if (removed == 0) { RebuildFromList(list); return; } // already gone — reload and move on

        _isSaving = true;
        try { _storage.Save(_tabId, list); }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("TODO", $"ToggleItem save failed: {ex.Message}");
            return;
        }
        finally
        {
            _isSaving = false;
        }

        RebuildFromList(list);
    }

    /// <summary>
    /// Filter to open items, newest first. UI list is replaced wholesale.
    /// </summary>
    private void RebuildFromList(List<TodoItem> source)
    {
        var open = source
            .Where(i => i.Status == "open")
            .OrderByDescending(i => i.CreatedAt)
            .ToList();
        // The list is cleared and refilled in full, so the bound view sees a reset and then one
        // add per item.
        Items.Clear();
        foreach (var item in open) Items.Add(item);
        OpenCount = Items.Count;
    }

    private void OnStorageChanged(string tabId)
    {
        if (tabId != _tabId) return;
        // OnChanged can fire synchronously inside Save, and the set flag drops that event because
        // the caller rebuilds from its own list right after saving.
        if (_isSaving) return; // our own write — already refreshed
        // Storage events may arrive off the UI thread, and Items is bound to the view, so the
        // reload is marshalled.
        RunOnUI(Refresh);
    }

    /// <summary>
    /// Unsubscribing stops the storage service from holding this view model and refreshing a closed
    /// tab.
    /// </summary>
    internal void Detach()
    {
        _storage.OnChanged -= OnStorageChanged;
    }
}
