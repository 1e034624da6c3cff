/*
 * Maps each account operation kind to the fixed notice shown for a sub-chat it stopped; each
 * notice says the sub-chat will not resume.
 */
namespace QuaraLia.ViewModels;

/// <summary>
/// Boss-facing notice for a sub-chat stopped by a login-session change.
/// </summary>
public static class AccountOperationSubChatNotice
{
    /// <summary>
    /// Only Switch, Relogin and AddAccount have text; any other value, such as a cast integer,
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    public static string Format(AccountOperationKind kind) => kind switch
    {
        AccountOperationKind.Switch =>
            "Stopped by an account switch - this sub-chat will not resume.",
        AccountOperationKind.Relogin =>
            "Stopped by an account re-login - this sub-chat will not resume.",
        AccountOperationKind.AddAccount =>
            "Stopped by adding an account - this sub-chat will not resume.",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };
}
