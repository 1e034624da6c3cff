/*
 * Routes tool calls from a model to sandboxed executor tools, gated by a fixed allow-table keyed
 * by trust profile and tool name. The constructor registers the built-in tools by name.
 * GetAllowedToolDefinitions turns the tools a profile may call into OpenAI-style function
 * definitions. DispatchAsync then runs a call in a fixed order: it looks up the tool, checks the
 * table, executes the tool, and writes a diagnostic log entry for the outcome. Unknown tools,
 * table denials, tool exceptions and tool-reported denials all come back as ExecutorToolResult
 * values instead of exceptions. Cancellation is the one exception that still propagates.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Models;

namespace QuaraLia.Services.Executor;

/// <summary>
/// Holds no per-call state besides the tool registry, so one instance can serve many dispatches.
/// </summary>
public sealed class ExecutorToolDispatcher
{
    /// <summary>
    /// Allow-table checked on both listing and dispatch. A (profile, tool) pair with no entry
    /// counts as denied, the same as an explicit false. A tool added through RegisterTool under a
    /// name not listed here can never be offered or invoked. "escalation_request" has entries here
    /// but is not among the built-in tools, so it only takes effect once it is registered.
    /// </summary>
    private static readonly Dictionary<(TrustProfile Profile, string Tool), bool> _acl = new()
    {
        [(TrustProfile.Untrusted, "file.read")] = true,
        [(TrustProfile.Untrusted, "file.write")] = false,
        [(TrustProfile.Untrusted, "file.list")] = true,
        [(TrustProfile.Untrusted, "secret.use")] = false,
        [(TrustProfile.Untrusted, "build")] = false,
        [(TrustProfile.Untrusted, "test")] = false,
        [(TrustProfile.Untrusted, "lint")] = false,
        [(TrustProfile.Untrusted, "format")] = false,
        [(TrustProfile.Untrusted, "test.single")] = false,
        [(TrustProfile.Untrusted, "format.file")] = false,
        [(TrustProfile.Untrusted, "dep.add")] = false,
        [(TrustProfile.Untrusted, "escalation_request")] = true,

        [(TrustProfile.Caution, "file.read")] = true,
        [(TrustProfile.Caution, "file.write")] = true,
        [(TrustProfile.Caution, "file.list")] = true,
        [(TrustProfile.Caution, "secret.use")] = false,
        [(TrustProfile.Caution, "build")] = true,
        [(TrustProfile.Caution, "test")] = true,
        [(TrustProfile.Caution, "lint")] = true,
        [(TrustProfile.Caution, "format")] = true,
        [(TrustProfile.Caution, "test.single")] = true,
        [(TrustProfile.Caution, "format.file")] = true,
        [(TrustProfile.Caution, "dep.add")] = true,
        [(TrustProfile.Caution, "escalation_request")] = true,

        [(TrustProfile.Trusted, "file.read")] = true,
        [(TrustProfile.Trusted, "file.write")] = true,
        [(TrustProfile.Trusted, "file.list")] = true,
        [(TrustProfile.Trusted, "secret.use")] = true,
        [(TrustProfile.Trusted, "build")] = true,
        [(TrustProfile.Trusted, "test")] = true,
        [(TrustProfile.Trusted, "lint")] = true,
        [(TrustProfile.Trusted, "format")] = true,
        [(TrustProfile.Trusted, "test.single")] = true,
        [(TrustProfile.Trusted, "format.file")] = true,
        [(TrustProfile.Trusted, "dep.add")] = true,
        [(TrustProfile.Trusted, "escalation_request")] = true,

        [(TrustProfile.Admin, "file.read")] = false,
        [(TrustProfile.Admin, "file.write")] = false,
        [(TrustProfile.Admin, "file.list")] = false,
        [(TrustProfile.Admin, "secret.use")] = false,
        [(TrustProfile.Admin, "build")] = false,
        [(TrustProfile.Admin, "test")] = false,
        [(TrustProfile.Admin, "lint")] = false,
        [(TrustProfile.Admin, "format")] = false,
        [(TrustProfile.Admin, "test.single")] = false,
        [(TrustProfile.Admin, "format.file")] = false,
        [(TrustProfile.Admin, "dep.add")] = false,
        [(TrustProfile.Admin, "escalation_request")] = false,
    };

    /// <summary>
    /// Keyed by each tool's Name. A concurrent map lets RegisterTool run while other threads list
    /// or dispatch.
    /// </summary>
    private readonly ConcurrentDictionary<string, IExecutorTool> _tools;

    public ExecutorToolDispatcher(AbstractToolResolver resolver, AbstractToolProcessRunner processRunner)
    {
        IExecutorTool[] tools =
        [
            new FileReadTool(),
            new FileWriteTool(),
            new FileListTool(),
            new BuildTool(resolver, processRunner),
            new TestTool(resolver, processRunner),
            new LintTool(resolver, processRunner),
            new FormatTool(resolver, processRunner),
            new TestSingleTool(resolver, processRunner),
            new FormatFileTool(resolver, processRunner),
            new DepAddTool(resolver, processRunner),
        ];
        // ToDictionary throws if two built-in tools report the same Name, so names must be unique
        // here.
        _tools = new ConcurrentDictionary<string, IExecutorTool>(
            tools.ToDictionary(t => t.Name));
    }

    /// <summary>
    /// Adds a tool or replaces an existing one with the same Name, because this uses the indexer
    /// and not Add.
    /// </summary>
    public void RegisterTool(IExecutorTool tool)
    {
        _tools[tool.Name] = tool;
    }

    /// <summary>
    /// Walks every registered tool and keeps only those whose table entry is true for the profile.
    /// </summary>
    public List<OpenAiToolDefinition> GetAllowedToolDefinitions(TrustProfile profile)
    {
        List<OpenAiToolDefinition> definitions = new();

        foreach (IExecutorTool tool in _tools.Values)
        {
            if (_acl.TryGetValue((profile, tool.Name), out bool allowed) && allowed)
            {
                definitions.Add(new OpenAiToolDefinition
                {
                    Type = "function",
                    Function = new OpenAiFunctionSchema
                    {
                        Name = tool.Name,
                        Description = tool.Description,
                        Parameters = JsonSerializer.Deserialize<JsonElement>(
                            tool.ParametersSchemaJson),
                    },
                });
            }
        }

        return definitions;
    }

    /// <summary>
    /// The raw argument text is captured once so every log entry records the exact JSON the caller
    /// sent.
    /// </summary>
    public async Task<ExecutorToolResult> DispatchAsync(
        string toolName, JsonElement args, TrustProfile profile,
        ExecutorToolScope scope, CancellationToken ct)
    {
        string argsJson = args.GetRawText();

        // Unknown names are rejected before the table is consulted, so a missing tool never
        // reaches the permission check.
        if (!_tools.TryGetValue(toolName, out IExecutorTool? tool))
        {
            ExecutorToolResult unknown = ExecutorToolResult.Denied($"unknown tool: {toolName}");
            ExecutorDiagnosticLog.Write(toolName, argsJson, profile, "denied", unknown.Content);
            return unknown;
        }

        if (!_acl.TryGetValue((profile, toolName), out bool canInvoke) || !canInvoke)
        {
            string denialMsg = $"DENIED: {profile} cannot invoke {toolName}.";
            // The escalation hint is added only for non-Admin profiles and only if an
            // "escalation_request" tool is registered. Otherwise the message stays the bare
            // denial.
            if (profile != TrustProfile.Admin && _tools.TryGetValue("escalation_request", out IExecutorTool? escTool))
            {
                denialMsg += $" You may submit an escalation request using the {escTool.Name} tool.";
            }
            ExecutorToolResult denied = ExecutorToolResult.Denied(denialMsg);
            ExecutorDiagnosticLog.Write(toolName, argsJson, profile, "denied", denied.Content);
            return denied;
        }

        ExecutorToolResult result;

        try
        {
            result = await tool.ExecuteAsync(args, scope, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            result = ExecutorToolResult.Error(ex.Message);
        }

        // Short label for the log; any kind other than Success or Denied is logged as "error".
        string kindStr = result.Kind switch
        {
            ResultKind.Success => "ok",
            ResultKind.Denied => "denied",
            _ => "error",
        };

        // Tool-reported denials get an extra log line. The routing depends on the denial text:
        // text containing "Arg validation failed" goes to the security log, and everything else
        // goes to the denial log.
        if (result.Kind == ResultKind.Denied)
        {
            if (result.Content.Contains("Arg validation failed"))
                ExecutorDiagnosticLog.LogSecurity(toolName, argsJson, profile, result.Content);
            else
                ExecutorDiagnosticLog.LogDenial(toolName, result.Content);
        }

        ExecutorDiagnosticLog.Write(toolName, argsJson, profile, kindStr, result.Content);

        return result;
    }
}
