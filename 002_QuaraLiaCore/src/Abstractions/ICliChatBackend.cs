using System.Text.Json;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Abstractions;

/// <summary>
/// Extracted contract formalizing the existing <c>CliChatBackend</c> member surface,
/// per the adopted hard-clean-cut-hosting-boundary determination. <c>CliChatBackend</c>
/// (Claude CLI) will adopt this interface through the shared application service
/// (<c>ChatSendService</c>) — alongside a sibling Headless/model-API implementation.
/// This file only defines the boundary; it deliberately does NOT change
/// <c>CliChatBackend</c>'s send path, ownership rules, or transcript handling.
///
/// CliChatBackend's existing micro-members (<c>IsProcessAlive</c>,
/// <c>HasEverBeenAlive</c>, <c>CliSessionId</c>) and PascalCase method surface
/// (<c>SendMessage</c>/<c>Cancel</c>/<c>RestoreSession</c>/<c>RunOneShotAsync</c>) are
/// preserved here for current-call-site compatibility.
///
/// `RunOneShotAsync` joins the contract alongside `SendMessage`, per the adopted
/// agent-provider-abstraction plank — see its own doc comment for the shape.
///
/// The bare session-lifecycle methods (<c>ResetSessionAsync</c> — one-shot
/// kill-and-forget — and <c>StopSessionAsync</c>, the slot-hygiene variant)
/// formalize on this contract as default members that run the existing sync
/// bodies and return a completed task. Implementations whose sync bodies
/// do not finish the work synchronously owe overrides — the defaults would
/// otherwise hand back false-green completed tasks (a no-op lifecycle call
/// is "done" while the process still runs).
/// </summary>
public interface ICliChatBackend : IDisposable
{
	/// <summary>
	/// This default reports only current liveness, so it turns false again once the process exits.
	/// An implementation that must remember a past start owes its own override. Like the other
	/// default members here, it is reachable only through an ICliChatBackend-typed reference unless
	/// the class declares it itself.
	/// </summary>
	public bool HasEverBeenAlive => IsProcessAlive;

	/// <summary>The CLI session id the backend currently holds.</summary>
	string CliSessionId { get; }

	/// <summary>Whether the backing CLI process is currently running.</summary>
	bool IsProcessAlive { get; }

	/// <summary>Fires per assistant text fragment as it streams in.</summary>
	event Action<string> OnTextDelta;
	/// <summary>Fires with an extended-thinking block's accumulated text.</summary>
	event Action<string> OnThinkingDelta;
	/// <summary>Fires (toolUseId, toolName, inputSummary) when the model starts a tool call.</summary>
	event Action<string, string, string> OnToolUseStarted;
	/// <summary>Fires (toolUseId, toolName, resultSummary) when a tool call resolves.</summary>
	event Action<string, string, string> OnToolResult;
	/// <summary>Fires once a turn fully completes, with its cost/usage summary.</summary>
	event Action<ResultData> OnCompleted;
	/// <summary>Fires for a fatal CLI-process error (distinct from a recoverable
	/// stream stall — see OnStreamStalled/OnStreamResumed).</summary>
	event Action<string> OnError;
	/// <summary>Fires when the backing CLI process or its control pipe fails or vanishes
	/// while the app/chat is still expecting one — process exit, broken pipe, closed
	/// stream, unusable stdin. Distinct from <c>OnError</c> (a stream-content error a
	/// live process reported): this is the backend channel's own death, so the
	/// subscriber can reset its idle-state guards instead of sitting on a turn guard
	/// the dead backend will never clear or answer for.</summary>
	event Action<CliTransportFault> OnTransportFault;
	/// <summary>Fires (requestId, toolName, inputSummary, inputElement) when the CLI
	/// asks for permission to run a tool.</summary>
	event Action<string, string, string, JsonElement> OnControlRequest;

