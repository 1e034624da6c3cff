namespace QuaraLia.Core.Models;

public enum MessageAuthorKind
{
    Owner,
    Secretary,
    Guest,
    GuestQuestion
}
