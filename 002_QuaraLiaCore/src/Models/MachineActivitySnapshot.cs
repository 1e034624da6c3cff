namespace QuaraLia.Core.Models;

/// <summary>
/// Snapshot of a single machine's agent activity as captured by
/// <see cref="IMachineActivitySampler"/>. Carried up to the UI by
/// <c>UserAccountsSnapshot</c> — never persisted.
///
/// For the local machine this is derived from the existing in-memory
/// <c>SubagentViewModel.Agents</c> collection. For remote machines this is
/// decoded from a <c>MachineActivityProbe</c> → <c>MachineActivityResult</c>
/// round-trip over the existing control channel.
/// </summary>
/// <param name="MachineId">
/// Identifies the machine this snapshot belongs to:
/// <c>"local"</c> for the current process, or the remote machine's
/// <see cref="MachineAccount.MachineId"/> otherwise.
/// </param>
/// <param name="DisplayName">
/// Friendly display label (the local machine's hostname or a
/// <see cref="MachineAccount.DisplayName"/>).
/// </param>
/// <param name="Reachable">
/// <c>true</c> when this snapshot reflects a successful round-trip; <c>false</c>
/// when the machine is offline, timed out, and the cached <see cref="Items"/>
/// list is stale.
/// </param>
/// <param name="Items">
/// Per-agent list. Empty means "no agents" when <c>Reachable == true</c>, or
/// "stale / unknown" when <c>Reachable == false</c> — callers should check
/// <see cref="Reachable"/> to disambiguate.
/// </param>
/// <param name="SampledAtUtc">
/// When this snapshot was assembled.
/// </param>
/// <param name="UnavailableReason">
/// Optional human-readable reason ("offline", "stale", "timeout", "remote
/// sampling unsupported") surfaced as the row's tooltip.
/// </param>
public record MachineActivitySnapshot(
  string MachineId,
  string DisplayName,
  bool Reachable,
  IReadOnlyList<ActivityItem> Items,
  DateTime SampledAtUtc,
  string? UnavailableReason);
