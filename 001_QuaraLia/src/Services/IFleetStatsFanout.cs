using QuaraLia.ViewModels;
namespace QuaraLia.Services;

/// <summary>
/// The mesh-side seam the Token Statistics view-model depends on (it
/// "fans out over the mesh using the existing mechanism
/// unmodified"). This is the ONLY surface that sends the read-only
/// stats.byAccount/byMachine verbs; the page-facing
/// QuaraLia.ViewModels.ITokenStatsSource knows nothing of the mesh. The
/// view-model binds a user toggle action to one shape-dispatched call —
/// "shape-dispatched, not per-grouping method-name overloads: the fleet
/// arm's boundary is shape in → shape out, like the local arm's"
/// (there is deliberately NO
/// "CallNodeStatsAsync(MachineId, grouping)" method shape).
/// </summary>
public interface IFleetStatsFanout
{
    /// <summary>
    /// Fan <paramref name="grouping"/>'s verb out to every other mesh
    /// machine in parallel via
    /// IMeshClientChannel.SendCommandAsync("stats.byAccount"|"stats.byMachine",
    /// machineId, filter), bounded per node, each returning that
    /// node's local <see cref="NodeStatsReply"/> shape. The machines asked
    /// come from the mesh roster — never a curated label — and
    /// display names use MeshMachineInfo.Descriptor ONLY (the node's
    /// self-declared Windows MachineName as wire-carried).
    /// </summary>
    System.Threading.Tasks.Task<(System.Collections.Generic.IReadOnlyList<NodeStatsReply> Replies, System.Collections.Generic.IReadOnlyList<NodeUnobserved> Unobserved)> PullAsync(
        TokenStatsGrouping grouping,
        string chatId,
        string projectPath,
        System.DateTime from,
        System.DateTime to,
        System.Threading.CancellationToken ct);
}
