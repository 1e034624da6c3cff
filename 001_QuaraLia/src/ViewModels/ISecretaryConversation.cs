using System.Collections.ObjectModel;
using System.ComponentModel;

namespace QuaraLia.ViewModels;

/// <summary>
/// The Secretary's conversation for one chat, as its tab shows it: the transcript, whether a
/// send is in flight, which cognit acts (or that it fell back to Claude), and sending.
/// </summary>
public interface ISecretaryConversation : INotifyPropertyChanged
{
    ObservableCollection<MessageViewModel> Messages { get; }
    bool IsBusy { get; }
    bool FellBackToClaude { get; }
    string? ActingCognitDisplayName { get; }
    Task SendAsync(string text);
}
