namespace QuaraLia.Core.Mesh;

/// <summary>
/// Pure classification and option-building rules for the per-chat host
/// machine picker. An
/// orchestration machine is unconditionally QuaraLia-capable by construction
/// (it ships QuaraLia), so the floor QuaraLia ships with IS the compatibility
/// baseline; there is no version parity rule, no skill-version level, no
/// policy-hash gate. The only version floor here is the minimum
/// orchestration-driving Node version — NOT a skill/parity level, NOT a
/// pairing-time gate, and NOT the general cross-compatibility rule (which
/// remains Headless-version ±1).
///
/// This class is deliberately Blazor/IPC-free so the classification can be
/// unit-tested without standing up the UI shell or a real mesh — the
/// eng-DNA convention the rest of this codebase's extracted Mesh/* helpers
/// follow. All inputs arrive as already-plain values; the Blazor component
/// owns the IPC wiring that gathers them.
///
/// Trust-boundary note: the hosting machine's CLI subject is the pairing
/// node operator's own identity, and any machine they control is in their
/// own trust domain already. The destination's SERVER-side
/// <c>ValidateChatHostMachine</c> re-check on send stays the actual
/// authority; this UI helper does not re-derive trust, it only filters the
/// obviously-unselectable entries up front.
/// </summary>
public static class HostMachinePolicy
{
	/// <summary>
	/// Canonical unselectable-reason tokens (1c-6's own final wording). Held
	/// as named constants — rather than inlined at the call sites — so
	/// the option-rendering code and the tests assert against one definition
	/// instead of several copies of the same literal string, which an edit to
	/// one site would silently drift from the others.
	/// </summary>
	public const string ReasonCliNotAuthenticated = "CLI not authenticated";
	/// <summary>
	/// Shown only while a remote machine's capability is still unknown and the mesh link is up.
	/// ReasonMeshLinkDown is the counterpart for the same unknown state when the link is down.
	/// </summary>
	public const string ReasonCheckingCapabilities = "Checking machine capabilities...";
	public const string ReasonMeshLinkDown = "Not connected to the mesh";
	public const string ReasonMachineOffline = "Offline";
	/// <summary>
	/// Checked before every other remote rule. While remote hosting is unavailable, every remote
	/// option carries this reason and never reaches the offline, version, usage or capability
	/// checks.
	/// </summary>
	public const string ReasonRemoteHostingUnavailable = "Remote hosting not yet available";

