using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaraLia.Core.Mesh;

// ── The fleet (across-machines) budget verdict — the PURE aggregation behind the
// one-chat-one-machine notice. The fleet logic asks "does ANY machine OF ANOTHER ACCOUNT
// have enough", so a sibling machine of the SAME account never surfaces the label.
// Pure + IO-free: the caller supplies the picker snapshot rows; this folds them
// per account (machines grouped by ACCOUNT — the one-chat-one-machine rule) and decides.

/// <summary>
/// One machine's picker-gate budget facts — the account it belongs to, whether the picker
/// would let someone select it, and its <b>classified</b> usage
/// (<see cref="HostMachineUsage"/>). <c>Usage = null</c> means NO classified usage
/// record — the honest "unknown" state, NEVER a guessed verdict.
/// </summary>
public sealed record FleetMachineBudget
{
    // Raw account identity, carried UNTOUCHED. Empty = unknown: such a machine lands in its
    // own account-unknown group.
    public required string AccountKey { get; init; }

    /// <summary>The picker gate: whether the picker would let someone select this machine.</summary>
    public required bool IsSelectable { get; init; }

    /// <summary>The <b>classified</b> orchestration-drivable usage — sourced from
    /// <c>HostMachinePolicy.ClassifyOrchestrationDrivable</c> over the raw utilisation and the
    /// session/weekly ceilings. <c>null</c> = no classified usage (the honest unknown state — a
    /// machine is exhausted ONLY when its verdict is exhausted, NEVER when unknown).</summary>
    public HostMachineUsage? Usage { get; init; }

    /// <summary>True for THIS host's own self-entry.</summary>
    public bool IsLocalMachine { get; init; }
}

/// <summary>
/// Where the group's members AGREE: Exhausted when EVERY reporting member is exhausted;
/// Unknown when none reported; HasBudget as soon as one reports with room.
/// </summary>
public enum FleetUsageVerdict
{
    HasBudget,
    Exhausted,
    Unknown,
}

/// <summary>
/// One account's fleet verdict — all member machines of that account collapsed together
/// (one-chat-one-machine: the per-account budget is shared across the account's machines).
/// </summary>
public sealed record FleetAccountBudget
{
    /// <summary>The account key; null or empty for a machine that couldn't name its account.</summary>
    public string AccountKey { get; init; }

    /// <summary>True for a group holding a machine that couldn't name an account — its
    /// budget must NEVER be attributed to a named account.</summary>
    public bool IsAccountUnknown { get; init; }

    /// <summary>This account's collapsed verdict — over its MEMBER machines only.</summary>
    public FleetUsageVerdict Verdict { get; init; }

    /// <summary>True when at least one member is selectable in the picker. An unselectable
    /// group stays DESCRIBED in the verdict above but is never counted as drivable budget.</summary>
    public bool HasSelectableMachine { get; init; }

    /// <summary>True when the host's OWN account is this group — by key match OR because the
    /// local machine is a member.</summary>
    public bool IsLocalAccount { get; init; }
}

/// <summary>
/// The folded cross-machine budget picture: one entry per account (the local machine's group
/// included) plus the two rule answers the label/notice decisions consume.
/// </summary>
public sealed record FleetBudgetView
{
    /// <summary>
    /// An empty list rather than null when unset.
    /// </summary>
    public IReadOnlyList<FleetAccountBudget> Groups { get; init; } = Array.Empty<FleetAccountBudget>();

    /// <summary>The one-chat-one-machine multi-account question: does ANY group other than the
    /// local account's have a selectable machine with usable budget? Excludes the local
    /// account only.</summary>
    public bool AnyOtherMachineHasDrivableBudget { get; init; }

    /// <summary>The sharper question: does ANY other, NAMED account have a selectable machine
    /// with usable budget? Always false while the local account key is unknown.</summary>
    public bool AnyOtherKnownAccountHasDrivableBudget { get; init; }
}

/// <summary>
/// THE fleet-verdict policy: fold the machines' picker budget facts and CLASSIFIED
/// usage into per-account budget verdicts, and answer the two rule questions the
/// label and the notice share — PURE (no IO, no clock), so the full truth table
/// is pinnable in tests.
/// </summary>
public static class FleetBudgetPolicy
{
    /// <summary>
    /// The fold. <paramref name="local"/> is this host's own machine (its account may be
    /// empty — then its group is an account-unknown group). One-chat-one-machine:
    /// machines are grouped by <b>account</b>.
    /// </summary>
    public static FleetBudgetView Build(
        string? localAccountKey,
        FleetMachineBudget local,
        IReadOnlyList<FleetMachineBudget> remotes)
    {
        // Every entry reporting — tagged with its raw account key (empty = account unknown).
        var all = new List<FleetMachineBudget> { local };
        // Null remotes are treated as no remotes.
        if (remotes != null) all.AddRange(remotes);

        // Keys compare ordinally, so "A" and "a" form separate accounts.
        var namedGroups = new Dictionary<string, List<FleetMachineBudget>>(StringComparer.Ordinal);
        // Keeps first-seen order, so Groups is deterministic: named groups come first in arrival
        // order (the local one first when it is named), then the account-unknown groups.
        var namedOrder = new List<string>();
        var anonymousGroups = new List<List<FleetMachineBudget>>();
        foreach (var machine in all)
        {
            // Null and empty keys are both unknown. Merging them would attribute one unknown
            // machine's budget to another.
            if (string.IsNullOrEmpty(machine.AccountKey))
            {
                // Each anonymous machine is its OWN unknown-group (never merged).
                anonymousGroups.Add(new List<FleetMachineBudget> { machine });
                continue;
            }
            if (!namedGroups.TryGetValue(machine.AccountKey, out var group))
            {
                group = new List<FleetMachineBudget>();
                namedGroups[machine.AccountKey] = group;
                namedOrder.Add(machine.AccountKey);
            }
            group.Add(machine);
        }

        var localKeyKnown = !string.IsNullOrEmpty(localAccountKey);
        var groups = new List<FleetAccountBudget>();
        foreach (var key in namedOrder)
        {
            var members = namedGroups[key];
            // An unknown local key never matches; only the member flag in BuildGroup can then mark
            // a group local.
            var isLocal = localKeyKnown && string.Equals(key, localAccountKey, StringComparison.Ordinal);
            groups.Add(BuildGroup(key, isAccountUnknown: false, members, isLocal));
        }
        foreach (var members in anonymousGroups)
        {
            // isLocal stays false by key match: an account-unknown group is still flagged
            // local by BuildGroup when the local machine is its member.
            groups.Add(BuildGroup(members[0].AccountKey, isAccountUnknown: true, members, false));
        }

        // The one-chat-one-machine multi-account answer: any non-local group with
        // drivable budget and a selectable machine.
        var anyOtherKnown = groups.Any(
            g => !g.IsLocalAccount && g.Verdict == FleetUsageVerdict.HasBudget && g.HasSelectableMachine);

        // The sharper question: another KNOWN (named) account has drivable budget.
        var anyKnown = localKeyKnown && groups.Any(
            g => !g.IsLocalAccount
                 && !g.IsAccountUnknown
                 && g.Verdict == FleetUsageVerdict.HasBudget
                 && g.HasSelectableMachine);

        return new FleetBudgetView
        {
            Groups = groups,
            AnyOtherMachineHasDrivableBudget = anyOtherKnown,
            AnyOtherKnownAccountHasDrivableBudget = anyKnown,
        };
    }

