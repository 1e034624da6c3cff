/*
 * Holds a fixed table of which trust profile may call which tool name, plus a name-keyed map of
 * tool instances. Both are used to build the tool list offered to a profile and to run one named
 * call. DispatchAsync checks in a set order: the tool must exist, the profile must have an
 * explicit true entry in the table, and the arguments must be a JSON object; only then does the
 * tool run. Every outcome, refusals and failures included, is written to ExecutorDiagnosticLog,
 * and denied results also go to the security or denial log.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Models;

namespace QuaraLia.Services.Executor
{
    /// <summary>
    /// Routes tool calls by name, enforcing ACL and persisting diagnostic logs.
    /// </summary>
    public sealed class ExecutorToolDispatcher
    {
        // ACL — profile × tool → allowed
        private static readonly Dictionary<(TrustProfile, string), bool> _acl = new()
        {
            // file.read
            [(TrustProfile.WorkerL0, "file.read")] = true,
            [(TrustProfile.WorkerL1, "file.read")] = true,
            [(TrustProfile.WorkerL2, "file.read")] = true,
            [(TrustProfile.WorkerRemote, "file.read")] = false,

            // file.write
            [(TrustProfile.WorkerL0, "file.write")] = false,
            [(TrustProfile.WorkerL1, "file.write")] = true,
            [(TrustProfile.WorkerL2, "file.write")] = true,
            [(TrustProfile.WorkerRemote, "file.write")] = false,

            // file.list
            [(TrustProfile.WorkerL0, "file.list")] = true,
            [(TrustProfile.WorkerL1, "file.list")] = true,
            [(TrustProfile.WorkerL2, "file.list")] = true,
            [(TrustProfile.WorkerRemote, "file.list")] = false,

            // secret.use
            [(TrustProfile.WorkerL0, "secret.use")] = false,
            [(TrustProfile.WorkerL1, "secret.use")] = false,
            [(TrustProfile.WorkerL2, "secret.use")] = true,
            [(TrustProfile.WorkerRemote, "secret.use")] = false,

            // build
            [(TrustProfile.WorkerL0, "build")] = false,
            [(TrustProfile.WorkerL1, "build")] = true,
            [(TrustProfile.WorkerL2, "build")] = true,
            [(TrustProfile.WorkerRemote, "build")] = false,

            // test
            [(TrustProfile.WorkerL0, "test")] = false,
            [(TrustProfile.WorkerL1, "test")] = true,
            [(TrustProfile.WorkerL2, "test")] = true,
            [(TrustProfile.WorkerRemote, "test")] = false,

            // lint
            [(TrustProfile.WorkerL0, "lint")] = false,
            [(TrustProfile.WorkerL1, "lint")] = true,
            [(TrustProfile.WorkerL2, "lint")] = true,
            [(TrustProfile.WorkerRemote, "lint")] = false,

            // format
            [(TrustProfile.WorkerL0, "format")] = false,
            [(TrustProfile.WorkerL1, "format")] = true,
            [(TrustProfile.WorkerL2, "format")] = true,
            [(TrustProfile.WorkerRemote, "format")] = false,

            // test.single
            [(TrustProfile.WorkerL0, "test.single")] = false,
            [(TrustProfile.WorkerL1, "test.single")] = true,
            [(TrustProfile.WorkerL2, "test.single")] = true,
            [(TrustProfile.WorkerRemote, "test.single")] = false,

            // format.file
            [(TrustProfile.WorkerL0, "format.file")] = false,
            [(TrustProfile.WorkerL1, "format.file")] = true,
            [(TrustProfile.WorkerL2, "format.file")] = true,
            [(TrustProfile.WorkerRemote, "format.file")] = false,

            // dep.add
            [(TrustProfile.WorkerL0, "dep.add")] = false,
            [(TrustProfile.WorkerL1, "dep.add")] = true,
            [(TrustProfile.WorkerL2, "dep.add")] = true,
            [(TrustProfile.WorkerRemote, "dep.add")] = false,

            // escalation_request
            [(TrustProfile.WorkerL0, "escalation_request")] = true,
            [(TrustProfile.WorkerL1, "escalation_request")] = true,
            [(TrustProfile.WorkerL2, "escalation_request")] = true,
            [(TrustProfile.WorkerRemote, "escalation_request")] = false,
        };

        /// <summary>
        /// A concurrent map, so RegisterTool writes can happen while DispatchAsync or
        /// GetAllowedToolDefinitions read the tools.
        /// </summary>
        private readonly ConcurrentDictionary<string, IExecutorTool> _tools;

        /// <summary>
        /// Builds the ten built-in tools; the seven process-backed ones share the same resolver and
        /// process runner.
        /// </summary>
        public ExecutorToolDispatcher(
            AbstractToolResolver resolver,
            AbstractToolProcessRunner processRunner)
        {
            var tools = new IExecutorTool[]
            {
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
            };
            // ToDictionary throws if two built-in tools report the same Name, so names in the
            // array above must be unique.
            _tools = new ConcurrentDictionary<string, IExecutorTool>(
                tools.ToDictionary(t => t.Name));
        }

        /// <summary>
        /// Adds or replaces the tool under its Name, so a later registration with the same name
        /// wins. A tool whose name has no entry in _acl is stored but is never listed or dispatched
        /// for any profile, because both paths require an explicit true entry.
        /// </summary>
        public void RegisterTool(IExecutorTool tool)
        {
            _tools[tool.Name] = tool;
        }

        public List<OpenAiToolDefinition> GetAllowedToolDefinitions(TrustProfile profile)
        {
            var definitions = new List<OpenAiToolDefinition>();
            foreach (var tool in _tools.Values)
            {
                // A missing table entry counts as not allowed. For example, WorkerL0 is offered
                // file.read, file.list and escalation_request (when registered), and WorkerRemote
                // is offered nothing.
                if (_acl.TryGetValue((profile, tool.Name), out var allowed) && allowed)
                {
                    // The schema string is parsed on every call, and invalid JSON in a tool's
                    // ParametersSchemaJson makes JsonSerializer throw here.
                    definitions.Add(new OpenAiToolDefinition
                    {
                        Type = "function",
                        Function = new OpenAiFunctionSchema
                        {
                            Name = tool.Name,
                            Description = tool.Description,
                            Parameters = JsonSerializer.Deserialize<JsonElement>(
                                tool.ParametersSchemaJson)
                        }
                    });
                }
            }
            return definitions;
        }

        public async Task<ExecutorToolResult> DispatchAsync(
            string toolName,
            JsonElement args,
            TrustProfile profile,
            ExecutorToolScope scope,
            CancellationToken ct)
        {
            // The raw argument text is captured once, so every log write below records the
            // arguments as received, even for rejected calls.
            var argsJson = args.GetRawText();

            // Unknown names are rejected before the ACL lookup, so the reply says the tool does
            // not exist rather than that it is forbidden.
            if (!_tools.TryGetValue(toolName, out var tool))
            {
                var notice = ExecutorToolResult.Denied($"unknown tool: {toolName}");
                ExecutorDiagnosticLog.Write(toolName, argsJson, profile, "denied", notice.Content);
                return notice;
            }

            // An absent entry for this profile and name is treated the same as an explicit false.
            if (!_acl.TryGetValue((profile, toolName), out var allowed) || !allowed)
            {
                var notice = $"DENIED: {profile} cannot invoke {toolName}.";
                // The hint is added only for non-remote profiles, and only when a tool named
                // escalation_request is in _tools. The constructor's list has none, so that tool
                // must come through RegisterTool.
                if (profile != TrustProfile.WorkerRemote
                    && _tools.TryGetValue("escalation_request", out var escalation))
                {
                    notice += $" You may submit an escalation request using the {escalation.Name} tool.";
                }
                var result = ExecutorToolResult.Denied(notice);
                ExecutorDiagnosticLog.Write(toolName, argsJson, profile, "denied", result.Content);
                return result;
            }

            // Non-object arguments are turned into an error result here, since tools call
            // TryGetProperty, which throws on non-object JSON elements.
            if (args.ValueKind != JsonValueKind.Object)
            {
                var invalidArgsResult = ExecutorToolResult.Error(
                    $"tool '{toolName}' expects a JSON object for its arguments, got {args.ValueKind}.");
                ExecutorDiagnosticLog.Write(
                    toolName, argsJson, profile, "error", invalidArgsResult.Content);
                return invalidArgsResult;
            }
            ExecutorToolResult toolResult;
            try
            {
                toolResult = await tool.ExecuteAsync(args, scope, ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than turned into an error result, so the caller
                // observing ct sees the cancellation itself.
                throw;
            }
            catch (Exception ex)
            {
                // The exception message goes only to the security log; the result returned to the
                // caller names just the exception type.
                ExecutorDiagnosticLog.LogSecurity(
                    toolName, argsJson, profile,
                    $"Unhandled {ex.GetType().Name} in {toolName}: {ex.Message}");
                toolResult = ExecutorToolResult.Error(
                    $"tool '{toolName}' failed with {ex.GetType().Name}; details recorded in the host diagnostic log");
            }

            // Any kind other than Success or Denied is logged as error.
            var diagStatus = toolResult.Kind switch
            {
                ResultKind.Success => "ok",
                ResultKind.Denied => "denied",
                _ => "error",
            };

            // Denials raised by the tool itself, such as sandbox path rejections flagged
            // IsSecurityEvent, get an extra security log entry; other denials go to the denial
            // log.
            if (toolResult.Kind == ResultKind.Denied)
            {
                if (toolResult.IsSecurityEvent)
                {
                    ExecutorDiagnosticLog.LogSecurity(
                        toolName, argsJson, profile, toolResult.Content);
                }
                else
                {
                    ExecutorDiagnosticLog.LogDenial(toolName, toolResult.Content);
                }
            }
            // This general record is written for every executed call whatever its outcome, after
            // any security or denial entry.
            ExecutorDiagnosticLog.Write(
                toolName, argsJson, profile, diagStatus, toolResult.Content);
            return toolResult;
        }
    }
}
