namespace QuaraLia;

/// <summary>What a machine reports about its Claude account sign-in.</summary>
public enum AccountState
{
    NotAsked,
    SignedIn,
    SignedInNameUnknown,
    NotSignedIn,
    Unreadable,
    CannotReport
}
