using QuaraLia.Core.Models;
using QuaraLia.Core.Services.Tools;
using QuaraLia.Models;
using QuaraLia.Services.Executor;
using QuaraLia.Services.Tools;
using OpenAiAgentService = QuaraLia.Services.Tools.OpenAiAgentService;

namespace QuaraLia.ViewModels;

/// <summary>
/// Turns of a chat whose main provider is an OpenAI-compatible one (MainChatProviderId): the
/// conversation runs through OpenAiAgentService, whose events reach the messages through
/// OpenAiAssemblerBridge. An executor session runs through ExecutorAgentService instead, with an
/// executor's trust profile, tools scoped to its project and the preamble ExecutorPreambleFilter
/// narrows.
/// </summary>
public partial class ChatSessionViewModel
{
    /// <summary>The executor's profile: file, build and test tools and escalation requests (ExecutorToolDispatcher's ACL).</summary>
    private const TrustProfile ExecutorProfile = TrustProfile.WorkerL1;
    private readonly List<OpenAiChatMessage> _openAiConversation = new();
    private OpenAiAgentService? _openAiAgent;
    private OpenAiAssemblerBridge? _openAiBridge;
    private CancellationTokenSource? _openAiCts;

    /// <summary>The chat's OpenAI-compatible provider; null when it runs on the Claude CLI.</summary>
    private OpenAiProvider? OpenAiMainProvider =>
        MainChatProviderId is { } id && Services is { OpenAiService: not null, ToolRegistry: not null } ? Services.ProviderRegistry?.GetById(id) : null;

    private bool UsesExecutorAgent => IsExecutorSession && Services.ExecutorAgent != null;

    /// <summary>Sends the user text as the next turn of the provider's conversation.</summary>
    private bool SendToOpenAi(OpenAiProvider provider, string text)
    {
        if (_openAiConversation.Count == 0)
            _openAiConversation.Add(new OpenAiChatMessage { Role = "system", Content = BuildOpenAiSystemPrompt(provider) });
        _openAiConversation.Add(new OpenAiChatMessage { Role = "user", Content = text });
        var ct = (_openAiCts = new CancellationTokenSource()).Token;
        _ = UsesExecutorAgent
            ? RunExecutorTurnAsync(Services.ExecutorAgent!, provider, ct)
            : RunAgentTurnAsync(provider, ct);
        return true;
    }

    private async Task RunAgentTurnAsync(OpenAiProvider provider, CancellationToken ct)
    {
        _openAiAgent ??= new OpenAiAgentService(Services.OpenAiService!, Services.ToolRegistry!);
        _openAiBridge ??= new OpenAiAssemblerBridge(_openAiAgent, _assembler, RunOnUI);
        try
        {
            await Task.Run(() => _openAiAgent.RunAsync(_openAiConversation, new ToolExecutionContext(_workingDirectory, AutoConfirmEnabled), ct, provider));
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            RunOnUI(() => FailTurn(ex.Message));
            return;
        }
        // Queued behind the bridge's events, so the reply is complete when the turn ends.
        RunOnUI(CompleteTurn);
    }

    private async Task RunExecutorTurnAsync(ExecutorAgentService executor, OpenAiProvider provider, CancellationToken ct)
    {
        executor.OnEvent = ev => RunOnUI(() =>
        {
            if (ev is ExecutorAgentText text) _assembler.HandleTextDelta(text.Content);
            else if (ev is ExecutorAgentToolDispatched tool)
            {
                var id = Guid.NewGuid().ToString("N");
                _assembler.HandleToolUseStarted(tool.ToolName, id, tool.ArgsJson);
                _assembler.HandleToolResult(tool.ToolName, id, $"[{tool.ResultKind}] {tool.ResultSnippet}");
            }
        });
        ExecutorAgentResult result;
        try
        {
            result = await Task.Run(() => executor.RunAsync(_openAiConversation, ExecutorProfile,
                new ExecutorToolScope(_workingDirectory, _currentChatId), provider, ct: ct));
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            RunOnUI(() => FailTurn(ex.Message));
            return;
        }
        RunOnUI(() =>
        {
            if (result.IsSuccess) CompleteTurn();
            else FailTurn(result.Error ?? result.FinishReason);
        });
    }

    /// <summary>
    /// The provider's system prompt: the project registry and the vault's names as the Manager sees
    /// them, narrowed for an executor (its own project, no vault, its own charter).
    /// </summary>
    private string BuildOpenAiSystemPrompt(OpenAiProvider provider)
    {
        var sections = new OpenAiPreambleSections(Services.ProjectRegistry.BuildLazyRegistrySummary(_workingDirectory),
            Services.SecretVault?.BuildPreambleSection(), null, null);
        if (IsExecutorSession)
            sections = ExecutorPreambleFilter.FilterForExecutor(sections, new ExecutorToolScope(_workingDirectory, _currentChatId), ExecutorProfile);
        return OpenAiSystemPromptBuilder.Build(provider.DefaultModelId ?? "", Services.ToolRegistry!, provider.Name, _workingDirectory,
            ProjectName, _currentChatId, projectRegistrySection: sections.ProjectRegistrySection,
            secretVaultSection: sections.SecretVaultSection, processCharterSection: sections.ProcessCharterSection,
            claudeMdGlobal: sections.ClaudeMdGlobal, contextSummary: _runningContextSummary,
            role: IsExecutorSession ? RoleScope.Executor : RoleScope.Manager, trustProfile: IsExecutorSession ? ExecutorProfile : null);
    }
}
