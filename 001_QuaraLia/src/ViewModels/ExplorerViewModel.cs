using System.Collections.ObjectModel;
using QuaraLia.Infrastructure;
using QuaraLia.Models;

namespace QuaraLia.ViewModels;

/// <summary>
/// The project explorer: the project folder's tree, and the preview request a click on an entry
/// (or the Preview button) raises for the shared preview panel.
/// </summary>
public class ExplorerViewModel : ViewModelBase
{
    private string? _rootPath;

    public ExplorerViewModel()
    {
        PreviewCommand = new RelayCommand(p => { if (p is FileNode { IsPlaceholder: false } node) OnPreviewEntity?.Invoke(node); });
    }

    /// <summary>An entry was chosen for preview.</summary>
    public event Action<FileNode>? OnPreviewEntity;

    public ObservableCollection<FileNode> RootNodes { get; } = new();

    public RelayCommand PreviewCommand { get; }

    /// <summary>The folder the tree shows; setting it reloads the tree.</summary>
    public string? RootPath
    {
        get => _rootPath;
        set
        {
            if (!SetProperty(ref _rootPath, value)) return;
            RootNodes.Clear();
            if (string.IsNullOrEmpty(value)) return;
            foreach (var node in FileNode.EnumerateChildren(value)) RootNodes.Add(node);
        }
    }
}
