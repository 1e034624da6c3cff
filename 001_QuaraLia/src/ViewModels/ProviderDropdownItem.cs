namespace QuaraLia.ViewModels;

/// <summary>
/// One item the provider dropdown renders. Selectable items are the brains
/// the user can pick; disabled items stay in the list with a status line so the
/// user sees what exists but is not currently available.
/// </summary>
public record ProviderDropdownItem(
    string Id,
    string DisplayName,
    bool IsSelectable = true,
    string? DisabledReason = null)
{
    /// <summary>
    /// Used as DisabledReason for an item that stays listed but can't be picked because Settings
    /// turned it off.
    /// </summary>
    public const string ReasonDisabledInSettings = "Disabled in Settings";
}
