using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;
using QuaraLia.Models;

namespace QuaraLia.ViewModels;

/// <summary>
/// The ONE shared preview surface that opens an entity clicked in the explorer —
/// a readable FILE (in-panel editable text editor), an IMAGE, a FOLDER (listing
/// of what it holds), a saved IDEA or an imported ARCHIVED CHAT. ONE preview is
/// shown at a time: opening a new entity resets every previously loaded state.
///
/// EDITABLE TEXT: one <see cref="SubTabType.FileEditor"/> <see cref="SubTab"/>
/// (its <see cref="SubTab.FilePath"/> is the save target) is loaded from the file
/// and edited in place; <see cref="Save"/> writes it back via
/// <c>File.WriteAllText</c> (load→edit→save).
/// </summary>
public class FilePreviewViewModel : ViewModelBase
{
    private bool _isActive;
    private string? _entityName;
    private PreviewKind _kind;
    private string? _statusMessage;
    private BitmapImage? _previewImageSource;
    private SubTab? _textTab;
    private string? _currentPath;
    private NotepadViewModel? _ideaNotepad;
    private ArchiveChatPreviewViewModel? _archivedChat;
    private string? _openArchivedChatId;
    private string? _openIdeaName;

    /// <summary>
    /// The label appended to the header title while a saved idea is previewed.
    /// </summary>
    public const string IdeaMarker = "Saved idea";

    public RelayCommand CloseCommand { get; }
    public RelayCommand OpenChildCommand { get; }

    /// <summary>Loaded listing rows for <see cref="PreviewKind.Folder"/> previews
    /// (expanded one level). Empty for every other kind.</summary>
    public ObservableCollection<FileNode> FolderChildren { get; } = new();

    public FilePreviewViewModel()
    {
        CloseCommand = new RelayCommand(_ => RequestClose());
        OpenChildCommand = new RelayCommand(p =>
        {
            // Placeholder rows are not opened.
            if (p is FileNode child && !child.IsPlaceholder)
                OpenEntity(child.FullPath);
        });
    }

    /// <summary>True while a preview entity is OPEN. Cleared by
    /// <see cref="RequestClose"/>.</summary>
    public bool IsActive
    {
        get => _isActive;
        private set => SetProperty(ref _isActive, value);
    }

    /// <summary>Bare entity name — the preview header title.</summary>
    public string? EntityName
    {
        get => _entityName;
        private set
        {
            if (SetProperty(ref _entityName, value))
                OnPropertyChanged(nameof(HeaderTitle));
        }
    }

    /// <summary>The classified preview kind of the open entity.</summary>
    public PreviewKind Kind
    {
        get => _kind;
        private set
        {
            if (SetProperty(ref _kind, value))
            {
                OnPropertyChanged(nameof(HeaderTitle));
                OnPropertyChanged(nameof(ShowKindLabel));
                OnPropertyChanged(nameof(ShowArchivedBadge));
            }
        }
    }

    /// <summary>The preview header title — the entity name, suffixed
    /// <c>— Saved idea</c> while a saved idea is open.</summary>
    public string? HeaderTitle =>
        _kind == PreviewKind.Idea && !string.IsNullOrEmpty(_entityName)
            ? $"{_entityName} — {IdeaMarker}"
            : _entityName;

    /// <summary>False for the saved-idea notepad AND imported ARCHIVED CHATS —
    /// drives the kind-label render gate.</summary>
    public bool ShowKindLabel => _kind != PreviewKind.Idea && _kind != PreviewKind.ArchivedChat;

    /// <summary>True while an imported ARCHIVED CHAT is previewed — drives the
    /// ARCHIVED badge.</summary>
    public bool ShowArchivedBadge => _kind == PreviewKind.ArchivedChat;

    /// <summary>The live read-only VIEW of an imported archived chat
    /// (<see cref="PreviewKind.ArchivedChat"/> only; null otherwise).</summary>
    public ArchiveChatPreviewViewModel? ArchivedChat
    {
        get => _archivedChat;
        private set => SetProperty(ref _archivedChat, value);
    }

    /// <summary>The shared ideas notepad shown while a saved idea is previewed.
    /// Null for every other surface.</summary>
    public NotepadViewModel? IdeaNotepad
    {
        get => _ideaNotepad;
        private set
        {
            // The guard prevents a double subscription, and the old notepad is unhooked so it no
            // longer relabels the header.
            if (ReferenceEquals(_ideaNotepad, value)) return;
            if (_ideaNotepad != null) _ideaNotepad.PropertyChanged -= OnIdeaNotepadPropertyChanged;
            _ideaNotepad = value;
            if (_ideaNotepad != null) _ideaNotepad.PropertyChanged += OnIdeaNotepadPropertyChanged;
            OnPropertyChanged(nameof(IdeaNotepad));
        }
    }

