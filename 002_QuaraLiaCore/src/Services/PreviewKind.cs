namespace QuaraLia.Core.Services;

/// <summary>What the file preview pane shows for a selection.</summary>
public enum PreviewKind
{
    None,
    Text,
    Image,
    Folder,
    ArchivedChat,
    Idea,
    Unavailable,
}
