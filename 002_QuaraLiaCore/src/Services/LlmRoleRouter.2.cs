using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Routes LLM calls per role to Claude, Ollama or an OpenAI-compatible provider.
/// Callers ask by role; the router decides the provider + model.
/// GenerateWithFallbackAsync falls back to Claude through a caller-supplied callback.
/// </summary>
public class LlmRoleRouter
{
    private readonly OpenAiCompatibleService _openAiService;
    private readonly CognitRegistry _cognitRegistry;
    private readonly OpenAiProviderRegistry _providerRegistry;
    private readonly OllamaService _ollama;
    private readonly RolePromptService _rolePromptService;

    // Default role-to-model mappings.
    private static readonly Dictionary<string, string> DefaultModels = new()
    {
        ["summarizer"] = "gemma4:e4b",
        ["changelog"] = "gemma4:e4b",
        ["prereviewer"] = "gemma4:e4b",
        ["planner"] = "qwen3.5:9b",
        ["plan-reviewer"] = "gemma4:e4b",
        ["cocto"] = "gemma4:e4b",
        ["developer"] = "gemma4:e4b",
        ["reviewer"] = "gemma4:e4b",
    };

    public LlmRoleRouter(
        OpenAiCompatibleService openAiService,
        CognitRegistry cognitRegistry,
        OpenAiProviderRegistry providerRegistry,
        OllamaService ollama,
        RolePromptService rolePromptService)
    {
        _openAiService = openAiService;
        _cognitRegistry = cognitRegistry;
        _providerRegistry = providerRegistry;
        _ollama = ollama;
        _rolePromptService = rolePromptService;
    }

    /// <summary>
    /// Model identifier returned when a role is served by Claude.
    /// </summary>
    public const string ClaudeSentinel = "claude";

    /// <summary>Returns the known roles.</summary>
    public static readonly string[] KnownRoles = ["summarizer", "changelog", "prereviewer", "planner", "plan-reviewer", "cocto", "developer", "reviewer"];

    /// <summary>
    /// Resolves which backend should serve this role.
    /// Cognit assigned to the role → provider resolved from the Cognit chain (Claude if it can't be resolved).
    /// No Cognit assignment → legacy behaviour (Ollama if available, else Claude).
    /// </summary>
    public LlmProvider GetProvider(string role)
    {
        // The target from the chain is used only when an assignment exists; an assignment whose
        // Cognit or provider cannot be resolved therefore yields Claude rather than the legacy
        // Ollama default.
        var (target, cognit, _) = ResolveProviderChain(role);
        if (_cognitRegistry.GetRoleAssignment(role) != null)
        {
            return target;
        }

        // Legacy rule: Ollama serves only roles listed in DefaultModels, and only while it reports
        // itself available.
        return (_ollama.IsAvailable && DefaultModels.ContainsKey(role))
            ? LlmProvider.Ollama
            : LlmProvider.Claude;
    }

    /// <summary>
    /// Returns the model identifier this role resolves to.
    /// Cognit: returns the Cognit's ModelId (or "claude" when backed by Claude). No Cognit: legacy default.
    /// </summary>
    public string GetModel(string role)
    {
        var assignment = _cognitRegistry.GetRoleAssignment(role);
        if (assignment is not null)
        {
            // An assignment without a CognitId, or with an id that no longer resolves, is treated
            // as Claude-backed.
            var cognit = assignment.CognitId is string id ? _cognitRegistry.GetById(id) : null;
            // Mirrors ResolveProviderChain but also requires a non-empty ModelId, so a Cognit with
            // an empty model reports "claude" here even though the chain would still route to its
            // provider.
            if (cognit is not null && !string.IsNullOrEmpty(cognit.ModelId))
            {
                var provider = _providerRegistry.GetById(cognit.ProviderId);
                if (provider is not null && provider.Enabled)
                {
                    return cognit.ModelId;
                }
            }
            // An existing assignment never falls through to DefaultModels, even when it cannot be
            // resolved.
            return ClaudeSentinel;
        }

        // Unknown roles map to the sentinel, which makes ChatStreamAsync throw for them.
        return DefaultModels.TryGetValue(role, out var defaultModel) ? defaultModel : ClaudeSentinel;
    }

