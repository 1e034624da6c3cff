namespace QuaraLia.ViewModels;

/// <summary>An account operation that stops the running chats (see AccountOperationSubChatNotice).</summary>
public enum AccountOperationKind
{
    Switch,
    Relogin,
    AddAccount
}
