using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models;

/// <summary>
/// Root object of settings.json. System.Text.Json sets only the properties present in the file, so
/// each initializer below is also the value a file lacking that key loads with, and nullable
/// members without an initializer stay null. Keep initializers equal to the intended defaults,
/// because they double as migration values.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// No initializer, so a settings file written without this key reads as 0.
    /// </summary>
    public int SettingsVersion { get; set; }
    public string? ClaudeExePath { get; set; }
    public string? WorkingDirectory { get; set; }
    public List<string>? RecentFolders { get; set; }
    /// <summary>
    /// The window geometry is nullable so that "never saved" (null) stays distinct from a real zero
    /// size or a window placed at the screen origin (0).
    /// </summary>
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public int? WindowState { get; set; } // 0=Normal, 1=Minimized, 2=Maximized
    public bool AutoConfirmPlanMode { get; set; }
    public bool ContextSnapshotEnabled { get; set; }
    /// <summary>
    /// Feature flag — when true, new sessions are driven by the UI-less
    /// headless control plane (claude -p per-turn subprocess brokered by
    /// ChatSessionController) instead of the Node.js agent + PowerShell
    /// ConPTY adapter. Defaults to false while the headless control plane is still under
    /// construction — flipping this before the headless pipeline has real
    /// parity silently degrades every chat. Keep false in user-facing
    /// builds until it has actually landed end-to-end.
    /// </summary>
    public bool UseHeadlessControlPlane { get; set; }
    public string? SshKeyPath { get; set; }
    /// <summary>
    /// The serializer always ignores this property, so the plain password is never written to
    /// settings.json and is never filled from it. Only SshMasterPasswordProtected persists; after a
    /// load this property is null until code sets it in memory.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
    public string? SshMasterPassword { get; set; }
    public string? SshMasterPasswordProtected { get; set; }
    public List<ServerInfo>? Servers { get; set; }
    public string? UpdateChannel { get; set; } // "blue", "green", or null (auto)

    // --- Agent Report ---
    /// <summary>
    /// User consent state for automatic egress-allowlist reports fired by the
    /// "Generate payload" button on the Egress Allowlist page. None = first
    /// run (modal will ask), Opt = always send without asking, Off = silently
    /// suppress instead of firing (the user sees the payload on screen and
    /// can copy it manually).
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<AgentReportConsent>))]
    public AgentReportConsent AgentReportConsent { get; set; }

    /// <summary>
    /// Projects the user has dismissed the "Build/Deploy" suggestion banner on
    /// one or multiple times. Purely a UI opt-out — the user can still create
    /// the task. Stored as normalized absolute project paths (case-insensitive).
    /// </summary>
    [JsonPropertyName("TaskSuggestionDismissedProjects")]   // keep the legacy JSON key so existing profiles still load
    public List<string>? DeployScriptSuggestionDismissedProjects { get; set; }

    public List<string>? FailedUpdateVersions { get; set; }
    public int StartupGuardHealthyMinutes { get; set; }

    // --- CLI Version Picker ---
    // Client-side heartbeat: counter per CLI version, reset when a new version
    // is detected, flipped to healthy once a launch survives the configured
    // window. The startup picker scans this list on launch for any version with
    // a short-launch streak → server returns candidates → local test sandbox
    // → activate / mark bad.
    public bool VersionPickerEnabled { get; set; } = true;
    /// <summary>
    /// With the defaults, a launch that ends within 2 minutes counts as short. Two such launches
    /// make the streak the picker looks for. A launch that lasts through the 5-minute window marks
    /// that version healthy.
    /// </summary>
    public int VersionPickerWindowMinutes { get; set; } = 5;
    public int VersionPickerShortLaunchMinutes { get; set; } = 2;
    public int VersionPickerMinShortLaunches { get; set; } = 2;
    public List<string>? FailedCliVersions { get; set; }

    /// <summary>
    /// Opt-in flag: when true, this QuaraLia instance uploads crash-free CLI
    /// versions to SELLEVEX so other users can adopt them when a new release starts
    /// crashing. Toggled in Admin &gt; Crash
    /// Statistics --- only the company admin works AS uploader, but the flag
    /// lives here so the machine behaviour is visible in settings.json.
    /// </summary>
    public bool IsCliCandidateUploader { get; set; }

    // --- Activation ---
    public string? UserEmail { get; set; }
    public string? ActivationCode { get; set; }
    public List<string>? ActivatedFeatures { get; set; }
    public bool AutoApprovePlans { get; set; }
    public bool ReviewerEnabled { get; set; }
    public bool TesterEnabled { get; set; }
    public bool AskAssistantOnChatClosure { get; set; } = false;
    public bool HrDelegationEnabled { get; set; } = false;

    // --- Autonomous Team Mode ---
    /// <summary>Max phases per project before auto-promote remains available (user must confirm).</summary>
    public int HotSwapThreshold { get; set; } = 5;
    /// <summary>How many exchange rounds the Reviewer tries before giving up (0 = single attempt, no auto-retry).</summary>
    public int ReviewAutoRetries { get; set; } = 2;  // network-failure buffer only; review FAILs now retry unlimited

    /// <summary>If true, Reviewer reuses a single PowerShell process across all rounds (saves startup time).
    /// If false, each review round spawns a fresh process with retries on transient errors.</summary>
    public bool ReviewSingleProcess { get; set; } = false;

    /// <summary>Per-round timeout for the Reviewer in seconds (0 = use 90s default).
    /// Larger code reviews can legitimately take 3-5 minutes; if the reviewer times out mid-verdict,
    /// the whole review voids and retries — so a generous timeout is the safer default.</summary>
    public int ReviewTimeoutSeconds { get; set; } = 300;

    /// <summary>Independent ceiling on how many distinct projects may run the TEAM
    /// pipeline (auto-dev backlog → plan/dev/review/test/deploy) simultaneously.
    /// Defaults to 1 — the safe behavior that mirrors Windsurf's single orchestrator.
    /// The legacy combined autonomy switch was intentionally removed: the
    /// orchestrator is under construction and must never start itself.
    /// Users may raise it from 1 (single) up to 3.</summary>
    public int MaxParallelTeamProjects { get; set; } = 1;

    /// <summary>
    /// Limit control mode (v2 limit-controller subsystem — see
    /// Models/LimitControllerOptions.cs for the per-knob meaning):
    ///   Control  → auto-pick session option 2 ("wait &amp; continue"), preemptive
    ///              gate ENFORCES accept/defer, queue auto-dequeues.
    ///   Observe  → parser still feeds the snapshot + indicator bar shows
    ///              state, but nothing auto-picks and preemptive gate is
    ///              pass-through. Default.
    ///   Off      → no observation, no UI, no automatic limit handling of
    ///              any kind. The subsystem must not exist at runtime.
    /// Default Observe gives users the indicator bar visibility without any
    /// risk of a mid-launch regression; they flip to Control explicitly once
    /// comfortable.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<LimitControlMode>))]
    public LimitControlMode LimitControlMode { get; set; } = LimitControlMode.Manual;

    /// <summary>Headroom reserve for the short (5h) window: this percentage of
    /// sessionLimit is NEVER handed to automated work — the cognit executor's
    /// continuation loop and autonomous team runs stop dispatching passes once
    /// usedSessionPct reaches (100 - ReservedSessionPct). Manual user chat and
    /// already-running passes are NEVER suspended, so the real cap is Anthropic's
    /// own ~100, not this setting.
    /// 10 ≈ the historical fixed reserve (cycles stop at used ≥ 90%); raise it to
    /// leave more of the short window for manual chat — e.g. Session 15% → cycling
    /// hands the executor at most 85%. 0 = disable the reserve (cap = 100%);
    /// >50 is wasteful (idle tokens you paid for); values are clamped to 0–100.
    /// Where LimitGate.Check enforces (ExecuteCognitAsync initial dispatch, the
    /// predictive pre-start gate) this easement widens usable_high by exactly this
    /// percentage; where it only LOGS (team dispatch — throwing there wedges the
    /// phase) it's recorded but not yet wired, which is fine: the team's per-phase
    /// budget already bounds the run, and the cognit executor's per-continuation
    /// checks still stop at the raw 90%.</summary>
    private int _reservedSessionPct = 10;
    public int ReservedSessionPct
    {
        get => _reservedSessionPct;
        // This setter also runs when settings.json is loaded, so out-of-range values are clamped
        // on read as well as on assignment. For example, -5 becomes 0 and 250 becomes 100. A file
        // without the key keeps the field initializer's 10.
        set => _reservedSessionPct = Math.Clamp(value, 0, 100);
    }

    /// <summary>Headroom reserve for the weekly (7d) window — same meaning as
    /// <see cref="ReservedSessionPct"/> but applied to the WEEKLY pool. weeklyUsedPct
    /// ≥ 100 - ReservedWeeklyPct stops further automated work. Same ENFORCE/LOG
    /// split as ReservedSessionPct; values are clamped to 0–100.</summary>
    private int _reservedWeeklyPct = 10;
    public int ReservedWeeklyPct
    {
        get => _reservedWeeklyPct;
        // Same clamp as ReservedSessionPct. It also runs on load, so a hand-edited 120 is stored
        // as 100, which would leave no weekly share at all for automated work.
        set => _reservedWeeklyPct = Math.Clamp(value, 0, 100);
    }

    /// <summary>Predictive pre-start gate: before a cognit handler or team dispatch
    /// begins a fresh CLI invocation, estimate its cost from historical p95 in
    /// token_usage.jsonl and refuse to start when the call would cross a window
    /// boundary. Default ON — this is the proactive "don't start a call that will
    /// fail" path; the reactive LimitHitException path stays as defense in depth
    /// for under-/over-estimates.</summary>
    public bool PredictiveLimitGateEnabled { get; set; } = true;

    /// <summary>When a session-limit pause is active, Enter in the chat box appends
    /// the typed line to the input bar instead of sending it. Cut/copy/select/editing
    /// unchanged; Esc still unpauses. Default ON — this is the entire point of hold mode.</summary>
    public bool HoldAnswerDuringLimitEnabled { get; set; } = true;

    /// <summary>Debug switch: when true, the WeeklyExhaustedDetector's background
    /// "cc ping" does NOT run (it silently spends ~4 Haiku tokens per cold probe,
    /// which becomes the dominant weekly-budget consumer over a full unattended
    /// day). Clear to restore the detector. Wired in
    /// LimitAwareExecutor + TeamOrchestrationService. Default false (detector
    /// on — shipping behavior unchanged).</summary>
    public bool DisableBackgroundUsagePing { get; set; } = false;

    // --- v2 AI-DEV knobs (token-capped unattended dev overhaul) ---
    // Worker nudges only on REAL idle now (stale JSONL + frozen meter). The
    // old 120s/300s cadence is gone — bound = the pass's max_tokens budget,
    // token-capped rather than time-hung.
    /// <summary>Worker idle nudge threshold (seconds of inactivity before the first nudge).
    /// Triggered only by the idle watcher when the JSONL stays stale AND the
    /// usage meter has frozen — a working worker never gets nudged. Default 180.</summary>
    public int DevNudgeSeconds { get; set; } = 180;     // first idle nudge (s) — v2: activity-gated, not wall-clock
    /// <summary>Hard-stall ceiling in seconds — a worker idle this long (after the
    /// nudge budget is exhausted) is marked DEV_STALL and the orchestrator
    /// cancels it. Default 600 (10 min).</summary>
    public int DevTimeoutSeconds { get; set; } = 600;   // hard stall ceiling (s)
    /// <summary>How many nudge attempts the watcher makes before declaring
    /// DEV_STALL. Default 2.</summary>
    public int DevStallMaxRetries { get; set; } = 2;    // v2: attempts BEFORE a stall is declared (no self-resume)

    /// <summary>How long a worker may block waiting for a Tech Lead answer to a BLOCKED
    /// dispatch before the worker is left as DEV_STALL (the old "hung forever on a
    /// never-answered question" hole). Default 45 min.</summary>
    public int TeamDevQuestionTimeoutMinutes { get; set; } = 45;   // worker waits this long for a Tech Lead answer

    /// <summary>Orchestrator JSONL idle-probe width. While a cognit execution is
    /// running (dev or review), probe the cognit's own PID and its session
    /// JSONL every this many minutes; no positive signal → log
    /// "still dev/reviewing". Default 15 — coarse by design, halts are rare
    /// and the detail isn't worth token cost.</summary>
    public int BackgroundWaitRoundMinutes { get; set; } = 15;

    /// <summary>v2 ceiling is TOKEN EXHAUSTION, not a round count — this stays
    /// only as the fallback for an explicit non-default budget choice. The AI
    /// stops with stop_reason max_tokens which the executor detects as
    /// WorkerBudgetExceeded and restarts fresh on the handoff. Default 2 — cap
    /// reserved for the explicit non-default path, not the default.</summary>
    public int BackgroundWaitMaxRounds { get; set; } = 2;

    /// <summary>First-probe delay (seconds) when the orchestrator could NOT read a
    /// positive `background` signature (e.g. a detached `claude -p` child that
    /// drops the argument from its command line). Normal cadence would have
    /// been 15 min on the first probe; a blind run would sit silent for
    /// that whole 15 min even when the AI genuinely died at minute 1. Default
    /// 60s — bounded enough that undetected deaths surface quickly, wide
    /// enough that LLM startup + short real work doesn't trip the heuristic.</summary>
    public int BackgroundWaitHeuristicFirstProbeSeconds { get; set; } = 60;

    // === v2 stuck watchdog ===
    // The watchdog probes the session JSONL MTIME — a worker blocked on a tool
    // response sits silent without TERMINATING; silence past this threshold
    // re-seeds from WorkerState.json and resumes with the warm-up framing.
    // Warm-up framing fires on the first re-seed only (later re-seeds are quiet
    // to avoid the A→B→A loop).
    /// <summary>Stuck-watchdog threshold in minutes. When > 0, a parallel reader
    /// task checks the worker's JSONL MTIME every 60s; if the file hasn't
    /// grown for > threshold, it is treated like a sudden /clear —
    /// CancelAsync + re-seed the same layered handoff with a warm-up framing
    /// asking the Agent to narrate what it was doing before resuming.
    /// Set to 0 to disable.</summary>
    public int StuckWatchdogMinutes { get; set; } = 60;

    /// <summary>Extreme Code — unlimited plan + review rounds until the reviewer returns
    /// REVIEW_PASS. Re-uses the existing plan-of-rounds machinery (Round 0, Round 1, …).
    /// Coexists with HotSwapThreshold: each session still rolls over after the configured
    /// rounds, then a fresh worktree+PS session spawns to keep the loop running.
    /// Backward-compatible alias — new code should read/write ReviewerEnabled.</summary>
    [JsonIgnore]
    public bool ExtremeCodeEnabled
    {
        // This alias has no storage of its own. [JsonIgnore] keeps a second key for the same value
        // out of settings.json, so reading or writing through either name always gives the same
        // result.
        get => ReviewerEnabled;
        set => ReviewerEnabled = value;
    }

    // --- API Keys (for apps under development) ---
    public List<ApiKeyEntry>? ApiKeys { get; set; }

    // --- Voice Input ---
    public bool VoiceInputEnabled { get; set; }
    public string? VoiceInputModel { get; set; }
    public string? VoiceInputLanguage { get; set; }

    // --- Vector Memory (RAG) ---
    public bool VectorMemoryEnabled { get; set; }
    public float VectorMinRelevance { get; set; } = 0.65f;
    public bool IterativeCaseRetrievalEnabled { get; set; } = true;
    public bool ExperienceTranslationEnabled { get; set; }
    public bool ExperienceFullTranslationEnabled { get; set; }
    public string? ExperienceTranslationLanguages { get; set; }

    // --- Usage Refresh ---
    public int UsagePollIntervalSeconds { get; set; } = 300;

    /// <summary>
    /// Usage-bar refresh cadence. <see cref="UsageRefreshMode.InactivityTimer"/>
    /// only pulls two seconds after the app has been mouse-idle for
    /// <see cref="UsageInactivityQuietSeconds"/>; <see cref="UsageRefreshMode.Fixed"/>
    /// uses simple full-interval ticks; <see cref="UsageRefreshMode.EventHook"/> skips
    /// automatic polling and relies only on manual/startup pulls.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<UsageRefreshMode>))]
    public UsageRefreshMode UsageRefreshMode { get; set; } = UsageRefreshMode.InactivityTimer;

    /// <summary>
    /// Legacy fixed interval, retained for old settings.json compatibility.
    /// New code uses <see cref="UsageInactivityQuietSeconds"/> or
    /// <see cref="UsagePollIntervalSeconds"/>.
    /// </summary>
    public int UsageFixedIntervalSeconds { get; set; }

    // --- Spell Check ---
    public string? SpellCheckLanguage { get; set; }

    // --- SELLEVEX Cloud Sync ---
    public bool CloudSyncEnabled { get; set; }
    public int CloudSyncIntervalMinutes { get; set; } = 15;

    /// <summary>
    /// Dismiss-only flag for the one-click S3 conversion CTA, surfaced when
    /// sync is disabled AND no Share is configured. Null/false = banner may
    /// show; true = permanently hidden until the user re-enables sync or
    /// explicitly clicks the button (which clears it, since the user has now
    /// superseded a prior dismissal).
    /// </summary>
    public bool? S3MultiDeviceBannerDismissed { get; set; }

    /// <summary>
    /// Tracks whether the AI Agents script's diff already carries its trust notice this QuaraLia instance — once the notice is baked into a diff, it MUST not be appended again to the next diff nor shown a second time. Persisted so the state survives app restart without the notice reappearing. Null/false = notice still pending (next diff carries it, flips this); true = notice has been shown, suppress forever.
    /// </summary>
    public bool? AiScriptTrustNoticeShown { get; set; }

    /// <summary>
    /// Retention period (in days) for archived team run notes, both the offline
    /// archive (TeamNotesArchive.LoadAndCleanupAsync) and the online
    /// /api/team-notes Worker relay (TeamNotesPushService.PushAsync) drive off
    /// this setting. Default 30. Set to 0 = unlimited retention (no cleanup at
    /// all). When > 0, files older than N days get moved to an Archived/
    /// subfolder and the relay (separately) enforces a hard 90-day delete cap
    /// plus per-machine quotas.
    /// </summary>
    public int TeamNotesRetentionDays { get; set; } = 30;

    /// <summary>
    /// Retention period (in days) for the learning archive. It reuses the Work
    /// archive sweep timing, but the age basis is the immutable LessonId
    /// creation time only: ordinary LastHit/LastEvaluatedUtc refreshes do NOT
    /// make an offline lesson retain forever. Older lessons move to
    /// Archived/; Never lessons stay live; Proven/Legacy follow the same
    /// bounded retention (they remain durable until the 180-day delete cap).
    /// 0 = unlimited retention. The single 180-day sweep UI covers Work Review,
    /// Work Archive, and Learning Archive.
    /// </summary>
    public int ArchiveRetentionDays { get; set; } = 60;

    // --- Remote Access ---
    public bool RemoteAccessEnabled { get; set; }

    // --- Thinking Display ---
    public bool ShowEnhancedThinking { get; set; }

    // --- Effort Level ---
    public string? EffortLevel { get; set; } // "Low", "Medium", "High"

    // --- Model failover ---
    /// <summary>
    /// Currently selected model CLI value (e.g. "" = none, "claude"/"sonnet" = Sonnet latest, "opus" = Opus latest).
    /// Persisted so the model picker remembers the user's choice across restarts.
    /// </summary>
    public string? SelectedModelCliValue { get; set; }

    /// <summary>
    /// Master kill-switch for the whole downgrade/restore orchestration built on
    /// <see cref="Infrastructure.ModelUpgradeProbeService"/>. When false at
    /// process start, every model ladder no-ops: OverloadedOpus never falls
    /// back (all team-dev call sites guard on it) and the probe service never
    /// dispatches a single logical probe. Default ON: unset/absent keeps the
    /// ladders armed (matches the pre-flag behavior), which is also the outcome
    /// a failed flag read falls back to.
    /// </summary>
    public bool ModelFailoverEnabled { get; set; } = true;

    /// <summary>
    /// How often the periodic no-purchase <c>cc ping</c> probe runs (while idle,
    /// not rate-limited) to detect the upgrade-back moment. The shortest rung drop
    /// upgrades at once and burns the weekly limit, so polling tightly matters —
    /// explicit requirement. Default 10 min.
    /// </summary>
    public int ModelUpgradeProbeIntervalMinutes { get; set; } = 10;

    // --- QuaraLia's Cognit (lean in-process executor) ---
    // Upper bound on Tool-use loop iterations per cognit run. Safety valve against
    // runaway loops caused by model misbehaviour (e.g. repeating the same tool call forever).
    // Default 15 — 5 made the Cognit refuse to ship anything but the smallest ops.
    public int CognitExecutorMaxIterations { get; set; } = 15;


    // --- Orchestrator ---
    public List<string>? OrchestratorActiveProjects { get; set; }

    /// <summary>
    /// Limit-pause persistence: the per-project rate-limit countdown + round
    /// context, mirrored so an app restart mid-pause can be reconciled against
    /// wall-clock instead of losing the queued work. The live tick timer stays
    /// in RAM — this list is the restart snapshot, painted on orchestrator
    /// start and removed once the pause resolves.
    /// </summary>
    public List<OrchestratorLimitPause>? OrchestratorLimitPauses { get; set; }
    public bool AutoStartTeamTasks { get; set; }

    // --- Claude Accounts ---
    public List<ClaudeAccount>? ClaudeAccounts { get; set; }
    public string? ActiveAccountEmail { get; set; }

    // --- Agent Report daily limit ---
    public DateTime? AgentReportDayUtc { get; set; }
    /// <summary>
    /// This count only makes sense together with AgentReportDayUtc: it belongs to that UTC day, not
    /// to whatever day it is when it is read.
    /// </summary>
    public int AgentReportCountToday { get; set; }

    // --- Feedback poll ---
    public DateTime? LastFeedbackPollUtc { get; set; }
    /// <summary>
    /// Opaque server-issued cursor from the last successful /api/feedback?action=updates.
    /// Sent back as ?since= on the next poll so the server returns only updates
    /// newer than what this client has already seen.
    /// </summary>
    public string? FeedbackUpdatesCursor { get; set; }

    // --- Global experience sync ---
    public DateTime? LastExperienceMaintenanceUtc { get; set; }
    public DateTime? LastExperienceSyncUtc { get; set; }

    // --- Background stats push ---
    /// <summary>
    /// UTC timestamp of the last background stats push to the SELLEVEX stats relay.
    /// Used to throttle the fire-and-forget push to at most once every
    /// 5 minutes so we never storm the endpoint. Uninteresting when the user
    /// has no programmer identity (empty ProgrammerId) — the push
    /// short-circuits to a no-op in that case and never reaches the
    /// persistence path.
    /// </summary>
    public DateTime? LastStatsPushUtc { get; set; }

    // --- Headless update-check timestamp ---
    /// <summary>
    /// Wall-clock of the most recent headless update check. Drives the
    /// once-per-day cadence inside TryRunHeadlessUpdateCheckAsync. UTC.
    /// </summary>
    public DateTime? LastHeadlessUpdateCheckUtc { get; set; }

    // --- CLI heartbeat ---

    /// <summary>
    /// When true, the headless launcher sets SELLEVEX_CLAUDE_HEARTBEAT=1 on every
    /// `claude -p` invocation. Server skill bodies interpolate the var into a
    /// `node engine/cli-heartbeat.js poll` Bash step at the top of every CLI
    /// tick. Default false — only set true for installs that opt into being
    /// treated as low-engagement (no overlay, no taskbar flash, no
    /// focus-stealing). Requires Cognit enabled as the headless executor.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool CliHeartbeatEnabled { get; set; } = false;

    // --- Multi-provider LLM routing (backward-compatible, all default to null = off) ---
    public OllamaSettings? Ollama { get; set; }

    /// <summary>
    /// It stays a settable property so older settings.json files still deserialize their value into
    /// it. [Obsolete] only produces compiler warnings at use sites and does not change
    /// serialization.
    /// </summary>
    [Obsolete("Use OpenAiProviders instead. Kept for migration from legacy settings.")]
    public TogetherAiSettings? TogetherAi { get; set; }

    /// <summary>
    /// Unlike the older nullable lists, these start non-null on a fresh instance. An explicit JSON
    /// null for the key would still overwrite them with null.
    /// </summary>
    public List<OpenAiProvider> OpenAiProviders { get; set; } = new();
    public List<Cognit> Cognits { get; set; } = new();
    public List<RoleAssignment> RoleAssignments { get; set; } = new();
    /// <summary>
    /// A file that predates this key reads as false.
    /// </summary>
    public bool MigratedToCognits { get; set; }

    // --- Multi-folder workspaces ---
    public List<Workspace> Workspaces { get; set; } = new();

    // --- Chat tabs ---
    public List<ChatTabEntry>? OpenChatTabs { get; set; }
    /// <summary>
    /// Position in OpenChatTabs. It is not checked against that list's length here, so readers must
    /// range-check it before indexing.
    /// </summary>
    public int? ActiveChatTabIndex { get; set; }

    // --- Open file editor tabs ---
    public List<string>? OpenFileEditorTabs { get; set; }

    // --- Tab folders (user-created container tabs) ---
    public List<ChatTabFolder>? ChatTabFolders { get; set; }

    // --- Tab organization ---
    public bool GroupTabsByProject { get; set; }

    // --- Explorer project folders (sidebar) ---
    public List<ProjectFolder>? ProjectFolders { get; set; }

    // --- MCP tool pattern enablement (Claude's "Try it out" pills) ---
    // Pattern-based persistence for `mcp__quaralia__*` MCP tools available in
    // headless -p mode. Single-key approach: one entry → one pattern, disable
    // one or the whole `mcp__*` family at once.
    public List<string>? DisabledMcpToolPatterns { get; set; }

    // --- Auto-register discovery ------------------------------------
    // Glob patterns the gateway's report_project passive-list path consults
    // before auto-adding a freshly-discovered build-manifest project to
    // projects.json. An empty list = no blocking (every discovery
    // auto-registers).
    public List<string>? ProjectAutoRegisterBlacklist { get; set; }

    // --- Build Monitor ignored warnings (Alt+I) ---
    // Normalized CSB codes the user has silenced in the cross-project Build
    // Monitor (BuildWarningStore.IgnoredCodes). Default seeded: CSB048.
    // Additive + backward-compatible — profiles without the key simply have
    // no per-profile codes and fall back to the built-in default (same null
    // pattern as ProjectAutoRegisterBlacklist above).
    public List<string>? IgnoredBuildWarningCodes { get; set; }

    // --- SELLEVEX Documents project ---
    public string? DocumentsProjectPath { get; set; }

    // --- Root folder for new project creation ---
    public string? NewProjectsRoot { get; set; }

    // --- Deploy: per-project target branch on the origin remote ---
    /// <summary>
    /// Keyed by normalized absolute project path. The value is the bare branch
    /// name on the origin remote that deploys push to (defaults to "main" when
    /// absent). Stored in the per-credential profile so company and private
    /// profiles can point at different origins/branches.
    /// </summary>
    public Dictionary<string, string>? PushTargetBranches { get; set; }

    /// <summary>
    /// Remote-control S3 config (Settings → Feedback tab) consumed by both the WAN
    /// CliTransport overlay trigger and the RC file-transfer commands. Null when
    /// no config has been saved.
    /// </summary>
    public S3ConnectionConfig? S3Media { get; set; }

    // --- UI hang watchdog ---
    // Out-of-process detector for app-modal UI-thread freezes
    // (see docs/design/UI_HANG_WATCHDOG.md). Reads a heartbeat log from the
    // monitored process every cadence; emits a forensics bundle the first
    // time the heartbeat is stale for longer than the threshold.
    // The default threshold (30 s) sits above the longest-known benign stall
    // and below the symptom wall-clock (~73 s).

    /// <summary>
    /// Set false to disable the watchdog (useful in iteration loops where the
    /// 5 s poll's `tasklist` + log-read overhead is annoying noise). Defaults
    /// to on so the production environment has the safety net running.
    /// </summary>
    public bool UiHangWatchdogEnabled { get; set; } = true;

    /// <summary>
    /// Heartbeat cadence in seconds — how often TeamPanelWindow's DispatcherTimer
    /// writes a `tick` line. Writer-side only; the monitored process picks this
    /// up at its next settings load.
    /// </summary>
    public int UiHangHeartbeatSeconds { get; set; } = 5;

    /// <summary>
    /// Stale-threshold in seconds — a heartbeat older than this triggers a
    /// watchdog detection IF the main window also fails a WM_NULL probe.
    /// Must be ≥ UiHangHeartbeatSeconds * 3 to avoid false positives.
    ///
    /// This is the SECONDARY hang signal. The PRIMARY one is AppDomain.
    /// CurrentDomain.UnhandledException — call sites whose throw escapes the
    /// dispatcher trigger an immediate dump via WriteCrashLog's hook,
    /// independent of any threshold.
    /// </summary>
    public int UiHangThresholdSeconds { get; set; } = 30;

    /// <summary>
    /// Maximum number of recent watchdog dump triads to keep under
    /// %LOCALAPPDATA%\QuaraLia\ui-hangs\. Forensics-only knob — each capture is
    /// ~50-150 MB on a large multi-process session.
    ///
    /// Benign system slowdowns can push the process past the 30 s stale
    /// threshold while the app is fine, so captures accumulate quickly.
    /// Kept at 10 so the dir caps at ~500 MB at worst (sum of pinned-reason
    /// dumps + 10 × 50–150 MB), while still surfacing the last 10 in
    /// PathHealthDialog. That's plenty for any hang-frequency forensics.
    /// </summary>
    public int UiHangMaxRetainedDumps { get; set; } = 10;

    /// <summary>
    /// Kill-switch for the third, opt-in heavyweight dump tier (see
    /// docs/design/UI_HANG_WATCHDOG.md → "Minidump tier"). Even when true the
    /// tier never fires above <see cref="UiHangMinidumpMaxPrivateMb"/>, so a
    /// near-OOM process can't be dumped into a larger OOM. It only ever adds a
    /// best-effort <c>hang-*.dmp</c>; the PS1 stack + proc snapshot triad is
    /// unchanged. Default true.
    /// </summary>
    public bool UiHangMinidumpEnabled { get; set; } = true;

    /// <summary>
    /// Minimum seconds between two minidump attempts (the per-hang-episode
    /// latch is separate and permanent). Each capture writes a dump that can
    /// be hundreds of MB into <c>ui-hangs\</c>, and a deadlock is followed by
    /// continuous / correlated failures — a whole cascade would otherwise
    /// rewrite GBs of dumps on the very machine that is already failing. The
    /// first capture of an episode is never throttled; a failed attempt also
    /// starts the clock. Default 900 (15 min) — ~30 full dumps/8 h.
    /// </summary>
    public int UiHangMinidumpCooldownSeconds { get; set; } = 900;

    /// <summary>
    /// Memory ceiling for the minidump tier: at or above this, the tier is
    /// skipped entirely. Forensics captures add little near OOM and the
    /// dump itself is multi-GB there. Default 2048 MB.
    /// </summary>
    public int UiHangMinidumpMaxPrivateMb { get; set; } = 2048;

    // --- UI hang watchdog tunables ---

    /// <summary>Main-window probe timeout in seconds — how long the watchdog
    /// waits for the WM_NULL SendMessageTimeout before classifying a non-pumping
    /// window as a true hang. 10 s is well above the observed worst-case
    /// legitimate response, leaving ample headroom under heavy paint/DB load.</summary>
    public int UiModalBlockThresholdSeconds { get; set; } = 10;
    /// <summary>
    /// These five knobs have no initializer, so an absent key reads as 0 (false for
    /// UiStallLoggingEnabled does not apply, since it defaults to true). Any meaning of 0 is
    /// decided where the values are read.
    /// </summary>
    public int UiNonPumpingProbeTimeoutSeconds { get; set; }
    public int UiHangProbeCadenceSeconds { get; set; }
    public bool UiStallLoggingEnabled { get; set; } = true;
    public int UiStallHeartbeatMs { get; set; }
    public int UiStallThresholdMs { get; set; }
    /// <summary>
    /// Master switch: when true, hang forensics + stall-receipt emit one line
    /// per chunk landing (for single-chunk paints) and one per multi-chunk
    /// final chunk (for multi-chunk renders).
    /// </summary>
    public bool DeltaRenderLoggingEnabled { get; set; } = true;

    // --- Startup & team-dispatch observability ---
    // The launch audit found process start fully serialized: one large
    // synchronous sessions.json read, then a synchronous scan of ALL chat
    // JSONL transcripts before anything paints. A launch-hang post-mortem
    // or any improvement needs per-phase timings in the log.

    /// <summary>
    /// When true, the app records `[startup-trace] elapsedMs=— phase="..."`
    /// per-phase timings at major launch boundaries (pre-paint,
    /// post-paint, pre/post sessions.json read + transcript scan, first
    /// scrollback hydrate). Adds ~1 line per phase so a hang-post-mortem can
    /// attribute the dead gap between `Process start` and `First render
    /// complete` without timing guesswork.
    /// </summary>
    public bool StartupTimingEnabled { get; set; }

    public bool TeamDispatchVerboseDiagnostics { get; set; } = true;

    // --- Resource-leak watchdog ---
    // Companion to UiHangWatchdogEnabled — separate toggle because its threshold
    // is more conservative (3 consecutive samples = 15 s minimum, vs the stall
    // watchdog's 30 s + main-window-probe). Default ON. Diagnostic-only by
    // design: a `[leak-watch]` warn but no process kill / window close (the
    // user must diagnose before terminating the process).

    public bool ResourceLeakWatchdogEnabled { get; set; } = true;

    public int HeadlessWarmupBudgetSeconds { get; set; }

    public bool SecretaryObservationEnabled { get; set; } = true;

    public bool SecretaryAutoCancelStaleProposals { get; set; } = false;

    public bool SecretaryStandingInstructionsEnabled { get; set; } = true;

    public bool AnomalyKeyPreviewLoggingEnabled { get; set; }

    // --- Chat brief panel ---
    public bool ChatBriefPanelCollapsed { get; set; }
    public bool ChatBriefPanelUserToggled { get; set; }
    public string ChatBriefPanelTab { get; set; } = "Recent";
    public bool ChatBriefAutoRefreshEnabled { get; set; } = true;

    // --- Chat claims ---
    public bool EnforceExclusiveChatOwnership { get; set; }

    /// <summary>Merge gate. On an unattended team run the AI's
    /// commits push on its own chat thread, bypassing the manual merge
    /// diff screen entirely — this bounds what an unattended push can land
    /// in one go. When the working tree has MORE dirty files than this
    /// ceiling at push time, MergeOrchestrationService.PushAfterMergeAsync
    /// refuses the push and routes the run to a NEEDS-HUMAN escalation
    /// instead. Default 25 — large enough that any normal team phase
    /// passes, small enough that a full-repo dump does not auto-push.
    /// Set to 0 to disable the gate (trust mode — push whatever is
    /// dirty).</summary>
    public int UnattendedPushMaxDirtyFiles { get; set; } = 25;


    /// <summary>
    /// When true, limit interruptions (claude/cognit/internal-api — usage-limit and
    /// window-end aborts) no longer surface a "Chat limited" panel the user must
    /// Resume by hand: the chat re-sends itself after the limits recover, silently.
    /// Default on.
    /// </summary>
    public bool AutoResumeLimitInterruptedTurns { get; set; } = true;

    // --- Team panel (right side dock) ---
    // Persisted so the dock/undock choice and which tab the user left the panel
    // on survive app restarts. Null/default leave the TeamPanelWindow behaviour
    // identical to before these settings existed. `TeamPanelUserHidden` lets the
    // auto-show-when-team-runs logic respect a deliberate Ctrl+H dismissal.
    public bool TeamPanelDocked { get; set; }
    public bool TeamPanelUserHidden { get; set; }

    /// <summary>Which TeamPanel tab was active when the panel was closed — restored
    /// on next open. Tab names match the existing NotesTabChapter switch ("Run",
    /// "Features", "Chapters", "Summary", "Gate", "Tokens", "Archive"). Null =
    /// keep the panel's hardcoded default.</summary>
    public string? TeamPanelActiveTab { get; set; }
}

/// <summary>
/// One restart snapshot entry, pairing a project with the UTC moment its limit pause ends.
/// </summary>
public class OrchestratorLimitPause
{
    /// <summary>
    /// Empty by default, so an entry with no ProjectPath key still deserializes; it just names no
    /// project.
    /// </summary>
    public string ProjectPath { get; set; } = "";
    /// <summary>
    /// Compared in UTC. An entry without this key carries DateTime.MinValue, which is always
    /// earlier than the current time.
    /// </summary>
    public DateTime ResumeAtUtc { get; set; }
}