	/// <summary>
	/// Builds the machine options shown in the per-chat picker. The local
	/// machine is always first, always default, and always selectable by
	/// itself — it fires no files/report IPC.
	/// </summary>
	/// <param name="ownMachineId">The local machine's host UUID.</param>
	/// <param name="ownDisplayName">
	/// The local machine's display name; falls back to a neutral label when
	/// null/blank (the caller's <c>MachineProfileStore</c> lookup is
	/// best-effort).
	/// </param>
	/// <param name="remoteMachines">
	/// Every remote machine the caller's mesh currently reports — selectable
	/// or not. Entries with an empty MachineId, or whose MachineId matches the
	/// local machine's, are dropped defensively (DNA "never merge remote
	/// profiles into local"; the orchestrator's fan-out already excludes the
	/// origin machine, but the picker does not rely on that alone).
	/// </param>
	/// <param name="remoteHostingAvailable">
	/// Whether remote CHAT hosting — not mere orchestration, not mere mesh
	/// reachability — is genuinely available to this caller. Errs closed:
	/// when unknown, the caller passes false, and every remote option is
	/// disabled with <see cref="ReasonRemoteHostingUnavailable"/>.
	/// </param>
	/// <param name="meshLinkConnected">
	/// Whether the local QuaraLia app is actually connected to the rendezvous
	/// mesh (distinct from merely having a remote machine enumerated — a
	/// device can be listed from stale local state without CURRENTLY being
	/// reachable). When false and the device's capability is still unknown,
	/// the disabled reason names the disconnected link rather than a
	/// "still checking" message.
	/// </param>
	/// <param name="ownUsage">
	/// Own-machine usage signal. <c>null</c>: skip the own-machine exhaustion
	/// note entirely. When the local machine is exhausted, its option carries
	/// the matching limit wording as an advisory note only.
	/// </param>
	public static IReadOnlyList<HostMachineOption> BuildOptions(
		string? ownMachineId,
		string? ownDisplayName,
		IReadOnlyList<HostMachineCandidate>? remoteMachines,
		bool remoteHostingAvailable,
		bool meshLinkConnected = true,
		HostMachineUsage? ownUsage = null)
	{
		// The local option is added unconditionally and first, so index 0 is always the local
		// machine. This holds even when ownMachineId is null: MachineId then becomes "".
		List<HostMachineOption> options = new();
		options.Add(new HostMachineOption
		{
			MachineId = ownMachineId ?? "",
			DisplayName = string.IsNullOrWhiteSpace(ownDisplayName) ? "This machine" : ownDisplayName,
			IsLocal = true,
			IsDefault = true,
			IsSelectable = true,
			DisabledReason = null,
			// Surfaced as an advisory on the local option while the local
			// machine is exhausted — informational only, NEVER a selection
			// blocker (IsSelectable stays true).
			UsageNote = ownUsage is { IsExhausted: true } own ? LimitReason(own.ExhaustedWindow) : null,
		});

		// A null list and an empty list both yield just the local option.
		if (remoteMachines is null)
		{
			return options;
		}

		foreach (HostMachineCandidate candidate in remoteMachines)
		{
			// An entry with no id cannot be told apart from the local option built with a null own
			// id, so it is dropped rather than shown.
			if (string.IsNullOrEmpty(candidate.MachineId))
			{
				continue;
			}

			// The self-match check is skipped when the own id is unknown. The comparison is
			// ordinal, so ids that differ only in case count as different machines.
			if (!string.IsNullOrEmpty(ownMachineId)
			    && string.Equals(candidate.MachineId, ownMachineId, StringComparison.Ordinal))
			{
				continue;
			}

			bool selectable;
			string? reason;

			// The order of these branches is the priority of reasons: the first failing rule names
			// the option. For example, a machine that is offline and also below the floor shows
			// "Offline".
			if (!remoteHostingAvailable)
			{
				selectable = false;
				reason = ReasonRemoteHostingUnavailable;
			}
			else if (!candidate.IsOnline)
			{
				selectable = false;
				reason = ReasonMachineOffline;
			}
			// Floor-outdated Node: a pre-floor Node can be reachable yet
			// cannot accept remote chat hosting until updated.
			else if (IsBelowHostFloor(candidate.ReportedVersion))
			{
				selectable = false;
				// For a normalized version of 0.1.15, this reads "Node is out of date (0.1.15,
				// needs 0.1.16+)".
				reason = OutOfDateReason(HeadlessVersion.Normalize(candidate.ReportedVersion) ?? "");
			}
			else if (candidate.Usage is { IsExhausted: true } limited)
			{
				// A null Usage means usage was not observed and never blocks selection. Only a
				// positive exhaustion does.
				selectable = false;
				reason = LimitReason(limited.ExhaustedWindow);
			}
			else if (candidate.HasChatCapability == true)
			{
				// Only a positively known capability makes a remote option selectable. Null is not
				// treated as capable.
				selectable = true;
				reason = null;
			}
			else if (candidate.HasChatCapability == false)
			{
				selectable = false;
				reason = ReasonCliNotAuthenticated;
			}
			else
			{
				// Unknown capability is never selectable. The reason tells "still gathering" apart
				// from "cannot gather because the link is down".
				selectable = false;
				reason = meshLinkConnected ? ReasonCheckingCapabilities : ReasonMeshLinkDown;
			}

			// A blank display name falls back to the machine id, so the option never renders with
			// empty text.
			options.Add(new HostMachineOption
			{
				MachineId = candidate.MachineId,
				DisplayName = string.IsNullOrWhiteSpace(candidate.DisplayName) ? candidate.MachineId : candidate.DisplayName,
				IsLocal = false,
				IsDefault = false,
				IsSelectable = selectable,
				DisabledReason = reason,
			});
		}

		return options;
	}

	/// <summary>
	/// Canonical updater-owned floor message for a Node below
	/// <see cref="MinimumHostBundleVersion"/>. Carries the OBSERVED normalized
	/// version so the disabled option names what the Node actually runs.
	/// </summary>
	public static string OutOfDateReason(string observedVersion) =>
		$"Node is out of date ({observedVersion}, needs {MinimumHostBundleVersion}+)";

