using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

/// <summary>
/// List entry for a note, holding its name and unread state.
/// </summary>
public class NoteListItem(string name, bool isUnread) : ViewModelBase
{
    /// <summary>
    /// Constructor values only seed the fields; later changes go through SetProperty in the
    /// setters.
    /// </summary>
    private string _name = name;
    private bool _isUnread = isUnread;

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public bool IsUnread
    {
        get => _isUnread;
        set => SetProperty(ref _isUnread, value);
    }
}
