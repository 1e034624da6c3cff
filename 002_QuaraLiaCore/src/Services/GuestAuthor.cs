namespace QuaraLia.Core.Services;

/// <summary>Who wrote an entry of a guest link's feed.</summary>
public enum GuestAuthor
{
    Guest,
    Owner,
    Assistant,
    Secretary,
}
