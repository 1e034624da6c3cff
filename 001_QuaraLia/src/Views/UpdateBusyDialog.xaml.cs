using System.Windows;
namespace QuaraLia.Views;
/// <summary>
/// Result of the update-while-busy dialog.
/// </summary>
public enum UpdateBusyChoice
{
    /// <summary>Keep working; updates apply on next launch.</summary>
    Defer,
    /// <summary>Update right now: cancel any pause and close the app.</summary>
    UpdateNow,
    /// <summary>Never mind for now; cancel any pending pause.</summary>
    Later
}
