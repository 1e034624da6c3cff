namespace QuaraLia.Core.Models;

public enum InboxSourceKind
{
    TeamQuestion,
    Escalation,
    SubChatCompletion,
    Chat
}
