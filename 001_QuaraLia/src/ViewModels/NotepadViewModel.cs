using System.Collections.ObjectModel;
using System.Windows.Threading;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

/// <summary>
/// The notepad panel: the list of notes (saved ideas), the selected note's text, and autosave
/// (an edit is written a moment after typing stops, and at once on flush or shutdown).
/// </summary>
public class NotepadViewModel : ViewModelBase
{
    private static readonly TimeSpan AutoSaveDelay = TimeSpan.FromSeconds(1.5);

    private readonly NotepadFileStore _store;
    private readonly DispatcherTimer _autoSave;
    private string? _selectedNote;
    private string _noteText = "";
    private bool _dirty;

    public NotepadViewModel(NotepadFileStore store)
    {
        _store = store;
        _autoSave = new DispatcherTimer { Interval = AutoSaveDelay };
        _autoSave.Tick += (_, _) => FlushAutoSave();
    }

    public ObservableCollection<NoteListItem> Notes { get; } = new();

    /// <summary>The name of the note shown; choosing another saves the current one first.</summary>
    public string? SelectedNote
    {
        get => _selectedNote;
        set
        {
            if (_selectedNote == value) return;
            FlushAutoSave();
            SetProperty(ref _selectedNote, value);
            _noteText = value == null ? "" : _store.LoadNote(value);
            OnPropertyChanged(nameof(NoteText));
            if (value != null)
            {
                _store.MarkRead(value);
                var item = Notes.FirstOrDefault(n => n.Name == value);
                if (item != null) item.IsUnread = false;
            }
        }
    }

    public string NoteText
    {
        get => _noteText;
        set
        {
            if (!SetProperty(ref _noteText, value ?? "") || _selectedNote == null) return;
            _dirty = true;
            _autoSave.Stop();
            _autoSave.Start();
        }
    }

    /// <summary>Re-reads the note list (unread marks included).</summary>
    public void LoadNotes()
    {
        var unread = new HashSet<string>(_store.GetUnreadNames(), StringComparer.OrdinalIgnoreCase);
        Notes.Clear();
        foreach (var name in _store.GetNoteNames())
            Notes.Add(new NoteListItem(name, unread.Contains(name)));
        if (_selectedNote != null && Notes.All(n => n.Name != _selectedNote))
            SelectedNote = null;
    }

    /// <summary>The panel became visible: the list is read again.</summary>
    public void Activate() => LoadNotes();

    /// <summary>Writes a pending edit now.</summary>
    public void FlushAutoSave()
    {
        _autoSave.Stop();
        if (!_dirty || _selectedNote == null) return;
        _dirty = false;
        _store.SaveNote(_selectedNote, _noteText);
    }

    /// <summary>The panel is going away: a pending edit is written and autosave stops.</summary>
    public void Shutdown() => FlushAutoSave();
}
