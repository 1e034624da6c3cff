using System;
using System.Collections.Generic;
using System.Linq;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services
{
	/// <summary>
	/// Pure live-tracker for in-flight cognit calls.
	/// </summary>
	/// <remarks>
	/// <b>Events MAY fire on any thread.</b> Subscribers handle their own marshal/lock as needed;
	/// the tracker just snapshots under its internal lock and invokes the handler.
	/// </remarks>
	public class CognitActivityTracker
	{
		private readonly object _lock = new();
		private readonly Dictionary<string, CognitActivity> _active = new();

		/// <summary>
		/// Optional resolver from machine_id → human machine name.
		/// </summary>
		public Func<string, string?>? MachineNameResolver { get; set; }

		/// <summary>Fires when a call begins executing.</summary>
		public event Action<CognitActivity>? Started;
		/// <summary>Fires when a call completes.</summary>
		public event Action<CognitActivity, CognitCallOutcome>? Finished;

		/// <summary>Mark a call as started. Returns the activity ID to pass to <see cref="End"/> / <see cref="Fallback"/>.</summary>
		/// <param name="role">Free-string role name (e.g. "cognit:logic", "subject:Observer").</param>
		/// <param name="target">Effective target this role resolved to.</param>
		/// <param name="cognit">Specific cognit selected (null for Claude-CLI / Local).</param>
		public string Begin(string role, RoleTarget target, Cognit? cognit)
		{
			// The "n" format gives 32 hex digits with no hyphens.
			var id = Guid.NewGuid().ToString("n");
			var activity = new CognitActivity(
				ActivityId:  id,
				Role:        role,
				CognitId:    cognit?.Id,
				CognitLabel: ResolveLabel(target, cognit),
				TargetKind:  target.Kind,
				MachineId:   target.MachineId,
				StartedUtc:  DateTime.UtcNow);
			// Handlers are invoked after the lock is released, so a slow subscriber never blocks
			// Begin or End on other threads.
			lock (_lock) _active[id] = activity;
			// A throwing handler is logged and swallowed. The entry stays registered and the
			// caller still gets its id for End.
			try { Started?.Invoke(activity); }
			catch (Exception ex) { CoreDiagnostics.Log("COGNIT_ACTIVITY", $"Started handler threw (swallowed): {ex.Message}"); }
			return id;
		}

		/// <summary>Mark an active call as completed.</summary>
		public void End(string activityId, CognitCallOutcome outcome)
		{
			CognitActivity removed;
			lock (_lock)
			{
				// An unknown or already-ended id returns silently. End is therefore idempotent,
				// and Finished fires at most once per id.
				if (!_active.TryGetValue(activityId, out var a)) return;
				_active.Remove(activityId);
				removed = a;
			}
			try { Finished?.Invoke(removed, outcome); }
			catch (Exception ex) { CoreDiagnostics.Log("COGNIT_ACTIVITY", $"Finished handler threw (swallowed): {ex.Message}"); }
		}

		/// <summary>
		/// Note a fallback to Claude CLI — mutates the ACTIVE entry in place (no event is raised).
		/// </summary>
		public void Fallback(string activityId, string reason)
		{
			lock (_lock)
			{
				if (!_active.TryGetValue(activityId, out var a)) return;
				// The record is immutable, so a modified copy replaces the entry. Snapshots
				// already handed out through Started or GetActive keep FellBackToClaude false.
				_active[activityId] = a with { FellBackToClaude = true, FallbackReason = reason };
			}
		}

		/// <summary>Snapshot of currently in-flight activities.</summary>
		public IReadOnlyList<CognitActivity> GetActive()
		{
			// The list is copied inside the lock, so callers can iterate it without holding the
			// lock while other threads Begin or End.
			lock (_lock) return _active.Values.ToList();
		}

		/// <summary>
		/// Resolve the human-readable label for a target — single authoritative place so every
		/// surface shows the same string.
		/// </summary>
		/// <remarks>
		/// Priority:
		/// <list type="number">
		/// <item><description>cognit.Name when set.</description></item>
		/// <item><description>RoleTarget.Model when set.</description></item>
		/// <item><description>"Claude" fallback.</description></item>
		/// </list>
		/// </remarks>
		public static string ResolveLabel(RoleTarget target, Cognit? cognit)
		{
			// IsNullOrEmpty, not IsNullOrWhiteSpace, is used here. A name of spaces therefore
			// still wins over the model.
			if (!string.IsNullOrEmpty(cognit?.Name)) return cognit!.Name!;
			if (!string.IsNullOrEmpty(target.Model)) return target.Model!;
			return "Claude"; // no cognit name and no explicit model
		}

		/// <summary>
		/// Build the generation transparency line, e.g.
		/// <c>"Castus — Confabulator (narrative on Huge MacBook) (fell back to Claude: …)"</c>.
		/// </summary>
		/// <param name="subjectLabel">The subject/agent label, e.g. <c>"Castus"</c>.</param>
		/// <param name="role">Role name, e.g. <c>"narrative"</c>.</param>
		/// <param name="target">Effective target this role resolved to.</param>
		/// <param name="cognit">Specific cognit selected (null for Claude-CLI / Local).</param>
		/// <param name="fellBackToClaude">Whether the call fell back to Claude CLI.</param>
		/// <param name="fallbackReason">Reason for the fallback (only meaningful when <paramref name="fellBackToClaude"/> is true).</param>
		/// <param name="machineNameResolver">Optional machine_id → name resolver for MeshNode targets.</param>
		public static string DescribeGeneration(string subjectLabel, string role,
			RoleTarget target, Cognit? cognit, bool fellBackToClaude, string? fallbackReason,
			Func<string, string?>? machineNameResolver = null)
		{
			// Build "(<role> on <machine>)" / "(<role>)" suffix — only MeshNode calls get the
			// machine suffix.
			string machinePart = "";
			if (target.Kind == RoleTargetKind.MeshNode)
			{
				string? name = target.MachineId != null
					? machineNameResolver?.Invoke(target.MachineId)
					: null;
				// A missing resolver, a null result or a blank result falls back to the raw
				// machine id. With no machine id at all, the label is empty.
				string label = string.IsNullOrWhiteSpace(name) ? (target.MachineId ?? "") : name!;
				machinePart = " on " + label;
			}

			// Example: subject "Castus", label "Confabulator", role "narrative", not MeshNode
			// gives "Castus — Confabulator (narrative)".
			var line = $"{subjectLabel} — {ResolveLabel(target, cognit)} ({role}{machinePart})";
			if (fellBackToClaude)
				line += " (fell back to Claude: " + fallbackReason + ")";
			return line;
		}

		/// <summary>
		/// Build the human-friendly line for an in-flight activity.
		/// </summary>
		/// <remarks>
		/// Examples:
		/// <list type="bullet">
		/// <item><description><c>"qwen3-coder-30b — subject:Observer on Huge (fell back to Claude: timeout)"</c></description></item>
		/// <item><description><c>"qwen2.5-coder-7b — cognit:logic"</c></description></item>
		/// <item><description><c>"Claude — subject:Narrator"</c></description></item>
		/// </list>
		/// The "on &lt;machine&gt;" segment appears only for MeshNode targets; when the
		/// <paramref name="machineNameResolver"/> cannot resolve the peer name the
		/// raw machine_id is shown.
		/// </remarks>
		/// <param name="a">The activity to describe.</param>
		/// <param name="machineNameResolver">Optional machine_id → name resolver for MeshNode targets.</param>
		public static string Describe(CognitActivity a, Func<string, string?>? machineNameResolver = null)
		{
			// This uses the label captured at Begin rather than resolving it again, so it matches
			// the Started event.
			var line = $"{a.CognitLabel} — {a.Role}";

			if (a.TargetKind == RoleTargetKind.MeshNode)
			{
				string? name = a.MachineId != null
					? machineNameResolver?.Invoke(a.MachineId)
					: null;
				string label = string.IsNullOrWhiteSpace(name) ? (a.MachineId ?? "") : name!;
				line += " on " + label;
			}

			if (a.FellBackToClaude)
				line += " (fell back to Claude: " + a.FallbackReason + ")";

			return line;
		}
	}
}
