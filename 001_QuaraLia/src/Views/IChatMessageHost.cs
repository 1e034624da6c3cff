using QuaraLia.ViewModels;

namespace QuaraLia.Views;

/// <summary>
/// The control that hosts chat message cards (ChatControl): the cards' action buttons (reply,
/// quote, save to notepad, bookmark, heart) report to it, and it can make them inert.
/// </summary>
public interface IChatMessageHost
{
    bool ActionsInert { get; }
    void RaiseReply(MessageViewModel message);
    void RaiseInsertQuote(MessageViewModel message, string selectedText);
    void RaiseSaveToNotepad(MessageViewModel message);
    void RaiseBookmarkToggled();
    void RaiseHeartToggled();
}
