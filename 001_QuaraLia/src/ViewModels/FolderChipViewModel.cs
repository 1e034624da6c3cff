using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using QuaraLia.Core.Models;
using QuaraLia.Infrastructure;
using QuaraLia.Models;

namespace QuaraLia.ViewModels;

/// <summary>
/// A collapsible chat-strip folder.
///
/// <para>
/// <see cref="Members"/> is DERIVED on refresh, never stored. Folder membership
/// is a property of the child (<see cref="SubTab.ChatFolderId"/>), so a stored
/// list would be a second source of truth that goes stale the moment a chat is
/// spawned or closed. Callers rebuild it and push the result through
/// <see cref="SetMembers"/>.
/// </para>
///
/// <para>
/// The aggregates (<see cref="IsBusy"/>, <see cref="UnreadBadge"/>,
/// <see cref="ContainsActiveChat"/>) are recomputed off the members' own change
/// notifications: a member finishing a turn updates the folder's spinner /
/// unread badge without anyone having to pull.
/// </para>
/// </summary>
public sealed class FolderChipViewModel : ViewModelBase, IDisposable
{
    private readonly ChatTabFolder _folder;
    private bool _isDropHighlighted;

    // Members we subscribed to, so Dispose can detach and a re-assignment never
    // double-subscribes.
    private readonly HashSet<SubTab> _subscribed = new();

    /// <summary>Top-level chats currently in this folder, in strip order.</summary>
    public ObservableCollection<SubTab> Members { get; } = new();

    /// <summary>
    /// The chip holds the folder by reference, so Name and IsExpanded always read the current
    /// persisted values.
    /// </summary>
    public FolderChipViewModel(ChatTabFolder folder)
    {
        _folder = folder ?? throw new ArgumentNullException(nameof(folder));
    }

    /// <summary>The persisted folder this chip is bound to.</summary>
    public ChatTabFolder Folder => _folder;

    /// <summary>Stable id — the value stamped into <see cref="SubTab.ChatFolderId"/>.</summary>
    public string FolderId => _folder.Id;

    public string Name => _folder.Name;

    /// <summary>How many chats the header advertises. Member-derived, not stored.</summary>
    public int ChatCount => Members.Count;

    /// <summary>
    /// True while ANY member is working — drives the collapsed chip's spinner so
    /// a background chat still shows activity.
    /// </summary>
    public bool IsBusy => Members.Any(static m => m.IsWorking);

    /// <summary>Unread / needs-attention members.</summary>
    public int UnreadBadge => Members.Count(static m => IsAttention(m));

    public bool HasUnread => UnreadBadge > 0;

    /// <summary>True when the live active chat lives inside this folder.</summary>
    public bool ContainsActiveChat => Members.Any(static m => m.IsActive);

    /// <summary>
    /// Mirrors the persisted <see cref="ChatTabFolder.IsExpanded"/> bit. The chip
    /// reads this directly — never a UI-local copy — so the folder renders from
    /// the same state that is persisted.
    /// </summary>
    public bool IsExpanded => Folder.IsExpanded;

    /// <summary>Visual feedback while a drag hovers this chip.</summary>
    public bool IsDropHighlighted
    {
        get => _isDropHighlighted;
        set => SetProperty(ref _isDropHighlighted, value);
    }

    /// <summary>
    /// Done and Failed count toward the badge as well as Unread, so a finished background turn
    /// stays flagged until its indicator changes.
    /// </summary>
    private static bool IsAttention(SubTab t)
        => t.NeedsAttention
           || t.IndicatorState == TabIndicatorState.Unread
           || t.IndicatorState == TabIndicatorState.Done
           || t.IndicatorState == TabIndicatorState.Failed;

    /// <summary>
    /// Replaces the member set with <paramref name="members"/> (in display order)
    /// and re-subscribes to their change notifications. Every folder MUST be
    /// reached through this refresh so the aggregates cannot go stale; the caller
    /// is responsible for passing members derived from the strip, not a stored
    /// list.
    /// </summary>
    public void SetMembers(IReadOnlyList<SubTab> members)
    {
        // Handlers are detached from the previous members first, so a chat that left the folder no
        // longer raises this chip's aggregates.
        foreach (var old in _subscribed)
        {
            old.PropertyChanged -= OnMemberPropertyChanged;
        }
        _subscribed.Clear();
        Members.Clear();

        // members must not be null; pass an empty list to empty the folder.
        foreach (var member in members)
        {
            Members.Add(member);
            member.PropertyChanged += OnMemberPropertyChanged;
            _subscribed.Add(member);
        }

        // ChatCount has no other change notification, and the whole set may have changed, so every
        // aggregate is raised here.
        RaiseAllAggregates();
    }

    /// <summary>
    /// Pokes the chip's name binding after a rename. <see cref="ChatTabFolder.Name"/>
    /// is a plain persisted property, so the chip must be told to re-read it.
    /// </summary>
    public void RefreshName() => OnPropertyChanged(nameof(Name));

    /// <summary>
    /// Pokes the expanded bindings after the persisted flag changed elsewhere.
    /// </summary>
    public void RefreshExpanded() => OnPropertyChanged(nameof(IsExpanded));

    private void OnMemberPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these properties feed an aggregate. Any other name, including a null "all
        // properties" notification, is ignored.
        switch (e.PropertyName)
        {
            case nameof(SubTab.IsWorking):
                OnPropertyChanged(nameof(IsBusy));
                break;
            // Both feed IsAttention, so a change to either can move the badge count and the
            // HasUnread flag.
            case nameof(SubTab.NeedsAttention):
            case nameof(SubTab.IndicatorState):
                OnPropertyChanged(nameof(UnreadBadge));
                OnPropertyChanged(nameof(HasUnread));
                break;
            case nameof(SubTab.IsActive):
                OnPropertyChanged(nameof(ContainsActiveChat));
                break;
        }
    }

    private void RaiseAllAggregates()
    {
        OnPropertyChanged(nameof(ChatCount));
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(UnreadBadge));
        OnPropertyChanged(nameof(HasUnread));
        OnPropertyChanged(nameof(ContainsActiveChat));
    }

    public void Dispose()
    {
        // Detaching lets members that outlive this chip release it. The chip can still be reused
        // through a later SetMembers.
        foreach (var member in _subscribed)
        {
            member.PropertyChanged -= OnMemberPropertyChanged;
        }
        _subscribed.Clear();
        Members.Clear();
    }
}
