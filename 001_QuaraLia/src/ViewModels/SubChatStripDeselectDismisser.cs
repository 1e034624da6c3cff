using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace QuaraLia.ViewModels;

/// <summary>
/// When a strip sub-chat is deselected, the drawer would otherwise be left empty.
/// This arms, per clicked item, a one-shot watcher on the panel's selection: while the
/// panel's selection is that exact item the watcher stays armed; once the selection
/// changes to anything else it disarms and fires <c>dismiss</c> only if
/// <c>shouldDismiss()</c> returns true.
/// </summary>
public sealed class SubChatStripDeselectDismisser
{
    // Keyed per item so arming a new click for an item supersedes + unsubscribes that
    // item's PREVIOUS watcher. At most one armed watcher per item.
    private readonly Dictionary<SubChatItemViewModel, Entry> _entries = new();

    public void Arm(SubChatPanelViewModel panel, SubChatItemViewModel item,
        Func<bool> shouldDismiss, Action dismiss)
    {
        if (panel == null) throw new ArgumentNullException(nameof(panel));
        if (item == null) throw new ArgumentNullException(nameof(item));
        if (shouldDismiss == null) throw new ArgumentNullException(nameof(shouldDismiss));
        if (dismiss == null) throw new ArgumentNullException(nameof(dismiss));

        // Re-arming the same item supersedes its previous watcher — unsubscribe it first.
        if (_entries.Remove(item, out var previous))
            previous.Panel.PropertyChanged -= previous.Handler;

        // Declared before assignment so the lambda can unsubscribe itself.
        PropertyChangedEventHandler? handler = null;
        handler = (_, e) =>
        {
            if (e.PropertyName != nameof(SubChatPanelViewModel.SelectedItem))
                return;

            // The item is selected (again) — keep watching.
            if (ReferenceEquals(panel.SelectedItem, item))
                return;

            // Unsubscribe and drop the entry before calling out, so the watcher fires at most once
            // even if dismiss changes the selection again.
            panel.PropertyChanged -= handler;
            _entries.Remove(item);

            // The selection moved away from this item: dismiss only if shouldDismiss
            // agrees; otherwise no-op.
            if (shouldDismiss())
                dismiss();
        };

        // The panel is stored with the handler so Disarm can detach from the panel it was armed
        // on.
        _entries[item] = new Entry(panel, handler!);
        panel.PropertyChanged += handler;
    }

    /// <summary>
    /// Drops this item's pending deselect watcher WITHOUT dismissing.
    /// </summary>
    public void Disarm(SubChatItemViewModel item)
    {
        // Unlike Arm, a null item is tolerated here.
        if (item == null) return;
        if (_entries.Remove(item, out var entry))
            entry.Panel.PropertyChanged -= entry.Handler;
    }

    public void DisarmAll()
    {
        // Detach every handler first, then clear, since the dictionary cannot be modified while
        // enumerating it.
        foreach (var entry in _entries.Values)
            entry.Panel.PropertyChanged -= entry.Handler;
        _entries.Clear();
    }

    private readonly struct Entry
    {
        public Entry(SubChatPanelViewModel panel, PropertyChangedEventHandler handler)
        {
            Panel = panel;
            Handler = handler;
        }
        public SubChatPanelViewModel Panel { get; }
        public PropertyChangedEventHandler Handler { get; }
    }
}
