/*
 * Gathers the services a chat session uses into a single object that holds references only and has
 * no behaviour of its own. Eleven members must be supplied when it is built, two more are optional
 * but fixed once built, and the rest can be assigned at any time.
 */
using QuaraLia.ContextSnapshot;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Services;
using QuaraLia.Services.Orchestration;
using QuaraLia.Core.Services.Tools;
using NotificationService = QuaraLia.Services.NotificationService;

namespace QuaraLia.ViewModels;

internal class ChatSessionServices
{
	/// <summary>
	/// Each of these eleven required members must be set in the object initializer, or the code
	/// does not compile, and cannot be reassigned afterwards.
	/// </summary>
	public required NotificationService Notification { get; init; }
	public required SettingsService SettingsService { get; init; }
	public required AppSettings Settings { get; init; }
	public required GitService Git { get; init; }
	public required ChatHistoryService ChatHistory { get; init; }
	public required SubChatHistoryService SubChatHistory { get; init; }
	public required DraftStorageService DraftStorage { get; init; }
	public required UsageService Usage { get; init; }
	public required BacklogService Backlog { get; init; }
	public required ProjectRegistryService ProjectRegistry { get; init; }
	public required ContextSnapshotService ContextSnapshot { get; init; }
	/// <summary>
	/// DevKb and SubChat are optional and init-only, so they may stay null but never change after
	/// construction.
	/// </summary>
	public DevKbService DevKb { get; init; }
	/// <summary>
	/// Settable members, this one and everything from SecretVault down, may be null or replaced
	/// after construction, so callers should not cache them or assume they are set.
	/// </summary>
	public VectorMemoryService VectorMemory { get; set; }
	public SubChatService SubChat { get; init; }
	public SecretVaultService SecretVault { get; set; }
	public SshClientService SshClient { get; set; }
	public AccountService Account { get; set; }
	public TaskSpecService TaskSpec { get; set; }
	public OllamaService Ollama { get; set; }
	public OpenAiCompatibleService OpenAiService { get; set; }
	public ToolRegistry ToolRegistry { get; set; }
	public OpenAiProviderRegistry ProviderRegistry { get; set; }
	public LlmRoleRouter LlmRouter { get; set; }
	public TokenUsageStatsService TokenStats { get; set; }
	public BackgroundActivityService BackgroundActivity { get; set; }
	public TodoStorageService TodoStorage { get; set; }
	public SubChatCompletionNotifierService SubChatNotifier { get; set; }
	public CostCalculator CostCalculator { get; set; }
	public UsageRatioService UsageRatio { get; set; }
	public ModelFailoverService ModelFailover { get; set; }
	public OverloadMonitor Overload { get; set; }
	public IOrchestrationHub OrchestrationHub { get; set; }
}
