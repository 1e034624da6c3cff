using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Mesh;
using QuaraLia.ViewModels;
namespace QuaraLia.Services;

/// <summary>
/// The concrete fleet-stats fan-out over the mesh (the mesh acquisition
/// step).
///
/// Sends the read-only <c>stats.byAccount</c> / <c>stats.byMachine</c> RPC
/// to every remote machine in parallel via
/// <see cref="IMeshClientChannel.SendCommandAsync"/> (the existing
/// mechanism, unmodified). Per-node sub-tallies arrive as
/// the LOCAL <see cref="NodeStatsReply"/> shape, which the page then merges
/// row-by-row into its per-account / per-machine shape:
/// by-account pools by email across machines; by-machine keeps one
/// MachineId line per row.
///
/// The machines asked come from the mesh roster; a node's reply
/// is keyed by the currentMachineId it reports, falling back to the roster id.
/// The display LABEL comes from MeshMachineInfo.Descriptor (the node's
/// self-declared Windows MachineName). It is structurally incapable of any
/// curated-name path because it has no dependency on any name-resolution
/// surface — the only label path is MeshMachineInfo.Descriptor, never an
/// alias store.
///
/// Error/throw ⇒ NodeUnobserved with reason Timeout / Offline / Error /
/// MethodUnavailable ("a machine that cannot be observed must never render
/// as though it had zero tokens"). Catch-all for net/binding faults so one
/// dead peer never takes the page down with remote silence.
/// </summary>
public sealed class FleetStatsFanout : IFleetStatsFanout
{
    /// <summary>Per-node bound on each command — the dead-peer fault boundary.</summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(70);

    private readonly QuaraLia.Core.Mesh.IMeshClientChannel _mesh;

    public FleetStatsFanout(QuaraLia.Core.Mesh.IMeshClientChannel mesh)
    {
        _mesh = mesh;
    }

    public async System.Threading.Tasks.Task<(
            System.Collections.Generic.IReadOnlyList<NodeStatsReply> Replies,
            System.Collections.Generic.IReadOnlyList<NodeUnobserved> Unobserved)>
        PullAsync(
            TokenStatsGrouping grouping,
            string chatId,
            string projectPath,
            System.DateTime from,
            System.DateTime to,
            System.Threading.CancellationToken ct)
    {
        // An empty local id or an empty roster means there is nothing to fan over, so the method
        // returns two empty lists.
        string self = _mesh.LocalMachineId;
        var machines = _mesh.Machines;
        // Mesh not running / not connected — nothing to fan over; the site
        // tally alone is the whole page. No mesh RPC was ever issued.
        if (string.IsNullOrEmpty(self) || machines is null || machines.Count == 0)
        {
            return ([], []);
        }

        // Remote machines — the mesh roster is the authority (the local
        // machine's id is the ONLY thing read from LocalMachineId; remotes
        // come out of the roster).
        var remote = machines
            .Where(m => !string.IsNullOrEmpty(m.MachineId)
                        && !string.Equals(m.MachineId, self, StringComparison.Ordinal))
            .ToList();
        // The roster held only this machine, or only entries with no id. In that case the result
        // is empty and no RPC is sent.
        if (remote.Count == 0)
        {
            // The only machine is the local one — the site tally is the whole page.
            return ([], []);
        }

        // Any grouping other than ByMachine asks for the by-account verb.
        string method = grouping == TokenStatsGrouping.ByMachine
            ? "stats.byMachine" : "stats.byAccount";
        var @params = BuildParams(chatId, projectPath, from, to);

        // Fan out in parallel; each task owns its own try/catch so one
        // failing node never stops the rest.
        var results = await System.Threading
            .Tasks.Task.WhenAll(remote.Select(m => PullNodeAsync(method, grouping, m, @params, ct)))
            .ConfigureAwait(false);

        var replies = new System.Collections.Generic.List<NodeStatsReply>();
        var unobserved = new System.Collections.Generic.List<NodeUnobserved>();
        // PullNodeAsync always returns exactly one non-null side, so every remote machine lands in
        // exactly one of the two lists. WhenAll keeps roster order in both.
        foreach (var (reply, miss) in results)
        {
            if (reply is not null)
            {
                replies.Add(reply);
            }
            else if (miss is not null)
            {
                unobserved.Add(miss);
            }
        }

        return (replies, unobserved);
    }