    /// <summary>
    /// Streams a chat response from the role's configured provider.
    /// Each chunk is a text fragment to append to the active message.
    /// </summary>
    public async IAsyncEnumerable<string> ChatStreamAsync(
        string role,
        List<OllamaMessage> messages,
        string? system = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The target is ignored here; only the presence of both Cognit and provider selects the
        // OpenAI-compatible path, including providers classified as Ollama through
        // AllowPrivateNetwork.
        var (_, cognit, provider) = ResolveProviderChain(role);

        if (provider is not null && cognit is not null)
        {
            // OpenAI-compatible backend via Cognit graph.
            var resolvedSystem = ResolveSystemPrompt(system, cognit, role);
            var openAiMessages = ConvertToOpenAiMessages(messages, resolvedSystem);

            await foreach (var streamEvent in _openAiService.ChatStreamAsync(
                cognit.ModelId,
                openAiMessages,
                null,
                provider,
                ct,
                cognit.Temperature,
                cognit.MaxTokens))
            {
                switch (streamEvent)
                {
                    case OpenAiStreamText text:
                        // Fragments are yielded as they arrive, so a later error can surface after
                        // the caller has already consumed partial text.
                        yield return text.Content;
                        break;
                    case OpenAiStreamError error:
                        throw new InvalidOperationException($"OpenAI-compatible provider error: {error.Message}");
                    // Retries are reported by the service and only logged; the stream continues
                    // with the same enumeration.
                    case OpenAiStreamRetry retry:
                        {
                            const string logTag = "LLM_ROUTER";
                            CoreDiagnostics.Log(logTag, $"Retry {retry.Attempt}/{retry.MaxAttempts} after {retry.Reason} (delay {retry.Delay.TotalSeconds:F1}s)");
                            break;
                        }
                }
            }
            // Prevents falling into the legacy path after a completed Cognit stream.
            yield break;
        }

        // No Cognit — legacy path: resolve model via GetModel (may return "claude" if not Ollama).
        var model = GetModel(role);
        // Claude is not reachable through streaming here; callers must route Claude roles
        // elsewhere, and this check turns a misrouted call into a clear error instead of an Ollama
        // request for model "claude".
        if (string.Equals(model, ClaudeSentinel, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Role '{role}' is configured for Claude, not a local provider. Check GetProvider() before calling.");
        }

        string? legacySystem = ResolveSystemPrompt(system, null, role);

        await foreach (var chunk in _ollama.ChatStreamAsync(model, messages, legacySystem, ct))
        {
            yield return chunk;
        }
    }

    /// <summary>
    /// Streams a completion from the role's configured provider.
    /// Internally delegates to ChatStreamAsync with a single user message.
    /// </summary>
    public async IAsyncEnumerable<string> GenerateStreamAsync(
        string role,
        string prompt,
        string? system = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var messages = new List<OllamaMessage>
        {
            new() { Role = "user", Content = prompt }
        };

        // Inherits the Claude-sentinel exception from ChatStreamAsync; there is no fallback on
        // this path.
        await foreach (var chunk in ChatStreamAsync(role, messages, system, ct))
        {
            yield return chunk;
        }
    }

    /// <summary>
    /// Generates a full response from the role's configured provider by collecting the streamed chunks.
    /// </summary>
    public async Task<string> GenerateAsync(
        string role,
        string prompt,
        string? system = null,
        CancellationToken ct = default)
    {
        // Any exception mid-stream discards the collected text; no partial result is returned.
        var sb = new StringBuilder();
        await foreach (var chunk in GenerateStreamAsync(role, prompt, system, ct))
        {
            sb.Append(chunk);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Generates a response using the role's provider, with automatic fallback on failure.
    /// </summary>
    public async Task<string> GenerateWithFallbackAsync(
        string role,
        string prompt,
        string? system = null,
        Func<Task<string>>? claudeFallback = null,
        CancellationToken ct = default)
    {
        var (_, cognit, provider) = ResolveProviderChain(role);

        // 1. Cognit-backed OpenAI-compatible provider.
        if (provider is not null && cognit is not null)
        {
            try
            {
                var resolvedSystem = ResolveSystemPrompt(system, cognit, role);
                var messages = new List<OpenAiChatMessage>();
                // Built inline rather than through ConvertToOpenAiMessages because there is only
                // the single prompt; an empty system prompt is omitted, not sent blank.
                if (!string.IsNullOrEmpty(resolvedSystem))
                {
                    messages.Add(new OpenAiChatMessage { Role = "system", Content = resolvedSystem });
                }
                messages.Add(new OpenAiChatMessage { Role = "user", Content = prompt });

                var sb = new StringBuilder();
                await foreach (var streamEvent in _openAiService.ChatStreamAsync(
                    cognit.ModelId,
                    messages,
                    null,
                    provider,
                    ct,
                    cognit.Temperature,
                    cognit.MaxTokens))
                {
                    switch (streamEvent)
                    {
                        case OpenAiStreamText text:
                            sb.Append(text.Content);
                            break;
                        case OpenAiStreamError error:
                            throw new InvalidOperationException(error.Message);
                        case OpenAiStreamRetry retry:
                            {
                                const string logTag = "LLM_ROUTER";
                                CoreDiagnostics.Log(logTag, $"Retry {retry.Attempt}/{retry.MaxAttempts} after {retry.Reason} (delay {retry.Delay.TotalSeconds:F1}s)");
                                break;
                            }
                    }
                }

                var response = sb.ToString();
                // A whitespace-only reply counts as failure and drops through to the Claude
                // fallback.
                if (!string.IsNullOrWhiteSpace(response))
                {
                    return response;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown before the general catch so a cancelled request never
                // triggers the fallback.
                throw;
            }
            catch (Exception ex)
            {
                const string logTag = "LLM_ROUTER";
                CoreDiagnostics.Log(logTag, $"OpenAI provider failed for role '{role}': {ex.Message}");
            }
        }
        else
        {
            // 2. Legacy Ollama path (no Cognit assigned).
            var model = GetModel(role);
            // Availability is checked up front so an offline Ollama goes straight to the fallback
            // without an attempt.
            if (_ollama.IsAvailable && !string.Equals(model, ClaudeSentinel, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var resolvedSystem = ResolveSystemPrompt(system, null, role);
                    var response = await _ollama.GenerateAsync(model, prompt, resolvedSystem, ct);
                    if (!string.IsNullOrWhiteSpace(response))
                    {
                        return response;
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("not available"))
                {
                    const string logTag = "LLM_ROUTER";
                    CoreDiagnostics.Log(logTag, $"Ollama became unavailable for role '{role}': {ex.Message}");
                }
                catch (Exception ex)
                {
                    const string logTag = "LLM_ROUTER";
                    CoreDiagnostics.Log(logTag, $"Ollama {model} failed for role '{role}': {ex.Message}");
                }
            }
        }

        // 3. Claude fallback.
        if (claudeFallback != null)
        {
            const string logTag = "LLM_ROUTER";
            CoreDiagnostics.Log(logTag, $"Falling back to Claude for role '{role}'");
            // Exceptions from the callback propagate to the caller unwrapped.
            return await claudeFallback();
        }

        // Reached when the provider failed or returned blank text and no callback was given.
        throw new InvalidOperationException($"No LLM available for role '{role}' (provider offline, no Claude fallback)");
    }

    /// <summary>
    /// If a Cognit is assigned to this role and the backing provider row is enabled, return the provider
    /// target classified by AllowPrivateNetwork. Otherwise return Claude with no Cognit or provider.
    /// </summary>
    private (LlmProvider target, Cognit? cognit, OpenAiProvider? provider) ResolveProviderChain(string role)
    {
        var assignment = _cognitRegistry.GetRoleAssignment(role);
        var cognitId = assignment?.CognitId;
        if (cognitId is not null)
        {
            var cognit = _cognitRegistry.GetById(cognitId);
            if (cognit is not null)
            {
                var provider = _providerRegistry.GetById(cognit.ProviderId);
                if (provider is not null && provider.Enabled)
                {
                    // AllowPrivateNetwork is used as the classifier: providers that may reach
                    // private addresses are reported as Ollama, all others as OpenAiCompat, though
                    // both are called through the OpenAI-compatible service.
                    var target = provider.AllowPrivateNetwork ? LlmProvider.Ollama : LlmProvider.OpenAiCompat;
                    return (target, cognit, provider);
                }
            }
        }

        // Returned for a missing assignment, unknown Cognit, missing provider or disabled provider
        // alike; callers cannot tell these apart.
        return (LlmProvider.Claude, null, null);
    }

    /// <summary>
    /// Resolves the effective system prompt through the override chain:
    /// 1. explicit caller system parameter
    /// 2. Cognit.SystemPromptOverride
    /// 3. RolePromptService.GetPrompt(role)
    /// </summary>
    private string? ResolveSystemPrompt(string? callerSystem, Cognit? cognit, string role)
    {
        // Empty strings count as absent at each level, so passing "" does not suppress the
        // lower-priority prompts.
        if (!string.IsNullOrEmpty(callerSystem))
        {
            return callerSystem;
        }

        if (!string.IsNullOrEmpty(cognit?.SystemPromptOverride))
        {
            return cognit!.SystemPromptOverride;
        }

        try
        {
            // Only InvalidOperationException is treated as "no prompt"; other exceptions from the
            // prompt service propagate.
            return _rolePromptService.GetPrompt(role);
        }
        catch (InvalidOperationException)
        {
            // No role prompt available; proceed without a system prompt.
            return null;
        }
    }

    private static List<OpenAiChatMessage> ConvertToOpenAiMessages(List<OllamaMessage> messages, string? system)
    {
        // Capacity is sized for the optional system message plus every input message.
        var result = new List<OpenAiChatMessage>(messages.Count + 1);
        if (!string.IsNullOrEmpty(system))
        {
            result.Add(new OpenAiChatMessage { Role = "system", Content = system });
        }

        foreach (var msg in messages)
        {
            // Roles are copied as given, so any message with role "system" in the input is kept
            // alongside the resolved system prompt.
            result.Add(new OpenAiChatMessage { Role = msg.Role, Content = msg.Content });
        }
        return result;
    }
}
