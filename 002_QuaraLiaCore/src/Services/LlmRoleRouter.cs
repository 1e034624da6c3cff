/*
 * Routes each named role's LLM work to one of three targets: an enabled OpenAI-compatible provider
 * reached through the cognit the registry assigns to the role, a local Ollama model from a fixed
 * default map, or a Claude sentinel that the caller has to handle itself. ResolveProviderChain is
 * the shared resolver behind the query methods and both call paths, and GetProvider and GetModel
 * add the default-map fallback on top of it. ChatStreamAsync streams tokens.
 * GenerateWithFallbackAsync buffers one answer and hands over to a caller-supplied Claude delegate
 * when the routed leg fails or comes back empty. Cognit-routed calls record an outcome row on the
 * optional ledger, measured token usage on the optional stats service, and a begin/end pair on the
 * optional activity tracker.
 */
using System.Diagnostics;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public class LlmRoleRouter
{
    private readonly OpenAiCompatibleService _openAiService;
    private readonly CognitRegistry _cognitRegistry;
    private readonly OpenAiProviderRegistry _providerRegistry;
    private readonly OllamaService _ollama;
    private readonly RolePromptService _rolePromptService;
    /// <summary>
    /// The ledger, token stats and tracker (declared further down) are optional, and every use of
    /// them is null-guarded, so routing works when they are absent.
    /// </summary>
    private readonly CognitCallLedger? _ledger;
    private readonly TokenUsageStatsService? _tokenStats;

    /// <summary>
    /// GetModel and GetResolvedModelForReport return this instead of a model id when a role has no
    /// usable local or OpenAI model. ChatStreamAsync rejects it and GenerateWithFallbackAsync skips
    /// Ollama on it, both comparing case-insensitively.
    /// </summary>
    public const string ClaudeSentinel = "claude";

    /// <summary>
    /// Of these nine names, "secretary" has no DefaultModels entry, so without a registry
    /// assignment it always resolves to Claude.
    /// </summary>
    public static readonly string[] KnownRoles =
    {
        "summarizer", "changelog", "prereviewer", "planner",
        "plan-reviewer", "cocto", "developer", "reviewer", "secretary"
    };

    /// <summary>
    /// The legacy map is consulted only when the registry has no assignment for the role. Keys use
    /// the default case-sensitive string comparer, so "Planner" does not match "planner".
    /// </summary>
    private static readonly Dictionary<string, string> DefaultModels = new()
    {
        ["summarizer"]    = "gemma4:e4b",
        ["changelog"]     = "gemma4:e4b",
        ["prereviewer"]   = "gemma4:e4b",
        ["planner"]       = "qwen3.5:9b",
        ["plan-reviewer"] = "gemma4:e4b",
        ["cocto"]         = "gemma4:e4b",
        ["developer"]     = "gemma4:e4b",
        ["reviewer"]      = "gemma4:e4b"
    };

    /// <summary>
    /// Optional: BeginActivity returns null without it, and every End or Fallback call goes through
    /// a null-conditional.
    /// </summary>
    private readonly CognitActivityTracker? _tracker;

    public LlmRoleRouter(OpenAiCompatibleService openAiService, CognitRegistry cognitRegistry,
        OpenAiProviderRegistry providerRegistry, OllamaService ollama, RolePromptService rolePromptService,
        CognitCallLedger? ledger = null, TokenUsageStatsService? tokenStats = null,
        CognitActivityTracker? tracker = null)
    {
        _openAiService = openAiService;
        _cognitRegistry = cognitRegistry;
        _providerRegistry = providerRegistry;
        _ollama = ollama;
        _rolePromptService = rolePromptService;
        _ledger = ledger;
        _tokenStats = tokenStats;
        _tracker = tracker;
    }

    /// <summary>
    /// Leaves every dependency null (null! only silences nullability). Members that reach the
    /// registries or services, such as ResolveProviderChain, would throw here unless a subclass
    /// overrides the virtual member that uses them.
    /// </summary>
    protected LlmRoleRouter()
    {
        _openAiService = null!;
        _cognitRegistry = null!;
        _providerRegistry = null!;
        _ollama = null!;
        _rolePromptService = null!;
        _ledger = null;
        _tokenStats = null;
        _tracker = null;
    }

    /// <summary>
    /// An assigned role takes the chain's provider, which is Claude when the cognit is missing, has
    /// no model id, or its provider is disabled. An unassigned role uses the default map: "planner"
    /// with Ollama up gives Ollama, "planner" with Ollama down gives Claude, and "secretary" always
    /// gives Claude.
    /// </summary>
    public virtual LlmProvider GetProvider(string role)
    {
        var (provider, _, _) = ResolveProviderChain(role);
        // The assignment is checked directly rather than through the chain, so an assigned but
        // unusable route returns Claude instead of dropping to the default map.
        if (_cognitRegistry.GetRoleAssignment(role) != null) return provider;

        // No registry assignment — fall back to the legacy fixed map.
        if (!_ollama.IsAvailable || !DefaultModels.ContainsKey(role)) return LlmProvider.Claude;
        return LlmProvider.Ollama;
    }

    /// <summary>
    /// Why the role's configured OpenAI-compatible provider cannot be used right now, or null when it
    /// can (or there is no OpenAI provider to worry about at all). Never throws.
    /// </summary>
    public string? DescribeUnusableProvider(string role)
    {
        // Only the OpenAI provider element matters here. It is null whenever the role does not
        // route to an enabled provider, and in that case there is nothing to describe.
        var (_, _, provider) = ResolveProviderChain(role);
        if (provider == null) return null;

        try
        {
            if (_openAiService.IsProviderConfigured(provider)) return null;
        }
        catch (Exception ex)
        {
            // A failure of the probe itself is not a provider outcome; don't misreport it as one.
            CoreDiagnostics.Log("LLM_ROUTER", $"Readiness probe for role '{role}' failed, provider issue not reported: {ex.Message}");
            return null;
        }

        // Reached only when the probe ran and reported the provider as not configured.
        return OpenAiCompatibleService.DescribeUnconfigured(provider);
    }

    /// <summary>
    /// Applies the same cognit and provider checks as ResolveProviderChain, but returns the model
    /// id rather than the provider. Unlike GetProvider it ignores Ollama availability: an
    /// unassigned "planner" returns "qwen3.5:9b" even while Ollama is down.
    /// </summary>
    public virtual string GetModel(string role)
    {
        if (_cognitRegistry.GetRoleAssignment(role) is { } assignment)
        {
            if (assignment.CognitId is { } cognitId &&
                _cognitRegistry.GetById(cognitId) is { } cognit &&
                !string.IsNullOrEmpty(cognit.ModelId) &&
                _providerRegistry.GetById(cognit.ProviderId) is { Enabled: true })
            {
                return cognit.ModelId;
            }
            return ClaudeSentinel;
        }

        return DefaultModels.TryGetValue(role, out var m) ? m : ClaudeSentinel;
    }

    /// <summary>
    /// The model a role will use, for reports. A caller that already resolved the provider can pass it
    /// in; otherwise it is resolved from the role.
    /// </summary>
    public virtual string GetResolvedModelForReport(string role, LlmProvider? resolvedProvider = null)
    {
        // Because the provider decides first, an unassigned mapped role with Ollama down reports
        // the sentinel, even though GetModel alone would return the map entry.
        return (resolvedProvider ?? GetProvider(role)) == LlmProvider.Claude ? ClaudeSentinel : GetModel(role);
    }

    /// <summary>
    /// Streams a chat for a role: through its OpenAI-compatible cognit when one is routed, otherwise
    /// through the local Ollama model. Claude roles have no server-side provider and are rejected.
    /// Every OpenAI call is recorded on the cognit ledger.
    /// </summary>
    public async IAsyncEnumerable<string> ChatStreamAsync(
        string role, List<OllamaMessage> messages, string? system = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // The chain returns the cognit and the provider together or neither, so this branch covers
        // every enabled OpenAI route. Everything below it is the Ollama path.
        var (_, routedCognit, routedOpenAiProvider) = ResolveProviderChain(role);
        if (routedOpenAiProvider != null && routedCognit != null)
        {
            var systemPrompt = ResolveSystemPrompt(system, routedCognit, role);
            var openAiMessages = ConvertToOpenAiMessages(messages, systemPrompt);
            var cognitModelId = routedCognit.ModelId;
            // The budget scope is read once, so the finally block judges overrun against the scope
            // that was in force when the stream started.
            var budgetForStream = RoleBudgets.CurrentBudget.Value;
            var sw = Stopwatch.StartNew();
            var activityId = BeginActivity(role, routedCognit);

            // This is the state the finally block needs. emitted means non-whitespace text was
            // seen, explicitOutcome is set only by a stream error, and loopCompleted only when the
            // enumerator ran to its end.
            var emitted = false;
            string? finishReason = null;
            OpenAiUsage? completedUsage = null;
            CognitCallOutcome? explicitOutcome = null;
            var loopCompleted = false;
            try
            {
                // Cancellation flows through the ct argument, not through the enumerator token.
                // await using disposes the upstream stream on every exit, including when the
                // consumer stops early.
                await using var enumerator = _openAiService.ChatStreamAsync(
                    cognitModelId, openAiMessages, null, routedOpenAiProvider, ct,
                    temperatureOverride: routedCognit.Temperature,
                    maxTokensOverride: routedCognit.MaxTokens,
                    userInitiated: false).GetAsyncEnumerator(default);
                while (await enumerator.MoveNextAsync())
                {
                    var evt = enumerator.Current;
                    if (evt is OpenAiStreamText txt)
                    {
                        // Whitespace-only chunks are still passed on, but they do not count as an
                        // answer.
                        if (!string.IsNullOrWhiteSpace(txt.Content)) emitted = true;
                        yield return txt.Content;
                    }
                    else if (evt is OpenAiStreamCompleted completed)
                    {
                        finishReason = completed.FinishReason;
                        // Measured keeps usage only when prompt tokens are positive. Whichever
                        // later Completed or Usage event carries measured usage overwrites the
                        // earlier one.
                        if (Measured(completed.Usage) is { } measured)
                        {
                            completedUsage = measured;
                        }
                    }
                    else if (evt is OpenAiStreamUsage usageEvt)
                    {
                        if (Measured(usageEvt.Usage) is { } measured)
                        {
                            completedUsage = measured;
                        }
                    }
                    else if (evt is OpenAiStreamError err)
                    {
                        // explicitOutcome is set before throwing so the finally block records it.
                        // Transport failures become MeshNodeOffline with
                        // NodeTransportUnavailableException, and any other error becomes Error
                        // with InvalidOperationException.
                        var transportFailure = NodeTransportFailureClassifier.IsTransportFailure(err.Message);
                        explicitOutcome = transportFailure ? CognitCallOutcome.MeshNodeOffline : CognitCallOutcome.Error;
                        if (transportFailure)
                        {
                            throw new NodeTransportUnavailableException(role, err.Message);
                        }

                        throw new InvalidOperationException($"OpenAI-compatible provider error: {err.Message}");
                    }
                    else if (evt is OpenAiStreamRetry retry)
                    {
                        CoreDiagnostics.Log("LLM_ROUTER",
                            $"Retry {retry.Attempt}/{retry.MaxAttempts} after {retry.Reason} (delay {retry.Delay.TotalSeconds:F1}s)");
                    }
                }

                // This is reached only when the stream ends without throwing and the consumer kept
                // enumerating. If the consumer disposes early, the finally runs with this still
                // false.
                loopCompleted = true;
                // An empty answer is only logged here. The finally block turns it into an Error
                // ledger row through ResolveStreamOutcome.
                if (!emitted)
                {
                    var what = string.Equals(finishReason, "length", StringComparison.OrdinalIgnoreCase)
                        ? " (finish_reason=length — the output budget was exhausted; raise the cognit's maxTokens or use a non-reasoning model)"
                        : "";
                    CoreDiagnostics.Log("LLM_ROUTER",
                        $"Role '{role}' OpenAI leg streamed an empty answer (no error).{what}");
                }
            }
            finally
            {
                sw.Stop();
                // A null outcome means the stream was abandoned without a budget overrun. In that
                // case no ledger row is written and the tracker is closed with Error.
                var ledgerOutcome = ResolveStreamOutcome(explicitOutcome, loopCompleted, emitted, budgetForStream);
                if (ledgerOutcome is { } outcome)
                {
                    RecordCognitCall(role, routedCognit, outcome, sw.ElapsedMilliseconds, routedOpenAiProvider.MachineId, completedUsage);
                }

                if (activityId is not null)
                {
                    _tracker?.End(activityId, ledgerOutcome ?? CognitCallOutcome.Error);
                }

                // Usage is recorded whenever it was measured, whatever the outcome, and separately
                // from the ledger row.
                if (completedUsage is { } usage)
                {
                    RecordUsage(role, routedCognit, usage, routedOpenAiProvider.MachineId);
                }
            }

            yield break;
        }

        // The Ollama path records no ledger row, activity or usage, and does not check Ollama
        // availability before calling.
        var ollamaModel = GetModel(role);
        if (string.Equals(ollamaModel, ClaudeSentinel, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Role '{role}' is configured for Claude, not a local provider. Check GetProvider() before calling.");
        }

        var ollamaSystem = ResolveSystemPrompt(system, null, role);
        await foreach (var token in _ollama.ChatStreamAsync(ollamaModel, messages, ollamaSystem, ct))
        {
            yield return token;
        }
    }

    /// <summary>
    /// Streams a raw prompt for a role, sent as a single user message.
    /// </summary>
    public async IAsyncEnumerable<string> GenerateStreamAsync(
        string role, string prompt, string? system = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        var messages = new List<OllamaMessage> { new() { Role = "user", Content = prompt } };

        // This delegates to ChatStreamAsync, so Claude roles throw here as well.
        await foreach (var token in ChatStreamAsync(role, messages, system, ct))
        {
            yield return token;
        }
    }

    /// <summary>
    /// Concatenates every streamed token, whitespace included. There is no fallback, so
    /// Claude-routed roles and provider errors propagate to the caller.
    /// </summary>
    public virtual async Task<string> GenerateAsync(
        string role, string prompt, string? system = null,
        CancellationToken ct = default)
    {
        var sb = new System.Text.StringBuilder();
        await foreach (var token in GenerateStreamAsync(role, prompt, system, ct))
            sb.Append(token);
        return sb.ToString();
    }

    /// <summary>
    /// Generates a response, falling back to Claude if the provider fails or returns
    /// nothing. Never silently falls back to an unrelated local Ollama model.
    /// </summary>
    public virtual async Task<string?> GenerateWithFallbackAsync(
        string role, string prompt, string? system = null,
        Func<Task<string?>>? claudeFallback = null,
        CancellationToken ct = default)
    {
        // Resolved once up front. Every later branch and ledger row uses this cognit and provider,
        // even if the registry changes mid-call.
        var (_, cognit, openAiProvider) = ResolveProviderChain(role);

        string? lastError = null;
        var nodeTransportDown = false;

        // Ledger capture state for this role call (one recorded row per issued call).
        Cognit? ledgerCognit = null;
        var ledgerSw = Stopwatch.StartNew();
        OpenAiUsage? completedUsage = null;
        string? activityId = null;
        // Defaults to Error, so any exception leaving without an explicit outcome closes the
        // tracker activity as Error in the outer finally.
        var activityOutcome = CognitCallOutcome.Error;

        try
        {
            if (openAiProvider != null && cognit != null)
            {
                ledgerCognit = cognit;
                activityId = BeginActivity(role, cognit);
                try
                {
                    var systemPrompt = ResolveSystemPrompt(system, cognit, role);
                    var openAiMessages = new List<OpenAiChatMessage>();
                    // The system message is added only for a non-empty prompt. The request is then
                    // at most two messages: system and user.
                    if (!string.IsNullOrEmpty(systemPrompt))
                        openAiMessages.Add(new OpenAiChatMessage { Role = "system", Content = systemPrompt });
                    openAiMessages.Add(new OpenAiChatMessage { Role = "user", Content = prompt });

                    var sb = new System.Text.StringBuilder();
                    string? finishReason = null;
                    await using var enumerator = _openAiService.ChatStreamAsync(
                        cognit.ModelId, openAiMessages, null, openAiProvider, ct,
                        temperatureOverride: cognit.Temperature,
                        maxTokensOverride: cognit.MaxTokens,
                        userInitiated: false).GetAsyncEnumerator(default);
                    while (await enumerator.MoveNextAsync())
                    {
                        var evt = enumerator.Current;
                        if (evt is OpenAiStreamText txt)
                        {
                            sb.Append(txt.Content);
                        }
                        else if (evt is OpenAiStreamCompleted completed)
                        {
                            finishReason = completed.FinishReason;
                            if (Measured(completed.Usage) is { } measured)
                            {
                                completedUsage = measured;
                            }
                        }
                        else if (evt is OpenAiStreamUsage usageEvt)
                        {
                            if (Measured(usageEvt.Usage) is { } measured)
                            {
                                completedUsage = measured;
                            }
                        }
                        else if (evt is OpenAiStreamError err)
                        {
                            if (NodeTransportFailureClassifier.IsTransportFailure(err.Message))
                            {
                                throw new NodeTransportUnavailableException(role, err.Message);
                            }

                            throw new InvalidOperationException(err.Message);
                        }
                        else if (evt is OpenAiStreamRetry retry)
                        {
                            CoreDiagnostics.Log("LLM_ROUTER",
                                $"Retry {retry.Attempt}/{retry.MaxAttempts} after {retry.Reason} (delay {retry.Delay.TotalSeconds:F1}s)");
                        }
                    }

                    // Only a non-whitespace answer is accepted. It is marked OverBudget when the
                    // budget token fired while the outer token did not, and Ok otherwise.
                    var content = sb.ToString();
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        var outcome = CurrentBudgetOverrun() ? CognitCallOutcome.OverBudget : CognitCallOutcome.Ok;
                        RecordCognitCall(role, cognit, outcome, ledgerSw.ElapsedMilliseconds, openAiProvider.MachineId, completedUsage);
                        activityOutcome = outcome;
                        return content;
                    }

                    // An empty answer records no row yet. The code falls through to the fallback
                    // section, which writes the Fallback, MeshNodeOffline or Error row.
                    var why = string.Equals(finishReason, "length", StringComparison.OrdinalIgnoreCase)
                        ? " (finish_reason=length — the output budget was exhausted; raise the cognit's maxTokens or use a non-reasoning model)"
                        : "";
                    lastError = $"the cognit '{cognit.ModelId}' returned an empty answer (no error){why}";
                    CoreDiagnostics.Log("LLM_ROUTER", $"Role '{role}' OpenAI leg returned an empty answer (no error); treating as no-result and falling back.{why}");
                }
                catch (OperationCanceledException)
                {
                    // Only a budget cutoff writes a row here. A caller cancellation writes
                    // nothing, and both cases rethrow instead of falling back.
                    if (CurrentBudgetOverrun())
                    {
                        RecordCognitCall(role, cognit, CognitCallOutcome.OverBudget, ledgerSw.ElapsedMilliseconds, openAiProvider.MachineId, completedUsage);
                        activityOutcome = CognitCallOutcome.OverBudget;
                    }
                    throw;
                }
                catch (NodeTransportUnavailableException ex)
                {
                    // This flag makes whichever row is written later MeshNodeOffline rather than
                    // Fallback or Error.
                    nodeTransportDown = true;
                    lastError = $"the cognit '{cognit.ModelId}' is unreachable (node offline / breaker open): {ex.ProviderError}";
                    CoreDiagnostics.Log("LLM_ROUTER", $"OpenAI provider unreachable for role '{role}': {ex.ProviderError}");
                }
                catch (Exception ex)
                {
                    lastError = $"the cognit '{cognit.ModelId}' failed: {ex.Message}";
                    CoreDiagnostics.Log("LLM_ROUTER", $"OpenAI provider failed for role '{role}': {ex.Message}");
                }
                finally
                {
                    // Exactly one usage row per issued call: only when the call produced a measured result.
                    if (completedUsage is { } usage)
                    {
                        // Runs on success, failure and cancellation alike, so a measured call gets
                        // exactly one usage record.
                        RecordUsage(role, cognit, usage, openAiProvider.MachineId);
                    }
                }
            }
            else
            {
                // No usable cognit route — legacy fixed map / local Ollama.
                var model = GetModel(role);
                // With Ollama down, or the model being the sentinel, nothing is attempted and
                // lastError stays null.
                if (_ollama.IsAvailable && !string.Equals(model, ClaudeSentinel, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        var systemPrompt = ResolveSystemPrompt(system, null, role);
                        var result = await _ollama.GenerateAsync(model, prompt, systemPrompt, ct);
                        if (!string.IsNullOrWhiteSpace(result))
                        {
                            return result;
                        }

                        lastError = $"Ollama {model} returned an empty answer";
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation propagates instead of triggering the Claude fallback.
                        throw;
                    }
                    catch (InvalidOperationException ex) when (ex.Message.Contains("not available"))
                    {
                        // LLM became unavailable mid-call (availability TOCTOU) — fall through to fallback.
                        lastError = $"Ollama became unavailable: {ex.Message}";
                        // The filter matches only exceptions whose message contains "not
                        // available". Every other failure is caught by the general handler below.
                        CoreDiagnostics.Log("LLM_ROUTER", $"Ollama became unavailable for role '{role}': {ex.Message}");
                    }
                    catch (Exception ex)
                    {
                        lastError = $"Ollama {model} failed: {ex.Message}";
                        CoreDiagnostics.Log("LLM_ROUTER", $"Ollama {model} failed for role '{role}': {ex.Message}");
                    }
                }
            }

            // Reached after an empty answer, a caught failure, or a role with no usable route at
            // all.
            if (claudeFallback != null)
            {
                if (ledgerCognit != null)
                {
                    // A transport failure takes precedence over the generic Fallback outcome.
                    var outcome = nodeTransportDown ? CognitCallOutcome.MeshNodeOffline : CognitCallOutcome.Fallback;

                    if (activityId != null)
                    {
                        _tracker?.Fallback(activityId, lastError ?? "provider unavailable");
                    }
                    RecordCognitCall(role, ledgerCognit, outcome, ledgerSw.ElapsedMilliseconds, openAiProvider?.MachineId, completedUsage);
                    activityOutcome = outcome;
                }

                CoreDiagnostics.Log("LLM_ROUTER", $"Falling back to Claude for role '{role}'");
                // When no cognit activity exists, the Claude call gets its own activity, closed
                // with Ok in the finally. Without a tracker, BeginActivity returns null and
                // nothing is tracked.
                if (activityId == null)
                {
                    var claudeActivity = BeginActivity(role, null);
                    try
                    {
                        return await claudeFallback();
                    }
                    finally
                    {
                        if (claudeActivity != null)
                        {
                            _tracker?.End(claudeActivity, CognitCallOutcome.Ok);
                        }
                    }
                }

                // With a cognit activity, the fallback runs under it. That activity is already
                // marked as a fallback and is ended by the outer finally with the Fallback or
                // MeshNodeOffline outcome.
                return await claudeFallback();
            }

            // No fallback.
            if (ledgerCognit != null)
            {
                // Without a fallback, the cognit path writes an Error or MeshNodeOffline row
                // before throwing.
                var outcome = nodeTransportDown ? CognitCallOutcome.MeshNodeOffline : CognitCallOutcome.Error;
                RecordCognitCall(role, ledgerCognit, outcome, ledgerSw.ElapsedMilliseconds, openAiProvider?.MachineId, completedUsage);
                activityOutcome = outcome;
            }

            // lastError is null when nothing was attempted: for example, Ollama was unavailable or
            // the role mapped to the Claude sentinel.
            throw new InvalidOperationException(lastError == null
                ? $"No LLM available for role '{role}' (provider offline, no Claude fallback)"
                : $"No LLM available for role '{role}' (no Claude fallback): {lastError}");
        }
        finally
        {
            if (activityId != null)
            {
                // This closes the cognit activity exactly once, whether the method returned, threw
                // or was cancelled.
                _tracker?.End(activityId, activityOutcome);
            }
        }
    }

    private (LlmProvider provider, Cognit? cognit, OpenAiProvider? openAiProvider) ResolveProviderChain(string role)
    {
        var (assignment, cognit) = _cognitRegistry.ResolveRole(role);
        // The route needs all three: an assignment naming a cognit, the cognit itself, and a
        // non-empty model id.
        if (assignment?.CognitId != null && cognit != null && !string.IsNullOrEmpty(cognit.ModelId))
        {
            var provider = _providerRegistry.GetById(cognit.ProviderId);
            if (provider is { Enabled: true })
            {
                // AllowPrivateNetwork only changes the reported label to Ollama. Calls still go
                // through the OpenAI-compatible service, because dispatchers test the provider
                // element, not this label.
                return (provider.AllowPrivateNetwork ? LlmProvider.Ollama : LlmProvider.OpenAi, cognit, provider);
            }
        }

        return (LlmProvider.Claude, null, null);
    }

    /// <summary>
    /// The cognit a role will actually dispatch on, or null when the role has no usable OpenAI route.
    /// </summary>
    public virtual Cognit? ResolveCognit(string role)
    {
        // Item2 is the cognit, and it is null exactly when the chain falls back to Claude.
        return ResolveProviderChain(role).Item2;
    }

    /// <summary>
    /// The route a role will actually dispatch on, with the cognit's output ceiling when it has one.
    /// </summary>
    public virtual RoleTarget ResolveTarget(string role)
    {
        var (_, cognit, openAiProvider) = ResolveProviderChain(role);
        if (openAiProvider == null)
        {
            return new RoleTarget(RoleTargetKind.ClaudeCliFallback, null, null, null);
        }

        // An empty machine id means a configured endpoint on this host, and any other value means
        // a mesh node.
        var kind = string.IsNullOrEmpty(openAiProvider.MachineId)
            ? RoleTargetKind.ConfiguredEndpointLocal
            : RoleTargetKind.MeshNode;
        // Only a positive ceiling is passed on: MaxTokens 4096 gives 4096, while 0 or null gives
        // null.
        var maxTokens = cognit?.MaxTokens is > 0 ? cognit!.MaxTokens!.Value : (int?)null;

        return new RoleTarget(kind, openAiProvider.MachineId, cognit?.ModelId, maxTokens);
    }

    /// <summary>
    /// Reports a budget overrun against the mesh node a response came back from.
    /// </summary>
    public virtual void ReportBudgetOverrun(RoleTarget target)
    {
        // Only mesh-node targets with a machine id are reported. Local and Claude targets are
        // ignored.
        if (target.Kind != RoleTargetKind.MeshNode || string.IsNullOrEmpty(target.MachineId))
        {
            return;
        }

        // The null-conditional keeps this from throwing on a router built with the protected
        // constructor.
        _openAiService?.ReportNodeBudgetOverrun(target.MachineId);
    }

    private string? ResolveSystemPrompt(string? callerSystem, Cognit? cognit, string role)
    {
        // The precedence is caller prompt, then the cognit override, then the role prompt service.
        // The Ollama path passes a null cognit, so it skips the override.
        if (!string.IsNullOrEmpty(callerSystem)) return callerSystem;
        if (!string.IsNullOrEmpty(cognit?.SystemPromptOverride)) return cognit!.SystemPromptOverride;
        try
        {
            return _rolePromptService.GetPrompt(role);
        }
        catch (InvalidOperationException)
        {
            // When the prompt service throws InvalidOperationException, the call proceeds with no
            // system prompt.
            return null;
        }
    }

    private void RecordUsage(string role, Cognit cognit, OpenAiUsage usage, string? machineId)
    {
        // The model is labelled "openai:" plus the cognit's model id. An empty machine id is
        // stored as "" with the label "local".
        var usageResult = OpenAiUsageMapper.ToResultData(usage, "openai:" + cognit.ModelId);

        _tokenStats?.Record(
            "role:" + role,
            role,
            string.IsNullOrEmpty(machineId) ? "" : machineId,
            string.IsNullOrEmpty(machineId) ? "local" : machineId,
            usageResult.Model!,
            usageResult,
            TokenUsageRecordType.RoleCall);
    }

    private string? BeginActivity(string role, Cognit? cognit)
    {
        if (_tracker is null)
        {
            return null;
        }

        // The target is resolved again here, so the tracker sees the same kind, machine and
        // ceiling that ResolveTarget reports.
        var target = ResolveTarget(role);
        return _tracker.Begin(role, target, cognit);
    }

    private static List<OpenAiChatMessage> ConvertToOpenAiMessages(List<OllamaMessage> messages, string? system)
    {
        // The extra capacity slot is for the optional system message, which is prepended. Message
        // roles and contents are copied unchanged.
        var converted = new List<OpenAiChatMessage>(messages.Count + 1);
        if (!string.IsNullOrEmpty(system))
        {
            converted.Add(new OpenAiChatMessage { Role = "system", Content = system });
        }

        foreach (var message in messages)
        {
            converted.Add(new OpenAiChatMessage { Role = message.Role, Content = message.Content });
        }

        return converted;
    }

    /// <summary>
    /// The ledger outcome of a streamed call, or null when the stream was abandoned without an outcome
    /// worth recording.
    /// </summary>
    private static CognitCallOutcome? ResolveStreamOutcome(CognitCallOutcome? explicitOutcome, bool loopCompleted,
        bool sawAnswer, RoleBudgetScope? budgetScope)
    {
        // An explicit error outcome wins. A completed stream with no answer is Error, and with an
        // answer it is OverBudget or Ok. An abandoned stream is OverBudget when the budget fired,
        // and otherwise null, which means no row.
        if (explicitOutcome is { } known)
        {
            return known;
        }

        if (loopCompleted)
        {
            if (!sawAnswer) return CognitCallOutcome.Error;
            return IsBudgetOverrun(budgetScope) ? CognitCallOutcome.OverBudget : CognitCallOutcome.Ok;
        }

        return IsBudgetOverrun(budgetScope) ? CognitCallOutcome.OverBudget : null;
    }

    /// <summary>
    /// The budget token firing while the outer token has not separates a budget cutoff from a
    /// caller cancellation. If both fired, it is not counted as an overrun.
    /// </summary>
    private static bool IsBudgetOverrun(RoleBudgetScope? scope) =>
        scope != null && scope.BudgetToken.IsCancellationRequested && !scope.OuterToken.IsCancellationRequested;

    private static bool CurrentBudgetOverrun() => IsBudgetOverrun(RoleBudgets.CurrentBudget.Value);

    /// <summary>
    /// Writes one cognit ledger row per issued call, off the calling thread: recording matters, but it
    /// must never block or fail a live call.
    /// </summary>
    private void RecordCognitCall(string role, Cognit cognit, CognitCallOutcome outcome, long durationMs,
        string? machineId, OpenAiUsage? usage)
    {
        // The ledger is copied to a local, and the lambda captures that copy.
        var ledger = _ledger;
        if (ledger == null)
        {
            return;
        }

        // Unmeasured usage is dropped so rows store null token counts instead of zeros.
        usage = Measured(usage);
        var record = new CognitCallRecord
        {
            TimestampUtc = DateTime.UtcNow,
            Role = role,
            CognitId = cognit.Id,
            CognitLabel = cognit.Name,
            DurationMs = durationMs,
            Outcome = outcome,
            MachineId = string.IsNullOrEmpty(machineId) ? null : machineId,
            Model = string.IsNullOrEmpty(cognit.ModelId) ? null : cognit.ModelId,
            PromptTokens = usage?.PromptTokens,
            CompletionTokens = usage?.CompletionTokens,
        };

        // The write runs on the thread pool and is not awaited. Only the latest task is kept, and
        // failures are logged rather than raised.
        LastLedgerWrite = Task.Run(() =>
        {
            try { ledger.Record(record); }
            catch (Exception ex) { CoreDiagnostics.Log("LLM_ROUTER", $"Cognit ledger write failed: {ex.Message}"); }
        });
    }

    /// <summary>
    /// Usage with null or zero prompt tokens is treated as unmeasured and becomes null.
    /// </summary>
    private static OpenAiUsage? Measured(OpenAiUsage? usage) =>
        usage is { PromptTokens: > 0 } ? usage : null;

    /// <summary>Completion handle of the most recent ledger write.</summary>
    internal Task? LastLedgerWrite { get; private set; }
}
