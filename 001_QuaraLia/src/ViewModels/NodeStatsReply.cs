using QuaraLia.Core.Services;

namespace QuaraLia.ViewModels
{
    /// <summary>
    /// One NODE MACHINE's answer to the machine-wide <c>NodeStatsBroadcast</c>
    /// question: the answering machine's id, its display name and its usage rows.
    /// </summary>
    public sealed record NodeStatsReply(
        string HostMachineId,
        string DisplayName,
        IReadOnlyList<TokenAttributionRow> Buckets);
}
