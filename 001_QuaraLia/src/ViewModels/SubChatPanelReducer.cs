namespace QuaraLia.ViewModels;

/// <summary>
/// Single-purpose pure static class that turns a per-tab sub-chat list into the
/// <see cref="SubChatPanelSection"/> list the chat-window's
/// Sub-chats <c>ItemsControl</c> binds its <c>ItemsSource</c> to.
/// The reducer emits one section headed
/// <see cref="SubChatsSectionHeader"/>.
/// </summary>
public static class SubChatPanelReducer
{
    /// <summary>
    /// This header names the one section that BuildSections emits.
    /// </summary>
    public const string SubChatsSectionHeader = "Sub-chats";

    /// <summary>
    /// Build the per-tab <see cref="SubChatPanelSection"/> list: a single section
    /// holding every item, ordered by parent-chat bucket
    /// (<see cref="SubChatItemViewModel.ParentChatKey"/>, first-seen order) and by
    /// original order within a bucket. Returns an empty list when there are no items.
    /// </summary>
    public static IReadOnlyList<SubChatPanelSection> BuildSections(
        IReadOnlyList<SubChatItemViewModel>? items)
    {
        // Null or empty input returns no sections at all, rather than one section with no items,
        // so no header is shown.
        if (items == null || items.Count == 0) return Array.Empty<SubChatPanelSection>();

        // Single outer section: all sub-chats land under
        // "Sub-chats" regardless of Type, grouped by parent chat.
        var sorted = SubChatGroupingAggregator.GroupByParent(items, i => i.ParentChatKey)
            .SelectMany(g => g);
        // The grouped sequence is lazy. The section constructor copies it into a new
        // ObservableCollection, so the section is a snapshot. Later changes to items or to
        // ParentChatKey need a fresh BuildSections call.
        return new[] { new SubChatPanelSection(SubChatsSectionHeader, sorted) };
    }

    /// <summary>
    /// Returns the <see cref="SubChatItemViewModel"/> whose
    /// <see cref="SubChatItemViewModel.Id"/> matches <paramref name="currentSelectedId"/>.
    /// <para>
    /// Returns <see langword="null"/> when no item in
    /// <paramref name="items"/> has a matching <see cref="SubChatItemViewModel.Id"/>
    /// (un-highlighted, or stale target).
    /// </para>
    /// </summary>
    public static SubChatItemViewModel? ResolveOnChange(
        IReadOnlyList<SubChatItemViewModel>? items, string? currentSelectedId)
    {
        // A null or empty id returns null without scanning, so an empty id can never match an
        // item.
        if (items == null || items.Count == 0 || string.IsNullOrEmpty(currentSelectedId))
        {
            return null;
        }

        // The ids are compared with ordinal string equality. If two items share an id, the first
        // in list order is returned.
        return items.FirstOrDefault(i => i.Id == currentSelectedId);
    }
}

/// <summary>
/// Single-section payload for the per-tab Sub-chats <c>ItemsControl</c>.
/// <see cref="Tabs"/> is a fresh collection of the section's
/// <see cref="SubChatItemViewModel"/> items.
/// </summary>
public sealed class SubChatPanelSection
{
    public SubChatPanelSection(string header, IEnumerable<SubChatItemViewModel> tabs)
    {
        Header = header;
        // The items are copied into a new collection, so adding to or removing from the source
        // list does not change this section.
        Tabs = new System.Collections.ObjectModel.ObservableCollection<SubChatItemViewModel>(tabs);
    }

    public string Header { get; }

    public System.Collections.ObjectModel.ObservableCollection<SubChatItemViewModel> Tabs { get; }
}
