namespace QuaraLia.Core.Models;

/// <summary>
/// Persistent application settings stored in ~/.quaralia/settings.json.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Initialized so that a settings file without this key still deserializes to a non-null
    /// string. The serializer only calls the setter for keys present in the JSON.
    /// </summary>
    public string ActiveProjectPath { get; set; } = "";
    /// <summary>
    /// This is written to settings.json even when null, since the serializer context sets no ignore
    /// condition. A missing key and an explicit null both leave it null.
    /// </summary>
    public string? ActiveSessionId { get; set; }

    /// <summary>Active model: "auto", "opus", "haiku", "opusplan", "sonnet[1m]". Default "" = CLI default.</summary>
    public string ActiveModel { get; set; } = "";

    /// <summary>Active thinking budget: "auto", "think", "think_harder", "ultrathink". Default "" = no thinking.</summary>
    public string ActiveThinking { get; set; } = "";

    /// <summary>Active opus multiplier preset: "auto", "budget", "standard", "deep", "max". Affects all Claude operations.</summary>
    public string ActiveOpusPreset { get; set; } = "standard";

    /// <summary>Path to Opus stats CSV. Empty = use default (~/.quaralia/opus_stats.csv).</summary>
    public string OpusStatsPath { get; set; } = "";

    /// <summary>Skip permission prompts for Claude operations (--dangerously-skip-permissions). Required for headless/CI mode.</summary>
    public bool SkipPermissions { get; set; } = false;

    /// <summary>Active named session protocol (resolved from SessionTokenResolver.ResolveFromProtocol).</summary>
    public string ActiveProtocol { get; set; } = "Plan";

    /// <summary>
    /// A missing "projectPaths" key keeps this empty list, but an explicit JSON null replaces it
    /// with null, because System.Text.Json assigns the token through the public setter. Readers
    /// should not assume the list is non-null. The list also does not reject duplicate paths.
    /// </summary>
    public List<string> ProjectPaths { get; set; } = [];
    /// <summary>
    /// Has no initializer, so an absent key means not maximized. It is stored separately from
    /// WindowWidth and WindowHeight, which keep their own values either way.
    /// </summary>
    public bool IsMaximized { get; set; }
    /// <summary>
    /// 1400 by 900 applies only when the key is absent from the file. Nothing here clamps the
    /// value, so zero, negative or oversized widths from a hand-edited file pass through unchanged.
    /// </summary>
    public int WindowWidth { get; set; } = 1400;
    /// <summary>
    /// Same as WindowWidth. The stored pair is not checked against the current screen size here.
    /// </summary>
    public int WindowHeight { get; set; } = 900;

    /// <summary>Legacy: true when Catppuccin Latte (light) was selected. Kept for backwards compat.</summary>
    public bool LightMode { get; set; }

    /// <summary>Active theme ID (e.g. "catppuccin-latte", "vscode-dark-plus"). Null = derive from LightMode.</summary>
    public string? ActiveThemeId { get; set; }

    /// <summary>
    /// Stored as a bare family name. Nothing here checks that the font is installed.
    /// </summary>
    public string ChatFontFamily { get; set; } = "Segoe UI";
    /// <summary>
    /// Stored as a double, so fractional sizes such as 12.5 survive a save and load. No lower or
    /// upper bound is enforced here, so zero or negative sizes from the file are kept as written.
    /// </summary>
    public double ChatFontSize { get; set; } = 13.0;

    /// <summary>Active WFGY preset persisted across sessions. null = WFGY disabled.</summary>
    public string? ActiveWfgyPreset { get; set; }

    /// <summary>Path to the user-extension WFGY engine directory. Empty = default (%USERPROFILE%\.wfgy\current).</summary>
    public string WfgyEnginePath { get; set; } = string.Empty;

    /// <summary>Number of independent Opus agents polled in parallel in WaitForAnyMessageAsync. Default = 4.</summary>
    public int OpusStatsParallelAgents { get; set; } = 4;

    /// <summary>Hard cap on the minidump size (MB) written by AutoWireDrain when a UI-dispatcher hang
    /// is detected. Default = 300. When a single minidump exceeds this, AutoWireDrain halts further
    /// auto-wire processing as a tripwire against single-dump disk exhaustion (e.g. the 2026-05-09
    /// 5.7 GB dump that filled the .quaralia partition mid-flight). Set to 0 to disable the guard.</summary>
    public int UiHangMinidumpMaxPrivateMb { get; set; } = 300;

    /// <summary>Seconds the UI dispatcher heartbeat must stagnate before TeamPanel presumes a ShowDialog
    /// modal is blocking the pump. Default = 10. This is a semantic signal (the Team Panel error-display
    /// modal edge), NOT a freeze-duration threshold: genuine ShowDialog blocks occur well under 1 second,
    /// and no single synchronous UI job exceeds 2s in practice, so the old 30s value was dead-coded to a
    /// 45s floor anyway. 10s still clears the slowest observed UI job by a wide margin (and the startup
    /// calibration probe now uses a 30s cap, far above any legitimate pump-busy window). Lower = faster
    /// detection of a genuine modal-edge freeze; raise it if normal UI work is still tripping the probe.</summary>
    public int UiModalBlockThresholdSeconds { get; set; } = 10;

    /// <summary>Timeout (seconds) for the non-pumping-process probe before the dispatcher is declared
    /// frozen and a minidump is captured. Default = 5. Lower = faster detection of a real freeze;
    /// higher = fewer false positives in otherwise-calm machines. Defaults keep the dispatcher
    /// healthy in normal operation (probe completes in &lt;100ms).</summary>
    public int UiNonPumpingProbeTimeoutSeconds { get; set; } = 5;

    /// <summary>Cadence (seconds) of the dispatcher hang-watchdog probes that feed
    /// UiHangHeartbeatState. Default = 5. Lower = fresher UI-liveness signal and faster
    /// "is the UI actually working?" answers, at marginally shorter 120s startup grace
    /// because startup rounds up to the next cadence boundary. Kept consistent with
    /// UiNonPumpingProbeTimeoutSeconds.</summary>
    public int UiHangProbeCadenceSeconds { get; set; } = 5;

    /// <summary>DEPRECATED (logging subsystem retired; was: emit ui-stalls-YYYY-MM-DD.log). The
    /// DispatcherTickStallDetector and its file sink were removed. The setting and its UI toggle are kept
    /// inert so old QuaraLia.Core.dll/Team Panel binaries can still
    /// bind an existing settings.json. Do not re-wire without re-adding the logger.</summary>
    public bool UiStallLoggingEnabled { get; set; }

    /// <summary>DEPRECATED together with UiStallLoggingEnabled (see it). The stall logger that consumed this
    /// threshold is gone; kept inert for binary-compat with old consumers.</summary>
    public int UiStallHeartbeatMs { get; set; } = 5;

    /// <summary>DEPRECATED (see UiStallHeartbeatMs). Original intent: log a UI tick whose measured duration
    /// exceeded this. The consuming logger is retired; the Team Panel dispatcher hang-watchdog is unaffected.</summary>
    public int UiStallThresholdMs { get; set; } = 250;

    /// <summary>Enable append-only diagnostics from the chat delta-render path.</summary>
    public bool DeltaRenderLoggingEnabled { get; set; }

    /// <summary>Enable startup performance timing to startup-timing-YYYY-MM-DD.log.</summary>
    public bool StartupTimingEnabled { get; set; } = true;

    /// <summary>Enable verbose Team dispatch diagnostics in upgrade/dispatch-diagnostics.log.</summary>
    public bool TeamDispatchVerboseDiagnostics { get; set; } = true;

    /// <summary>Enable GC/handle/thread leak watchdog snapshots and the Diagnostics window.</summary>
    public bool ResourceLeakWatchdogEnabled { get; set; } = true;

    /// <summary>Warm-up budget (seconds) for headless workers.</summary>
    public int HeadlessWarmupBudgetSeconds { get; set; }

    /// <summary>Enable secretary headless work. When false, the secretary observes and
    /// records the request but spawns no headless worker, and surfaces the held state
    /// pre-pickup. Drain (kill in-flight processes on UI close) and the stale-worker
    /// sweep always remain, so leaked CLI processes are still killed. Resolved
    /// project-over-global via EffectiveSettingsProvider.Secretary.SecretaryObservationEnabled.
    /// Default ON — the safety net (stale sweep + the next UI instance's own resume wire)
    /// means a recorded command is never lost; flip OFF explicitly to hold work.</summary>
    public bool SecretaryObservationEnabled { get; set; } = true;

    /// <summary>Auto-cancel SUPERSEDED proposals to reduce queue growth and noise.
    /// A proposal is SUPERSEDED when its human user has submitted a newer request
    /// since the proposal was recorded. Default ON. Set false to keep the queue
    /// fully additive (operator cancels manually).</summary>
    public bool SecretaryAutoCancelStaleProposals { get; set; } = true;

    /// <summary>Resolved project-over-global via EffectiveSettingsProvider. When true the
    /// secretary acts on standing instructions (e.g. "run this upgrade after each of the
    /// next 2 merges") with bounded, ordered delegation; when false a standing
    /// instruction degrades to a one-off answer. Phase 4 enablement flag.</summary>
    public bool SecretaryStandingInstructionsEnabled { get; set; } = true;

    /// <summary>Emit a short tail of retained buffer content near any emitted-key anomaly to startup-timing-YYYY-MM-DD.log.</summary>
    public bool AnomalyKeyPreviewLoggingEnabled { get; set; } = false;

    /// <summary>Restore the send-gating Session map panel across UI restarts (user pin). Default off.</summary>
    public bool ChatBriefPanelCollapsed { get; set; } = true;

    /// <summary>User explicitly toggled the Session map, so honor the persisted state.</summary>
    public bool ChatBriefPanelUserToggled { get; set; }

    /// <summary>Active Session map tab id (Json = raw sidecar JSON, Brief = legacy table view).</summary>
    public string ChatBriefPanelTab { get; set; } = "Json";

    /// <summary>Automatically refresh the Session map content.</summary>
    public bool ChatBriefAutoRefreshEnabled { get; set; }

    /// <summary>Team promise: a chat UI has at most one live per-chat Team worker. Default ON.</summary>
    public bool EnforceExclusiveChatOwnership { get; set; } = true;

    /// <summary>Team promise: unattended auto-push refuses when dirty working files exceed this. Default 40.</summary>
    public int UnattendedPushMaxDirtyFiles { get; set; } = 40;

    /// <summary>Team promise: resume limit-interrupted conversations hands-off (one wake). Default ON.</summary>
    public bool AutoResumeLimitInterruptedTurns { get; set; } = true;

    /// <summary>Team panel embedded in the main form (right dock) rather than floating. Default ON.</summary>
    public bool TeamPanelDocked { get; set; } = true;

    /// <summary>The user hid the embedded team panel, so our automatic auto-wire show-on-spawn defers
    /// to that deliberate choice. Session-scoped, but lives here so the static auto-wire path can read
    /// it without holding a reference to the live MainForm. Set/cleared by tpToggleBtn.Click.</summary>
    public bool TeamPanelUserHidden { get; set; }

    /// <summary>Team panel active tab id/key (queue, dispatch, agents, health). Default queue = the normal operator view.</summary>
    public string TeamPanelActiveTab { get; set; } = "queue";
}
