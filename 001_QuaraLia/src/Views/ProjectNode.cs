/*
 * Tree node that wraps a ProjectInfo for display, adding a child list, a nesting depth and an
 * expansion flag that raises change notification. Name, path and other fields are read straight
 * from the wrapped project. Changes to the project's IsMissing are re-raised as this node's own
 * IsMissing change.
 */
using System.Collections.Generic;
using System.ComponentModel;
using QuaraLia.Core.Models;

namespace QuaraLia.Views;

public class ProjectNode : INotifyPropertyChanged
{
    private bool _isExpanded;

    public ProjectInfo Project { get; }
    public List<ProjectNode> Children { get; } = new();
    public int Depth { get; }

    public bool IsExpanded
    {
        get => _isExpanded;
        // Notifies only on a real change, so setting the same value raises nothing.
        set { if (_isExpanded == value) return; _isExpanded = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded))); }
    }

    /// <summary>
    /// Both are read from a plain list, so adding children raises no change notification for them.
    /// </summary>
    public bool HasChildren => Children.Count > 0;
    public int ChildCount => Children.Count;

    public string Name => Project.Name;
    public string Path => Project.Path;
    public string TechStack => Project.TechStack;
    public bool IsMissing => Project.IsMissing;
    public ProjectType Type => Project.Type;

    public ProjectNode(ProjectInfo project, int depth)
    {
        Project = project;
        Depth = depth;
        // The weak event manager lets the project be observed without holding a strong reference
        // to this node.
        PropertyChangedEventManager.AddHandler(project, OnProjectPropertyChanged, nameof(ProjectInfo.IsMissing));
    }

    private void OnProjectPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMissing)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
