/*
 * Combines stats replies from several nodes into one fleet table. Replies are first reduced to one
 * per host, and then each row goes one of two ways: attributed rows are summed into a bucket per
 * group label, and unattributed rows are kept and tagged with the node they came from. The summed
 * buckets come first, ordered by token total, and the per-node rows follow them. If any node could
 * not be observed, the result is marked partial and carries a notice naming the missing nodes and
 * why each was missed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaraLia.ViewModels
{
    /// <summary>One node that the merge could not observe.</summary>
    public sealed record NodeUnobserved(string MachineId, string DisplayName, UnobservedReason Reason);

    /// <summary>Result of merging per-node stats replies into one fleet table.</summary>
    public sealed record FleetMergeResult(
        IReadOnlyList<TokenAttributionRow> Rows,
        bool IsPartial,
        string Notice,
        IReadOnlyList<NodeUnobserved> Unobserved);

    /// <summary>
    /// Pure merge of per-node attribution replies into a fleet-wide result.
    ///
    /// De-dup key is <see cref="NodeStatsReply.HostMachineId"/>: only the first
    /// reply per host machine id is kept, so a host reached through several
    /// nodes is still counted exactly once.
    ///
    /// Unattributed rows stay one-per-node (<c>SourceNode</c> is set);
    /// attributed buckets collide across nodes and are summed by group label.
    /// </summary>
    public static class FleetTokenStats
    {
        public static FleetMergeResult Merge(
            TokenStatsGrouping grouping,
            IReadOnlyList<NodeStatsReply> replies,
            IReadOnlyList<NodeUnobserved> unobserved)
        {
            // Null inputs become empty lists, so the loops and counts below run with no null
            // checks.
            replies ??= Array.Empty<NodeStatsReply>();
            unobserved ??= Array.Empty<NodeUnobserved>();

            // Ids compare case-insensitively, and a null id is stored as "", so every reply with a
            // null or empty id counts as one single host.
            var seenHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var distinct = new List<NodeStatsReply>();
            foreach (var reply in replies)
            {
                if (reply is null)
                {
                    continue;
                }
                // Add returns false for an id already seen; for ids "A", "a", "B", only the first
                // and last replies are kept.
                if (seenHosts.Add(reply.HostMachineId ?? ""))
                {
                    distinct.Add(reply);
                }
            }

            // Labels also compare case-insensitively, and the casing of the first row seen for a
            // label is the one that survives.
            var groups = new Dictionary<string, TokenAttributionRow>(StringComparer.OrdinalIgnoreCase);
            var nodeRows = new List<TokenAttributionRow>();

            foreach (var reply in distinct)
            {
                foreach (var row in reply.Buckets ?? Array.Empty<TokenAttributionRow>())
                {
                    if (row is null)
                    {
                        continue;
                    }

                    if (!row.IsAttributed)
                    {
                        // When the display name is blank or whitespace, the host id names the
                        // source instead.
                        string source = string.IsNullOrWhiteSpace(reply.DisplayName)
                            ? reply.HostMachineId
                            : reply.DisplayName;
                        nodeRows.Add(row with { SourceNode = source });
                        continue;
                    }

                    // An attributed row with no label is dropped and appears nowhere in the
                    // output.
                    if (string.IsNullOrEmpty(row.GroupLabel))
                    {
                        continue;
                    }

                    if (groups.TryGetValue(row.GroupLabel, out var existing))
                    {
                        // The with-copy keeps every other field of the first-seen row and adds
                        // only the six counters.
                        groups[row.GroupLabel] = existing with
                        {
                            TurnCount = existing.TurnCount + row.TurnCount,
                            TotalInput = existing.TotalInput + row.TotalInput,
                            TotalOutput = existing.TotalOutput + row.TotalOutput,
                            TotalCacheRead = existing.TotalCacheRead + row.TotalCacheRead,
                            TotalCacheCreation = existing.TotalCacheCreation + row.TotalCacheCreation,
                            TotalTokens = existing.TotalTokens + row.TotalTokens,
                        };
                    }
                    else
                    {
                        // SourceNode is cleared because a bucket may end up combining rows from
                        // several nodes.
                        groups[row.GroupLabel] = row with { SourceNode = null };
                    }
                }
            }

            var merged = new List<TokenAttributionRow>();
            // For X=500, Y=500 and Z=900 tokens, the order is Z, X, Y, with the tie broken by
            // ordinal label. Node rows keep reply order.
            merged.AddRange(groups.Values
                .OrderByDescending(static r => r.TotalTokens)
                .ThenBy(static r => r.GroupLabel, StringComparer.Ordinal));
            merged.AddRange(nodeRows);

            // Partial depends only on the unobserved list; duplicate or empty replies do not make
            // a result partial.
            bool isPartial = unobserved.Count > 0;
            string notice = isPartial
                ? BuildNotice(distinct.Count, unobserved)
                : "";

            return new FleetMergeResult(merged, isPartial, notice, unobserved);
        }

        private static string BuildNotice(int reportedCount, IReadOnlyList<NodeUnobserved> unobserved)
        {
            // With 3 distinct replies and node B timed out, this gives "3 of 4 nodes reported.
            // Missing: B (timeout)."
            int total = reportedCount + unobserved.Count;
            string missing = string.Join(", ", unobserved.Select(static u => u.DisplayName + " (" + ReasonText(u.Reason) + ")"));
            return $"{reportedCount} of {total} nodes reported. Missing: {missing}.";
        }

        /// <summary>
        /// Any reason not listed here falls through to "unobserved".
        /// </summary>
        private static string ReasonText(UnobservedReason reason) => reason switch
        {
            UnobservedReason.Offline => "offline",
            UnobservedReason.Timeout => "timeout",
            UnobservedReason.Error => "error",
            UnobservedReason.UnknownVerb => "unknown command",
            _ => "unobserved",
        };
    }
}
