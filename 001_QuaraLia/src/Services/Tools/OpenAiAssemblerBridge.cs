/*
 * Forwards the agent's events into the chat assembler. The constructor subscribes to OnEvent, each
 * event is passed to the dispatch delegate, and DispatchOnUi turns it into assembler calls. The
 * first text, tool-start or error event of a turn opens the assistant message. A completed or
 * error event closes it and clears the per-turn state. Event kinds with no case, such as
 * iteration-completed and retry, are dropped.
 */
using System.Collections.Generic;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services.Tools;
using QuaraLia.ViewModels;

namespace QuaraLia.Services.Tools;

/// <summary>
/// Bridge between OpenAiAgentService events and ChatMessageAssembler (UI wrapper).
/// Maintains assembler's expectations:
///   BeginAssistantMessage() once per assistant turn.
///   HandleTextDelta, HandleToolUseStarted, HandleToolResult per event.
///   HandleCompleted at end-of-turn — assembler requires it because chat UI sets
///     IsStreaming=false and flushes pending text.
///   HandleError on errors.
/// </summary>
public sealed class OpenAiAssemblerBridge : IDisposable
{
    private readonly OpenAiAgentService _agent;
    private readonly ChatMessageAssembler _assembler;
    private readonly Action<Action>? _dispatchToUi;
    /// <summary>
    /// Result events carry only the tool-call id. This map keeps the name recorded at tool start so
    /// each result can be labelled with it. It is cleared at the end of every turn.
    /// </summary>
    private readonly Dictionary<string, string> _idToName = new(StringComparer.Ordinal);
    /// <summary>
    /// Records whether BeginAssistantMessage has already run for the current turn.
    /// EnsureAssistantStarted sets it, and the completed and error cases reset it so the next turn
    /// opens a fresh message.
    /// </summary>
    private bool _beganAssistant;

    public OpenAiAssemblerBridge(
        OpenAiAgentService agent,
        ChatMessageAssembler assembler,
        Action<Action>? dispatchToUi)
    {
        _agent        = agent        ?? throw new ArgumentNullException(nameof(agent));
        _assembler    = assembler    ?? throw new ArgumentNullException(nameof(assembler));
        _dispatchToUi = dispatchToUi ?? throw new ArgumentNullException(nameof(dispatchToUi));
        // The subscription lasts until Dispose removes it. A bridge that is never disposed keeps
        // receiving events for as long as the agent raises them.
        _agent.OnEvent += HandleEvent;
    }

    public void Dispose()
    {
        _agent.OnEvent -= HandleEvent;
    }

    private void HandleEvent(OpenAiAgentEvent ev)
    {
        // The agent raises events on its own thread. The handler never calls the assembler
        // directly; it queues a closure over ev, and the dispatch delegate decides where and when
        // that closure runs.
        _dispatchToUi!(() => DispatchOnUi(ev));
    }

    private void DispatchOnUi(OpenAiAgentEvent ev)
    {
        switch (ev)
        {
            case OpenAiAgentText text:
                EnsureAssistantStarted();
                _assembler.HandleTextDelta(text.Content);
                break;

            case OpenAiAgentToolUseStarted call:
                EnsureAssistantStarted();
                _idToName[call.ToolUseId] = call.Name;
                _assembler.HandleToolUseStarted(call.Name, call.ToolUseId, call.ArgumentsJson);
                break;

            case OpenAiAgentToolResult toolRes:
                // A result whose id was never recorded, for example one arriving after a Clear, is
                // labelled "tool".
                var resName = _idToName.TryGetValue(toolRes.ToolUseId, out var n) ? n : "tool";
                // HandleToolResult takes no error flag, so an error is folded into the text as an
                // "[error] " prefix.
                var resContent = toolRes.IsError ? "[error] " + toolRes.Content : toolRes.Content;
                _assembler.HandleToolResult(resName, toolRes.ToolUseId, resContent);
                break;

            case OpenAiAgentCompleted:
                _assembler.HandleCompleted();
                _beganAssistant = false;
                _idToName.Clear();
                break;

            case OpenAiAgentError err:
                // Opening the message first gives the error a place to appear even when the run
                // fails before any text. The provider-not-configured error is one such case.
                // HandleCompleted follows so the message is closed as well.
                EnsureAssistantStarted();
                _assembler.HandleError(err.Message);
                _assembler.HandleCompleted();
                _beganAssistant = false;
                _idToName.Clear();
                break;
        }
    }

    private void EnsureAssistantStarted()
    {
        if (_beganAssistant) return;
        _assembler.BeginAssistantMessage(model: null);
        _beganAssistant = true;
    }
}
