using System;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Pure, side-effect-free decision core behind the agent-report gate.
///
/// <para>The decision — "is this report allowed?" — is kept free of disk and
/// network access so it can be proven exhaustively and deterministically.
/// Every input is a value: the consent mode, whether the caller attested the
/// user's approval, what today's counter looks like, and "now".</para>
/// </summary>
public static class AgentReportConsentPolicy
{
    /// <summary>The settings.json key and its user-visible name. Single source
    /// for the refusal text so the rule, the directive and the docs cannot drift.</summary>
    public const string SettingName = "AgentReportConsent";

    /// <summary>Where the user can change it. The consent gate deliberately has
    /// NO UI control and NO tool that can change it (the setting is the sole,
    /// user-only control), and the refusal text says so explicitly.</summary>
    private const string SettingLocation =
        "settings.json (%AppData%/QuaraLia/settings.json on Windows), then restart the app";

    /// <summary>
    /// Maps the consent mode + the caller's attestation + today's counter to a
    /// decision, in a fixed order:
    /// <list type="number">
    ///   <item><description><see cref="AgentReportConsent.Never"/> refuses
    ///   regardless of the confirmation flag and regardless of the counter —
    ///   the user's master "reports stay on this machine" switch.</description></item>
    ///   <item><description>The counter cap is evaluated before consent, so a
    ///   capped attempt says "cap exceeded" rather than asking to confirm
    ///   something that would still be refused.</description></item>
    ///   <item><description>Then consent: <see cref="AgentReportConsent.Always"/>
    ///   allows unconditionally; <see cref="AgentReportConsent.Ask"/> requires
    ///   the attestation.</description></item>
    /// </list>
    /// </summary>
    public static AgentReportConsentResult Evaluate(
        AgentReportConsent mode, bool callerConfirmed,
        DateTime? counterDayUtc, int countToday, int dailyCap, DateTime nowUtc)
    {
        // Never is checked first, so neither the cap nor the confirmation flag is consulted, and
        // the refusal text never mentions a cap the user cannot use.
        if (mode == AgentReportConsent.Never)
        {
            return new AgentReportConsentResult(
                AgentReportDecision.RefusedByPolicy,
                $"Feedback reporting is disabled: the '{SettingName}' setting is set to " +
                $"{AgentReportConsent.Never}. To allow reports the user must set '{SettingName}' to " +
                $"\"{AgentReportConsent.Ask}\" or \"{AgentReportConsent.Always}\" in {SettingLocation}. " +
                "There is no UI toggle and the settings API cannot change it.");
        }

        // Example: cap 3, counter stamped yesterday with 3 gives effective 0, so the report
        // passes. Stamped today with 3 gives CapExceeded. A dailyCap of zero or less refuses every
        // report under Ask and Always.
        var effective = EffectiveCount(counterDayUtc, countToday, nowUtc);
        if (effective >= dailyCap)
        {
            return new AgentReportConsentResult(
                AgentReportDecision.CapExceeded,
                $"The daily feedback-report cap ({dailyCap} per UTC day) is already reached " +
                $"({effective} sent today). Try again after the UTC day rolls over.");
        }

        // Always reaches Allow without the flag. Ask reaches it only with the flag, and only after
        // the cap check above has passed.
        if (mode == AgentReportConsent.Ask && !callerConfirmed)
        {
            return new AgentReportConsentResult(
                AgentReportDecision.NeedsConfirmation,
                $"The '{SettingName}' setting is {AgentReportConsent.Ask}: show the user the EXACT report " +
                "text that will be sent, then re-call with the confirmation flag set once they approve. " +
                "Nothing verifies that flag — it is your word that the user saw the text. Do not set it " +
                "without asking them; if reports must never leave the machine, set 'AgentReportConsent' to " +
                $"\"{AgentReportConsent.Never}\" in {SettingLocation}.");
        }

        // Allow does not change the counter. The caller persists NextCounterState after a
        // successful submit, or the cap never advances.
        return new AgentReportConsentResult(AgentReportDecision.Allow, "Report may be submitted.");
    }

    /// <summary>
    /// The counter state to persist after a successful submit: today's UTC date
    /// with the count incremented, where "today" is the live UTC calendar day
    /// (midnight-truncated) and the count restarts at zero on a new day. Because
    /// the cap check in <see cref="Evaluate"/> compares with the same rule, this
    /// is consistent with it in all cases.
    /// </summary>
    public static AgentReportCounterState NextCounterState(DateTime? counterDayUtc, int countToday, DateTime nowUtc)
    {
        // The stamp is always rewritten to the live UTC day, even when the stored stamp is later
        // than now (clock moved back). In that case the preserved count is carried onto today's
        // date.
        var today = nowUtc.Date;
        var sameDay = EffectiveCount(counterDayUtc, countToday, nowUtc);
        // Example: stored 2 on a day before now gives (today, 1). Stored 2 today gives (today, 3).
        return new AgentReportCounterState(today, sameDay + 1);
    }

    /// <summary>
    /// The effective number of reports already sent on <paramref name="nowUtc"/>'s
    /// UTC day, treating a count stamped with an earlier date as zero. Uses "not
    /// earlier than today" rather than strict equality, so the count is preserved
    /// across a clock moved-backwards correction and only resets once the live day
    /// advances past the stored stamp.
    /// </summary>
    private static int EffectiveCount(DateTime? counterDayUtc, int countToday, DateTime nowUtc)
        => counterDayUtc is null || counterDayUtc.Value.Date < nowUtc.Date ? 0 : countToday;
}

/// <summary>
/// The persisted per-UTC-day counter as a value: the day it is stamped with and
/// how many reports were sent on that day. <see cref="AgentReportCounterState.CountToday"/>
/// is only meaningful when <see cref="AgentReportCounterState.DayUtc"/> is not
/// earlier than the current UTC day — <see cref="AgentReportConsentPolicy.Evaluate"/>
/// treats an older stamp as zero and <see cref="AgentReportConsentPolicy.NextCounterState"/>
/// returns a replacement pair, so the stale count can never masquerade as today's.
/// </summary>
public readonly record struct AgentReportCounterState(DateTime DayUtc, int CountToday);

/// <summary>
/// The outcome of <see cref="AgentReportConsentPolicy.Evaluate"/>: the admission
/// decision plus the exact <see cref="Directive"/> that explains a non-
/// <see cref="AgentReportDecision.Allow"/> outcome to the model.
/// </summary>
public readonly record struct AgentReportConsentResult(AgentReportDecision Decision, string Directive)
{
    /// <summary>True only when the agent-report decision is
    /// <see cref="AgentReportDecision.Allow"/>.</summary>
    public bool IsAllowed => Decision == AgentReportDecision.Allow;
}