    /// <summary>
    /// Builds the fleet view straight from the picker's inputs: the local machine is always
    /// selectable, and each remote candidate counts only when the picker lists it as a
    /// non-local option. Usage is classified against the given ceilings.
    /// </summary>
    public static FleetBudgetView FromPickerInputs(
        string? localAccountKey,
        HostMachineUtilization? localRawUsage,
        IReadOnlyList<HostMachineOption> options,
        IReadOnlyList<HostMachineCandidate> candidates,
        int sessionCeiling,
        int weeklyCeiling)
    {
        // localAccountKey may be null despite the non-nullable property. Build treats null like
        // empty, making the local machine its own account-unknown group.
        var local = new FleetMachineBudget
        {
            AccountKey = localAccountKey!,
            IsSelectable = true,
            IsLocalMachine = true,
            Usage = ClassifyDrivable(localRawUsage, sessionCeiling, weeklyCeiling),
        };

        // Only non-local options with an id are kept. A repeated id keeps the last option's
        // selectability.
        var selectableById = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var option in options)
        {
            if (!option.IsLocal && !string.IsNullOrEmpty(option.MachineId))
                selectableById[option.MachineId] = option.IsSelectable;
        }

        var remotes = new List<FleetMachineBudget>();
        foreach (var candidate in candidates)
        {
            // Candidates without an id, or not listed as a non-local option, are left out of the
            // fleet entirely.
            if (!string.IsNullOrEmpty(candidate.MachineId)
                && selectableById.TryGetValue(candidate.MachineId, out var selectable))
            {
                // Remotes from this path carry no account key. Each becomes its own
                // account-unknown group, so they can only feed AnyOtherMachineHasDrivableBudget.
                remotes.Add(new FleetMachineBudget
                {
                    AccountKey = null!,
                    IsSelectable = selectable,
                    Usage = ClassifyDrivable(candidate.RawUsage, sessionCeiling, weeklyCeiling),
                });
            }
        }

        return Build(localAccountKey, local, remotes);
    }

    private static HostMachineUsage? ClassifyDrivable(
        HostMachineUtilization? raw,
        int sessionCeiling,
        int weeklyCeiling)
    {
        // Missing raw usage stays unknown and is never classified as exhausted.
        if (raw is null) return null;
        return HostMachinePolicy.ClassifyOrchestrationDrivable(
            raw.Observed, raw.Session, raw.Weekly, raw.Daily, sessionCeiling, weeklyCeiling);
    }

    private static FleetAccountBudget BuildGroup(
        string accountKey,
        bool isAccountUnknown,
        List<FleetMachineBudget> members,
        bool keyMatch)
    {
        // The local account through a key match OR through ANY member flagging itself local.
        var isLocal = keyMatch || members.Any(m => m.IsLocalMachine);
        return new FleetAccountBudget
        {
            AccountKey = accountKey,
            IsAccountUnknown = isAccountUnknown,
            Verdict = CollapseUsage(members),
            HasSelectableMachine = members.Any(m => m.IsSelectable),
            IsLocalAccount = isLocal,
        };
    }

    /// <summary>
    /// The per-account collapse over CLASSIFIED usage: any member with drivable
    /// room → HasBudget; else any member exhausted → Exhausted; else no member
    /// reported → Unknown.
    /// </summary>
    private static FleetUsageVerdict CollapseUsage(List<FleetMachineBudget> members)
    {
        var anyExhausted = false;
        foreach (var member in members)
        {
            var usage = member.Usage;
            if (usage == null) continue;
            // The first member with room settles it. [exhausted, null, room] → HasBudget;
            // [exhausted, null] → Exhausted; [null, null] → Unknown.
            if (!usage.IsExhausted) return FleetUsageVerdict.HasBudget;
            anyExhausted = true;
        }
        return anyExhausted ? FleetUsageVerdict.Exhausted : FleetUsageVerdict.Unknown;
    }
}