	/// <summary>Fires once when the backend is about to emit its FIRST text
	/// delta for an assistant turn. Distinct from <c>OnTextDelta</c> (which
	/// fires per fragment); lets a subscriber replace a speculative "still
	/// working" placeholder with the real first segment at exact text-start
	/// time rather than waiting for the first buffered fragment to drain.
	/// Reset per send (see CliChatBackend.SendMessage) so a second turn fires
	/// again.</summary>
	event Action OnTextBlockStart;
	/// <summary>Fires with a file path after the CLI's own tool call touched it.</summary>
	event Action<string> OnFileChanged;
	/// <summary>Fires once a session is established (new or resumed).</summary>
	event Action<string, string, List<string>> OnSessionStarted;
	/// <summary>Fires when the stream indicates a rate-limit response (heuristic).</summary>
	event Action OnRateLimitDetected;
	/// <summary>Fires when the stream indicates an authentication error (heuristic).</summary>
	event Action OnAuthenticationError;
	/// <summary>Fires when no stream output has arrived for a prolonged period.</summary>
	event Action<int> OnStreamStalled;
	/// <summary>Fires once a stall recovers and output flows again.</summary>
	event Action OnStreamResumed;
	/// <summary>Fires when the CLI begins a new API message (`stream_event`
	/// `message_start`): the new message's id (the response/run identity the
	/// host's ownership token carries), input token count, cache-read token
	/// count, and cache-creation token count — verbatim off
	/// `event.message.usage`. Usage names verbatim so future
	/// diagnostics need no downstream contract change.</summary>
	event Action<string, int, int, int> OnMessageStarted;
	/// <summary>Fires when the CLI reports an upstream API retry
	/// (<c>system</c>/<c>api_retry</c>) — the per-attempt number, the
	/// max-retries count, the (nullable) HTTP status code, the backoff delay
	/// in milliseconds, and the error class, verbatim off the frame. Chat
	/// surfaces treat this as proof-of-life: a turn receiving it is alive —
	/// the Anthropic service is pushing upstream-retry status through its
	/// own instrumented channel — and must never read as a stale stream.</summary>
	event Action<int, int, int?, double, string> OnApiRetry;
	/// <summary>Fires when the CLI signals a context compaction is in
	/// progress (`system`/`status`, `status: "compacting"`), carrying the
	/// compaction cause (e.g. `manual`, `auto`) verbatim. Ephemeral —
	/// conveyed through the subscribing chat's existing "still working"
	/// signal only, never persisted as a chat message.</summary>
	event Action<string> OnCompactionDetected;
	/// <summary>Fires for other system notifications worth surfacing but not
	/// persisting — currently the first <c>init</c> frame's session-ready
	/// notice (<c>"CLI session ready"</c>), distinct from per-session
	/// <c>OnSessionStarted</c> which carries resume-specific data.</summary>
	event Action<string> OnSystemNotification;
	/// <summary>Fires when a task_started system notification arrives (sub-agent, shell, or observable background task begins).
	/// Subscribers upsert a CliBackgroundTask into their authoritative per-chat registry keyed by Id.</summary>
	event Action<CliBackgroundTask> OnBackgroundTaskStarted;
	/// <summary>Fires when a task_progress notification arrives, carrying cumulative
	/// progress (duration, token count, tool use count, fraction) and the latest
	/// tool name observed. Subscribers UPDATE existing registry entries — never
	/// create one from this event alone (progress frames may fire before/without a
	/// started frame being observed, defensively).</summary>
	event Action<string, int?, int?, double?, string> OnBackgroundTaskProgress;
	/// <summary>Fires when a task_updated notification arrives (a status refinement,
	/// e.g. Running → WaitingForPermission/Backgrounded/Completed). Subscribers
	/// UPDATE existing registry entries — never create one from this alone.</summary>
	event Action<string, string, string> OnBackgroundTaskUpdated;
	/// <summary>Fires when a task_notification (terminal result) arrives: task id,
	/// final status, output summary, output file path, and the CLI-owned
	/// tool_use_id. Subscribers mark the registry entry terminal via
	/// background-task-registry's projection rules and send once to AttentionNotifier.</summary>
	event Action<string, string, string, string, string> OnBackgroundTaskNotification;
	/// <summary>Fires with the tracker's FULL authoritative per-chat registry
	/// snapshot after BackgroundTaskTracker has already folded this frame's
	/// started/progress/updated/notification into it — subscribers REPLACE
	/// their own copy wholesale (never incrementally merge).</summary>
	event Action<IReadOnlyList<CliBackgroundTask>> OnBackgroundTasksChanged;

