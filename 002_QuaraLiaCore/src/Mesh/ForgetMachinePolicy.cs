namespace QuaraLia.Core.Mesh;

/// <summary>
/// Canonical wording + guard rules for forgetting a paired host.
/// Pure logic — no clock, no RNG, no IO — so the destructive-button copy and guards
/// are unit-testable and can't drift between the confirm path and the button label.
/// Only this host's own row is refused; every other host is forgettable.
/// </summary>
public static class ForgetMachinePolicy
{
    /// <summary>
    /// Forget is hidden/refused only for Alino's own control-plane row (the supervision
    /// self-entry) — the one surface that won't offer "cut me off".
    /// </summary>
    public static bool CanForget(bool isSelf) => !isSelf;

    /// <summary>
    /// True when forgetting must go through an extra explicit confirm because the host
    /// is currently ONLINE (see <see cref="BuildOnlineConfirmation"/>).
    /// </summary>
    public static bool RequiresOnlineConfirmation(bool isOnline) => isOnline;

    /// <summary>The standard "cut off a host" confirm text (host is not online).</summary>
    public static string BuildStandardConfirmation(string machineName)
        => "This cuts " + Describe(machineName) + " off immediately — its enrollment is revoked. "
           + "To rejoin, it must obtain a NEW pairing code AND owner approval.";

    /// <summary>
    /// The distinct "link is LIVE — cut it off now?" text shown instead of
    /// <see cref="BuildStandardConfirmation"/> when the row is online. A second explicit,
    /// harder confirm naming the consequence (the live link drops mid-work).
    /// </summary>
    public static string BuildOnlineConfirmation(string machineName)
        => Describe(machineName) + " is currently ONLINE. Forgetting it now cuts it off "
           + "immediately — revoking its token AND dropping its live connection mid-work. "
           + "To rejoin, it must obtain a NEW pairing code AND owner approval.";

    /// <summary>The decline destructive-confirm text — same severity as forget.</summary>
    public static string BuildDeclineConfirmation(string machineName)
        => "This declines " + Describe(machineName) + " and cuts it off immediately. To attempt "
           + "joining again, it must obtain a NEW pairing code AND owner approval.";

    /// <summary>
    /// All three confirmation texts use this fallback, so a blank or whitespace name reads the same
    /// everywhere. For example, "  " gives "This cuts this machine off immediately…" rather than a
    /// gap in the sentence.
    /// </summary>
    private static string Describe(string machineName)
        => string.IsNullOrWhiteSpace(machineName) ? "this machine" : machineName;
}