	/// <summary>
	/// True when a REPORTED version (pre-normalization — trailing envelope
	/// junk like "0.1.15-0" is stripped via <see cref="HeadlessVersion.Normalize"/>
	/// first) is BELOW the orchestration-driving floor. Null/empty normalized
	/// versions are never below the floor, so such a node is never
	/// hard-disabled merely for a missing version.
	/// </summary>
	public static bool IsBelowHostFloor(string? reportedVersion)
	{
		// Null or blank after normalization returns false, so a missing version never disables a
		// node.
		string? normalized = HeadlessVersion.Normalize(reportedVersion);
		return normalized is not null
		       && !string.IsNullOrWhiteSpace(normalized)
		       && Services.VersionHealthLedger.CompareVersions(normalized, MinimumHostBundleVersion) < 0;
	}

	/// <summary>
	/// The updater-owned minimum compatible Node version. Older Nodes can be
	/// observed but are not selectable hosts.
	/// </summary>
	public const string MinimumHostBundleVersion = "0.1.16";

	/// <summary>
	/// Utilization percentage at or above which a usage window counts as
	/// exhausted.
	/// </summary>
	public const double ExhaustedUtilizationThreshold = 100d;

	/// <summary>
	/// On-demand steering/send classifier: returns null when usage was not
	/// observed; otherwise flags the first window (session, weekly, daily)
	/// at or above <see cref="ExhaustedUtilizationThreshold"/>.
	/// </summary>
	public static HostMachineUsage? ClassifyUsage(
		bool observed,
		double session,
		double weekly,
		double daily)
	{
		// Null means "not observed". It is distinct from a returned usage with IsExhausted false,
		// which means observed and under every limit.
		if (!observed)
		{
			return null;
		}

		// The comparison is inclusive, so exactly 100 counts as exhausted. Windows are checked
		// session, then weekly, then daily, so only the first full one is reported. For example,
		// session 40, weekly 100, daily 120 reports Weekly.
		if (session >= ExhaustedUtilizationThreshold)
		{
			return new HostMachineUsage { IsExhausted = true, ExhaustedWindow = HostUsageWindow.Session };
		}

		if (weekly >= ExhaustedUtilizationThreshold)
		{
			return new HostMachineUsage { IsExhausted = true, ExhaustedWindow = HostUsageWindow.Weekly };
		}

		if (daily >= ExhaustedUtilizationThreshold)
		{
			return new HostMachineUsage { IsExhausted = true, ExhaustedWindow = HostUsageWindow.Daily };
		}

		return new HostMachineUsage { IsExhausted = false };
	}

	/// <summary>
	/// Orchestration-driving classification: SESSION exhausts at the caller's
	/// <paramref name="sessionCeiling"/>, WEEKLY at the caller's
	/// <paramref name="weeklyCeiling"/>, and DAILY at
	/// <see cref="ExhaustedUtilizationThreshold"/>. <see cref="ClassifyUsage"/>
	/// stays the 100% on-demand steering/send classifier.
	/// </summary>
	public static HostMachineUsage? ClassifyOrchestrationDrivable(
		bool observed,
		double session,
		double weekly,
		double daily,
		int sessionCeiling,
		int weeklyCeiling)
	{
		if (!observed)
		{
			return null;
		}

		// The int ceilings are compared against double utilization. For example, with
		// sessionCeiling 80, a session value of 80.0 is exhausted and 79.9 is not. The daily
		// window still uses the fixed 100 threshold.
		if (session >= sessionCeiling)
		{
			return new HostMachineUsage { IsExhausted = true, ExhaustedWindow = HostUsageWindow.Session };
		}

		if (weekly >= weeklyCeiling)
		{
			return new HostMachineUsage { IsExhausted = true, ExhaustedWindow = HostUsageWindow.Weekly };
		}

		if (daily >= ExhaustedUtilizationThreshold)
		{
			return new HostMachineUsage { IsExhausted = true, ExhaustedWindow = HostUsageWindow.Daily };
		}

		return new HostMachineUsage { IsExhausted = false };
	}

	/// <summary>
	/// Maps a window to its canonical 1c-6 disabled-option wording. Lives here
	/// alongside <see cref="ClassifyUsage"/> rather than on
	/// <see cref="HostMachineUsage"/> so the single wording point stays in the
	/// policy layer, not the model layer.
	/// </summary>
	public static string LimitReason(HostUsageWindow window) => window switch
	{
		HostUsageWindow.Session => "Session limit reached",
		HostUsageWindow.Weekly => "Weekly limit reached",
		HostUsageWindow.Daily => "Daily limit reached",
		_ => "Usage limit reached",
	};
}
