/*
 * Carries the shared services, settings and callbacks that a chat session works with, as a single
 * object passed around in place of many constructor arguments. Members marked required must each
 * be set in the object initializer that creates it, or compilation fails, and init-only members
 * cannot change afterwards. The nullable members with setters may stay null when a feature is not
 * set up and can be assigned after construction, so readers must check them for null before use.
 */
using System;
using QuaraLia.ContextSnapshot;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Core.Services.Tools;
using QuaraLia.Models;
using QuaraLia.Services;
using QuaraLia.Services.Orchestration;
namespace QuaraLia.ViewModels;

/// <summary>Bag of singleton services + settings injected into ChatViewModel from MainViewModel.</summary>
internal class ChatSessionServices
{
    /// <summary>
    /// These required init members form the fixed core: the creating initializer must supply every
    /// one, and none can be swapped out later.
    /// </summary>
    public required NotificationService Notification { get; init; }
    public required SettingsService SettingsService { get; init; }
    public required AppSettings Settings { get; init; }
    public required GitService Git { get; init; }
    public required QuaraLia.Core.Services.ChatHistoryService ChatHistory { get; init; }
    public required SubChatHistoryService SubChatHistory { get; init; }
    public required DraftStorageService DraftStorage { get; init; }
    public required UsageService Usage { get; init; }
    public required BacklogService Backlog { get; init; }
    public required ProjectRegistryService ProjectRegistry { get; init; }
    public required ContextSnapshotService ContextSnapshot { get; init; }
    /// <summary>
    /// From here on, most services are optional and settable: null means the feature is not
    /// available, not an error.
    /// </summary>
    public DocumentsProjectService? DocumentsProject { get; set; }
    public InstructionsService? Instructions { get; set; }
    public S3MediaClient? S3Media { get; set; }
    public PdfSidecarService? PdfSidecar { get; set; }
    public ExpertiseDigestService? Digests { get; set; }
    public DevKbService DevKb { get; init; }
    public VectorMemoryService? VectorMemory { get; set; }
    /// <summary>
    /// Unlike its neighbours, SubChat is init-only, so whatever value it gets at creation, null
    /// included, stays for the object's lifetime.
    /// </summary>
    public SubChatService? SubChat { get; init; }
    public SecretVaultService? SecretVault { get; set; }
    public SshClientService? SshClient { get; set; }
    public AccountService? Account { get; set; }
    public TaskSpecService? TaskSpec { get; set; }

    public OllamaService? Ollama { get; set; }
    public OpenAiCompatibleService? OpenAiService { get; set; }
    public ToolRegistry? ToolRegistry { get; set; }
    public OpenAiProviderRegistry? ProviderRegistry { get; set; }
    public LlmRoleRouter? LlmRouter { get; set; }
    public QuaraLia.Services.Executor.ExecutorAgentService? ExecutorAgent { get; set; }

    public TokenUsageStatsService? TokenStats { get; set; }

    public BackgroundActivityService? BackgroundActivity { get; set; }

    public TodoStorageService? TodoStorage { get; set; }
    public ProjectTodoReader? ProjectTodoReader { get; set; }


    public ChatBriefStorageService? ChatBriefStorage { get; set; }
    public ChatBriefService? ChatBrief { get; set; }
    public SecretaryStandingInstructionStore? StandingInstructionStore { get; set; }
    public SecretaryStandingInstructionScheduler? StandingInstructionScheduler { get; set; }
    public LimitInterruptLatchStore? LimitInterruptLatch { get; set; }
    public CloudSyncService? CloudSync { get; set; }

    public CommitMessageActivityTracker? CommitMessageTracker { get; set; }

    public SecretaryColdCatchUpStore? SecretaryColdCatchUp { get; set; }

    public SubChatPanelStateStorageService? SubChatPanelStateStorage { get; set; }

    public SubChatCompletionNotifierService? SubChatNotifier { get; set; }

    public CostCalculator? CostCalculator { get; set; }
    public UsageRatioService? UsageRatio { get; set; }

    public SecretaryService? Secretary { get; set; }
    public SecretaryConversationManager? SecretaryConversation { get; set; }
    public ModelFailoverService? ModelFailover { get; set; }
    public OverloadMonitor? Overload { get; set; }

    public IOrchestrationHub? OrchestrationHub { get; set; }

    /// <summary>
    /// This ILimitGovernor is resolved through the using directives or enclosing namespaces, since
    /// QuaraLia.Core.Abstractions is not imported; the next property names that namespace
    /// explicitly, so the two are typed separately and are set on their own.
    /// </summary>
    public ILimitGovernor? LimitGovernor { get; set; }

    public QuaraLia.Core.Abstractions.ILimitGovernor? LimitStateGovernor { get; set; }

    public QuaraLia.Core.Services.LimitResetTrigger? LimitResetTrigger { get; set; }

    /// <summary>
    /// Callback slots that stay null when nothing is wired, so every call through them must allow
    /// for null.
    /// </summary>
    public Action<string>? OnActiveChatActivity { get; set; }

    public Action<SystemTriggerSalvage>? SalvageSystemTrigger { get; set; }

    /// <summary>
    /// Both the provider and the string it returns may be null.
    /// </summary>
    public Func<string?>? OwnMachineIdProvider { get; set; }

    public IFleetStatsFanout? FleetStats { get; set; }

    public ChatClaimClient? ChatClaim { get; set; }
}
