/*
 * Wraps a ProjectInfo for a flat, indented list, recording its depth and its own child nodes. Only
 * IsExpanded and IsMissing raise change notifications. Children is a plain list, so HasChildren
 * and ChildCount never notify when nodes are added.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using QuaraLia.Core.Models;

namespace QuaraLia.Views;

/// <summary>
/// Flat rendering node - owns its model, exposes expansion state, and subscribes to the
/// underlying ProjectInfo so IsMissing changes raise a property change on this wrapper.
/// </summary>
public class ProjectNode : INotifyPropertyChanged
{
    public ProjectInfo Project { get; }
    public List<ProjectNode> Children { get; } = new();
    public int Depth { get; }

    private bool _isExpanded;
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Assigning the current value returns early, so no redundant notification is raised.
            if (_isExpanded == value) return;
            _isExpanded = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
        }
    }

    public bool HasChildren => Children.Count > 0;
    public int ChildCount => Children.Count;
    public string Name => Project.Name;
    public string Path => Project.Path;
    public string TechStack => Project.TechStack;
    public bool IsMissing => Project.IsMissing;

    public ProjectNode(ProjectInfo project, int depth)
    {
        Project = project;
        Depth = depth;
        // PropertyChangedEventManager subscribes weakly and filters to IsMissing, so the model
        // does not keep this node alive.
        PropertyChangedEventManager.AddHandler(project, OnProjectPropertyChanged, nameof(ProjectInfo.IsMissing));
    }

    private void OnProjectPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The event is always re-raised under this wrapper's IsMissing name, so bindings to the
        // node refresh.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMissing)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
