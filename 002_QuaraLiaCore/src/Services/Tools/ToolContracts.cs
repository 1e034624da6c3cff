/*
 * Holds the settings a tool runs with, the result it returns and the events an agent run reports:
 * streamed text, the start and result of a tool use (both carry the same ToolUseId), token usage
 * per iteration and at the end, errors and retries.
 */
using System.Threading.Channels;
using QuaraLia.Core.Models;
namespace QuaraLia.Core.Services.Tools;
public sealed record ToolExecutionContext(string WorkingDirectory,bool AutoApprove);
/// <summary>
/// Error keeps its message in Content, so both outcomes are read from the same field and only
/// IsError tells them apart.
/// </summary>
public sealed record ToolExecutionResult(bool IsError,string Content){public static ToolExecutionResult Ok(string content)=>new(false,content);public static ToolExecutionResult Error(string message)=>new(true,message);}
public abstract record OpenAiAgentEvent;
public sealed record OpenAiAgentText(string Content):OpenAiAgentEvent;
public sealed record OpenAiAgentToolUseStarted(string ToolUseId,string Name,string ArgumentsJson):OpenAiAgentEvent;
public sealed record OpenAiAgentToolResult(string ToolUseId,bool IsError,string Content):OpenAiAgentEvent;
public sealed record OpenAiAgentIterationCompleted(OpenAiUsage Usage,string Model):OpenAiAgentEvent;
public sealed record OpenAiAgentCompleted(string FinishReason,OpenAiUsage Usage):OpenAiAgentEvent;
public sealed record OpenAiAgentError(string Message):OpenAiAgentEvent;
/// <summary>
/// Each retry reports its attempt count, its limit and the delay that comes before it.
/// </summary>
public sealed record OpenAiAgentRetry(int Attempt,int MaxAttempts,TimeSpan Delay,string Reason):OpenAiAgentEvent;
