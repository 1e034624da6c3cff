using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services
{
    /// <summary>
    /// One bounded standing-instruction pass for SECRETARY-backed chats.
    ///
    /// The scheduler (<see cref="SecretaryStandingInstructionScheduler"/>) only
    /// provides a time gate. This pass is what enforces the real policy by
    /// construction:
    ///   - a pass calls the Secretary role seam at most once, inside
    ///     <see cref="RunDueAsync"/>;
    ///   - <see cref="RunDueAsync"/> is awaited while the caller holds the
    ///     scheduler's per-chat in-flight slot, so passes for one chat cannot
    ///     overlap;
    ///   - every message it can write goes through the injected write seam,
    ///     which the caller binds to the chat-message substrate with the
    ///     read-only guard enforced at write time.
    /// </summary>
    public sealed class SecretaryStandingInstructionPass
    {
        /// <summary>
        /// Role this pass calls. Always "secretary". An implementation must
        /// invoke the Secretary role seam and never write a model string.
        /// </summary>
        public const string Role = "secretary";

        // Prompt bounds. Kept small and fixed regardless of project size.
        private const int MaxTailMessages = 12;
        private const int MaxMessageChars = 4000;
        /// <summary>
        /// A tail of 12 messages clipped to 4000 chars each could reach 48000 chars, so the 24000
        /// total budget is what limits a busy tail, not the per-message clip.
        /// </summary>
        private const int MaxTranscriptChars = 24000;

        // RecordPass outcome strings. Each RunDueAsync exit goes through
        // RecordPass exactly once, so the row always names what happened.
        private const string OutcomeActed = "acted";
        /// <summary>
        /// Recorded when the write seam returns false. Unlike the stand-downs, it carries no
        /// stand-down prefix.
        /// </summary>
        private const string OutcomeDeclinedReadOnly = "declined:read-only";
        private const string OutcomeStandDownPrefix = "stand-down";
        // Short reason names for the two pre-model stand-downs.
        private const string ReasonNoNewReply = "no-new-reply";
        private const string ReasonHourlyCeiling = "hourly-ceiling";

        // Secretary self-limit ceiling. Acting passes are capped per one-hour
        // window via the persisted PostsThisHour/PostsHourStartedAtUtc fields.
        // The rolling window resets after an hour.
        private const int MaxPostsPerHour = 3;

        // Authority line placed in every written message, after the attribution
        // prefix and outside the model's reply.
        private const string AuthoritySentence =
            "Acting on a standing instruction the owner set for this chat, and carrying the owner's authority for exactly what that instruction covers.";

        /// <summary>
        /// System prompt for the secretary role. Makes the STAND DOWN / ACT
        /// decision line explicit and rejects message-writing as the response
        /// to a STAND DOWN result. This prompt is the whole behavioral gate for
        /// decline-to-act: the control word is the first line of the reply, and
        /// only ACT authorises a message.
        /// </summary>
        internal const string SystemPrompt =
            "You are a project secretary acting on a STANDING INSTRUCTION the owner left running for one chat.\n" +
            "You run on a recurring pass. Most passes should do nothing: only speak when the standing instruction\n" +
            "clearly calls for a message right now, given the recent chat state.\n\n" +
            "Your reply MUST begin with a control line, on its own first line, in one of exactly two forms:\n\n" +
            "ACT\n" +
            "STAND DOWN: <short reason>\n\n" +
            "- Use STAND DOWN when the instruction does not call for a message this pass. Give a short reason after\n" +
            "  the colon. Write nothing else.\n" +
            "- Use ACT only when the instruction calls for a message now. Put the control word ACT on the first line\n" +
            "  by itself, then the message body on the following lines.\n\n" +
            "When you ACT, write ONLY the message body. Do NOT add any name, signature, role label, greeting, or\n" +
            "attribution of any kind — that is added automatically and outside your control. Do NOT claim to be the\n" +
            "owner. Keep the body focused on exactly what the standing instruction covers.";

        private readonly SecretaryStandingInstructionStore _store;
        private readonly LlmRoleRouter _router;
        private readonly Func<string, int, IReadOnlyList<ChatMessage>> _loadTail;
        private readonly Func<string, long> _getMaxSeq;
        /// <summary>
        /// Null makes the prompt show the sub-chat state as unknown.
        /// </summary>
        private readonly Func<string, IReadOnlyList<string>>? _subChatStatusLines;
        private readonly Func<string, string> _machineDisplayName;
        // Routes one secretary response to the chat-message substrate and
        // returns whether a normal chat message was written: (chatId, text,
        // createdAtUtc, idempotencyKey, readOnly, projectPath) -> true if a
        // chat message row was written; false if it was not.
        private readonly Func<string, string, DateTime, string, bool, string, bool> _write;
        private readonly Func<DateTime> _utcNow;

        /// <param name="store">Persisted standing-instruction rows.</param>
        /// <param name="router">Role router; ResolveCognit supplies the attribution cognit name at call time.</param>
        /// <param name="loadTail">Loads the chat's most recent messages. Never null.</param>
        /// <param name="getMaxSeq">Reads the chat's current max message sequence.</param>
        /// <param name="subChatStatusLines">Optional. Returns coarse status lines for the chat's open pings.</param>
        /// <param name="machineDisplayName">Resolves an agent machine id to its display name for the attribution line.</param>
        /// <param name="write">Routes one response into the chat-message substrate; returns true when a normal chat message row was written, false when it was not.</param>
        /// <param name="utcNow">Clock seam; defaults to <see cref="DateTime.UtcNow"/>.</param>
        public SecretaryStandingInstructionPass(
            SecretaryStandingInstructionStore store,
            LlmRoleRouter router,
            Func<string, int, IReadOnlyList<ChatMessage>> loadTail,
            Func<string, long> getMaxSeq,
            Func<string, IReadOnlyList<string>>? subChatStatusLines,
            Func<string, string> machineDisplayName,
            Func<string, string, DateTime, string, bool, string, bool> write,
            Func<DateTime>? utcNow = null)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _router = router ?? throw new ArgumentNullException(nameof(router));
            _loadTail = loadTail ?? throw new ArgumentNullException(nameof(loadTail));
            _getMaxSeq = getMaxSeq ?? throw new ArgumentNullException(nameof(getMaxSeq));
            // This is the only optional seam, so it is not null-checked.
            _subChatStatusLines = subChatStatusLines;
            _machineDisplayName = machineDisplayName ?? throw new ArgumentNullException(nameof(machineDisplayName));
            _write = write ?? throw new ArgumentNullException(nameof(write));
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Runs one bounded pass for a time-due instruction.
        ///
        /// Pre-model stand-downs (ordered freshness-first):
        ///   1. Freshness: once a message has been posted, stand down unless the
        ///      chat's current max sequence has advanced past the row's
        ///      LastActivityMarker — nothing new to act on this pass.
        ///   2. Hourly ceiling: if PostsThisHour reaches
        ///      <see cref="MaxPostsPerHour"/> within the rolling hour window,
        ///      stand down — the self-limit ceiling is exhausted.
        /// Both stand-downs call <see cref="SecretaryStandingInstructionStore.RecordPass"/>
        /// so the row is always mutated exactly once per pass.
        ///
        /// When neither pre-check stops the pass, calls the Secretary role seam
        /// via <see cref="LlmRoleRouter.GenerateWithFallbackAsync"/> and parses
        /// the reply:
        /// - <c>STAND DOWN</c>: halts, records outcome, no message.
        /// - <c>ACT</c>: passes the body through the write seam (which enforces
        ///   the read-only guard at write time). Records outcome. Stores the read
        ///   marker as the activity marker when a message is actually written.
        /// </summary>
        public async Task RunDueAsync(SecretaryStandingInstruction inst, CancellationToken ct)
        {
            // A null instruction or an empty chat id returns without touching the store.
            if (inst is null) return;
            var chatId = inst.ChatId;
            if (string.IsNullOrEmpty(chatId)) return;

            // Re-read the row so every check below sees the persisted marker
            // and counters, not the caller's possibly stale snapshot.
            var current = _store.Get(chatId);
            // A row removed after the caller's snapshot ends the pass here with nothing recorded.
            if (current is null) return;

            // Cooperative cancel before the first external operation.
            ct.ThrowIfCancellationRequested();

            // One timestamp is used for every RecordPass and for the message's createdAtUtc, so
            // the row and the message carry the same time.
            var now = _utcNow();

            // Read the chat's current max sequence now; this value becomes
            // LastActivityMarker when a message is written.
            long marker;
            try
            {
                // Read before the model call, so messages posted while the reply is generated stay
                // newer than the marker stored for this pass.
                marker = _getMaxSeq(chatId);
            }
            catch (OperationCanceledException)
            {
                // Rethrown ahead of the general catch so a cancel is not recorded as an error
                // stand-down. A cancelled pass leaves the row unchanged.
                throw;
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SEC_STANDING_PASS", $"max-seq read threw for chat {chatId}: {ex.Message}");
                // A failed read falls back to the stored marker, or 0 when there is none. That
                // value is never greater than the stored marker, so a chat that already has a post
                // stands down as no-new-reply instead of treating the failure as fresh activity. A
                // chat never posted to still goes on to the model.
                marker = current.LastActivityMarker ?? 0;
            }

            ct.ThrowIfCancellationRequested();

            // 1. Freshness: once a message has been posted, stand down unless the
            //    max sequence has advanced past LastActivityMarker.
            if (current.LastPostAtUtc is not null
                && !(current.LastActivityMarker is { } lastMarker && marker > lastMarker))
            {
                // Example: stored marker 40 and current max 40 give a stand-down, while 41 lets
                // the pass continue. A row with no LastPostAtUtc skips this check, so the first
                // post needs no new activity. This check runs before the ceiling, so the outcome
                // names no-new-reply even when the ceiling is also reached.
                RecordStandDown(chatId, now, ReasonNoNewReply, current.LastActivityMarker);
                return;
            }

            // 2. Hourly ceiling: if PostsThisHour >= MaxPostsPerHour within
            //    the rolling PostsHourStartedAtUtc window, stand down.
            if (IsHourlyCeilingReached(current, now))
            {
                RecordStandDown(chatId, now, ReasonHourlyCeiling, current.LastActivityMarker);
                return;
            }

            ct.ThrowIfCancellationRequested();

            // 3. Secretary role call. The seam resolves the current (possibly
            //    redirected) target on every call, so nothing here pins a model
            //    or provider. Validate: reply must begin with STAND DOWN or ACT.
            var prompt = BuildPrompt(current);
            ct.ThrowIfCancellationRequested();
            string reply;
            try
            {
                reply = await _router
                    .GenerateWithFallbackAsync(Role, prompt, SystemPrompt, null, ct)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Fallback chain exhausted or provider unavailable: close the
                // pass as a stand-down with an error reason so RecordPass is
                // always the single state mutator for this attempt.
                CoreDiagnostics.Log("SEC_STANDING_PASS", $"model call failed for chat {chatId}: {ex.Message}");
                // Example outcome: "stand-down:error:TimeoutException". The old marker is kept, so
                // the same activity stays eligible on a later pass.
                RecordStandDown(chatId, now, $"error:{ex.GetType().Name}", current.LastActivityMarker);
                return;
            }

            var decision = ParseDecision(reply);

            // Every non-ACT result, including empty and malformed replies, becomes a stand-down
            // carrying the parsed reason, e.g. "stand-down:malformed:act-no-body".
            if (!decision.Act)
            {
                RecordStandDown(chatId, now, decision.Reason, current.LastActivityMarker);
                return;
            }

            // 4. ACT: attribute deterministically, then write through the seam.
            //    The authority line is outside the model's reply and cannot be
            //    altered by model output.
            var attributedText = BuildAttributedText(decision.Body);

            // A cancel that arrives after the model replied discards the reply without any
            // RecordPass, so the same activity can be tried again.
            ct.ThrowIfCancellationRequested();

            // The idempotency key includes the current marker so a crash-retry
            // of the same pass presents the same key, preventing double-write
            // even if the pass is re-entered.
            var idempotencyKey = $"sec-standing:{chatId}:{marker}";

            // 5. Deliver the response. The seam routes it to the chat-message substrate;
            //    the read-only guard is enforced at write time in that substrate. The
            //    pass only advances the marker when the seam reports that a real chat
            //    message row was written.
            bool written;
            try
            {
                // The read-only flag is passed as true; projectPath is forwarded so
                // the message applies to the correct chat.ProjectPath.
                written = _write(chatId, attributedText, now, idempotencyKey, true, inst.ProjectPath);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SEC_STANDING_PASS", $"write threw for chat {chatId}: {ex.Message}");
                // A throwing write is recorded as "stand-down:error:write:<type>", not as a
                // declined write, and keeps the old marker.
                RecordStandDown(chatId, now, $"error:write:{ex.GetType().Name}", current.LastActivityMarker);
                return;
            }

            // Record the pass once, with the outcome reflecting what actually
            // happened: a written message acts and advances the marker; a
            // declined write leaves marker/post state unchanged and is
            // recorded distinctly from 'acted'.
            if (written)
                _store.RecordPass(chatId, now, OutcomeActed, true, marker);
            else
                _store.RecordPass(chatId, now, OutcomeDeclinedReadOnly, false, current.LastActivityMarker);
        }

        // ---------------------------------------------------------------
        // Internal helpers
        // ---------------------------------------------------------------

        /// <summary>
        /// Closes a pass as a stand-down by calling <see cref="SecretaryStandingInstructionStore.RecordPass"/>
        /// once. This is the single place that records pre-model and parse stand-downs,
        /// ensuring every exit path produces exactly one state mutation. Callers pass the
        /// row's existing marker as <paramref name="preservedMarker"/>.
        ///
        /// Callers do not post anything: the pass is recorded as not posted.
        /// </summary>
        private void RecordStandDown(
            string chatId,
            DateTime now,
            string reason,
            long? preservedMarker)
        {
            // An empty or whitespace reason gives the bare "stand-down"; otherwise the result is
            // like "stand-down:hourly-ceiling". ParseDecision never returns an empty reason for a
            // non-acting decision.
            var outcome = string.IsNullOrWhiteSpace(reason)
                ? OutcomeStandDownPrefix
                : OutcomeStandDownPrefix + ":" + reason;
            _store.RecordPass(chatId, now, outcome, posted: false, activityMarker: preservedMarker);
        }

        /// <summary>
        /// True when the rolling hour window has reached or exceeded
        /// <see cref="MaxPostsPerHour"/>.
        /// </summary>
        private static bool IsHourlyCeilingReached(SecretaryStandingInstruction inst, DateTime now)
        {
            // With no window start the ceiling is treated as not reached.
            if (inst.PostsHourStartedAtUtc is not { } windowStart)
                return false;
            // Example: the window started at 10:00 with PostsThisHour 3. At 10:59 the pass stands
            // down; from 11:00 this returns false whatever the count. The count itself is not
            // reset here.
            if (now - windowStart >= TimeSpan.FromHours(1))
                return false; // window has rolled over
            // Uses >= so a count already above the cap, such as 4, also stops the pass.
            return inst.PostsThisHour >= MaxPostsPerHour;
        }

        /// <summary>
        /// Parses the model reply into a <see cref="Decision"/>.
        ///
        /// Format rules (checked in order):
        /// - Reply starting with <c>STAND DOWN</c> (case-insensitive) followed by
        ///   an optional colon-and-reason: decline, record the reason.
        ///   A <c>STAND DOWN</c> reply MUST NOT write a message (<c>Act = false</c>).
        /// - Reply whose first non-empty trimmed line is <c>ACT</c> (case-insensitive):
        ///   everything after the first line is the candidate message body.
        ///   If the body is empty after trimming, reason is "malformed:act-no-body".
        /// - Anything else: reason "malformed".
        ///
        /// No whole-reply ACT affirmation substring scanning is performed.
        /// </summary>
        internal static Decision ParseDecision(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return new Decision(false, "", "empty");

            // Normalise line endings and find the first non-empty line.
            var normalised = raw.Replace("\r\n", "\n").Replace('\r', '\n');
            var lines = normalised.Split('\n');

            // Find the first non-empty (after trim) line.
            var firstLineIndex = -1;
            for (var i = 0; i < lines.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(lines[i]))
                {
                    firstLineIndex = i;
                    break;
                }
            }

            if (firstLineIndex < 0)
                return new Decision(false, "", "empty");

            var firstLine = lines[firstLineIndex].Trim();

            // STAND DOWN check: case-insensitive, must appear at the start of the first non-empty line.
            if (firstLine.StartsWith("STAND DOWN", StringComparison.OrdinalIgnoreCase))
            {
                // Whatever follows the keyword, minus leading colons, spaces and tabs, is the
                // reason. "stand down: waiting" gives "waiting", and a bare "STAND DOWN" gives
                // "unspecified". This line is tested before ACT, so it wins even if an ACT line
                // follows.
                var afterKeyword = firstLine.Substring("STAND DOWN".Length).TrimStart(':', ' ', '\t').Trim();
                var stand = string.IsNullOrWhiteSpace(afterKeyword) ? "unspecified" : afterKeyword;
                return new Decision(false, "", stand);
            }

            // ACT check: first non-empty trimmed line must be exactly "ACT" (case-insensitive).
            if (string.Equals(firstLine, "ACT", StringComparison.OrdinalIgnoreCase))
            {
                // Everything on the lines after the ACT control line is a candidate message body.
                var bodyLines = lines.Skip(firstLineIndex + 1);
                // Blank lines before ACT are skipped. The body keeps its inner line breaks but
                // loses surrounding whitespace, so "\nact\n\nHello\n" gives "Hello". A first line
                // such as "ACT: hello" is not an exact match and falls through to malformed.
                var body = string.Join("\n", bodyLines).Trim();
                if (string.IsNullOrWhiteSpace(body))
                    return new Decision(false, "", "malformed:act-no-body");
                return new Decision(true, body, "");
            }

            // Neither keyword present as a control line.
            return new Decision(false, "", "malformed");
        }

        /// <summary>
        /// Builds the persisted text from the body and the authority line.
        ///
        /// The attribution format is: <c>{CognitDisplayName} - Secretary [(NodeDisplayName)]</c>,
        /// followed by the authority sentence and the model body:
        /// <code>{prefix}: {AuthoritySentence}\n\n{body}</code>
        ///
        /// CognitDisplayName is resolved from <see cref="LlmRoleRouter.ResolveCognit"/>
        /// at call time so configured changes are picked up without restart.
        /// The node segment uses <see cref="RoleTargetKind"/> and machine id
        /// resolved through the injected machine-display seam.
        /// The prefix is NEVER taken from model output.
        /// </summary>
        private string BuildAttributedText(string body)
        {
            // Example result: "{cognit} - Secretary ({machine}): " followed by the authority
            // sentence, a blank line and the body. Only the body comes from the model.
            var prefix = BuildAttributionPrefix();
            var sb = new StringBuilder();
            sb.Append(prefix);
            sb.Append(": ");
            sb.Append(AuthoritySentence);
            sb.Append("\n\n");
            sb.Append(body);
            return sb.ToString();
        }

        /// <summary>
        /// Resolves the attribution prefix from the router at call time.
        /// Cognit name from <see cref="LlmRoleRouter.ResolveCognit"/>.
        /// Node segment from <see cref="LlmRoleRouter.ResolveTarget"/> and machine id
        /// resolved through the injected <c>_machineDisplayName</c> seam;
        /// local emits nothing.
        /// </summary>
        private string BuildAttributionPrefix()
        {
            string cognitName;
            try
            {
                var resolvedCognit = _router.ResolveCognit(Role);
                // A null cognit or a blank name falls back to the fixed default name, so the
                // prefix always has a name.
                cognitName = string.IsNullOrWhiteSpace(resolvedCognit?.Name) ? "Claude" : resolvedCognit!.Name;
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SEC_STANDING_PASS", $"cognit resolve threw: {ex.Message}");
                cognitName = "Claude"; // hard-coded fallback name; bounded to name resolution only
            }

            var prefix = $"{cognitName} - Secretary";

            try
            {
                var target = _router.ResolveTarget(Role);
                // Only a mesh-node target with a machine id adds a segment. A blank display name,
                // or a throw from either resolve, leaves the prefix as "{cognit} - Secretary".
                if (target.Kind == RoleTargetKind.MeshNode && !string.IsNullOrEmpty(target.MachineId))
                {
                    var machineName = _machineDisplayName(target.MachineId);
                    if (!string.IsNullOrEmpty(machineName))
                        prefix = $"{prefix} ({machineName})";
                }
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SEC_STANDING_PASS", $"node display resolve threw: {ex.Message}");
            }

            return prefix;
        }

        /// <summary>
        /// Assembles the prompt sent to the Secretary role.
        /// Bounded: a fixed tail of recent messages, clipped per-message and
        /// total transcript. Never includes the full project file tree or an
        /// unbounded transcript regardless of project size.
        /// </summary>
        private string BuildPrompt(SecretaryStandingInstruction inst)
        {
            var sb = new StringBuilder();

            sb.Append("You are running a standing-instruction pass for a development chat.\n\n");
            sb.Append("=== STANDING INSTRUCTION ===\n");
            // A null instruction text yields an empty block rather than a failure.
            sb.Append((inst.InstructionText ?? "").Trim());
            sb.Append("\n=== END STANDING INSTRUCTION ===\n\n");

            sb.Append("=== SUB-CHAT STATE ===\n");
            sb.Append(BuildSubChatBlock(inst.ChatId));
            sb.Append("\n=== END SUB-CHAT STATE ===\n\n");

            sb.Append("=== RECENT CHAT TAIL ===\n");
            sb.Append(BuildTranscriptTail(inst.ChatId));
            sb.Append("\n=== END RECENT CHAT TAIL ===\n");

            return sb.ToString();
        }

        /// <summary>
        /// Produces a bounded, coarse status block for the chat's open pings.
        /// Returns "Sub-chat state unknown." when no injected seam.
        /// </summary>
        private string BuildSubChatBlock(string chatId)
        {
            if (_subChatStatusLines is null)
                return "Sub-chat state unknown.";

            IReadOnlyList<string> lines;
            try
            {
                // A null result counts as no lines, and blank lines are dropped below. An empty
                // list, a null and a throw all yield the same unknown text.
                lines = _subChatStatusLines(chatId) ?? Array.Empty<string>();
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SEC_STANDING_PASS", $"sub-chat status threw for chat {chatId}: {ex.Message}");
                return "Sub-chat state unknown.";
            }

            // Take only non-blank lines; join them.
            var nonBlank = lines.Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            if (nonBlank.Count == 0)
                return "Sub-chat state unknown.";

            return string.Join("\n", nonBlank);
        }

        /// <summary>
        /// Loads a bounded transcript tail from the injected <c>_loadTail</c> seam.
        /// Only User and Assistant messages are included.
        /// Per-message text is clipped to <see cref="MaxMessageChars"/>.
        /// Total transcript is trimmed from the front to stay within
        /// <see cref="MaxTranscriptChars"/>, with an omitted-older-messages notice.
        /// </summary>
        private string BuildTranscriptTail(string chatId)
        {
            IReadOnlyList<ChatMessage> tail;
            try
            {
                // The loop below does not re-cap what the seam returns, and a null result means no
                // messages.
                tail = _loadTail(chatId, MaxTailMessages) ?? Array.Empty<ChatMessage>();
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SEC_STANDING_PASS", $"transcript tail read threw for chat {chatId}: {ex.Message}");
                return "No recent messages available.";
            }

            // Build per-message strings (User and Assistant only).
            var parts = new List<string>();
            foreach (var m in tail)
            {
                if (m is null) continue;
                // Other roles and blank messages are dropped before the budget walk, so the
                // omitted count covers only User and Assistant messages.
                if (m.Role != MessageRole.User && m.Role != MessageRole.Assistant) continue;
                if (string.IsNullOrWhiteSpace(m.Text)) continue;

                var roleLabel = m.Role == MessageRole.User ? "User" : "Assistant";
                var text = m.Text.Trim();
                // Example: a 5000-char message keeps its first 4000 chars plus the 20-char
                // truncation notice.
                if (text.Length > MaxMessageChars)
                    text = text.Substring(0, MaxMessageChars) + "\n[... truncated ...]";
                parts.Add($"[{roleLabel}] {text}");
            }

            if (parts.Count == 0)
                return "No recent messages available.";

            // Trim from the front if total exceeds budget.
            var totalOmitted = 0;
            var startIdx = parts.Count;
            var budget = MaxTranscriptChars;

            // Walk backwards to find how many messages fit in budget.
            for (var i = parts.Count - 1; i >= 0; i--)
            {
                // Walks from newest to oldest and stops at the first message that does not fit, so
                // the kept tail is always contiguous and a shorter older message beyond that point
                // is never pulled in. Example: twelve clipped User parts of 4027 chars cost 4028
                // each. Five fit in 24000 with 20140 used. The sixth needs 4028 of the 3860 left,
                // so seven are reported omitted.
                var cost = parts[i].Length + 1; // +1 for newline separator
                if (cost > budget) break;
                budget -= cost;
                startIdx = i;
            }

            // Edge: if startIdx == parts.Count, nothing fit; force at least one.
            if (startIdx == parts.Count && parts.Count > 0)
                startIdx = parts.Count - 1;

            // Only the front is trimmed, so startIdx is exactly the number of dropped older parts.
            // A single clipped part is about 4032 chars at most, so with these constants the
            // newest part always fits. The force-one branch only matters if that stops holding,
            // and the kept part then exceeds the budget.
            totalOmitted = startIdx;
            var sb = new StringBuilder();

            if (totalOmitted > 0)
                sb.Append($"[... {totalOmitted} older messages omitted ...]\n");

            for (var i = startIdx; i < parts.Count; i++)
            {
                sb.Append(parts[i]);
                if (i < parts.Count - 1)
                    sb.Append('\n');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Pre-model / post-parse outcome of a secretary pass.
        ///
        /// Act=true  means: write <paramref name="Body"/> via the injected write seam.
        /// Act=false means: do not write; record <paramref name="Reason"/> as outcome.
        /// </summary>
        internal readonly record struct Decision(bool Act, string Body, string Reason);
    }
}
