namespace QuaraLia.Core.Mesh;

/// <summary>
/// A remote machine's host-relevant facts, as an immutable snapshot — lifted
/// into QuaraLia.Core so <see cref="HostMachinePolicy"/>
/// has no UI-assembly dependency, matching the
/// eng-DNA ("business logic owns data, UI renders") the rest of this
/// codebase's extracted helpers follow.
/// </summary>
public sealed record HostMachineCandidate
{
	/// <summary>The remote machine's host UUID.</summary>
	public string MachineId { get; init; } = "";

	/// <summary>The remote machine's display name.</summary>
	public string DisplayName { get; init; } = "";

	/// <summary>
	/// Whether the remote's own CLI session is authenticated, per its most
	/// recent local-machine-snapshot reply. Null = unknown (never heard from
	/// this machine's snapshot yet) — NOT treated as false (unknown never
	/// displays as capable and is reported as still checking).
	/// </summary>
	public bool? HasChatCapability { get; init; }

	/// <summary>
	/// Whether the remote is currently MESH-reachable — for the rendezvous
	/// mesh this simply means "its machine UUID is present in the hello
	/// list" (there is no richer per-machine liveness signal yet).
	/// </summary>
	public bool IsOnline { get; init; } = true;

	/// <summary>
	/// The remote's own reported QuaraLia version, raw — may carry a trailing
	/// envelope suffix ("0.1.118-0") that <see cref="HostMachinePolicy.IsBelowHostFloor"/>
	/// normalizes via <see cref="HeadlessVersion.Normalize"/> before comparing.
	/// Null/empty stays selectable — the floor check only fires on a
	/// POSITIVELY observed below-floor version.
	/// </summary>
	public string? ReportedVersion { get; init; }

	/// <summary>
	/// 1c-6's normalized aggregate-usage seam (null = unobserved — never
	/// treated as 100% or exhausted). <see cref="HostMachinePolicy.BuildOptions"/>
	/// reads only this, never <see cref="RawUsage"/>.
	/// </summary>
	public HostMachineUsage? Usage { get; init; }

	/// <summary>
	/// The raw per-machine utilization snapshot the durable rendezvous
	/// transport observed for this machine; null when unavailable.
	/// Kept alongside the normalized <see cref="Usage"/> so the renderer's
	/// richer window text (5h/weekly/daily) isn't lost even though the
	/// policy's own selectability rule only needs the normalized window tag.
	/// </summary>
	public HostMachineUtilization? RawUsage { get; init; }
}
