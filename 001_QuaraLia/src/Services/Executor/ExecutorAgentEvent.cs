/*
 * Events an executor agent emits: plain text output, or a dispatched tool call with its arguments,
 * result kind and result snippet.
 */
namespace QuaraLia.Services.Executor;

public abstract record ExecutorAgentEvent;

public sealed record ExecutorAgentText(string Content) : ExecutorAgentEvent;

public sealed record ExecutorAgentToolDispatched(
    string ToolName,
    string ArgsJson,
    string ResultKind,
    string ResultSnippet
) : ExecutorAgentEvent;
