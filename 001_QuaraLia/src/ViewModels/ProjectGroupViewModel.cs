/*
 * Groups a project's chat tabs into one sidebar entry and derives badge, busy and active flags
 * from them. The aggregates are not cached: each read scans Members, so the group must raise
 * change notifications for bindings to re-read them. SetMembers replaces the whole list, moving
 * the PropertyChanged subscriptions from the old tabs to the new ones. Member changes are then
 * relayed as notifications on the aggregates that depend on them. Dispose detaches every handler
 * and empties the list.
 */
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using QuaraLia.Infrastructure;
using QuaraLia.Models;

namespace QuaraLia.ViewModels
{
    /// <summary>
    /// One project's chats, rendered as a single collapsible sidebar group.
    /// Aggregates are projections over <see cref="Members"/>.
    /// </summary>
    public sealed class ProjectGroupViewModel : ViewModelBase, System.IDisposable
    {
        public System.Collections.ObjectModel.ObservableCollection<SubTab> Members { get; } = new();

        /// <summary>
        /// Holds exactly the tabs this group attached a handler to, so detaching iterates this set
        /// rather than Members, which callers can edit through its public getter.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<SubTab> _subscribed = new();

        public ProjectGroupViewModel(string projectKey, string displayName)
        {
            ProjectKey = projectKey;
            DisplayName = displayName;
        }

        public string ProjectKey { get; }
        public string DisplayName { get; private set; }

        public int ChatCount => Members.Count;
        public bool HasMultipleChats => Members.Count > 1;

        public bool IsBusy => Members.Any(m => m.IsWorking);
        /// <summary>
        /// Counts tabs rather than messages. For example, with one Unread tab, one Done tab and one
        /// tab that is only working, the badge is 2.
        /// </summary>
        public int UnreadBadge => Members.Count(IsAttention);
        public bool HasUnread => UnreadBadge > 0;

        public bool ContainsActiveChat => Members.Any(m => m.IsActive);

        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

        private bool _isInFolder;
        public bool IsInFolder { get => _isInFolder; set => SetProperty(ref _isInFolder, value); }

        // Badge = things that want the user's eyes.
        private static bool IsAttention(SubTab t) =>
            t.NeedsAttention
            || t.IndicatorState == TabIndicatorState.Unread
            || t.IndicatorState == TabIndicatorState.Done
            || t.IndicatorState == TabIndicatorState.Failed;

        public void SetDisplayName(string displayName)
        {
            // An equal name raises no notification.
            if (DisplayName == displayName) return;
            DisplayName = displayName;
            OnPropertyChanged(nameof(DisplayName));
        }

        public void SetMembers(System.Collections.Generic.IReadOnlyList<SubTab> members)
        {
            // Detach the old tabs before clearing, so a tab that leaves the group no longer raises
            // events into it.
            foreach (var m in _subscribed) m.PropertyChanged -= OnMemberPropertyChanged;
            _subscribed.Clear();
            Members.Clear();
            foreach (var m in members)
            {
                Members.Add(m);
                m.PropertyChanged += OnMemberPropertyChanged;
                _subscribed.Add(m);
            }
            // The whole list changed, so any aggregate may have changed, including ChatCount,
            // which member events never refresh.
            RaiseAllAggregates();
        }

        /// <summary>
        /// Maps a member property to the aggregates that read it; other property names are ignored.
        /// NeedsAttention and IndicatorState both feed IsAttention, so both refresh the badge and
        /// HasUnread.
        /// </summary>
        private void OnMemberPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(SubTab.IsWorking):            OnPropertyChanged(nameof(IsBusy));            break;
                case nameof(SubTab.NeedsAttention):
                case nameof(SubTab.IndicatorState):       OnPropertyChanged(nameof(UnreadBadge)); OnPropertyChanged(nameof(HasUnread)); break;
                case nameof(SubTab.IsActive):             OnPropertyChanged(nameof(ContainsActiveChat)); break;
            }
        }

        private void RaiseAllAggregates()
        {
            OnPropertyChanged(nameof(ChatCount));
            OnPropertyChanged(nameof(HasMultipleChats));
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(UnreadBadge));
            OnPropertyChanged(nameof(HasUnread));
            OnPropertyChanged(nameof(ContainsActiveChat));
        }

        /// <summary>
        /// Detaches handlers and empties the list without raising aggregate notifications.
        /// </summary>
        public void Dispose()
        {
            foreach (var m in _subscribed) m.PropertyChanged -= OnMemberPropertyChanged;
            _subscribed.Clear();
            Members.Clear();
        }
    }
}
