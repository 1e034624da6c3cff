using System.Collections.ObjectModel;
using System.IO;
using QuaraLia.Infrastructure;

namespace QuaraLia.Models;

/// <summary>
/// A file or folder in the explorer tree. A folder's children load when it is first expanded;
/// until then it holds one placeholder child so the tree shows it as expandable.
/// </summary>
public class FileNode : ViewModelBase
{
    private bool _isExpanded;
    private bool _loaded;

    public FileNode(string fullPath, bool isDirectory)
    {
        FullPath = fullPath;
        IsDirectory = isDirectory;
        Name = Path.GetFileName(fullPath.TrimEnd('\\', '/')) is { Length: > 0 } name ? name : fullPath;
        if (isDirectory) Children.Add(Placeholder());
    }

    private FileNode()
    {
        FullPath = "";
        Name = "";
        IsPlaceholder = true;
    }

    public string Name { get; }
    public string FullPath { get; }
    public bool IsDirectory { get; }
    public bool IsPlaceholder { get; }
    public ObservableCollection<FileNode> Children { get; } = new();

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (!SetProperty(ref _isExpanded, value) || !value || _loaded || !IsDirectory) return;
            _loaded = true;
            Children.Clear();
            foreach (var child in EnumerateChildren(FullPath)) Children.Add(child);
        }
    }

    private static FileNode Placeholder() => new();

    /// <summary>
    /// The entries of a folder, folders first, each group by name; hidden entries are skipped and
    /// an unreadable folder gives nothing.
    /// </summary>
    public static IEnumerable<FileNode> EnumerateChildren(string path)
    {
        List<FileNode> nodes = new();
        try
        {
            var dir = new DirectoryInfo(path);
            foreach (var d in dir.EnumerateDirectories().Where(d => !d.Attributes.HasFlag(FileAttributes.Hidden)).OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
                nodes.Add(new FileNode(d.FullName, true));
            foreach (var f in dir.EnumerateFiles().Where(f => !f.Attributes.HasFlag(FileAttributes.Hidden)).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                nodes.Add(new FileNode(f.FullName, false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder shows as empty.
        }
        return nodes;
    }
}
