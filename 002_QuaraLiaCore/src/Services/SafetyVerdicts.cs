/*
 * Maps one snapshot of inputs (an update in progress, local and remote running-item counts,
 * unreachable machines) to a verdict for each of four actions. The verdicts come back in a fixed
 * order: shut down, leave network, update app, switch profile. Shut down and update look only at
 * this computer, so an update in progress or any local work makes them unsafe. Leave network and
 * switch profile share one network-wide check that also counts remote work. Each verdict carries a
 * headline and a plain reason.
 */
namespace QuaraLia.Core.Services;

using QuaraLia.Core.Models;

/// <summary>
/// The safety verdicts for the four "before I ..." prompts. The network-wide ones are Unknown
/// when any machine is unreachable (can't confirm).
/// </summary>
public static class SafetyVerdicts
{
    public static IReadOnlyList<SafetyVerdict> Evaluate(SafetyInputs inputs) =>
        new[]
        {
            EvaluateShutDown(inputs),
            EvaluateLeaveNetwork(inputs),
            EvaluateUpdateApp(inputs),
            EvaluateSwitchProfile(inputs),
        };

    private static SafetyVerdict EvaluateShutDown(SafetyInputs inputs)
    {
        // The update check runs first, so with both an update and local work the reason names the
        // update.
        if (inputs.UpdateOrCliSwapInProgress)
        {
            return new SafetyVerdict(SafetyAction.ShutDownComputer, SafetyVerdictKind.Unsafe,
                "Do not shut down",
                "An app or CLI update is in progress on this computer; shutting down now could corrupt it.");
        }

        if (inputs.LocalItemCount > 0)
        {
            return new SafetyVerdict(SafetyAction.ShutDownComputer, SafetyVerdictKind.Unsafe,
                "Do not shut down",
                "Work is still running on this computer.");
        }

        // Remote work never blocks a shutdown; it only changes the wording. For example, 0 local
        // and 3 remote items gives Safe with the remote-work sentence.
        string honest = inputs.RemoteItemCount > 0
            ? "Nothing is running on this computer. Remote work keeps running on other machines."
            : "Nothing is running on this computer.";

        return new SafetyVerdict(SafetyAction.ShutDownComputer, SafetyVerdictKind.Safe,
            "Safe to shut down", honest);
    }

    private static SafetyVerdict EvaluateUpdateApp(SafetyInputs inputs)
    {
        if (inputs.UpdateOrCliSwapInProgress)
        {
            return new SafetyVerdict(SafetyAction.UpdateApp, SafetyVerdictKind.Unsafe,
                "Do not update", "An update or CLI swap is already in progress.");
        }

        // Unlike shutdown, this path ignores the remote count entirely, even in its message.
        if (inputs.LocalItemCount > 0)
        {
            return new SafetyVerdict(SafetyAction.UpdateApp, SafetyVerdictKind.Unsafe,
                "Do not update", "Work is still running on this computer.");
        }

        return new SafetyVerdict(SafetyAction.UpdateApp, SafetyVerdictKind.Safe,
            "Safe to update", "Nothing is running on this computer.");
    }

    private static SafetyVerdict EvaluateLeaveNetwork(SafetyInputs inputs)
    {
        return EvaluateNetworkWide(SafetyAction.LeaveNetwork, inputs,
            unsafeHeadline: "Do not leave the network",
            safeHeadline: "Safe to leave the network");
    }

    private static SafetyVerdict EvaluateSwitchProfile(SafetyInputs inputs)
    {
        return EvaluateNetworkWide(SafetyAction.SwitchAnthropicProfile, inputs,
            unsafeHeadline: "Do not switch profile",
            safeHeadline: "Safe to switch profile");
    }

    private static SafetyVerdict EvaluateNetworkWide(
        SafetyAction action,
        SafetyInputs inputs,
        string unsafeHeadline,
        string safeHeadline)
    {
        // Known work is checked before reachability, so 0 local, 1 remote and 2 unreachable
        // machines yields Unsafe, not Unknown. This check does not look at
        // UpdateOrCliSwapInProgress.
        if (inputs.LocalItemCount + inputs.RemoteItemCount > 0)
        {
            return new SafetyVerdict(action, SafetyVerdictKind.Unsafe, unsafeHeadline,
                "Work is still running locally or on other machines.");
        }

        // Only reached when no work is known anywhere, so Unknown here means nothing was seen but
        // not every machine could be asked.
        if (inputs.UnreachableMachineCount > 0)
        {
            return new SafetyVerdict(action, SafetyVerdictKind.Unknown, "Can't confirm it's safe",
                "One or more machines are unreachable, so remaining work can't be confirmed.");
        }

        return new SafetyVerdict(action, SafetyVerdictKind.Safe, safeHeadline,
            "No work is running anywhere reachable.");
    }
}
