namespace QuaraLia.Core.Mesh;

/// <summary>
/// One rendered option in the per-chat target picker. Immutable
/// snapshot, built fresh by <see cref="HostMachinePolicy.BuildOptions"/> on
/// every open — never mutated in place.
/// </summary>
public sealed record HostMachineOption
{
	/// <summary>
	/// Stable id: a bare machine UUID for a frontend-machine option (the
	/// shape the stamp consumes); for a work-area option, its
	/// "{machineId}_0" work-area id (root area always _0) so the send-time
	/// ValidateWorkArea seam reads it. The renderer splits the prefix back
	/// for machine-recent/machine-capacity joins.
	/// </summary>
	public string MachineId { get; init; } = "";

	/// <summary>
	/// BuildOptions never leaves this blank: the local option falls back to "This machine" and a
	/// remote option falls back to its MachineId. Nothing here makes display names unique, though.
	/// Two machines can share one, so identify and match options by MachineId, never by this text.
	/// </summary>
	public string DisplayName { get; init; } = "";

	/// <summary>
	/// Whether this is the operated machine itself (MachineProfileStore's own
	/// local profile). Local-first: <see cref="HostMachinePolicy.BuildOptions"/>
	/// always places the local option first, always selectable, always the
	/// default selection.
	/// </summary>
	public bool IsLocal { get; init; }

	/// <summary>Whether this option starts selected.</summary>
	public bool IsDefault { get; init; }

	/// <summary>
	/// Whether this option can currently be selected. Entries that are NOT
	/// currently hostable are rendered disabled with a
	/// <see cref="DisabledReason"/>, never hidden (DNA: clear selection
	/// targets; hiding entirely would be mistaken for a missing machine).
	/// </summary>
	public bool IsSelectable { get; init; }

	/// <summary>
	/// Why this option is disabled, per 1c-6's own final wording — null when
	/// <see cref="IsSelectable"/> is true. Candidates (canonical strings):
	/// "Remote hosting not yet available" (callers pass
	/// <c>remoteHostingAvailable: false</c> until that capability lands,
	/// rather than hard-coding the literal here), "Offline",
	/// a usage-limit reason (e.g. "Session limit reached"),
	/// "CLI not authenticated", "Checking machine capabilities..." (still
	/// gathering — <c>HasChatCapability</c> is null while the mesh link is
	/// up), "Not connected to the mesh" (capability unknown and the
	/// rendezvous mesh link itself is down).
	///
	/// OUTDATED-NODE REASON: when the Node is below the floor, the selector
	/// names the canonical updater-owned floor message and is disabled
	/// independently of capability state — the message is distinguishable
	/// from "waiting to check", and it carries the observed version so an
	/// operator sees exactly what the Node runs.
	/// </summary>
	public string? DisabledReason { get; init; }

	/// <summary>
	/// Advisory note shown alongside the option, independent of
	/// <see cref="IsSelectable"/> — null when there's nothing to say.
	/// While the local machine is exhausted, the local option carries its
	/// limit wording here WITHOUT blocking the user from choosing it. This is
	/// NOT a new disabled state; it just labels the situation up front.
	/// </summary>
	public string? UsageNote { get; init; }
}