    private static Dictionary<string, object> BuildParams(
        string chatId,
        string projectPath,
        System.DateTime from,
        System.DateTime to)
    {
        // The "o" format writes the DateTime as it is given, with no conversion. A Utc value ends
        // in Z, a Local value carries its offset, and an Unspecified value carries neither.
        var p = new Dictionary<string, object>
        {
            ["fromUtc"] = from.ToString("o", CultureInfo.InvariantCulture),
            ["toUtc"] = to.ToString("o", CultureInfo.InvariantCulture),
        };
        // Empty filters are left out of the params rather than sent as empty strings.
        if (!string.IsNullOrEmpty(chatId))
        {
            p["chatId"] = chatId;
        }

        if (!string.IsNullOrEmpty(projectPath))
        {
            p["projectPath"] = projectPath;
        }

        return p;
    }

    private async System.Threading.Tasks.Task<(NodeStatsReply? Reply, NodeUnobserved? Miss)>
        PullNodeAsync(
            string method,
            TokenStatsGrouping grouping,
            MeshMachineInfo machine,
            object @params,
            System.Threading.CancellationToken ct)
    {
        string machineId = machine.MachineId;
        string display = DisplayNameOf(machine);

        // This outer catch also covers DisplayNameOf-free paths such as result handling, so a
        // fault after the send still becomes Error for this node only.
        try
        {
            MeshResultFrame result;
            try
            {
                // Each node gets its own CommandTimeout bound. Every exception below is turned
                // into a NodeUnobserved, so the awaiting WhenAll in PullAsync never faults because
                // of one peer.
                result = await _mesh.SendCommandAsync(method, machineId, @params, CommandTimeout, ct)
                    .ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                return (null, new NodeUnobserved(machineId, display, UnobservedReason.Timeout));
            }
            catch (OperationCanceledException)
            {
                // Our own CancellationToken fires (window closed / refresh
                // cancelled a still-open pull) — the machine didn't answer in
                // time. Transport-tier ⇒ Timeout.
                return (null, new NodeUnobserved(machineId, display, UnobservedReason.Timeout));
            }
            catch (InvalidOperationException)
            {
                // Peer is not currently connected — verb unreachable ⇒ Offline.
                return (null, new NodeUnobserved(machineId, display, UnobservedReason.Offline));
            }
            catch (Exception ex)
            {
                // Any other session/binding fault: transport faults map to
                // Timeout, everything else to the generic Error.
                DiagnosticLogger.Log("FLEET_STATS",
                    $"{method} to {machineId} threw: {ex.GetType().Name}: {ex.Message}");
                // Ordering matters: IsTransportFault is checked only after the TimeoutException,
                // OperationCanceledException and InvalidOperationException catches above have had
                // their turn.
                var reason = IsTransportFault(ex) ? UnobservedReason.Timeout : UnobservedReason.Error;
                return (null, new NodeUnobserved(machineId, display, reason));
            }

            if (!result.Ok)
            {
                // A node that doesn't speak the verb (docking app vs CLI
                // install) → MethodUnavailable, distinct
                // from "couldn't be observed".
                var reason = IsUnknownVerb(result.Error?.Code)
                    ? UnobservedReason.MethodUnavailable
                    : UnobservedReason.Error;
                return (null, new NodeUnobserved(machineId, display, reason));
            }

            // A successful frame whose Data is not a JSON object is still reported as Error, never
            // as a reply with no rows.
            if (result.Data is not JsonElement data || data.ValueKind != JsonValueKind.Object)
            {
                return (null, new NodeUnobserved(machineId, display, UnobservedReason.Error));
            }

            try
            {
                var merged = ParseBuckets(grouping, data, display);
                // The reply is keyed by the host's self-reported id when it sends one as a string,
                // and by the roster id otherwise. An empty string sent as currentMachineId is kept as
                // is, because only null falls back.
                string hostReply = ReadHostMachineId(data) ?? machineId;
                return (new NodeStatsReply(hostReply, display, merged), null);
            }
            catch (JsonException)
            {
                return (null, new NodeUnobserved(machineId, display, UnobservedReason.Error));
            }
        }
        catch (Exception ex)
        {
            // Outer safety net — the whole pull must never throw, so a single
            // dead peer never blanks the page.
            DiagnosticLogger.Log("FLEET_STATS",
                $"Unexpected fault pulling {machineId}: {ex.GetType().Name}: {ex.Message}");
            return (null, new NodeUnobserved(machineId, display, UnobservedReason.Error));
        }
    }

