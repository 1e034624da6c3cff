namespace QuaraLia.Core.Models;

public enum CommitOrigin
{
    UserManual,
    UserAllInOne,
    UserChatAction,
    TeamAuto
}
