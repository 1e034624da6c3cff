using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Named Pipe API server for external access to the app's services.
/// </summary>
public sealed partial class PipeApiServer : IDisposable
{
    /// <summary>
    /// The services are volatile because they can be assigned after the server has started and are
    /// read from request-handling threads without a lock. Each read then sees the latest
    /// assignment, and a null field means that service is not configured.
    /// </summary>
    private volatile BacklogService? _backlog;
    private volatile Func<PlannerService?>? _plannerProvider;
    private volatile IPlanningStarter? _planningStarter;
    private volatile SettingsService? _settingsService;
    private volatile AppSettings? _settings;
    private volatile Func<string, IChatSession?>? _sessionLookup;
    private volatile Func<ITabHost?>? _tabHostProvider;
    private volatile ISubChatDelegateHandler? _delegateHandler;
    private volatile TeamNotesService? _teamNotes;
    private volatile SecretVaultService? _vault;
    private volatile S3MediaClient? _s3MediaClient;
    private volatile MailCommands? _mailCommands;
    private volatile StorageCommands? _storageCommands;
    private volatile ChatHistoryService? _chatHistory;
    private volatile SubChatHistoryService? _subChatHistory;
    private volatile TaskSpecService? _taskSpec;
    private volatile TeamFeedbackService? _teamFeedback;
    private volatile FeedbackReportService? _feedbackReport;
    private volatile IScreenCaptureService? _screen;
    private volatile IUiDispatcher? _uiDispatcher;
    private volatile IVectorMemory? _vectorMemory;

    // Returns working dir string for given daemon name, or null to use default.
    private volatile Func<string, string?>? _daemonWorkingDirectoryLookup;

    // Session context read/write access.
    private volatile Func<string, IContextReadSession?>? _contextReadSessionLookup;
    private volatile Func<string, Func<IContextWriteSession, object?>, object?>? _contextWriteSessionRunner;
    private volatile Func<string, string, bool>? _taskPreambleInjector;

    private volatile ProjectRegistryService? _projectRegistry;
    private volatile DecisionLogService? _decisionLog;
    private volatile SshClientService? _sshClient;
    private volatile DevKbService? _devKbService;
    private volatile ScheduleService? _scheduleService;
    private volatile AliasRegistryService? _aliasRegistry;
    private volatile TeamCompletionNotifierService? _teamNotifier;
    private volatile InboxCoordinator? _inboxCoordinator;
    private volatile TodoStorageService? _todoStorage;
    private volatile ProjectTodoReader? _projectTodoReader;

    // Multi-provider core: cognit registry + OpenAI-compatible REST client.
    private volatile CognitRegistry? _cognitRegistry;
    private volatile LlmRoleRouter? _llmRouter;
    private volatile OpenAiProviderRegistry? _providerRegistry;
    private volatile OpenAiCompatibleService? _openAiService;
    // Per-provider breaker state read.
    private volatile Func<string, (bool IsOpen, string StateString)>? _roleBreakerState;
    private volatile SecretaryService? _secretary;
    private volatile SecretaryStandingInstructionStore? _standingInstructions;
    // Mints a pairing code (code, pairUrl, daemonDeep).
    private volatile Func<CancellationToken, Task<(bool Ok, string Code, string PairUrl, bool DaemonDeep)>>? _pairingCodeMinter;
    private volatile QuaraLia.Core.Mesh.IMachineCallContext? _machineCallContext;
    private volatile NotepadFileStore? _notepadStore;
    // Build-warning storage + declared ignore-list.
    private volatile BuildWarningStorageService? _buildWarningStorage;
    private volatile Func<IReadOnlyList<string>>? _ignoredBuildWarningCodes;

    private volatile ResourceLeakWatchdogService? _leakWatchdog;
    private volatile PdfSidecarService? _pdfSidecar;

    private volatile SecretUseDispatcher? _secretUseDispatcher;