    private void OnIdeaNotepadPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The operator picking a different IDEA relabels the header, just
        // like picking a different doc relabels the local-file header.
        if (_kind == PreviewKind.Idea && e.PropertyName is nameof(NotepadViewModel.SelectedNote))
            EntityName = _ideaNotepad?.SelectedNote;
    }

    /// <summary>SHORT non-intrusive placeholder for a non-previewable click.</summary>
    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>The IMG branch source — loaded fully on open and frozen so
    /// nothing downstream keeps the file locked.</summary>
    public BitmapImage? PreviewImageSource
    {
        get => _previewImageSource;
        private set => SetProperty(ref _previewImageSource, value);
    }

    /// <summary>The editable TEXT state — one FileEditor <see cref="SubTab"/> whose
    /// <see cref="SubTab.FilePath"/> is the save target.</summary>
    public SubTab? TextTab
    {
        get => _textTab;
        private set => SetProperty(ref _textTab, value);
    }

    /// <summary>
    /// Opens <paramref name="path"/>'s entity into the preview: files are CLASSIFIED
    /// FIRST (<see cref="FilePreviewClassifier"/> — binaries short-circuit to a
    /// placeholder before anything is loaded), folders EXPOSE their listing.
    /// Clicking the ALREADY-displayed entity toggles the preview closed.
    /// </summary>
    public void OpenEntity(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return;

        // Toggle: the SAME entity clicked again closes the preview instead of reloading.
        if (IsActive && _currentPath != null
            && string.Equals(_currentPath, path, StringComparison.OrdinalIgnoreCase))
        {
            RequestClose();
            return;
        }

        // Runs while Kind still describes the previous entity, because SaveIfDirtyText only saves
        // when Kind is Text; after Kind changes, the old buffer could no longer be saved.
        SaveIfDirtyText();
        // Clear the previously-loaded entity state BEFORE the loads.
        TextTab = null;
        PreviewImageSource = null;
        FolderChildren.Clear();
        StatusMessage = null;
        IdeaNotepad = null;
        _openIdeaName = null;
        DisposeArchivedChat();

        _currentPath = path;
        // Set before LoadTextEntity, which uses EntityName as the editor tab title.
        EntityName = DeriveEntityName(path);

        var result = FilePreviewClassifier.Classify(path);
        // Kind is set before loading; a failed text or image load then demotes it to None.
        Kind = result.Kind;

        switch (result.Kind)
        {
            case PreviewKind.Text:
                LoadTextEntity(path);
                break;
            case PreviewKind.Image:
                LoadImageEntity(path);
                break;
            case PreviewKind.Folder:
                LoadFolderChildren(path);
                break;
            default:
                // Binary — SHORT non-intrusive placeholder, NO file read attempt.
                StatusMessage = result.Message;
                break;
        }

        // Set even for binaries and failed loads so the status message shows; clicking the same
        // path again then closes it.
        IsActive = true;
    }

    /// <summary>
    /// Previews an IDEA from the shared ideas <paramref name="notepad"/> — the
    /// SAME instance the notepad edits, never a copy. Toggle: the same idea
    /// clicked again closes the preview.
    /// </summary>
    public void ShowIdea(NotepadViewModel? notepad, string? noteName)
    {
        if (notepad == null || string.IsNullOrEmpty(noteName))
            return;
        // The toggle needs the same notepad instance and an exact, case-sensitive name.
        if (IsActive && _kind == PreviewKind.Idea
            && ReferenceEquals(_ideaNotepad, notepad)
            && string.Equals(_openIdeaName, noteName, StringComparison.Ordinal))
        {
            RequestClose();
            return;
        }

        SaveIfDirtyText();
        TextTab = null;
        PreviewImageSource = null;
        FolderChildren.Clear();
        StatusMessage = null;
        // Cleared so a following OpenEntity of any path loads instead of toggling.
        _currentPath = null;
        DisposeArchivedChat();

        IdeaNotepad = notepad;
        EntityName = noteName;
        Kind = PreviewKind.Idea;
        // Fixed at open: the header follows SelectedNote changes, but the toggle still compares
        // against this name.
        _openIdeaName = noteName;
        IsActive = true;
    }

    /// <summary>
    /// Previews an IMPORTED ARCHIVED CHAT through the read-only
    /// <see cref="ArchiveChatPreviewViewModel"/>. The SAME chat clicked again
    /// closes the preview; a DIFFERENT chat DISPOSES its predecessor before
    /// resetting every other loaded-state group.
    /// </summary>
    public bool OpenArchivedChat(ArchiveChatPreviewViewModel? archived, string? chatId, string? title)
    {
        if (archived == null || string.IsNullOrEmpty(chatId))
            return false;
        if (IsActive && _kind == PreviewKind.ArchivedChat
            && string.Equals(_openArchivedChatId, chatId, StringComparison.OrdinalIgnoreCase))
        {
            RequestClose();
            // False on both rejected input and a toggle close; true only when a chat was opened.
            return false;
        }

        SaveIfDirtyText();
        TextTab = null;
        PreviewImageSource = null;
        FolderChildren.Clear();
        StatusMessage = null;
        IdeaNotepad = null;
        _openIdeaName = null;
        _currentPath = null;
        // DisposeArchivedChat is not used here because it would dispose the incoming view when the
        // same instance is passed again.
        if (!ReferenceEquals(_archivedChat, archived))
            _archivedChat?.Dispose();
        ArchivedChat = archived;
        EntityName = title;
        Kind = PreviewKind.ArchivedChat;
        _openArchivedChatId = chatId;
        IsActive = true;
        return true;
    }

    /// <summary>Drops the live archived chat view and disposes it.</summary>
    private void DisposeArchivedChat()
    {
        _archivedChat?.Dispose();
        ArchivedChat = null;
        _openArchivedChatId = null;
    }

    /// <summary>
    /// Explicit SAVE of the editable text buffer back to disk (load→edit→save).
    /// Images and folders are read-only and are never saved.
    /// </summary>
    public void Save()
    {
        var tab = TextTab;
        if (Kind != PreviewKind.Text || tab == null || tab.FilePath == null)
            return;
        try
        {
            File.WriteAllText(tab.FilePath, tab.Content);
            // Marked saved only after a successful write, so a failed write leaves the tab dirty
            // and the next open or close tries the save again.
            tab.MarkSaved();
        }
        catch (Exception ex)
        {
            // The exception is not rethrown, so a caller such as RequestClose continues and
            // unloads the tab afterwards.
            MessageBox.Show($"Failed to save: {ex.Message}", "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// CLOSE: a dirty text buffer is saved FIRST (so an accidental close never
    /// loses an in-flight edit), ALL preview content is unloaded, and the
    /// preview collapses.
    /// </summary>
    public void RequestClose()
    {
        SaveIfDirtyText();
        // Flushes the shared notepad's pending autosave before it is detached.
        _ideaNotepad?.FlushAutoSave();
        TextTab = null;
        PreviewImageSource = null;
        FolderChildren.Clear();
        StatusMessage = null;
        _openIdeaName = null;
        IdeaNotepad = null; // detaches the SHARED notepad
        DisposeArchivedChat();
        EntityName = null;
        // Reset only after SaveIfDirtyText, which needs Kind still set to Text.
        Kind = PreviewKind.None;
        _currentPath = null;
        IsActive = false;
    }

    private void SaveIfDirtyText()
    {
        if (Kind == PreviewKind.Text && TextTab is { HasUnsavedChanges: true })
            Save();
    }

    private void LoadTextEntity(string path)
    {
        var tab = new SubTab(SubTabType.FileEditor, EntityName ?? Path.GetFileName(path), path, null);
        try
        {
            tab.Content = File.ReadAllText(path);
            // Content is assigned before MarkSaved, so a freshly loaded buffer does not count as
            // unsaved.
            tab.MarkSaved();
            TextTab = tab;
        }
        catch (Exception ex)
        {
            // Switching Kind to None keeps Save and SaveIfDirtyText from acting, and TextTab stays
            // null.
            Kind = PreviewKind.None;
            StatusMessage = "Cannot read file: " + ex.Message;
        }
    }

    private void LoadImageEntity(string path)
    {
        // Load fully into memory from a shared-read stream and freeze, so the
        // file is never held locked by the preview.
        try
        {
            var image = new BitmapImage();
            // ReadWrite sharing lets the image open even while another process has it open for
            // writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                image.BeginInit();
                // OnLoad decodes everything during EndInit, so the stream can be disposed right
                // afterwards; Freeze makes the bitmap immutable.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                PreviewImageSource = image;
            }
        }
        catch (Exception ex)
        {
            Kind = PreviewKind.None;
            StatusMessage = "Cannot load image: " + ex.Message;
        }
    }

    private void LoadFolderChildren(string path)
    {
        foreach (var child in FileNode.EnumerateChildren(path))
            FolderChildren.Add(child);
    }

    /// <summary>Entity name = the bare file/folder name (trailing separators
    /// handled); falls back to the path.</summary>
    private static string DeriveEntityName(string path)
    {
        // For example, "C:\docs\" trims to "C:\docs" and gives "docs"; "C:\" trims to "C:", which
        // has no file name, so the full path is shown.
        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = Path.GetFileName(trimmed);
        return string.IsNullOrEmpty(name) ? path : name;
    }
}
