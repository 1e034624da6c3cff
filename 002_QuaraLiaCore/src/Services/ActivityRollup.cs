using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Folds this machine's bounded activity list and the remote mesh snapshots into one
/// grouped list: a "This computer" group first, then one group per reachable or unreachable
/// remote machine. A Down remote surfaces as an empty unreachable group rolled into the
/// unreachable count rather than a hard inline marker.
/// </summary>
public static class ActivityRollup
{
    /// <summary>Display label of the local group.</summary>
    public const string ThisComputerDisplayName = "This computer";

    /// <summary>
    /// Merges this machine and the mesh into grouped rows.
    /// </summary>
    /// <param name="localItems">this machine's items, already in priority order.</param>
    /// <param name="remoteSnapshots">one snapshot per mesh machine; <see cref="MachineActivitySnapshot.Reachable"/> false when down/timed out.</param>
    /// <returns>the rolled-up total (the local items count once each — re-reported rows are
    /// dropped by exact <see cref="ActivityItem.SessionId"/> match), the ordered groups, and
    /// the unreachable count (every Down/timed-out machine).</returns>
    public static (int Total, IReadOnlyList<MachineActivityGroup> Groups, int Unreachable) Merge(
        IReadOnlyList<ActivityItem> localItems,
        IReadOnlyList<MachineActivitySnapshot> remoteSnapshots)
    {
        // Null inputs are treated as empty. The result is then a lone empty "This computer" group,
        // with total 0 and unreachable 0.
        localItems ??= Array.Empty<ActivityItem>();
        remoteSnapshots ??= Array.Empty<MachineActivitySnapshot>();

        // Sessions this machine reports — reachable remotes re-reporting any of these are
        // dropped, so a remote row can never duplicate a local one.
        var localSessionIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in localItems)
        {
            // Blank ids cannot dedup (two unsaved rows would collide) — skip them, keep the row.
            if (!string.IsNullOrEmpty(item.SessionId))
                localSessionIds.Add(item.SessionId!);
        }

        // Machine ids a reachable remote reported this poll — a local row homed at such a
        // machine is that machine's subtree (partial delivery), not this one's.
        var reportedMachineIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var snap in remoteSnapshots)
        {
            // Only reachable remotes claim machine ids, so rows homed at a Down machine stay in
            // the local group.
            if (snap.Reachable)
                reportedMachineIds.Add(snap.MachineId);
        }

        var groups = new List<MachineActivityGroup>(remoteSnapshots.Count + 1);

        // A local row homed at a reachable remote machine is listed in that machine's group
        // instead of the local one.
        var localItemsOut = new List<ActivityItem>();
        foreach (var item in localItems)
        {
            // Rows with no host machine id always stay local.
            if (item.HostMachineId == null || !reportedMachineIds.Contains(item.HostMachineId))
                localItemsOut.Add(item);
        }

        // This machine first, always present — even when idle — because "This computer (0)" is
        // a legitimate answer to "what is running?".
        groups.Add(new MachineActivityGroup(
            MachineId: null,
            DisplayName: ThisComputerDisplayName,
            Reachable: true,
            Items: localItemsOut));

        int unreachable = 0;
        // Remote groups follow the local one in snapshot order, reachable or not.
        foreach (var snap in remoteSnapshots)
        {
            if (!snap.Reachable)
            {
                // Down/timed-out machines get an empty group and count toward the
                // unreachable total.
                unreachable++;
                groups.Add(new MachineActivityGroup(
                    MachineId: snap.MachineId,
                    DisplayName: snap.DisplayName,
                    Reachable: false,
                    Items: Array.Empty<ActivityItem>()));
                continue;
            }

            // Attribute the local rows homed at this machine, then add only the remote items
            // not already covered locally, so each row appears exactly once.
            var groupItems = new List<ActivityItem>();
            // This loop reads the original localItems, not localItemsOut, so rows moved out of the
            // local group land here.
            foreach (var item in localItems)
            {
                if (string.Equals(item.HostMachineId, snap.MachineId, StringComparison.Ordinal))
                    groupItems.Add(item);
            }
            foreach (var item in snap.Items)
            {
                // Remote rows with a blank session id are always kept, because they cannot be
                // matched against local sessions.
                if (string.IsNullOrEmpty(item.SessionId) || !localSessionIds.Contains(item.SessionId!))
                    groupItems.Add(item);
            }

            groups.Add(new MachineActivityGroup(
                MachineId: snap.MachineId,
                DisplayName: snap.DisplayName,
                Reachable: true,
                Items: groupItems));
        }

        // The total is summed from the final groups, so it matches what is shown. For example, 2
        // local rows (one homed at reachable remote R) plus 3 rows from R, one repeating a local
        // session, gives 1 + (1 + 2) = 4.
        int total = 0;
        foreach (var group in groups)
            total += group.Items.Count;

        return (total, groups, unreachable);
    }
}