    // Token usage accounting.
    private volatile TokenUsageStatsService? _tokenUsageStats;
    private volatile CostCalculator? _costCalculator;
    private volatile UsageRatioService? _usageRatioService;

    private volatile JsonValidationService? _jsonValidation;

    // Passive project-activity (time-tracking) read view.
    private volatile IProjectActivitySource? _activitySource;

    private CancellationTokenSource? _cts;
    private Task? _listenTask;
    private readonly Func<bool> _isWindows;

    /// <summary>
    /// Wire-command registry: each handler takes the raw request JsonElement
    /// and returns the response data object.
    /// </summary>
    private readonly Dictionary<string, Func<JsonElement, Task<object?>>> _handlers;

    private int _disposed;

    /// <summary>
    /// Structured daemon state for a known project with no live worker.
    /// </summary>
    internal const string NoWorkerForProjectState = "NoWorkerForProject";

    /// <summary>Maximum accepted answer length for daemon_answer (bytes).</summary>
    private const int MaxAnswerLength = 102400; // 100 KB

    /// <summary>Per-file transcript byte cap for get_pte_output.</summary>
    internal const int MaxTranscriptBytesPerFile = 262_144;

    /// <summary>Total transcript byte cap for get_pte_output.</summary>
    internal const int MaxTranscriptBytesTotal = 1_024 * 1024;

    internal const string StopProjectNotAtomicNote =
        "StopProject is not atomic against a concurrent start of the SAME project; if it re-runs, stop it again.";

    // computer_pdf_extract defaults/caps.
    private const int PdfTextMaxPages = 50;
    private const int PdfTextMaxChars = 200_000;

    // Daily cap on feedback_report sends.
    internal const int FeedbackReportDailyCap = 20;

    /// <summary>Gets the current user identifier (SID on Windows, username fallback on Linux).</summary>
    private static string GetUserIdentifier()
    {
        try
        {
            // User can be null, and on non-Windows the call throws. Both cases fall through to the
            // username path.
            var sid = WindowsIdentity.GetCurrent().User?.Value;
            if (!string.IsNullOrEmpty(sid))
                return sid;
        }
        catch { /* non-Windows or SID unavailable */ }

        // Fallback: username (works on non-Windows)
        var username = Regex.Replace(Environment.UserName, @"[^a-zA-Z0-9_]", "_");
        // An empty username falls back to "default", so the result is never an empty string.
        return string.IsNullOrEmpty(username) ? "default" : username;
    }

    /// <summary>
    /// Wraps <c>data</c> in {success:true,data} and, when the pending-inbox count
    /// is available, adds it as <c>_inbox</c>.
    /// </summary>
    internal string BuildSuccessEnvelope(object? data)
    {
        int? inbox = null;
        // Copy the field to a local so that a concurrent reset between the null check and the call
        // cannot cause a NullReferenceException.
        var coordinator = _inboxCoordinator;
        if (coordinator != null)
        {
            // A failed inbox count must never turn a successful reply into an error, so the
            // exception is logged and the envelope is sent without the hint.
            try
            {
                inbox = coordinator.ListAllPending().Count;
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("PIPE_API", "Inbox hint count failed: " + ex.Message);
            }
        }

        // The "_inbox" key is present only when a coordinator exists and its count succeeded, so
        // clients must treat it as optional. For example, three pending items add
        // "_inbox":{"pending":3}.
        return inbox.HasValue
            ? JsonSerializer.Serialize(new { success = true, data, _inbox = new { pending = inbox.Value } }, CompactJson)
            : JsonSerializer.Serialize(new { success = true, data }, CompactJson);
    }

    /// <summary>
    /// Throws instead of returning null, so a screen command reports a clear configuration error
    /// rather than a null dereference.
    /// </summary>
    private IScreenCaptureService Screen =>
        _screen ?? throw new InvalidOperationException("Screen capture service not configured");
}