	/// <summary>
	/// Enqueues a chat turn. When <paramref name="autoStart"/> is <c>false</c>
	/// (slot-hygiene's stop path — the turn stays queued dormant so the
	/// conversation survives <c>StopSession</c>) the pump doesn't wake. Claude
	/// ignores the parameter entirely (false-or-true behaves identically);
	/// Headless dispatches nothing when false and wakes its own worker when
	/// true.
	/// </summary>
	bool SendMessage(
		string text,
		IReadOnlyList<FileAttachment>? attachments = null,
		bool autoStart = true);

	/// <summary>Cancels the turn currently being processed.</summary>
	void Cancel();

	/// <summary>
	/// Answers a permission request raised through OnControlRequest. requestId must be the id that
	/// event delivered. The trailing arguments are optional and default to null, so a plain answer
	/// needs only the id and behavior.
	/// </summary>
	bool SendControlResponse(
		string requestId,
		string behavior,
		string? updatedInputJson = null,
		string? toolUseId = null,
		string? errorMessage = null);

	/// <summary>
	/// Restores the backend to a prior CLI session id (by assigning its internal
	/// session id; actual process resume is lazy, on the next <c>SendMessage</c>).
	/// No-op while a turn is actively processing.
	/// </summary>
	void RestoreSession(string cliSessionId);

	/// <summary>
	/// One-shot non-interactive call against the model API and/or CLI process —
	/// the surface the read-only host-monitor agent will bind to, and used
	/// internally by <c>ConversationChatManager</c>'s legacy compaction path
	/// for context summarization, preserving its original
	/// model-override-only-no-tools semantics.
	/// </summary>
	Task<string> RunOneShotAsync(string prompt, string systemPrompt, string? modelCliValue, CancellationToken ct);

	// Runtime-adjustable model override, mirroring the most-recurring runtime
	// knob the existing backend already applies via a `change_model` control
	// request (--resume doesn't allow --model on the next spawn, so it's a
	// control request instead).
	string? ModelOverride { get; set; }

	/// <summary>
	/// Prepares the backend to rebuild its session from a cold context window (fresh
	/// CLI process on the next send) while preserving the conversation's
	/// <c>--resume</c> thread continuity — for memory-pressure slot pruning.
	/// Precondition-gated and non-interrupting (no kill on an in-flight turn),
	/// mirroring <c>StopSession</c>. Distinct from <c>ResetSessionSync</c>
	/// (kill AND forget all continuity).
	/// </summary>
	void ClearSessionForContextRebuild();

	/// <summary>
	/// The synchronous core that <c>ResetSessionAsync</c> runs — wire teardown
	/// plus continuity/residue-state clear, kill-and-forget (one-shot destroy
	/// path).
	/// </summary>
	void ResetSessionSync();

	/// <summary>
	/// Sync counterpart of <c>StopSessionAsync</c> — releases the held slot
	/// while preserving restorable conversation continuity. No-op unless idle;
	/// see CliChatBackend.StopSession for the full precondition contract.
	/// </summary>
	void StopSession();

	// Surfaces the backend's own process id for diagnostics/runtime snapshots.
	int? ProcessId { get; }

	/// <summary>Returns the pre-edit file contents CliChatBackend captured for a path,
	/// or null if none was recorded. Consumed by the existing chat-edit revert flow.</summary>
	string? GetFileSnapshot(string filePath);

	/// <summary>Drains all captured file snapshots (called when a chat is removed so the
	/// per-chat dictionary doesn't grow unbounded).</summary>
	void ClearFileSnapshots();

	/// <summary>Runs <see cref="ResetSessionSync"/> and returns a completed task.</summary>
	public Task ResetSessionAsync()
	{
		// The sync body runs on the caller's thread before this returns, so the work is already
		// finished, or already failed, when the task is handed back. Because the method is not
		// async, an exception from ResetSessionSync propagates directly to the caller instead of
		// being stored in the task. Awaiting adds no wait.
		ResetSessionSync();
		return Task.CompletedTask;
	}

	/// <summary>Runs <see cref="StopSession"/> and returns a completed task.</summary>
	public Task StopSessionAsync()
	{
		// This is the same shape as ResetSessionAsync. When StopSession does nothing because the
		// backend is not idle, the caller still gets a completed task. A completed task therefore
		// does not show that the slot was released.
		StopSession();
		return Task.CompletedTask;
	}
}