    /// <summary>
    /// Pure projection from the handler's wire shape into the per-node
    /// LOCAL <c>NodeStatsReply.Rows</c> the page's MergePages() merges. The
    /// handler's bucket discriminator (<c>accountEmail</c> for ByAccount,
    /// <c>machineId</c> for ByMachine) becomes the row's
    /// <see cref="TokenAttributionRow.MachineId"/>; the page's own merge
    /// uses <c>MachineId</c> as its "same bucket?" key, so pooling across
    /// machines on the client is grouping-agnostic. The unattributed
    /// bucket's empty/absent key becomes the empty MachineId the page's
    /// merge already treats as the unattributed sentinel.
    /// </summary>
    public static IReadOnlyList<TokenAttributionRow> ParseBuckets(
        TokenStatsGrouping grouping,
        JsonElement data,
        string sourceNode)
    {
        var rows = new List<TokenAttributionRow>();
        // The handler (MeshStatsService) lists its buckets under "machines" or "accounts".
        if (data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty(grouping == TokenStatsGrouping.ByMachine ? "machines" : "accounts", out var buckets)
            || buckets.ValueKind != JsonValueKind.Array)
        {
            // A payload with no bucket array yields zero rows rather than throwing.
            return rows;
        }

        string key = grouping == TokenStatsGrouping.ByMachine ? "machineId" : "accountEmail";
        foreach (var b in buckets.EnumerateArray())
        {
            if (b.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // A missing or non-string key becomes "", which is the unattributed sentinel on the
            // page side.
            var rawKey = GetString(b, key) ?? "";
            bool isAttributed = b.TryGetProperty("isAttributed", out var iaEl)
                && iaEl.ValueKind == JsonValueKind.True;

            // Only the unattributed bucket may carry no key — empty MachineId
            // is the page's "unattributed" sentinel, so an attributed bucket
            // without a key is dropped.
            if (isAttributed && rawKey.Length == 0)
            {
                // An attributed bucket with an empty key would merge into the unattributed row on
                // the page, so it is skipped.
                continue;
            }

            // A missing field, a non-number, a fractional value or one outside the long range each
            // read as 0 here, not as an error.
            long input = GetLong(b, "totalInput");
            long output = GetLong(b, "totalOutput");
            long cr = GetLong(b, "totalCacheRead");
            long cc = GetLong(b, "totalCacheCreation");
            // A turnCount that does not fit in an int likewise reads as 0.
            int turns = GetInt(b, "turnCount");
            // TotalTokens is the sum of all four counts. For example, input 100, output 50,
            // cache read 30 and cache creation 20 give 200.
            rows.Add(new TokenAttributionRow(
                GroupLabel: rawKey,
                IsAttributed: isAttributed,
                TurnCount: turns,
                TotalInput: input,
                TotalOutput: output,
                TotalCacheRead: cr,
                TotalCacheCreation: cc,
                TotalTokens: input + output + cr + cc,
                SourceNode: sourceNode));
        }

        return rows;
    }

    private static string? ReadHostMachineId(JsonElement data)
    {
        if (!data.TryGetProperty("currentMachineId", out var el)
            || el.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return el.GetString();
    }

    private static string? GetString(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString() : null;

    private static long GetLong(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number
           && el.TryGetInt64(out var v) ? v : 0L;

    private static int GetInt(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number
           && el.TryGetInt32(out var v) ? v : 0;

    /// <summary>Unknown-verb error code surfaced by the router on a peer that doesn't have the method.</summary>
    private static bool IsUnknownVerb(string? code)
        => code == "UNKNOWN_METHOD" || code == "METHOD_UNAVAILABLE";

    /// <summary>
    /// Transport faults that mean "we couldn't reach the peer in time" — the
    /// model's Timeout reason — versus handler-level errors which map to
    /// Error. A TCP/net exception on the mesh socket is the transport-tier
    /// signal; anything else (parse, bug) is the generic bucket.
    /// </summary>
    private static bool IsTransportFault(Exception ex)
        => ex is IOException or SocketException or WebSocketException or HttpRequestException;

    /// <summary>
    /// A blank Descriptor falls back to the roster id, so the label is never empty unless the id
    /// itself is.
    /// </summary>
    private static string DisplayNameOf(MeshMachineInfo m)
        => string.IsNullOrWhiteSpace(m.Descriptor) ? m.MachineId : m.Descriptor;
}
