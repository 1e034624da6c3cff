using QuaraLia.Core.Models;
using System.Linq;
using System.Windows;

namespace QuaraLia.Services;

/// <summary>
/// Pure presentation data for the top-bar activity indicator, so the badge
/// line and the Safety &amp; activity dialog both read from one source instead of
/// re-deriving it.
/// </summary>
public static partial class ActivityIndicatorPresenter
{
    /// <summary>
    /// Builds the badge from the two aggregate counts, in this priority order:
    /// <list type="bullet">
    /// <item><description>unreachable &gt; 0 — "N active" with the warning brush and the
    /// unreachable marker.</description></item>
    /// <item><description>total &gt; 0 and nothing unreachable — "N active" with the accent brush.</description></item>
    /// <item><description>total == 0 and nothing unreachable — "Idle" with the success brush.</description></item>
    /// </list>
    /// </summary>
    public static ActivityBadge BuildBadge(int totalCount, int unreachableCount)
    {
        // Unreachable is checked first, so a dead machine shows the warning badge even when
        // totalCount is 0, giving "0 active" rather than "Idle".
        if (unreachableCount > 0)
            return new ActivityBadge($"{totalCount} active", "WarningBrush", ShowUnreachableMarker: true);

        // Only reached with no unreachable hosts, so the accent brush never carries the
        // unreachable marker.
        if (totalCount > 0)
            return new ActivityBadge($"{totalCount} active", "AccentBrush", ShowUnreachableMarker: false);

        return new ActivityBadge("Idle", "SuccessBrush", ShowUnreachableMarker: false);
    }

    /// <summary>
    /// A short plain-text tooltip for the chip, rather than the dialog's full
    /// per-host detail.
    /// </summary>
    public static string BuildTooltip(int totalCount, int unreachableCount)
    {
        // For example, (3, 2) gives "3 active · 2 machines unreachable." and (0, 1) gives "Nothing
        // is running · 1 machine unreachable."
        string summary = totalCount == 0
            ? "Nothing is running"
            : $"{totalCount} active";

        // Exactly one machine gets the singular wording. A count of 0 adds nothing.
        if (unreachableCount > 0)
            summary += unreachableCount == 1
                ? " · 1 machine unreachable"
                : $" · {unreachableCount} machines unreachable";

        return summary + ".";
    }

    /// <summary>User-facing label for a <see cref="SafetyAction"/>.</summary>
    public static string VerdictActionLabel(SafetyAction action) => action switch
    {
        SafetyAction.ShutDownComputer => "Shut down this computer",
        SafetyAction.LeaveNetwork => "Move to weak or no internet",
        SafetyAction.UpdateApp => "Update the app",
        SafetyAction.SwitchAnthropicProfile => "Switch Anthropic profile",
        _ => action.ToString(),
    };

    /// <summary>Which brush key a verdict's status dot uses.</summary>
    public static string VerdictBrushKey(SafetyVerdictKind kind) => kind switch
    {
        SafetyVerdictKind.Safe => "SuccessBrush",
        SafetyVerdictKind.Unsafe => "ErrorBrush",
        _ => "WarningBrush",
    };
}
