namespace QuaraLia.Core.Services;

/// <summary>
/// <para>Pure availability adapter over the <c>.rollback</c> stash an auto-rollback
/// daemon reads to decide whether to restore.</para>
/// <para><b>This class is deliberately side-effect-free.</b> It does not restore,
/// revert, or touch any file: it only <i>reports availability</i> from observed facts
/// the caller supplies:
/// <list type="bullet">
/// <item><description><c>nestedStashPresentNonEmpty</c> / <c>flatStashPresentNonEmpty</c>
/// &#8212; the canonical nested stash and the legacy parent-level stash, respectively,
/// are present and non-empty;</description></item>
/// <item><description><c>consumedSentinelPresent</c> &#8212; a sentinel marks the stash
/// as already restored, so it must NOT be restored again.</description></item>
/// </list></para>
/// <para><b>The pure function</b> maps the inputs to a <see cref="StashAvailability"/>:
/// absent when neither location holds a stash, consumed when a stash exists but the
/// sentinel marks it already restored, otherwise usable. The daemon auto-detector calls
/// <see cref="EvaluateAutoRestorable"/>, which accepts only the nested stash;
/// <see cref="Evaluate"/> accepts either. Example mapping:</para>
/// <code>
///   Evaluate:               (nested || parent) &amp;&amp; !consumed =&gt; Usable
///                           (nested || parent) &amp;&amp;  consumed =&gt; Consumed
///                           else                             =&gt; Absent
///   EvaluateAutoRestorable: same, with parent treated as false
/// </code>
/// </summary>
public static class MacNodeStashInspector
{
    /// <summary>
    /// The pure stash-availability rule: either the nested or the parent stash makes a
    /// stash present; the consumed sentinel then decides between usable and consumed.
    /// </summary>
    /// <returns><see cref="StashAvailability.Absent"/> when no stash is present in either
    /// location; <see cref="StashAvailability.Consumed"/> when the stash is present but
    /// stamped as already restored (must not be restored again); otherwise
    /// <see cref="StashAvailability.Usable"/>.</returns>
    public static StashAvailability Evaluate(
        bool nestedStashPresentNonEmpty,
        bool flatStashPresentNonEmpty,
        bool consumedSentinelPresent)
    {
        // Absent is tested first, so a consumed sentinel with no stash present reports Absent.
        // Example: EvaluateAutoRestorable(false, true, false) is Absent, while Evaluate(false,
        // true, false) is Usable.
        if (!nestedStashPresentNonEmpty && !flatStashPresentNonEmpty)
        {
            return StashAvailability.Absent;
        }
        // The sentinel outranks presence: a stash already restored must not be restored again,
        // even while its files remain.
        if (consumedSentinelPresent)
        {
            return StashAvailability.Consumed;
        }
        // Usable requires at least one stash location and no sentinel.
        return StashAvailability.Usable;
    }

    /// <summary>
    /// Daemon auto-restore wrapper: only the nested canonical path is accepted, with
    /// the consumed sentinel still stamping the stash as already restored.
    /// </summary>
    public static StashAvailability EvaluateAutoRestorable(
        bool nestedStashPresentNonEmpty,
        bool flatStashPresentNonEmpty,
        bool consumedSentinelPresent)
    {
        // Preserve a parent-only caller in the existing direct Evaluate contract;
        // the daemon wrapper uses nested presence exclusively for auto-restore.
        return Evaluate(nestedStashPresentNonEmpty, flatStashPresentNonEmpty: false, consumedSentinelPresent);
    }
}
