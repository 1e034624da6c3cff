using QuaraLia.Core.Models;

namespace QuaraLia.ViewModels;

/// <summary>
/// Pure mapping of a <see cref="ChatClaimStatus"/> snapshot to the claim
/// banner's visibility and label text.
/// </summary>
internal static class ClaimBannerState
{
    /// <summary>
    /// The in-app banner shows for other machines only — a single-machine user
    /// sees nothing for their own machine.
    /// </summary>
    public static bool IsVisible(ChatClaimStatus? status)
    {
        if (status is null || status.Degraded)
        {
            // No row, or degraded — never assert multi-machine ownership.
            return false;
        }

        // A holder counts only when it is not this machine. Other machines that merely have the
        // chat open also make the banner visible.
        var held = !status.HeldByMe && status.Holder is not null;
        var others = status.OtherOpenMachines.Count > 0;
        return held || others;
    }

    /// <summary>
    /// The banner body. Held-by-someone wins; otherwise fall back to the other
    /// machines that merely have the chat open.
    /// </summary>
    public static string FormatText(ChatClaimStatus? status)
    {
        if (!IsVisible(status))
        {
            return string.Empty;
        }

        // status is non-null here because IsVisible returns false for null. A holder's claim takes
        // precedence over open-only machines.
        if (!status!.HeldByMe && status.Holder is { } holder)
        {
            // A blank display name falls back to the machine id, then to generic wording.
            var who = FirstNonEmpty(holder.DisplayName, holder.MachineId) ?? "Another machine";
            return $"{who} has this chat open — claimed {FormatAge(holder.AgeSeconds)}."; // U+2014
        }

        // If every open machine name is blank, the generic wording is used.
        var who2 = FirstNonEmpty(status.OtherOpenMachines) ?? "Another machine";
        return $"{who2} also has this chat open."; // open-only, no claim age
    }

    /// <summary>
    /// Relative age with an "ago" suffix, or "just now" below five seconds.
    /// </summary>
    public static string FormatAge(long ageSeconds)
    {
        // Integer division truncates, so 119 s shows "1m ago" and 7,199 s shows "1h ago". 86,400 s
        // and above shows days. Negative ages also read "just now".
        if (ageSeconds < 5)
        {
            return "just now";
        }

        if (ageSeconds < 60)
        {
            return $"{ageSeconds}s ago";
        }

        if (ageSeconds < 3_600)
        {
            return $"{ageSeconds / 60}m ago";
        }

        return ageSeconds < 86_400 ? $"{ageSeconds / 3_600}h ago" : $"{ageSeconds / 86_400}d ago";
    }

    private static string? FirstNonEmpty(params string?[] candidates) =>
        candidates.FirstOrDefault(static c => !string.IsNullOrWhiteSpace(c));

    private static string? FirstNonEmpty(IReadOnlyList<string> candidates) =>
        candidates.FirstOrDefault(static c => !string.IsNullOrWhiteSpace(c));
}
