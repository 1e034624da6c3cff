namespace QuaraLia.ViewModels;

/// <summary>A guest-link action that asks the user to confirm.</summary>
public enum GuestLinkConfirm
{
    Revoke,
    Regenerate
}
